/*
 * Boots the ABP application once for every test class in the "module" collection and gives tests
 * helpers that run code under a chosen session tenant and user. CallAsync hands a manager name,
 * method name and JSON arguments to ManagerInvoker. RunAsync enters the session override, resolves
 * the service, begins a unit of work, runs the action and completes the unit of work. DbAsync and
 * AddDefinitionAsync build on RunAsync to reach BpmDbContext directly. The single bootstrapper is
 * shared by all those tests and is disposed with the fixture.
 */
using Abp;
using Abp.Dependency;
using Abp.Domain.Uow;
using Abp.EntityFrameworkCore;
using Abp.Runtime.Session;
using Bpm.DynamicQL.Example;
using Bpm.EntityFrameworkCore;
using Bpm.Resource;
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
        /// <summary>
        /// Booted in the field initializer, so ABP starts when xUnit builds the fixture, before the
        /// first test of the collection runs.
        /// </summary>
        private readonly AbpBootstrapper _bootstrapper = ManagerInvoker.Boot();

        public IIocResolver Ioc => _bootstrapper.IocManager;

        public Task<object?> CallAsync(string manager, string method, string argumentsJson, int? tenantId = null, long? userId = null)
            => ManagerInvoker.InvokeAsync(Ioc, manager, method, JToken.Parse(argumentsJson), tenantId, userId);

        /// <summary>
        /// Runs the action on a resolved service inside a unit of work, under the given session.
        /// </summary>
        public async Task<TResult> RunAsync<TService, TResult>(Func<TService, Task<TResult>> action, int? tenantId = null, long? userId = null)
            where TService : class
        {
            // The session scope is entered first and left last, so the unit of work begun inside
            // it sees the given tenant and user for its whole life.
            using (Ioc.Resolve<IAbpSession>().Use(tenantId, userId))
            using (var service = Ioc.ResolveAsDisposable<TService>())
            using (var unitOfWork = Ioc.Resolve<IUnitOfWorkManager>().Begin())
            {
                var result = await action(service.Object);
                // Reached only if the action returns normally; when it throws, the unit of work is
                // disposed without being completed, so its changes are not committed.
                await unitOfWork.CompleteAsync();
                return result;
            }
        }

        /// <summary>
        /// Adapts an action with no result to the generic overload by returning a throwaway true.
        /// </summary>
        public Task RunAsync<TService>(Func<TService, Task> action, int? tenantId = null, long? userId = null)
            where TService : class
            => RunAsync<TService, bool>(async s => { await action(s); return true; }, tenantId, userId);

        /// <summary>
        /// Only a tenant is passed, so the session user is null here; the context is fetched inside
        /// RunAsync's unit of work, which GetDbContext needs.
        /// </summary>
        public Task<TResult> DbAsync<TResult>(Func<BpmDbContext, Task<TResult>> action, int? tenantId = null)
            => RunAsync<IDbContextProvider<BpmDbContext>, TResult>(p => action(p.GetDbContext()), tenantId);

        /// <summary>
        /// Inserts a resource definition with a unique key made from the prefix; returns it.
        /// </summary>
        public Task<DynamicEntityDefinition> AddDefinitionAsync(string keyPrefix, string jsonDefinition, int? tenantId = null, string? moduleCode = null)
            => DbAsync(async db =>
            {
                // The key gets the first 8 hex digits of a new GUID, for example "contact_" plus 8
                // characters, so repeated runs against the same database never reuse a key.
                var definition = new DynamicEntityDefinition
                {
                    Key = keyPrefix + "_" + Guid.NewGuid().ToString("N")[..8],
                    JsonDefinition = jsonDefinition,
                    TenantId = tenantId,
                    ModuleCode = moduleCode
                };
                db.DynamicEntityDefinitions.Add(definition);
                await db.SaveChangesAsync();
                return definition;
            });

        public void Dispose() => _bootstrapper.Dispose();
    }

    /// <summary>
    /// The name must match the [Collection("module")] attribute on the test classes; xUnit then
    /// creates one ModuleFixture for all of them and runs their tests one at a time.
    /// </summary>
    [CollectionDefinition("module")]
    public class ModuleCollection : ICollectionFixture<ModuleFixture>
    {
    }
}
