using Bpm.Constants.Strings;
using Bpm.DynamicQL.Parameters;
using Bpm.DynamicQL.Exceptions;
using Bpm.DynamicQL.Relations;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Abp.Dependency;
using Abp.Domain.Uow;
using Castle.Core.Logging;
using Microsoft.EntityFrameworkCore;
using Bpm.Constants.Enums;
using Bpm.Core;
using Bpm.Utility;
using Bpm.Configuration;
using Bpm.DynamicQL.EntityFrameworkCore.Helpers;
using Bpm.Services.GenericRepository;
using Newtonsoft.Json.Serialization;
using Bpm.EntityFrameworkCore;
using Bpm.DynamicQL.Resources.Queries;
using Bpm.DomainServices;

namespace Bpm.DynamicQL.Resources
{
    public partial class ResourceQueryManager : BpmDomainServiceBase, IResourceQueryManager, ITransientDependency
    {
        /// <summary>
        /// Returns the resource query command timeout in seconds, or null when none should be
        /// applied. Callers must treat null as "leave the timeout unset", which differs from zero.
        /// </summary>
        private static int? ResolveResourceQueryCommandTimeoutSeconds(IAppConfigurationAccessor appConfigurationAccessor)
        {
            var configuredValue = appConfigurationAccessor.Configuration["ResourceQuery:CommandTimeoutSeconds"];
            // A missing key, non-numeric text, "0" or a negative number yields null. Values beyond
            // the int range fail parsing and also yield null, so "30" gives 30.
            return int.TryParse(configuredValue, out var timeoutSeconds) && timeoutSeconds > 0
                ? timeoutSeconds
                : null;
        }
    }
}
