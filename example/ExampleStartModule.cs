using Abp.Modules;
using Castle.MicroKernel.Resolvers.SpecializedResolvers;
using Bpm.EntityFrameworkCore;

namespace Bpm.DynamicQL.Example
{
    /// <summary>
    /// The host's start module: the DynamicQL module on the product's data module, multi-tenant.
    /// </summary>
    [DependsOn(typeof(BpmDynamicQLModule), typeof(BpmEntityFrameworkCoreModule))]
    public class ExampleStartModule : AbpModule
    {
        public override void PreInitialize()
        {
            Configuration.MultiTenancy.IsEnabled = true;
            // Constructors that take IEnumerable<T> get every registered T.
            IocManager.IocContainer.Kernel.Resolver.AddSubResolver(
                new CollectionResolver(IocManager.IocContainer.Kernel, allowEmptyCollections: true));
        }
    }
}
