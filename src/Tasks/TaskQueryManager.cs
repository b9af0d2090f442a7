/*
 * Builds and runs raw PostgreSQL queries that list or count workflow tasks, each row combined with
 * its app instance, process instance and activity instance and returned as one JSON document. Each
 * public method opens a unit of work and maps fixed aliases to ResourceKey entries. It can add
 * caller-defined joins, which PrepareTableNames and the resource definition manager resolve. It
 * then joins the pieces in a fixed order: a SELECT with jsonb_build_object, fixed INNER/LEFT
 * joins, a tenant-scoped WHERE, filters, grouping and ordering. String inputs travel as Npgsql
 * parameters in one list that the helper builders extend through ref, while numeric ids and enum
 * states are written into the SQL text. TaskList and Tasks count all matching rows and then page
 * them with Skip/Take, while TasksCount wraps the same query in COUNT(*).
 */
using Abp;
using Abp.Application.Services.Dto;
using Abp.Domain.Services;
using Abp.Domain.Uow;
using Abp.EntityFrameworkCore;
using Abp.UI;
using Bpm.DynamicQL.InputDto;
using Bpm.DynamicQL.QueryBuilder.Dto;
using Bpm.DynamicQL.Resources;
using Bpm.DynamicQL.Utils;
using Bpm.EntityFrameworkCore;
using Bpm.Resource;
using Bpm.Resources;
using Bpm.Resources.Cache;
using Bpm.Workflow;
using Castle.Core.Internal;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace Bpm.DynamicQL.Tasks
{
    /// <summary>
    /// Domain service for the task queries. Its fields hold only injected services, so each call
    /// builds its own alias map, parameter list and SQL strings, and calls share no query state.
    /// </summary>
    public class TaskQueryManager : BpmDomainServiceBase, ITaskQueryManager
    {
        /// <summary>
        /// Supplies the BpmDbContext of the current unit of work. It is read through the DbContext
        /// property at each use rather than stored.
        /// </summary>
        private readonly IDbContextProvider<BpmDbContext> _dbContextProvider;
        private readonly IUnitOfWorkManager _unitOfWorkManager;
        /// <summary>
        /// Used by TaskList and TasksCount to load the app by its code, so that the app's web form
        /// definition can limit which document fields the default select returns.
        /// </summary>
        private readonly ProcessAppManager _processAppManager;
        private readonly IResourceManager _resourceManager;

        /// <summary>
        /// Resolves a resource key to its definition. Dynamic join sources and targets need the
        /// numeric Id of that definition before the join builders can be called.
        /// </summary>
        private readonly IResourceDefinitionManager _resourceDefinitionManager;

        /// <summary>
        /// Receives every collaborator through injection and stores each one as it is, with no null
        /// checks.
        /// </summary>
        public TaskQueryManager(IDbContextProvider<BpmDbContext> dbContextProvider,
                     IUnitOfWorkManager unitOfWorkManager, 
                                 IResourceManager resourceManager, 
            ProcessAppManager processAppManager,
            IResourceDefinitionManager resourceDefinitionManager
            )
        {
            _dbContextProvider = dbContextProvider;
            _unitOfWorkManager = unitOfWorkManager;
            _processAppManager = processAppManager;
            _resourceManager = resourceManager;
            _resourceDefinitionManager = resourceDefinitionManager;
        }

        /// <summary>
        /// Asks the provider for the context on every read. It is only used inside the unit of work
        /// that each public method opens around its body.
        /// </summary>
        private BpmDbContext DbContext => _dbContextProvider.GetDbContext();
        /// <summary>
        /// Returns one page of task rows as JSON objects together with the total number of matching
        /// rows. It builds the SQL text piece by piece, runs a count over the whole query, then
        /// runs it again with Skip/Take. It also supports OU filtering, a free-text search and
        /// logging of the final command with its parameters.
        /// </summary>
        public async Task<PagedResultDto<JObject>> TaskList(TaskInput input)
        {
            // Both the app lookup and the two database queries run inside this unit of work, and
            // the tenant id read below comes from it too.
            return await _unitOfWorkManager.WithUnitOfWorkAsync(async () =>
            {

                var inputStr = JsonConvert.SerializeObject(input, Formatting.Indented);

                // Stays an empty string when no app code is given. If the app lookup returns null,
                // the definition becomes null instead.
                string webAppDefinition = string.Empty;
                if (!string.IsNullOrEmpty(input.Key))
                {
                    var app = await _processAppManager.GetAppAsync(input.Key, true);
                    webAppDefinition = app?.WebFormDefinition;
                }

                // Parameters 
                var parameters = new List<Npgsql.NpgsqlParameter>();

                // A null tenant id selects the host side. The WHERE clause then matches rows whose
                // tenant column IS NULL instead of comparing with a number.
                int? TenantId = _unitOfWorkManager.Current.GetTenantId();
                // These alias strings serve both as SQL table aliases and as keys of tableNames.
                // The filter, column, sort and group builders look fields up by these keys, so
                // changing an alias means changing both uses.
                string mainkeyAs = "processAppData";
                string processInstanceAs = "AbpWorkflowProcessInstance";
                string taskAs = "processTask";
                string activityInstanceAs = "processActivity";
                // The app-instance alias is marked dynamic but carries no Id. For that reason,
                // joins whose source is this alias skip the resource lookup and go to the
                // task-specific join builders, which use the app code instead.
                var mainKey = new ResourceKey
                {
                    IsDynamic = true,
                    TableName = "WorkflowAppInstance",
                    Key = mainkeyAs
                };

                var taskAsKey = new ResourceKey
                {
                    IsDynamic = false,
                    TableName = "WorkflowTasks",
                    Key = taskAs
                };

                var activityInstanceAsKey = new ResourceKey
                {
                    IsDynamic = false,
                    TableName = "WorkflowActivityInstance",
                    Key = activityInstanceAs
                };

                // Seed map from alias to ResourceKey. PrepareTableNames adds the joined aliases to
                // it, and every builder receives it to translate field references into qualified
                // columns.
                var tableNames = new Dictionary<string, ResourceKey>
                {
                    { mainkeyAs, mainKey },
                    { taskAs, taskAsKey},
                    { activityInstanceAs, activityInstanceAsKey}
                };

                // select clause

                bool buildObject = false;
                string jsonBuildObject = string.Empty;
                // With no explicit columns, each row becomes one JSON object: a slim copy of the
                // app data, the app-instance fields and the task and activity fields. Joined
                // targets are added inside the join loop, so the opening parenthesis here is
                // closed only after all joins are handled.
                if (input.Columns == null || input.Columns.Count == 0)
                {
                    // The allowed keys come from the form definition. For example, keys "name" and
                    // "amount" put only those two document fields, plus id, under the
                    // processAppData key.
                    var allowed = FormioSlimFields.ExtractAllowedKeys(webAppDefinition);
                    var allowedKeys = allowed.Select(x => x.key).ToList();

                    var slimProcessAppData = BuildSlimProcessAppDataJson(mainkeyAs, allowedKeys);

                    jsonBuildObject = $"jsonb_build_object(" +
                        $"'{mainkeyAs}', {slimProcessAppData}, " +
                        $"{CommonHelper.GetJonBuildObjectAppInstance(mainkeyAs)}, " +
                        $"{CommonHelper.GetJonBuildObjectTask(taskAs, activityInstanceAs)}";

                    // Marks default-select mode. Later this decides whether joins append their
                    // objects and whether ColumnBuild runs; grouping can still turn it off.
                    buildObject = true;
                }
                var joins = string.Empty;
                // Caller joins are optional. When there are none, the query uses only the fixed
                // joins built further down.
                if (input.Joins != null && input.Joins.Count > 0)
                {
                    // Joins are refused without an app code, because the task-specific builders
                    // receive input.Key to tie joined data to the app's instances.
                    if (string.IsNullOrEmpty(input.Key))
                    {
                        throw new UserFriendlyException(L("Error: To perform joins, please provide the required app code. Example: key: 'appCode'"));
                    }

                    // Adds every Sid and Tid alias that is not yet present and resolves dynamic
                    // Ids, so the dictionary lookups below find an entry for both sides of each
                    // join.
                    tableNames = await PrepareTableNames(input.Joins, tableNames);
                    foreach (var join in input.Joins)
                    {
                        // GetKeyAs turns the raw Sid or Tid into the alias used both as the
                        // dictionary key and in the SQL.
                        var tidKeyAs = CommonHelper.GetKeyAs(join.Tid);
                        var sidKeyAs = CommonHelper.GetKeyAs(join.Sid);
                        var tidKey = tableNames[tidKeyAs];
                        var sidKey = tableNames[sidKeyAs];
                        // An entry already present in the map may still lack an Id. The main alias
                        // is excluded by comparing the raw Sid, because its joins are built from
                        // the app code and not from a resource Id.
                        if (!sidKey.Id.HasValue && sidKey.IsDynamic && !join.Sid.Equals(mainkeyAs))
                        {
                            var sourceResource = await _resourceDefinitionManager.GetByKeyAsync(sidKey.Key)
                                       ?? throw new UserFriendlyException(L("ResourceNotFound{0}", sidKey.Key));
                            sidKey.Id = sourceResource.Id;
                        }


                        // The target side gets the same lookup. A missing definition stops the
                        // whole query with a ResourceNotFound error.
                        if (!tidKey.Id.HasValue && tidKey.IsDynamic)
                        {
                            var targetResource = await _resourceDefinitionManager.GetByKeyAsync(tidKey.Key)
                                   ?? throw new UserFriendlyException(L("ResourceNotFound{0}", tidKey.Key));
                            tidKey.Id = targetResource.Id;
                        }

                        // Only in default-select mode. A dynamic target adds its document merged
                        // with its id under its alias, for example 'orders', "orders"."Document"
                        // || jsonb_build_object('id', "orders"."Id"). A mapped table adds the
                        // object that GetJonBuildObjectInsideJoin builds.
                        if (buildObject)
                        {
                            if (tidKey.IsDynamic)
                                jsonBuildObject += $", '{tidKeyAs}', \"{tidKeyAs}\".\"Document\" || jsonb_build_object('id', \"{tidKeyAs}\".\"Id\")";
                            else
                            {
                                jsonBuildObject += ", " + CommonHelper.GetJonBuildObjectInsideJoin(tidKey.Key, tidKeyAs);
                            }
                        }
                        // Join-level rules are turned into an extra join condition of the form AND
                        // (...). Their parameters are added to the shared list, so the parameter
                        // names must stay unique across all builders.
                        string extraJoinQuery = string.Empty;
                        if (join.Query != null && join.Query.Rules != null && join.Query.Rules.Count > 0)
                        {

                            var joinQuery = FilterQueryBuilder.Convert(join.Query, tableNames, ref parameters);
                            extraJoinQuery = $" AND ({joinQuery})";
                        }
                        // Chooses one of four builder variants depending on whether the target and
                        // the source are dynamic. A dynamic source equal to the main alias goes to
                        // the task-specific builders instead, which take the tenant and the app
                        // code.
                        if (tidKey.IsDynamic)
                        {
                            if (sidKey.IsDynamic)
                            {
                                if (join.Sid.Equals(mainkeyAs))
                                {
                                    // This builder takes no extraJoinQuery argument. The join
                                    // rules are converted once more and appended directly after
                                    // its output.
                                    joins += TaskJoinQueryBuilder.JoinQueryBuilder_TargetIsDynamicSourceIsProcessTask(TenantId, input.Key, tidKey.Id.Value, tidKeyAs, sidKeyAs, join);
                                    if (join.Query != null && join.Query.Rules != null && join.Query.Rules.Count > 0)
                                    {

                                        var joinQuery = FilterQueryBuilder.Convert(join.Query, tableNames, ref parameters);
                                        joins += $" AND ({joinQuery})";
                                    }


                                }
                                else
                                    joins += JoinQueryBuilder.JoinQueryBuilder_TargetIsDynamicSourceIsDynamic(TenantId, tidKey.Id.Value, sidKey.Id.Value, tidKeyAs, sidKeyAs, join, extraJoinQuery);
                            }

                            else
                                joins += JoinQueryBuilder.JoinQueryBuilder_TargetIsDynamicSourceIsMapped(TenantId, tidKey.Id.Value, tidKeyAs, sidKeyAs, join, extraJoinQuery);
                        }
                        else
                        {
                            if (sidKey.IsDynamic)
                            {
                                if (join.Sid.Equals(mainkeyAs))
                                {
                                    // Mapped target joined from the app instance: the target's
                                    // table key is passed in place of a resource Id, and any join
                                    // rules are appended after the output in the same way.
                                    joins += TaskJoinQueryBuilder.JoinQueryBuilder_TargetIsMappedSourceIsProcessTask(TenantId, input.Key, tidKey.Key, tidKeyAs, sidKeyAs, join);
                                    if (join.Query != null && join.Query.Rules != null && join.Query.Rules.Count > 0)
                                    {
                                        var joinQuery = FilterQueryBuilder.Convert(join.Query, tableNames, ref parameters);
                                        joins += $" AND ({joinQuery})";
                                    }

                                }

                                else
                                    joins += JoinQueryBuilder.JoinQueryBuilder_TargetIsMappedSourceIsDynamic(TenantId, sidKey.Id.Value, tidKey.Key, tidKeyAs, sidKeyAs, join, extraJoinQuery);
                            }
                            else
                            {
                                // Both sides are mapped tables, so their table keys rather than
                                // resource Ids define the join, and extraJoinQuery is passed
                                // straight in.
                                joins += JoinQueryBuilder.JoinQueryBuilder_TargetIsMappedSourceIsMapped(TenantId, tidKey.Key, tidKeyAs, sidKey.Key, sidKeyAs, join, extraJoinQuery);
                            }
                        }
                    }
                }

                // ColumnBuild runs only when explicit columns were given. It fills aggrColumns,
                // which is later passed to FilterBuilder.Convert along with the alias map.
                var columns = string.Empty;
                var aggrColumns = new Dictionary<string, string>();
                if (!buildObject)
                {
                    columns = ColumnBuilder.ColumnBuild(input.Columns, tableNames, ref aggrColumns);
                }
                var groupsInSelect = string.Empty;
                var groupQuery = string.Empty;
                // Grouping always switches to the explicit-column select, since the default object
                // lists ungrouped row columns that a GROUP BY query could not select. With no
                // Columns, columns is still empty at this point, so the select holds only the
                // group outputs.
                if (input.Group != null && input.Group.Count > 0)
                {
                    groupsInSelect = GroupBuilder.GroupBuild(input.Group, tableNames, out groupQuery);

                    if (string.IsNullOrEmpty(columns))
                    {
                        columns = groupsInSelect;

                    }
                    else
                    {
                        columns = columns + "," + groupsInSelect;
                    }
                    buildObject = false;
                    groupQuery = " GROUP BY " + groupQuery;
                }
                // Closes the default jsonb_build_object. It is appended even in explicit-column
                // mode, where jsonBuildObject is no longer read.
                jsonBuildObject += ")";

                string selectQuery = "SELECT ";

                // Either the default object or the built column list is wrapped and aliased to the
                // document column name, which DynamicEntitiesQuery reads back.
                if (buildObject)
                    selectQuery += jsonBuildObject + $" AS \"{DbConsts.DocumentString}\" FROM ";
                else
                    selectQuery += $"jsonb_build_object({columns}) AS \"{DbConsts.DocumentString}\" FROM ";

                var where = string.Empty;
                // The tenant and soft-delete conditions always start the WHERE clause, so every
                // later piece can begin with AND. With tenant 5 the clause reads WHERE
                // "processAppData".<tenant column>=5 AND "processAppData"."IsDeleted"=false.
                if (!TenantId.HasValue)
                    where = $" WHERE \"{mainkeyAs}\".\"{DbConsts.TenantId}\" IS NULL AND \"{mainkeyAs}\".\"IsDeleted\"=false ";
                else
                    where = $" WHERE \"{mainkeyAs}\".\"{DbConsts.TenantId}\"={TenantId} AND \"{mainkeyAs}\".\"IsDeleted\"=false";
                // Ids are written into the SQL as numbers. The enum states below are written as
                // their integer values through the cast.
                if (input.AssignedUserId.HasValue)
                    where += $" AND \"{taskAs}\".\"{DbConsts.AssignedToUserId}\" = {input.AssignedUserId} ";

                if (input.AppInstanceId.HasValue)
                    where += $" AND \"{taskAs}\".\"{DbConsts.AppInstanceId}\" = {input.AppInstanceId.Value} ";


                // This condition uses the organization-unit user alias, which the FROM clause
                // joins only when OuId has a value, so the filter and the join always appear
                // together.
                if (input.OuId.HasValue)
                    where += $" AND \"{DbConsts.OrganizationUnitUserTableAs}\".\"{DbConsts.OrganizationUnitId}\" = {input.OuId.Value} ";
                if (input.TaskState.HasValue)
                    where += $" AND \"{taskAs}\".\"{DbConsts.TaskState}\" = {((int)input.TaskState.Value)} ";
                if (input.ActivityState.HasValue)
                    where += $" AND \"{activityInstanceAs}\".\"{DbConsts.ActivityState}\" = {((int)input.ActivityState.Value)} ";
                if (input.ProcessState.HasValue)
                    where += $" AND \"{processInstanceAs}\".\"{DbConsts.ProcessState}\" = {((int)input.ProcessState.Value)} ";
                // String inputs go in as named parameters. With NpgsqlDbType.Unknown the value is
                // sent untyped, so PostgreSQL infers its type from the column it is compared with.
                if (!string.IsNullOrWhiteSpace(input.ActivityCode))
                {
                    parameters.Add(new Npgsql.NpgsqlParameter("tq_activity_code", NpgsqlTypes.NpgsqlDbType.Unknown) { Value = input.ActivityCode });
                    where += $" AND \"{taskAs}\".\"{DbConsts.ActivityCode}\" = @tq_activity_code ";
                }
                if (!string.IsNullOrWhiteSpace(input.ActivityGuid))
                {
                    parameters.Add(new Npgsql.NpgsqlParameter("tq_activity_guid", NpgsqlTypes.NpgsqlDbType.Unknown) { Value = input.ActivityGuid });
                    where += $" AND \"{taskAs}\".\"{DbConsts.ActivityGuid}\" = @tq_activity_guid ";
                }


                // Fixed FROM clause. The INNER JOINs keep only tasks that have an app instance, a
                // process instance and an activity instance. The users table has no alias, and the
                // LEFT JOIN to tenants keeps creators who have no tenant.
                selectQuery += $"\"{DbConsts.MainTable}\" AS \"{mainkeyAs}\" " +
                   $"INNER JOIN \"{DbConsts.ProcessInstanceTable}\" AS \"{processInstanceAs}\" ON \"{processInstanceAs}\".\"{DbConsts.AppInstanceId}\" = \"{mainkeyAs}\".\"{DbConsts.IdString}\" " +
                   $"INNER JOIN \"{DbConsts.TaskTable}\" AS \"{taskAs}\" ON \"{taskAs}\".\"{DbConsts.AppInstanceId}\" = \"{mainkeyAs}\".\"{DbConsts.IdString}\" " +
                   $"INNER JOIN \"{DbConsts.ActivityInstanceTable}\" AS \"{activityInstanceAs}\" ON \"{taskAs}\".\"{DbConsts.ActivityInstanceId}\" = \"{activityInstanceAs}\".\"{DbConsts.IdString}\" " +
                   (input.OuId.HasValue ? $"INNER JOIN \"{DbConsts.OrganizationUnitUserTable}\" AS \"{DbConsts.OrganizationUnitUserTableAs}\" ON \"{DbConsts.OrganizationUnitUserTableAs}\".\"{DbConsts.UserId}\" = \"{taskAs}\".\"{DbConsts.AssignedToUserId}\" "
                   : string.Empty) +
                   $"INNER JOIN \"{DbConsts.UserTable}\" ON \"{taskAs}\".\"{DbConsts.CreatorUserId}\" = \"{DbConsts.UserTable}\".\"{DbConsts.IdString}\" " +
                   $"LEFT JOIN \"{DbConsts.TenantTable}\" ON \"{DbConsts.UserTable}\".\"{DbConsts.TenantId}\" = \"{DbConsts.TenantTable}\".\"{DbConsts.IdString}\" ";
                // The legacy filter object is serialized back to JSON for FilterBuilder, which
                // also receives aggrColumns and the main alias. An empty result adds nothing to
                // the query.
                string filter = string.Empty;
                if (input.Filter != null)
                {
                    string filterExpression = JsonConvert.SerializeObject(input.Filter);
                    var filterQuery = FilterBuilder.Convert(filterExpression, tableNames, aggrColumns, false, mainkeyAs, ref parameters);
                    if (!string.IsNullOrWhiteSpace(filterQuery))
                    {
                        filter = " AND (" + filterQuery + ")";
                    }
                }

                // Rule-based query filters are ANDed after the legacy filter. Each rule's values
                // become parameters in the shared list.
                if (input.Query != null && input.Query.Rules != null && input.Query.Rules.Count > 0)
                {
                    var filterQuery = FilterQueryBuilder.Convert(input.Query, tableNames, ref parameters);

                    filter += $" AND ({filterQuery})";
                }

                var orderBy = string.Empty;
                // Each sort entry is converted and joined with commas, for example ["a","b"] gives
                // ORDER BY <a>,<b>. With no sort and no grouping, the newest tasks come first; a
                // grouped query gets no default order.
                if (input.Sort != null && input.Sort.Count > 0)
                {
                    bool first = true;
                    foreach (var sortString in input.Sort)
                    {
                        if (first)
                            orderBy = $"ORDER BY ";
                        else
                            orderBy += ",";


                        orderBy += SortBuilder.Convert(sortString, tableNames);
                        first = false;
                    }
                }
                else if (string.IsNullOrEmpty(groupQuery))
                    orderBy = $"ORDER BY \"{taskAs}\".\"{DbConsts.CreationTime}\" DESC";

                // The app-code match is added whenever Key is not null, so an empty string still
                // adds a match on an empty app code, even though the app lookup above was skipped
                // for it.
                if (input.Key != null)
                {
                    parameters.Add(new Npgsql.NpgsqlParameter("tq_app_code", NpgsqlTypes.NpgsqlDbType.Unknown) { Value = input.Key });
                    filter += " AND " + $"\"{mainkeyAs}\".\"{DbConsts.AppCode}\" = @tq_app_code ";
                }

                // Keys become an OR group ANDed with the rest, for example two codes give AND
                // (code = @p1 OR code = @p2). When Key is also set, both conditions must hold.
                if (input.Keys != null && input.Keys.Count > 0)
                {
                    bool first = true;
                    filter += " AND (";
                    foreach (var keyString in input.Keys)
                    {
                        if (!first)

                        {
                            filter += " OR ";

                        }
                        else
                        {
                            first = false;
                        }
                        // Using the list size keeps each name unique. If two parameters already
                        // exist, the keys get the names tq_app_code_2, tq_app_code_3 and so on,
                        // because each Add raises the count by one.
                        var keyParameterName = "tq_app_code_" + parameters.Count;
                        parameters.Add(new Npgsql.NpgsqlParameter(keyParameterName, NpgsqlTypes.NpgsqlDbType.Unknown) { Value = keyString ?? string.Empty });
                        filter += $"\"{mainkeyAs}\".\"{DbConsts.AppCode}\" = @{keyParameterName}";
                    }
                    filter += ")";
                }

                // Universal Search across task/activity/app information (mirrors Apps() outer search)
                if (!string.IsNullOrWhiteSpace(input.Search))
                {
                    // The trimmed term is wrapped in % on both ends, so it matches anywhere inside
                    // each field, and ILIKE ignores case. One parameter serves every comparison
                    // below.
                    var term = input.Search.Trim();
                    var pSearch = new Npgsql.NpgsqlParameter("p_search", "%" + term + "%");
                    parameters.Add(pSearch);

                    // Also include related activity instances of the same process instance
                    string aiTenantWhere = TenantId.HasValue
                        ? $"ai.\"{DbConsts.TenantId}\" = {TenantId}"
                        : $"ai.\"{DbConsts.TenantId}\" IS NULL";

                    where += $@"
        AND (
            -- AppInstance static fields
            ""{mainkeyAs}"".""{DbConsts.Id}""::text ILIKE @p_search
            OR COALESCE(""{mainkeyAs}"".""{DbConsts.AppCode}""::text, '') ILIKE @p_search

            -- ProcessInstance static fields (exists in join)
            OR COALESCE(""{processInstanceAs}"".""AppName""::text, '') ILIKE @p_search
            OR COALESCE(""{processInstanceAs}"".""ProcessName""::text, '') ILIKE @p_search

            -- Task static fields
            OR ""{taskAs}"".""{DbConsts.Id}""::text ILIKE @p_search
            OR COALESCE(""{taskAs}"".""ActivityName""::text, '') ILIKE @p_search
            OR COALESCE(""{taskAs}"".""ActivityCode""::text, '') ILIKE @p_search
            OR COALESCE(""{taskAs}"".""AssignedToUserName""::text, '') ILIKE @p_search

            -- ActivityInstance static fields (direct join)
            OR COALESCE(""{activityInstanceAs}"".""ActivityName""::text, '') ILIKE @p_search
            OR COALESCE(""{activityInstanceAs}"".""Description""::text, '') ILIKE @p_search
            OR COALESCE(""{activityInstanceAs}"".""Tags""::text, '') ILIKE @p_search

            -- Also check any other activities under same app instance (like Apps() behavior)
            OR EXISTS (
                SELECT 1
                FROM ""{DbConsts.ActivityInstanceTable}"" ai
                WHERE ai.""{DbConsts.AppInstanceId}"" = ""{mainkeyAs}"".""{DbConsts.Id}""
                  AND {aiTenantWhere}
                  AND (
                      COALESCE(ai.""ActivityName"", '') ILIKE @p_search
                      OR COALESCE(ai.""Description"", '') ILIKE @p_search
                      OR COALESCE(ai.""Tags"", '') ILIKE @p_search
                  )
            )
        )
    ";
                }

                // The pieces are joined with spaces in this order: SELECT…FROM with the fixed
                // joins, caller joins, WHERE, filter, GROUP BY, ORDER BY. Because each filter
                // piece starts with AND, it relies on the WHERE clause that is always present.
                string command = $"{selectQuery} {joins} {where} {filter} {groupQuery} {orderBy}";
                // Logs the full SQL text and then each parameter's name and value, which shows
                // exactly what was sent to the database.
                Logger.Info($"Task Query Command: {command}");

                // FromSqlRaw binds the parameters to their @names. Nothing runs yet; the count and
                // the page query below each compose over this raw SQL.
                var contextQuery = DbContext.DynamicEntitiesQuery.FromSqlRaw(command, parameters.ToArray());

                foreach (var param in parameters)
                {
                    Logger.Info($"Param: {param.ParameterName} - Value: {param.Value}");
                }
                // The count runs first and covers every matching row, not only the page. In
                // grouped mode each result row is a group, so the count is the number of groups.
                var resourceCount = await contextQuery.CountAsync();

                // EF composes Skip and Take around the raw SQL as a subquery. This is a second
                // round trip to the database, separate from the count.
                var dynamicEntityQueries = await contextQuery.Skip((int)input.Skip).Take((int)input.Take).ToListAsync();


                // Each entity exposes its document column as a JObject. The list holds one object
                // per result row, in query order.
                var resources = dynamicEntityQueries.Select(deq => deq.DocumentObject).ToList();

                return new PagedResultDto<JObject>(
                    resourceCount,
                    resources
                );
            });
        }

        /// <summary>
        /// Runs the same pipeline as TaskList with three differences. The default select embeds the
        /// full app document plus id, so no app lookup is made. No organization-unit join or OuId
        /// filter is built. Search and logging are not applied.
        /// </summary>
        public async Task<PagedResultDto<JObject>> Tasks(TaskInput input)
        {
            return await _unitOfWorkManager.WithUnitOfWorkAsync(async () =>
            {

                var inputStr = JsonConvert.SerializeObject(input, Formatting.Indented);

                // Parameters 
                var parameters = new List<Npgsql.NpgsqlParameter>();

                int? TenantId = _unitOfWorkManager.Current.GetTenantId();
                string mainkeyAs = "processAppData";
                string processInstanceAs = "AbpWorkflowProcessInstance";
                string taskAs = "processTask";
                string activityInstanceAs = "processActivity";
                var mainKey = new ResourceKey
                {
                    IsDynamic = true,
                    TableName = "WorkflowAppInstance",
                    Key = mainkeyAs
                };

                var taskAsKey = new ResourceKey
                {
                    IsDynamic = false,
                    TableName = "WorkflowTasks",
                    Key = taskAs
                };

                var activityInstanceAsKey = new ResourceKey
                {
                    IsDynamic = false,
                    TableName = "WorkflowActivityInstance",
                    Key = activityInstanceAs
                };

                var tableNames = new Dictionary<string, ResourceKey>
                {
                    { mainkeyAs, mainKey },
                    { taskAs, taskAsKey},
                    { activityInstanceAs, activityInstanceAsKey}
                };

                // select clause

                bool buildObject = false;
                string jsonBuildObject = string.Empty;
                if (input.Columns == null || input.Columns.Count == 0)
                {
                    // The whole stored document is merged with its id under the main alias, for
                    // example {"processAppData": {...all fields..., "id": 42}}, followed by the
                    // app-instance and task objects.
                    jsonBuildObject = $"jsonb_build_object('{mainkeyAs}',\"{mainkeyAs}\".\"Document\" || jsonb_build_object('id', \"{mainkeyAs}\".\"Id\")";
                    jsonBuildObject = jsonBuildObject + ", " + CommonHelper.GetJonBuildObjectAppInstance(mainkeyAs);
                    jsonBuildObject = jsonBuildObject + ", " + CommonHelper.GetJonBuildObjectTask(taskAs, activityInstanceAs);


                    buildObject = true;
                }
                var joins = string.Empty;
                if (input.Joins != null && input.Joins.Count > 0)
                {
                    // Joins need the app code here too, because the task-specific builders scope
                    // joined rows by it.
                    if (string.IsNullOrEmpty(input.Key))
                    {
                        throw new UserFriendlyException(L("Error: To perform joins, please provide the required app code. Example: key: 'appCode'"));
                    }

                    // Registers the joined aliases and their Ids before the loop reads them
                    // through the dictionary indexer.
                    tableNames = await PrepareTableNames(input.Joins, tableNames);
                    foreach (var join in input.Joins)
                    {
                        var tidKeyAs = CommonHelper.GetKeyAs(join.Tid);
                        var sidKeyAs = CommonHelper.GetKeyAs(join.Sid);
                        var tidKey = tableNames[tidKeyAs];
                        var sidKey = tableNames[sidKeyAs];
                        if (!sidKey.Id.HasValue && sidKey.IsDynamic && !join.Sid.Equals(mainkeyAs))
                        {
                            var sourceResource = await _resourceDefinitionManager.GetByKeyAsync(sidKey.Key)
                                       ?? throw new UserFriendlyException(L("ResourceNotFound{0}", sidKey.Key));
                            sidKey.Id = sourceResource.Id;
                        }


                        if (!tidKey.Id.HasValue && tidKey.IsDynamic)
                        {
                            var targetResource = await _resourceDefinitionManager.GetByKeyAsync(tidKey.Key)
                                   ?? throw new UserFriendlyException(L("ResourceNotFound{0}", tidKey.Key));
                            tidKey.Id = targetResource.Id;
                        }

                        // In default mode each joined target adds its object under its alias.
                        // These additions land before the closing parenthesis, which is appended
                        // after grouping.
                        if (buildObject)
                        {
                            if (tidKey.IsDynamic)
                                jsonBuildObject += $", '{tidKeyAs}', \"{tidKeyAs}\".\"Document\" || jsonb_build_object('id', \"{tidKeyAs}\".\"Id\")";
                            else
                            {
                                jsonBuildObject += ", " + CommonHelper.GetJonBuildObjectInsideJoin(tidKey.Key, tidKeyAs);
                            }
                        }
                        string extraJoinQuery = string.Empty;
                        if (join.Query != null && join.Query.Rules != null && join.Query.Rules.Count > 0)
                        {

                            var joinQuery = FilterQueryBuilder.Convert(join.Query, tableNames, ref parameters);
                            extraJoinQuery = $" AND ({joinQuery})";
                        }
                        // The dispatch across the four builder variants and the main-alias case is
                        // the same as in TaskList, including the rules appended after the
                        // task-specific builders.
                        if (tidKey.IsDynamic)
                        {
                            if (sidKey.IsDynamic)
                            {
                                if (join.Sid.Equals(mainkeyAs))
                                {
                                    // The task-specific builders take the tenant and app code
                                    // instead of a source Id. The join rules are converted again
                                    // and appended after their output.
                                    joins += TaskJoinQueryBuilder.JoinQueryBuilder_TargetIsDynamicSourceIsProcessTask(TenantId, input.Key, tidKey.Id.Value, tidKeyAs, sidKeyAs, join);
                                    if (join.Query != null && join.Query.Rules != null && join.Query.Rules.Count > 0)
                                    {

                                        var joinQuery = FilterQueryBuilder.Convert(join.Query, tableNames, ref parameters);
                                        joins += $" AND ({joinQuery})";
                                    }


                                }
                                else
                                    joins += JoinQueryBuilder.JoinQueryBuilder_TargetIsDynamicSourceIsDynamic(TenantId, tidKey.Id.Value, sidKey.Id.Value, tidKeyAs, sidKeyAs, join, extraJoinQuery);
                            }

                            else
                                joins += JoinQueryBuilder.JoinQueryBuilder_TargetIsDynamicSourceIsMapped(TenantId, tidKey.Id.Value, tidKeyAs, sidKeyAs, join, extraJoinQuery);
                        }
                        else
                        {
                            if (sidKey.IsDynamic)
                            {
                                if (join.Sid.Equals(mainkeyAs))
                                {
                                    joins += TaskJoinQueryBuilder.JoinQueryBuilder_TargetIsMappedSourceIsProcessTask(TenantId, input.Key, tidKey.Key, tidKeyAs, sidKeyAs, join);
                                    if (join.Query != null && join.Query.Rules != null && join.Query.Rules.Count > 0)
                                    {
                                        var joinQuery = FilterQueryBuilder.Convert(join.Query, tableNames, ref parameters);
                                        joins += $" AND ({joinQuery})";
                                    }

                                }

                                else
                                    joins += JoinQueryBuilder.JoinQueryBuilder_TargetIsMappedSourceIsDynamic(TenantId, sidKey.Id.Value, tidKey.Key, tidKeyAs, sidKeyAs, join, extraJoinQuery);
                            }
                            else
                            {
                                // Both sides are mapped tables, so their table keys define the
                                // join and extraJoinQuery is passed in.
                                joins += JoinQueryBuilder.JoinQueryBuilder_TargetIsMappedSourceIsMapped(TenantId, tidKey.Key, tidKeyAs, sidKey.Key, sidKeyAs, join, extraJoinQuery);
                            }
                        }
                    }
                }

                var columns = string.Empty;
                var aggrColumns = new Dictionary<string, string>();
                // Explicit columns are built only outside default mode, and they fill aggrColumns
                // for the filter builder.
                if (!buildObject)
                {
                    columns = ColumnBuilder.ColumnBuild(input.Columns, tableNames, ref aggrColumns);
                }
                var groupsInSelect = string.Empty;
                var groupQuery = string.Empty;
                // Grouping forces the explicit-column select. With no Columns, the select holds
                // only the group outputs.
                if (input.Group != null && input.Group.Count > 0)
                {
                    groupsInSelect = GroupBuilder.GroupBuild(input.Group, tableNames, out groupQuery);

                    if (string.IsNullOrEmpty(columns))
                    {
                        columns = groupsInSelect;
                    }

                    else
                    {
                        columns = columns + "," + groupsInSelect;
                    }
                    buildObject = false;
                    groupQuery = " GROUP BY " + groupQuery;
                }
                // Always closes the default object, even when the column select is used instead.
                jsonBuildObject += ")";


                string selectQuery = "SELECT ";
                if (buildObject)
                {
                    selectQuery += jsonBuildObject + $" AS \"{DbConsts.DocumentString}\" FROM ";
                }
                else
                    selectQuery += $"jsonb_build_object({columns}) AS \"{DbConsts.DocumentString}\" FROM ";

                // The tenant and soft-delete conditions open the WHERE clause, so every later
                // condition starts with AND.
                var where = string.Empty;
                if (!TenantId.HasValue)
                    where = $" WHERE \"{mainkeyAs}\".\"{DbConsts.TenantId}\" IS NULL AND \"{mainkeyAs}\".\"IsDeleted\"=false ";
                else
                    where = $" WHERE \"{mainkeyAs}\".\"{DbConsts.TenantId}\"={TenantId} AND \"{mainkeyAs}\".\"IsDeleted\"=false";
                // The assigned user and the state enums are written as numeric literals; OuId is
                // not read in this method.
                if (input.AssignedUserId.HasValue)
                    where += $" AND \"{taskAs}\".\"{DbConsts.AssignedToUserId}\" = {input.AssignedUserId} ";

                if (input.TaskState.HasValue)
                    where += $" AND \"{taskAs}\".\"{DbConsts.TaskState}\" = {((int)input.TaskState.Value)} ";
                if (input.ActivityState.HasValue)
                    where += $" AND \"{activityInstanceAs}\".\"{DbConsts.ActivityState}\" = {((int)input.ActivityState.Value)} ";
                if (input.ProcessState.HasValue)
                    where += $" AND \"{processInstanceAs}\".\"{DbConsts.ProcessState}\" = {((int)input.ProcessState.Value)} ";

                // Activity code and activity GUID are matched as untyped parameters, and their
                // fixed names do not clash with any other parameter name added in this method.
                if (!string.IsNullOrWhiteSpace(input.ActivityCode))
                {
                    parameters.Add(new Npgsql.NpgsqlParameter("tq_activity_code", NpgsqlTypes.NpgsqlDbType.Unknown) { Value = input.ActivityCode });
                    where += $" AND \"{taskAs}\".\"{DbConsts.ActivityCode}\" = @tq_activity_code ";
                }


                if (!string.IsNullOrWhiteSpace(input.ActivityGuid))
                {
                    parameters.Add(new Npgsql.NpgsqlParameter("tq_activity_guid", NpgsqlTypes.NpgsqlDbType.Unknown) { Value = input.ActivityGuid });
                    where += $" AND \"{taskAs}\".\"{DbConsts.ActivityGuid}\" = @tq_activity_guid ";
                }

                // Fixed joins as in TaskList, but with no organization-unit join, because this
                // method never filters by OuId.
                selectQuery += $"\"{DbConsts.MainTable}\" AS \"{mainkeyAs}\" " +
                   $"INNER JOIN \"{DbConsts.ProcessInstanceTable}\" AS \"{processInstanceAs}\" ON \"{processInstanceAs}\".\"{DbConsts.AppInstanceId}\" = \"{mainkeyAs}\".\"{DbConsts.IdString}\" " +
                   $"INNER JOIN \"{DbConsts.TaskTable}\" AS \"{taskAs}\" ON \"{taskAs}\".\"{DbConsts.AppInstanceId}\" = \"{mainkeyAs}\".\"{DbConsts.IdString}\" " +
                   $"INNER JOIN \"{DbConsts.ActivityInstanceTable}\" AS \"{activityInstanceAs}\" ON \"{taskAs}\".\"{DbConsts.ActivityInstanceId}\" = \"{activityInstanceAs}\".\"{DbConsts.IdString}\" " +
                   $"INNER JOIN \"{DbConsts.UserTable}\" ON \"{taskAs}\".\"{DbConsts.CreatorUserId}\" = \"{DbConsts.UserTable}\".\"{DbConsts.IdString}\" " +
                   $"LEFT JOIN \"{DbConsts.TenantTable}\" ON \"{DbConsts.UserTable}\".\"{DbConsts.TenantId}\" = \"{DbConsts.TenantTable}\".\"{DbConsts.IdString}\" ";



                // The legacy filter and the rule query are ANDed onto WHERE with their parameters,
                // in the same way as in TaskList.
                string filter = string.Empty;
                if (input.Filter != null)
                {
                    string filterExpression = JsonConvert.SerializeObject(input.Filter);
                    var filterQuery = FilterBuilder.Convert(filterExpression, tableNames, aggrColumns, false, mainkeyAs, ref parameters);
                    if (!string.IsNullOrWhiteSpace(filterQuery))
                    {
                        filter = " AND (" + filterQuery + ")";
                    }
                }

                if (input.Query != null && input.Query.Rules != null && input.Query.Rules.Count > 0)
                {
                    var filterQuery = FilterQueryBuilder.Convert(input.Query, tableNames, ref parameters);

                    filter += $" AND ({filterQuery})";
                }

                var orderBy = string.Empty;
                // Explicit sorts are joined with commas. The default order by newest task applies
                // only when there is no grouping.
                if (input.Sort != null && input.Sort.Count > 0)
                {
                    bool first = true;
                    foreach (var sortString in input.Sort)
                    {
                        if (first)
                            orderBy = $"ORDER BY ";
                        else
                            orderBy += ",";


                        orderBy += SortBuilder.Convert(sortString, tableNames);
                        first = false;
                    }
                }
                else if (string.IsNullOrEmpty(groupQuery))
                    orderBy = $"ORDER BY \"{taskAs}\".\"{DbConsts.CreationTime}\" DESC";

                // Any non-null Key, including an empty one, adds an exact app-code match.
                if (input.Key != null)
                {
                    parameters.Add(new Npgsql.NpgsqlParameter("tq_app_code", NpgsqlTypes.NpgsqlDbType.Unknown) { Value = input.Key });
                    filter += " AND " + $"\"{mainkeyAs}\".\"{DbConsts.AppCode}\" = @tq_app_code ";
                }

                // Multiple app codes are ORed inside one parenthesised group, and each one gets
                // its own parameter named from the current list size.
                if (input.Keys != null && input.Keys.Count > 0)
                {
                    bool first = true;
                    filter += " AND (";
                    foreach (var keyString in input.Keys)
                    {
                        if (!first)

                        {
                            filter += " OR ";

                        }
                        else
                        {
                            first = false;
                        }
                        var keyParameterName = "tq_app_code_" + parameters.Count;
                        parameters.Add(new Npgsql.NpgsqlParameter(keyParameterName, NpgsqlTypes.NpgsqlDbType.Unknown) { Value = keyString ?? string.Empty });
                        filter += $"\"{mainkeyAs}\".\"{DbConsts.AppCode}\" = @{keyParameterName}";
                    }
                    filter += ")";
                }

                // Same clause order as TaskList. The filter's leading AND relies on the WHERE
                // clause that is always present.
                string command = $"{selectQuery} {joins} {where} {filter} {groupQuery} {orderBy}";

                // The raw SQL and all collected parameters are bound here; the query runs when it
                // is counted and then paged.
                var contextQuery = DbContext.DynamicEntitiesQuery.FromSqlRaw(command, parameters.ToArray());

                // The total covers all matching rows, or all groups when grouping is used, before
                // any paging.
                var resourceCount = await contextQuery.CountAsync();

                // Fetches only the requested page and keeps each row's document object.
                var dynamicEntityQueries = await contextQuery.Skip((int)input.Skip).Take((int)input.Take).ToListAsync();
                var resources = dynamicEntityQueries.Select(deq => deq.DocumentObject).ToList();

                return new PagedResultDto<JObject>(
                    resourceCount,
                    resources
                );
            });
        }

        /// <summary>
        /// Builds the same query as TaskList, with the slim select, the OU join and the filters,
        /// and returns only the number of its result rows. Search is not applied here. The query is
        /// wrapped in COUNT(*) and no page is fetched.
        /// </summary>
        public async Task<int> TasksCount(TaskInput input)
        {
            return await _unitOfWorkManager.WithUnitOfWorkAsync(async () =>
            {

                var inputStr = JsonConvert.SerializeObject(input, Formatting.Indented);

                string webAppDefinition = string.Empty;
                // The form definition is loaded here even though only a count is returned, because
                // the select built from it becomes part of the counted subquery.
                if (!string.IsNullOrEmpty(input.Key))
                {
                    var app = await _processAppManager.GetAppAsync(input.Key, true);
                    webAppDefinition = app?.WebFormDefinition;
                }

                // Parameters 
                var parameters = new List<Npgsql.NpgsqlParameter>();

                int? TenantId = _unitOfWorkManager.Current.GetTenantId();
                string mainkeyAs = "processAppData";
                string processInstanceAs = "AbpWorkflowProcessInstance";
                string taskAs = "processTask";
                string activityInstanceAs = "processActivity";
                var mainKey = new ResourceKey
                {
                    IsDynamic = true,
                    TableName = "WorkflowAppInstance",
                    Key = mainkeyAs
                };

                var taskAsKey = new ResourceKey
                {
                    IsDynamic = false,
                    TableName = "WorkflowTasks",
                    Key = taskAs
                };

                var activityInstanceAsKey = new ResourceKey
                {
                    IsDynamic = false,
                    TableName = "WorkflowActivityInstance",
                    Key = activityInstanceAs
                };

                var tableNames = new Dictionary<string, ResourceKey>
                {
                    { mainkeyAs, mainKey },
                    { taskAs, taskAsKey},
                    { activityInstanceAs, activityInstanceAsKey}
                };

                // select clause

                bool buildObject = false;
                string jsonBuildObject = string.Empty;
                if (input.Columns == null || input.Columns.Count == 0)
                {
                    var allowed = FormioSlimFields.ExtractAllowedKeys(webAppDefinition);
                    var allowedKeys = allowed.Select(x => x.key).ToList();

                    var slimProcessAppData = BuildSlimProcessAppDataJson(mainkeyAs, allowedKeys);

                    jsonBuildObject = $"jsonb_build_object(" +
                        $"'{mainkeyAs}', {slimProcessAppData}, " +
                        $"{CommonHelper.GetJonBuildObjectAppInstance(mainkeyAs)}, " +
                        $"{CommonHelper.GetJonBuildObjectTask(taskAs, activityInstanceAs)}";


                    buildObject = true;
                }
                var joins = string.Empty;
                // The join handling is the same as in the list methods. It needs an app code,
                // resolves Ids, and dispatches to one of the builder variants.
                if (input.Joins != null && input.Joins.Count > 0)
                {
                    if (string.IsNullOrEmpty(input.Key))
                    {
                        throw new UserFriendlyException(L("Error: To perform joins, please provide the required app code. Example: key: 'appCode'"));
                    }

                    // Adds the joined aliases to the map so that each side's lookup below
                    // succeeds.
                    tableNames = await PrepareTableNames(input.Joins, tableNames);
                    foreach (var join in input.Joins)
                    {
                        var tidKeyAs = CommonHelper.GetKeyAs(join.Tid);
                        var sidKeyAs = CommonHelper.GetKeyAs(join.Sid);
                        var tidKey = tableNames[tidKeyAs];
                        var sidKey = tableNames[sidKeyAs];
                        if (!sidKey.Id.HasValue && sidKey.IsDynamic && !join.Sid.Equals(mainkeyAs))
                        {
                            var sourceResource = await _resourceDefinitionManager.GetByKeyAsync(sidKey.Key)
                                       ?? throw new UserFriendlyException(L("ResourceNotFound{0}", sidKey.Key));
                            sidKey.Id = sourceResource.Id;
                        }


                        if (!tidKey.Id.HasValue && tidKey.IsDynamic)
                        {
                            var targetResource = await _resourceDefinitionManager.GetByKeyAsync(tidKey.Key)
                                   ?? throw new UserFriendlyException(L("ResourceNotFound{0}", tidKey.Key));
                            tidKey.Id = targetResource.Id;
                        }

                        if (buildObject)
                        {
                            if (tidKey.IsDynamic)
                                jsonBuildObject += $", '{tidKeyAs}', \"{tidKeyAs}\".\"Document\" || jsonb_build_object('id', \"{tidKeyAs}\".\"Id\")";
                            else
                            {
                                jsonBuildObject += ", " + CommonHelper.GetJonBuildObjectInsideJoin(tidKey.Key, tidKeyAs);
                            }
                        }
                        string extraJoinQuery = string.Empty;
                        if (join.Query != null && join.Query.Rules != null && join.Query.Rules.Count > 0)
                        {

                            var joinQuery = FilterQueryBuilder.Convert(join.Query, tableNames, ref parameters);
                            extraJoinQuery = $" AND ({joinQuery})";
                        }
                        if (tidKey.IsDynamic)
                        {
                            if (sidKey.IsDynamic)
                            {
                                if (join.Sid.Equals(mainkeyAs))
                                {
                                    // Joins from the main alias use the app code, and the join
                                    // rules are appended after the builder output.
                                    joins += TaskJoinQueryBuilder.JoinQueryBuilder_TargetIsDynamicSourceIsProcessTask(TenantId, input.Key, tidKey.Id.Value, tidKeyAs, sidKeyAs, join);
                                    if (join.Query != null && join.Query.Rules != null && join.Query.Rules.Count > 0)
                                    {

                                        var joinQuery = FilterQueryBuilder.Convert(join.Query, tableNames, ref parameters);
                                        joins += $" AND ({joinQuery})";
                                    }


                                }
                                else
                                    joins += JoinQueryBuilder.JoinQueryBuilder_TargetIsDynamicSourceIsDynamic(TenantId, tidKey.Id.Value, sidKey.Id.Value, tidKeyAs, sidKeyAs, join, extraJoinQuery);
                            }

                            else
                                joins += JoinQueryBuilder.JoinQueryBuilder_TargetIsDynamicSourceIsMapped(TenantId, tidKey.Id.Value, tidKeyAs, sidKeyAs, join, extraJoinQuery);
                        }
                        else
                        {
                            if (sidKey.IsDynamic)
                            {
                                if (join.Sid.Equals(mainkeyAs))
                                {
                                    joins += TaskJoinQueryBuilder.JoinQueryBuilder_TargetIsMappedSourceIsProcessTask(TenantId, input.Key, tidKey.Key, tidKeyAs, sidKeyAs, join);
                                    if (join.Query != null && join.Query.Rules != null && join.Query.Rules.Count > 0)
                                    {
                                        var joinQuery = FilterQueryBuilder.Convert(join.Query, tableNames, ref parameters);
                                        joins += $" AND ({joinQuery})";
                                    }

                                }

                                else
                                    joins += JoinQueryBuilder.JoinQueryBuilder_TargetIsMappedSourceIsDynamic(TenantId, sidKey.Id.Value, tidKey.Key, tidKeyAs, sidKeyAs, join, extraJoinQuery);
                            }
                            else
                            {
                                // Both sides are mapped tables, so their table keys build the join
                                // together with extraJoinQuery.
                                joins += JoinQueryBuilder.JoinQueryBuilder_TargetIsMappedSourceIsMapped(TenantId, tidKey.Key, tidKeyAs, sidKey.Key, sidKeyAs, join, extraJoinQuery);
                            }
                        }
                    }
                }

                var columns = string.Empty;
                var aggrColumns = new Dictionary<string, string>();
                if (!buildObject)
                {
                    columns = ColumnBuilder.ColumnBuild(input.Columns, tableNames, ref aggrColumns);
                }
                var groupsInSelect = string.Empty;
                var groupQuery = string.Empty;
                // With grouping, the inner query yields one row per group, so the final count
                // becomes a number of groups.
                if (input.Group != null && input.Group.Count > 0)
                {
                    groupsInSelect = GroupBuilder.GroupBuild(input.Group, tableNames, out groupQuery);

                    if (string.IsNullOrEmpty(columns))
                    {
                        columns = groupsInSelect;

                    }
                    else
                    {
                        columns = columns + "," + groupsInSelect;
                    }
                    buildObject = false;
                    groupQuery = " GROUP BY " + groupQuery;
                }
                jsonBuildObject += ")";

                string selectQuery = "SELECT ";

                if (buildObject)
                    selectQuery += jsonBuildObject + $" AS \"{DbConsts.DocumentString}\" FROM ";
                else
                    selectQuery += $"jsonb_build_object({columns}) AS \"{DbConsts.DocumentString}\" FROM ";

                // The tenant scope and soft-delete check always start the WHERE clause here as
                // well.
                var where = string.Empty;
                if (!TenantId.HasValue)
                    where = $" WHERE \"{mainkeyAs}\".\"{DbConsts.TenantId}\" IS NULL AND \"{mainkeyAs}\".\"IsDeleted\"=false ";
                else
                    where = $" WHERE \"{mainkeyAs}\".\"{DbConsts.TenantId}\"={TenantId} AND \"{mainkeyAs}\".\"IsDeleted\"=false";
                if (input.AssignedUserId.HasValue)
                    where += $" AND \"{taskAs}\".\"{DbConsts.AssignedToUserId}\" = {input.AssignedUserId} ";
                // The OU condition matches the OU user join added below only when OuId is set. The
                // TaskState check that follows on the same line is a separate statement, not part
                // of the OuId branch.
                if (input.OuId.HasValue)
                    where += $" AND \"{DbConsts.OrganizationUnitUserTableAs}\".\"{DbConsts.OrganizationUnitId}\" = {input.OuId.Value} "; if (input.TaskState.HasValue)
                    where += $" AND \"{taskAs}\".\"{DbConsts.TaskState}\" = {((int)input.TaskState.Value)} ";
                if (input.ActivityState.HasValue)
                    where += $" AND \"{activityInstanceAs}\".\"{DbConsts.ActivityState}\" = {((int)input.ActivityState.Value)} ";
                if (input.ProcessState.HasValue)
                    where += $" AND \"{processInstanceAs}\".\"{DbConsts.ProcessState}\" = {((int)input.ProcessState.Value)} ";
                // Activity filters are passed as untyped named parameters, so their type is
                // inferred from the compared column.
                if (!string.IsNullOrWhiteSpace(input.ActivityCode))
                {
                    parameters.Add(new Npgsql.NpgsqlParameter("tq_activity_code", NpgsqlTypes.NpgsqlDbType.Unknown) { Value = input.ActivityCode });
                    where += $" AND \"{taskAs}\".\"{DbConsts.ActivityCode}\" = @tq_activity_code ";
                }
                if (!string.IsNullOrWhiteSpace(input.ActivityGuid))
                {
                    parameters.Add(new Npgsql.NpgsqlParameter("tq_activity_guid", NpgsqlTypes.NpgsqlDbType.Unknown) { Value = input.ActivityGuid });
                    where += $" AND \"{taskAs}\".\"{DbConsts.ActivityGuid}\" = @tq_activity_guid ";
                }


                // Same fixed FROM clause as TaskList, including the conditional organization-unit
                // join that the OuId condition needs.
                selectQuery += $"\"{DbConsts.MainTable}\" AS \"{mainkeyAs}\" " +
                   $"INNER JOIN \"{DbConsts.ProcessInstanceTable}\" AS \"{processInstanceAs}\" ON \"{processInstanceAs}\".\"{DbConsts.AppInstanceId}\" = \"{mainkeyAs}\".\"{DbConsts.IdString}\" " +
                   $"INNER JOIN \"{DbConsts.TaskTable}\" AS \"{taskAs}\" ON \"{taskAs}\".\"{DbConsts.AppInstanceId}\" = \"{mainkeyAs}\".\"{DbConsts.IdString}\" " +
                   $"INNER JOIN \"{DbConsts.ActivityInstanceTable}\" AS \"{activityInstanceAs}\" ON \"{taskAs}\".\"{DbConsts.ActivityInstanceId}\" = \"{activityInstanceAs}\".\"{DbConsts.IdString}\" " +
                    (input.OuId.HasValue ? $"INNER JOIN \"{DbConsts.OrganizationUnitUserTable}\" AS \"{DbConsts.OrganizationUnitUserTableAs}\" ON \"{DbConsts.OrganizationUnitUserTableAs}\".\"{DbConsts.UserId}\" = \"{taskAs}\".\"{DbConsts.AssignedToUserId}\" "
                   : string.Empty) +
                   $"INNER JOIN \"{DbConsts.UserTable}\" ON \"{taskAs}\".\"{DbConsts.CreatorUserId}\" = \"{DbConsts.UserTable}\".\"{DbConsts.IdString}\" " +
                   $"LEFT JOIN \"{DbConsts.TenantTable}\" ON \"{DbConsts.UserTable}\".\"{DbConsts.TenantId}\" = \"{DbConsts.TenantTable}\".\"{DbConsts.IdString}\" ";
                // The legacy filter and the rule query narrow the counted rows in the same way as
                // in the list methods.
                string filter = string.Empty;
                if (input.Filter != null)
                {
                    string filterExpression = JsonConvert.SerializeObject(input.Filter);
                    var filterQuery = FilterBuilder.Convert(filterExpression, tableNames, aggrColumns, false, mainkeyAs, ref parameters);
                    if (!string.IsNullOrWhiteSpace(filterQuery))
                    {
                        filter = " AND (" + filterQuery + ")";
                    }
                }

                if (input.Query != null && input.Query.Rules != null && input.Query.Rules.Count > 0)
                {
                    var filterQuery = FilterQueryBuilder.Convert(input.Query, tableNames, ref parameters);

                    filter += $" AND ({filterQuery})";
                }

                var orderBy = string.Empty;
                // Here the default order is set even when grouping is used, unlike in the list
                // methods; the count command below leaves ORDER BY out in any case.
                if (input.Sort != null && input.Sort.Count > 0)
                {
                    bool first = true;
                    foreach (var sortString in input.Sort)
                    {
                        if (first)
                            orderBy = $"ORDER BY ";
                        else
                            orderBy += ",";


                        orderBy += SortBuilder.Convert(sortString, tableNames);
                        first = false;
                    }
                }
                else
                    orderBy = $"ORDER BY \"{taskAs}\".\"{DbConsts.CreationTime}\" DESC";

                // Exact match on the single app code whenever Key is not null.
                if (input.Key != null)
                {
                    parameters.Add(new Npgsql.NpgsqlParameter("tq_app_code", NpgsqlTypes.NpgsqlDbType.Unknown) { Value = input.Key });
                    filter += " AND " + $"\"{mainkeyAs}\".\"{DbConsts.AppCode}\" = @tq_app_code ";
                }

                // App-code alternatives are ORed inside one group, each with a parameter name
                // taken from the list size at that moment.
                if (input.Keys != null && input.Keys.Count > 0)
                {
                    bool first = true;
                    filter += " AND (";
                    foreach (var keyString in input.Keys)
                    {
                        if (!first)

                        {
                            filter += " OR ";

                        }
                        else
                        {
                            first = false;
                        }
                        var keyParameterName = "tq_app_code_" + parameters.Count;
                        parameters.Add(new Npgsql.NpgsqlParameter(keyParameterName, NpgsqlTypes.NpgsqlDbType.Unknown) { Value = keyString ?? string.Empty });
                        filter += $"\"{mainkeyAs}\".\"{DbConsts.AppCode}\" = @{keyParameterName}";
                    }
                    filter += ")";
                }

                string command = $"{selectQuery} {joins} {where} {filter} {groupQuery} {orderBy}";
                // The count reuses every clause except ORDER BY, which cannot change a count.
                string countCommand = $"{selectQuery} {joins} {where} {filter} {groupQuery}";
                // The full query becomes a subquery, so COUNT(*) counts its result rows. For
                // example, grouping by task state into 3 groups returns 3, not the number of
                // tasks.
                countCommand = $"SELECT COUNT(*) FROM (" + countCommand + ") AS countQuery";

                // The count query maps to a type that exposes a count field, and it binds the same
                // parameters that the filters and joins added.
                var resourceCountQuery = DbContext.DynamicEntitiesCountQuery.FromSqlRaw(countCommand, parameters.ToArray());

                // One row is expected. A null result leaves the count at 0.
                var resourceCountQueryResult = await resourceCountQuery.FirstOrDefaultAsync();
                int resourceCount = 0;
                if (resourceCountQueryResult != null)
                {
                    resourceCount = resourceCountQueryResult.count;

                }

                return resourceCount;
            });
        }


        static string BuildSlimProcessAppDataJson(string mainkeyAs, IEnumerable<string> keys)
        {
            // собираем пары 'key', "mainAs"."Document"->'key'
            var kv = new List<string> { $"'id', \"{mainkeyAs}\".\"Id\"" }; // id можно оставить
            // Adds one key-value pair per allowed key, in order, after the leading id pair.
            foreach (var k in keys)
                kv.Add($"'{k}', \"{mainkeyAs}\".\"{DbConsts.DocumentString}\"->'{k}'");

            var pairs = string.Join(", ", kv);
            var core = $"jsonb_build_object({pairs})";
            // вычищаем ключи со значением null
            return $"jsonb_strip_nulls({core})";
        }

        /// <summary>
        /// Adds the source and target of every join to the alias map and resolves the Ids of
        /// dynamic resources. It changes the map passed in and returns that same instance. Aliases
        /// already present are kept unchanged, so the first join that mentions an alias decides its
        /// entry.
        /// </summary>
        private async Task<Dictionary<string, ResourceKey>> PrepareTableNames(List<ResourceJoin> joins, Dictionary<string, ResourceKey> tableNames)
        {
            foreach (var join in joins)
            {
                // GetKey parses the raw Sid into a ResourceKey and also returns, through the out
                // parameter, the alias used as its dictionary key.
                var sid = CommonHelper.GetKey(join.Sid, out var sidKeyAs);
                if (!tableNames.ContainsKey(sidKeyAs))
                {
                    // Only new dynamic entries without an Id are looked up; an unknown key throws
                    // ResourceNotFound and stops the query.
                    if (sid.IsDynamic && !sid.Id.HasValue)
                    {
                        var sourceResource = await _resourceDefinitionManager.GetByKeyAsync(sid.Key)
                                   ?? throw new UserFriendlyException(L("ResourceNotFound{0}", sid.Key));
                        sid.Id = sourceResource.Id;
                    }

                    // Add cannot collide here because of the ContainsKey check. Two joins sharing
                    // a source alias add it only once.
                    tableNames.Add(sidKeyAs, sid);
                }

                // The target alias is handled like the source, so a target that reappears as a
                // later source is already registered.
                var tid = CommonHelper.GetKey(join.Tid, out var tidKeyAs);
                if (!tableNames.ContainsKey(tidKeyAs))
                {
                    if (tid.IsDynamic && !tid.Id.HasValue)
                    {
                        var targetResource = await _resourceDefinitionManager.GetByKeyAsync(tid.Key)
                               ?? throw new UserFriendlyException(L("ResourceNotFound{0}", tid.Key));
                        tid.Id = targetResource.Id;
                    }


                    tableNames.Add(tidKeyAs, tid);
                }
            }
            // Callers reassign their variable to this result, although the dictionary has already
            // been changed in place.
            return tableNames;
        }



    }
}
