/*
 * Maps selector strings such as "alias.field" to FieldDescriptor objects. Each descriptor carries
 * a SQL template with an {alias} placeholder, a cast suffix and an index hint. The constructor
 * fills one case-insensitive dictionary twice: first with real columns of static tables, then with
 * the fixed columns and schema fields of dynamic aliases. Resolve looks up the trimmed selector.
 * If that misses, it prefixes the main alias and looks again. As a last step it builds a JSON path
 * expression for nested dynamic paths and caches the result. Templates are later filled by
 * SqlExpressionBuilder.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Abp.UI;
using Bpm.Common;
using Bpm.DynamicQL.Common;
using Bpm.DynamicQL.QueryBuilder.Dto;
using Bpm.DynamicQL.StaticTables;
using Bpm.Resource;

namespace Bpm.DynamicQL.Fields
{
    public sealed class RuntimeFieldCatalog : IFieldCatalog
    {
        /// <summary>
        /// Keyed by trimmed selector and compared ignoring case, so "T.Amount" and "t.amount" are
        /// the same entry. A later AddDescriptor with an equal key replaces the earlier one.
        /// </summary>
        private readonly Dictionary<string, FieldDescriptor> _descriptors = new Dictionary<string, FieldDescriptor>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, ResourceKey> _tableNames;
        private readonly Dictionary<string, IDictionary<string, SchemaInfo>> _dynamicSchemaByAlias;
        private readonly string _mainAlias;

        public RuntimeFieldCatalog(
            string mainAlias,
            IDictionary<string, ResourceKey> tableNames,
            IDictionary<string, IDictionary<string, SchemaInfo>> dynamicSchemaByAlias)
        {
            _mainAlias = mainAlias;
            // Both maps are copied with case-insensitive comparers. Input keys that differ only by
            // case therefore make the copy throw ArgumentException.
            _tableNames = new Dictionary<string, ResourceKey>(tableNames, StringComparer.OrdinalIgnoreCase);
            _dynamicSchemaByAlias = new Dictionary<string, IDictionary<string, SchemaInfo>>(dynamicSchemaByAlias, StringComparer.OrdinalIgnoreCase);

            // Static descriptors go in first, then dynamic ones. Each loop skips the other kind of
            // alias, so the order only matters within one alias.
            BuildStaticDescriptors();
            BuildDynamicDescriptors();
        }

        public FieldDescriptor Resolve(string selector)
        {
            if (string.IsNullOrWhiteSpace(selector))
            {
                throw new UserFriendlyException("Selector is required.");
            }

            // Example with main alias "t": "  amount " is trimmed to "amount" and misses here. It
            // is then tried as "t.amount" below.
            var normalizedSelector = NormalizeSelector(selector);
            if (_descriptors.TryGetValue(normalizedSelector, out var descriptor))
            {
                return descriptor;
            }

            // Selectors that already contain a dot are left as they are, so "x.amount" is never
            // re-prefixed.
            var qualifiedWithMain = QualifySelector(normalizedSelector);
            if (_descriptors.TryGetValue(qualifiedWithMain, out descriptor))
            {
                return descriptor;
            }

            // A nested result is stored under the qualified key. Later calls, qualified or not,
            // then hit the second lookup instead of rebuilding it.
            descriptor = TryResolveNestedDynamicPath(qualifiedWithMain);
            if (descriptor != null)
            {
                _descriptors[qualifiedWithMain] = descriptor;
                return descriptor;
            }

            throw new UserFriendlyException("Unknown selector: " + selector);
        }

        private void BuildDynamicDescriptors()
        {
            foreach (var (alias, resourceKey) in _tableNames)
            {
                if (!resourceKey.IsDynamic)
                {
                    continue;
                }

                // Every dynamic alias gets the fixed columns even if it has no schema entry.
                var staticColumns = ColumnNames.DynamicEntityStaticColumns;
                foreach (var staticColumn in staticColumns)
                {
                    var descriptor = BuildDynamicStaticDescriptor(alias, staticColumn);
                    AddDescriptor(descriptor);
                }

                if (!_dynamicSchemaByAlias.TryGetValue(alias, out var schemaFields))
                {
                    continue;
                }

                // Schema fields are added after the fixed columns. A schema key equal to a fixed
                // column name, ignoring case, replaces that column's descriptor.
                foreach (var (fieldKey, info) in schemaFields)
                {
                    var selector = alias + "." + fieldKey;
                    var descriptor = BuildDynamicSchemaDescriptor(selector, alias, fieldKey, info);
                    AddDescriptor(descriptor);
                }
            }
        }

        private void BuildStaticDescriptors()
        {
            foreach (var (alias, resourceKey) in _tableNames)
            {
                if (resourceKey.IsDynamic)
                {
                    continue;
                }

                // The selector uses the column name as listed, for example "u.emailAddress". The
                // SQL uses the re-cased name, for example "EmailAddress".
                var columns = GetKnownStaticColumns(resourceKey.Key);
                foreach (var (column, dataType) in columns)
                {
                    var selector = alias + "." + column;
                    // For "AbpUsers" and "AbpOrganizationUnits", every listed column must be known
                    // to NormalizeHelper, or construction throws UserFriendlyException.
                    var actualColumn = NormalizeHelper.ColumnNames(column, resourceKey.Key);
                    AddDescriptor(new FieldDescriptor
                    {
                        Key = selector,
                        DataType = dataType,
                        SqlExpressionTemplate = "\"{alias}\".\"" + actualColumn + "\"",
                        SqlCast = GetSqlCast(dataType),
                        IndexHint = $"CREATE INDEX ... ON \"{resourceKey.Key}\" (\"{actualColumn}\")",
                    });
                }
            }
        }

        private FieldDescriptor BuildDynamicStaticDescriptor(string alias, string staticColumn)
        {
            // Only the id, user-id, organization-unit and time columns get numeric or timestamp
            // types. Every other fixed column is treated as a string with no cast.
            var dataType = staticColumn switch
            {
                "Id" => FieldDataType.Int,
                _ when staticColumn.Equals("Id", StringComparison.OrdinalIgnoreCase) => FieldDataType.Int,
                _ when staticColumn.Equals("CreatorUserId", StringComparison.OrdinalIgnoreCase) => FieldDataType.Int,
                _ when staticColumn.Equals("LastModifierUserId", StringComparison.OrdinalIgnoreCase) => FieldDataType.Int,
                _ when staticColumn.Equals("OrganizationUnitId", StringComparison.OrdinalIgnoreCase) => FieldDataType.Int,
                _ when staticColumn.Equals("CreationTime", StringComparison.OrdinalIgnoreCase) => FieldDataType.DateTime,
                _ when staticColumn.Equals("LastModificationTime", StringComparison.OrdinalIgnoreCase) => FieldDataType.DateTime,
                _ => FieldDataType.String,
            };

            // Names outside NormalizeDefaultColumnNames' list keep their given casing in the
            // quoted SQL identifier.
            var normalized = NormalizeHelper.NormalizeDefaultColumnNames(staticColumn);
            return new FieldDescriptor
            {
                Key = alias + "." + staticColumn,
                DataType = dataType,
                SqlExpressionTemplate = "\"{alias}\".\"" + normalized + "\"",
                SqlCast = GetSqlCast(dataType),
                IndexHint = $"CREATE INDEX ... ON \"DynamicEntity\" (\"{normalized}\")",
            };
        }

        private static FieldDescriptor BuildDynamicSchemaDescriptor(
            string selector,
            string alias,
            string schemaKey,
            SchemaInfo schemaInfo)
        {
            var dataType = FromSchemaType(schemaInfo.Type);
            var cast = GetSqlCast(dataType);
            // Schema keys must match [A-Za-z0-9_]+. A key like "first-name" throws during
            // construction, not at Resolve time.
            var field = EscapeJsonPathSegment(schemaKey);
            return new FieldDescriptor
            {
                Key = selector,
                DataType = dataType,
                SqlExpressionTemplate = "(\"{alias}\".\"Document\"->>'" + field + "')",
                SqlCast = cast,
                IndexHint = BuildDynamicIndexHint(alias, field, cast),
            };
        }

        private FieldDescriptor TryResolveNestedDynamicPath(string qualifiedSelector)
        {
            var firstDotIndex = qualifiedSelector.IndexOf('.');
            // Returns null when there is no dot (-1), a leading dot (0) or a trailing dot. Resolve
            // then reports an unknown selector.
            if (firstDotIndex <= 0 || firstDotIndex == qualifiedSelector.Length - 1)
            {
                return null;
            }

            var alias = qualifiedSelector[..firstDotIndex];
            var path = qualifiedSelector[(firstDotIndex + 1)..];
            // Static aliases and unknown aliases get no nested resolution.
            if (!_tableNames.TryGetValue(alias, out var resourceKey) || !resourceKey.IsDynamic)
            {
                return null;
            }

            // Paths with brackets become SQL/JSON paths without segment validation; only single
            // quotes are doubled. Example: "t.items[0].name" gives path "items[0].name", which
            // becomes "$.items[0].name". That yields (jsonb_path_query_first("{alias}"."Document",
            // '$.items[0].name') #>> '{}'), and #>> '{}' turns the found value into text.
            if (path.Contains('[', StringComparison.Ordinal))
            {
                var jsonPathString = path.Split('.', StringSplitOptions.RemoveEmptyEntries)
                    .Aggregate("$", (acc, part) => (acc + "." + part))
                    .Replace("'", "''", StringComparison.Ordinal);
                return new FieldDescriptor
                {
                    Key = qualifiedSelector,
                    DataType = FieldDataType.String,
                    SqlExpressionTemplate = $"(jsonb_path_query_first(\"{{alias}}\".\"Document\", '{jsonPathString}') #>> '{{}}')",
                    SqlCast = string.Empty,
                    IndexHint = null,
                };
            }

            var segments = path.Split('.', StringSplitOptions.RemoveEmptyEntries);
            // Without brackets, each dot-separated segment must be alphanumeric or underscore, or
            // the whole selector is rejected.
            if (segments.Any(seg => !SafeJsonPathSegment.IsMatch(seg)))
            {
                throw new UserFriendlyException("Invalid selector path: " + qualifiedSelector);
            }

            var textPath = string.Join(",", segments.Select(EscapeJsonPathSegment));
            // A single segment uses ->> like schema fields but with no type or cast, since it has
            // no schema entry.
            if (segments.Length == 1)
            {
                var escaped = EscapeJsonPathSegment(segments[0]);
                return new FieldDescriptor
                {
                    Key = qualifiedSelector,
                    DataType = FieldDataType.String,
                    SqlExpressionTemplate = $"(\"{{alias}}\".\"Document\"->>'{escaped}')",
                    SqlCast = string.Empty,
                    IndexHint = null,
                };
            }

            // Example: "t.address.city" gives textPath "address,city". The interpolated braces
            // produce ("{alias}"."Document"#>> '{address,city}'), a text lookup by path array.
            return new FieldDescriptor
            {
                Key = qualifiedSelector,
                DataType = FieldDataType.String,
                SqlExpressionTemplate = $"(\"{{alias}}\".\"Document\"#>> '{{{textPath}}}')",
                SqlCast = string.Empty,
                IndexHint = null,
            };
        }

        private void AddDescriptor(FieldDescriptor descriptor)
        {
            // Keys are stored trimmed so they match NormalizeSelector in Resolve.
            _descriptors[NormalizeSelector(descriptor.Key)] = descriptor;
        }

        private string QualifySelector(string selector)
        {
            return selector.Contains('.', StringComparison.Ordinal)
                ? selector
                : _mainAlias + "." + selector;
        }

        private static string NormalizeSelector(string selector)
        {
            return selector.Trim();
        }

        private static string BuildDynamicIndexHint(string alias, string field, string cast)
        {
            // An empty cast, used for string and JSON types, leaves the bare ->> expression.
            // Otherwise the cast is appended, for example (("Document"->>'amount')::numeric).
            var indexExpression = string.IsNullOrWhiteSpace(cast)
                ? "(\"Document\"->>'" + field + "')"
                : $"((\"Document\"->>'{field}'){cast})";

            return $"CREATE INDEX ... ON \"DynamicEntity\" ({indexExpression}) "
                + $"WHERE \"DynamicEntityDefinitionId\"=X AND \"IsDeleted\"=false";
        }

        private static IEnumerable<KeyValuePair<string, FieldDataType>> GetKnownStaticColumns(string tableName)
        {
            if (StaticTableCatalog.TryGetByTableName(tableName, out var entry))
            {
                return entry.Columns.Values
                    .Select(x => new KeyValuePair<string, FieldDataType>(x.JsonName, x.DataType))
                    .ToList();
            }

            // Used when the table has no StaticTableCatalog entry: only a fixed set of common
            // audit columns is exposed.
            return new[]
            {
                new KeyValuePair<string, FieldDataType>("id", FieldDataType.Int),
                new KeyValuePair<string, FieldDataType>("creationTime", FieldDataType.DateTime),
                new KeyValuePair<string, FieldDataType>("lastModificationTime", FieldDataType.DateTime),
                new KeyValuePair<string, FieldDataType>("tenantId", FieldDataType.Int),
                new KeyValuePair<string, FieldDataType>("isDeleted", FieldDataType.Bool),
            };
        }

        internal static FieldDataType FromSchemaType(string schemaType)
        {
            if (string.IsNullOrWhiteSpace(schemaType))
            {
                return FieldDataType.String;
            }

            // Trimmed and lower-cased first, so " Currency " maps to Decimal. Unknown or blank
            // types fall back to String.
            return schemaType.Trim().ToLowerInvariant() switch
            {
                "number" => FieldDataType.Decimal,
                "currency" => FieldDataType.Decimal,
                "int" => FieldDataType.Int,
                "integer" => FieldDataType.Int,
                "checkbox" => FieldDataType.Bool,
                "boolean" => FieldDataType.Bool,
                "date" => FieldDataType.Date,
                "datetime" => FieldDataType.DateTime,
                "time" => FieldDataType.String,
                "email" => FieldDataType.String,
                "uuid" => FieldDataType.Uuid,
                "json" => FieldDataType.Json,
                "selectboxes" => FieldDataType.Json,
                "datagrid" => FieldDataType.Json,
                _ => FieldDataType.String,
            };
        }

        public static string GetSqlCast(FieldDataType fieldDataType)
        {
            // String and Json yield an empty cast, and callers then treat the expression as uncast
            // text or JSON.
            return fieldDataType switch
            {
                FieldDataType.Int => "::bigint",
                FieldDataType.Decimal => "::numeric",
                FieldDataType.Bool => "::boolean",
                FieldDataType.Date => "::date",
                FieldDataType.DateTime => "::timestamp",
                FieldDataType.Uuid => "::uuid",
                _ => string.Empty,
            };
        }

        private static readonly Regex SafeJsonPathSegment = new("^[a-zA-Z0-9_]+$", RegexOptions.Compiled);

        private static string EscapeJsonPathSegment(string segment)
        {
            if (!SafeJsonPathSegment.IsMatch(segment))
            {
                throw new UserFriendlyException("Invalid selector segment: " + segment);
            }

            return segment.Replace("'", "''", StringComparison.Ordinal);
        }
    }
}
