/*
 * Builds the JOIN clause text that links a process-task source alias to a target resource. The
 * target is either a row of the shared dynamic-entity table or a mapped table named by targetKey.
 * Both builders normalize the join and split the source and target field descriptors into a key
 * and a cast type via CommonHelper.GetKeyTypes. For each side they pick either a real
 * Id/ReferenceId column or a cast ->> read from the JSON document column. The ON condition also
 * restricts the source by tenant and AppCode. The target is restricted by definition id and soft
 * delete when dynamic, or by WhereBuilder.MappedWhereOnJoin when mapped.
 */
using System.Text;
using Bpm.DynamicQL.InputDto;

namespace Bpm.DynamicQL.Utils;
internal class TaskJoinQueryBuilder
{
    /// <summary>
    /// The key is trimmed and compared ignoring case, so " id " and "Id" both match, while null or
    /// blank never does.
    /// </summary>
    private static bool IsIdColumn(string key) =>
        !string.IsNullOrWhiteSpace(key) &&
        key.Trim().Equals("ID", StringComparison.OrdinalIgnoreCase);
    private static bool IsReferenceIdColumn(string key) =>
        !string.IsNullOrWhiteSpace(key) &&
        key.Trim().Equals("REFERENCEID", StringComparison.OrdinalIgnoreCase);
    private static bool IsStaticDynamicEntityColumn(string key) =>
        IsIdColumn(key) || IsReferenceIdColumn(key);
    /// <summary>
    /// This is reached only for static keys, so anything that is not ReferenceId maps to "Id",
    /// giving the column's exact casing.
    /// </summary>
    private static string NormalizeDynamicEntityStaticColumnName(string key) =>
        IsReferenceIdColumn(key) ? "ReferenceId" : "Id";
    private static string DynamicEntityStaticColumnExpr(string alias, string key) =>
        $"\"{alias}\".\"{NormalizeDynamicEntityStaticColumnName(key)}\"";
    private static string DynamicEntityDocumentFieldExpr(string alias, string key, string keyType) =>
        $"(\"{alias}\".\"{DynamicEntity.DocumentColumn}\"->>'{key}')::{keyType}";
    /// <summary>
    /// Static keys are returned without a cast, so the comparison uses the column itself.
    /// </summary>
    private static string BuildDynamicEntityFieldExpr_NoCastForStatic(string tableAlias, string key, string keyType)
    {
        if (IsStaticDynamicEntityColumn(key))
            return DynamicEntityStaticColumnExpr(tableAlias, key);
        return DynamicEntityDocumentFieldExpr(tableAlias, key, keyType);
    }
    /// <summary>
    /// Only an alias equal to "processAppData", in any case, gets the real Id and ReferenceId
    /// columns. Any other source alias reads even Id from the document.
    /// </summary>
    private static string BuildSourceFieldExpr_ForProcessTask(string sourceAlias, string key, string keyType)
    {
        if (sourceAlias.Equals("processAppData", StringComparison.OrdinalIgnoreCase))
        {
            if (IsIdColumn(key))
                return $"\"{sourceAlias}\".\"Id\"";
            if (IsReferenceIdColumn(key))
                return $"\"{sourceAlias}\".\"ReferenceId\"";
        }
        return DynamicEntityDocumentFieldExpr(sourceAlias, key, keyType);
    }
    private static string BuildMappedTableFieldExpr_NoCastForStatic(string tableAlias, string key, string keyType)
    {
        if (IsStaticDynamicEntityColumn(key))
            return DynamicEntityStaticColumnExpr(tableAlias, key);
        return DynamicEntityDocumentFieldExpr(tableAlias, key, keyType);
    }
    internal static string JoinQueryBuilder_TargetIsDynamicSourceIsProcessTask(
        int? tenantId,
        string appCode,
        int targetId,
        string targetKeyAs,
        string sourceKeyAs,
        ResourceJoin join)
    {
        // Normalize has to run first because join.Type and join.On are interpolated straight into
        // the SQL below.
        join.Normalize(); // Type and On from the known join types and operators
        // AppCode is placed inside a single-quoted literal, so its quotes are doubled. A null
        // appCode interpolates as empty, giving AppCode=''.
        appCode = appCode?.Replace("'", "''");
        var joinQuery = new StringBuilder();
        // With no tenant, the source row must have a null tenant column. With a tenant, the column
        // must equal that id.
        var tenantWhereAppData = $"\"{sourceKeyAs}\".\"{DynamicEntity.TenantIdColumn}\" IS NULL";
        if (tenantId.HasValue)
        {
            if (sourceKeyAs.Equals("processAppData", StringComparison.OrdinalIgnoreCase))
                tenantWhereAppData = $"(\"{sourceKeyAs}\".\"{DynamicEntity.TenantIdColumn}\" ={tenantId})";
            else
                tenantWhereAppData = $"(\"{sourceKeyAs}\".\"{DynamicEntity.TenantIdColumn}\" ={tenantId})";
        }
        // GetKeyTypes returns the bare key and reports its cast type through the out parameter.
        // The type is used only when the side is read from the document.
        var sourceKeyRaw = CommonHelper.GetKeyTypes(join.Sf, out var keyFromType);
        var targetKeyRaw = CommonHelper.GetKeyTypes(join.Tf, out var keyToType);
        var sourceField = BuildSourceFieldExpr_ForProcessTask(sourceKeyAs, sourceKeyRaw, keyFromType);
        var targetField = BuildDynamicEntityFieldExpr_NoCastForStatic(targetKeyAs, targetKeyRaw, keyToType);
        joinQuery
            .Append($"{join.Type} \"{DynamicEntity.TableName}\" AS \"{targetKeyAs}\" ON ")
            .Append($"{sourceField} {join.On} {targetField} ")
            .Append($"AND \"{targetKeyAs}\".\"{DynamicEntity.DynamicEntityDefinitionIdColumn}\"={targetId} AND {tenantWhereAppData} AND \"{sourceKeyAs}\".\"AppCode\"='{appCode}' ");
        // For a LEFT join, the soft-delete test also admits rows where the target alias is null,
        // so unmatched source rows survive. Other join types require IsDeleted=false.
        if (join.Type.ToUpperInvariant().Contains("LEFT"))
        {
            joinQuery.Append(
                $" AND (\"{targetKeyAs}\".\"{DynamicEntity.IsDeletedColumn}\"=false OR \"{targetKeyAs}\" is null)"
                );
        }
        else
        {
            joinQuery.Append($" AND \"{targetKeyAs}\".\"{DynamicEntity.IsDeletedColumn}\"=false ");
        }
        return joinQuery.ToString();
    }
/// <summary>
/// For a mapped target, the target side is always a plain quoted column of targetKey with no cast.
/// </summary>
internal static string JoinQueryBuilder_TargetIsMappedSourceIsProcessTask(
    int? tenantId,
    string appCode,
    string targetKey,
    string targetKeyAs,
    string sourceKeyAs,
    ResourceJoin join)
{
    join.Normalize(); // Type and On from the known join types and operators
    appCode = appCode?.Replace("'", "''");
    var keyFromSource = CommonHelper.GetKeyTypes(join.Sf, out var keyFromType);
    var keyToTarget = CommonHelper.GetKeyTypes(join.Tf, out var keyToType);
    var tenantWhere = tenantId.HasValue
        ? $" (\"{sourceKeyAs}\".\"{DynamicEntity.TenantIdColumn}\" = {tenantId})"
        : $"\"{sourceKeyAs}\".\"{DynamicEntity.TenantIdColumn}\" IS NULL";
    string sourceField;
    // Static source keys become quoted columns for any alias, and all other keys are cast reads
    // from the document.
    if (sourceKeyAs.Equals("processAppData", StringComparison.OrdinalIgnoreCase) && IsStaticDynamicEntityColumn(keyFromSource))
        sourceField = $"\"{sourceKeyAs}\".\"{NormalizeDynamicEntityStaticColumnName(keyFromSource)}\"";
    else if (IsStaticDynamicEntityColumn(keyFromSource))
        sourceField = $"\"{sourceKeyAs}\".\"{NormalizeDynamicEntityStaticColumnName(keyFromSource)}\"";
    else
        sourceField = DynamicEntityDocumentFieldExpr(sourceKeyAs, keyFromSource, keyFromType);

    // Only ReferenceId is rewritten to its exact casing. For example, Tf key "referenceid" becomes
    // "ReferenceId", but "id" stays "id" and is quoted as given.
    var targetForeignKey = IsReferenceIdColumn(keyToTarget)
        ? "ReferenceId"
        : keyToTarget;

    // The mapped-table filters from WhereBuilder come last. They are empty unless the catalog
    // lists the table with both a tenant column and soft delete.
    var query = $"{join.Type} \"{targetKey}\" AS \"{targetKeyAs}\" ON {sourceField} {join.On} \"{targetKeyAs}\".\"{targetForeignKey}\"  " +
        $"AND {tenantWhere} AND \"{sourceKeyAs}\".\"AppCode\"='{appCode}' " +
        $"{WhereBuilder.MappedWhereOnJoin(tenantId, targetKey, targetKeyAs)} ";
    return query;
}
}
