/*
 * Contract for a paged query of activities, returning DynamicEntityQuery items from an
 * ActivityInput.
 */
using Abp.Application.Services.Dto;
using Bpm.Resource;
using System.Threading.Tasks;

#nullable disable

namespace Bpm.DynamicQL.Activities
{
    public interface IActivityQueryManager
    {
        Task<PagedResultDto<DynamicEntityQuery>> Activities(ActivityInput input);
    }
}
