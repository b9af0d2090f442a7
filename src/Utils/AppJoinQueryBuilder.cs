/*
 * Builds one SQL join clause that brings a mapped table in as the join target, from a source whose
 * key is either one of the fixed resource columns or a field stored in the source's document JSON.
 * The target-side conditions from WhereBuilder.MappedWhereOnJoin follow the key comparison and any
 * extra join text.
 */
using Bpm.Common;
using Bpm.DynamicQL.Common;
using Bpm.DynamicQL.InputDto;

namespace Bpm.DynamicQL.Utils
{
    class AppJoinQueryBuilder
    {
        internal static string JoinQueryBuilder_TargetIsMappedSourceApp(int? tenantId, string targetKey, string targetKeyAs, string sourceKeyAs, ResourceJoin join, string extraJoinQuery)
        {
            join.Normalize(); // Type and On from the known join types and operators
            var sourceTableColumnName = CommonHelper.GetKeyTypes(join.Sf, out string sourceType);
            var targetTableColumnName = CommonHelper.GetKeyTypes(join.Tf, out string targetType);
            string jsonArrowOperator = sourceType.Equals("text") ? "->>" : "->>";

            string joinKeys = StaticColumns.ResourceTableColumns.Contains(sourceTableColumnName) ? $"\"{sourceKeyAs}\".\"{sourceTableColumnName}\" {join.On} \"{targetKeyAs}\".\"{targetTableColumnName}\""
                : $"(\"{sourceKeyAs}\".\"{ColumnNames.ProcessResource.Document}\"{jsonArrowOperator}'{sourceTableColumnName}')::{sourceType} {join.On} \"{targetKeyAs}\".\"{targetTableColumnName}\"";
            
            string joinQuery = $"{join.Type} \"{targetKey}\" AS \"{targetKeyAs}\" ON {joinKeys} {extraJoinQuery} {WhereBuilder.MappedWhereOnJoin(tenantId, targetKey, targetKeyAs)}";
            return joinQuery;
        }
    }
}
