namespace Bpm.Resource
{
    /// <summary>
    /// Keyless row of the module's count queries (SELECT COUNT(*) ... gives the column "count").
    /// </summary>
    public class DynamicEntityQueryCount
    {
        public int count { get; set; }
    }
}
