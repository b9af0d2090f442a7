/*
 * Creates, reads, updates and soft-deletes DynamicEntity rows through the context tied to the
 * current unit of work, and every write method ends with SaveChanges. Reads apply tenant and
 * soft-delete conditions themselves, following the unit of work's filter switches. Soft deletes,
 * both strict and lenient, load the record through that filtered lookup and mark it on the tracked
 * entity. Excel imports build a new record whose two hashes are stamped from the document.
 */
using Abp.Domain.Entities;
using Abp.Domain.Uow;
using Abp.EntityFrameworkCore;
using Abp.Timing;
using Bpm.Common;
using Bpm.EntityFrameworkCore;
using Bpm.Resource;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json.Linq;

namespace Bpm.Resources
{
    /// <summary>
    /// Stores records ("DynamicEntity") through BpmDbContext. Reads honour the unit of work's
    /// MayHaveTenant and SoftDelete filters; each write is saved at once.
    /// </summary>
    public class ResourceManager : BpmDomainServiceBase, IResourceManager
    {
        private readonly IDbContextProvider<BpmDbContext> _dbContextProvider;

        public ResourceManager(IDbContextProvider<BpmDbContext> dbContextProvider)
        {
            _dbContextProvider = dbContextProvider;
        }

        private BpmDbContext DbContext => _dbContextProvider.GetDbContext();

        public async Task<long> CreateAndGetIdAsync(DynamicEntity dynamicEntity)
        {
            PrepareInsert(dynamicEntity);
            await DbContext.DynamicEntities.AddAsync(dynamicEntity);
            await DbContext.SaveChangesAsync();
            // The database-generated Id is filled into the entity by SaveChanges, so it is read
            // only after saving.
            return dynamicEntity.Id;
        }

        public long CreateAndGetId(DynamicEntity dynamicEntity)
        {
            PrepareInsert(dynamicEntity);
            DbContext.DynamicEntities.Add(dynamicEntity);
            DbContext.SaveChanges();
            return dynamicEntity.Id;
        }

        public async Task UpdateAsync(DynamicEntity dynamicEntity)
        {
            dynamicEntity.LastModificationTime = Clock.Now;
            // A detached entity is attached with every property marked modified. A tracked one
            // relies on change detection, where the document's deep comparer catches edits inside
            // the JObject.
            if (DbContext.Entry(dynamicEntity).State == EntityState.Detached)
            {
                DbContext.DynamicEntities.Update(dynamicEntity);
            }

            await DbContext.SaveChangesAsync();
        }

        public async Task<DynamicEntity> GetAsync(long id)
        {
            return await FindByIdAsync(id);
        }

        public async Task<DynamicEntity> FindByIdAsync(long id)
        {
            var query = DbContext.DynamicEntities.Where(e => e.Id == id);
            var unitOfWork = CurrentUnitOfWork;
            // Without a unit of work, both the tenant and the deleted condition apply; with one,
            // each applies only while its filter is enabled.
            if (unitOfWork == null || unitOfWork.IsFilterEnabled(AbpDataFilters.MayHaveTenant))
            {
                // A null tenant matches host records only, because the comparison with a null
                // variable becomes an IS NULL test. The query is tracked, so the entity it returns
                // can be modified and saved.
                var tenantId = unitOfWork != null ? unitOfWork.GetTenantId() : AbpSession.TenantId;
                query = query.Where(e => e.TenantId == tenantId);
            }

            if (unitOfWork == null || unitOfWork.IsFilterEnabled(AbpDataFilters.SoftDelete))
            {
                query = query.Where(e => !e.IsDeleted);
            }

            return await query.FirstOrDefaultAsync();
        }

        public async Task DeleteAsync(long id)
        {
            // Unlike TryDeleteAsync, a missing or filtered-out record raises
            // EntityNotFoundException with the type and id.
            await SoftDeleteAsync(await GetAsync(id) ?? throw new EntityNotFoundException(typeof(DynamicEntity), id));
        }

        public async Task TryDeleteAsync(long id)
        {
            var entity = await FindByIdAsync(id);
            if (entity != null)
            {
                await SoftDeleteAsync(entity);
            }
        }

        public async Task<long> CreateAutomaticallyWhenExcelImportingAsync(int? tenantId, long? userId, int definitionId, JObject document)
        {
            // The one hash fills both DocumentHash and InitialHash, so a freshly imported record
            // has matching values.
            var hash = HashGenerator.GenerateSha256Hash(document);
            return await CreateAndGetIdAsync(new DynamicEntity
            {
                TenantId = tenantId,
                CreatorUserId = userId,
                DynamicEntityDefinitionId = definitionId,
                Document = document,
                DocumentHash = hash,
                InitialHash = hash,
                EntityState = EntityStateEnum.Excel
            });
        }

        private static void PrepareInsert(DynamicEntity dynamicEntity)
        {
            // A CreationTime the caller already set is kept; only the default value is replaced by
            // the clock.
            if (dynamicEntity.CreationTime == default)
            {
                dynamicEntity.CreationTime = Clock.Now;
            }
        }

        private async Task SoftDeleteAsync(DynamicEntity entity)
        {
            // The entity came from a tracked query, so setting these fields is enough for
            // SaveChanges to write the soft delete. DeleterUserId is null when the session has no
            // user.
            entity.IsDeleted = true;
            entity.DeleterUserId = AbpSession.UserId;
            entity.DeletionTime = Clock.Now;
            await DbContext.SaveChangesAsync();
        }
    }
}
