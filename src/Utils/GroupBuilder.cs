/*
 * Turns a list of group selectors into SQL fragments: pairs of a quoted alias and an expression
 * for the select list, a matching GROUP BY expression list and, in header-filter mode, an ORDER BY
 * list. When a field catalog is given, each selector is resolved through FieldExpressionResolver.
 * Without one, a fallback path splits "alias.field" and reads either real columns or document JSON
 * fields. A group interval turns numeric fields into fixed-width buckets and date fields into
 * truncated timestamps or extracted date parts. IsSortColumnInGroup and IsDateInterval are
 * separate checks that callers can use on the same group list.
 */
using Abp.UI;
using System;
using System.Collections.Generic;
using Bpm.DynamicQL.Fields;
using Bpm.DynamicQL.InputDto;
using System.Linq;
using System.Text.RegularExpressions;
using Bpm.DynamicQL.Common;
using Bpm.DynamicQL.QueryBuilder.Dto;
using Bpm.Common;

namespace Bpm.DynamicQL.Utils
{
    internal static class GroupBuilder
    {
        /// <summary>
        /// Overload for callers that need no ordering: header-filter mode is off and the order-by
        /// output is discarded.
        /// </summary>
        internal static string GroupBuild(List<ResourceGroup> groups, Dictionary<string, ResourceKey> tableNames, out string groupQuery, string mainAlias = null, IFieldCatalog fieldCatalog = null)
        {
            return GroupBuild(groups, tableNames, out groupQuery, out _, mainAlias, fieldCatalog, false);
        }

        /// <summary>
        /// All outputs are built in step, with one entry per group in each. tableNames must not be
        /// empty when mainAlias is null or when a selector has no table prefix, because First()
        /// throws on an empty dictionary. A blank selector is rejected with a
        /// UserFriendlyException.
        /// </summary>
        internal static string GroupBuild(
            List<ResourceGroup> groups,
            Dictionary<string, ResourceKey> tableNames,
            out string groupQuery,
            out string groupOrderBy,
            string mainAlias = null,
            IFieldCatalog fieldCatalog = null,
            bool headerFilterMode = false
        )
        {
            groupQuery = string.Empty;
            groupOrderBy = string.Empty;
            string query = string.Empty;

            if (mainAlias == null) mainAlias = tableNames.First().Key;
            // Counts how often each projection alias has been produced, ignoring case, so that
            // repeated selectors get distinct suffixed aliases in BuildProjectionAlias.
            var projectionKeyCount = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

            for (int i = 0; i < groups.Count; i++)
            {
                var group = groups[i];
                if (string.IsNullOrWhiteSpace(group.Selector))
                {
                    throw new UserFriendlyException("Group selector is required.");
                }

                // A non-empty select list marks "not the first group", so the separator goes into
                // every output at the same time. This keeps the select pairs, the GROUP BY list
                // and the ORDER BY list aligned entry for entry.
                if (!string.IsNullOrEmpty(query))
                {
                    query += ",";
                    groupQuery += ",";
                    if (headerFilterMode)
                    {
                        groupOrderBy += ",";
                    }
                }

                if (fieldCatalog != null)
                {
                    // The resolver returns typed and raw SQL for the selector, together with its
                    // qualified name and field descriptor. The same expression is then used in the
                    // select pair, the grouping list and the order list, so the selected value is
                    // exactly what is grouped.
                    SqlBuiltExpression built = FieldExpressionResolver.Resolve(
                        group.Selector,
                        tableNames,
                        mainAlias,
                        fieldCatalog,
                        out string qualifiedSelector,
                        out var descriptor);

                    string expression = BuildGroupExpression(built, descriptor, group.GroupInterval, headerFilterMode);
                    string alias = BuildProjectionAlias(qualifiedSelector, group.GroupInterval, projectionKeyCount);
                    query += $" '{alias}', {expression} ";
                    groupQuery += expression;
                    if (headerFilterMode)
                    {
                        groupOrderBy += BuildGroupOrderExpression(expression);
                    }
                    continue;
                }

                var name = group.Selector;
                string tableAlias = string.Empty;
                // Fallback path: "orders.total" gives alias orders and field total, and any
                // segments after the second are ignored. A selector without a dot uses the first
                // entry of tableNames.
                var names = group.Selector.Split(new string[] { "." }, StringSplitOptions.RemoveEmptyEntries);
                if (names.Length >= 2)
                {
                    tableAlias = names[0];
                    name = names[1];
                }

                ResourceKey tableKey;
                if (!string.IsNullOrEmpty(tableAlias))
                {
                    if (!tableNames.ContainsKey(tableAlias)) throw new UserFriendlyException(tableAlias + " not found in select Group");
                    tableKey = tableNames[tableAlias];
                }
                else
                {
                    tableKey = tableNames.First().Value;
                    tableAlias = tableNames.First().Key;
                }

                query += BuildFallbackField(tableKey, tableAlias, name, group.GroupInterval, out var groupExpr);
                groupQuery += groupExpr;
                if (headerFilterMode)
                {
                    groupOrderBy += BuildGroupOrderExpression(groupExpr);
                }
            }

            return query;
        }

        /// <summary>
        /// A sort column counts as grouped if it matches a group selector after trimming, ignoring
        /// case, or if it is a dotted column such as "Customer.name" and there is a group on
        /// "Customer.id". Null or empty groups give false.
        /// </summary>
        internal static bool IsSortColumnInGroup(string columnName, List<ResourceGroup> groups)
        {
            if (groups == null || groups.Count == 0)
            {
                return false;
            }

            var normalizedSortSelector = columnName.Trim();
            var isInGroup = groups.Any(group =>
                string.Equals(group.Selector?.Trim(), normalizedSortSelector, StringComparison.OrdinalIgnoreCase)
            );

            if (isInGroup)
            {
                return true;
            }

            // Handle scenario where sort is "Entity.field" and group is "Entity.id"
            if (normalizedSortSelector.Contains('.'))
            {
                // Only the first segment is used, so "a.b.c" is checked against "a.id".
                var parts = normalizedSortSelector.Split(new[] { "." }, StringSplitOptions.RemoveEmptyEntries);
                var entityName = parts[0];
                var checkInGroup = entityName + ".id";
                
                return groups.Any(group =>
                    string.Equals(group.Selector?.Trim(), checkInGroup, StringComparison.OrdinalIgnoreCase)
                );
            }

            return false;
        }

        /// <summary>
        /// Date units accepted for grouping, stored in lower case. The set uses the default
        /// case-sensitive comparer, so callers trim and lower-case the interval before looking it
        /// up.
        /// </summary>
        private static readonly HashSet<string> AllowedDateIntervals =
            new HashSet<string>
            {
                "year",
                "quarter",
                "month",
                "day",
                "hour",
                "minute",
                "second"
            };

        /// <summary>
        /// A positive integer interval on an Int or Decimal field makes buckets: interval 10 maps
        /// 37 to floor(37 / 10) * 10 = 30. An allowed date word on a Date or DateTime field
        /// truncates the value, or extracts one part of it in header-filter mode. Any other
        /// interval, such as "month" on an Int field or "10" on a date field, is ignored. Without a
        /// bucket, numeric, date and bool fields use the typed expression and every other type uses
        /// the raw one.
        /// </summary>
        internal static string BuildGroupExpression(
            SqlBuiltExpression built,
            FieldDescriptor descriptor,
            string groupInterval,
            bool headerFilterMode = false
        )
        {
            if (!string.IsNullOrWhiteSpace(groupInterval))
            {
                if (int.TryParse(groupInterval, out var bucketSize) &&
                    bucketSize > 0 &&
                    (descriptor.DataType == FieldDataType.Int || descriptor.DataType == FieldDataType.Decimal))
                {
                    return $"floor(({built.TypedExpr}) / {bucketSize}) * {bucketSize}";
                }

                var normalizedInterval = groupInterval.Trim().ToLowerInvariant();
                if (AllowedDateIntervals.Contains(normalizedInterval)
                    && (descriptor.DataType == FieldDataType.Date || descriptor.DataType == FieldDataType.DateTime))
                {
                    if (headerFilterMode)
                    {
                        // Header-filter mode groups by the date part alone. For "month", March of
                        // every year falls into the same value 3, whereas date_trunc keeps the
                        // years apart.
                        return BuildHeaderFilterDatePartExpression(built.TypedExpr, normalizedInterval);
                    }

                    // date_trunc rounds down to the unit: for "month", the 17th of a month at
                    // 10:05 becomes the first of that month at midnight.
                    return $"date_trunc('{normalizedInterval}', ({built.TypedExpr})::timestamp)";
                }
            }

            return descriptor.DataType switch
            {
                FieldDataType.Int => built.TypedExpr,
                FieldDataType.Decimal => built.TypedExpr,
                FieldDataType.Date => built.TypedExpr,
                FieldDataType.DateTime => built.TypedExpr,
                FieldDataType.Bool => built.TypedExpr,
                _ => built.RawExpr
            };
        }

        /// <summary>
        /// True only for a non-blank interval that, once trimmed and lower-cased, is one of the
        /// allowed date words. Numeric bucket sizes give false.
        /// </summary>
        internal static bool IsDateInterval(string groupInterval)
        {
            if (string.IsNullOrWhiteSpace(groupInterval))
            {
                return false;
            }

            return AllowedDateIntervals.Contains(groupInterval.Trim().ToLowerInvariant());
        }

        /// <summary>
        /// Maps each allowed interval to its EXTRACT field. The throw is reached only if the set
        /// and this switch disagree, because BuildGroupExpression checks the set before calling
        /// here. The CASE keeps null inputs null, and the cast to int makes the extracted parts
        /// compare and sort as integers.
        /// </summary>
        private static string BuildHeaderFilterDatePartExpression(string typedExpr, string normalizedInterval)
        {
            var extractPart = normalizedInterval switch
            {
                "year" => "YEAR",
                "quarter" => "QUARTER",
                "month" => "MONTH",
                "day" => "DAY",
                "hour" => "HOUR",
                "minute" => "MINUTE",
                "second" => "SECOND",
                _ => throw new UserFriendlyException("Unsupported date group interval: " + normalizedInterval)
            };

            return $"CASE WHEN ({typedExpr}) IS NULL THEN NULL ELSE EXTRACT({extractPart} FROM ({typedExpr})::timestamp)::int END";
        }

        /// <summary>
        /// Ascending with nulls placed last; used only for header-filter ordering.
        /// </summary>
        private static string BuildGroupOrderExpression(string groupExpr)
        {
            return groupExpr + " ASC NULLS LAST";
        }

        /// <summary>
        /// Builds the alias from the resolver's projection alias plus an interval suffix. In the
        /// suffix, spaces are removed, hyphens become underscores and single quotes are doubled, so
        /// the alias can sit inside a single-quoted literal. With the case-insensitive dictionary
        /// from GroupBuild, the first "amount_10" stays as it is, the second becomes "amount_10_2"
        /// and the third "amount_10_3".
        /// </summary>
        private static string BuildProjectionAlias(
            string qualifiedSelector,
            string groupInterval,
            IDictionary<string, int> projectionKeyCount
        )
        {
            var projectionKey = FieldExpressionResolver.GetProjectionAlias(qualifiedSelector);
            if (!string.IsNullOrWhiteSpace(groupInterval))
            {
                var normalizedInterval = groupInterval.Trim().Replace(" ", string.Empty, StringComparison.Ordinal)
                    .Replace("-", "_", StringComparison.Ordinal).Replace("'", "''", StringComparison.Ordinal);
                projectionKey = $"{projectionKey}_{normalizedInterval}";
            }

            if (!projectionKeyCount.TryGetValue(projectionKey, out var currentCount))
            {
                projectionKeyCount[projectionKey] = 1;
                return projectionKey;
            }

            currentCount++;
            projectionKeyCount[projectionKey] = currentCount;
            return $"{projectionKey}_{currentCount}";
        }

        /// <summary>
        /// Fallback when there is no catalog. It returns the quoted alias and expression pair, and
        /// gives the bare expression through groupQuery. Any non-blank interval is used directly as
        /// the date_trunc unit after its single quotes are doubled.
        /// </summary>
        private static string BuildFallbackField(
            ResourceKey tableNameObj,
            string tableName,
            string groupName,
            string groupBy,
            out string groupQuery
        )
        {
            // The returned name is what the SQL reads; alterName is only used as the label in the
            // select pair.
            var columnName = CommonHelper.GetAlternateColumnName(groupName, out var alterName);
            groupBy = groupBy?.Replace("'", "''");

            // Dynamic resources keep their fixed columns as real columns and all other fields
            // inside the document JSON. Other resources use real columns only.
            if (tableNameObj.IsDynamic)
            {
                // A fixed column is grouped directly, or passed to date_trunc as it is when an
                // interval is set, with no cast.
                if (ColumnNames.DynamicEntityStaticColumns.Contains(columnName))
                {
                    if (string.IsNullOrWhiteSpace(groupBy))
                    {
                        groupQuery = $" \"{tableName}\".\"{columnName}\" ";
                        return $" '{alterName}', \"{tableName}\".\"{columnName}\" ";
                    }

                    groupQuery = $" date_trunc('{groupBy}', \"{tableName}\".\"{columnName}\") ";
                    return $" '{alterName}', date_trunc('{groupBy}', \"{tableName}\".\"{columnName}\") ";
                }

                // ->> yields text, so a document field must be cast to timestamp before
                // date_trunc. Without an interval, the text value itself is grouped.
                if (!string.IsNullOrWhiteSpace(groupBy))
                {
                    groupQuery = $" date_trunc('{groupBy}', (\"{tableName}\".\"{ColumnNames.ProcessResource.Document}\"->>'{columnName}')::timestamp) ";
                    return $" '{alterName}', date_trunc('{groupBy}', (\"{tableName}\".\"{ColumnNames.ProcessResource.Document}\"->>'{columnName}')::timestamp) ";
                }

                groupQuery = $" \"{tableName}\".\"{ColumnNames.ProcessResource.Document}\"->>'{columnName}' ";
                return $" '{alterName}', \"{tableName}\".\"{ColumnNames.ProcessResource.Document}\"->>'{columnName}' ";
            }

            // Non-dynamic column names go through NormalizeHelper.ColumnNames with the resource
            // key, and are cast to timestamp before truncation.
            var normalizedColumnName = NormalizeHelper.ColumnNames(columnName, tableNameObj.Key);
            if (!string.IsNullOrWhiteSpace(groupBy))
            {
                groupQuery = $" date_trunc('{groupBy}', (\"{tableName}\".\"{normalizedColumnName}\")::timestamp) ";
                return $" '{alterName}', date_trunc('{groupBy}', (\"{tableName}\".\"{normalizedColumnName}\")::timestamp) ";
            }

            groupQuery = $" \"{tableName}\".\"{normalizedColumnName}\" ";
            return $" '{alterName}', \"{tableName}\".\"{normalizedColumnName}\" ";
        }
    }
}
