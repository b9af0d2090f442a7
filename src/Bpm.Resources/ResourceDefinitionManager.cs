/*
 * Answers definition lookups by key or id against non-deleted rows. A tenant's own definition
 * takes precedence over the host's one with the same key. The tenant is taken from the current
 * unit of work when there is one, otherwise from the session.
 */
using Abp.EntityFrameworkCore;
using Bpm.EntityFrameworkCore;
using Bpm.Resource;
using Bpm.Resources.Cache;
using Microsoft.EntityFrameworkCore;

namespace Bpm.Resources
{
    /// <summary>
    /// Reads resource definitions ("DynamicEntityDefinition") for the current tenant, falling back
    /// to the host's.
    /// </summary>
    public class ResourceDefinitionManager : BpmDomainServiceBase, IResourceDefinitionManager
    {
        private readonly IDbContextProvider<BpmDbContext> _dbContextProvider;

        public ResourceDefinitionManager(IDbContextProvider<BpmDbContext> dbContextProvider)
        {
            _dbContextProvider = dbContextProvider;
        }

        /// <summary>
        /// Each access asks the provider for the unit of work's context, and the rows are read
        /// untracked, so returned definitions are not saved back by a later SaveChanges.
        /// </summary>
        private IQueryable<DynamicEntityDefinition> Definitions =>
            _dbContextProvider.GetDbContext().DynamicEntityDefinitions.AsNoTracking().Where(d => !d.IsDeleted);

        /// <summary>
        /// A unit of work's tenant overrides the session's; with no unit of work the session's
        /// tenant is used.
        /// </summary>
        private int? CurrentTenantId => CurrentUnitOfWork?.GetTenantId() ?? AbpSession.TenantId;

        public async Task<ResourceDefinitionCacheItem> GetByKeyAsync(string key)
        {
            var definition = await GetByKeyAndTenantAsync(key, CurrentTenantId);
            return definition == null
                ? null
                : new ResourceDefinitionCacheItem { Id = definition.Id, JsonDefinition = definition.JsonDefinition };
        }

        public Task<DynamicEntityDefinition> GetAsync(int id)
        {
            return Definitions.FirstOrDefaultAsync(d => d.Id == id);
        }

        public async Task<DynamicEntityDefinition> GetByKeyAndTenantAsync(string key, int? tenantId)
        {
            // False sorts before true, so tenant rows come before host rows, with ties broken by
            // the lowest Id. For example, with tenant 5 owning "orders" as Id 12 and the host
            // owning it as Id 3, tenant 5 gets 12 and other tenants get 3. A null tenantId matches
            // host rows only.
            return await Definitions
                .Where(d => d.Key == key && (d.TenantId == null || d.TenantId == tenantId))
                .OrderBy(d => d.TenantId == null)
                .ThenBy(d => d.Id)
                .FirstOrDefaultAsync();
        }

        public Task<List<DynamicEntityDefinition>> DynamicEntityDefinitionsList()
        {
            // The tenant is read once so the whole list uses one value.
            var tenantId = CurrentTenantId;
            return Definitions
                .Where(d => d.TenantId == null || d.TenantId == tenantId)
                .OrderBy(d => d.Id)
                .ToListAsync();
        }
    }
}
