/*
 * Runs one public method of a class from the DynamicQL module's assembly, chosen by class name,
 * with arguments taken from a JSON token. Boot starts the ABP module graph once, and InvokeAsync
 * then uses its resolver. InvokeAsync first turns the JSON into a positional argument list and
 * binds it to the first overload that accepts it. It then resolves the manager under the requested
 * tenant and user session and runs the method inside a unit of work. Awaitable results are
 * unwrapped, and the unit of work is completed only after the call succeeds.
 */
using System.Reflection;
using Abp;
using Abp.Dependency;
using Abp.Domain.Uow;
using Abp.Runtime.Session;
using Newtonsoft.Json.Linq;

namespace Bpm.DynamicQL.Example
{
    /// <summary>
    /// Resolves a manager of the module by its class name and calls one of its methods with
    /// JSON arguments, inside a unit of work and under the given session.
    /// </summary>
    public static class ManagerInvoker
    {
        public static AbpBootstrapper Boot()
        {
            // Initializing the start module pulls in the DynamicQL and data modules it depends on,
            // so the container is ready when the bootstrapper is returned.
            var bootstrapper = AbpBootstrapper.Create<ExampleStartModule>();
            bootstrapper.Initialize();
            return bootstrapper;
        }

        public static async Task<object?> InvokeAsync(IIocResolver iocResolver, string managerClass, string methodName,
            JToken? arguments, int? tenantId = null, long? userId = null)
        {
            // The lookup matches the simple class name only, so the first concrete class with that
            // name wins wherever its namespace is.
            var managerType = typeof(BpmDynamicQLModule).Assembly.GetTypes()
                .FirstOrDefault(t => t.IsClass && !t.IsAbstract && t.Name == managerClass)
                ?? throw new ArgumentException($"No manager class named {managerClass}.");

            // A JSON array spreads into positional arguments, null means no arguments, and any
            // other token is one argument. For example, [5,"a"] gives two arguments, while
            // {"id":5} gives a single object argument.
            var argumentList = arguments switch
            {
                null => new List<JToken>(),
                JArray array => array.ToList(),
                _ => new List<JToken> { arguments }
            };

            // Overloads with as many parameters are tried in turn until the arguments bind.
            MethodInfo? method = null;
            Exception? bindError = null;
            object?[] values = Array.Empty<object?>();
            // The candidates are overloads whose parameter count covers the arguments and whose
            // extra parameters all have defaults, shortest first. For example, with one argument,
            // Get(long id, bool all = false) qualifies and gets values [id, false], but Get(long
            // a, long b) does not.
            foreach (var candidate in managerType.GetMethods(BindingFlags.Public | BindingFlags.Instance)
                         .Where(m => m.Name == methodName)
                         .Where(m => m.GetParameters().Length >= argumentList.Count
                                     && m.GetParameters().Skip(argumentList.Count).All(p => p.HasDefaultValue))
                         .OrderBy(m => m.GetParameters().Length))
            {
                try
                {
                    // ToObject throws when a token cannot convert to the parameter type, which
                    // moves the loop on to the next overload.
                    values = candidate.GetParameters()
                        .Select((p, i) => i < argumentList.Count ? argumentList[i].ToObject(p.ParameterType) : p.DefaultValue)
                        .ToArray();
                    method = candidate;
                    break;
                }
                catch (Exception e) when (e is Newtonsoft.Json.JsonException or ArgumentException or FormatException)
                {
                    // Only the last binding error is kept, and it becomes the inner exception when
                    // no overload binds.
                    bindError = e;
                }
            }

            if (method == null)
            {
                throw new ArgumentException($"{managerClass} has no method {methodName} taking these {argumentList.Count} argument(s).", bindError);
            }

            // ABP normalizes the arguments of application-service calls; the managers expect that.
            foreach (var value in values.OfType<Abp.Runtime.Validation.IShouldNormalize>())
                value.Normalize();

            var session = iocResolver.Resolve<IAbpSession>();
            // The session override comes first so the manager and the unit of work are created
            // under the given tenant and user. The usings are disposed in reverse order: the unit
            // of work, then the manager, then the session scope.
            using (session.Use(tenantId, userId))
            using (var manager = iocResolver.ResolveAsDisposable(managerType))
            using (var unitOfWork = iocResolver.Resolve<IUnitOfWorkManager>().Begin())
            {
                object? result;
                try
                {
                    // Invoke wraps any exception from the method in a TargetInvocationException.
                    result = method.Invoke(manager.Object, values);
                }
                catch (TargetInvocationException e) when (e.InnerException != null)
                {
                    // Rethrowing the inner exception keeps its own type and stack trace, so
                    // callers can catch UserFriendlyException directly. The bare throw is never
                    // reached; it only ends the block so that result is definitely assigned.
                    System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(e.InnerException).Throw();
                    throw;
                }

                if (result is Task task)
                {
                    await task;
                    // For a Task<T>, the Result property holds the value; a plain Task yields
                    // null.
                    result = method.ReturnType.IsGenericType
                        ? method.ReturnType.GetProperty("Result")!.GetValue(task)
                        : null;
                }

                // An exception before this line leaves the unit of work uncompleted when it is
                // disposed, so its changes are not committed.
                await unitOfWork.CompleteAsync();
                return result;
            }
        }
    }
}
