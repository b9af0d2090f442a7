/*
 * Builds and runs one paged raw PostgreSQL query over a main resource. The main resource is either
 * the shared dynamic-entity table filtered by definition id, or a mapped table named directly. It
 * is always inner-joined to the tenants table and optionally to further resources. GlobalResources
 * assembles the SQL as strings in order: projection, joins, WHERE, GROUP BY, HAVING and ORDER BY.
 * Filter builders append their Npgsql parameters to one shared list. The same SQL is then run once
 * as a wrapped count and once with Skip/Take for the page. An alias-to-ResourceKey map, seeded
 * with the main and tenant aliases and extended by PrepareTableNames from the joins, is handed to
 * every builder so selectors can refer to any alias.
 */
using Abp.Dependency;
using Abp.Domain.Repositories;
using Abp.Domain.Uow;
using Abp.EntityFrameworkCore;
using Abp.UI;
using Newtonsoft.Json;
using Bpm.DynamicQL.InputDto;
using Bpm.DynamicQL.QueryBuilder;
using Bpm.DynamicQL.QueryBuilder.Dto;
using Bpm.DynamicQL.Utils;
using System.Text;
using Bpm.EntityFrameworkCore;
using Newtonsoft.Json.Linq;
using Microsoft.EntityFrameworkCore;
using Bpm.Resources.Cache;
using Bpm.Resource;
using Npgsql;
using Bpm.Resources;
using Abp.Json;
using Bpm.Common;
using Abp.Application.Services.Dto;
using Bpm.MultiTenancy;
namespace Bpm.DynamicQL.GlobalResources
{
    public class GlobalResourcesQueryManager : BpmDomainServiceBase, ITransientDependency
    {

        private readonly IDbContextProvider<BpmDbContext> _dbContextProvider;
        private readonly IUnitOfWorkManager _unitOfWorkManager;
        private readonly IResourceManager _resourceManager;
        private readonly IResourceDefinitionManager _resourceDefinitionManager;
        /// <summary>
        /// Null when the setting is absent, not a number, or not positive. The value is passed
        /// unchanged to DbCommandTimeoutScope for each query.
        /// </summary>
        private readonly int? _resourceQueryCommandTimeoutSeconds;
        public GlobalResourcesQueryManager(
            IDbContextProvider<BpmDbContext> dbContextProvider,
            IUnitOfWorkManager unitOfWorkManager,
            IResourceManager resourceManager,
            IResourceDefinitionManager resourceDefinitionManager,
            Bpm.Configuration.IAppConfigurationAccessor appConfigurationAccessor)

        {
            _dbContextProvider = dbContextProvider;
            _unitOfWorkManager = unitOfWorkManager;
            _resourceManager = resourceManager;
            _resourceDefinitionManager = resourceDefinitionManager;
            _resourceQueryCommandTimeoutSeconds = ResolveResourceQueryCommandTimeoutSeconds(appConfigurationAccessor);
        }

        /// <summary>
        /// Resolved through the provider on every access, so it returns the context of the current
        /// unit of work.
        /// </summary>
        private BpmDbContext DbContext => _dbContextProvider.GetDbContext();

        /// <summary>
        /// Runs entirely inside a unit of work. Both the count and the page query are executed
        /// inside it, under the same timeout scope, which is disposed when the lambda returns.
        /// </summary>
        public async Task<PagedResultDto<JObject>> GlobalResources(ResourceQueryInput input)
        {
            return await _unitOfWorkManager.WithUnitOfWorkAsync(async () =>
            {
                using var timeoutScope = new DbCommandTimeoutScope(DbContext.Database, _resourceQueryCommandTimeoutSeconds);
                string inputStr = JsonConvert.SerializeObject(input, Formatting.Indented);
                // This one list is passed by ref to every filter builder, so placeholders and
                // values from join rules, filters and queries accumulate together and are all
                // supplied to both SQL commands.
                List<NpgsqlParameter> parameters = new List<NpgsqlParameter>();
                int? TenantId = _unitOfWorkManager.Current.GetTenantId();
                if (input.Key == null)
                    throw new UserFriendlyException("Please specify resource key");

                // Parses the key and outputs the alias the main table is known by in all generated
                // SQL.
                var mainKey = CommonHelper.GetKey(input.Key, out var mainkeyAs);
                var tableNames = new Dictionary<string, ResourceKey>
                {
                    { mainkeyAs,mainKey}
                };
                // A dynamic main resource needs its definition id for the WHERE clause and for the
                // joins. An unknown key throws ResourceNotFound.
                if (mainKey.IsDynamic)
                {
                    ResourceDefinitionCacheItem mainResource = await _resourceDefinitionManager.GetByKeyAsync(mainKey.Key) ??
                               throw new UserFriendlyException(L("ResourceNotFound{0}", mainKey.Key));
                    mainKey.Id = mainResource.Id;
                    tableNames[mainkeyAs] = mainKey;

                }

                // Registers the tenants table under the tenant alias, so columns and filters can
                // address tenant fields. The FROM clause always inner-joins it.
                var tenantKey = new ResourceKey()
                {
                    Key = TablesNames.AbpTenants,
                    IsDynamic = false
                };
                var tenantAs = SqlSequences.tenantAs;
                tableNames.Add(tenantAs, tenantKey);

                // No requested columns means whole-record projection: each row becomes a JSON
                // object keyed by table alias.
                bool buildObject = false;
                string jsonBuildObject = string.Empty;
                if (input.Columns == null || input.Columns.Count == 0)
                {
                    // The main document is merged with its id and audit fields, with times shifted
                    // to UTC. The outer jsonb_build_object call is left open here, so joined
                    // targets can append more alias/value pairs before the closing parenthesis is
                    // added further down.
                    if (mainKey.IsDynamic)
                        jsonBuildObject = $@"
                            jsonb_build_object('{mainkeyAs}', ""{mainkeyAs}"".""{ColumnNames.Document}"" 
                            || jsonb_build_object('id', ""{mainkeyAs}"".""Id"")
                            || jsonb_build_object('CreationTime', ""{mainkeyAs}"".""{ColumnNames.CreationTime}"" AT TIME ZONE 'UTC')
                            || jsonb_build_object('CreatorUserId', ""{mainkeyAs}"".""{ColumnNames.CreatorUserId}"")
                            || jsonb_build_object('LastModifierUserId', ""{mainkeyAs}"".""{ColumnNames.LastModifierUserId}"")
                            || jsonb_build_object('LastModificationTime', ""{mainkeyAs}"".""{ColumnNames.LastModificationTime}""  AT TIME ZONE 'UTC')";
                    else
                    {
                        jsonBuildObject = CommonHelper.GetJonBuildObject(mainKey.Key, mainkeyAs) + jsonBuildObject;
                    }
                    buildObject = true;

                }

                string joins = string.Empty;
                if (input.Joins != null && input.Joins.Count > 0)
                {
                    // Every join alias is registered, with ids resolved, before any join SQL is
                    // built. A join's own filter can therefore refer to aliases introduced by
                    // later joins.
                    tableNames = await PrepareTableNames(input.Joins, tableNames);
                    foreach (var tablename in tableNames)
                    {
                        Logger.Info("tableNames:Key:" + tablename.Key);
                        Logger.Info("tablename.Value.IsDynamic:" + tablename.Value.IsDynamic);
                        Logger.Info("tablename.Value.ColumnName:" + tablename.Value.ColumnName);
                        Logger.Info("tablename.Value.TableName:" + tablename.Value.TableName);
                        Logger.Info("tablename.Value.Key:" + tablename.Value.Key);
                        Logger.Info("-------------");
                    }
                    foreach (var join in input.Joins)
                    {
                        var tidKeyAs = CommonHelper.GetKeyAs(join.Tid);
                        var sidKeyAs = CommonHelper.GetKeyAs(join.Sid);
                        ResourceKey tidKey = tableNames[tidKeyAs];
                        ResourceKey sidKey = tableNames[sidKeyAs];
                        // Fills a definition id that is still missing, for example on an entry
                        // that PrepareTableNames did not add because its alias was already
                        // present.
                        if (sidKey.Id == null && sidKey.IsDynamic)
                        {
                            ResourceDefinitionCacheItem sourceResource = await _resourceDefinitionManager.GetByKeyAsync(sidKey.Key) ??
                                   throw new UserFriendlyException(L("ResourceNotFound{0}", sidKey.Key));
                            sidKey.Id = sourceResource.Id;
                        }
                        if (tidKey.Id == null && tidKey.IsDynamic)
                        {
                            ResourceDefinitionCacheItem targetResource = await _resourceDefinitionManager.GetByKeyAsync(tidKey.Key) ??
                                   throw new UserFriendlyException(L("ResourceNotFound{0}", tidKey.Key));
                            tidKey.Id = targetResource.Id;
                        }
                        // In whole-record mode, each join target adds a pair keyed by its alias to
                        // the open outer object. A dynamic target contributes its document merged
                        // with id and audit fields, and a mapped target uses the static-column
                        // helper.
                        if (buildObject)
                        {
                            if (tidKey.IsDynamic)
                                jsonBuildObject += $", '{tidKeyAs}', \"{tidKeyAs}\".\"{ColumnNames.Document}\" " +
                                $@"        || jsonb_build_object('id', ""{tidKeyAs}"".""Id"", 
                                                              'CreationTime', ""{tidKeyAs}"".""CreationTime"" AT TIME ZONE 'UTC',
                                                              'CreatorUserId', ""{tidKeyAs}"".""CreatorUserId"",
                                                              'LastModifierUserId', ""{tidKeyAs}"".""LastModifierUserId"",
                                                              'LastModificationTime', ""{tidKeyAs}"".""LastModificationTime"" AT TIME ZONE 'UTC')";
                            else
                            {
                                var staticColumns = CommonHelper.GetJonBuildObjectInsideJoin(tidKey.Key, tidKeyAs);
                                jsonBuildObject += ", " + staticColumns;
                            }
                        }
                        string extraJoinQuery = string.Empty;
                        // A join's own rules become an extra ON condition ANDed to the join. Their
                        // parameters go into the shared list.
                        if (join.Query != null && join.Query.Rules != null && join.Query.Rules.Count > 0)
                        {
                            StringBuilder joinQuery = FilterQueryBuilder.Convert(join.Query, tableNames, ref parameters);
                            extraJoinQuery = $" AND ({joinQuery})";
                        }
                        // One of four join builders is chosen by whether the target and the source
                        // are dynamic. Dynamic sides are passed by definition id, which must
                        // already be set above, and mapped sides by table key. The tenant id is
                        // passed to every variant.
                        if (tidKey.IsDynamic)
                        {
                            if (sidKey.IsDynamic)
                                joins += JoinQueryBuilder.JoinQueryBuilder_TargetIsDynamicSourceIsDynamic(TenantId, tidKey.Id.Value, sidKey.Id.Value, tidKeyAs, sidKeyAs, join, extraJoinQuery);
                            else
                                joins += JoinQueryBuilder.JoinQueryBuilder_TargetIsDynamicSourceIsMapped(TenantId, tidKey.Id.Value, tidKeyAs, sidKeyAs, join, extraJoinQuery);
                        }
                        else
                        {

                            if (sidKey.IsDynamic)
                            {
                                Logger.Info("We have JoinQueryBuilder_TargetIsMappedSourceIsDynamic..");
                                joins += JoinQueryBuilder.JoinQueryBuilder_TargetIsMappedSourceIsDynamic(TenantId, sidKey.Id.Value, tidKey.Key, tidKeyAs, sidKeyAs, join, extraJoinQuery);
                                Logger.Info("joins" + joins);
                            }
                            else
                            {
                                joins += JoinQueryBuilder.JoinQueryBuilder_TargetIsMappedSourceIsMapped(TenantId, tidKey.Key, tidKeyAs, sidKey.Key, sidKeyAs, join, extraJoinQuery);
                            }
                        }
                    }
                }

                string columns = string.Empty;
                Dictionary<string, string> aggrColumns = new Dictionary<string, string>();
                // Explicit columns are built only outside whole-record mode. ColumnBuilder records
                // aggregate columns in aggrColumns, which later decides how the filter is split
                // between WHERE and HAVING.
                if (!buildObject)
                {
                    columns = ColumnBuilder.ColumnBuild(input.Columns, tableNames, ref aggrColumns);
                    Logger.Info("columns:" + columns);
                }
                string groupsInSelect = string.Empty;
                string groupQuery = string.Empty;
                // Group columns are appended to the projection. With no explicit columns, the
                // DataField column or the group columns alone form the projection. Grouping always
                // switches off whole-record mode, so any pairs that joins added to jsonBuildObject
                // are not used.
                if (input.Group != null && input.Group.Count > 0)
                {
                    groupsInSelect = GroupBuilder.GroupBuild(input.Group, tableNames, out groupQuery);
                    if (string.IsNullOrEmpty(columns))
                    {
                        if (!string.IsNullOrWhiteSpace(input.DataField))
                        {
                            columns = ColumnBuilder.PopulateCommonColumn(input.DataField, tableNames);
                        }
                        else
                        {
                            columns = groupsInSelect;
                        }
                    }
                    else
                    {
                        columns = columns + "," + groupsInSelect;
                    }
                    buildObject = false;
                    groupQuery = " GROUP BY " + groupQuery;
                }
                // Closes the outer jsonb_build_object opened for whole-record mode. The string is
                // only used when buildObject is still true.
                jsonBuildObject += ")";
                string selectQuery = "SELECT ";
                // Whole-record rows are merged with a "tenant" object holding Id, Name and
                // TenancyName. The result is named as the document column, which is read back
                // through DocumentObject.
                if (buildObject)
                    selectQuery += $@"
                        {jsonBuildObject} 
                        || jsonb_build_object(
                                'tenant', 
                                jsonb_build_object(
                                    'Id', ""{tenantAs}"".""Id"",
                                    'Name', ""{tenantAs}"".""Name"",
                                    'TenancyName', ""{tenantAs}"".""TenancyName""
                                )
                            )
                         AS ""{ColumnNames.Document}"" FROM ";
                else
                    selectQuery += $"jsonb_build_object({columns}) AS \"{ColumnNames.Document}\" FROM ";
                // Soft-deleted main rows are always excluded. A dynamic main resource is further
                // limited to rows of its own definition id, which is written inline rather than as
                // a parameter.
                var where = $" WHERE \"{mainkeyAs}\".\"IsDeleted\"=false" + (mainKey.IsDynamic ?
                $@"
                             AND ""{mainkeyAs}"".""{ColumnNames.DynamicEntityDefinitionId}"" ={mainKey.Id} " : string.Empty);
                selectQuery += mainKey.IsDynamic ? $"\"{TablesNames.DynamicEntity}\" AS \"{mainkeyAs}\"" : $"\"{mainKey.Key}\" AS \"{mainkeyAs}\"";
                // Rows whose tenant is missing or soft-deleted are dropped by this inner join.
                selectQuery += $@"
                            INNER JOIN ""{TablesNames.AbpTenants}"" AS ""{tenantAs}"" 
                            ON ""{mainkeyAs}"".""{SqlSequences.TenantId}"" = ""{tenantAs}"".""{SqlSequences.Id}""
                            AND ""{tenantAs}"".""{SqlSequences.IsDeleted}"" = false";
                string filter = string.Empty;
                string havingFilter = string.Empty;
                // The same filter JSON is converted twice: once for the WHERE clause, and, when
                // aggregate columns exist, once with the HAVING flag set for conditions over
                // aggregates.
                if (input.Filter != null)
                {
                    string filterExpression = JsonConvert.SerializeObject(input.Filter);
                    Logger.Info("filterExpression" + filterExpression);
                    string filterQuery = FilterBuilder.Convert(filterExpression, tableNames, aggrColumns, false, mainkeyAs, ref parameters, Logger);
                    Logger.Info("filterQuery:" + filterQuery);
                    filterQuery = filterQuery.TrimEnd();
                    // Drops a dangling connective left by the builder. Example: "x = @p0 and"
                    // loses its last 3 characters, and "... or" loses its last 2.
                    if (filterQuery.EndsWith(" and") || filterQuery.EndsWith(" or"))
                    {
                        filterQuery = filterQuery.Substring(0, filterQuery.EndsWith("or") ? filterQuery.Length - 2 : filterQuery.Length - 3);
                    }
                    if (!string.IsNullOrWhiteSpace(filterQuery))
                    {
                        filter = " AND (" + filterQuery + ")";
                    }
                    if (aggrColumns.Count > 0)
                    {
                        havingFilter = FilterBuilder.Convert(filterExpression, tableNames, aggrColumns, true, mainkeyAs, ref parameters, Logger);
                        havingFilter = havingFilter.Trim();
                        if (havingFilter.EndsWith(" and") || havingFilter.EndsWith(" or"))
                        {
                            havingFilter = havingFilter.Substring(0, havingFilter.EndsWith("or") ? havingFilter.Length - 2 : havingFilter.Length - 3);
                        }
                    }
                }

                // Structured query rules are ANDed onto the WHERE filter after the plain filter.
                if (input.Query != null && input.Query.Rules != null && input.Query.Rules.Count > 0)
                {
                    Logger.Info("input query:" + input.Query);
                    StringBuilder filterQuery = FilterQueryBuilder.Convert(input.Query, tableNames, ref parameters);
                    Logger.Info("filterQuery:" + filterQuery);
                    filter += $" AND ({filterQuery})";
                }

                string orderBy = string.Empty;
                // Without grouping, every sort entry is converted. With grouping, only selectors
                // that are group columns are converted, the selector "count" sorts by count(*),
                // and all other entries are dropped.
                if (input.Sort != null && input.Sort.Count > 0)
                {
                    StringBuilder orderByBuilder = new StringBuilder(orderBy);
                    foreach (SortDto sortString in input.Sort)
                    {
                        if (string.IsNullOrEmpty(groupQuery) || GroupBuilder.IsSortColumnInGroup(sortString.Selector, input.Group))
                        {
                            if (orderByBuilder.Length > 0)
                            {
                                orderByBuilder.Append(',');
                            }
                            orderByBuilder.Append(SortBuilder.Convert(sortString, tableNames));
                        }
                        else
                        {
                            if (sortString.Selector == "count")
                            {
                                if (orderByBuilder.Length > 0) orderByBuilder.Append(',');
                                if (sortString.Desc)
                                {
                                    orderByBuilder.Append(" count(*) DESC");
                                }
                                else
                                {
                                    orderByBuilder.Append(" count(*) ");
                                }
                            }
                        }
                    }
                    if (orderByBuilder.Length > 0)
                    {
                        orderBy = "ORDER BY " + orderByBuilder.ToString();
                    }
                }
                // An ungrouped whole-record query with no sort is ordered by the main id, newest
                // first, so Skip/Take page over a fixed order.
                if (string.IsNullOrWhiteSpace(groupQuery) && string.IsNullOrEmpty(orderBy) && buildObject)
                    orderBy = $"ORDER BY \"{mainkeyAs}\".\"{ColumnNames.Id}\" DESC";

                string havingQuery = string.Empty;
                if (!string.IsNullOrEmpty(havingFilter))
                {
                    havingQuery = " HAVING " + havingFilter;
                }
                foreach (var param in parameters)
                {
                    Logger.Info("ParameterName:" + param.ParameterName);
                    Logger.Info("Value:" + param.Value);
                }
                // The parts are joined in SQL clause order. Empty parts only add spaces.
                string command = $"{selectQuery} {joins} {where} {filter} {groupQuery} {havingQuery} {orderBy}";
                string countCommand = $"{selectQuery} {joins} {where} {filter} {groupQuery} {havingQuery}";
                // The count reuses the query without ORDER BY and wraps it in a subquery, so a
                // grouped query counts groups rather than source rows.
                countCommand = "SELECT COUNT(*) FROM (" + countCommand + ") AS countQuery";

                Logger.Info("global resource command:" + command);
                var contextQuery = DbContext.DynamicEntitiesQuery.FromSqlRaw(command, parameters.ToArray());
                Logger.Info("countCommand:" + countCommand);
                var resourceCountQuery = DbContext.DynamicEntitiesCountQuery.FromSqlRaw(countCommand, parameters.ToArray());
                // The count runs first. If it returns no row, the total is 0.
                DynamicEntityQueryCount resourceCountQueryResult = await resourceCountQuery.FirstOrDefaultAsync();
                int resourceCount = 0;
                if (resourceCountQueryResult != null)
                {
                    resourceCount = resourceCountQueryResult.count;
                }
                // Skip and Take are applied on top of the raw SQL by EF Core, which composes the
                // query around it.
                var dynamicEntityQueries = await contextQuery.Skip(input.Skip).Take(input.Take).ToListAsync();
                var resources = dynamicEntityQueries.Select(deq => deq.DocumentObject).ToList();
                return new PagedResultDto<JObject>(resourceCount, resources);

            });
        }
        /// <summary>
        /// For each join, the source is processed and then the target. TryAdd keeps the first key
        /// registered under an alias, and only newly added dynamic keys without an id are looked
        /// up, throwing ResourceNotFound when unknown. The passed dictionary itself is updated and
        /// returned.
        /// </summary>
        private async Task<Dictionary<string, ResourceKey>> PrepareTableNames(List<ResourceJoin> joins, Dictionary<string, ResourceKey> tableNames)
        {
            foreach (var join in joins)
            {
                //check Source
                var sidKey = CommonHelper.GetKey(join.Sid, out string sidKeyAs);
                bool isTableAdded = tableNames.TryAdd(sidKeyAs, sidKey);
                if (isTableAdded)
                {
                    //if id does not exist and is dynamic
                    if (sidKey.IsDynamic && sidKey.Id is null)
                    {
                        ResourceDefinitionCacheItem sourceResource = await _resourceDefinitionManager.GetByKeyAsync(sidKey.Key) ??
                               throw new UserFriendlyException(L("ResourceNotFound{0}", sidKey.Key));
                        sidKey.Id = sourceResource.Id;
                    }
                }
                //check target
                var tidKey = CommonHelper.GetKey(join.Tid, out string tidKeyAs);
                isTableAdded = tableNames.TryAdd(tidKeyAs, tidKey);
                if (isTableAdded)
                {
                    //if id does not exist and is dynamic
                    if (tidKey.IsDynamic && tidKey.Id is null)
                    {
                        ResourceDefinitionCacheItem targetResource = await _resourceDefinitionManager.GetByKeyAsync(tidKey.Key) ??
                               throw new UserFriendlyException(L("ResourceNotFound{0}", tidKey.Key));
                        tidKey.Id = targetResource.Id;
                    }
                }
            }
            return tableNames;
        }

        /// <summary>
        /// Reads ResourceQuery:CommandTimeoutSeconds. For example, "30" gives 30, while a missing
        /// value, non-numeric text, 0 or a negative number gives null.
        /// </summary>
        private static int? ResolveResourceQueryCommandTimeoutSeconds(Bpm.Configuration.IAppConfigurationAccessor appConfigurationAccessor)
        {
            var configured = appConfigurationAccessor.Configuration["ResourceQuery:CommandTimeoutSeconds"];
            if (!int.TryParse(configured, out var parsed) || parsed <= 0)
            {
                return null;
            }

            return parsed;
        }
    }
}
