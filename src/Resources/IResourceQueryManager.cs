/*
 * Contract for reading resources: loading data, header filter values, index recommendations, paged
 * and counted resource lists, records that do not exist, and deleted records.
 */
using Abp.Application.Services.Dto;
using Abp.Dependency;
using Bpm.DynamicQL.InputDto;
using Bpm.Resource;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Bpm.DynamicQL.Resources
{
    /// <summary>
    /// Deriving from ABP's ITransientDependency means implementations are registered by convention
    /// as transient, so each resolve yields a new instance.
    /// </summary>
    public interface IResourceQueryManager : ITransientDependency
    {
        Task<JObject> LoadData(ResourceQueryInput input);
        Task<List<HeaderFilterValueDto>> LoadHeaderFilterValues(HeaderFilterLoadInput input);
        Task<List<string>> GetIndexRecommendations(string key);
        /// <summary>
        /// Overload of the key-based version that takes an IndexRecommendationInput instead.
        /// </summary>
        Task<List<string>> GetIndexRecommendations(IndexRecommendationInput input);
        Task<List<JObject>> GetResources(GetResourceInput input);
        Task<GetResourcesNonExistOutput> GetResourcesNonExist(ResourceQueryInput input);
        Task<PagedResultDto<JObject>> Resources(ResourceQueryInput input);
        Task<int> ResourcesCount(ResourceQueryInput input);
        Task<PagedResultDto<DynamicEntityQuery>> DeletedResources(ResourceQueryInput input);
    }
}
