/*
 * An ABP module whose Initialize registers this assembly's types with the IoC container by
 * convention.
 */
using Abp.Modules;
using Abp.Reflection.Extensions;

namespace Bpm.DynamicQL
{
    public class BpmDynamicQLModule : AbpModule
    {
        public override void PreInitialize()
        {
        }

        public override void Initialize()
        {
            IocManager.RegisterAssemblyByConvention(typeof(BpmDynamicQLModule).GetAssembly());
        }
    }
}
