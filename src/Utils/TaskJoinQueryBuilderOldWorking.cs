/*
 * Builds JOIN clauses from a process-task source alias either to a dynamic-entity row or to a
 * mapped table. The ON condition covers tenant, AppCode, target definition id and soft delete.
 * Join descriptors are normalized and split into key and cast type via CommonHelper.GetKeyTypes.
 * Document fields are read with ->> and cast, and only keys equal to "ID", compared after ToUpper,
 * are treated as real columns.
 */
using System.Text;
using Bpm.DynamicQL.InputDto;

namespace Bpm.DynamicQL.Utils;
internal class TaskJoinQueryBuilderOldWorking
{
    internal static string JoinQueryBuilder_TargetIsDynamicSourceIsProcessTask(
        int? tenantId,
        string appCode,
        int targetId,
        string targetKeyAs,
        string sourceKeyAs,
        ResourceJoin join)
    {
        join.Normalize(); // Type and On from the known join types and operators
        // Quotes in appCode are doubled because it ends up inside a single-quoted literal.
        appCode = appCode?.Replace("'", "''");
        var joinQuery = new StringBuilder();

        // A null tenant requires a null tenant column on the source, and otherwise the column must
        // equal the given id.
        var tenantWhereAppData = $"\"{sourceKeyAs}\".\"{DynamicEntity.TenantIdColumn}\" IS NULL";
        if (tenantId.HasValue)
        {
            // This comparison is ordinal and case-sensitive.
            if (sourceKeyAs.Equals("processAppData"))
                tenantWhereAppData = $"(\"{sourceKeyAs}\".\"{DynamicEntity.TenantIdColumn}\" ={tenantId})";
            else
                tenantWhereAppData = $"(\"{sourceKeyAs}\".\"{DynamicEntity.TenantIdColumn}\" ={tenantId})";
        }

        var sourceKeyRaw = CommonHelper.GetKeyTypes(join.Sf, out var keyFromType);
        var targetKeyRaw = CommonHelper.GetKeyTypes(join.Tf, out var keyToType);

        // In every branch the source side is read from the document and cast, even when its key is
        // ID. Only the target key decides between the Id column and a document read.
        if (sourceKeyRaw.ToUpper().Equals("ID"))
        {
            // A target key of "id" in any case compares against the "Id" column with no cast. For
            // example, Tf key "id" with alias "t" gives "t"."Id".
            if (targetKeyRaw.ToUpper().Equals("ID"))
            {
                joinQuery
                    .Append($"{join.Type} \"{DynamicEntity.TableName}\" AS \"{targetKeyAs}\" ON ")
                    .Append($"(\"{sourceKeyAs}\".\"{DynamicEntity.DocumentColumn}\"->>'{sourceKeyRaw}')::{keyFromType} {join.On} \"{targetKeyAs}\".\"Id\" ")
                    .Append($"AND \"{targetKeyAs}\".\"{DynamicEntity.DynamicEntityDefinitionIdColumn}\"={targetId} AND {tenantWhereAppData} AND \"{sourceKeyAs}\".\"AppCode\"='{appCode}' ");
            }
            else
            {
                // Here both sides are cast document reads, compared with the normalized join.On
                // operator.
                joinQuery
                    .Append($"{join.Type} \"{DynamicEntity.TableName}\" AS \"{targetKeyAs}\" ON ")
                    .Append($"(\"{sourceKeyAs}\".\"{DynamicEntity.DocumentColumn}\"->>'{sourceKeyRaw}')::{keyFromType} {join.On} ")
                    .Append($"(\"{targetKeyAs}\".\"{DynamicEntity.DocumentColumn}\"->>'{targetKeyRaw}')::{keyToType} ")
                    .Append($"AND \"{targetKeyAs}\".\"{DynamicEntity.DynamicEntityDefinitionIdColumn}\"={targetId} AND {tenantWhereAppData} AND \"{sourceKeyAs}\".\"AppCode\"='{appCode}' ");
            }
        }
        else
        {
            if (targetKeyRaw.ToUpper().Equals("ID"))
            {
                joinQuery
                    .Append($"{join.Type} \"{DynamicEntity.TableName}\" AS \"{targetKeyAs}\" ON ")
                    .Append($"(\"{sourceKeyAs}\".\"{DynamicEntity.DocumentColumn}\"->>'{sourceKeyRaw}')::{keyFromType} {join.On} \"{targetKeyAs}\".\"Id\" ")
                    .Append($"AND \"{targetKeyAs}\".\"{DynamicEntity.DynamicEntityDefinitionIdColumn}\"={targetId} AND {tenantWhereAppData} AND \"{sourceKeyAs}\".\"AppCode\"='{appCode}' ");
            }
            else
            {
                joinQuery
                    .Append($"{join.Type} \"{DynamicEntity.TableName}\" AS \"{targetKeyAs}\" ON ")
                    .Append($"(\"{sourceKeyAs}\".\"{DynamicEntity.DocumentColumn}\"->>'{sourceKeyRaw}')::{keyFromType} {join.On} ")
                    .Append($"(\"{targetKeyAs}\".\"{DynamicEntity.DocumentColumn}\"->>'{targetKeyRaw}')::{keyToType} ")
                    .Append($"AND \"{targetKeyAs}\".\"{DynamicEntity.DynamicEntityDefinitionIdColumn}\"={targetId} AND {tenantWhereAppData} AND \"{sourceKeyAs}\".\"AppCode\"='{appCode}' ");
            }
        }

        // A LEFT join must keep unmatched rows, so the soft-delete test also accepts a null
        // target. Other join types require IsDeleted=false.
        if (join.Type.ToUpper().Contains("LEFT"))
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
    /// For a mapped target, the target column is taken from the Tf key exactly as given, quoted,
    /// with no cast.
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

        // A source key of "ID" in any case is quoted as written, so "id" yields "src"."id". Any
        // other key becomes a cast read from the document.
        var sourceField = keyFromSource.ToUpper().Equals("ID")
            ? $"\"{sourceKeyAs}\".\"{keyFromSource}\""
            : $"(\"{sourceKeyAs}\".\"{DynamicEntity.DocumentColumn}\"->>'{keyFromSource}')::{keyFromType}";

    // WhereBuilder adds the tenant and soft-delete filters for the mapped table, or nothing when
    // the catalog lacks them.
    var query = $"{join.Type} \"{targetKey}\" AS \"{targetKeyAs}\" ON {sourceField} {join.On} \"{targetKeyAs}\".\"{keyToTarget}\"  " +
        $"AND {tenantWhere} AND \"{sourceKeyAs}\".\"AppCode\"='{appCode}' " +
        $"{WhereBuilder.MappedWhereOnJoin(tenantId, targetKey, targetKeyAs)} ";
    return query;
}
}
