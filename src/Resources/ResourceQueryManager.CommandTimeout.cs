/*
 * Reads an optional resource-query command timeout, in seconds, from application configuration.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Abp.Dependency;
using Abp.Domain.Uow;
using Castle.Core.Logging;
using Microsoft.EntityFrameworkCore;
using Bpm.Configuration;
using Newtonsoft.Json.Serialization;
using Bpm.EntityFrameworkCore;

namespace Bpm.DynamicQL.Resources
{
    public partial class ResourceQueryManager : BpmDomainServiceBase, IResourceQueryManager, ITransientDependency
    {
        private static int? ResolveResourceQueryCommandTimeoutSeconds(IAppConfigurationAccessor appConfigurationAccessor)
        {
            var configuredValue = appConfigurationAccessor.Configuration["ResourceQuery:CommandTimeoutSeconds"];
            // Any value that is missing, not an integer, zero or negative yields null. For
            // example, "30" gives 30, while "0" or "abc" gives null.
            return int.TryParse(configuredValue, out var timeoutSeconds) && timeoutSeconds > 0
                ? timeoutSeconds
                : null;
        }
    }
}
