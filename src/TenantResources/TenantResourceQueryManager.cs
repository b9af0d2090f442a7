/*
 * Builds one raw PostgreSQL query over a resource and runs it, returning a page of JSON documents
 * together with the total row count. The resource is either the shared dynamic-entity table or a
 * mapped table, and every query left-joins the tenants table. The steps share three pieces of
 * state. The first is an alias-to-ResourceKey dictionary that each builder uses to resolve names.
 * The second is a parameter list that the filter builders extend by ref. The third is an
 * aggregate-column map that ColumnBuilder fills and FilterBuilder later reads to split WHERE from
 * HAVING. Because of this, the join aliases must be registered before the joins are rendered, and
 * the columns must be built before the filter.
 */
using Abp.Application.Services.Dto;
using Abp.Auditing;
using Abp.Dependency;
using Abp.Domain.Uow;
using Abp.EntityFrameworkCore;
using Abp.UI;
using Bpm.Configuration;
using Bpm.DynamicQL.Fields;
using Bpm.DynamicQL.InputDto;
using Bpm.DynamicQL.QueryBuilder.Dto;
using Bpm.EntityFrameworkCore;
using Bpm.Resources;
using Bpm.Resources.Cache;
using Bpm.DynamicQL.Utils;
using Bpm.Resource;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Npgsql;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Data;
using System.Linq;
using System.Linq.Expressions;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace Bpm.DynamicQL.TenantResources
{
    /// <summary>
    /// Runs inside a unit of work that it opens itself, and resolves the DbContext on demand from
    /// the provider. It is registered as transient, so each resolution gets its own instance.
    /// </summary>
    public class TenantResourceQueryManager : BpmDomainServiceBase, ITransientDependency
    {
        private readonly IDbContextProvider<BpmDbContext> _dbContextProvider;
        private readonly IUnitOfWorkManager _unitOfWorkManager;
        private readonly IResourceManager _resourceManager;
        private readonly IResourceDefinitionManager _resourceDefinitionManager;
        /// <summary>
        /// Holds a positive number of seconds read from configuration, or null when the setting is
        /// missing or not usable. It is handed to DbCommandTimeoutScope for each query.
        /// </summary>
        private readonly int? _resourceQueryCommandTimeoutSeconds;

        public TenantResourceQueryManager(
                    IDbContextProvider<BpmDbContext> dbContextProvider,
                    IUnitOfWorkManager unitOfWorkManager,
                    IResourceManager resourceManager,
                    IResourceDefinitionManager resourceDefinitionManager,
                    IAppConfigurationAccessor appConfigurationAccessor
            )
        {
            _dbContextProvider = dbContextProvider;
            _unitOfWorkManager = unitOfWorkManager;
            _resourceManager = resourceManager;
            _resourceDefinitionManager = resourceDefinitionManager;
            _resourceQueryCommandTimeoutSeconds = ResolveResourceQueryCommandTimeoutSeconds(appConfigurationAccessor);
        }

        /// <summary>
        /// Resolved through the provider on each access, so it returns the context of whatever unit
        /// of work is current at that moment.
        /// </summary>
        private BpmDbContext DbContext => _dbContextProvider.GetDbContext();

        /// <summary>
        /// Assembles SELECT, JOINs, WHERE, GROUP BY, HAVING and ORDER BY as strings, in that order.
        /// It then runs a count query and the paged query, and both use the same parameter list.
        /// </summary>
        public async Task<PagedResultDto<JObject>> TenantResources(ResourceQueryInput input)
        {
            return await _unitOfWorkManager.WithUnitOfWorkAsync(async () =>
            {
                // The scope lives until the lambda returns, so it covers both the count query and
                // the page query below.
                using var timeoutScope = new DbCommandTimeoutScope(DbContext.Database, _resourceQueryCommandTimeoutSeconds);
                string inputStr = JsonConvert.SerializeObject(input, Formatting.Indented);
                List<NpgsqlParameter> parameters = new List<NpgsqlParameter>();

                // Get TenantId from current UnitOfWork
                int? TenantId = _unitOfWorkManager.Current.GetTenantId();

                // Only a caller whose unit of work has no tenant can continue. Any tenant id,
                // including 0, is rejected.
                if (TenantId != null)
                {
                    throw new UserFriendlyException("YouCannotAccessTenantResources");
                }

                if (input.Key == null)
                    throw new UserFriendlyException("Please specify resource key");
                

                // GetKey returns the resource key and, through the out parameter, the SQL alias
                // used for the main table in every clause.
                var mainKey = CommonHelper.GetKey(input.Key, out string mainkeyAs);

                var tableNames = new Dictionary<string, ResourceKey>
                {
                    {mainkeyAs, mainKey }
                };

                // A dynamic resource needs its definition Id, because the WHERE clause filters the
                // shared table by DynamicEntityDefinitionId. An unknown key stops the request with
                // ResourceNotFound.
                if (mainKey.IsDynamic)
                {
                    
                    var mainResource = await _resourceDefinitionManager.GetByKeyAsync(mainKey.Key) ??
                        throw new UserFriendlyException(L("ResourceNotFound{0}", mainKey.Key));
                    mainKey.Id = mainResource.Id;
                    
                    tableNames[mainkeyAs] = mainKey;
                }

                // The tenants table is registered under the fixed alias "tenant" so that builders
                // can refer to it. Dictionary.Add throws if the main alias is already "tenant".
                var tenantKey = new ResourceKey
                {
                    Key = DbTableConst.Tenants,
                    IsDynamic = false
                };

                var tenantAs = "tenant";
                tableNames.Add(tenantAs, tenantKey);

                bool buildObject = false;
                string jsonBuildObject = string.Empty;

                // With no explicit columns, the whole row is returned as one JSON document. The
                // opening jsonb_build_object is deliberately left unclosed here. Join entries are
                // appended inside it, and the closing parenthesis is added just before the SELECT
                // is assembled.
                if (input.Columns == null || input.Columns.Count == 0)
                {
                    if (mainKey.IsDynamic)
                        jsonBuildObject = $@"
                            jsonb_build_object('{mainkeyAs}', ""{mainkeyAs}"".""{FieldConst.Document}"" 
                            || jsonb_build_object('id', ""{mainkeyAs}"".""Id"")
                            || jsonb_build_object('CreationTime', ""{mainkeyAs}"".""{FieldConst.CreationTime}"" AT TIME ZONE 'UTC')
                            || jsonb_build_object('CreatorUserId', ""{mainkeyAs}"".""{FieldConst.CreatorUserId}"")
                            || jsonb_build_object('LastModifierUserId', ""{mainkeyAs}"".""{FieldConst.LastModifierUserId}"")
                            || jsonb_build_object('LastModificationTime', ""{mainkeyAs}"".""{FieldConst.LastModificationTime}"" AT TIME ZONE 'UTC')";
                    else
                    {
                        // For a mapped table, the static column projection from CommonHelper
                        // becomes the start of the still-open object.
                        var staticColumns = CommonHelper.GetJonBuildObject(mainKey.Key, mainkeyAs);
                        jsonBuildObject = staticColumns + jsonBuildObject;
                    }
                    buildObject = true;
                }

                string joins = string.Empty;
                if(input.Joins!= null && input.Joins.Count > 0)
                {

                    // Every source and target alias is registered first, so the lookups below and
                    // any join rule that references another alias can find its key, whatever order
                    // the joins come in.
                    tableNames = await PrepareTableNames(input.Joins, tableNames);

                        foreach (var join in input.Joins)
                        {
                          var tidKeyAs = CommonHelper.GetKeyAs(join.Tid);
                          var sidKeyAs = CommonHelper.GetKeyAs(join.Sid);
                          var tidKey = tableNames[tidKeyAs];
                          var sidKey = tableNames[sidKeyAs];

                          // PrepareTableNames resolves Ids only for keys it newly added. An alias
                          // that was already present may still lack its Id, so it is resolved
                          // here.
                          if (sidKey.Id == null && sidKey.IsDynamic)
                          {
                               
                              var sourceResource = await _resourceDefinitionManager.GetByKeyAsync(sidKey.Key) ??
                                  throw new UserFriendlyException(L("ResourceNotFound{0}", sidKey.Key));
                              sidKey.Id = sourceResource.Id;
                               
                          }

                        if (tidKey.Id == null && tidKey.IsDynamic)
                        {
                               
                              var targetResource = await _resourceDefinitionManager.GetByKeyAsync(tidKey.Key) ??
                              throw new UserFriendlyException(L("ResourceNotFound{0}", tidKey.Key));
                              tidKey.Id = targetResource.Id;
                               
                          }


                        // Each join target becomes another named entry in the outer JSON object.
                        // For a dynamic target this is its document plus id and audit fields, with
                        // times converted to UTC.
                        if (buildObject)
                        {
                                if (tidKey.IsDynamic)
                                jsonBuildObject += $@", '{tidKeyAs}', ""{tidKeyAs}"".""{FieldConst.Document}"" 
                                        || jsonb_build_object('id', ""{tidKeyAs}"".""Id"", 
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

                            // Rules attached to a join are converted into extra ON conditions.
                            // Their parameters are appended to the shared list.
                            if (join.Query != null && join.Query.Rules != null && join.Query.Rules.Count > 0)
                            {
                                var joinQuery = FilterQueryBuilder.Convert(join.Query, tableNames,ref parameters);
                                extraJoinQuery = $" AND ({joinQuery})";
                            }

                            // There is one builder per combination of dynamic or mapped target and
                            // source. The dynamic variants take definition Ids, which have been
                            // resolved by this point, so .Value has a value.
                            if (tidKey.IsDynamic)
                            {
                                if (sidKey.IsDynamic)
                                    joins += TenantJoinQueryBuilder.JoinQueryBuilder_TargetIsDynamicSourceIsDynamic(tidKey.Id, sidKey.Id, tidKeyAs, sidKeyAs, join, extraJoinQuery);
                                else
                                    joins += TenantJoinQueryBuilder.JoinQueryBuilder_TargetIsDynamicSourceIsMapped(tidKey.Id.Value, tidKeyAs, sidKeyAs, join, extraJoinQuery);

                            }
                            else
                            {
                                if (sidKey.IsDynamic)
                                    joins += TenantJoinQueryBuilder.JoinQueryBuilder_TargetIsMappedSourceIsDynamic(sidKey.Id.Value, tidKey.Key, tidKeyAs, sidKeyAs, join, extraJoinQuery);
                                else
                                {
                                    joins += TenantJoinQueryBuilder.JoinQueryBuilder_TargetIsMappedSourceIsMapped(tidKey.Key, tidKeyAs, sidKey.Key, sidKeyAs, join, extraJoinQuery);
                                }
                            }

                        // When full documents are returned, each join also appends a 'tenant'
                        // object. It falls back to Id 0 and the name 'host' when the row has no
                        // matching tenant.
                        if (buildObject) jsonBuildObject += $@"|| jsonb_build_object(
                                    'tenant', 
                                    jsonb_build_object(
        'Id', COALESCE(""{tenantAs}"".""Id"", 0),
        'Name', COALESCE(""{tenantAs}"".""Name"", 'host'),
        'TenancyName', COALESCE(""{tenantAs}"".""TenancyName"", 'host')
    )
                                ) ";
                    
                            
                        
                    }
                }



                // Column building fills aggrColumns by ref, and the filter step later uses it to
                // decide which conditions go to HAVING.
                string columns = string.Empty;
                Dictionary<string, string> aggrColumns = new Dictionary<string, string>();
                if (!buildObject)
                {
                    columns = ColumnBuilder.ColumnBuild(input.Columns, tableNames, ref aggrColumns);
                }

                string groupsInSelect = string.Empty;
                string groupQuery = string.Empty;

                // Grouping turns off the full-document mode. With no explicit columns, the SELECT
                // uses the DataField column when one is given, and otherwise the grouped
                // expressions. Explicit columns get the grouped expressions appended after a
                // comma.
                if (input.Group != null && input.Group.Count > 0)
                {

                    groupsInSelect = GroupBuilder.GroupBuild(input.Group, tableNames,out groupQuery);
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

                // Closes the outer object opened for full documents. It is appended in every case
                // but used only when buildObject is still true.
                jsonBuildObject += ")";
                string selectQuery = @"SELECT ";
                // In full-document mode the row document is merged with a 'tenant' object.
                // Otherwise the chosen columns are wrapped in a single jsonb_build_object. Either
                // way the result is named after FieldConst.Document.
                if (buildObject)
                    selectQuery += $@"
                        {jsonBuildObject}                        
                        || jsonb_build_object(
                            'tenant', 
                            jsonb_build_object(
                                'Id', COALESCE(""{tenantAs}"".""Id"", 0),
                                'Name', COALESCE(""{tenantAs}"".""Name"", 'host'),
                                'TenancyName', COALESCE(""{tenantAs}"".""TenancyName"", 'host')
                            )
                        )
                        AS ""{FieldConst.Document}"" FROM ";
                else
                    selectQuery += $@"jsonb_build_object({columns}) AS ""{FieldConst.Document}"" FROM ";

                string where;
                // For a dynamic resource, the WHERE clause drops soft-deleted rows and keeps only
                // rows of this definition. The tenant join is a LEFT JOIN, so host rows that have
                // no tenant are still returned.
                if (mainKey.IsDynamic)
                {  
                    where = $@" WHERE  ""{mainkeyAs}"".""IsDeleted""=false " + $@"AND ""{mainkeyAs}"".""DynamicEntityDefinitionId"" ={mainKey.Id}";
                    selectQuery += $@"""{DbTableConst.DynamicEntity}"" AS ""{mainkeyAs}""";
                    selectQuery += $@"
                        LEFT JOIN ""{DbTableConst.Tenants}"" AS ""{tenantAs}"" 
                        ON ""{mainkeyAs}"".""{FieldConst.TenantId}"" = ""{tenantAs}"".""{FieldConst.Id}""
                        AND ""{tenantAs}"".""{FieldConst.IsDeleted}"" = false";
                }
                else
                {
                    where = WhereBuilder.GetWhereQuery(TenantId, mainKey.Key, mainkeyAs);
                    // A mapped resource is read from its own table by name. WhereBuilder receives
                    // TenantId, which is always null at this point.
                    selectQuery += $@"""{mainKey.Key}"" AS ""{mainkeyAs}""";
                    selectQuery += $@"
                        LEFT JOIN ""{DbTableConst.Tenants}"" AS ""{tenantAs}"" 
                        ON ""{mainkeyAs}"".""{FieldConst.TenantId}"" = ""{tenantAs}"".""{FieldConst.Id}""
                        AND ""{tenantAs}"".""{FieldConst.IsDeleted}"" = false";
                }
                

                string filter = string.Empty;
                string havingFilter = string.Empty;

                if (input.Filter != null)
                {
                    // The filter object is serialized back to JSON and converted to SQL. Its
                    // values are added to the shared parameter list.
                    string filterExpression = JsonConvert.SerializeObject(input.Filter);

                    string filterQuery = FilterBuilder.Convert(filterExpression, tableNames, aggrColumns, false,mainkeyAs,ref parameters, Logger);
                    // Check if the filter query ends with "and" or "or"

                    filterQuery = filterQuery.TrimEnd();
                    // Removes a dangling conjunction. For example, "x = @p0 and" does not end in
                    // "or", so 3 characters are cut, leaving "x = @p0 ".
                    if (filterQuery.EndsWith(" and") || filterQuery.EndsWith(" or"))
                    {
                        var conjunctionLength = filterQuery.EndsWith("or") ? 2 : 3; // 2 characters in "or", 3 in "and"

                        // Remove the trailing conjunction
                        
                        filterQuery = filterQuery.Substring(0, filterQuery.Length - conjunctionLength);
                    }

                    if (!string.IsNullOrWhiteSpace(filterQuery))
                    {
                        // Prefixed with AND so it follows the WHERE clause built above. An empty
                        // result adds nothing.
                        filter = " AND (" + filterQuery + ")";
                    }

                    // The same filter JSON is converted a second time with the aggregate flag set,
                    // but only when aggregate columns exist. That result becomes the HAVING
                    // condition.
                    if (aggrColumns.Count > 0)
                    {
                        havingFilter = FilterBuilder.Convert(filterExpression, tableNames, aggrColumns, true, mainkeyAs ,ref parameters, Logger);
                        havingFilter = havingFilter.TrimEnd();
                        if (havingFilter.EndsWith(" and") || havingFilter.EndsWith(" or"))
                        {
                            var conjunctionLength = havingFilter.EndsWith("or") ? 2 : 3; // 2 characters in "or", 3 in "and"

                            // Remove the trailing conjunction
                    
                            havingFilter = havingFilter.Substring(0, havingFilter.Length - conjunctionLength);
                        }
                    }
                }

                // Query rules are ANDed after the filter and use the same parameter list.
                if (input.Query != null && input.Query.Rules != null && input.Query.Rules.Count > 0)
                {
                    
                    var filterQuery = FilterQueryBuilder.Convert(input.Query, tableNames, ref parameters);
                    
                    filter += $" AND ({filterQuery})";
                    
                }

                string orderBy = string.Empty;
                if (input.Sort != null && input.Sort.Count > 0)
                {
                    StringBuilder orderByBuilder = new StringBuilder(orderBy);
                    foreach (var sortString in input.Sort)
                    {

                        // Without grouping, every sort item is applied. With grouping, only
                        // selectors that are in the group are kept, plus the special selector
                        // "count", which sorts by count(*). Any other selector is skipped without
                        // an error.
                        if (string.IsNullOrEmpty(groupQuery) || GroupBuilder.IsSortColumnInGroup(sortString.Selector, input.Group))
                        {
                            if (orderByBuilder.Length > 0)
                            {
                                orderByBuilder.Append(',');
                            }
                            orderByBuilder.Append(SortBuilder.Convert(sortString, tableNames));
                        }
                        else if (sortString.Selector == "count")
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
                    if (orderByBuilder.Length > 0)
                    {
                        orderBy = $"ORDER BY {orderByBuilder.ToString()}";
                    }
                }

                // When full documents are returned with no grouping and no sort, the newest Ids
                // come first.
                if(string.IsNullOrWhiteSpace(groupQuery) && string.IsNullOrEmpty(orderBy) && buildObject)
                    orderBy = $@"ORDER BY ""{mainkeyAs}"".""{FieldConst.Id}"" DESC";

                string havingQuery = string.Empty;
                if (!string.IsNullOrEmpty(havingFilter))
                {
                    havingQuery = " HAVING " + havingFilter;
                }

                var command = $"{selectQuery} {joins} {where} {filter} {groupQuery} {havingQuery} {orderBy}";

                // The count query wraps the same SELECT, without ORDER BY, in a subquery. The
                // total therefore reflects joins, filters, grouping and HAVING.
                var countCommand=$"{selectQuery} {joins} {where} {filter} {groupQuery} {havingQuery}";
                countCommand = "SELECT COUNT(*) FROM (" + countCommand +") AS countQuery";


                // Both raw queries receive the same parameters, because the filters were built
                // once for the shared SQL text.
                var contextQuery = DbContext.DynamicEntitiesQuery
                    .FromSqlRaw(command, parameters.ToArray<object>());

                var resourceCountQuery = DbContext.DynamicEntitiesCountQuery
                    .FromSqlRaw(countCommand, parameters.ToArray<object>());

                // Retrieve the count row using FirstOrDefaultAsync
                var resourceCountQueryResult = await resourceCountQuery.FirstOrDefaultAsync();
                // The total stays 0 if the count query returns no row.
                int resourceCount = 0; // Default value if the result is null

                // Check if the result is not null and take its count
                if (resourceCountQueryResult != null)
                {
                    resourceCount = resourceCountQueryResult.count;
                }
                


                // Skip and Take are applied by EF Core on top of the raw SQL. The count query
                // above is not paged.
                var dynamicEntityQueries = await contextQuery
                .Skip(input.Skip)
                .Take(input.Take)
                .ToListAsync();


                var resources = dynamicEntityQueries.Select(deq => deq.DocumentObject);

                
                // The total is the full matching count, while the list holds only the requested
                // page.
                return new PagedResultDto<JObject>(resourceCount, resources.ToList());

                
            });



        }

        /// <summary>
        /// Adds the source alias and then the target alias of each join to the shared dictionary
        /// and returns that same dictionary. TryAdd keeps the first key seen for an alias. Only
        /// dynamic keys added here have their definition Id resolved, and an unknown key stops the
        /// request with ResourceNotFound.
        /// </summary>
        private async Task<Dictionary<string, ResourceKey>> PrepareTableNames(List<ResourceJoin> joins, Dictionary<string, ResourceKey> tableNames)
        {

            foreach (var join in joins)
            {
                var sidKey = CommonHelper.GetKey(join.Sid, out var sidKeyAs);

                if (tableNames.TryAdd(sidKeyAs, sidKey))
                {
                    
                        if (sidKey.IsDynamic && sidKey.Id == null)
                        {
                            var sourceResource = await _resourceDefinitionManager.GetByKeyAsync(sidKey.Key) ??
                                throw new UserFriendlyException(L("ResourceNotFound{0}", sidKey.Key));
                            sidKey.Id = sourceResource.Id;
                        }
                    
                }


                var tidKey = CommonHelper.GetKey(join.Tid, out var tidKeyAs);

                if (tableNames.TryAdd(tidKeyAs, tidKey))
                {
                    
                        if (tidKey.IsDynamic && tidKey.Id == null)
                        {
                            var targetResource = await _resourceDefinitionManager.GetByKeyAsync(tidKey.Key) ??
                                throw new UserFriendlyException(L("ResourceNotFound{0}", tidKey.Key));
                            tidKey.Id = targetResource.Id;
                        }
                    
                }
            }

            return tableNames;
        }

        private static int? ResolveResourceQueryCommandTimeoutSeconds(IAppConfigurationAccessor appConfigurationAccessor)
        {
            // A value of "30" gives 30. Values of "0", "-5" or "abc", or a missing setting, all
            // give null.
            var configured = appConfigurationAccessor.Configuration["ResourceQuery:CommandTimeoutSeconds"];
            return int.TryParse(configured, out var seconds) && seconds > 0 ? seconds : null;
        }
    }
}
