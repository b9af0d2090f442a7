/*
 * Builds and runs raw PostgreSQL queries over workflow app instances, assembling the SQL text
 * piece by piece from an AppInput: a JSON projection, joins to other resources, tenant and
 * soft-delete conditions, optional OU, participant, search and filter conditions, grouping and
 * sort. Each public method runs inside a unit of work. It first registers join aliases with
 * PrepareTableNames, then sends each join to a builder chosen by whether its source and target are
 * dynamic or mapped tables. All fragments add their values to one NpgsqlParameter list, which then
 * goes to FromSqlRaw or ExecuteScalarLongAsync.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Bpm.DynamicQL.InputDto;
using Abp.Domain.Uow;
using Bpm.DynamicQL.QueryBuilder.Dto;
using Bpm.DynamicQL.Utils;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Abp.EntityFrameworkCore;
using Abp.Domain.Repositories;
using Abp.Domain.Entities;
using Npgsql;
using Bpm.DynamicQL.QueryBuilder;
using Bpm.Resource;
using Bpm.EntityFrameworkCore;
using Abp.Authorization.Users;
using Bpm.Resources;

using System.Text.RegularExpressions;
using Bpm.Resources.Cache;
using Abp.Notifications;
using Abp.UI;
using Newtonsoft.Json;
using Bpm.DynamicQL.Fields;
using System.Threading.Tasks;
using System.Collections.Concurrent;
using Bpm.Workflow;
using Abp.Application.Services.Dto;
using Newtonsoft.Json.Linq;







namespace Bpm.DynamicQL.Apps;

/// <summary>
/// Domain service whose fields are all readonly dependencies and constants. Each query keeps its
/// alias map, parameter list and SQL text in locals of the running method, so calls share nothing
/// through the instance.
/// </summary>
public class AppQueryManager : BpmDomainServiceBase, IAppQueryManager
{



    /// <summary>
    /// Source of the EF Core context that both the composed queries and the raw scalar command run
    /// on.
    /// </summary>
    private readonly IDbContextProvider<BpmDbContext> _dbContextProvider;
    /// <summary>
    /// Opens the unit of work each public method runs in and supplies the current tenant id that
    /// every tenant condition is built from.
    /// </summary>
    private readonly IUnitOfWorkManager _unitOfWorkManager;
    /// <summary>
    /// Asks the provider on every access, so it yields the context of whatever unit of work is
    /// current. Each public method opens one with WithUnitOfWorkAsync before reaching this
    /// property.
    /// </summary>
    private Bpm.EntityFrameworkCore.BpmDbContext DbContext => _dbContextProvider.GetDbContext();
    private readonly IResourceManager _resourceManager;
    /// <summary>
    /// Looks up resource definitions by key so dynamic join aliases get the definition Id the join
    /// builders need. A key with no definition ends the request with a ResourceNotFound
    /// UserFriendlyException.
    /// </summary>
    private readonly IResourceDefinitionManager _resourceDefinitionManager;
    /// <summary>
    /// Used by AppList and AppsCountOld to load the app's web form definition. The field keys of
    /// that definition decide which document properties the slim projection keeps.
    /// </summary>
    private readonly Bpm.Workflow.ProcessAppManager _processAppManager;
    /// <summary>
    /// SQL alias for the calling user's OU memberships in the OnlyInMyOrgUnit subquery. It is
    /// written unquoted, so PostgreSQL folds it to lower case, and every reference to it must stay
    /// unquoted to resolve.
    /// </summary>
    private const string myOuAs = "myOu";
    /// <summary>
    /// Alias for the OU memberships of the user named in the document, inside the same subquery and
    /// under the same unquoted-alias rule.
    /// </summary>
    private const string assignedOuAs = "assignedOu";


    
/// <summary>
/// Only stores the injected services; nothing touches the database at construction, and no unit of
/// work is needed yet.
/// </summary>
public AppQueryManager(
    IDbContextProvider<BpmDbContext> dbContextProvider,
    IUnitOfWorkManager unitOfWorkManager,
    Bpm.Workflow.ProcessAppManager processAppManager,
    IResourceManager resourceManager,
    IResourceDefinitionManager resourceDefinitionManager)




    {
        _resourceManager = resourceManager;
        _unitOfWorkManager = unitOfWorkManager;
        _dbContextProvider = dbContextProvider;
        _resourceDefinitionManager = resourceDefinitionManager;
        _processAppManager = processAppManager;



    }

    /// <summary>
    /// Marked Obsolete. Returns a page of rows whose Document holds the full stored document merged
    /// with row metadata, plus a total from EF Core's Count composed over the same raw SQL.
    /// </summary>
    [Obsolete]
    public async Task<PagedResultDto<DynamicEntityQuery>> Apps(AppInput input)
    {
        // The whole build and both database round trips happen inside one unit of work. That unit
        // also fixes the tenant read just below and the DbContext used for the query.
        return await _unitOfWorkManager.WithUnitOfWorkAsync(async () =>
        {
            string inputStr = JsonConvert.SerializeObject(input, Newtonsoft.Json.Formatting.Indented);
            var parameters = new List<NpgsqlParameter>();
            // A null TenantId is the host side. It later turns into a TenantId IS NULL condition
            // instead of a numeric comparison.
            var TenantId = _unitOfWorkManager.Current.GetTenantId();
            // With no Key, the default app-instance name is passed on. GetAlternateTableName
            // returns the app code used by the p_app_code condition and sets the SQL alias that
            // every fragment uses for the app-instance table.
            string key = input.Key ?? ResourceConst.WorkflowAppInstance;
            string appCode = CommonHelper.GetAlternateTableName(key, out string mainkeyAs);
            string activityInstanceAs = "processActivity";
            string processInstanceAs = "process";

            // The main entry is marked dynamic but is never given an Id. The join loop therefore
            // checks the alias itself, not IsDynamic alone, when the main table is the source.
            ResourceKey mainKey = new()
            {
                IsDynamic = true,
                TableName = ResourceConst.WorkflowAppInstance,
                Key = mainkeyAs,
            };
            ResourceKey processInstanceAsKey = new()
            {
                IsDynamic = false,
                TableName = ResourceConst.WorkflowProcessInstance,
                Key = processInstanceAs,

            };
            ResourceKey activityInstanceAsKey = new()
            {
                IsDynamic = false,
                TableName = ResourceConst.WorkflowActivityInstance,
                Key = activityInstanceAs
            };

            // Starting alias map: the app-instance table under the main alias and the fixed
            // process and activity tables under their literal aliases. Column, filter, group and
            // sort builders all resolve aliases through this dictionary, and PrepareTableNames
            // adds the joined tables to it.
            var tableNames = new Dictionary<string, ResourceKey>
            {
                { mainkeyAs, mainKey },
                {activityInstanceAs,activityInstanceAsKey},
                {processInstanceAs,processInstanceAsKey}
            };

            bool buildObject = false;
            string jsonBuildObject = string.Empty;
            // With no explicit columns, the default projection is used. It builds one object keyed
            // by the main alias, holding the stored document merged with the row's id, app code
            // and audit fields, and a 'process' object from the process-instance row. jsonb ||
            // lets the right side win, so on row 7 a document {"id":5,"x":1} comes back as
            // {"id":7,"x":1}.
            if (input.Columns == null || input.Columns.Count == 0)
            {
                // The last parenthesis here closes only the inner 'version' object. The outer
                // jsonb_build_object stays open so each join can append its own key pair, and it
                // is closed after the activities step.
                jsonBuildObject = $@"
                     jsonb_build_object (
                         '{mainkeyAs}',""{mainkeyAs}"".""{DynamicEntityProperties.Document}"" || 
                             jsonb_build_object('id', ""{mainkeyAs}"".""Id"")||
                             jsonb_build_object('appCode', ""{mainkeyAs}"".""{DynamicEntityProperties.AppCode}"")||
                             jsonb_build_object('CreationTime', ""{mainkeyAs}"".""{DynamicEntityProperties.CreationTime}"")||
                             jsonb_build_object('CreatorUserId', ""{mainkeyAs}"".""{DynamicEntityProperties.CreatorUserId}"")||
                             jsonb_build_object('LastModificationTime', ""{mainkeyAs}"".""{DynamicEntityProperties.LastModificationTime}"")||
                             jsonb_build_object('LastModifierUserId', ""{mainkeyAs}"".""{DynamicEntityProperties.LastModifierUserId}""),
                         'process',
                             jsonb_build_object('id', ""{processInstanceAsKey.Key}"".""{DynamicEntityProperties.Id}"") || 
                             jsonb_build_object('processGuid', ""{processInstanceAsKey.Key}"".""ProcessGuid"") || 
                             jsonb_build_object('processState', ""{processInstanceAsKey.Key}"".""ProcessState"") || 
                             jsonb_build_object('appName', ""{processInstanceAsKey.Key}"".""AppName"") || 
                             jsonb_build_object('version', ""{processInstanceAsKey.Key}"".""Version""
                     )";
                // Tells the select step to use jsonBuildObject. Grouping later switches this back
                // to false.
                buildObject = true;
            }

            // Joins are handled in two passes. PrepareTableNames first registers every alias of
            // every join, so a join's extra rules can refer to any joined table. Only then is SQL
            // built for each join, in input order.
            var joins = string.Empty;
            if (input.Joins != null && input.Joins.Count > 0)
            {
                tableNames = await PrepareTableNames(input.Joins, tableNames);
                foreach (var tableName in tableNames)
                {
                    // Logs every alias mapping before any join SQL is produced, which shows what
                    // the dictionary lookups below will find.
                    Logger.Info("tableName.Key:" + tableName.Key);
                    Logger.Info("tableName.Value.Key:" + tableName.Value.Key);
                    Logger.Info("tableName.Value.TableName:" + tableName.Value.TableName);
                }

                foreach (var join in input.Joins)
                {
                    // Target (Tid) and source (Sid) aliases. The dictionary indexer throws
                    // KeyNotFoundException for an alias that PrepareTableNames did not register.
                    string tidKeyAs = CommonHelper.GetKeyAs(join.Tid);
                    string sidKeyAs = CommonHelper.GetKeyAs(join.Sid);

                    var tidKey = tableNames[tidKeyAs];
                    var sidKey = tableNames[sidKeyAs];


                    Logger.Info("mainkeyAs:" + mainkeyAs);
                    Logger.Info("sidKey.Key:" + sidKey.Key);
                    Logger.Info("tidKey.Key:" + tidKey.Key);
                    Logger.Info("join source is: IsDynamic:" + sidKey.IsDynamic);
                    Logger.Info("target is dynamic:" + tidKey.IsDynamic);

                    // Fills in a missing definition Id for a dynamic source. The main alias is
                    // excluded because its entry never carries an Id, and the builders used when
                    // the main table is the source take none.
                    if (sidKey.Id == null && sidKey.IsDynamic && !sidKey.Key.Equals(mainkeyAs))
                    {
                        var sourceResource = await _resourceDefinitionManager.GetByKeyAsync(sidKey.Key) ?? throw new UserFriendlyException(L("ResourceNotFound{0}", sidKey.Key));
                        sidKey.Id = sourceResource.Id;
                    }
                    // A dynamic target always needs its Id, since every dynamic-target builder
                    // below reads tidKey.Id.Value. A definition that cannot be found aborts with
                    // ResourceNotFound.
                    if (tidKey.Id == null && tidKey.IsDynamic)
                    {
                        var targetResource = await _resourceDefinitionManager.GetByKeyAsync(tidKey.Key) ?? throw new UserFriendlyException(L("ResourceNotFound{0}", tidKey.Key));
                        tidKey.Id = targetResource.Id;
                    }

                    // In the default projection each join adds a key named by its target alias. A
                    // dynamic target contributes its document merged with its id; a mapped target
                    // contributes whatever GetJonBuildObjectInsideJoin builds for that table.
                    if (buildObject)
                    {
                        if (tidKey.IsDynamic)
                            jsonBuildObject += $", '{tidKeyAs}', \"{tidKeyAs}\".\"{DynamicEntityProperties.Document}\" || jsonb_build_object('id', \"{tidKeyAs}\".\"Id\")";
                        else
                        {
                            jsonBuildObject += ", " + CommonHelper.GetJonBuildObjectInsideJoin(tidKey.Key, tidKeyAs);
                        }
                    }
                    string extraJoinQuery = string.Empty;
                    // A join-level rule set becomes an extra AND inside that join's condition. Its
                    // values go into the shared parameter list, so it must be converted before the
                    // list is handed to the query.
                    if (join.Query != null && join.Query.Rules != null && join.Query.Rules.Count > 0)
                    {
                        var joinQuery = FilterQueryBuilder.Convert(join.Query, tableNames, ref parameters);
                        extraJoinQuery = $" AND ({joinQuery})";
                    }
                    // The join shape is chosen first by target kind, then by source kind, then by
                    // whether the source is the main alias. Dynamic targets are joined by
                    // definition Id, plus the source Id when both sides are dynamic and the source
                    // is not the main table. Mapped targets are joined by table key. For example,
                    // a dynamic target joined from the main alias uses the AppInstance overload.
                    if (tidKey.IsDynamic)
                    {
                        if (sidKey.IsDynamic)
                        {
                            if (sidKeyAs.Equals(mainkeyAs))
                                joins += JoinQueryBuilder.JoinQueryBuilder_TargetIsDynamicSourceIsAppInstance(TenantId, tidKey.Id.Value, tidKeyAs, sidKeyAs, join, extraJoinQuery);
                            else
                                joins += JoinQueryBuilder.JoinQueryBuilder_TargetIsDynamicSourceIsDynamic(TenantId, tidKey.Id.Value, sidKey.Id.Value, tidKeyAs, sidKeyAs, join, extraJoinQuery);


                        }
                        else
                            joins += JoinQueryBuilder.JoinQueryBuilder_TargetIsDynamicSourceIsMapped(TenantId, tidKey.Id.Value, tidKeyAs, sidKeyAs, join, extraJoinQuery);

                    }
                    else
                    {
                        // For a mapped target, the main-alias test comes before the IsDynamic
                        // test. The main entry is itself marked dynamic and has no Id, so it must
                        // never reach the source-is-dynamic builder, which reads sidKey.Id.Value.
                        if (sidKeyAs.Equals(mainkeyAs))
                        {
                            joins += AppJoinQueryBuilder.JoinQueryBuilder_TargetIsMappedSourceApp(TenantId, tidKey.Key, tidKeyAs, sidKeyAs, join, extraJoinQuery);
                        }
                        else
                        {
                            if (sidKey.IsDynamic)
                            {
                                Logger.Info("target is static source is dynamic.. this should print" + sidKey.Id);
                                joins += JoinQueryBuilder.JoinQueryBuilder_TargetIsMappedSourceIsDynamic(TenantId, sidKey.Id.Value, tidKey.Key, tidKeyAs, sidKeyAs, join, extraJoinQuery);
                            }
                            else
                            {
                                joins += JoinQueryBuilder.JoinQueryBuilder_TargetIsMappedSourceIsMapped(TenantId, tidKey.Key, tidKeyAs, sidKey.Key, sidKeyAs, join, extraJoinQuery);

                            }

                        }
                    }
                }
            }
            // The process-instance inner join is always added, after all user joins. Only app
            // instances that have a process-instance row are returned, and the process alias used
            // by the projection, the ProcessState condition and sorting is always present. Because
            // it comes last, ON clauses of earlier joins cannot refer to that alias.
            joins += $" INNER JOIN \"{ResourceConst.WorkflowProcessInstance}\" as \"{processInstanceAsKey.Key}\" on \"{processInstanceAsKey.Key}\".\"{DynamicEntityProperties.AppInstanceId}\" = \"{mainkeyAs}\".\"{DynamicEntityProperties.Id}\" ";
            string columns = string.Empty;
            Dictionary<string, string> aggrColumns = new();
            // Explicit columns are built only when the default projection is off. ColumnBuild also
            // records aggregate columns in aggrColumns, which FilterBuilder receives later.
            if (!buildObject)
            {
                columns = ColumnBuilder.ColumnBuild(input.Columns, tableNames, ref aggrColumns);
            }
            string groupsInSelect = string.Empty;
            string groupQuery = string.Empty;
            // Grouping appends the group expressions to the select list and forces the column form
            // even when the default projection was on, because a per-row document cannot appear in
            // a grouped select. For example, no columns plus a group on one field selects only
            // that field's expression.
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
            // Activities are appended to both the default object and the column list. The
            // buildObject test below decides which of the two reaches the SELECT.
            if (input.IncludeActivities.HasValue && input.IncludeActivities.Value)
            {
                string activitySelectQuery = CommonHelper.GetJonBuildObjectActivities(activityInstanceAs, appCode);
                jsonBuildObject += ", " + activitySelectQuery;
                columns += "," + activitySelectQuery;
            }
            // Closes the outer object left open by the default projection. It is appended
            // unconditionally, but it only matters when buildObject is still true.
            jsonBuildObject += ")";
            string selectQuery = "SELECT ";
            if (buildObject)
            {
                selectQuery += jsonBuildObject + $" AS \"{DynamicEntityProperties.Document}\" FROM ";
            }
            else
                selectQuery += $"jsonb_build_object({columns}) AS \"{DynamicEntityProperties.Document}\" FROM ";
            // Every query is limited to non-deleted rows of the current tenant. The numeric tenant
            // id is written into the text, and the host case uses IS NULL because = NULL never
            // matches.
            string where;
            if (!TenantId.HasValue)
                where = $" WHERE \"{mainkeyAs}\".\"{DynamicEntityProperties.TenantId}\" IS NULL AND \"{mainkeyAs}\".\"IsDeleted\"=false ";
            else
                where = $" WHERE \"{mainkeyAs}\".\"{DynamicEntityProperties.TenantId}\"={TenantId} AND \"{mainkeyAs}\".\"IsDeleted\"=false ";

            // The app-code condition is added only when a Key was given; without one, instances of
            // all apps are returned. The code is sent as @p_app_code, not inlined.
            if (!string.IsNullOrEmpty(input.Key))
            {
                where += $"AND \"{mainkeyAs}\".\"{DynamicEntityProperties.AppCode}\"=@p_app_code";
                parameters.Add(new NpgsqlParameter("p_app_code", appCode));
            }
            // ProcessState is compared by its integer enum value against the process-instance row.
            if (input.ProcessState.HasValue)
                where += $" AND \"{processInstanceAsKey.Key}\".\"{DynamicEntityProperties.ProcessState}\" = {(int)input.ProcessState.Value} ";
            // Keeps instances that have at least one task created by the given user. Using IN over
            // the tasks table means an instance with several such tasks still appears once.
            if (input.ParticipantUserId.HasValue)
                where += $" AND \"{mainkeyAs}\".\"Id\" IN (SELECT \"{DynamicEntityProperties.AppInstanceId}\" FROM \"{ResourceConst.WorkflowTasks}\" WHERE \"{ResourceConst.WorkflowTasks}\".\"{DynamicEntityProperties.CreatorUserId}\" = {input.ParticipantUserId}  ) ";
            // FROM is appended to the select text here. The final command order is select with
            // FROM, then joins, where, filters, group and sort.
            selectQuery += $"\"{ResourceConst.WorkflowAppInstance}\" AS \"{mainkeyAs}\"";
            string filter = string.Empty;
            // FilterBuilder output is ANDed only when it is non-blank, whereas a Query with rules
            // is always ANDed. Both write their values into the same parameter list.
            if (input.Filter != null && input.Filter.Length > 0)
            {
                var filterQuery = FilterBuilder.Convert(input.Filter, tableNames, aggrColumns, false, mainkeyAs: mainkeyAs, filterParams: ref parameters);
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
            string orderBy = string.Empty;
            // The first sort entry starts ORDER BY and later ones are comma-separated. For
            // example, two entries give ORDER BY followed by both SortBuilder outputs joined by a
            // comma.
            if (input.Sort != null && input.Sort.Count > 0)
            {
                bool first = true;
                foreach (var sortString in input.Sort)
                {
                    if (first)
                        orderBy = "ORDER BY ";
                    else
                        orderBy += ",";
                    orderBy += SortBuilder.Convert(sortString, tableNames);
                    first = false;
                }
            }
            string command = $"{selectQuery} {joins} {where} {filter} {groupQuery} {orderBy}";
            // Logs each parameter name and value, then the full SQL, before running it.
            foreach (var param in parameters)
            {
                Logger.Info("param:" + param.ParameterName + "=" + param.Value);
            }
            Logger.Info("apps query:" + command);
            // FromSqlRaw treats the command as composable SQL. Count() wraps it in a synchronous
            // COUNT query, and Skip/Take add offset and limit to a second query, so the SQL runs
            // twice with the same parameters.
            var contextQuery = DbContext.DynamicEntitiesQuery.FromSqlRaw(command, parameters.ToArray());
            var resourceCount = contextQuery.Count();
            var resources = await contextQuery.Skip(input.Skip).Take(input.Take).ToListAsync();
            return new PagedResultDto<DynamicEntityQuery>(
                   resourceCount, resources
               );
        });
    }

    /// <summary>
    /// Returns a page of JSON objects plus a total. It differs from Apps in four ways: the default
    /// projection is slim and limited to form fields, OU and free-text search conditions are
    /// available, the count is a separate COUNT(*) statement, and only each row's DocumentObject is
    /// returned.
    /// </summary>
    public async Task<PagedResultDto<Newtonsoft.Json.Linq.JObject>> AppList(AppInput input)
    {
        return await _unitOfWorkManager.WithUnitOfWorkAsync(async () =>
        {
            // One parameter list serves every fragment below, the count statement and the page
            // query.
            var parameters = new List<Npgsql.NpgsqlParameter>();
            var TenantId = _unitOfWorkManager.Current.GetTenantId();


            // Key handling and the initial alias map are the same as in Apps, so aliases resolve
            // the same way in both.
            string key = input.Key ?? ResourceConst.WorkflowAppInstance;
            string appCode = CommonHelper.GetAlternateTableName(key, out string mainkeyAs);
            string activityInstanceAs = "processActivity";
            string processInstanceAs = "process";

            ResourceKey mainKey = new()
            {
                IsDynamic = true,
                TableName = ResourceConst.WorkflowAppInstance,
                Key = mainkeyAs,
            };
            ResourceKey processInstanceAsKey = new()
            {
                IsDynamic = false,
                TableName = ResourceConst.WorkflowProcessInstance,
                Key = processInstanceAs,

            };
            ResourceKey activityInstanceAsKey = new()
            {
                IsDynamic = false,
                TableName = ResourceConst.WorkflowActivityInstance,
                Key = activityInstanceAs
            };

            var tableNames = new Dictionary<string, ResourceKey>
           {
               { mainkeyAs, mainKey },
               {activityInstanceAs,activityInstanceAsKey},
               {processInstanceAs,processInstanceAsKey}
           };



            bool buildObject = false;
            string jsonBuildObject = string.Empty;
            // The default projection keeps only document properties named by the app's web form
            // definition, which is loaded by app code; with a blank app code no definition is
            // loaded. A null app or definition leaves the definition text empty for
            // ExtractAllowedKeys.
            if (input.Columns == null || input.Columns.Count == 0)
            {
                string webAppDefinition = string.Empty;
                if (!string.IsNullOrWhiteSpace(appCode))
                {
                    var processAppDef = await _processAppManager.GetAppAsync(appCode, true);
                    webAppDefinition = processAppDef?.WebFormDefinition ?? string.Empty;


                }
                var allowed = FormioSlimFields.ExtractAllowedKeys(webAppDefinition);
                var allowedKeys = allowed.Select(x => x.key).ToList();

                // BuildSlimProcessAppDataJson turns the keys into a stripped jsonb object that
                // replaces the whole-document value used by Apps. The 'process' object is built
                // the same way, and the outer call is left open for join entries.
                var slimProcessAppData = BuildSlimProcessAppDataJson(mainkeyAs, allowedKeys);
                jsonBuildObject = $"jsonb_build_object(" +
                                  $"'{mainkeyAs}', {slimProcessAppData}, " +
                                  $"'process', " +
                                  $"jsonb_build_object(" +
                                  $"'id', \"{processInstanceAsKey.Key}\".\"{DynamicEntityProperties.Id}\") || " +
                                  $"jsonb_build_object('processGuid', \"{processInstanceAsKey.Key}\".\"ProcessGuid\") || " +
                                  $"jsonb_build_object('processState', \"{processInstanceAsKey.Key}\".\"ProcessState\") || " +
                                  $"jsonb_build_object('appName', \"{processInstanceAsKey.Key}\".\"AppName\") || " +
                                  $"jsonb_build_object('version', \"{processInstanceAsKey.Key}\".\"Version\")";



                buildObject = true;
            }

            var joins = string.Empty;
            if (input.Joins != null && input.Joins.Count > 0)
            {
                // Join resolution and shape selection are the same as in Apps, without the
                // diagnostic logging.
                tableNames = await PrepareTableNames(input.Joins, tableNames);
                foreach (var join in input.Joins)
                {
                    string tidKeyAs = CommonHelper.GetKeyAs(join.Tid);
                    string sidKeyAs = CommonHelper.GetKeyAs(join.Sid);

                    var tidKey = tableNames[tidKeyAs];
                    var sidKey = tableNames[sidKeyAs];


                    if (sidKey.Id == null && sidKey.IsDynamic && !sidKey.Key.Equals(mainkeyAs))
                    {
                        var sourceResource = await _resourceDefinitionManager.GetByKeyAsync(sidKey.Key) ?? throw new UserFriendlyException(L("ResourceNotFound{0}", sidKey.Key));
                        sidKey.Id = sourceResource.Id;

                    }
                    if (tidKey.Id == null && tidKey.IsDynamic)
                    {
                        var targetResource = await _resourceDefinitionManager.GetByKeyAsync(tidKey.Key) ?? throw new UserFriendlyException(L("ResourceNotFound{0}", tidKey.Key));
                        tidKey.Id = targetResource.Id;

                    }

                    // Join entries are added to the slim default object exactly as in Apps: the
                    // document plus id for dynamic targets, the inside-join object for mapped
                    // ones.
                    if (buildObject)
                    {
                        if (tidKey.IsDynamic)
                            jsonBuildObject += $", '{tidKeyAs}', \"{tidKeyAs}\".\"{DynamicEntityProperties.Document}\" || jsonb_build_object('id', \"{tidKeyAs}\".\"Id\")";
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
                            if (sidKeyAs.Equals(mainkeyAs))
                                joins += JoinQueryBuilder.JoinQueryBuilder_TargetIsDynamicSourceIsAppInstance(TenantId, tidKey.Id.Value, tidKeyAs, sidKeyAs, join, extraJoinQuery);
                            else
                                joins += JoinQueryBuilder.JoinQueryBuilder_TargetIsDynamicSourceIsDynamic(TenantId, tidKey.Id.Value, sidKey.Id.Value, tidKeyAs, sidKeyAs, join, extraJoinQuery);


                        }
                        else
                            joins += JoinQueryBuilder.JoinQueryBuilder_TargetIsDynamicSourceIsMapped(TenantId, tidKey.Id.Value, tidKeyAs, sidKeyAs, join, extraJoinQuery);

                    }
                    else
                    {
                        if (sidKeyAs.Equals(mainkeyAs))
                        {
                            joins += AppJoinQueryBuilder.JoinQueryBuilder_TargetIsMappedSourceApp(TenantId, tidKey.Key, tidKeyAs, sidKeyAs, join, extraJoinQuery);
                        }
                        else
                        {
                            if (sidKey.IsDynamic)
                                joins += JoinQueryBuilder.JoinQueryBuilder_TargetIsMappedSourceIsDynamic(TenantId, sidKey.Id.Value, tidKey.Key, tidKeyAs, sidKeyAs, join, extraJoinQuery);
                            else
                                joins += JoinQueryBuilder.JoinQueryBuilder_TargetIsMappedSourceIsMapped(TenantId, tidKey.Key, tidKeyAs, sidKey.Key, sidKeyAs, join, extraJoinQuery);

                        }
                    }
                }
            }
            // As in Apps, the process join comes after user joins, and the OU join below it comes
            // after both.
            joins += $" INNER JOIN \"{ResourceConst.WorkflowProcessInstance}\" as \"{processInstanceAsKey.Key}\" on \"{processInstanceAsKey.Key}\".\"{DynamicEntityProperties.AppInstanceId}\" = \"{mainkeyAs}\".\"{DynamicEntityProperties.Id}\" ";

            // When OuId is set, an inner join keeps only instances whose document names a user in
            // that OU. The field defaults to assignedUserId and goes in as @p_ou_user_field. The
            // regex test casts only digit-only text, so "42" matches user 42, while "abc" or a
            // missing field yields NULL and the row is dropped.
            if (input.OuId.HasValue)
            {
                // OU bilgisini de JSON'dan okuyabilmek için
                string ouUserIdJsonField = string.IsNullOrWhiteSpace(input.OuIdField)
                    ? "assignedUserId"// default
                    : input.OuIdField.Trim();

                // The join is skipped when the join text already holds this exact userOu alias,
                // which keeps the alias from being defined twice. The field parameter is added
                // only together with the join.
                if (!joins.Contains("\"AbpUserOrganizationUnits\" AS \"userOu\""))
                {
                    parameters.Add(new NpgsqlParameter("p_ou_user_field", ouUserIdJsonField));
                    joins += $@"
                            INNER JOIN ""{DynamicEntityProperties.AbpUserOrganizationUnits}"" AS ""userOu""
                                ON ""userOu"".""UserId"" = (
                                    CASE
                                        WHEN (""{mainkeyAs}"".""{DynamicEntityProperties.Document}""->>@p_ou_user_field) ~ '^\d+$'
                                        THEN (""{mainkeyAs}"".""{DynamicEntityProperties.Document}""->>@p_ou_user_field)::bigint
                                        ELSE NULL
                                    END
                                )
                                AND ""userOu"".""OrganizationUnitId"" = {input.OuId.Value}
                        ";
                }
            }



            // Explicit columns and aggregate tracking work as in Apps.
            string columns = string.Empty;
            Dictionary<string, string> aggrColumns = new();
            if (!buildObject)
                columns = ColumnBuilder.ColumnBuild(input.Columns, tableNames, ref aggrColumns);

            string groupsInSelect = string.Empty;
            string groupQuery = string.Empty;
            // As in Apps, grouping replaces the default projection with the group expressions and
            // adds GROUP BY, which also changes what the count below measures.
            if (input.Group != null && input.Group.Count > 0)
            {
                groupsInSelect = GroupBuilder.GroupBuild(input.Group, tableNames, out groupQuery);
                if (string.IsNullOrEmpty(columns))
                    columns = groupsInSelect;
                else
                    columns = columns + "," + groupsInSelect;
                buildObject = false;
                groupQuery = " GROUP BY " + groupQuery;
            }

            // Unlike Apps, activities go only into the projection actually used: the default
            // object while buildObject is true, otherwise the column list.
            if (input.IncludeActivities.HasValue && input.IncludeActivities.Value)
            {
                string activitySelectQuery = CommonHelper.GetJonBuildObjectActivities(activityInstanceAs, appCode);
                if (buildObject) jsonBuildObject += ", " + activitySelectQuery;
                else columns += "," + activitySelectQuery;
            }

            // Closed only for the default projection, since the column form wraps the columns in
            // its own jsonb_build_object call further down.
            if (buildObject) jsonBuildObject += ")";

            // Tenant, soft-delete, app-code, process-state and participant conditions match Apps.
            // They sit in where, so both the count and the page apply them.
            string where;
            if (!TenantId.HasValue)
                where = $" WHERE \"{mainkeyAs}\".\"{DynamicEntityProperties.TenantId}\" IS NULL AND \"{mainkeyAs}\".\"IsDeleted\"=false ";
            else
                where = $" WHERE \"{mainkeyAs}\".\"{DynamicEntityProperties.TenantId}\"={TenantId} AND \"{mainkeyAs}\".\"IsDeleted\"=false ";

            if (!string.IsNullOrEmpty(input.Key))
            {
                where += $"AND \"{mainkeyAs}\".\"{DynamicEntityProperties.AppCode}\"=@p_app_code";
                parameters.Add(new NpgsqlParameter("p_app_code", appCode));
            }
            if (input.ProcessState.HasValue)
                where += $" AND \"{processInstanceAsKey.Key}\".\"{DynamicEntityProperties.ProcessState}\" = {(int)input.ProcessState.Value} ";
            if (input.ParticipantUserId.HasValue)
                where += $" AND \"{mainkeyAs}\".\"Id\" IN (SELECT \"{DynamicEntityProperties.AppInstanceId}\" FROM \"{ResourceConst.WorkflowTasks}\" WHERE \"{ResourceConst.WorkflowTasks}\".\"{DynamicEntityProperties.CreatorUserId}\" = {input.ParticipantUserId}  ) ";

            // OnlyInMyOrgUnit keeps instances whose document user shares at least one OU with the
            // calling user. It requires input.UserId and throws a UserFriendlyException when it is
            // absent.
            if (input.OnlyInMyOrgUnit)
            {
                if (!input.UserId.HasValue)
                    throw new UserFriendlyException("User is not logged in.");

                // Defaults to employeeId, not to the assignedUserId default of the OuId join. A
                // single OuIdField overrides both, so when both options are used they read the
                // same property.
                string myOuUserIdJsonField = string.IsNullOrWhiteSpace(input.OuIdField)
                    ? "employeeId"
                    : input.OuIdField.Trim();

                // Both the caller's id and the field name are parameters. Only the fixed aliases
                // and the main alias are written into the text.
                parameters.Add(new NpgsqlParameter("p_my_user_id", input.UserId.Value));
                parameters.Add(new NpgsqlParameter("p_my_ou_user_field", myOuUserIdJsonField));

                where += $@"
                AND EXISTS (
                    SELECT 1
                    FROM ""AbpUserOrganizationUnits"" AS {assignedOuAs}
                    WHERE {assignedOuAs}.""UserId"" = (
                        CASE
                            WHEN (""{mainkeyAs}"".""{DynamicEntityProperties.Document}""->>@p_my_ou_user_field) ~ '^\d+$'
                            THEN (""{mainkeyAs}"".""{DynamicEntityProperties.Document}""->>@p_my_ou_user_field)::bigint
                            ELSE NULL
                        END
                    )
                    AND {assignedOuAs}.""OrganizationUnitId"" IN (
                        SELECT {myOuAs}.""OrganizationUnitId""
                        FROM ""AbpUserOrganizationUnits"" AS {myOuAs}
                        WHERE {myOuAs}.""UserId"" = @p_my_user_id
                    )
                )
            ";
            }

            // FilterBuilder and rule-query conditions are built as in Apps and end up in the
            // shared baseQuery below.
            string filter = string.Empty;
            if (input.Filter != null && input.Filter.Length > 0)
            {
                var filterQuery = FilterBuilder.Convert(input.Filter, tableNames, aggrColumns, false, mainkeyAs: mainkeyAs, filterParams: ref parameters);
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

            // Search ORs an ILIKE test of %term% over the instance id and app code, several
            // process-instance columns, and the name, description and tags of the instance's
            // activities in the same tenant. ILIKE ignores case, so "inv" matches AppInstanceCode
            // "INV-12". COALESCE turns NULL columns into '', which simply does not match, and a %
            // or _ inside the term acts as a wildcard.
            if (!string.IsNullOrWhiteSpace(input.Search))
            {
                // Trimming removes surrounding spaces before wrapping, so "  inv " becomes
                // "%inv%". A term that is only whitespace skips search entirely.
                var search = input.Search.Trim();
                parameters.Add(new NpgsqlParameter("p_search", "%" + search + "%"));

                // Activities üzerinden tenant filtresi
                var activityTenantPredicate = TenantId.HasValue
                    ? $"ai.\"{DynamicEntityProperties.TenantId}\" = {TenantId}"
                    : $"ai.\"{DynamicEntityProperties.TenantId}\" IS NULL";

                where += $@"
                AND (
                    ""{mainkeyAs}"".""{DynamicEntityProperties.Id}""::text ILIKE @p_search
                    OR COALESCE(""{mainkeyAs}"".""{DynamicEntityProperties.AppCode}""::text, '') ILIKE @p_search

                    OR COALESCE(""{processInstanceAsKey.Key}"".""AppName""::text, '') ILIKE @p_search
                    OR COALESCE(""{processInstanceAsKey.Key}"".""ProcessName""::text, '') ILIKE @p_search
                    OR COALESCE(""{processInstanceAsKey.Key}"".""AppInstanceCode""::text, '') ILIKE @p_search
                    OR COALESCE(""{processInstanceAsKey.Key}"".""ProcessGuid""::text, '') ILIKE @p_search
                    OR COALESCE(""{processInstanceAsKey.Key}"".""Version""::text, '') ILIKE @p_search
                    OR COALESCE(""{processInstanceAsKey.Key}"".""{DynamicEntityProperties.ProcessState}""::text, '') ILIKE @p_search

                    OR EXISTS (
                        SELECT 1
                        FROM ""{ResourceConst.WorkflowActivityInstance}"" ai
                        WHERE ai.""{DynamicEntityProperties.AppInstanceId}"" = ""{mainkeyAs}"".""{DynamicEntityProperties.Id}""
                          AND {activityTenantPredicate}
                          AND (
                              COALESCE(ai.""ActivityName"", '') ILIKE @p_search
                              OR COALESCE(ai.""Description"", '') ILIKE @p_search
                              OR COALESCE(ai.""Tags"", '') ILIKE @p_search
                          )
                    )
                )
            ";
            }

            // Sort gets a leading space here and goes only on the page query; the count statement
            // never includes it.
            string orderBy = string.Empty;
            if (input.Sort != null && input.Sort.Count > 0)
            {
                bool first = true;
                foreach (var sortString in input.Sort)
                {
                    if (first)
                        orderBy = " ORDER BY ";
                    else
                        orderBy += ",";
                    orderBy += SortBuilder.Convert(sortString, tableNames);
                    first = false;
                }
            }

            // baseQuery holds the FROM, joins, WHERE, filters and GROUP BY shared by the count and
            // the page, so both see the same rows. Selecting 1 inside a subquery makes the count
            // return the number of groups when grouping is on; for example, 10 instances in 3
            // groups count as 3.
            string fromQuery = $"\"{ResourceConst.WorkflowAppInstance}\" AS \"{mainkeyAs}\"";
            string baseQuery = $"{fromQuery} {joins} {where} {filter} {groupQuery}";
            string countSql = $"SELECT COUNT(*) FROM (SELECT 1 FROM {baseQuery}) AS c";

            // The count runs first on a raw command that receives clones of the parameters, which
            // leaves the originals free to be passed to FromSqlRaw next.
            var resourceCount = await ExecuteScalarLongAsync(countSql, parameters);

            string selectQuery;
            // The default projection text is already closed at this point; the column form adds
            // its own outer jsonb_build_object.
            if (buildObject)
                selectQuery = $"SELECT {jsonBuildObject} AS \"{DynamicEntityProperties.Document}\" FROM ";
            else
                selectQuery = $"SELECT jsonb_build_object({columns}) AS \"{DynamicEntityProperties.Document}\" FROM ";

            // ORDER BY is appended after GROUP BY, and Skip/Take compose offset and limit around
            // this command.
            string command = $"{selectQuery} {baseQuery} {orderBy}";
            Logger.Info("all list query:" + command);
            Logger.Info("all list count query:" + countSql);

            // Only the requested page is read. Each row's DocumentObject becomes one element of
            // the result, and the total comes from the separate count.
            var contextQuery = DbContext.DynamicEntitiesQuery.FromSqlRaw(command, parameters.ToArray());
            var resources = await contextQuery.Skip(input.Skip).Take(input.Take).ToListAsync();
            var documents = resources.Select(x => x.DocumentObject).ToList();
            return new PagedResultDto<Newtonsoft.Json.Linq.JObject>((int)resourceCount, documents);
        });
    }

    /// <summary>
    /// Runs a scalar SQL statement on the context's own connection and returns it as a long, or 0
    /// when the result is null or DBNull. The explicit open is paired with CloseConnectionAsync in
    /// finally, so the connection is released even when the command throws.
    /// </summary>
    private async Task<long> ExecuteScalarLongAsync(string sql, List<NpgsqlParameter>? parameters)
    {
        var db = DbContext.Database;
        await db.OpenConnectionAsync();
        try
        {
            // The command is created on the context's connection, so it sees the same database
            // session the EF queries use.
            var conn = db.GetDbConnection();
            await using var cmd = conn.CreateCommand();
            cmd.CommandText = sql;

            // EF işlemi aktifse aynı transaction'ı kullan
            if (db.CurrentTransaction != null)
                cmd.Transaction = db.CurrentTransaction.GetDbTransaction();

            if (parameters is { Count: > 0 })
            {
                // Each parameter is cloned before it is added, because an NpgsqlParameter instance
                // can belong to only one parameter collection and the caller passes the originals
                // to FromSqlRaw afterwards.
                foreach (var p in parameters)
                    cmd.Parameters.Add(p.Clone());
            }

            var result = await cmd.ExecuteScalarAsync();
            if (result is null || result == DBNull.Value)
                return 0;

            // Convert.ToInt64 accepts the bigint that COUNT(*) returns, as well as any other
            // numeric scalar.
            return Convert.ToInt64(result);
        }
        finally
        {
            await db.CloseConnectionAsync();
        }
    }



    /// <summary>
    /// Counts app instances with the AppList join, OU, filter and group logic but without a
    /// projection, so no form definition is loaded. It does not read Search or OnlyInMyOrgUnit.
    /// </summary>
    public async Task<int> AppsCount(AppInput input)
    {
        return await _unitOfWorkManager.WithUnitOfWorkAsync(async () =>
        {
            // Parameters are collected the same way as in AppList, but only the count statement
            // uses them.
            var parameters = new List<NpgsqlParameter>();
            var TenantId = _unitOfWorkManager.Current.GetTenantId();

            string key = input.Key ?? ResourceConst.WorkflowAppInstance;
            string appCode = CommonHelper.GetAlternateTableName(key, out string mainkeyAs);
            string activityInstanceAs = "processActivity";
            string processInstanceAs = "process";

            ResourceKey mainKey = new()
            {
                IsDynamic = true,
                TableName = ResourceConst.WorkflowAppInstance,
                Key = mainkeyAs,
            };
            ResourceKey processInstanceAsKey = new()
            {
                IsDynamic = false,
                TableName = ResourceConst.WorkflowProcessInstance,
                Key = processInstanceAs,
            };
            ResourceKey activityInstanceAsKey = new()
            {
                IsDynamic = false,
                TableName = ResourceConst.WorkflowActivityInstance,
                Key = activityInstanceAs
            };

            // The alias map starts the same way, so join and filter aliases resolve exactly as
            // they do in the list methods.
            var tableNames = new Dictionary<string, ResourceKey>
    {
        { mainkeyAs, mainKey },
        { activityInstanceAs, activityInstanceAsKey },
        { processInstanceAs, processInstanceAsKey }
    };

            // Join handling matches AppList, minus the projection entries, since nothing is
            // selected beyond the count.
            var joins = string.Empty;
            if (input.Joins != null && input.Joins.Count > 0)
            {
                tableNames = await PrepareTableNames(input.Joins, tableNames);
                foreach (var join in input.Joins)
                {
                    string tidKeyAs = CommonHelper.GetKeyAs(join.Tid);
                    string sidKeyAs = CommonHelper.GetKeyAs(join.Sid);

                    var tidKey = tableNames[tidKeyAs];
                    var sidKey = tableNames[sidKeyAs];

                    // Dynamic source and target Ids are resolved the same way, and the same
                    // ResourceNotFound error is raised when a definition is absent.
                    if (sidKey.Id == null && sidKey.IsDynamic && !sidKey.Key.Equals(mainkeyAs))
                    {
                        var sourceResource = await _resourceDefinitionManager.GetByKeyAsync(sidKey.Key)
                            ?? throw new UserFriendlyException(L("ResourceNotFound{0}", sidKey.Key));
                        sidKey.Id = sourceResource.Id;
                    }
                    if (tidKey.Id == null && tidKey.IsDynamic)
                    {
                        var targetResource = await _resourceDefinitionManager.GetByKeyAsync(tidKey.Key)
                            ?? throw new UserFriendlyException(L("ResourceNotFound{0}", tidKey.Key));
                        tidKey.Id = targetResource.Id;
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
                            if (sidKeyAs.Equals(mainkeyAs))
                                joins += JoinQueryBuilder.JoinQueryBuilder_TargetIsDynamicSourceIsAppInstance(TenantId, tidKey.Id.Value, tidKeyAs, sidKeyAs, join, extraJoinQuery);
                            else
                                joins += JoinQueryBuilder.JoinQueryBuilder_TargetIsDynamicSourceIsDynamic(TenantId, tidKey.Id.Value, sidKey.Id.Value, tidKeyAs, sidKeyAs, join, extraJoinQuery);
                        }
                        else
                            joins += JoinQueryBuilder.JoinQueryBuilder_TargetIsDynamicSourceIsMapped(TenantId, tidKey.Id.Value, tidKeyAs, sidKeyAs, join, extraJoinQuery);
                    }
                    else
                    {
                        if (sidKeyAs.Equals(mainkeyAs))
                        {
                            joins += AppJoinQueryBuilder.JoinQueryBuilder_TargetIsMappedSourceApp(TenantId, tidKey.Key, tidKeyAs, sidKeyAs, join, extraJoinQuery);
                        }
                        else
                        {
                            if (sidKey.IsDynamic)
                                joins += JoinQueryBuilder.JoinQueryBuilder_TargetIsMappedSourceIsDynamic(TenantId, sidKey.Id.Value, tidKey.Key, tidKeyAs, sidKeyAs, join, extraJoinQuery);
                            else
                                joins += JoinQueryBuilder.JoinQueryBuilder_TargetIsMappedSourceIsMapped(TenantId, tidKey.Key, tidKeyAs, sidKey.Key, sidKeyAs, join, extraJoinQuery);
                        }
                    }
                }
            }

            // The process join is kept even though nothing is selected from it. It still removes
            // instances without a process row and provides the alias for the ProcessState
            // condition.
            joins += $" INNER JOIN \"{ResourceConst.WorkflowProcessInstance}\" as \"{processInstanceAsKey.Key}\" on \"{processInstanceAsKey.Key}\".\"{DynamicEntityProperties.AppInstanceId}\" = \"{mainkeyAs}\".\"{DynamicEntityProperties.Id}\" ";

            // Same OU join as in AppList, with the same assignedUserId default and the same
            // digit-only cast rule.
            if (input.OuId.HasValue)
            {
                // OU bilgisini de JSON'dan okuyabilmek için
                string ouUserIdJsonField = string.IsNullOrWhiteSpace(input.OuIdField)
                    ? "assignedUserId"// default
                    : input.OuIdField.Trim();

                if (!joins.Contains("\"AbpUserOrganizationUnits\" AS \"userOu\""))
                {
                    parameters.Add(new NpgsqlParameter("p_ou_user_field", ouUserIdJsonField));
                    joins += $@"
                            INNER JOIN ""{DynamicEntityProperties.AbpUserOrganizationUnits}"" AS ""userOu""
                                ON ""userOu"".""UserId"" = (
                                    CASE
                                        WHEN (""{mainkeyAs}"".""{DynamicEntityProperties.Document}""->>@p_ou_user_field) ~ '^\d+$'
                                        THEN (""{mainkeyAs}"".""{DynamicEntityProperties.Document}""->>@p_ou_user_field)::bigint
                                        ELSE NULL
                                    END
                                )
                                AND ""userOu"".""OrganizationUnitId"" = {input.OuId.Value}
                        ";
                }
            }

            // Base conditions match AppList, so the count agrees with AppList for inputs that use
            // neither search nor OnlyInMyOrgUnit.
            string where;
            if (!TenantId.HasValue)
                where = $" WHERE \"{mainkeyAs}\".\"{DynamicEntityProperties.TenantId}\" IS NULL AND \"{mainkeyAs}\".\"IsDeleted\"=false ";
            else
                where = $" WHERE \"{mainkeyAs}\".\"{DynamicEntityProperties.TenantId}\"={TenantId} AND \"{mainkeyAs}\".\"IsDeleted\"=false ";

            if (!string.IsNullOrEmpty(input.Key))
            {
                where += $"AND \"{mainkeyAs}\".\"{DynamicEntityProperties.AppCode}\"=@p_app_code";
                parameters.Add(new NpgsqlParameter("p_app_code", appCode));
            }
            if (input.ProcessState.HasValue)
                where += $" AND \"{processInstanceAsKey.Key}\".\"{DynamicEntityProperties.ProcessState}\" = {(int)input.ProcessState.Value} ";
            if (input.ParticipantUserId.HasValue)
                where += $" AND \"{mainkeyAs}\".\"Id\" IN ( SELECT \"{DynamicEntityProperties.AppInstanceId}\" FROM \"{ResourceConst.WorkflowTasks}\" WHERE \"{ResourceConst.WorkflowTasks}\".\"{DynamicEntityProperties.CreatorUserId}\" = {input.ParticipantUserId}) ";

            // aggrColumns stays empty because no columns are built here, so FilterBuilder sees no
            // aggregate columns.
            Dictionary<string, string> aggrColumns = new();
            string filter = string.Empty;
            if (input.Filter != null && input.Filter.Length > 0)
            {
                var filterQuery = FilterBuilder.Convert(input.Filter, tableNames, aggrColumns, false, mainkeyAs: mainkeyAs, filterParams: ref parameters);
                if (!string.IsNullOrWhiteSpace(filterQuery)) filter = " AND (" + filterQuery + ")";
            }
            if (input.Query != null && input.Query.Rules != null && input.Query.Rules.Count > 0)
            {
                var filterQuery = FilterQueryBuilder.Convert(input.Query, tableNames, ref parameters);
                filter += $" AND ({filterQuery})";
            }

            // Only the GROUP BY text is used, and the select list GroupBuild returns is discarded.
            // With grouping, the result is a count of groups, not of instances.
            string groupQuery = string.Empty;
            if (input.Group != null && input.Group.Count > 0)
            {
                GroupBuilder.GroupBuild(input.Group, tableNames, out groupQuery);
                groupQuery = " GROUP BY " + groupQuery;
            }

            // Same shared base and COUNT(*) wrapper as in AppList, run through
            // ExecuteScalarLongAsync.
            string fromQuery = $"\"{ResourceConst.WorkflowAppInstance}\" AS \"{mainkeyAs}\"";
            string baseQuery = $"{fromQuery} {joins} {where} {filter} {groupQuery}";
            string countSql = $"SELECT COUNT(*) FROM (SELECT 1 FROM {baseQuery}) AS c";
            Logger.Info("count apps query:" + countSql);

            var resourceCount = await ExecuteScalarLongAsync(countSql, parameters);
            // Clamps instead of wrapping, so a count of 3,000,000,000 is returned as
            // 2,147,483,647.
            return resourceCount > int.MaxValue ? int.MaxValue : (int)resourceCount;
        });
    }

    /// <summary>
    /// Counts by building the full list command, including the slim projection and the web form
    /// lookup, and then applying EF Core's CountAsync to it. It does not read Search or
    /// OnlyInMyOrgUnit.
    /// </summary>
    public async Task<int> AppsCountOld(AppInput input)
    {
        return await _unitOfWorkManager.WithUnitOfWorkAsync(async () =>
        {
            string inputStr = Newtonsoft.Json.JsonConvert.SerializeObject(input, Newtonsoft.Json.Formatting.Indented);
            var parameters = new List<NpgsqlParameter>();
            var TenantId = _unitOfWorkManager.Current.GetTenantId();

            string key = input.Key ?? ResourceConst.WorkflowAppInstance;
            string appCode = CommonHelper.GetAlternateTableName(key, out string mainkeyAs);
            string activityInstanceAs = "processActivity";
            string processInstanceAs = "process";

            ResourceKey mainKey = new()
            {
                IsDynamic = true,
                TableName = ResourceConst.WorkflowAppInstance,
                Key = mainkeyAs,
            };
            ResourceKey processInstanceAsKey = new()
            {
                IsDynamic = false,
                TableName = ResourceConst.WorkflowProcessInstance,
                Key = processInstanceAs,
            };
            ResourceKey activityInstanceAsKey = new()
            {
                IsDynamic = false,
                TableName = ResourceConst.WorkflowActivityInstance,
                Key = activityInstanceAs
            };

            var tableNames = new Dictionary<string, ResourceKey>
    {
        { mainkeyAs, mainKey },
        { activityInstanceAs, activityInstanceAsKey },
        { processInstanceAs, processInstanceAsKey }
    };

            // The projection only completes the SELECT, and the count does not depend on it,
            // though it still costs a form definition load when an app code is set.
            bool buildObject = false;
            string jsonBuildObject = string.Empty;
            if (input.Columns == null || input.Columns.Count == 0)
            {
                string webAppDefinition = string.Empty;
                if (!string.IsNullOrWhiteSpace(appCode))
                {
                    var processAppDef = await _processAppManager.GetAppAsync(appCode, true);
                    webAppDefinition = processAppDef?.WebFormDefinition ?? string.Empty;
                }

                var allowed = FormioSlimFields.ExtractAllowedKeys(webAppDefinition);
                var allowedKeys = allowed.Select(x => x.key).ToList();

                var slimProcessAppData = BuildSlimProcessAppDataJson(mainkeyAs, allowedKeys);
                jsonBuildObject = $"jsonb_build_object(" +
                                  $"'{mainkeyAs}', {slimProcessAppData}, " +
                                  $"'process', " +
                                  $"jsonb_build_object('id', \"{processInstanceAsKey.Key}\".\"{DynamicEntityProperties.Id}\") || " +
                                  $"jsonb_build_object('processGuid', \"{processInstanceAsKey.Key}\".\"ProcessGuid\") || " +
                                  $"jsonb_build_object('processState', \"{processInstanceAsKey.Key}\".\"ProcessState\") || " +
                                  $"jsonb_build_object('appName', \"{processInstanceAsKey.Key}\".\"AppName\") || " +
                                  $"jsonb_build_object('version', \"{processInstanceAsKey.Key}\".\"Version\")";
                buildObject = true;
            }

            var joins = string.Empty;
            if (input.Joins != null && input.Joins.Count > 0)
            {
                tableNames = await PrepareTableNames(input.Joins, tableNames);
                foreach (var join in input.Joins)
                {
                    string tidKeyAs = CommonHelper.GetKeyAs(join.Tid);
                    string sidKeyAs = CommonHelper.GetKeyAs(join.Sid);

                    var tidKey = tableNames[tidKeyAs];
                    var sidKey = tableNames[sidKeyAs];

                    if (sidKey.Id == null && sidKey.IsDynamic && !sidKey.Key.Equals(mainkeyAs))
                    {
                        var sourceResource = await _resourceDefinitionManager.GetByKeyAsync(sidKey.Key)
                            ?? throw new UserFriendlyException(L("ResourceNotFound{0}", sidKey.Key));
                        sidKey.Id = sourceResource.Id;
                    }
                    if (tidKey.Id == null && tidKey.IsDynamic)
                    {
                        var targetResource = await _resourceDefinitionManager.GetByKeyAsync(tidKey.Key)
                            ?? throw new UserFriendlyException(L("ResourceNotFound{0}", tidKey.Key));
                        tidKey.Id = targetResource.Id;
                    }

                    // Projection entries per join are added as in AppList, which keeps the
                    // composed SELECT valid.
                    if (buildObject)
                    {
                        if (tidKey.IsDynamic)
                            jsonBuildObject += $", '{tidKeyAs}', \"{tidKeyAs}\".\"{DynamicEntityProperties.Document}\" || jsonb_build_object('id', \"{tidKeyAs}\".\"Id\")";
                        else
                            jsonBuildObject += ", " + CommonHelper.GetJonBuildObjectInsideJoin(tidKey.Key, tidKeyAs);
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
                            if (sidKeyAs.Equals(mainkeyAs))
                                joins += JoinQueryBuilder.JoinQueryBuilder_TargetIsDynamicSourceIsAppInstance(TenantId, tidKey.Id.Value, tidKeyAs, sidKeyAs, join, extraJoinQuery);
                            else
                                joins += JoinQueryBuilder.JoinQueryBuilder_TargetIsDynamicSourceIsDynamic(TenantId, tidKey.Id.Value, sidKey.Id.Value, tidKeyAs, sidKeyAs, join, extraJoinQuery);
                        }
                        else
                            joins += JoinQueryBuilder.JoinQueryBuilder_TargetIsDynamicSourceIsMapped(TenantId, tidKey.Id.Value, tidKeyAs, sidKeyAs, join, extraJoinQuery);
                    }
                    else
                    {
                        if (sidKeyAs.Equals(mainkeyAs))
                        {
                            joins += AppJoinQueryBuilder.JoinQueryBuilder_TargetIsMappedSourceApp(TenantId, tidKey.Key, tidKeyAs, sidKeyAs, join, extraJoinQuery);
                        }
                        else
                        {
                            if (sidKey.IsDynamic)
                                joins += JoinQueryBuilder.JoinQueryBuilder_TargetIsMappedSourceIsDynamic(TenantId, sidKey.Id.Value, tidKey.Key, tidKeyAs, sidKeyAs, join, extraJoinQuery);
                            else
                                joins += JoinQueryBuilder.JoinQueryBuilder_TargetIsMappedSourceIsMapped(TenantId, tidKey.Key, tidKeyAs, sidKey.Key, sidKeyAs, join, extraJoinQuery);
                        }
                    }
                }
            }

            joins += $" INNER JOIN \"{ResourceConst.WorkflowProcessInstance}\" as \"{processInstanceAsKey.Key}\" on \"{processInstanceAsKey.Key}\".\"{DynamicEntityProperties.AppInstanceId}\" = \"{mainkeyAs}\".\"{DynamicEntityProperties.Id}\" ";

            // Same OU join and parameter as in AppList and AppsCount.
            if (input.OuId.HasValue)
            {
                // OU bilgisini de JSON'dan okuyabilmek için
                string ouUserIdJsonField = string.IsNullOrWhiteSpace(input.OuIdField)
                    ? "assignedUserId"// default
                    : input.OuIdField.Trim();

                if (!joins.Contains("\"AbpUserOrganizationUnits\" AS \"userOu\""))
                {
                    parameters.Add(new NpgsqlParameter("p_ou_user_field", ouUserIdJsonField));
                    joins += $@"
                            INNER JOIN ""{DynamicEntityProperties.AbpUserOrganizationUnits}"" AS ""userOu""
                                ON ""userOu"".""UserId"" = (
                                    CASE
                                        WHEN (""{mainkeyAs}"".""{DynamicEntityProperties.Document}""->>@p_ou_user_field) ~ '^\d+$'
                                        THEN (""{mainkeyAs}"".""{DynamicEntityProperties.Document}""->>@p_ou_user_field)::bigint
                                        ELSE NULL
                                    END
                                )
                                AND ""userOu"".""OrganizationUnitId"" = {input.OuId.Value}
                        ";
                }
            }


            string columns = string.Empty;
            Dictionary<string, string> aggrColumns = new();
            if (!buildObject)
                columns = ColumnBuilder.ColumnBuild(input.Columns, tableNames, ref aggrColumns);

            string groupsInSelect = string.Empty;
            string groupQuery = string.Empty;
            if (input.Group != null && input.Group.Count > 0)
            {
                groupsInSelect = GroupBuilder.GroupBuild(input.Group, tableNames, out groupQuery);
                if (string.IsNullOrEmpty(columns))
                    columns = groupsInSelect;
                else
                    columns = columns + "," + groupsInSelect;
                buildObject = false;
                groupQuery = " GROUP BY " + groupQuery;
            }

            // As in Apps, activities are appended to both strings, and buildObject decides which
            // one is used.
            if (input.IncludeActivities.HasValue && input.IncludeActivities.Value)
            {
                string activitySelectQuery = CommonHelper.GetJonBuildObjectActivities(activityInstanceAs, appCode);
                jsonBuildObject += ", " + activitySelectQuery;
                columns += "," + activitySelectQuery;
            }

            if (buildObject) jsonBuildObject += ")";

            string selectQuery = "SELECT ";
            if (buildObject)
                selectQuery += jsonBuildObject + $" AS \"{DynamicEntityProperties.Document}\" FROM ";
            else
                selectQuery += $"jsonb_build_object({columns}) AS \"{DynamicEntityProperties.Document}\" FROM ";

            string where;
            if (!TenantId.HasValue)
                where = $" WHERE \"{mainkeyAs}\".\"{DynamicEntityProperties.TenantId}\" IS NULL AND \"{mainkeyAs}\".\"IsDeleted\"=false ";
            else
                where = $" WHERE \"{mainkeyAs}\".\"{DynamicEntityProperties.TenantId}\"={TenantId} AND \"{mainkeyAs}\".\"IsDeleted\"=false ";

            if (!string.IsNullOrEmpty(input.Key))
            {
                where += $"AND \"{mainkeyAs}\".\"{DynamicEntityProperties.AppCode}\"=@p_app_code";
                parameters.Add(new NpgsqlParameter("p_app_code", appCode));
            }
            if (input.ProcessState.HasValue)
                where += $" AND \"{processInstanceAsKey.Key}\".\"{DynamicEntityProperties.ProcessState}\" = {(int)input.ProcessState.Value} ";
            if (input.ParticipantUserId.HasValue)
                where += $" AND \"{mainkeyAs}\".\"Id\" IN (SELECT \"{DynamicEntityProperties.AppInstanceId}\" FROM \"{ResourceConst.WorkflowTasks}\" WHERE \"{ResourceConst.WorkflowTasks}\".\"{DynamicEntityProperties.CreatorUserId}\" = {input.ParticipantUserId}  ) ";
            selectQuery += $"\"{ResourceConst.WorkflowAppInstance}\" AS \"{mainkeyAs}\"";

            string filter = string.Empty;
            if (input.Filter != null && input.Filter.Length > 0)
            {
                var filterQuery = FilterBuilder.Convert(input.Filter, tableNames, aggrColumns, false, mainkeyAs: mainkeyAs, filterParams: ref parameters);
                if (!string.IsNullOrWhiteSpace(filterQuery)) filter = " AND (" + filterQuery + ")";
            }
            if (input.Query != null && input.Query.Rules != null && input.Query.Rules.Count > 0)
            {
                var filterQuery = FilterQueryBuilder.Convert(input.Query, tableNames, ref parameters);
                filter += $" AND ({filterQuery})";
            }

            string orderBy = string.Empty;
            if (input.Sort != null && input.Sort.Count > 0)
            {
                bool first = true;
                foreach (var sortString in input.Sort)
                {
                    if (first) orderBy = "ORDER BY ";
                    else orderBy += ",";
                    orderBy += SortBuilder.Convert(sortString, tableNames);
                    first = false;
                }
            }

            // The command keeps ORDER BY, which does not change how many rows the composed count
            // sees.
            string command = $"{selectQuery} {joins} {where} {filter} {groupQuery} {orderBy}";
            var contextQuery = DbContext.DynamicEntitiesQuery.FromSqlRaw(command, parameters.ToArray());
            // CountAsync wraps the raw SQL in a COUNT query; when grouping is used, it counts
            // groups.
            return await contextQuery.CountAsync();
        });
    }

    /// <summary>
    /// Builds the same query as Apps, including the full-document default projection and EF Core's
    /// composed count, and returns the same row type.
    /// </summary>
    public async Task<PagedResultDto<DynamicEntityQuery>> AppsOld(AppInput input)
    {
        return await _unitOfWorkManager.WithUnitOfWorkAsync(async () =>
        {
            string inputStr = JsonConvert.SerializeObject(input, Newtonsoft.Json.Formatting.Indented);
            var parameters = new List<NpgsqlParameter>();
            var TenantId = _unitOfWorkManager.Current.GetTenantId();
            string key = input.Key ?? ResourceConst.WorkflowAppInstance;
            string appCode = CommonHelper.GetAlternateTableName(key, out string mainkeyAs);
            string activityInstanceAs = "processActivity";
            string processInstanceAs = "process";

            ResourceKey mainKey = new()
            {
                IsDynamic = true,
                TableName = ResourceConst.WorkflowAppInstance,
                Key = mainkeyAs,
            };
            ResourceKey processInstanceAsKey = new()
            {
                IsDynamic = false,
                TableName = ResourceConst.WorkflowProcessInstance,
                Key = processInstanceAs,

            };
            ResourceKey activityInstanceAsKey = new()
            {
                IsDynamic = false,
                TableName = ResourceConst.WorkflowActivityInstance,
                Key = activityInstanceAs
            };

            var tableNames = new Dictionary<string, ResourceKey>
            {
                { mainkeyAs, mainKey },
                {activityInstanceAs,activityInstanceAsKey},
                {processInstanceAs,processInstanceAsKey}
            };

            bool buildObject = false;
            string jsonBuildObject = string.Empty;
            if (input.Columns == null || input.Columns.Count == 0)
            {
                // Same default projection as Apps: full document merged with metadata, with the
                // outer object left open for join entries.
                jsonBuildObject = $@"
                            jsonb_build_object (
                                '{mainkeyAs}',""{mainkeyAs}"".""{DynamicEntityProperties.Document}"" || 
                                    jsonb_build_object('id', ""{mainkeyAs}"".""Id"")||
                                    jsonb_build_object('appCode', ""{mainkeyAs}"".""{DynamicEntityProperties.AppCode}"")||
                                    jsonb_build_object('CreationTime', ""{mainkeyAs}"".""{DynamicEntityProperties.CreationTime}"")||
                                    jsonb_build_object('CreatorUserId', ""{mainkeyAs}"".""{DynamicEntityProperties.CreatorUserId}"")||
                                    jsonb_build_object('LastModificationTime', ""{mainkeyAs}"".""{DynamicEntityProperties.LastModificationTime}"")||
                                    jsonb_build_object('LastModifierUserId', ""{mainkeyAs}"".""{DynamicEntityProperties.LastModifierUserId}""),
                                'process',
                                    jsonb_build_object('id', ""{processInstanceAsKey.Key}"".""{DynamicEntityProperties.Id}"") || 
                                    jsonb_build_object('processGuid', ""{processInstanceAsKey.Key}"".""ProcessGuid"") || 
                                    jsonb_build_object('processState', ""{processInstanceAsKey.Key}"".""ProcessState"") || 
                                    jsonb_build_object('appName', ""{processInstanceAsKey.Key}"".""AppName"") || 
                                    jsonb_build_object('version', ""{processInstanceAsKey.Key}"".""Version""
                            )";
                buildObject = true;
            }
            var joins = String.Empty;
            if (input.Joins != null && input.Joins.Count > 0)
            {
                tableNames = await PrepareTableNames(input.Joins, tableNames);
                // Logs the resolved alias map before joins are built.
                foreach (var tableName in tableNames)
                {
                    Logger.Info("tableName.Key:" + tableName.Key);
                    Logger.Info("tableName.Value.Key:" + tableName.Value.Key);
                    Logger.Info("tableName.Value.TableName:" + tableName.Value.TableName);
                }

                foreach (var join in input.Joins)
                {
                    string tidKeyAs = CommonHelper.GetKeyAs(join.Tid);
                    string sidKeyAs = CommonHelper.GetKeyAs(join.Sid);

                    var tidKey = tableNames[tidKeyAs];
                    var sidKey = tableNames[sidKeyAs];


                    Logger.Info("mainkeyAs:" + mainkeyAs);
                    Logger.Info("sidKey.Key:" + sidKey.Key);
                    Logger.Info("tidKey.Key:" + tidKey.Key);
                    Logger.Info("join source is: IsDynamic:" + sidKey.IsDynamic);
                    Logger.Info("target is dynamic:" + tidKey.IsDynamic);

                    if (sidKey.Id == null && sidKey.IsDynamic && !sidKey.Key.Equals(mainkeyAs))
                    {
                        var sourceResource = await _resourceDefinitionManager.GetByKeyAsync(sidKey.Key) ?? throw new UserFriendlyException(L("ResourceNotFound{0}", sidKey.Key));
                        sidKey.Id = sourceResource.Id;
                    }
                    if (tidKey.Id == null && tidKey.IsDynamic)
                    {
                        var targetResource = await _resourceDefinitionManager.GetByKeyAsync(tidKey.Key) ?? throw new UserFriendlyException(L("ResourceNotFound{0}", tidKey.Key));
                        tidKey.Id = targetResource.Id;

                    }

                    if (buildObject)
                    {
                        if (tidKey.IsDynamic)
                            jsonBuildObject += $", '{tidKeyAs}', \"{tidKeyAs}\".\"{DynamicEntityProperties.Document}\" || jsonb_build_object('id', \"{tidKeyAs}\".\"Id\")";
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
                    // Join shape selection is identical to Apps, including checking the main alias
                    // before IsDynamic when the target is mapped.
                    if (tidKey.IsDynamic)
                    {
                        if (sidKey.IsDynamic)
                        {
                            if (sidKeyAs.Equals(mainkeyAs))
                                joins += JoinQueryBuilder.JoinQueryBuilder_TargetIsDynamicSourceIsAppInstance(TenantId, tidKey.Id.Value, tidKeyAs, sidKeyAs, join, extraJoinQuery);
                            else
                                joins += JoinQueryBuilder.JoinQueryBuilder_TargetIsDynamicSourceIsDynamic(TenantId, tidKey.Id.Value, sidKey.Id.Value, tidKeyAs, sidKeyAs, join, extraJoinQuery);


                        }
                        else
                            joins += JoinQueryBuilder.JoinQueryBuilder_TargetIsDynamicSourceIsMapped(TenantId, tidKey.Id.Value, tidKeyAs, sidKeyAs, join, extraJoinQuery);

                    }
                    else
                    {
                        if (sidKeyAs.Equals(mainkeyAs))
                        {
                            joins += AppJoinQueryBuilder.JoinQueryBuilder_TargetIsMappedSourceApp(TenantId, tidKey.Key, tidKeyAs, sidKeyAs, join, extraJoinQuery);
                        }
                        else
                        {
                            if (sidKey.IsDynamic)
                            {
                                Logger.Info("target is static source is dynamic.. this should print" + sidKey.Id);
                                joins += JoinQueryBuilder.JoinQueryBuilder_TargetIsMappedSourceIsDynamic(TenantId, sidKey.Id.Value, tidKey.Key, tidKeyAs, sidKeyAs, join, extraJoinQuery);
                            }
                            else
                            {
                                joins += JoinQueryBuilder.JoinQueryBuilder_TargetIsMappedSourceIsMapped(TenantId, tidKey.Key, tidKeyAs, sidKey.Key, sidKeyAs, join, extraJoinQuery);

                            }

                        }
                    }
                }
            }
            // Process-instance join appended last, as in the other methods.
            joins += $" INNER JOIN \"{ResourceConst.WorkflowProcessInstance}\" as \"{processInstanceAsKey.Key}\" on \"{processInstanceAsKey.Key}\".\"{DynamicEntityProperties.AppInstanceId}\" = \"{mainkeyAs}\".\"{DynamicEntityProperties.Id}\" ";
            string columns = string.Empty;
            Dictionary<string, string> aggrColumns = new();
            if (!buildObject)
            {
                columns = ColumnBuilder.ColumnBuild(input.Columns, tableNames, ref aggrColumns);
            }
            string groupsInSelect = string.Empty;
            string groupQuery = string.Empty;
            // Grouping overrides the default projection here as well, selecting only column and
            // group expressions.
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
            if (input.IncludeActivities.HasValue && input.IncludeActivities.Value)
            {
                string activitySelectQuery = CommonHelper.GetJonBuildObjectActivities(activityInstanceAs, appCode);
                jsonBuildObject += ", " + activitySelectQuery;
                columns += "," + activitySelectQuery;
            }
            // Closes the open outer object; only used when buildObject is still true.
            jsonBuildObject += ")";
            string selectQuery = "SELECT ";
            if (buildObject)
            {
                selectQuery += jsonBuildObject + $" AS \"{DynamicEntityProperties.Document}\" FROM ";
            }
            else
                selectQuery += $"jsonb_build_object({columns}) AS \"{DynamicEntityProperties.Document}\" FROM ";
            string where;
            if (!TenantId.HasValue)
                where = $" WHERE \"{mainkeyAs}\".\"{DynamicEntityProperties.TenantId}\" IS NULL AND \"{mainkeyAs}\".\"IsDeleted\"=false ";
            else
                where = $" WHERE \"{mainkeyAs}\".\"{DynamicEntityProperties.TenantId}\"={TenantId} AND \"{mainkeyAs}\".\"IsDeleted\"=false ";

            if (!string.IsNullOrEmpty(input.Key))
            {
                where += $"AND \"{mainkeyAs}\".\"{DynamicEntityProperties.AppCode}\"=@p_app_code";
                parameters.Add(new NpgsqlParameter("p_app_code", appCode));
            }
            if (input.ProcessState.HasValue)
                where += $" AND \"{processInstanceAsKey.Key}\".\"{DynamicEntityProperties.ProcessState}\" = {(int)input.ProcessState.Value} ";
            if (input.ParticipantUserId.HasValue)
                where += $" AND \"{mainkeyAs}\".\"Id\" IN (SELECT \"{DynamicEntityProperties.AppInstanceId}\" FROM \"{ResourceConst.WorkflowTasks}\" WHERE \"{ResourceConst.WorkflowTasks}\".\"{DynamicEntityProperties.CreatorUserId}\" = {input.ParticipantUserId}  ) ";
            selectQuery += $"\"{ResourceConst.WorkflowAppInstance}\" AS \"{mainkeyAs}\"";
            string filter = string.Empty;
            if (input.Filter != null && input.Filter.Length > 0)
            {
                var filterQuery = FilterBuilder.Convert(input.Filter, tableNames, aggrColumns, false, mainkeyAs: mainkeyAs, filterParams: ref parameters);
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
            string orderBy = string.Empty;
            if (input.Sort != null && input.Sort.Count > 0)
            {
                bool first = true;
                foreach (var sortString in input.Sort)
                {
                    if (first)
                        orderBy = "ORDER BY ";
                    else
                        orderBy += ",";
                    orderBy += SortBuilder.Convert(sortString, tableNames);
                    first = false;
                }
            }
            // Same assembly order as Apps: select with FROM, joins, where, filters, group and
            // sort.
            string command = $"{selectQuery} {joins} {where} {filter} {groupQuery} {orderBy}";
            foreach (var param in parameters)
            {
                Logger.Info("param:" + param.ParameterName + "=" + param.Value);
            }
            Logger.Info("command app command:22:>" + command);
            var contextQuery = DbContext.DynamicEntitiesQuery.FromSqlRaw(command, parameters.ToArray());
            // Synchronous composed count followed by the paged read, both running the same raw
            // SQL.
            var resourceCount = contextQuery.Count();
            var resources = await contextQuery.Skip(input.Skip).Take(input.Take).ToListAsync();
            return new PagedResultDto<DynamicEntityQuery>(
                   resourceCount, resources
               );
        });
    }
    /// <summary>
    /// Adds every join's source and target alias to the map, resolving a dynamic key's definition
    /// Id when it is absent, and returns the same dictionary it received. An alias already present
    /// is kept unchanged, so the preset main, process and activity entries are never replaced and a
    /// table joined twice is registered once.
    /// </summary>
    private async Task<Dictionary<string, ResourceKey>> PrepareTableNames(List<ResourceJoin> joins, Dictionary<string, ResourceKey> tableNames)
    {
        foreach (var join in joins)
        {
            // GetKey builds the ResourceKey and reports its alias. The alias, not the key, decides
            // whether an entry counts as a duplicate.
            var sidKey = CommonHelper.GetKey(join.Sid, out string sidKeyAs);
            if (!tableNames.ContainsKey(sidKeyAs))
            {
                // Resolving here lets the join loop usually find Id already set. GetByKeyAsync
                // returning null aborts with ResourceNotFound before any SQL is built.
                if (sidKey.IsDynamic && sidKey.Id == null)
                {
                    var sourceResource = await _resourceDefinitionManager.GetByKeyAsync(sidKey.Key) ?? throw new UserFriendlyException(L("ResourceNotFound{0}", sidKey.Key));
                    sidKey.Id = sourceResource.Id;
                }
                tableNames.Add(sidKeyAs, sidKey);
            }

            // The target is handled after the source, so a join whose target alias equals its
            // source alias registers only the source entry.
            var tidKey = CommonHelper.GetKey(join.Tid, out string tidKeyAs);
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
        // The returned dictionary is the caller's own instance, now holding the added aliases.
        return tableNames;
    }
    
    /// <summary>
    /// Produces a single-parameter SQL expression that returns jsonb:
    ///
    /// jsonb_strip_nulls(
    ///   jsonb_build_object(
    ///     'id', "T"."Id",
    ///     'k1', "T"."Document"->'k1',
    ///     'k2', "T"."Document"->'k2'
    ///   )
    /// )
    /// </summary>
    private static string BuildSlimProcessAppDataJson(string mainkeyAs, IEnumerable<string> keys)
    {
        // Fixed entries come first: id, app code and audit columns read from the row itself, so
        // they are present whatever the form defines.
        var parts = new List<string>
        {
            $"'id', \"{mainkeyAs}\".\"{nameof(Entity.Id)}\"",
            $"'appCode', \"{mainkeyAs}\".\"{DynamicEntityProperties.AppCode}\"",
            $"'CreationTime', \"{mainkeyAs}\".\"{DynamicEntityProperties.CreationTime}\"",
            $"'CreatorUserId', \"{mainkeyAs}\".\"{DynamicEntityProperties.CreatorUserId}\"",
            $"'LastModificationTime', \"{mainkeyAs}\".\"{DynamicEntityProperties.LastModificationTime}\"",
            $"'LastModifierUserId', \"{mainkeyAs}\".\"{DynamicEntityProperties.LastModifierUserId}\""
        };

        // Each form key reads the same-named top-level document property with ->, which keeps its
        // JSON type. Single quotes are doubled for the SQL literal, so o'k becomes 'o''k'. A form
        // key named id comes after the fixed id, and jsonb keeps the last value for a duplicate
        // key, so the document's value wins.
        foreach (var k in keys)
        {
            var literal = k.Replace("'", "''");
            parts.Add($"'{literal}', \"{mainkeyAs}\".\"{DynamicEntityProperties.Document}\"->'{literal}'");
        }

        // All pairs go into a single jsonb_build_object call, in list order.
        string inner = "jsonb_build_object(" + string.Join(", ", parts) + ")";
        // jsonb_strip_nulls drops keys whose value is null, so a form field absent from a
        // document, a JSON null stored in it, or a null LastModifierUserId is left out instead of
        // returned as null.
        return "jsonb_strip_nulls(" + inner + ")";
    }
}
