/*
 * Collects errors from all record checkers and is valid exactly when none were added.
 */
using System.Collections.Generic;

namespace Bpm.DynamicQL.Validation;

public sealed class DynamicEntityValidationResult
{
    public bool IsValid => Errors.Count == 0;
    public List<ValidationError> Errors { get; } = new();
}
