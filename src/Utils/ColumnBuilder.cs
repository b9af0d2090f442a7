/*
 * Turns the select list of a dynamic query into PostgreSQL select-list text: comma-joined pairs of
 * a quoted name and an SQL expression, one pair per requested column. ColumnBuild tries each
 * column against the aggregate patterns (count, sum, avg, max, min), then the "expression AS
 * alias" pattern, and otherwise treats it as a plain column. Each Populate method returns its "
 * 'key', expr " fragment, and the aggregate ones also record the key and expression in the
 * caller's aggrColumns dictionary. All except count resolve table prefixes through tableNames,
 * binding unprefixed columns to its first entry. IsAggregateProjection and
 * IsAggregateOnlyProjection classify a select list without building anything.
 */
using Abp.UI;
using Bpm.DynamicQL.Common;
using Bpm.DynamicQL.QueryBuilder.Dto;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace Bpm.DynamicQL.Utils
{
    /// <summary>
    /// Provides column selection-related logic for the data query builder.
    /// </summary>
    internal static class ColumnBuilder
    {
        /// <summary>
        /// Matches "count", "count *", "count Table", "count Table.Col" and "count distinct
        /// Table.Col". Whitespace must follow the keyword, so "counter" does not match. Group 1
        /// holds everything after that whitespace and does not succeed when count stands alone.
        /// </summary>
        private const string CountRegex =
             @"^count(?:\s+(.+))?$";
        /// <summary>
        /// These patterns require the keyword, whitespace, then an argument captured whole in group
        /// 1. A bare "sum" without an argument falls through to the later patterns.
        /// </summary>
        private const string SumRegex = @"^sum\s+(.+)$";
        private const string AvgRegex = @"^avg\s+(.+)$";
        private const string MaxRegex = @"^max\s+(.+)$";
        private const string MinRegex = @"^min\s+(.+)$";
        /// <summary>
        /// Only IsAggregateProjection uses this pattern. It finds a call such as "coalesce(x) AS
        /// total" anywhere in the text, so such a column counts as an aggregate even though
        /// ColumnBuild handles it through FunctionAsRegex.
        /// </summary>
        private const string FunctionCallAsRegex = @"\b(\w+)\([^)]*\)\s+AS\s+(\w+)";
        /// <summary>
        /// The greedy first group splits at the last " AS ". ColumnBuild passes no IgnoreCase, so
        /// "x as y" is not treated as an alias.
        /// </summary>
        private const string FunctionAsRegex = @"^(.*)\sAS\s(.*)$";
        #region Column-independent logic

        /// <summary>
        /// Checks whether the specified column is an aggregate function.
        /// </summary>
        internal static bool IsAggregateProjection(string column)
        {
            // Null, empty or blank entries are never aggregates.
            if (String.IsNullOrWhiteSpace(column))
            {
                return false;
            }

            // These are the same prefix patterns ColumnBuild uses, without the plain "AS" pattern.
            // So "Table.Col AS alias" is not an aggregate here, while "fn(...) AS alias" is.
            return Regex.IsMatch(column, CountRegex, RegexOptions.IgnoreCase)
                || Regex.IsMatch(column, SumRegex, RegexOptions.IgnoreCase)
                || Regex.IsMatch(column, AvgRegex, RegexOptions.IgnoreCase)
                || Regex.IsMatch(column, MaxRegex, RegexOptions.IgnoreCase)
                || Regex.IsMatch(column, MinRegex, RegexOptions.IgnoreCase)
                || Regex.IsMatch(column, FunctionCallAsRegex, RegexOptions.IgnoreCase);
        }


        /// <summary>
        /// Checks whether all specified columns are aggregate functions.
        /// </summary>
        internal static bool IsAggregateOnlyProjection(IEnumerable<string> columns)
        {
            // A null list yields false rather than throwing.
            if (columns == null)
            {
                return false;
            }

            // Blank entries are dropped before the check, so ["count", ""] counts as
            // aggregate-only.
            var validColumns = columns
                .Where(x => !String.IsNullOrWhiteSpace(x))
                .ToList();

            // An empty or all-blank list is not aggregate-only; without the Count check, All on an
            // empty list would return true.
            return validColumns.Count > 0 
                && validColumns.All(IsAggregateProjection);
        }

        /// <summary>
        /// Builds the SQL expressions for the specified columns, including aggregate functions like count, sum, avg, max, and min.
        /// </summary>
        internal static string ColumnBuild(List<string> columns, Dictionary<string, ResourceKey> tableNames, ref Dictionary<string, string> aggrColumns)
        {
            string sqlTextColumns = string.Empty;

            //Populating and identifying the table and columns mentioned in the select
            foreach (var column in columns)
            {
                // A comma goes before every fragment except the first.
                if (!String.IsNullOrEmpty(sqlTextColumns))
                    sqlTextColumns += ",";

                // The arms are tried in order, so a column starting with an aggregate keyword is
                // never taken as "expr AS alias". For example, "sum Orders.Amount AS total"
                // reaches PopulateSumColumn with "Orders.Amount AS total" as its argument. A
                // matched column is matched twice: once in the guard and again to get the Match.
                sqlTextColumns += column switch
                {
                    _ when Regex.IsMatch(column, CountRegex, RegexOptions.IgnoreCase) =>
                        PopulateCountColumn(Regex.Match(column, CountRegex, RegexOptions.IgnoreCase), tableNames, ref aggrColumns),

                    _ when Regex.IsMatch(column, SumRegex, RegexOptions.IgnoreCase) =>
                        PopulateSumColumn(Regex.Match(column, SumRegex, RegexOptions.IgnoreCase), tableNames, ref aggrColumns),

                    _ when Regex.IsMatch(column, AvgRegex, RegexOptions.IgnoreCase) =>
                        PopulateAvgColumn(Regex.Match(column, AvgRegex, RegexOptions.IgnoreCase), tableNames, ref aggrColumns),

                    _ when Regex.IsMatch(column, MaxRegex, RegexOptions.IgnoreCase) =>
                        PopulateMaxColumn(Regex.Match(column, MaxRegex, RegexOptions.IgnoreCase), tableNames, ref aggrColumns),

                    _ when Regex.IsMatch(column, MinRegex, RegexOptions.IgnoreCase) =>
                        PopulateMinColumn(Regex.Match(column, MinRegex, RegexOptions.IgnoreCase), tableNames, ref aggrColumns),

                    _ when Regex.IsMatch(column,  FunctionAsRegex) =>
                        PopulateFunctionColumn(Regex.Match(column, FunctionAsRegex), tableNames, ref aggrColumns),

                    _ => PopulateCommonColumn(column, tableNames)
                };
            }

            // An empty list gives an empty string; a null list throws in the foreach.
            return sqlTextColumns;
        }

        /// <summary>
        /// Handles "expression AS alias": the expression is built by a recursive ColumnBuild call,
        /// and the result is keyed by the alias.
        /// </summary>
        private static string PopulateFunctionColumn(Match functionMatch, Dictionary<string, ResourceKey> tableNames, ref Dictionary<string, string> aggrColumns)
        {

            // Group 2 is the text after the last " AS ", and it may be empty.
            var functionAs = functionMatch.Groups[2].Success ? functionMatch.Groups[2].Value : null;
            if (functionAs == null)
            {
                throw new UserFriendlyException("Please specify as in the function.");
            }

            var key = functionAs;

            // The expression is built as one of the columns above (an aggregate or a column), not taken as SQL text.
            var innerColumns = new Dictionary<string, string>();
            // The inner call returns " 'name',expr ". This regex strips the leading quoted name
            // (doubled quotes allowed) and its comma, leaving only expr. Entries from the inner
            // call go into the local innerColumns and are discarded, so only the alias reaches the
            // caller's aggrColumns.
            var value = Regex.Replace(ColumnBuild(new List<string> { functionMatch.Groups[1].Value }, tableNames, ref innerColumns), @"^\s*'(?:[^']|'')*',", string.Empty);
            // TryAdd keeps any earlier entry under the same alias, but the fragment is still
            // returned.
            aggrColumns.TryAdd(key, value);

            // Quotes in the alias are doubled so it stays one SQL string literal: total's becomes
            // 'total''s'.
            return key switch
            {
                _ when key != null => $" '{key.Replace("'", "''")}', {value} ",
                _ => throw new UserFriendlyException("Please specify as in the function ex: tableName.ColumnName AS columnAs' ")
            };
        }

        /// <summary>
        /// Unlike the other aggregates, this method neither checks the table against tableNames nor
        /// calls SplitTableAndColumnName.
        /// </summary>
        private static string PopulateCountColumn(Match countMatch, Dictionary<string, ResourceKey> tableNames, ref Dictionary<string, string> aggrColumns)
        {
            var match = countMatch.Groups[1].Success ? countMatch.Groups[1].Value : null;
            // No argument, or "*", gives the fixed key "count" with COUNT(*).
            if (string.IsNullOrWhiteSpace(match) || match.Trim() == "*")
            {
                aggrColumns.TryAdd("count", $"COUNT(*)");
            
                return $" 'count', COUNT(*) ";
            }

            var column = match.Trim();
            bool isDistinct = false;
            // The "distinct " prefix is matched case-insensitively and needs a space after it.
            if (column.StartsWith("distinct ", StringComparison.OrdinalIgnoreCase))
            {
                isDistinct = true;
                column = column.Substring("distinct ".Length).Trim();
            }

            string tblRequested;
            string colRequested;

            // Only the first dot splits: "Orders.Lines.Qty" gives table "Orders" and column
            // "Lines.Qty" before RemoveInvalid runs.
            int dotIdx = column.IndexOf('.');
            if (dotIdx >= 0)
            {
                tblRequested = column.Substring(0, dotIdx).Trim();
                colRequested = column.Substring(dotIdx + 1).Trim();
            }
            else
            {
                // A table with no column counts distinct Id values. "count Orders" gives
                // COUNT(DISTINCT "Orders"."Id") with key "countdistinctOrdersId", provided
                // RemoveInvalid leaves those names unchanged.
                tblRequested = column;
                colRequested = "Id";

                if (!isDistinct)
                    isDistinct = true;
            }

            // A table written with an alias after it resolves to the alias: in "Orders o.Id", the
            // table part "Orders o" becomes "o".
            string tableName = ExtractAliasOrName(tblRequested);
            
            // Both names pass through RemoveInvalid before they go inside double-quoted
            // identifiers and the key.
            string tableNameKeyContext = RemoveInvalid(tableName);

            string colName = RemoveInvalid(colRequested);
            // The key has no separators: "count Orders.CustomerId" gives "countOrdersCustomerId",
            // again if RemoveInvalid keeps the names as they are.
            string aggregateKey = (isDistinct ? "countdistinct" : "count") + tableNameKeyContext + colName;
            
            string aggregateValue = isDistinct
                ? $"COUNT(DISTINCT \"{tableNameKeyContext}\".\"{colName}\")"
                : $"COUNT(\"{tableNameKeyContext}\".\"{colName}\")";
            
            aggrColumns.TryAdd(aggregateKey, aggregateValue);
            return $" '{aggregateKey}', {aggregateValue} ";
        }

        /// <summary>
        /// Returns the second whitespace-separated token when there are two or more, otherwise the
        /// only token. "Orders o" gives "o" and "a b c" gives "b"; null or blank input comes back
        /// unchanged.
        /// </summary>
        private static string ExtractAliasOrName(string token)
        {
            if (string.IsNullOrWhiteSpace(token)) return token;

            var parts = System.Text.RegularExpressions.Regex
                           .Split(token.Trim(), @"\s+");

            return parts.Length >= 2 ? parts[1] : parts[0];
        }

        /// <summary>
        /// Deletes every match of CommonHelper.TextNumberDotUnderline_Regex from the string; null
        /// becomes an empty string.
        /// </summary>
        private static string RemoveInvalid(string s)
        {
            return System.Text.RegularExpressions.Regex.Replace(s ?? string.Empty, CommonHelper.TextNumberDotUnderline_Regex, string.Empty);
        }

        /// <summary>
        /// sum, avg, max and min follow one shape. Each requires Table.Column, resolves it through
        /// SplitTableAndColumnName and maps the name with CommonHelper.GetAlternateColumnName. It
        /// then reads either a field of the Document JSON column or a native column.
        /// </summary>
        private static string PopulateSumColumn(Match sumMatch, Dictionary<string, ResourceKey> tableNames, ref Dictionary<string, string> aggrColumns)
        {
            var sumColumn = sumMatch.Groups[1].Success ? sumMatch.Groups[1].Value : null;
            if (sumColumn == null)
            {
                throw new UserFriendlyException("Please specify the table and column name in the 'sum' function.");
            }

            // The argument must contain a dot. "sum Amount" is rejected, even though
            // SplitTableAndColumnName could fall back to the first table.
            if (sumColumn == null || !sumColumn.Contains('.'))
                throw new UserFriendlyException("Please follow  Sum function syntax: \n 'sum tableName.ColumnName' ");

            // Throws if the prefix is not a key of tableNames; otherwise TableName is set to that
            // key.
            var tableAndColumnName = SplitTableAndColumnName(sumColumn, tableNames);

            if (!tableNames.ContainsKey(tableAndColumnName.TableName))
                throw new UserFriendlyException("table " + tableAndColumnName.Key + " not found in sum");

            // dataType is the second value GetAlternateColumnName returns, and it goes into the
            // key.
            string columnName = CommonHelper.GetAlternateColumnName(tableAndColumnName.ColumnName, out string dataType);
            // The key is built from the table and dataType, not the column name: "sum
            // Orders.Amount" gives "sum_Orders_" followed by that value. Two sums on one table
            // with the same dataType share one aggrColumns entry, the first one added.
            string key = "sum_" + tableAndColumnName.TableName + "_" + dataType;
            // ->> extracts the JSON field as text, so it is cast to numeric before SUM. Text that
            // is not numeric makes PostgreSQL raise a cast error when the query runs.
            string value = $"SUM((\"{tableAndColumnName.TableName}\".\"{"Document"}\"->>'{columnName}')::{"numeric"})";

            // Names in StaticColumns.ResourceTableColumns are real table columns rather than
            // Document fields. The first letter is upper-cased to form the quoted column name, so
            // "x" becomes "X".
            if (Enumerable.Contains(StaticColumns.ResourceTableColumns, columnName, StringComparer.OrdinalIgnoreCase))
            {
                columnName = Char.ToUpper(columnName[0]) + columnName.Substring(1);
                value = $"SUM(\"{tableAndColumnName.TableName}\".\"{columnName}\")";
            }
            aggrColumns.TryAdd(key, value);

            return $" '{key}', {value} ";

        }

        /// <summary>
        /// Follows the same steps as PopulateSumColumn, with AVG and the "avg_" key prefix.
        /// </summary>
        private static string PopulateAvgColumn(Match avgMatch, Dictionary<string, ResourceKey> tableNames, ref Dictionary<string, string> aggrColumns)
        {
            var avgColumn = avgMatch.Groups[1].Success ? avgMatch.Groups[1].Value : null;
            if (avgColumn == null)
            {
                throw new UserFriendlyException("Please specify the table and column name in the 'avg' function.");
            }

            if (avgColumn == null || !avgColumn.Contains('.'))
                throw new UserFriendlyException("Please follow  avg function syntax: \n 'avg tableName.ColumnName' ");

            var tableAndColumnName = SplitTableAndColumnName(avgColumn, tableNames);

            if (!tableNames.ContainsKey(tableAndColumnName.TableName))
                throw new UserFriendlyException("table " + tableAndColumnName.Key + " not found in avg");

            string columnName = CommonHelper.GetAlternateColumnName(tableAndColumnName.ColumnName, out string dataType);
            string key = "avg_" + tableAndColumnName.TableName + "_" + dataType;
            string value = $"AVG((\"{tableAndColumnName.TableName}\".\"{"Document"}\"->>'{columnName}')::{"numeric"})";

            if (Enumerable.Contains(StaticColumns.ResourceTableColumns, columnName, StringComparer.OrdinalIgnoreCase))
            {
                columnName = Char.ToUpper(columnName[0]) + columnName.Substring(1);
                value = $"AVG(\"{tableAndColumnName.TableName}\".\"{columnName}\")";
            }

            aggrColumns.TryAdd(key, value);

            return $" '{key}', {value} ";
        }

        /// <summary>
        /// Works like PopulateSumColumn, but the cast follows dataType. "date" casts the field to
        /// date, "datetime" takes its own branch, and anything else casts to numeric.
        /// </summary>
        private static string PopulateMaxColumn(Match maxMatch, Dictionary<string, ResourceKey> tableNames, ref Dictionary<string, string> aggrColumns)
        {
            var maxColumn = maxMatch.Groups[1].Success ? maxMatch.Groups[1].Value : null;
            if (maxColumn == null)
            {
                throw new UserFriendlyException("Please specify the table and column name in the 'max' function.");
            }

            if (maxColumn == null || !maxColumn.Contains('.'))
                throw new UserFriendlyException("Please follow  max function syntax: \n 'max tableName.ColumnName' ");


            var tableAndColumnName = SplitTableAndColumnName(maxColumn, tableNames);

            if (!tableNames.ContainsKey(tableAndColumnName.TableName))
                throw new UserFriendlyException("table " + tableAndColumnName.Key + " not found in max");

            string castType = "numeric";
            string columnName = CommonHelper.GetAlternateColumnName(tableAndColumnName.ColumnName, out string dataType);

            // ToLower makes the dataType comparison case-insensitive.
            if (dataType.ToLower().Equals("date"))
            {
                castType = "date";
            }
            else if (dataType.ToLower().Equals("datetime"))
            {
                // Unlike the other keys, the datetime key uses the mapped column name: "max
                // Orders.CreatedAt" gives "max_Orders_" followed by that name.
                string dateTimeKey = "max_" + tableAndColumnName.TableName + "_" + columnName;
                string dateTimeValue;

                if (!Enumerable.Contains(StaticColumns.ResourceTableColumns, columnName, StringComparer.OrdinalIgnoreCase))  //some native columns such as Id, ApplicationId is not in Document
                {
                    // Each value is cast to timestamp and formatted as 'yyyy-MM-dd HH24:MI' text
                    // before MAX, so the maximum is taken over strings. With this fixed-width,
                    // year-first layout, string order matches time order; seconds are dropped from
                    // the result.
                    dateTimeValue = $"MAX(to_char((\"{tableAndColumnName.TableName}\".\"{"Document"}\"->>'{columnName}')::timestamp,'yyyy-MM-dd HH24:MI'))";
                }
                else
                {
                    columnName = Char.ToUpper(columnName[0]) + columnName.Substring(1);
                    dateTimeValue = $"MAX(\"{tableAndColumnName.TableName}\".\"{columnName}\")";
                }
                aggrColumns.TryAdd(dateTimeKey, dateTimeValue);
                return $" '{dateTimeKey}', {dateTimeValue} ";
            }
            // On the non-datetime path, the key again uses dataType, and the cast is numeric or
            // date as chosen above.
            string key = "max_" + tableAndColumnName.TableName + "_" + dataType;
            string value = $"MAX((\"{tableAndColumnName.TableName}\".\"{"Document"}\"->>'{columnName}')::{castType})";

            if (Enumerable.Contains(StaticColumns.ResourceTableColumns, columnName, StringComparer.OrdinalIgnoreCase))
            {
                columnName = Char.ToUpper(columnName[0]) + columnName.Substring(1);
                value = $"MAX(\"{tableAndColumnName.TableName}\".\"{columnName}\")";
            }
            aggrColumns.TryAdd(key, value);

            return $" '{key}', {value} ";
        }

        /// <summary>
        /// Mirrors PopulateMaxColumn with MIN and the "min_" prefix, including the formatted-text
        /// branch for datetime.
        /// </summary>
        private static string PopulateMinColumn(Match minMatch, Dictionary<string, ResourceKey> tableNames, ref Dictionary<string, string> aggrColumns)
        {
            var minColumn = minMatch.Groups[1].Success ? minMatch.Groups[1].Value : null;
            if (minColumn == null)
            {
                throw new UserFriendlyException("Please specify the table and column name in the 'min' function.");
            }
            
            if (minColumn == null || !minColumn.Contains('.'))
                throw new UserFriendlyException("Please follow  min function syntax: \n 'min tableName.ColumnName' ");

            var tableAndColumnName = SplitTableAndColumnName(minColumn, tableNames);

            if (!tableNames.ContainsKey(tableAndColumnName.TableName))
                throw new UserFriendlyException("table " + tableAndColumnName.Key + " not found in min");

            string castType = "numeric";
            string columnName = CommonHelper.GetAlternateColumnName(tableAndColumnName.ColumnName, out string dataType);

            if (dataType.ToLower().Equals("date"))
            {
                castType = "date";
            }
            else if (dataType.ToLower().Equals("datetime"))
            {
                string dateTimeKey = "min_" + tableAndColumnName.TableName + "_" + columnName;
                string dateTimeValue;

                if (!Enumerable.Contains(StaticColumns.ResourceTableColumns, columnName, StringComparer.OrdinalIgnoreCase))  //some native columns such as Id, ApplicationId is not in Document
                {
                    dateTimeValue = $"MIN(to_char((\"{tableAndColumnName.TableName}\".\"{"Document"}\"->>'{columnName}')::timestamp,'yyyy-MM-dd HH24:MI'))";
                }
                else
                {
                    columnName = Char.ToUpper(columnName[0]) + columnName.Substring(1);
                    dateTimeValue = $"MIN(\"{tableAndColumnName.TableName}\".\"{columnName}\")";
                }

                aggrColumns.TryAdd(dateTimeKey, dateTimeValue);
                return $" '{dateTimeKey}', {dateTimeValue} ";
            }
            string key = "min_" + tableAndColumnName.TableName + "_" + dataType;
            string value = $"MIN((\"{tableAndColumnName.TableName}\".\"{"Document"}\"->>'{columnName}')::{castType})";

            if (Enumerable.Contains(StaticColumns.ResourceTableColumns, columnName, StringComparer.OrdinalIgnoreCase))
            {
                columnName = Char.ToUpper(columnName[0]) + columnName.Substring(1);
                value = $"MIN(\"{tableAndColumnName.TableName}\".\"{columnName}\")";
            }
            aggrColumns.TryAdd(key, value);

            return $" '{key}', {value} ";
        }

        /// <summary>
        /// Builds a plain " 'alias',expr " fragment. It is also reached from PopulateFunctionColumn
        /// through ColumnBuild.
        /// </summary>
        internal static string PopulateCommonColumn(string column, Dictionary<string, ResourceKey> tableNames)
        {
            var tableAndColumnName = SplitTableAndColumnName(column, tableNames);

            // IsDynamic comes from the tableNames entry for the resolved table.
            if (tableAndColumnName.IsDynamic)
            {
                string columnName = CommonHelper.GetAlternateColumnName(tableAndColumnName.ColumnName, out string alias);
                // For dynamic tables, "id" in any letter case maps to the native "Id" column, and
                // names in DynamicEntityStaticColumns map to native columns. Anything else is read
                // with ->, which yields the JSON value rather than text.
                if ("ID".Equals(columnName.ToUpper()))
                    return $" '{alias}',\"{tableAndColumnName.TableName}\".\"{"Id"}\" ";
                else if (Bpm.Common.ColumnNames.DynamicEntityStaticColumns.Contains(columnName))
                    return $" '{alias}',\"{tableAndColumnName.TableName}\".\"{columnName}\" ";
                else
                    return $" '{alias}',\"{tableAndColumnName.TableName}\".\"{"Document"}\"->'{columnName}' ";
            }
            else
            {
                // Non-dynamic tables use real columns. The name from NormalizeHelper.ColumnNames
                // has every double quote doubled so it stays one quoted identifier.
                string columnName = CommonHelper.GetAlternateColumnName(tableAndColumnName.ColumnName, out string alias);
                return $" '{alias}',\"{tableAndColumnName.TableName}\".\"{NormalizeHelper.ColumnNames(columnName,tableAndColumnName.Key).Replace("\"", "\"\"")}\" ";
            }

        }

        /// <summary>
        /// Resolves "Table.Column" or a bare "Column" to the ResourceKey of its table, and sets the
        /// resolved table key and column name on it.
        /// </summary>
        private static ResourceKey SplitTableAndColumnName(string column, Dictionary<string, ResourceKey> tableNames)
        {
            ResourceKey tableInfo;
            var tableName = string.Empty;
            var columnName = column;

            // Empty pieces are dropped and only the first two are used: "a.b.c" gives table "a"
            // and column "b". ".b" yields one piece, so there is no table and the column stays
            // ".b".
            var columnNameSplit = column.Split(new string[] { "." }, StringSplitOptions.RemoveEmptyEntries);
            if (columnNameSplit.Length >= 2)
            {
                tableName = columnNameSplit[0];
                columnName = columnNameSplit[1];
            }

            // A prefix must be a key of tableNames under the dictionary's own comparer; otherwise
            // the user gets an error.
            if (!string.IsNullOrEmpty(tableName))
            {
                if (!tableNames.ContainsKey(tableName))
                    throw new UserFriendlyException("The table named '" + tableName + "' was not found in the select columns");

                tableInfo = tableNames[tableName];
            }
            else
            {
                //if it is not prefixed by table name then use the main table
                tableInfo = tableNames.First().Value;
                // Unprefixed columns bind to the first entry in enumeration order. An empty
                // tableNames makes First throw InvalidOperationException.
                tableName = tableNames.First().Key;
            }

            // TableName becomes the dictionary key as written, which the Populate methods then
            // quote as the SQL table identifier.
            tableInfo.TableName = tableName;
            // The column name lands in SQL string literals ('key', ->>'key'): quotes are doubled.
            tableInfo.ColumnName = columnName.Replace("'", "''");

            return tableInfo;
        }
        #endregion
    }
}
