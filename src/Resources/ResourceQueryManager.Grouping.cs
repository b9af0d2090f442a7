/*
 * Supports dynamic-resource queries in four ways: it resolves which resource definitions to
 * recommend PostgreSQL indexes for, and builds the CREATE INDEX statements for one definition; it
 * folds flat, already grouped result rows into a nested tree of groups with counts and summaries;
 * it reads users from AbpUsers shaped like DynamicEntity query rows; and it resolves join keys to
 * definition ids. Grouping starts at BuildNestedGroups, which infers the column alias for each
 * group level from the first row and then recurses level by level. Summary columns are found by
 * position-based aliases such as __gs_0, and row counts by GroupCountAlias. Every grouping helper
 * is static and works only on the JObject rows it is given.
 */
using Abp.Domain.Uow;
using Abp.UI;
using Microsoft.EntityFrameworkCore;
using Bpm.Entities;
using Bpm.Resource;
using Bpm.Resources.Cache;
using static Bpm.DynamicQL.Utils.GetResourceHelper;
using Npgsql;
using Bpm.DynamicQL.InputDto;
using System.Collections.Generic;
using System.Linq;
using Bpm.DynamicQL.Utils;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Threading.Tasks;
using Bpm.DynamicQL.QueryBuilder.Dto;
using Bpm.DynamicQL.Fields;
using Bpm.EntityFrameworkCore;
using System.Globalization;
using System.Runtime.CompilerServices;

namespace Bpm.DynamicQL.Resources
{
    public partial class ResourceQueryManager : BpmDomainServiceBase, IResourceQueryManager
    {
        /// <summary>
        /// Only the first selector present is used, in the order DefinitionId, Key, AppCode, so a
        /// request that sets both DefinitionId and AppCode gets a single definition. DefinitionId
        /// and Key yield a one-element list, AppCode may yield several, and a request with none of
        /// the three throws.
        /// </summary>
        private async Task<List<global::Bpm.Resource.DynamicEntityDefinition>> ResolveIndexRecommendationDefinitions(IndexRecommendationInput input)
        {
            if (input.DefinitionId.HasValue)
            {
                var definition = await _resourceDefinitionManager.GetAsync(input.DefinitionId.Value)
                    ?? throw new UserFriendlyException(L("ResourceNotFound"));
                return new List<global::Bpm.Resource.DynamicEntityDefinition> { definition };
            }

            if (!string.IsNullOrWhiteSpace(input.Key))
            {
                var resource = await _resourceDefinitionManager.GetByKeyAsync(input.Key)
                    ?? throw new UserFriendlyException(L("ResourceNotFound{0}", input.Key));
                // The key lookup only supplies the id, and the definition is then loaded again by
                // that id through GetAsync, as in the DefinitionId branch.
                var definition = await _resourceDefinitionManager.GetAsync(resource.Id);
                return new List<global::Bpm.Resource.DynamicEntityDefinition> { definition };
            }

            if (!string.IsNullOrWhiteSpace(input.AppCode))
            {
                var definitions = await _resourceDefinitionManager.DynamicEntityDefinitionsList();
                // ModuleCode matches AppCode case-insensitively, and ordering by Id keeps the
                // returned list in a stable order between calls.
                var filtered = definitions.Where(x => x.ModuleCode.Equals(input.AppCode, StringComparison.OrdinalIgnoreCase))
                    .OrderBy(x => x.Id)
                    .ToList();
                if (filtered.Count == 0)
                {
                    throw new UserFriendlyException($"No resource definition found for appCode '{input.AppCode}'.");
                }

                return filtered;
            }

            throw new UserFriendlyException("Please specify key, definitionId, or appCode.");
        }

        /// <summary>
        /// Statements come out in a fixed order: two id-ordered indexes, then one expression index
        /// per schema field plus a trigram index for string fields, then one jsonb_path_ops index.
        /// Every index is partial on this DynamicEntityDefinitionId, and IF NOT EXISTS lets the
        /// same list run again without errors when the names already exist.
        /// </summary>
        private static IEnumerable<string> BuildDefinitionIndexes(int definitionId, IDictionary<string, global::Bpm.Resource.SchemaInfo> schema)
        {
            var statements = new List<string>();
            // The ordinal keeps names unique when two keys reduce to the same safe part, for
            // example "Order Date" and "order-date" both give "orderdate", so definition 5 gets
            // IX_DE_5_0_orderdate and IX_DE_5_1_orderdate.
            var ordinal = 0;
            // The first index covers rows with TenantId IS NULL. The second leads with TenantId so
            // it can serve queries that filter on a specific tenant.
            statements.Add(
                $"CREATE INDEX IF NOT EXISTS \"IX_DE_{definitionId}_tenantnull_id_desc\" " +
                $"ON \"DynamicEntity\" (\"DynamicEntityDefinitionId\", \"Id\" DESC) " +
                $"WHERE \"IsDeleted\"=false AND \"TenantId\" IS NULL AND \"DynamicEntityDefinitionId\"={definitionId};");

            statements.Add(
                $"CREATE INDEX IF NOT EXISTS \"IX_DE_{definitionId}_tenant_id_desc\" " +
                $"ON \"DynamicEntity\" (\"DynamicEntityDefinitionId\", \"TenantId\", \"Id\" DESC) " +
                $"WHERE \"IsDeleted\"=false AND \"DynamicEntityDefinitionId\"={definitionId};");

            foreach (var pair in schema)
            {
                // Single quotes are doubled because the key is placed inside a SQL string literal
                // after ->>.
                var fieldName = pair.Key.Replace("'", "''", StringComparison.Ordinal);
                var runtimeType = RuntimeFieldCatalog.FromSchemaType(pair.Value.Type);
                // Text-to-date and text-to-timestamp casts are not immutable, so those index the text.
                var cast = runtimeType is FieldDataType.Date or FieldDataType.DateTime ? string.Empty : RuntimeFieldCatalog.GetSqlCast(runtimeType);
                // With no cast the index is on the raw text value. PostgreSQL requires the extra
                // outer parentheses around an expression in CREATE INDEX.
                var expression = string.IsNullOrWhiteSpace(cast)
                    ? $"(\"Document\"->>'{fieldName}')"
                    : $"((\"Document\"->>'{fieldName}'){cast})";
                var baseName = SafeIndexNamePart(pair.Key);
                var indexBase = $"IX_DE_{definitionId}_{ordinal++}_{baseName}";

                statements.Add(
                    $"CREATE INDEX IF NOT EXISTS \"{indexBase}_expr\" " +
                    $"ON \"DynamicEntity\" ({expression}) " +
                    $"WHERE \"DynamicEntityDefinitionId\"={definitionId} AND \"IsDeleted\"=false;");

                // gin_trgm_ops comes from the pg_trgm extension. It lets LIKE and ILIKE substring
                // searches on text fields use the index, so only String fields get it.
                if (runtimeType == FieldDataType.String)
                {
                    statements.Add(
                        $"CREATE INDEX IF NOT EXISTS \"{indexBase}_trgm\" " +
                        $"ON \"DynamicEntity\" USING gin ((\"Document\"->>'{fieldName}') gin_trgm_ops) " +
                        $"WHERE \"DynamicEntityDefinitionId\"={definitionId} AND \"IsDeleted\"=false;");
                }
            }

            // jsonb_path_ops supports the @> containment operator over the whole Document.
            statements.Add(
                $"CREATE INDEX IF NOT EXISTS \"IX_DE_{definitionId}_jsonb_path\" " +
                $"ON \"DynamicEntity\" USING gin (\"Document\" jsonb_path_ops) " +
                $"WHERE \"DynamicEntityDefinitionId\"={definitionId} AND \"IsDeleted\"=false;");

            return statements;
        }

        /// <summary>
        /// Keeps only letters, digits and underscores, lowercases them and caps the result at 24
        /// characters. For example "Customer Name!" becomes "customername", and a blank or
        /// all-symbol key becomes "field". PostgreSQL truncates identifiers past 63 bytes, so the
        /// cap keeps the prefix and suffix from pushing names past that limit.
        /// </summary>
        private static string SafeIndexNamePart(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return "field";

            var chars = value.Where(ch => char.IsLetterOrDigit(ch) || ch == '_').ToArray();
            var normalized = new string(chars).ToLowerInvariant();
            if (string.IsNullOrWhiteSpace(normalized))
                normalized = "field";

            return normalized.Length > 24 ? normalized[..24] : normalized;
        }

        /// <summary>
        /// BuildGroupSummaryProjectionMetadata sets SqlExpression to an empty string and DataType
        /// to String. Only SummaryType, Alias and AuxAlias are read by the grouping code here.
        /// </summary>
        private sealed class GroupSummaryProjection
        {
            public required string SummaryType { get; init; }
            public required string Alias { get; init; }
            public required string SqlExpression { get; init; }
            public string? AuxAlias { get; init; }
            public string? AuxSqlExpression { get; init; }
            public required FieldDataType DataType { get; init; }
        }

        /// <summary>
        /// With no groups or no rows the rows come back as a new flat list. Otherwise the aliases
        /// come from rows[0] alone, so every row is expected to share its column names.
        /// </summary>
        private static List<JObject> BuildNestedGroups(
            IReadOnlyList<JObject> rows,
            List<ResourceGroup>? groups,
            List<SummaryDescriptor>? groupSummary)
        {
            if (groups == null || groups.Count == 0 || rows.Count == 0)
            {
                return rows.ToList();
            }

            var aliases = InferGroupAliases(rows[0], groups);
            var summaryProjections = BuildGroupSummaryProjectionMetadata(groupSummary);
            return BuildGroupLevel(rows, groups, aliases, summaryProjections, 0);
        }

        private static List<JObject> BuildGroupLevel(
            IReadOnlyList<JObject> rows,
            IReadOnlyList<ResourceGroup> groups,
            IReadOnlyList<string> aliases,
            IReadOnlyList<GroupSummaryProjection> summaryProjections,
            int level)
        {
            var alias = aliases[level];
            // The key is compared as text, so a missing value, JSON null and an empty string fall
            // into one group, and 1 and "1" fall into one group. GroupBy keeps first-seen order,
            // so groups follow the incoming row order.
            var groupedRows = rows
                .GroupBy(r => r[alias]?.ToString() ?? string.Empty)
                .ToList();

            var result = new List<JObject>(groupedRows.Count);
            foreach (var group in groupedRows)
            {
                var first = group.First();
                // The node's key is the first row's original token, cloned so it keeps its JSON
                // type (number, date, string) rather than the string form used for grouping.
                var keyToken = first[alias] ?? JValue.CreateNull();
                // Count adds up the per-row counts, so pre-aggregated rows carrying counts 3 and 4
                // give a group count of 7, while plain rows count 1 each.
                var groupedNode = new JObject
                {
                    ["key"] = keyToken.DeepClone(),
                    ["count"] = SumRowCount(group)
                };

                if (summaryProjections.Count > 0)
                {
                    groupedNode["summary"] = JArray.FromObject(CalculateGroupSummaryValues(group, summaryProjections));
                }

                // A null IsExpanded counts as expanded. A collapsed level still gets key, count
                // and summary but sets items to null and does not recurse.
                var isExpanded = groups[level].IsExpanded ?? true;
                if (!isExpanded)
                {
                    groupedNode["items"] = null;
                }
                else if (level == groups.Count - 1)
                {
                    // At the last group level the items are the rows themselves, with the internal
                    // count and summary columns removed.
                    groupedNode["items"] = JArray.FromObject(group.Select(RemoveInternalGroupFields).ToList());
                }
                else
                {
                    // Each recursion gets only this group's rows and the next alias, so the tree
                    // depth equals groups.Count.
                    groupedNode["items"] = JArray.FromObject(BuildGroupLevel(group.ToList(), groups, aliases, summaryProjections, level + 1));
                }

                result.Add(groupedNode);
            }

            return result;
        }

        /// <summary>
        /// Aliases are assigned by position: summaries [sum, avg] map to __gs_0 for the sum, and to
        /// __gs_1_sum plus __gs_1_cnt for the average. The rows must carry columns under these
        /// names for values to be found.
        /// </summary>
        private static IReadOnlyList<GroupSummaryProjection> BuildGroupSummaryProjectionMetadata(List<SummaryDescriptor>? groupSummary)
        {
            if (groupSummary == null || groupSummary.Count == 0)
            {
                return Array.Empty<GroupSummaryProjection>();
            }

            var projections = new List<GroupSummaryProjection>(groupSummary.Count);
            for (var i = 0; i < groupSummary.Count; i++)
            {
                var item = groupSummary[i];
                var summaryType = NormalizeSummaryType(item.SummaryType);
                var alias = $"__gs_{i}";
                projections.Add(new GroupSummaryProjection
                {
                    SummaryType = summaryType,
                    Alias = summaryType == "avg" ? $"{alias}_sum" : alias,
                    AuxAlias = summaryType == "avg" ? $"{alias}_cnt" : null,
                    SqlExpression = string.Empty,
                    DataType = FieldDataType.String
                });
            }

            return projections;
        }

        private static long SumRowCount(IEnumerable<JObject> rows)
        {
            long count = 0;
            foreach (var row in rows)
            {
                count += GetRowCount(row);
            }

            return count;
        }

        /// <summary>
        /// A row whose count column holds a non-negative integer is a pre-aggregated bucket and
        /// counts as that many. Any other row counts as 1.
        /// </summary>
        private static long GetRowCount(JObject row)
        {
            if (TryGetLong(row[GroupCountAlias], out var value) && value >= 0)
                return value;

            return 1;
        }

        /// <summary>
        /// Returns one value per projection, in projection order, so the summary array lines up by
        /// index with the requested groupSummary list.
        /// </summary>
        private static List<object?> CalculateGroupSummaryValues(IEnumerable<JObject> rows, IReadOnlyList<GroupSummaryProjection> projections)
        {
            var rowsList = rows.ToList();
            var values = new List<object?>(projections.Count);
            foreach (var summary in projections)
            {
                switch (summary.SummaryType)
                {
                    // A row's own value is used when it parses, and otherwise its row count. For
                    // example, one row with __gs_0 = 5 and one row with no value but a count of 2
                    // give 7.
                    case "count":
                        {
                            long count = 0;
                            foreach (var row in rowsList)
                            {
                                if (TryGetLong(row[summary.Alias], out var rawCount))
                                {
                                    count += rawCount;
                                }
                                else
                                {
                                    count += GetRowCount(row);
                                }
                            }

                            values.Add(count);
                            break;
                        }
                    // Null and non-numeric values are skipped, and a group with no numeric values
                    // reports 0 rather than null.
                    case "sum":
                        {
                            decimal total = 0;
                            foreach (var row in rowsList)
                            {
                                if (TryGetDecimal(row[summary.Alias], out var value))
                                {
                                    total += value;
                                }
                            }

                            values.Add(total);
                            break;
                        }
                    // The result is weighted: partial sums and partial counts are added up
                    // separately and divided once. For example, sums 10 and 20 with counts 2 and 3
                    // give 30 / 5 = 6, not the 5.5 that averaging 5 and 6.67 would give. A total
                    // count of 0 gives null.
                    case "avg":
                        {
                            decimal total = 0;
                            long count = 0;
                            foreach (var row in rowsList)
                            {
                                if (TryGetDecimal(row[summary.Alias], out var value))
                                    total += value;
                                if (!string.IsNullOrWhiteSpace(summary.AuxAlias) && TryGetLong(row[summary.AuxAlias!], out var c))
                                    count += c;
                            }

                            values.Add(count > 0 ? total / count : (decimal?)null);
                            break;
                        }
                    case "min":
                        values.Add(GetGroupExtremeValue(rowsList, summary.Alias, isMin: true));
                        break;
                    case "max":
                        values.Add(GetGroupExtremeValue(rowsList, summary.Alias, isMin: false));
                        break;
                    // Unknown summary types add null so later values keep their index.
                    default:
                        values.Add(null);
                        break;
                }
            }

            return values;
        }

        /// <summary>
        /// Null and missing values are ignored, and on ties the earlier row wins because only a
        /// strict comparison replaces best. If every value is null the result is null.
        /// </summary>
        private static object? GetGroupExtremeValue(IReadOnlyList<JObject> rows, string alias, bool isMin)
        {
            JToken? best = null;
            foreach (var row in rows)
            {
                var token = row[alias];
                if (token == null || token.Type == JTokenType.Null || token.Type == JTokenType.Undefined)
                    continue;

                if (best == null)
                {
                    best = token;
                    continue;
                }

                var comparison = CompareSummaryToken(token, best);
                if ((isMin && comparison < 0) || (!isMin && comparison > 0))
                {
                    best = token;
                }
            }

            return TokenToSummaryObject(best);
        }

        /// <summary>
        /// Comparison is tried in order: numeric when both sides parse as decimals, so "10" sorts
        /// above "9", then dates, then case-insensitive ordinal text as the last resort.
        /// </summary>
        private static int CompareSummaryToken(JToken left, JToken right)
        {
            if (TryGetDecimal(left, out var leftDecimal) && TryGetDecimal(right, out var rightDecimal))
                return decimal.Compare(leftDecimal, rightDecimal);

            if (TryGetDateTime(left, out var leftDate) && TryGetDateTime(right, out var rightDate))
                return DateTime.Compare(leftDate, rightDate);

            var leftText = left.ToString();
            var rightText = right.ToString();
            return string.Compare(leftText, rightText, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Integer tokens convert directly. Other tokens are parsed from their text with
        /// NumberStyles.Any and the invariant culture, so "1,000" is read as 1000.
        /// </summary>
        private static bool TryGetLong(JToken? token, out long value)
        {
            value = 0;
            if (token == null || token.Type == JTokenType.Null || token.Type == JTokenType.Undefined)
                return false;

            if (token.Type == JTokenType.Integer)
            {
                value = token.Value<long>();
                return true;
            }

            return long.TryParse(token.ToString(), NumberStyles.Any, CultureInfo.InvariantCulture, out value);
        }

        private static bool TryGetDecimal(JToken? token, out decimal value)
        {
            value = default;
            if (token == null || token.Type == JTokenType.Null || token.Type == JTokenType.Undefined)
                return false;

            // Integer and Float tokens convert directly, and strings such as "12.50" are parsed
            // with the invariant culture.
            if (token.Type == JTokenType.Integer || token.Type == JTokenType.Float)
            {
                value = token.Value<decimal>();
                return true;
            }

            return decimal.TryParse(token.ToString(), NumberStyles.Any, CultureInfo.InvariantCulture, out value);
        }

        /// <summary>
        /// Date tokens convert directly. Text is tried with the invariant culture first, then the
        /// current culture, and a string with no offset is taken as local time.
        /// </summary>
        private static bool TryGetDateTime(JToken? token, out DateTime value)
        {
            value = default;
            if (token == null || token.Type == JTokenType.Null || token.Type == JTokenType.Undefined)
                return false;

            if (token.Type == JTokenType.Date)
            {
                value = token.Value<DateTime>();
                return true;
            }

            return DateTime.TryParse(token.ToString(), CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out value) ||
                DateTime.TryParse(token.ToString(), CultureInfo.CurrentCulture, DateTimeStyles.AssumeLocal, out value);
        }

        /// <summary>
        /// ToObject&lt;object&gt; turns a JValue into its plain CLR value, so summaries serialize
        /// as numbers, strings or dates rather than tokens.
        /// </summary>
        private static object? TokenToSummaryObject(JToken? token)
        {
            if (token == null || token.Type == JTokenType.Null || token.Type == JTokenType.Undefined)
                return null;

            return token.ToObject<object>();
        }

        /// <summary>
        /// Columns are dropped by a case-insensitive match on the count alias or the __gs_ prefix.
        /// Values are deep-cloned so the output rows do not share tokens with the input rows.
        /// </summary>
        private static JObject RemoveInternalGroupFields(JObject row)
        {
            var output = new JObject();
            var properties = row.Properties();
            foreach (var property in properties)
            {
                if (property.Name.Equals(GroupCountAlias, StringComparison.OrdinalIgnoreCase))
                    continue;

                if (property.Name.StartsWith("__gs_", StringComparison.OrdinalIgnoreCase))
                    continue;

                output[property.Name] = property.Value.DeepClone();
            }

            return output;
        }

        /// <summary>
        /// The expected name is the selector's last segment, with the interval appended when one is
        /// given. For example, selector "order.createdAt" with interval "month" matches
        /// "createdAt_month" or any column starting with "createdAt_month_". With no match, the
        /// group takes the column at its own position in the row.
        /// </summary>
        private static List<string> InferGroupAliases(JObject sample, IReadOnlyList<ResourceGroup> groups)
        {
            var aliases = new List<string>(groups.Count);
            var available = sample.Properties().Select(p => p.Name).ToList();
            foreach (var group in groups)
            {
                var leaf = group.Selector.Split('.').Last();
                var expected = string.IsNullOrWhiteSpace(group.GroupInterval) ? leaf : $"{leaf}_{group.GroupInterval}";
                var match = available.FirstOrDefault(p =>
                    p.Equals(expected, StringComparison.OrdinalIgnoreCase) ||
                    p.StartsWith(expected + "_", StringComparison.OrdinalIgnoreCase));

                aliases.Add(match ?? available[aliases.Count]);
            }

            return aliases;
        }
        /// <summary>
        /// Returns users in the same row shape as dynamic entities, with user fields placed under
        /// Document.data. Because the SQL is raw, tenant and soft-delete filtering is written by
        /// hand inside a unit of work.
        /// </summary>
        private async Task<List<JObject>> GetFormApiUsersData(
            GetResourceInput input)
        {
            return await _unitOfWorkManager.WithUnitOfWorkAsync(async () =>
            {
                string sql;
                // A host context (null tenant) sees only users whose TenantId IS NULL. A tenant
                // context sees only that tenant's users.
                int? TenantId = _unitOfWorkManager.Current.GetTenantId();
                if (TenantId == null)
                {
                    sql = $"\"User\".\"{nameof(Abp.Domain.Entities.IMayHaveTenant.TenantId)}\" IS NULL AND \"User\".\"IsDeleted\"=false ";
                }
                else
                    sql = $"\"User\".\"{nameof(Abp.Domain.Entities.IMayHaveTenant.TenantId)}\"={TenantId} AND \"User\".\"IsDeleted\"=false";

                bool isRoleIncluded = false;
                // The returned fragment is wrapped in parentheses and ANDed, so any OR inside it
                // cannot widen the tenant and IsDeleted filter. Its parameters are passed along
                // with the query.
                var sqlFilterQuery = ProcessUserQueryString(input.QueryString, ref isRoleIncluded, out var filterQueryParams);
                // apply filter query
                if (!string.IsNullOrWhiteSpace(sqlFilterQuery))
                {
                    sql = sql + $" AND ( {sqlFilterQuery} )";
                }

                List<NpgsqlParameter> parameters = new List<NpgsqlParameter>(filterQueryParams);

                // The constant 0 columns and the nameof-based column names give the result the
                // column set that DynamicEntitiesQuery maps.
                var rawSql = $@"
                                SELECT 
                                    ""User"".""{nameof(DynamicEntityQuery.Id)}"",
                                    0 AS ""DynamicEntityDefinitionId"",  
                                    0 AS ""OrganizationUnitId"",
                                    ""User"".""{nameof(Entity.TenantId)}"",
                                    ""User"".""{nameof(Entity.CreatorUserId)}"",
                                    ""User"".""{nameof(Entity.CreationTime)}"",
                                    ""User"".""{nameof(Entity.LastModifierUserId)}"",
                                    ""User"".""{nameof(Entity.LastModificationTime)}"",
                                    ""User"".""{nameof(Entity.DeleterUserId)}"",
                                    ""User"".""{nameof(Entity.DeletionTime)}"",
                                    ""User"".""{nameof(Entity.IsDeleted)}"",
                                    jsonb_build_object(
                                        'id', ""User"".""Id"",
                                        'data', jsonb_build_object(
                                            'id', ""User"".""Id"",'id', ""User"".""Id"",
                                            'title', ""User"".""Title"",
                                            'name', ""User"".""Name"",
                                            'username', ""User"".""UserName"",
                                            'surname', ""User"".""Surname"",
                                            'phoneNumber', ""User"".""PhoneNumber"",
                                            'emailAddress', ""User"".""EmailAddress""
                                        )
                                    ) AS ""Document""
                                FROM
                                    public.""AbpUsers"" as ""User""
                            ";

                // The role tables are joined only when ProcessUserQueryString sets isRoleIncluded.
                // A user who matches through several roles can then appear once per matching role.
                if (isRoleIncluded)
                {
                    rawSql += $@" 
                          INNER JOIN ""AbpUserRoles"" as ""UserRoles"" on ""User"".""Id"" = ""UserRoles"".""UserId""
                          INNER JOIN ""AbpRoles"" as ""Role"" on ""UserRoles"".""RoleId"" = ""Role"".""Id""";
                }

                rawSql = rawSql + $@"WHERE " + sql;

                // order by sort field (sorting on db is faster)
                if (input.Sort != null)
                {
                    // A sort such as "Name DESC" gives column Name and DESC. The column keeps only
                    // letters, digits and underscores, falls back to Id when empty, and any
                    // direction other than DESC becomes ASC. The name is quoted, so it must match
                    // the AbpUsers column's case.
                    string[] sortField = input.Sort.Split(' ');
                    var sortColumn = new string(sortField[0].Where(ch => char.IsLetterOrDigit(ch) || ch == '_').ToArray());
                    var sortDirection = sortField.Length > 1 && sortField[1].Equals("DESC", StringComparison.OrdinalIgnoreCase) ? "DESC" : "ASC";
                    rawSql = rawSql + $@" ORDER BY ""User"".""{(sortColumn.Length > 0 ? sortColumn : "Id")}"" {sortDirection}";
                }
                else
                {
                    rawSql = rawSql + $@" ORDER BY ""User"".""Id"" ASC";
                }

                // apply skip and take
                var contextQuery = DbContext.DynamicEntitiesQuery.FromSqlRaw(
          Bpm.DynamicQL.Resources.ResourceSqlPlanBuilder.EscapeForFromSqlRaw(rawSql),
          parameters.ToArray());

                // Skip and Take are composed onto the raw SQL by EF Core, so paging runs in the
                // database after the ORDER BY.
                var resourcesQuery = await contextQuery
                .Skip(input.Skip)
                .Take(input.Limit).ToListAsync();
                return resourcesQuery
                .Select(deq => deq.DocumentObject)
                .ToList();

            });
        }

        /// <summary>
        /// Registers each join's source and target under the alias returned by CommonHelper.GetKey.
        /// Dynamic keys without an id get one by looking up their key, and a missing resource
        /// throws. The same dictionary is changed in place and returned.
        /// </summary>
        private async Task<Dictionary<string, Bpm.DynamicQL.QueryBuilder.Dto.ResourceKey>> PrepareTableNames(List<ResourceJoin> joins, Dictionary<string, ResourceKey> tableNames)
        {
            // resolve the dynamic resource definition with definition id's
            foreach (ResourceJoin join in joins)
            {

                //Source
                var sidKey = CommonHelper.GetKey(join.Sid, out var sidKeyAs);
                // TryAdd fails when the alias is already present, so an alias used in several
                // joins is looked up only once, and an entry passed in by the caller is left as it
                // was.
                var isSidAdded = tableNames.TryAdd(sidKeyAs!, sidKey);
                if (isSidAdded)
                {
                    if (sidKey.IsDynamic && !sidKey.Id.HasValue)
                    {
                        var sourceResource = await _resourceDefinitionManager.GetByKeyAsync(sidKey.Key)
                        ?? throw new UserFriendlyException(L("ResourceNotFound{0}", sidKey.Key));
                        sidKey.Id = sourceResource.Id;
                    }
                }

                //Target
                var tidKey = CommonHelper.GetKey(join.Tid, out var tidKeyAs);
                // The target side follows the same rules as the source: only a newly added dynamic
                // key without an id is resolved.
                var isTidAdded = tableNames.TryAdd(tidKeyAs!, tidKey);
                if (isTidAdded)
                {
                    if (tidKey.IsDynamic && !tidKey.Id.HasValue)
                    {
                        var targetResource = await _resourceDefinitionManager.GetByKeyAsync(tidKey.Key)
                        ?? throw new UserFriendlyException(L("ResourceNotFound{0}", tidKey.Key));
                        tidKey.Id = targetResource.Id;
                    }
                }
            }

            return tableNames;
        }
    }
}
