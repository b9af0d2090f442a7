/*
 * A plain output holder with three integer resource counts and an initially empty string list for
 * resources reported as nonexistent.
 */
using System.Collections.Generic;


namespace Bpm.DynamicQL
{
    public class GetResourcesNonExistOutput
    {
        public int ResourceInputCount { get; set; }
        public int ResourceExistingCount { get; set; }
        public int ResourceNonExistCount { get; set; }
        public List<string> ResourcesNonExist { get; set; } = new();
    }
}
