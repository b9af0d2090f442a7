/*
 * Validates a DynamicEntityValidationContext asynchronously, returning a
 * DynamicEntityValidationResult.
 */
using System.Threading.Tasks;

namespace Bpm.DynamicQL.Validation
{
    public interface IDynamicEntityValidationService
    {
        Task<DynamicEntityValidationResult> ValidateAsync(DynamicEntityValidationContext context);
    }
}
