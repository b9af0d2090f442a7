// Stand-in for Abp.Zero's DbPerTenantConnectionStringResolver (package not served): a tenant
// with a ConnectionString in "AbpTenants" (stored plain here, not encrypted) gets its own
// database; the host and every other tenant get the default connection string. The tenant row
// is read from the host database, through IRepository<Tenant>, instead of Abp.Zero's tenant cache.
using Abp.Configuration.Startup;
using Abp.Dependency;
using Abp.Domain.Repositories;
using Abp.Domain.Uow;
using Bpm.MultiTenancy;

namespace Abp.MultiTenancy
{
    public class DbPerTenantConnectionStringResolver : DefaultConnectionStringResolver
    {
        private readonly ICurrentUnitOfWorkProvider _currentUnitOfWorkProvider;
        private readonly IIocResolver _iocResolver;

        public DbPerTenantConnectionStringResolver(
            IAbpStartupConfiguration configuration,
            ICurrentUnitOfWorkProvider currentUnitOfWorkProvider,
            IIocResolver iocResolver)
            : base(configuration)
        {
            _currentUnitOfWorkProvider = currentUnitOfWorkProvider;
            _iocResolver = iocResolver;
        }

        public override string GetNameOrConnectionString(ConnectionStringResolveArgs args)
        {
            var unitOfWork = _currentUnitOfWorkProvider.Current;
            var tenantId = unitOfWork?.GetTenantId();
            if (args.MultiTenancySide == MultiTenancySides.Host || tenantId == null)
            {
                return base.GetNameOrConnectionString(args);
            }

            // Read once per unit of work. The repository is resolved here, not injected: its DbContext
            // provider depends on this resolver.
            var itemKey = "TenantConnectionString:" + tenantId;
            if (!unitOfWork.Items.TryGetValue(itemKey, out var connectionString))
            {
                using (var tenantRepository = _iocResolver.ResolveAsDisposable<IRepository<Tenant>>())
                using (unitOfWork.SetTenantId(null))
                {
                    connectionString = tenantRepository.Object.FirstOrDefault(tenantId.Value)?.ConnectionString ?? "";
                }

                unitOfWork.Items[itemKey] = connectionString;
            }

            return string.IsNullOrWhiteSpace((string)connectionString) ? base.GetNameOrConnectionString(args) : (string)connectionString;
        }

        public override Task<string> GetNameOrConnectionStringAsync(ConnectionStringResolveArgs args)
            => Task.FromResult(GetNameOrConnectionString(args));
    }
}
