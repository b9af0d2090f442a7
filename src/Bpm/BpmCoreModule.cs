/*
 * Sets up the core module in ABP's order: the localization source in PreInitialize, then
 * dependency registration in Initialize.
 */
using Abp.Localization.Dictionaries;
using Abp.Localization.Dictionaries.Json;
using Abp.Modules;
using Abp.Reflection.Extensions;

namespace Bpm
{
    /// <summary>
    /// The product's core module: the localization source of BpmDomainServiceBase and the
    /// appsettings.json configuration.
    /// </summary>
    public class BpmCoreModule : AbpModule
    {
        public override void PreInitialize()
        {
            // Loads the JSON dictionaries embedded in this assembly under
            // "Bpm.DynamicQL.Localization" as source "Bpm", which BpmDomainServiceBase uses.
            Configuration.Localization.Sources.Add(
                new DictionaryBasedLocalizationSource(
                    BpmConsts.LocalizationSourceName,
                    new JsonEmbeddedFileLocalizationDictionaryProvider(
                        typeof(BpmCoreModule).GetAssembly(),
                        "Bpm.DynamicQL.Localization")));
        }

        public override void Initialize()
        {
            // Registers this assembly's classes with the IoC container by ABP's conventions.
            IocManager.RegisterAssemblyByConvention(typeof(BpmCoreModule).GetAssembly());
        }
    }
}
