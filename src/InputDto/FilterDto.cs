/*
 * Holds a list of untyped filter conditions, each an arbitrary object.
 */
using System.Collections.Generic;

namespace Bpm.DynamicQL.InputDto;

public class FilterDto
{
    public List<object> Conditions { get; set; }
}
