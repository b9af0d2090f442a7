using Bpm.DynamicQL.QueryBuilder.Dto;
using Bpm.DynamicQL.StaticTables;

namespace Bpm.DynamicQL.Utils
{
    /// <summary>
    /// Parsing of resource keys ("key", "key alias", "key as alias") and the JSON objects of the
    /// catalog tables, shared by every query manager.
    /// </summary>
    public static class CommonHelper
    {
        /// <summary>
        /// Matches every character that is not a letter, digit, dot, underscore or white space;
        /// inputs are cleaned with Regex.Replace(value, this, "").
        /// </summary>
        public const string TextNumberDotUnderline_Regex = @"[^A-Za-z0-9_.\s]";

        /// <summary>
        /// A catalog table (by table name such as "AbpUsers", or alias such as "users") is static and
        /// keyed by its table name; any other key is a dynamic resource definition key. The alias is
        /// the second word, else the singular form of a catalog alias, else the key itself.
        /// </summary>
        public static ResourceKey GetKey(this string key, out string keyAs)
        {
            var name = GetResourceHelper.GetAlternateName(key, out keyAs);
            if (StaticTableCatalog.TryGetByTableName(name, out var definition)
                || StaticTableCatalog.TryGetByAlias(name, out definition))
            {
                return new ResourceKey { Key = definition.TableName, IsDynamic = false, TableName = definition.TableName };
            }

            return new ResourceKey { Key = name, IsDynamic = true };
        }

        /// <summary>
        /// The alias GetKey gives for the same text.
        /// </summary>
        public static string GetKeyAs(this string key)
        {
            GetKey(key, out var keyAs);
            return keyAs;
        }

        /// <summary>
        /// "field" or "field type": the field, and the type when it is a JsonbTypes value
        /// (default "numeric").
        /// </summary>
        public static string GetKeyTypes(string field, out string type)
            => GetResourceHelper.GetKeyTypes(field, out type);

        /// <summary>
        /// "column", "column alias" or "column as alias": the column; the alias defaults to it.
        /// </summary>
        public static string GetAlternateColumnName(string column, out string alias)
        {
            var name = column.Trim();
            alias = name;
            var parts = name.Split(new[] { " as ", " AS ", " " }, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length >= 2)
            {
                name = parts[0];
                alias = parts[1];
            }

            return name;
        }

        /// <summary>
        /// jsonb_build_object('alias', jsonb_build_object(columns of the catalog table), with the
        /// outer call left open for the caller to close.
        /// </summary>
        public static string GetJonBuildObject(string key, string keyAs)
            => GetResourceHelper.GetJonBuildObject(key, keyAs);

        /// <summary>
        /// 'alias', jsonb_build_object(columns of the catalog table): a key/value pair for an
        /// enclosing jsonb_build_object.
        /// </summary>
        public static string GetJonBuildObjectInsideJoin(string tableName, string key)
            => GetResourceHelper.GetJonBuildObjectInsideJoin(tableName, key);

        /// <summary>
        /// Columns of the record tables ("DynamicEntity", "WorkflowAppInstance", "WorkflowActivityInstance").
        /// </summary>
        public const string DocumentColumn = "Document";
        public const string TenantIdColumn = "TenantId";
        public const string CreationTimeColumn = "CreationTime";

        /// <summary>
        /// "appCode", "appCode alias" or "appCode as alias" of an app query: the app code; the alias
        /// (of "WorkflowAppInstance") defaults to it.
        /// </summary>
        public static string GetAlternateTableName(string key, out string keyAs)
            => GetAlternateColumnName(key, out keyAs);

        /// <summary>
        /// 'process', the process instance of the app instance under keyAs, which the task and
        /// activity queries always join as "AbpWorkflowProcessInstance".
        /// </summary>
        public static string GetJonBuildObjectAppInstance(string keyAs)
            => "'process', " + ColumnsObject("AbpWorkflowProcessInstance", "Id", "AppInstanceId", "ProcessGuid",
                   "ProcessState", "ProcessName", "AppName", "Version")
               + $" || jsonb_build_object('appCode', \"{keyAs}\".\"AppCode\")";

        /// <summary>
        /// 'alias', the "WorkflowActivityInstance" row under that alias.
        /// </summary>
        public static string GetJonBuildObjectActivity(string activityAs)
            => $"'{activityAs}', {ActivityObject(activityAs)}";

        /// <summary>
        /// 'alias', the "WorkflowTasks" row under that alias, then the activity of the task. The
        /// task queries join the task's creator as "AbpUsers".
        /// </summary>
        public static string GetJonBuildObjectTask(string taskAs, string activityAs)
            => $"'{taskAs}', " + ColumnsObject(taskAs, "Id", "AppInstanceId", "ActivityInstanceId", "ActivityCode",
                   "ActivityGuid", "ActivityName", "TaskState", "AssignedToUserId", "AssignedToUserName",
                   "CreatorUserId", "CreationTime")
               + " || jsonb_build_object('creatorUserName', \"AbpUsers\".\"UserName\"), "
               + GetJonBuildObjectActivity(activityAs);

        /// <summary>
        /// 'alias', the array of the activities of the app instance, oldest first: a sub-select of
        /// its own, matched on the "process" alias the app queries always join (so the app code is
        /// not needed).
        /// </summary>
        public static string GetJonBuildObjectActivities(string activityAs, string appCode)
            => $"'{activityAs}', (SELECT COALESCE(jsonb_agg({ActivityObject(activityAs)} " +
               $"ORDER BY \"{activityAs}\".\"CreationTime\", \"{activityAs}\".\"Id\"), '[]'::jsonb) " +
               $"FROM \"WorkflowActivityInstance\" AS \"{activityAs}\" " +
               $"WHERE \"{activityAs}\".\"AppInstanceId\" = \"process\".\"AppInstanceId\")";

        private static string ActivityObject(string activityAs)
            => ColumnsObject(activityAs, "Id", "AppInstanceId", "ActivityType", "ActivityState", "ActivityCode",
                "ActivityGuid", "ActivityName", "Description", "Tags", "CreationTime");

        /// <summary>
        /// jsonb_build_object('id', "alias"."Id", 'appInstanceId', "alias"."AppInstanceId", ...).
        /// </summary>
        private static string ColumnsObject(string alias, params string[] columns)
            => "jsonb_build_object(" + string.Join(", ", columns.Select(c =>
                   $"'{char.ToLowerInvariant(c[0])}{c[1..]}', \"{alias}\".\"{c}\"")) + ")";

        /// <summary>
        /// The OU scope of a query on main alias mainAlias, as " AND ..." to append to its WHERE, or ""
        /// when neither userId nor ouId is given. userId: rows in one of that user's units; else ouId:
        /// rows in that unit, or with includeChildren in it or any unit below it (by Code prefix).
        /// Units and memberships must be in the tenant (tenantId null: the host) and not deleted.
        /// The values are added to parameters under names not used before.
        /// </summary>
        public static string BuildOuScopeClause(string mainAlias, long? tenantId, List<Npgsql.NpgsqlParameter> parameters,
            long? ouId, bool includeChildren, long? userId)
        {
            if (userId == null && ouId == null)
            {
                return string.Empty;
            }

            string AddParameter(string name, long value)
            {
                var parameter = new Npgsql.NpgsqlParameter($"p_ou_scope_{name}_{parameters.Count}", NpgsqlTypes.NpgsqlDbType.Bigint) { Value = value };
                parameters.Add(parameter);
                return "@" + parameter.ParameterName;
            }

            var tenant = tenantId.HasValue ? "= " + AddParameter("tenant", tenantId.Value) : "IS NULL";
            var column = $@"""{mainAlias}"".""OrganizationUnitId""";
            if (userId.HasValue)
            {
                return $@" AND {column} IN (SELECT uou.""OrganizationUnitId"" FROM ""AbpUserOrganizationUnits"" uou
                    WHERE uou.""UserId"" = {AddParameter("user", userId.Value)} AND uou.""TenantId"" {tenant} AND uou.""IsDeleted"" = false)";
            }

            var unit = AddParameter("unit", ouId.Value);
            if (!includeChildren)
            {
                return $@" AND {column} IN (SELECT ou.""Id"" FROM ""AbpOrganizationUnits"" ou
                    WHERE ou.""Id"" = {unit} AND ou.""TenantId"" {tenant} AND ou.""IsDeleted"" = false)";
            }

            return $@" AND {column} IN (SELECT ou.""Id"" FROM ""AbpOrganizationUnits"" ou
                    JOIN ""AbpOrganizationUnits"" root ON starts_with(ou.""Code"", root.""Code"")
                    WHERE root.""Id"" = {unit} AND root.""TenantId"" {tenant} AND root.""IsDeleted"" = false
                      AND ou.""TenantId"" {tenant} AND ou.""IsDeleted"" = false)";
        }
    }
}
