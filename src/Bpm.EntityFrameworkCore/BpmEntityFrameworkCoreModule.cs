using Abp.Dependency;
using Abp.EntityFrameworkCore;
using Abp.Modules;
using Abp.Reflection.Extensions;
using Bpm.Configuration;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;

namespace Bpm.EntityFrameworkCore
{
    /// <summary>
    /// The product's data module: BpmDbContext on Npgsql with ConnectionStrings:Default, handed
    /// out per unit of work through IDbContextProvider.
    /// </summary>
    [DependsOn(typeof(BpmCoreModule))]
    public class BpmEntityFrameworkCoreModule : AbpModule
    {
        public override void Initialize()
        {
            IocManager.RegisterAssemblyByConvention(typeof(BpmEntityFrameworkCoreModule).GetAssembly());

            IocManager.IocContainer.Register(
                Castle.MicroKernel.Registration.Component
                    .For(typeof(IDbContextProvider<>))
                    .ImplementedBy(typeof(UnitOfWorkDbContextProvider<>))
                    .LifestyleTransient());

            IocManager.Register<BpmDbContext>(DependencyLifeStyle.Transient);
            IocManager.IocContainer.Register(
                Castle.MicroKernel.Registration.Component
                    .For<DbContextOptions<BpmDbContext>>()
                    .UsingFactoryMethod(kernel =>
                    {
                        var configuration = kernel.Resolve<IAppConfigurationAccessor>().Configuration;
                        return new DbContextOptionsBuilder<BpmDbContext>()
                            .UseNpgsql(configuration.GetConnectionString(BpmConsts.ConnectionStringName))
                            .Options;
                    })
                    .LifestyleSingleton());
        }
    }
}
