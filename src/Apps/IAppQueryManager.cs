/*
 * Contract for app queries: a paged list as raw JObject rows, plus a count for the same AppInput.
 */
using Abp.Application.Services.Dto;
using Bpm.Resource;
using Newtonsoft.Json.Linq;
using System.Threading.Tasks;

namespace Bpm.DynamicQL.Apps
{
    public interface IAppQueryManager
    {
        /// <summary>
        /// Apps is marked obsolete, unlike AppList and AppsCount.
        /// </summary>
        [System.Obsolete]
        Task<PagedResultDto<DynamicEntityQuery>> Apps(AppInput input);
        Task<PagedResultDto<JObject>> AppList(AppInput input);
        Task<int> AppsCount(AppInput input);
    }
}
