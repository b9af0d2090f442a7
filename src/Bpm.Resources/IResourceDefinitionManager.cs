using Bpm.Resource;
using Bpm.Resources.Cache;

namespace Bpm.Resources
{
    public interface IResourceDefinitionManager
    {
        /// <summary>
        /// The current tenant's definition of the key, else the host's; null when neither exists.
        /// </summary>
        Task<ResourceDefinitionCacheItem> GetByKeyAsync(string key);

        /// <summary>
        /// The definition with this id, or null.
        /// </summary>
        Task<DynamicEntityDefinition> GetAsync(int id);

        /// <summary>
        /// The given tenant's definition of the key, else the host's; null when neither exists.
        /// </summary>
        Task<DynamicEntityDefinition> GetByKeyAndTenantAsync(string key, int? tenantId);

        /// <summary>
        /// The definitions the current tenant sees: its own and the host's.
        /// </summary>
        Task<List<DynamicEntityDefinition>> DynamicEntityDefinitionsList();
    }
}
