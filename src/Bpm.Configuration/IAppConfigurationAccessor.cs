/*
 * Exposes the loaded configuration root for reading settings.
 */
using Microsoft.Extensions.Configuration;

namespace Bpm.Configuration
{
    public interface IAppConfigurationAccessor
    {
        IConfigurationRoot Configuration { get; }
    }
}
