/*
 * Declares write operations on dynamic entity records: create returning the new id, several update
 * forms, upsert, patch and delete. Every create, update, upsert and patch method takes an
 * EntityStateEnum, a schema name and a nullable current user id. The delete methods take only a
 * record id.
 */
using Abp.Dependency;
using Bpm.Resource;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Bpm.DynamicQL.Resources
{
    public interface IResourceOperationManager
    {
        Task<long> CreateAndGetIdAsync(DynamicEntity dynamicEntity, EntityStateEnum entityState, string schema, long? currentUserId);
        /// <summary>
        /// Synchronous twin of CreateAndGetIdAsync, with the same parameters and a plain long
        /// result.
        /// </summary>
        long CreateAndGetId(DynamicEntity dynamicEntity, EntityStateEnum entityState, string schema, long? currentUserId);
        Task UpdateAsync(DynamicEntity dynamicEntity, JObject existingDocument, EntityStateEnum entityState, string schema, long? currentUserId);
        Task UpdateOverrideAsync(DynamicEntity dynamicEntity, JObject existingDocument, EntityStateEnum entityState, string schema, long? currentUserId);
        Task UpdateDocumentAsync(long id, JObject document, EntityStateEnum entityState, string schema, long? currentUserId);
        Task UpdateDynamicEntityAsync(DynamicEntity entity, JObject document, EntityStateEnum entityState, string schema, long? currentUserId);
        /// <summary>
        /// Takes a property name and value plus a definition id in place of a numeric record id.
        /// </summary>
        Task UpdateDocumentByPropAsync(string propName, string propValue, JObject document, EntityStateEnum entityState, int dynamicEntityDefinitionId, string schema, long? currentUserId);
        /// <summary>
        /// Only definition id, document, state, schema and user are required; id, business keys and
        /// expected last-modification time default to null, and a long id is returned.
        /// </summary>
        Task<long> UpsertAsync(
            int dynamicEntityDefinitionId,
            JObject document,
            EntityStateEnum entityState,
            string schema,
            long? currentUserId,
            long? id = null,
            IReadOnlyCollection<string> businessKeys = null,
            System.DateTime? expectedLastModificationTime = null);

        /// <summary>
        /// Takes a patch object and a separate collection of paths to remove; the expected
        /// last-modification time is optional and defaults to null.
        /// </summary>
        Task PatchDocumentAsync(
            long id,
            JObject patch,
            IReadOnlyCollection<string> removePaths,
            EntityStateEnum entityState,
            string schema,
            long? currentUserId,
            System.DateTime? expectedLastModificationTime = null);

        Task DeleteAsync(long id);
        /// <summary>
        /// Has the same signature as DeleteAsync; only the name sets the two apart.
        /// </summary>
        Task TryDeleteAsync(long id);
    }
}
