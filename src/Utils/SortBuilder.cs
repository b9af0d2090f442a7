/*
 * Turns a sort descriptor into a PostgreSQL ORDER BY term ending in asc or desc. With a field
 * catalog, the selector is resolved by FieldExpressionResolver and the term uses its raw or typed
 * expression. Without one, the selector is parsed as "alias.column" or as a bare column of the
 * first table in tableNames. On dynamic resources, non-static columns are read as text from the
 * JSON document column with ->>, and other columns become quoted identifiers. Any requested cast
 * must pass the CastType whitelist first.
 */
using Abp.UI;
using Bpm.DynamicQL.Common;
using Bpm.DynamicQL.Fields;
using Bpm.DynamicQL.InputDto;
using Bpm.DynamicQL.QueryBuilder.Dto;

namespace Bpm.DynamicQL.Utils;
internal static class SortBuilder
{
    // Accepts fieldId / proxyKey / resource.column via catalog resolver, or legacy resource.column / string column.
    internal static string Convert(SortDto sort, IDictionary<string, ResourceKey> tableNames, string mainAlias = null, IFieldCatalog? fieldCatalog = null)
    {
        if (sort is null)
            throw new UserFriendlyException("Sort descriptor is required.");

        // With no alias given, the first entry of tableNames is treated as the main table, so its
        // enumeration order matters. First() throws InvalidOperationException on an empty map.
        mainAlias ??= tableNames.First().Key;

        var sortMod = sort.Desc ? SortMod.desc : SortMod.asc;

        if (fieldCatalog is not null)
        {
            // Build a SQL expression from canonical references (fieldId / proxyKey / resource.column).
            var expr = FieldExpressionResolver.Resolve(sort.Selector, tableNames, mainAlias, fieldCatalog, out var alias, out var field);

            // String and JSON fields sort on the resolver's raw expression, and every other data
            // type sorts on its typed expression.
            var sortExpr = field.DataType switch
            {
                FieldDataType.String => expr.RawExpr,
                FieldDataType.Json => expr.RawExpr,
                _ => expr.TypedExpr
            };

            // Explicit cast from request still applies.
            if (!string.IsNullOrWhiteSpace(sort.Type))
                sortExpr = $@"({expr.RawExpr})::{CastType(sort.Type)}";

            // When the request names a Type, it replaces the choice above and always wraps the raw
            // expression, giving "(raw)::type asc" or "desc".
            return $@"{sortExpr} {sortMod}";
        }

        // Without a catalog, a dot marks "alias.column", and the alias must be a key of tableNames
        // or a UserFriendlyException is thrown.
        if (sort.Selector.Contains('.'))
        {
            var items = sort.Selector.Split('.');
            if (!tableNames.ContainsKey(items[0]))
                throw new UserFriendlyException(items[0] + " table name not found in sort");

            var column = items[1]; //column
            // The key goes inside a single-quoted SQL literal after ->>, so embedded single quotes
            // are doubled.
            var key = column.Replace("'", "''");

            var resource = tableNames[items[0]];
            var tAlias = items[0];  //Alias name
            var isCustom = IsNotStaticColumn(column);

            if (resource.IsDynamic && isCustom)
            {
                if (string.IsNullOrEmpty(sort.Type))
                    return $@"""{tAlias}"".""{DynamicEntity.DocumentColumn}"" ->> '{key}' {sortMod}";
                else
                    return $@"(""{tAlias}"".""{DynamicEntity.DocumentColumn}"" ->> '{key}')::{CastType(sort.Type)} {sortMod}";
            }
            else
            {
                // The column name is mapped through NormalizeHelper with the resource key, then
                // embedded double quotes are doubled so it stays one quoted identifier.
                var keyName = NormalizeHelper.ColumnNames(column, resource.Key).Replace("\"", "\"\"");
                return $@"""{tAlias}"".""{keyName}"" {sortMod}";
            }
        }

        // A selector without a dot names a column of the first table, and the term is left
        // unqualified by any alias.
        var mainTable = tableNames.First();
        var isCustomColumn = IsNotStaticColumn(sort.Selector);
        if (mainTable.Value.IsDynamic && isCustomColumn)
        {
            if (string.IsNullOrEmpty(sort.Type))
                return $@"""{DynamicEntity.DocumentColumn}"" ->> '{sort.Selector.Replace("'", "''")}' {sortMod}";
            else
                return $@"(""{DynamicEntity.DocumentColumn}"" ->> '{sort.Selector.Replace("'", "''")}')::{CastType(sort.Type)} {sortMod}";
        }
        else
        {
            var keyName = NormalizeHelper.ColumnNames(sort.Selector, mainTable.Value.Key).Replace("\"", "\"\"");
            return $@"""{keyName}"" {sortMod}";
        }
    }

    // A cast is taken only from the types a key may be cast to (JsonbTypes).
    private static string CastType(string type)
    {
        // For example, " Numeric " becomes "numeric" before the allow-list check.
        var cast = type.Trim().ToLowerInvariant(); // the JsonbTypes names are lower case
        return GetResourceHelper.IsTypeAllowed(cast) ? cast : throw new UserFriendlyException(type + " is not a sort type");
    }

    private static bool IsNotStaticColumn(string columnName)
    {
        // Only the first letter is upper-cased before the exact comparisons. So "id" becomes "Id"
        // and counts as static, while "ID" and "creationtime" (giving "Creationtime") count as
        // custom columns.
        var convertedStr = char.ToUpper(columnName[0])
                            + columnName.Substring(1, columnName.Length - 1);

        return !convertedStr.Equals("CreationTime")
            && !convertedStr.Equals("LastModificationTime")
            && !convertedStr.Equals("Id")
            && !convertedStr.Equals("CreatorUserId")
            && !convertedStr.Equals("LastModifierUserId")
            && !convertedStr.Equals("DeletionTime");
    }

}
