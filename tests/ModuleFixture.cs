using Abp;
using Abp.Dependency;
using Bpm.DynamicQL.Example;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Bpm.DynamicQL.Tests
{
    /// <summary>
    /// Boots ABP with the module once, as the example does, against the database that
    /// example/setup-db.sh creates.
    /// </summary>
    public sealed class ModuleFixture : IDisposable
    {
        private readonly AbpBootstrapper _bootstrapper = ManagerInvoker.Boot();

        public IIocResolver Ioc => _bootstrapper.IocManager;

        public Task<object?> CallAsync(string manager, string method, string argumentsJson, int? tenantId = null, long? userId = null)
            => ManagerInvoker.InvokeAsync(Ioc, manager, method, JToken.Parse(argumentsJson), tenantId, userId);

        public void Dispose() => _bootstrapper.Dispose();
    }

    [CollectionDefinition("module")]
    public class ModuleCollection : ICollectionFixture<ModuleFixture>
    {
    }
}
