using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace Bpm.DynamicQL.Utils;

/// <summary>
/// Extracts a conservative whitelist of submittable Form.io field keys from a
/// webform_definition JSON string. Walks `components` (top level + nested),
/// `columns[].components` (columns layout), and `rows[].components` (legacy
/// table layout). Returns key+type tuples for fields whose type is in the
/// allowed SQL-primitive set and whose key matches /^[A-Za-z0-9_]+$/.
///
/// Object-shaped Form.io components (datagrid, container, resource,
/// editgrid, file) are intentionally NOT in AllowedTypes: reporting their
/// type as text would force the chart query to CAST whole FormData values
/// with `::text`, which either errors or returns garbage. The DQL semantics
/// layer already tolerates missing metadata (it just renders the value raw),
/// so omission is the safer default. Adding a new type here is a deliberate
/// decision; mirror the change in the DQL-host copy.
/// Returns empty list on null/empty input.
/// </summary>
public static class FormioSlimFields
{
    // NOTE: datagrid/container/resource/editgrid/file are intentionally
    // absent. Their value is an object/array in FormData; reporting type
    // "text" would make the chart query CAST the whole JSON to text and
    // fail. See class summary.
    private static readonly HashSet<string> AllowedTypes = new(StringComparer.OrdinalIgnoreCase)
    {
        "textfield", "textarea", "number", "checkbox", "select", "radio",
        "datetime", "day", "time", "currency"
    };

    /// <summary>
    /// Keys end up spliced into SQL as JSON property names, so only ASCII letters, digits and
    /// underscore pass. Unlike the DQL field-name rule, a leading digit is allowed and there is no
    /// length cap.
    /// </summary>
    private static readonly Regex SafeKeyRegex = new(@"^[A-Za-z0-9_]+\z", RegexOptions.Compiled);

    public static List<(string key, string type)> ExtractAllowedKeys(string webFormDefinitionJson)
    {
        // Null, empty or whitespace input yields an empty list without parsing. Malformed JSON
        // still throws from JToken.Parse.
        if (string.IsNullOrWhiteSpace(webFormDefinitionJson)) return new();

        var root = JToken.Parse(webFormDefinitionJson);
        var acc = new List<(string key, string type)>();
        Walk(root, acc);

        // Duplicate keys are collapsed case-insensitively and the first one met in walk order
        // wins. Nested components are walked before the token's own key, so a child can shadow a
        // same-named parent.
        return acc
            .GroupBy(x => x.key, StringComparer.OrdinalIgnoreCase)
            .Select(g => g.First())
            .ToList();
    }

    /// <summary>
    /// Recurses through components, columns and rows, then tests the token itself. Layout
    /// containers usually fail the type check and add nothing, but their children are still
    /// reached.
    /// </summary>
    private static void Walk(JToken? token, List<(string key, string type)> acc)
    {
        if (token == null) return;

        if (token["components"] is JArray comps)
            foreach (var c in comps) Walk(c, acc);

        if (token["columns"] is JArray cols)
            foreach (var c in cols) Walk(c, acc);

        // Legacy table rows are arrays of cells, so only JArray rows are descended. Any other row
        // shape is skipped silently.
        if (token["rows"] is JArray rows)
            foreach (var r in rows)
                if (r is JArray rowArr)
                    foreach (var c in rowArr) Walk(c, acc);

        var key = token["key"]?.ToString();
        var type = token["type"]?.ToString();
        if (string.IsNullOrWhiteSpace(key) || string.IsNullOrWhiteSpace(type)) return;
        if (!AllowedTypes.Contains(type)) return;
        if (!SafeKeyRegex.IsMatch(key)) return;

        acc.Add((key, type));
    }
}
