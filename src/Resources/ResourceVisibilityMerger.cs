using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace Bpm.DynamicQL.Resources;

/// <summary>
/// Merges tenant and host resource lists.
/// </summary>
public static class ResourceVisibilityMerger
{
    /// <summary>
    /// Merge tenant + host resource lists and sort by descending "id".
    /// </summary>
    public static List<JObject> Merge(
        List<JObject> tenantResources,
        List<JObject> hostResources)
    {
        // Either list may be null and is then treated as empty.
        var merged = new List<JObject>((tenantResources?.Count ?? 0) + (hostResources?.Count ?? 0));

        if (tenantResources != null)
            merged.AddRange(tenantResources);

        if (hostResources != null)
            merged.AddRange(hostResources);

        // A row without a numeric "id" sorts as 0, which puts it last. Duplicates found in both
        // lists are kept.
        return merged.OrderByDescending(r => ((long?)r["id"]).GetValueOrDefault()).ToList();
    }
}
