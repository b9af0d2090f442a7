/*
 * Builds the configuration once per container from appsettings.json in the program's base
 * directory and shares it as a singleton.
 */
using Abp.Dependency;
using Microsoft.Extensions.Configuration;

namespace Bpm.Configuration
{
    /// <summary>
    /// Reads appsettings.json from the program's folder (ConnectionStrings:Default,
    /// ResourceQuery:CommandTimeoutSeconds, ...).
    /// </summary>
    public class AppConfigurationAccessor : IAppConfigurationAccessor, ISingletonDependency
    {
        public IConfigurationRoot Configuration { get; }

        public AppConfigurationAccessor()
        {
            // Because the file is optional, a missing file gives an empty configuration whose
            // lookups return null.
            Configuration = new ConfigurationBuilder()
                .SetBasePath(AppContext.BaseDirectory)
                .AddJsonFile("appsettings.json", optional: true)
                .Build();
        }
    }
}
