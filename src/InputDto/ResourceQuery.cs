/*
 * Pairs a list of QueryRule entries with a ResourceGlue value.
 */
using System.Collections.Generic;

namespace Bpm.DynamicQL.InputDto
{
    public class ResourceQuery
    {
        public ResourceGlue Glue { get; set; }
        public List<QueryRule> Rules { get; set; }
    }
}
