/*
 * Builds and runs one raw PostgreSQL query that pages through workflow activity records together
 * with their app instance and process instance, plus any resources the caller joins in.
 * `Activities` assembles the SQL from fixed pieces: a SELECT that wraps either whole documents or
 * chosen columns in `jsonb_build_object`, then FROM, JOIN, WHERE, filter, GROUP BY and ORDER BY
 * fragments, in that order. `PrepareTableNames` runs first for joins and fills the
 * alias-to-resource map that every column, filter, group and sort builder later reads. Values
 * taken from text input go in as `NpgsqlParameter`s collected in one shared list. Integer and enum
 * values are written straight into the SQL text. The finished query goes to EF Core's
 * `FromSqlRaw`, which counts the rows and returns one page.
 */
using Abp;
using Abp.Application.Services.Dto;
using Abp.Domain.Repositories;
using Abp.Domain.Uow;
using Abp.EntityFrameworkCore;
using Bpm.DynamicQL.Fields;
using Bpm.DynamicQL.InputDto;
using Bpm.DynamicQL.QueryBuilder;
using Bpm.DynamicQL.QueryBuilder.Dto;
using Bpm.DynamicQL.Utils;
using Bpm.EntityFrameworkCore;
using Bpm.Resource;
using Bpm.Resources;
using Microsoft.EntityFrameworkCore;
using Npgsql;
using NpgsqlTypes;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using System.Threading.Tasks;
using Bpm.Resources.Cache;
using Newtonsoft.Json.Linq;
using Abp.Collections.Extensions;
using Abp.UI;
using Bpm.Workflow;

namespace Bpm.DynamicQL.Activities;

public class ActivityQueryManager : BpmDomainServiceBase, IActivityQueryManager
{
    private readonly IDbContextProvider<BpmDbContext> _dbContextProvider;
    private readonly IUnitOfWorkManager _unitOfWorkManager;
    private readonly IResourceManager _resourceManager;
    private readonly IResourceDefinitionManager _resourceDefinitionManager;
    /// <summary>
    /// Asks the provider for the context each time it is read, so inside the unit of work opened by
    /// `Activities` it resolves to that unit's context.
    /// </summary>
    BpmDbContext DbContext => _dbContextProvider.GetDbContext();

    public ActivityQueryManager(IDbContextProvider<BpmDbContext> dbContextProvider, IUnitOfWorkManager unitOfWorkManager,
        IResourceManager resourceManager, IResourceDefinitionManager resourceDefinitionManager)
    {
        _resourceManager = resourceManager;
        _unitOfWorkManager = unitOfWorkManager;
        _dbContextProvider = dbContextProvider;
        _resourceDefinitionManager = resourceDefinitionManager;


    }

    /// <summary>
    /// Returns the total row count and the page picked by `input.Skip` and `input.Take`. Each row's
    /// single JSON document holds the selected data.
    /// </summary>
    public async Task<PagedResultDto<DynamicEntityQuery>> Activities(ActivityInput input)
    {

        // The whole build and run happens inside one unit of work, which supplies both the current
        // tenant id and the `DbContext` used at the end.
        return await _unitOfWorkManager.WithUnitOfWorkAsync(async () =>
        {
            //get raw data query
            Logger.Info("Activities starigin..");
            List<NpgsqlParameter> parameters = new List<NpgsqlParameter>();
            // A null tenant means host data and gives the `IS NULL` tenant condition further down.
            int? tenantId = _unitOfWorkManager.Current.GetTenantId();
            // These three aliases are the fixed base of every query: the app instance table is the
            // FROM table, and the process and activity instances are inner-joined to it.
            var appInstanceKey = "processAppData";

            string processInstanceAs = "AbpWorkflowProcessInstance";
            string activityInstanceAs = "processActivity";
            ResourceKey appInstance = new ResourceKey
            {
                IsDynamic = true,
                TableName = "WorkflowAppInstance",
                Key = appInstanceKey
            };
            ResourceKey activityInstance = new ResourceKey
            {
                IsDynamic = false,
                TableName = "WorkflowActivityInstance",
                Key = activityInstanceAs
            };
            ResourceKey processInstance = new ResourceKey
            {
                IsDynamic = false,
                TableName = processInstanceAs,
                Key = processInstanceAs
            };
            // Maps each SQL alias to the resource behind it. The column, filter, group and sort
            // builders resolve selectors through this map, and joined resources are added to it
            // later.
            Dictionary<string, ResourceKey> tableNames = new Dictionary<string, ResourceKey>
        {
            { appInstanceKey, appInstance },
            { activityInstanceAs, activityInstance },
            { processInstanceAs, processInstance }
        };



            var buildObject = false;
            var jsonFieldswithObjStr = "";
            // With no requested columns, the select packs whole documents instead. The app
            // instance document gets its `Id` merged in, followed by the app instance and activity
            // objects. The opening parenthesis stays open so joined targets can be appended, and
            // it is closed before the select is built.
            if (input.Columns == null || input.Columns.Count == 0)
            {
                jsonFieldswithObjStr = $"jsonb_build_object('{appInstanceKey}',\"{appInstanceKey}\".\"{CommonHelper.DocumentColumn}\" || jsonb_build_object('id', \"{appInstanceKey}\".\"Id\")";

                jsonFieldswithObjStr += $", {CommonHelper.GetJonBuildObjectAppInstance(appInstanceKey)}";

                jsonFieldswithObjStr += $", {CommonHelper.GetJonBuildObjectActivity(activityInstanceAs)}";

                buildObject = true;
            }


            var joinClause = "";
            if (input.Joins != null && input.Joins.Count > 0)
            {
                // Registers every join's source and target alias, and resolves dynamic resource
                // ids, before any join SQL is built. This is why the dictionary lookups below can
                // find both aliases.
                tableNames = await PrepareTableNames(input.Joins, tableNames);

                foreach (var join in input.Joins)
                {
                    var tidKeyAs = CommonHelper.GetKeyAs(join.Tid);
                    var sidKeyAs = CommonHelper.GetKeyAs(join.Sid);
                    var target = tableNames[tidKeyAs];
                    var source = tableNames[sidKeyAs];

                    // The base app instance alias is dynamic but has no resource id. It is skipped
                    // here because its joins are built from the app code (`input.Key`) instead of
                    // an id.
                    if (source is { Id: null, IsDynamic: true })
                    {
                        if (!join.Sid.Equals(appInstanceKey))
                        {
                            var sourceResource = await _resourceDefinitionManager.GetByKeyAsync(source.Key) ?? throw new UserFriendlyException(L("ResourceNotFound{0}", source.Key));
                            source.Id = sourceResource.Id;
                        }
                    }

                    if (target is { Id: null, IsDynamic: true })
                    {
                        var targetResource = await _resourceDefinitionManager.GetByKeyAsync(target.Key) ?? throw new UserFriendlyException(L("ResourceNotFound{0}", target.Key));
                        target.Id = targetResource.Id;
                    }

                    // We will first do Json select statement and If Json select is not present in select then we will use json_build_object to build json 
                    if (buildObject)
                    {
                        if (target.IsDynamic)
                        {
                            jsonFieldswithObjStr += $", '{tidKeyAs}', \"{tidKeyAs}\".\"{CommonHelper.DocumentColumn}\" || jsonb_build_object('id', \"{tidKeyAs}\".\"Id\")";
                        }
                        else
                        {
                            jsonFieldswithObjStr += $", {CommonHelper.GetJonBuildObjectInsideJoin(target.Key, key: tidKeyAs)}";
                        }
                    }

                    // Filter Condition
                    var filterQuery = string.Empty;
                    // The join's own rule set becomes an extra `AND (...)` condition. It is passed
                    // to the generic join builders so the join only matches rows that satisfy it.
                    if (join.Query != null && join.Query.Rules != null && join.Query.Rules.Count > 0)
                    {
                        var filterBuilderResult = FilterQueryBuilder.Convert(join.Query, tableNames, ref parameters);

                        filterQuery = $" AND ({filterBuilderResult})";
                    }


                    // Join Build
                    if (target.IsDynamic)
                    {
                        // Four join shapes are chosen from whether the target and source are
                        // dynamic resources or mapped tables. A dynamic source that is the base
                        // app instance takes a separate task-join path that uses the app code.
                        if (source.IsDynamic)
                        {
                            if (join.Sid.Equals(appInstanceKey))
                            {
                                joinClause += TaskJoinQueryBuilder.JoinQueryBuilder_TargetIsDynamicSourceIsProcessTask(tenantId, input.Key, target.Id!.Value, tidKeyAs, sidKeyAs, join);

                                // In the app instance branches the rule set is converted again and
                                // appended right after the builder's output, instead of being
                                // handed in as `extraJoinQuery`.
                                if (join.Query != null && join.Query.Rules != null && join.Query.Rules.Count > 0)
                                {
                                    var filterBuilderResult = FilterQueryBuilder.Convert(join.Query, tableNames, ref parameters);
                                    joinClause += $" AND ({filterBuilderResult})";
                                }
                            }
                            else
                            {
                                joinClause += JoinQueryBuilder.JoinQueryBuilder_TargetIsDynamicSourceIsDynamic
                                (
                                    tenantId,
                                    targetId: target.Id.Value,
                                    sourceId: source.Id.Value,
                                    targetKeyAs: tidKeyAs,
                                    sourceKeyAs: sidKeyAs,
                                    join: join,
                                    extraJoinQuery: filterQuery
                                );
                            }
                        }
                        else
                        {
                            joinClause += JoinQueryBuilder.JoinQueryBuilder_TargetIsDynamicSourceIsMapped
                                (
                                    tenantId: tenantId,
                                    targetId: target.Id.Value,
                                    targetKeyAs: tidKeyAs,
                                    sourceKeyAs: sidKeyAs,
                                    join: join,
                                    extraJoinQuery: filterQuery
                                );
                        }
                    }
                    else
                    {

                        if (source.IsDynamic)
                        {
                            if (join.Sid.Equals(appInstanceKey))
                            {
                                joinClause += TaskJoinQueryBuilder.JoinQueryBuilder_TargetIsMappedSourceIsProcessTask(
                                    tenantId, input.Key, target.Key, tidKeyAs, sidKeyAs, join);

                                if (join.Query != null && join.Query.Rules != null && join.Query.Rules.Count > 0)
                                {
                                    var filterBuilderResult = FilterQueryBuilder.Convert(join.Query, tableNames, ref parameters);
                                    joinClause += $" AND ({filterBuilderResult})";
                                }
                            }
                            else
                            {
                                joinClause += JoinQueryBuilder.JoinQueryBuilder_TargetIsMappedSourceIsDynamic(
                                    tenantId, sourceId: source.Id.Value, targetKey: target.Key, targetKeyAs: tidKeyAs, sourceKeyAs: sidKeyAs, join: join,
                                    extraJoinQuery: filterQuery
                                );
                            }
                        }
                        else
                        {
                            joinClause += JoinQueryBuilder.JoinQueryBuilder_TargetIsMappedSourceIsMapped(tenantId, targetKey: target.Key, targetKeyAs: tidKeyAs,
                                sourceKey: source.Key, sourceKeyAs: sidKeyAs, join: join, extraJoinQuery: filterQuery);
                        }
                    }
                }
            }


            //Participant Filter


            if (input.ParticipantUserId.HasValue)
                joinClause +=
                    $@" INNER JOIN ""{"WorkflowTasks"}"" 
                                 ON ""{appInstanceKey}"".""Id"" = ""{"WorkflowTasks"}"".""{"AppInstanceId"}"" 
                                 AND  ""{"WorkflowTasks"}"".""{"CreatorUserId"}"" = {input.ParticipantUserId} ";
            // This task join uses its own alias, `assignedTask`, so it can sit next to the
            // unaliased participant join in the same query.
            if (input.AssignedToUserId.HasValue)
                joinClause +=
                    $@" INNER JOIN ""{"WorkflowTasks"}"" AS ""assignedTask""
                                 ON ""{appInstanceKey}"".""Id"" = ""assignedTask"".""{"AppInstanceId"}"" 
                                 AND  ""assignedTask"".""{"AssignedToUserId"}"" = {input.AssignedToUserId} ";

            string columns = string.Empty;
            // `ColumnBuilder` fills this map by ref. `FilterBuilder` later uses it to turn column
            // aliases in the filter back into real column expressions.
            Dictionary<string, string> columnAliasMap = new Dictionary<string, string>();



            //Columns Select
            if (!buildObject)
            {
                columns = ColumnBuilder.ColumnBuild(input.Columns, tableNames, ref columnAliasMap);
            }

            //Group Select
            var groupsInSelect = "";
            var groupByClause = "";
            // Grouping always switches to the column form: the group expressions are added to the
            // selected columns and the whole-document object is dropped. `groupByClause` comes
            // back as the bare expression list, without the `GROUP BY` keyword.
            if (input.Group != null && input.Group.Count > 0)
            {

                groupsInSelect = GroupBuilder.GroupBuild(input.Group, tableNames, out groupByClause);
                if (string.IsNullOrEmpty(columns))
                {
                    columns = groupsInSelect;
                }
                else
                {
                    columns += "," + groupsInSelect;
                }

                buildObject = false;
            }
            // Closes the parenthesis left open when the document object was started. This runs
            // even when the column form is used and the string goes unused.
            jsonFieldswithObjStr = $"{jsonFieldswithObjStr})";
            var selectClause = "SELECT ";
            if (buildObject)
            {
                selectClause += jsonFieldswithObjStr + $" AS \"{CommonHelper.DocumentColumn}\" FROM ";
            }
            else
            {
                selectClause += $"jsonb_build_object({columns}) AS \"{CommonHelper.DocumentColumn}\" FROM ";
            }

            string whereClause;
            // Every query is limited to the current tenant's app instances that are not
            // soft-deleted. The host (null tenant) matches only rows whose tenant column is NULL.
            if (tenantId == null)
            {
                whereClause =
                $" WHERE \"{appInstanceKey}\".\"{CommonHelper.TenantIdColumn}\" IS NULL AND \"{appInstanceKey}\".\"IsDeleted\"=false ";
            }
            else
            {
                whereClause =
                $" WHERE \"{appInstanceKey}\".\"{CommonHelper.TenantIdColumn}\"={tenantId} AND \"{appInstanceKey}\".\"IsDeleted\"=false";
            }

            // When no activity type is given, the query falls back to system tasks, so some type
            // condition is always present.
            if (input.ActivityType != null)
            {
                whereClause += $" AND \"{activityInstanceAs}\".\"ActivityType\" = {(int)input.ActivityType} ";
            }
            else
            {
                whereClause += $" AND \"{activityInstanceAs}\".\"ActivityType\" = {(int)ActivityType.SysTask} "; //must be sysTask
            }

            if (input.ActivityState != null)
            {
                whereClause += $" AND \"{activityInstanceAs}\".\"{WorkflowActivityInstanceConsts.ActivityState}\" = {(int)input.ActivityState} ";
            }
            if (input.ProcessState != null)
            {
                whereClause += $" AND \"{processInstance.Key}\".\"{WorkflowActivityInstanceConsts.ProcessState}\" = {(int)input.ProcessState} ";
            }
            if (!String.IsNullOrWhiteSpace(input.ActivityCode))
            {
                // Text criteria go in as named parameters. Their `activityQuery` prefix keeps them
                // apart from parameters that the filter builders add to the same list.
                whereClause += $" AND \"{activityInstanceAs}\".\"{WorkflowActivityInstanceConsts.ActivityCode}\" = @activityQueryActivityCode ";
                parameters.Add(new NpgsqlParameter("activityQueryActivityCode", input.ActivityCode));
            }
            if (!String.IsNullOrWhiteSpace(input.ActivityGuid))
            {
                whereClause += $" AND \"{activityInstanceAs}\".\"{WorkflowActivityInstanceConsts.ActivityGuid}\" = @activityQueryActivityGuid ";
                parameters.Add(new NpgsqlParameter("activityQueryActivityGuid", input.ActivityGuid));
            }

            // The FROM part ends the select clause. The base process and activity joins come here,
            // before `joinClause`, so caller joins can refer to all three base aliases.
            selectClause += $@"""{"WorkflowAppInstance"}"" AS ""{appInstanceKey}"" " +
                            $@"INNER JOIN ""{"WorkflowProcessInstance"}"" AS ""{processInstanceAs}"" ON ""{processInstanceAs}"".""{"AppInstanceId"}"" = ""{appInstanceKey}"".""{"Id"}"" " +
                            $@"INNER JOIN ""{"WorkflowActivityInstance"}"" AS ""{activityInstanceAs}"" ON ""{appInstanceKey}"".""{"Id"}"" = ""{activityInstanceAs}"".""{"AppInstanceId"}"" ";



            string filterClause = string.Empty;
            if (input.Filter != null)
            {
                string query = JsonConvert.SerializeObject(input.Filter);
                // The filter object is serialized back to JSON for `FilterBuilder`. An empty
                // result adds nothing, so no bare `AND ()` is produced.
                string filterCondition = FilterBuilder.Convert(query, tableNames, columnAliasMap, false, appInstanceKey, ref parameters);

                if (!string.IsNullOrEmpty(filterCondition))
                {
                    filterClause = " AND (" + filterCondition + ")";
                }
            }
            if (input.Query != null && input.Query.Rules != null && input.Query.Rules.Count > 0)
            {
                var filterBuilderResult = FilterQueryBuilder.Convert(input.Query, tableNames, ref parameters);

                filterClause += $" AND ({filterBuilderResult})";
            }

            string sortDataWithQuery = string.Empty;
            if (input.Sort != null && input.Sort.Count > 0)
            {
                var sortBuilder = new StringBuilder(sortDataWithQuery);

                foreach (SortDto sortString in input.Sort)
                {
                    // Check if the sortString.Selector exists in the Group.Selector
                    if (string.IsNullOrEmpty(groupByClause) || input.Group != null && input.Group.Any(group => group.Selector.Equals(sortString.Selector)))
                    {
                        if (sortBuilder.Length > 0)
                        {
                            sortBuilder.Append(',');
                        }
                        sortBuilder.Append(SortBuilder.Convert(sortString, tableNames));
                    }
                }

                if (sortBuilder.Length > 0)
                {
                    sortDataWithQuery = "ORDER BY " + sortBuilder.ToString();
                }
            }else {
                // Without explicit sorts and without grouping, the newest activities come first.
                // With grouping there is no default order.
                if (string.IsNullOrEmpty(groupByClause)) {
                    sortDataWithQuery = $"ORDER BY \"{activityInstanceAs}\".\"{CommonHelper.CreationTimeColumn}\" DESC";
                }
            }

            // Limits results to one app by its code. The same `input.Key` already fed the
            // app-instance task joins above.
            if (input.Key is not null)
            {
                filterClause += $" AND \"{appInstanceKey}\".\"{DynamicDataHelper.AppCode}\" = @activityQueryAppCode ";
                parameters.Add(new NpgsqlParameter("activityQueryAppCode", input.Key));
            }

            // For each task-join filter, every registered alias's `Id` is added to GROUP BY. This
            // collapses the extra rows that a task join creates per matching task. If both filters
            // are set, the same `Id` columns are listed twice.
            if (input.ParticipantUserId.HasValue)
            {
                foreach (var kvp in tableNames)
                {
                    if (!string.IsNullOrEmpty(groupByClause))
                    {
                        groupByClause += ",";
                    }
                    groupByClause += $" \"{kvp.Key}\".\"Id\" ";

                }
            }
            if (input.AssignedToUserId.HasValue)
            {
                foreach (var kvp in tableNames)
                {
                    if (!string.IsNullOrEmpty(groupByClause))
                    {
                        groupByClause += ",";
                    }
                    groupByClause += $" \"{kvp.Key}\".\"Id\" ";

                }
            }

            // The keyword is added only here, once every piece of the grouping list has been
            // appended.
            if (!string.IsNullOrEmpty(groupByClause))
            {
                groupByClause = " GROUP BY " + groupByClause;
            }
            // The pieces are joined in SQL clause order: select with FROM and base joins, caller
            // and task joins, WHERE, extra filters, GROUP BY, ORDER BY. Empty pieces only leave
            // extra spaces.
            var readCommand = $"{selectClause} {joinClause} {whereClause} {filterClause} {groupByClause} {sortDataWithQuery}";
            var paramArray = parameters.ToArray();

            foreach (var param in paramArray)
            {
                Logger.Info("param is ParameterName: " + param.ParameterName);
                Logger.Info("param is Value: " + param.Value?.ToString());
            }
            Logger.Info($"activity last command::>{readCommand}");

            // `FromSqlRaw` binds the collected parameters by name. `Count` and the `Skip`/`Take`
            // below are composed around the raw SQL, so the query runs twice: once to count and
            // once to fetch the page.
            IQueryable<DynamicEntityQuery> resultSet = DbContext.DynamicEntitiesQuery.FromSqlRaw(readCommand, parameters.ToArray());

            // Execute the query and get the result set
            int count = resultSet.Count();
            var processlist = await resultSet.Skip(input.Skip.Value).Take(input.Take.Value).ToListAsync();

            return new PagedResultDto<DynamicEntityQuery>(count, processlist);
        });
    }

    /// <summary>
    /// Adds the source and target alias of each join to the map unless the alias is already there,
    /// so the first entry for an alias wins and the base aliases are never replaced. Dynamic
    /// resources without an id are looked up by key, and an unknown key throws a user-facing error.
    /// The same dictionary instance is changed and returned.
    /// </summary>
    private async Task<Dictionary<string, ResourceKey>> PrepareTableNames(List<ResourceJoin> joins, Dictionary<string, ResourceKey> tableNames)
    {
        foreach (var join in joins)
        {
            // `GetKey` gives both the resource key and its alias. `Activities` later rebuilds the
            // alias with `GetKeyAs` to find these entries.
            var sidKey = CommonHelper.GetKey(join.Sid, out string sidKeyAs);
            if (!tableNames.ContainsKey(sidKeyAs))
            {
                if (sidKey.IsDynamic && sidKey.Id == null)
                {
                    var sourceResource = await _resourceDefinitionManager.GetByKeyAsync(sidKey.Key) ?? throw new UserFriendlyException(L("ResourceNotFound{0}", sidKey.Key));
                    sidKey.Id = sourceResource.Id;
                }
                tableNames.Add(sidKeyAs, sidKey);
            }

            var tidKey = CommonHelper.GetKey(join.Tid, out var tidKeyAs);
            if (!tableNames.ContainsKey(tidKeyAs))
            {
                if (tidKey.IsDynamic && tidKey.Id == null)
                {
                    var targetResource = await _resourceDefinitionManager.GetByKeyAsync(tidKey.Key) ?? throw new UserFriendlyException(L("ResourceNotFound{0}", tidKey.Key));
                    tidKey.Id = targetResource.Id;
                }
                tableNames.Add(tidKeyAs, tidKey);
            }
        }
        return tableNames;
    }

}
