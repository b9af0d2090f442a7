/*
 * Contract for task queries: TaskList and Tasks each return a page of JObject rows for a
 * TaskInput, and TasksCount returns an int.
 */
using Abp.Application.Services.Dto;
using Bpm.DynamicQL.InputDto;
using Bpm.Resource;
using Newtonsoft.Json.Linq;
using System.Threading.Tasks;

#nullable disable

namespace Bpm.DynamicQL.Tasks
{
    public interface ITaskQueryManager
    {
        Task<PagedResultDto<JObject>> TaskList(TaskInput input);
        Task<PagedResultDto<JObject>> Tasks(TaskInput input);
        Task<int> TasksCount(TaskInput input);
    }
}
