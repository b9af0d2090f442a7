/*
 * Wires the data layer into the container. It installs a per-tenant connection string resolver,
 * reads the default connection string from appsettings, registers the repository for tenants, the
 * unit-of-work DbContext provider and BpmDbContext. Its options are built for Npgsql. Services get
 * their context through IDbContextProvider, which ties each context to the current unit of work.
 */
using Abp.Configuration.Startup;
using Abp.Dependency;
using Abp.Domain.Repositories;
using Abp.Domain.Uow;
using Abp.EntityFrameworkCore;
using Abp.Modules;
using Abp.MultiTenancy;
using Abp.Reflection.Extensions;
using Bpm.Configuration;
using Bpm.MultiTenancy;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;

namespace Bpm.EntityFrameworkCore
{
    /// <summary>
    /// The product's data module: BpmDbContext on Npgsql with ConnectionStrings:Default, handed
    /// out per unit of work through IDbContextProvider; a tenant with its own ConnectionString gets
    /// a DbContext on its database. IRepository&lt;Tenant&gt; reads "AbpTenants".
    /// </summary>
    [DependsOn(typeof(BpmCoreModule))]
    public class BpmEntityFrameworkCoreModule : AbpModule
    {
        public override void PreInitialize()
        {
            // The resolver is swapped during PreInitialize, before any service that needs
            // connection strings is resolved.
            Configuration.ReplaceService<IConnectionStringResolver, DbPerTenantConnectionStringResolver>(DependencyLifeStyle.Transient);
        }

        public override void Initialize()
        {
            IocManager.RegisterAssemblyByConvention(typeof(BpmEntityFrameworkCoreModule).GetAssembly());
            // The connection string name comes from BpmConsts.ConnectionStringName. It is null
            // when appsettings lacks it.
            Configuration.DefaultNameOrConnectionString = IocManager.Resolve<IAppConfigurationAccessor>()
                .Configuration.GetConnectionString(BpmConsts.ConnectionStringName);

            // The tenant repository is registered under both interfaces, so either one resolves to
            // the same EF Core repository over BpmDbContext.
            IocManager.IocContainer.Register(
                Castle.MicroKernel.Registration.Component
                    .For<IRepository<Tenant>, IRepository<Tenant, int>>()
                    .ImplementedBy<EfCoreRepositoryBase<BpmDbContext, Tenant>>()
                    .LifestyleTransient());

            // The open generic registration gives IDbContextProvider<T> for any context type.
            IocManager.IocContainer.Register(
                Castle.MicroKernel.Registration.Component
                    .For(typeof(IDbContextProvider<>))
                    .ImplementedBy(typeof(UnitOfWorkDbContextProvider<>))
                    .LifestyleTransient());

            IocManager.Register<BpmDbContext>(DependencyLifeStyle.Transient);
            // The factory reads DefaultNameOrConnectionString when the options are first resolved,
            // which is after the assignment above. The singleton then keeps those options for
            // every context.
            IocManager.IocContainer.Register(
                Castle.MicroKernel.Registration.Component
                    .For<DbContextOptions<BpmDbContext>>()
                    .UsingFactoryMethod(() => new DbContextOptionsBuilder<BpmDbContext>()
                        .UseNpgsql(Configuration.DefaultNameOrConnectionString)
                        .Options)
                    .LifestyleSingleton());
        }
    }
}
