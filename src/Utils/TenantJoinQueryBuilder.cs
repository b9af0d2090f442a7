/*
 * Builds the same kinds of JOIN clauses as JoinQueryBuilder, for dynamic entity, app instance and
 * mapped sources and targets, but without a tenant condition. Dynamic targets are limited only by
 * definition id and the deleted flag, and mapped tables get their conditions from
 * WhereBuilder.MappedWhereOnTenantJoin. Keys are compared the same way: fixed resource columns
 * directly, and other fields read from the document JSON as text with ->> and cast to the type
 * GetKeyTypes returned.
 */
using Bpm.Common;
using Bpm.DynamicQL.Common;
using Bpm.DynamicQL.InputDto;

namespace Bpm.DynamicQL.Utils
{
    class TenantJoinQueryBuilder
    {
        /// <summary>
        /// Both sides come from the dynamic entity table, so both definition ids are checked, with
        /// no tenant condition.
        /// </summary>
        internal static string JoinQueryBuilder_TargetIsDynamicSourceIsDynamic(int? targetId, int? sourceId, string targetKeyAs, string sourceKeyAs, ResourceJoin join, string extraJoinQuery)
        {
            join.Normalize(); // Type and On from the known join types and operators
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
            
            // In this verbatim string, doubled quotes become literal double quotes, and the
            // newline and indentation end up in the SQL as whitespace. The extra join text follows
            // the definition id checks.
            joinQuery += $@"
                        AND ""{targetKeyAs}"".""{ColumnNames.DynamicEntityCommon.DynamicEntityDefinitionId}""={targetId} 
                        AND ""{sourceKeyAs}"".""{ColumnNames.DynamicEntityCommon.DynamicEntityDefinitionId}""={sourceId} {extraJoinQuery}";
          
            // Matching on "LEFT" covers any LEFT join form. Such joins accept an all-null target
            // row as well as one that is not deleted, so source rows without a match are kept.
            // Other join types require a target that is not deleted.
            joinQuery += join.Type.ToUpper().Contains("LEFT") ? $@" AND (""{targetKeyAs}"".""{ColumnNames.DynamicEntityCommon.IsDeleted}""=false OR ""{targetKeyAs}"" is null)" : $@" AND ""{targetKeyAs}"".""{ColumnNames.DynamicEntityCommon.IsDeleted}""=false ";
            
            return joinQuery;
        }

        /// <summary>
        /// Same key shapes as above, but only the target's definition id is checked, because no
        /// source id is passed in.
        /// </summary>
        internal static string JoinQueryBuilder_TargetIsDynamicSourceIsAppInstance(int targetId, string targetKeyAs, string sourceKeyAs, ResourceJoin join, string extraJoinQuery)
        {
            join.Normalize(); // Type and On from the known join types and operators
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
            
            // The key comparison ends with a space, and this fragment adds its own leading space
            // before AND.
            joinQuery += $" AND \"{targetKeyAs}\".\"{ColumnNames.DynamicEntityCommon.DynamicEntityDefinitionId}\"={targetId} {extraJoinQuery}";

            // As above, LEFT joins also accept an unmatched target, while other join types drop
            // deleted targets.
            joinQuery += join.Type.ToUpper().Contains("LEFT") ? $" AND (\"{targetKeyAs}\".\"{ColumnNames.DynamicEntityCommon.IsDeleted}\"=false OR \"{targetKeyAs}\" is null)" : $" AND \"{targetKeyAs}\".\"{ColumnNames.DynamicEntityCommon.IsDeleted}\"=false ";          
            

            return joinQuery;
        }
        /// <summary>
        /// The source is a mapped table, so its key is always a plain column, and only the target
        /// side may be a document field.
        /// </summary>
        internal static string JoinQueryBuilder_TargetIsDynamicSourceIsMapped(int targetId, string targetKeyAs, string sourceKeyAs, ResourceJoin join, string extraJoinQuery)
        {
            join.Normalize(); // Type and On from the known join types and operators
            var sourceTableColumnName = CommonHelper.GetKeyTypes(join.Sf, out string sourceType);
            var targetTableColumnName = CommonHelper.GetKeyTypes(join.Tf, out string targetType);
            string jsonArrowOperator = targetType.Equals("text") ? "->>" : "->>";

            string joinKeys = StaticColumns.ResourceTableColumns.Contains(targetTableColumnName) ? $"\"{sourceKeyAs}\".\"{sourceTableColumnName}\" {join.On} \"{targetKeyAs}\".\"{targetTableColumnName}\""
                : $"\"{sourceKeyAs}\".\"{sourceTableColumnName}\" {join.On} (\"{targetKeyAs}\".\"{ColumnNames.ProcessResource.Document}\"{jsonArrowOperator}'{targetTableColumnName}')::{targetType}";

            // The deleted condition is built in advance so that the ON clause is a single
            // interpolation, with the extra join text placed before the definition id check.
            string isDeletedCondition = join.Type.ToUpper().Contains("LEFT") ? $@" AND (""{targetKeyAs}"".""{ColumnNames.DynamicEntityCommon.IsDeleted}""=false OR ""{targetKeyAs}"" is null)" : $@" AND ""{targetKeyAs}"".""{ColumnNames.DynamicEntityCommon.IsDeleted}""=false";

            string joinQuery = $"{join.Type} \"{ResourceTypeNames.DynamicEntity}\" AS \"{targetKeyAs}\" ON {joinKeys} {extraJoinQuery} AND \"{targetKeyAs}\".\"{ColumnNames.DynamicEntityCommon.DynamicEntityDefinitionId}\"={targetId} {isDeletedCondition}";

            return joinQuery;
        }

        /// <summary>
        /// The target is a mapped table whose key is always a plain column, and only the source
        /// side may be a document field. The source rows are pinned to definition id sourceId, and
        /// the target conditions come from WhereBuilder.MappedWhereOnTenantJoin.
        /// </summary>
        internal static string JoinQueryBuilder_TargetIsMappedSourceIsDynamic(int sourceId, string targetKey, string targetKeyAs, string sourceKeyAs, ResourceJoin join, string extraJoinQuery)
        {
            join.Normalize(); // Type and On from the known join types and operators
            var sourceTableColumnName = CommonHelper.GetKeyTypes(join.Sf, out string sourceType);
            var targetTableColumnName = CommonHelper.GetKeyTypes(join.Tf, out string targetType);
            string jsonArrowOperator = sourceType.Equals("text") ? "->>" : "->>";

            string joinKeys = StaticColumns.ResourceTableColumns.Contains(sourceTableColumnName) ? $"\"{sourceKeyAs}\".\"{sourceTableColumnName}\" {join.On} \"{targetKeyAs}\".\"{targetTableColumnName}\""
                : $"(\"{sourceKeyAs}\".\"{ColumnNames.ProcessResource.Document}\"{jsonArrowOperator}'{sourceTableColumnName}')::{sourceType} {join.On} \"{targetKeyAs}\".\"{targetTableColumnName}\"";
            
            string joinQuery = $"{join.Type} \"{targetKey}\" AS \"{targetKeyAs}\" ON {joinKeys} {extraJoinQuery} AND \"{sourceKeyAs}\".\"{ColumnNames.DynamicEntityCommon.DynamicEntityDefinitionId}\"={sourceId} {WhereBuilder.MappedWhereOnTenantJoin(targetKey, targetKeyAs)}";
            return joinQuery;

        }
        /// <summary>
        /// Both sides are mapped tables, so both keys are plain columns. MappedWhereOnTenantJoin is
        /// applied to the target first and then to the source.
        /// </summary>
        internal static string JoinQueryBuilder_TargetIsMappedSourceIsMapped(string targetKey, string targetKeyAs, string sourceKey, string sourceKeyAs, ResourceJoin join, string extraJoinQuery)
        {
            join.Normalize(); // Type and On from the known join types and operators
            var sourceTableColumnName = CommonHelper.GetKeyTypes(join.Sf, out string sourceType);
            var targetTableColumnName = CommonHelper.GetKeyTypes(join.Tf, out string targetType);

            string joinKeys = $"\"{sourceKeyAs}\".\"{sourceTableColumnName}\" {join.On} \"{targetKeyAs}\".\"{targetTableColumnName}\"";
            
            string joinQuery = $"{join.Type} \"{targetKey}\" AS \"{targetKeyAs}\" ON {joinKeys} {extraJoinQuery} {WhereBuilder.MappedWhereOnTenantJoin(targetKey, targetKeyAs)} {WhereBuilder.MappedWhereOnTenantJoin(sourceKey, sourceKeyAs)}";
            
            return joinQuery;
        }
    }
}
