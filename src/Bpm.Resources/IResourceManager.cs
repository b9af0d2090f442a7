using Bpm.Resource;
using Newtonsoft.Json.Linq;

namespace Bpm.Resources
{
    public interface IResourceManager
    {
        Task<long> CreateAndGetIdAsync(DynamicEntity dynamicEntity);
        long CreateAndGetId(DynamicEntity dynamicEntity);
        Task UpdateAsync(DynamicEntity dynamicEntity);

        /// <summary>
        /// The record with this id under the unit of work's tenant and soft-delete filters; null
        /// when there is none.
        /// </summary>
        Task<DynamicEntity> GetAsync(long id);

        /// <summary>
        /// Same as GetAsync.
        /// </summary>
        Task<DynamicEntity> FindByIdAsync(long id);

        /// <summary>
        /// Soft delete; throws when there is no such record.
        /// </summary>
        Task DeleteAsync(long id);

        /// <summary>
        /// Soft delete of a record that may already be gone.
        /// </summary>
        Task TryDeleteAsync(long id);

        Task<long> CreateAutomaticallyWhenExcelImportingAsync(int? tenantId, long? userId, int definitionId, JObject document);
    }
}
