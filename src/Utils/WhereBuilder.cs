/*
 * Produces tenant and soft-delete filter fragments for mapped tables, looked up by table name in
 * StaticTableCatalog. Tables missing from the catalog, or lacking the needed columns, get an empty
 * string.
 */
using Bpm.DynamicQL.StaticTables;

namespace Bpm.DynamicQL.Utils;
internal class WhereBuilder
{
    /// <summary>
    /// Both flags are required, so a table with tenancy but no soft delete gets no join filter.
    /// </summary>
    private static bool RequiresTenantAndSoftDeleteFilters(string mappedKey) =>
        StaticTableCatalog.TryGetByTableName(mappedKey, out var def)
        && def.HasTenantColumn
        && def.HasSoftDelete;

    /// <summary>
    /// The fragment starts with " AND" so it can be appended to an ON condition. A null tenant
    /// gives IS NULL, and otherwise the tenant column must equal the id.
    /// </summary>
    internal static string MappedWhereOnJoin(int? tenantId, string mappedKey, string altKey)
    {
        if (!RequiresTenantAndSoftDeleteFilters(mappedKey))
            return string.Empty;

        return !tenantId.HasValue
            ? $" AND \"{altKey}\".\"{EntityCommonField.IsDeleted}\"=false AND  \"{altKey}\".\"{EntityCommonField.TenantId}\" IS NULL "
            : $" AND \"{altKey}\".\"{EntityCommonField.IsDeleted}\"=false AND  \"{altKey}\".\"{EntityCommonField.TenantId}\" = {tenantId} ";
    }

    /// <summary>
    /// This adds only the soft-delete test, although the table must still have both the tenant and
    /// soft-delete columns.
    /// </summary>
    internal static string MappedWhereOnTenantJoin(string mappedKey, string altKey)
    {
        if (!RequiresTenantAndSoftDeleteFilters(mappedKey))
            return string.Empty;

        return $" AND \"{altKey}\".\"{EntityCommonField.IsDeleted}\"=false ";
    }

    /// <summary>
    /// Here only a tenant column is needed, and the result is a whole " WHERE" clause. For example,
    /// tenant 5 on a table with tenancy but no soft delete gives WHERE "x".&lt;tenant column&gt;
    /// =5.
    /// </summary>
    internal static string GetWhereQuery(int? tenantId, string key, string keyAs)
    {
        if (!StaticTableCatalog.TryGetByTableName(key, out var d) || !d.HasTenantColumn)
            return string.Empty;

        var where = !tenantId.HasValue
            ? $"\"{keyAs}\".\"{EntityCommonField.TenantId}\" IS NULL"
            : $"\"{keyAs}\".\"{EntityCommonField.TenantId}\" ={tenantId}";

        if (!d.HasSoftDelete)
            return $" WHERE {where}";

        return $" WHERE {where} AND \"{keyAs}\".\"IsDeleted\"=false ";
    }
}
