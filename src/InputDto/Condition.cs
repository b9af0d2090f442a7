namespace Bpm.DynamicQL.InputDto;

/// <summary>
/// One filter string and the connector ("and" or "or") that joins it to its neighbours.
/// </summary>
public class Condition
{
    /// <summary>
    /// Filter string
    /// </summary>
    public string Filter { get; set; }
    
    /// <summary>
    /// Condition type and|or
    /// </summary>
    public string Type { get; set; }
}
