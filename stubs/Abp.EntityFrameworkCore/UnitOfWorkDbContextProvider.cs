// Stand-in for Abp.EntityFrameworkCore's unit-of-work DbContext provider (package not served).
// Hands out one TDbContext per ABP unit of work: the same instance inside a unit, saved when the
// unit completes (Abp core's default NullUnitOfWork saves nothing) and disposed when it ends.
// Like Abp's unit of work, it asks IConnectionStringResolver for the connection string (the
// current tenant's own database, if it has one) and keeps one DbContext per connection string.
using Abp.Dependency;
using Abp.Domain.Uow;
using Microsoft.EntityFrameworkCore;

namespace Abp.EntityFrameworkCore
{
    public class UnitOfWorkDbContextProvider<TDbContext> : IDbContextProvider<TDbContext>
        where TDbContext : DbContext
    {
        private readonly ICurrentUnitOfWorkProvider _currentUnitOfWorkProvider;
        private readonly IIocResolver _iocResolver;
        private readonly IConnectionStringResolver _connectionStringResolver;

        public UnitOfWorkDbContextProvider(ICurrentUnitOfWorkProvider currentUnitOfWorkProvider, IIocResolver iocResolver,
            IConnectionStringResolver connectionStringResolver)
        {
            _currentUnitOfWorkProvider = currentUnitOfWorkProvider;
            _iocResolver = iocResolver;
            _connectionStringResolver = connectionStringResolver;
        }

        public TDbContext GetDbContext()
        {
            var unitOfWork = _currentUnitOfWorkProvider.Current
                ?? throw new AbpException("A DbContext can only be created inside a unit of work!");

            var connectionString = _connectionStringResolver.GetNameOrConnectionString(new ConnectionStringResolveArgs());
            var itemKey = "DbContext:" + typeof(TDbContext).FullName + "#" + connectionString;
            if (unitOfWork.Items.TryGetValue(itemKey, out var existing))
            {
                return (TDbContext)existing;
            }

            var dbContext = _iocResolver.Resolve<TDbContext>();
            dbContext.Database.SetConnectionString(connectionString);
            unitOfWork.Items[itemKey] = dbContext;
            unitOfWork.Completed += (sender, args) => dbContext.SaveChanges();
            unitOfWork.Disposed += (sender, args) =>
            {
                unitOfWork.Items.Remove(itemKey);
                _iocResolver.Release(dbContext);
                dbContext.Dispose();
            };
            return dbContext;
        }
    }
}
