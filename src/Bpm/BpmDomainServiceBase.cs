using Abp.Domain.Services;

namespace Bpm
{
    /// <summary>
    /// Base of the product's domain services: logging and localization (source "Bpm").
    /// </summary>
    public abstract class BpmDomainServiceBase : DomainService
    {
        protected BpmDomainServiceBase()
        {
            LocalizationSourceName = BpmConsts.LocalizationSourceName;
        }
    }
}
