using Abp.Domain.Services;
using Abp.Runtime.Session;

namespace Bpm
{
    /// <summary>
    /// Base of the product's domain services: session, logging and localization (source "Bpm").
    /// </summary>
    public abstract class BpmDomainServiceBase : DomainService
    {
        public IAbpSession AbpSession { get; set; } = NullAbpSession.Instance;

        protected BpmDomainServiceBase()
        {
            LocalizationSourceName = BpmConsts.LocalizationSourceName;
        }
    }
}
