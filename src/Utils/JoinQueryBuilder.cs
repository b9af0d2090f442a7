/*
 * Builds the text of one SQL JOIN clause for each pairing of source and target kinds in a
 * tenant-scoped query: dynamic entity rows, app instances and mapped tables. Each method
 * normalizes the join and resolves both keys with CommonHelper.GetKeyTypes. Fixed resource columns
 * are compared directly, and other fields are read from the document JSON with ->> and cast. Joins
 * into the dynamic entity table are limited by tenant, definition id and the deleted flag. Joins
 * into mapped tables take their limits from WhereBuilder.MappedWhereOnJoin.
 */
using Bpm.Common;
using Bpm.DynamicQL.Common;
using Bpm.DynamicQL.InputDto;

namespace Bpm.DynamicQL.Utils
{
    class JoinQueryBuilder
    {
        /// <summary>
        /// Both sides are rows of the dynamic entity table, so both definition ids are pinned:
        /// targetId for the joined rows and sourceId for the rows already in the query.
        /// </summary>
        internal static string JoinQueryBuilder_TargetIsDynamicSourceIsDynamic(int? tenantId, int targetId, int sourceId, string targetKeyAs, string sourceKeyAs, ResourceJoin join, string extraJoinQuery)
        {
            join.Normalize(); // Type and On from the known join types and operators
            // Tenant condition on the target. A null tenantId matches only rows whose tenant id IS
            // NULL; otherwise the tenant id must equal tenantId.
            var haveTenant = $"\"{targetKeyAs}\".\"{ColumnNames.DynamicEntityCommon.TenantId}\" IS NULL";
            if (tenantId != null) {
                if (targetKeyAs.Equals("processAppData"))
                {
                    haveTenant = $"(\"{targetKeyAs}\".\"{ColumnNames.DynamicEntityCommon.TenantId}\" ={tenantId})";
                }
                else
                {
                     haveTenant = $"(\"{targetKeyAs}\".\"{ColumnNames.DynamicEntityCommon.TenantId}\" ={tenantId})";
                }
            }

            var sourceTableColumnName = CommonHelper.GetKeyTypes(join.Sf, out string sourceType);
            var targetTableColumnName = CommonHelper.GetKeyTypes(join.Tf, out string targetType);
            string jsonArrowOperator = (sourceType == "text" || targetType == "text") ? "->>" : "->>";
            
            string joinQuery = $"{join.Type} \"{ResourceTypeNames.DynamicEntity}\" AS \"{targetKeyAs}\" ON ";
            if (StaticColumns.ResourceTableColumns.Contains(sourceTableColumnName))
            {
                joinQuery += $"\"{sourceKeyAs}\".\"{sourceTableColumnName}\" {join.On} ";
                if (StaticColumns.ResourceTableColumns.Contains(targetTableColumnName))
                {
                    joinQuery += $"\"{targetKeyAs}\".\"{targetTableColumnName}\" ";
                }
                else
                {
                    joinQuery += $"(\"{targetKeyAs}\".\"{ColumnNames.ProcessResource.Document}\"{jsonArrowOperator}'{targetTableColumnName}')::{targetType} ";
                }
            }
            else
            {
                joinQuery += $"(\"{sourceKeyAs}\".\"{ColumnNames.ProcessResource.Document}\"{jsonArrowOperator}'{sourceTableColumnName}')::{sourceType} {join.On} ";
                if (StaticColumns.ResourceTableColumns.Contains(targetTableColumnName))
                {
                    joinQuery += $"\"{targetKeyAs}\".\"{targetTableColumnName}\" ";
                }
                else
                {
                    joinQuery += $"(\"{targetKeyAs}\".\"{ColumnNames.ProcessResource.Document}\"{jsonArrowOperator}'{targetTableColumnName}')::{targetType} ";
                }
            }
            
            // In this verbatim string, doubled quotes produce single double quotes, and the
            // embedded newlines become plain whitespace in the SQL. The extra join text is placed
            // after the definition id checks.
            joinQuery += $@"
                        AND {haveTenant} 
                        AND ""{targetKeyAs}"".""{ColumnNames.DynamicEntityCommon.DynamicEntityDefinitionId}""={targetId} 
                        AND ""{sourceKeyAs}"".""{ColumnNames.DynamicEntityCommon.DynamicEntityDefinitionId}""={sourceId} {extraJoinQuery}";
            // Matching on "LEFT" also covers forms such as LEFT OUTER JOIN. For those joins, the
            // deleted check also accepts an all-null target row. Any other join type requires a
            // target that is not deleted. The LEFT branch also repeats the tenant condition.
            joinQuery += join.Type.ToUpper().Contains("LEFT") ? $" AND {haveTenant} AND (\"{targetKeyAs}\".\"{ColumnNames.DynamicEntityCommon.IsDeleted}\"=false OR \"{targetKeyAs}\" is null)" : $" AND \"{targetKeyAs}\".\"{ColumnNames.DynamicEntityCommon.IsDeleted}\"=false ";
            
            return joinQuery;
        }

        /// <summary>
        /// Same key shapes as the dynamic-to-dynamic case. Only the target's definition id is
        /// checked, because no source id is passed in.
        /// </summary>
        internal static string JoinQueryBuilder_TargetIsDynamicSourceIsAppInstance(int? tenantId, int targetId, string targetKeyAs, string sourceKeyAs, ResourceJoin join, string extraJoinQuery)
        {
            join.Normalize(); // Type and On from the known join types and operators
            // The leading newline and indentation of this verbatim string become part of the SQL
            // as whitespace.
            var haveTenant = $@"
                                  ""{targetKeyAs}"".""{ColumnNames.DynamicEntityCommon.TenantId}"" IS NULL";

            if (tenantId != null)
            {
                if (targetKeyAs.Equals("processAppData"))
                {
                    haveTenant = $"(\"{targetKeyAs}\".\"{ColumnNames.DynamicEntityCommon.TenantId}\" ={tenantId})";
                }
                else
                {
                    haveTenant = $"(\"{targetKeyAs}\".\"{ColumnNames.DynamicEntityCommon.TenantId}\" ={tenantId})";
                }
            }

            var sourceTableColumnName = CommonHelper.GetKeyTypes(join.Sf, out string sourceType);
            var targetTableColumnName = CommonHelper.GetKeyTypes(join.Tf, out string targetType);
            string jsonArrowOperator = (sourceType == "text" || targetType == "text") ? "->>" : "->>";

            string joinQuery = $"{join.Type} \"{ResourceTypeNames.DynamicEntity}\" AS \"{targetKeyAs}\" ON ";
            if (StaticColumns.ResourceTableColumns.Contains(sourceTableColumnName))
            {
                joinQuery += $"\"{sourceKeyAs}\".\"{sourceTableColumnName}\" {join.On} ";
                joinQuery += StaticColumns.ResourceTableColumns.Contains(targetTableColumnName) ? $"\"{targetKeyAs}\".\"{targetTableColumnName}\" " : $"(\"{targetKeyAs}\".\"{ColumnNames.ProcessResource.Document}\"{jsonArrowOperator}'{targetTableColumnName}')::{targetType} ";
            }
            else
            {
                joinQuery += $"(\"{sourceKeyAs}\".\"{ColumnNames.ProcessResource.Document}\"{jsonArrowOperator}'{sourceTableColumnName}')::{sourceType} {join.On} ";
                joinQuery += StaticColumns.ResourceTableColumns.Contains(targetTableColumnName) ? $"\"{targetKeyAs}\".\"{targetTableColumnName}\" " : $"(\"{targetKeyAs}\".\"{ColumnNames.ProcessResource.Document}\"{jsonArrowOperator}'{targetTableColumnName}')::{targetType} ";
            }
            
            // The key comparison already ends with a space, so this fragment can start directly
            // with AND.
            joinQuery += $"AND {haveTenant} AND \"{targetKeyAs}\".\"{ColumnNames.DynamicEntityCommon.DynamicEntityDefinitionId}\"={targetId} {extraJoinQuery}";
            
            // As in the other dynamic-target joins, LEFT joins accept an unmatched target that is
            // entirely null; other join types require a target that is not deleted.
            joinQuery += join.Type.ToUpper().Contains("LEFT") ? $" AND (\"{targetKeyAs}\".\"{ColumnNames.DynamicEntityCommon.IsDeleted}\"=false OR \"{targetKeyAs}\" is null)" : $" AND \"{targetKeyAs}\".\"{ColumnNames.DynamicEntityCommon.IsDeleted}\"=false ";          
            

            return  joinQuery;
        }
        /// <summary>
        /// The source is a mapped table, so its key is always a plain column, and only the target
        /// side may be a document field.
        /// </summary>
        internal static string JoinQueryBuilder_TargetIsDynamicSourceIsMapped(int? tenantId, int targetId, string targetKeyAs, string sourceKeyAs, ResourceJoin join, string extraJoinQuery)
        {
            join.Normalize(); // Type and On from the known join types and operators
            var haveTenant = tenantId != null ? $"\"{targetKeyAs}\".\"{ColumnNames.DynamicEntityCommon.TenantId}\" ={tenantId}" : $"\"{targetKeyAs}\".\"{ColumnNames.DynamicEntityCommon.TenantId}\" IS NULL";
            var sourceTableColumnName = CommonHelper.GetKeyTypes(join.Sf, out string sourceType);
            var targetTableColumnName = CommonHelper.GetKeyTypes(join.Tf, out string targetType);
            string jsonArrowOperator = targetType.Equals("text") ? "->>" : "->>";

            string joinKeys = StaticColumns.ResourceTableColumns.Contains(targetTableColumnName) ? $"\"{sourceKeyAs}\".\"{sourceTableColumnName}\" {join.On} \"{targetKeyAs}\".\"{targetTableColumnName}\""
                : $"\"{sourceKeyAs}\".\"{sourceTableColumnName}\" {join.On} (\"{targetKeyAs}\".\"{ColumnNames.ProcessResource.Document}\"{jsonArrowOperator}'{targetTableColumnName}')::{targetType}";

            // The deleted condition is built in advance so that the ON clause can be written as a
            // single interpolation. In that clause, the extra join text comes before the tenant
            // and definition id checks.
            string isDeletedCondition = join.Type.ToUpper().Contains("LEFT") ? $" AND (\"{targetKeyAs}\".\"{ColumnNames.DynamicEntityCommon.IsDeleted}\"=false OR \"{targetKeyAs}\" is null)" : $" AND \"{targetKeyAs}\".\"{ColumnNames.DynamicEntityCommon.IsDeleted}\"=false";

            string joinQuery = $"{join.Type} \"{ResourceTypeNames.DynamicEntity}\" AS \"{targetKeyAs}\" ON {joinKeys} {extraJoinQuery} AND {haveTenant} AND \"{targetKeyAs}\".\"{ColumnNames.DynamicEntityCommon.DynamicEntityDefinitionId}\"={targetId} {isDeletedCondition}";

            return joinQuery;
        }

        /// <summary>
        /// The target is a mapped table, so its key is always a plain column, and only the source
        /// side may be a document field. The source rows are pinned to definition id sourceId.
        /// Target-side conditions come from WhereBuilder.MappedWhereOnJoin.
        /// </summary>
        internal static string JoinQueryBuilder_TargetIsMappedSourceIsDynamic(int? tenantId, int sourceId,string targetKey, string targetKeyAs, string sourceKeyAs, ResourceJoin join, string extraJoinQuery)
        {
            join.Normalize(); // Type and On from the known join types and operators
            var sourceTableColumnName = CommonHelper.GetKeyTypes(join.Sf, out string sourceType);
            var targetTableColumnName = CommonHelper.GetKeyTypes(join.Tf, out string targetType);
            string jsonArrowOperator = sourceType.Equals("text") ? "->>" : "->>";

            string joinKeys = StaticColumns.ResourceTableColumns.Contains(sourceTableColumnName) ? $"\"{sourceKeyAs}\".\"{sourceTableColumnName}\" {join.On} \"{targetKeyAs}\".\"{targetTableColumnName}\""
                : $"(\"{sourceKeyAs}\".\"{ColumnNames.ProcessResource.Document}\"{jsonArrowOperator}'{sourceTableColumnName}')::{sourceType} {join.On} \"{targetKeyAs}\".\"{targetTableColumnName}\"";
            
            string joinQuery = $"{join.Type} \"{targetKey}\" AS \"{targetKeyAs}\" ON {joinKeys} {extraJoinQuery} AND \"{sourceKeyAs}\".\"{ColumnNames.DynamicEntityCommon.DynamicEntityDefinitionId}\"={sourceId} {WhereBuilder.MappedWhereOnJoin(tenantId, targetKey, targetKeyAs)}";
            return joinQuery;

        }
        /// <summary>
        /// Both sides are mapped tables, so both keys are plain columns. MappedWhereOnJoin is
        /// applied to the target first and then to the source.
        /// </summary>
        internal static string JoinQueryBuilder_TargetIsMappedSourceIsMapped(int? tenantId, string targetKey, string targetKeyAs, string sourceKey, string sourceKeyAs, ResourceJoin join, string extraJoinQuery)
        {
            join.Normalize(); // Type and On from the known join types and operators
            var sourceTableColumnName = CommonHelper.GetKeyTypes(join.Sf, out string sourceType);
            var targetTableColumnName = CommonHelper.GetKeyTypes(join.Tf, out string targetType);

            string joinKeys = $"\"{sourceKeyAs}\".\"{sourceTableColumnName}\" {join.On} \"{targetKeyAs}\".\"{targetTableColumnName}\"";
            
            string joinQuery = $"{join.Type} \"{targetKey}\" AS \"{targetKeyAs}\" ON {joinKeys} {extraJoinQuery} {WhereBuilder.MappedWhereOnJoin(tenantId, targetKey, targetKeyAs)} {WhereBuilder.MappedWhereOnJoin(tenantId, sourceKey, sourceKeyAs)}";
            
            return joinQuery;
        }
    }
}
