// Stand-in for Abp.EntityFrameworkCore's EfCoreRepositoryBase (package not served): an ABP
// repository over one DbSet of the unit of work's DbContext. AbpRepositoryBase builds the rest
// (FirstOrDefaultAsync(id) and the like) on the members written here; no data filters applied.
using Abp.Domain.Entities;
using Abp.Domain.Repositories;
using Microsoft.EntityFrameworkCore;

namespace Abp.EntityFrameworkCore
{
    public class EfCoreRepositoryBase<TDbContext, TEntity> : AbpRepositoryBase<TEntity, int>, IRepository<TEntity>
        where TDbContext : DbContext
        where TEntity : class, IEntity<int>
    {
        private readonly IDbContextProvider<TDbContext> _dbContextProvider;

        public EfCoreRepositoryBase(IDbContextProvider<TDbContext> dbContextProvider)
        {
            _dbContextProvider = dbContextProvider;
        }

        private DbSet<TEntity> Table => _dbContextProvider.GetDbContext().Set<TEntity>();

        public override IQueryable<TEntity> GetAll() => Table;

        public override Task<IQueryable<TEntity>> GetAllAsync() => Task.FromResult(GetAll());

        public override TEntity Insert(TEntity entity) => Table.Add(entity).Entity;

        public override TEntity Update(TEntity entity) => Table.Update(entity).Entity;

        public override void Delete(TEntity entity) => Table.Remove(entity);

        public override void Delete(int id)
        {
            var entity = FirstOrDefault(id);
            if (entity != null)
            {
                Delete(entity);
            }
        }
    }
}
