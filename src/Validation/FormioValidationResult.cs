/*
 * A single keyed error message, and the error list that document validation returns, valid when
 * the list is empty.
 */
using System.Collections.Generic;

namespace Bpm.DynamicQL.Validation;

public sealed class ValidationError
{
    public required string Key { get; init; }
    public required string Message { get; init; }
}

public sealed class FormioValidationResult
{
    public bool IsValid => Errors.Count == 0;
    public List<ValidationError> Errors { get; } = new();
}
