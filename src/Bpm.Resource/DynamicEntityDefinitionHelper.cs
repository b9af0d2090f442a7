/*
 * Turns a Form.io JSON definition into a flat map from document key to field description. It walks
 * the component list and recurses into the child lists of layout components and keyless
 * components, merging their fields into the same level. Each keyed non-layout component becomes
 * one SchemaInfo entry without being descended into. Nested entries are merged into the result as
 * they are found.
 */
using Newtonsoft.Json.Linq;

namespace Bpm.Resource
{
    public static class DynamicEntityDefinitionHelper
    {
        /// <summary>
        /// Layout components whose children store their values at the same document level.
        /// </summary>
        private static readonly HashSet<string> LayoutTypes = new(StringComparer.OrdinalIgnoreCase)
        {
            "panel", "columns", "column", "fieldset", "well", "tabs", "table", "htmlelement", "content", "button"
        };

        /// <summary>
        /// Parses a Form.io definition (the "components" tree, or a bare component array) into
        /// document key → field. Layout components are looked through; data components such as
        /// datagrid or container are one field each. level is the nesting depth of the call.
        /// </summary>
        public static IDictionary<string, SchemaInfo> ParseSchema(string json, int level = 0)
        {
            // Keys are compared ordinally, so "Name" and "name" are two fields.
            var result = new Dictionary<string, SchemaInfo>(StringComparer.Ordinal);
            if (string.IsNullOrWhiteSpace(json))
            {
                return result;
            }

            // Invalid JSON makes JToken.Parse throw; only an empty or whitespace definition yields
            // an empty map.
            var root = JToken.Parse(json);
            var components = root is JArray array ? array : root["components"] as JArray;
            if (components == null)
            {
                return result;
            }

            foreach (var component in components.OfType<JObject>())
            {
                var type = component["type"]?.ToString();
                var key = component["key"]?.ToString();

                // The && binds first, so a component is looked through when it is a layout type or
                // has no key. For example, a panel keyed "p1" holding a textfield "name"
                // contributes "name" and not "p1". A datagrid keyed "items" becomes one field, and
                // its children are not read.
                if (type != null && LayoutTypes.Contains(type) || string.IsNullOrEmpty(key))
                {
                    foreach (var childComponents in ChildComponentLists(component))
                    {
                        // Each child list is serialized back to text and parsed again by the same
                        // method, because ParseSchema accepts a bare array. A key seen again later
                        // overwrites the earlier entry, so the last one wins.
                        foreach (var child in ParseSchema(childComponents.ToString(), level + 1))
                        {
                            result[child.Key] = child.Value;
                        }
                    }

                    continue;
                }

                result[key] = new SchemaInfo
                {
                    Type = type,
                    DefaultValue = ReadDefaultValue(component["defaultValue"]),
                    DataResource = component["data"]?["resource"]?.ToString(),
                    ValueProperty = component["valueProperty"]?.ToString(),
                    Encrypted = component["encrypted"]?.Type == JTokenType.Boolean && component.Value<bool>("encrypted"),
                    IsRequired = component["validate"]?["required"]?.Type == JTokenType.Boolean
                                 && component["validate"].Value<bool>("required"),
                    Item = component
                };
            }

            return result;
        }

        /// <summary>
        /// Yields the child lists in order: the component's own components, then each column's
        /// components, then each table cell's components found in rows of cell arrays.
        /// </summary>
        private static IEnumerable<JArray> ChildComponentLists(JObject component)
        {
            if (component["components"] is JArray components)
            {
                yield return components;
            }

            if (component["columns"] is JArray columns)
            {
                foreach (var column in columns.OfType<JObject>())
                {
                    if (column["components"] is JArray columnComponents)
                    {
                        yield return columnComponents;
                    }
                }
            }

            if (component["rows"] is JArray rows)
            {
                foreach (var cell in rows.OfType<JArray>().SelectMany(r => r).OfType<JObject>())
                {
                    if (cell["components"] is JArray cellComponents)
                    {
                        yield return cellComponents;
                    }
                }
            }
        }

        private static string ReadDefaultValue(JToken token)
        {
            if (token == null || token.Type is JTokenType.Null or JTokenType.Undefined)
            {
                return null;
            }

            // String values are taken as they are, and other tokens as compact JSON. For example,
            // 5 gives "5" and {"a":1} gives {"a":1}. An empty string becomes null.
            var value = token.Type == JTokenType.String ? token.Value<string>() : token.ToString(Newtonsoft.Json.Formatting.None);
            return string.IsNullOrEmpty(value) ? null : value;
        }
    }
}
