/*
 * Runs every registered record checker in ascending Order against one shared result, so later
 * checkers see errors added by earlier ones. Every checker runs even after an error.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Abp.Dependency;

namespace Bpm.DynamicQL.Validation;

public interface IDynamicEntityRecordChecker
{
    /// <summary>
    /// Checkers that keep this default run before the Formio checker, whose Order is 100.
    /// </summary>
    int Order => 0;

    Task CheckAsync(DynamicEntityValidationContext context, DynamicEntityValidationResult result);
}

public sealed class DynamicEntityValidationService : IDynamicEntityValidationService, ITransientDependency
{
    private readonly IReadOnlyList<IDynamicEntityRecordChecker> _checkers;

    public DynamicEntityValidationService(IEnumerable<IDynamicEntityRecordChecker> checkers)
    {
        // OrderBy is a stable sort, so checkers with equal Order keep their injection order.
        _checkers = checkers.OrderBy(x => x.Order).ToList();
    }

    public async Task<DynamicEntityValidationResult> ValidateAsync(DynamicEntityValidationContext context)
    {
        var result = new DynamicEntityValidationResult();
        foreach (var checker in _checkers)
        {
            await checker.CheckAsync(context, result);
        }

        return result;
    }
}
