/*
 * Assembles PostgreSQL text for a paged resource query: a shared FROM/JOIN/WHERE tail, a count
 * over it, a CTE that picks the page's ids, and a filter that limits the projection to those ids.
 * Callers pass BuildBaseFromWhere's result into the count and page-id builders. They then use
 * BuildPagedIdFilter inside a projection placed after the page_ids CTE, and escape the final text
 * before handing it to FromSqlRaw.
 */
namespace Bpm.DynamicQL.Resources;

internal static class ResourceSqlPlanBuilder
{
    /// <summary>
    /// Shared FROM/JOIN/WHERE tail, reused by the count, page-id and projection queries so that all
    /// of them filter the same rows; the count leaves out the keyset cut.
    /// </summary>
    internal static string BuildBaseFromWhere(string fromClause, string joins, string whereClause, string filterClause)
    {
        return $@"FROM {fromClause} {joins} {whereClause} {filterClause}";
    }

    internal static string BuildCountSql(
        string baseFromWhereSql,
        string groupQuery,
        string havingQuery,
        bool limitedMode = false,
        string limitedCountParameter = "p_count_limit")
    {
        // The capped count stops scanning after @p_count_limit rows, so 50000 matches with a limit
        // of 1000 report 1000. It is used only without GROUP BY or HAVING.
        if (limitedMode
            && string.IsNullOrWhiteSpace(groupQuery)
            && string.IsNullOrWhiteSpace(havingQuery))
        {
            return $@"SELECT COUNT(*) FROM (SELECT 1 {baseFromWhereSql} LIMIT @{limitedCountParameter}) AS countQuery";
        }

        // With grouping, the inner query yields one row per group, so COUNT(*) counts groups
        // rather than source rows.
        return string.IsNullOrWhiteSpace(groupQuery) && string.IsNullOrWhiteSpace(havingQuery)
            ? @"SELECT COUNT(*) " + baseFromWhereSql
            : $@"SELECT COUNT(*) FROM (SELECT 1 {baseFromWhereSql} {groupQuery} {havingQuery}) AS countQuery";
    }

    internal static string BuildPagedIdsCte(
        string mainAlias,
        string idColumnName,
        string baseFromWhereSql,
        string orderSql,
        bool useOffsetPaging)
    {
        // The offset form needs both @p_take and @p_skip bound. The other form references only
        // @p_take.
        if (useOffsetPaging)
        {
            return $@"
WITH page_ids AS (
    SELECT ""{mainAlias}"".""{idColumnName}""
    {baseFromWhereSql}
    {orderSql}
    LIMIT @p_take OFFSET @p_skip
)";
        }

        return $@"
WITH page_ids AS (
    SELECT ""{mainAlias}"".""{idColumnName}""
    {baseFromWhereSql}
    {orderSql}
    LIMIT @p_take
)";
    }

    internal static string BuildPagedIdFilter(string mainAlias, string idColumnName)
    {
        return $@"""{mainAlias}"".""{idColumnName}"" IN (SELECT ""{idColumnName}"" FROM page_ids)";
    }

    internal static string BuildProjectionOrderSql(
        string pageOrderSql,
        bool hasGrouping,
        bool aggregateOnlyProjection)
    {
        // An aggregate-only projection without grouping returns a single row, and ordering by
        // non-aggregated columns would be rejected by PostgreSQL, so the ORDER BY is dropped.
        if (!hasGrouping && aggregateOnlyProjection)
        {
            return string.Empty;
        }

        return pageOrderSql;
    }

    internal static string EscapeForFromSqlRaw(string sql)
    {
        if (string.IsNullOrEmpty(sql))
        {
            return sql;
        }

        // FromSqlRaw reads braces as format placeholders, so a jsonb literal such as '{a}' must
        // become '{{a}}' to reach the database unchanged.
        return sql.Replace("{", "{{").Replace("}", "}}");
    }
}
