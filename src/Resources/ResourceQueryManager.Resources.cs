/*
 * Answers a resource query by building one PostgreSQL statement as text and running it through EF
 * Core raw SQL, returning one page of JSON objects and, on request, a total count. Resources maps
 * each alias to a ResourceKey for the main resource and every joined resource. It passes that
 * alias map, a shared field catalog and one growing list of Npgsql parameters to the column, join,
 * filter, group, sort and where builders. The resulting WHERE text feeds three statements: a
 * count, a page-of-ids CTE and the final projection, each with its own copy of the parameter list.
 * Dynamic queries with no joins and no grouping read whole rows and shape the JSON in C#; all
 * other queries have the database build the JSON document.
 */
using Abp.UI;
using Abp.Dependency;
using Abp.Domain.Uow;
using Abp.Application.Services.Dto;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Bpm.Resource;
using Bpm.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore;
using Bpm.DynamicQL.InputDto;
using Abp.Runtime.Validation;
using Bpm.DynamicQL.QueryBuilder;
using System.Text.RegularExpressions;
using Bpm.DynamicQL.QueryBuilder.Dto;
using Bpm.DynamicQL.Utils;
using Bpm.Resources;
using Npgsql;
using NpgsqlTypes;
using System.Text;
using Bpm.DynamicQL.Fields;

namespace Bpm.DynamicQL.Resources
{
    public partial class ResourceQueryManager : BpmDomainServiceBase, IResourceQueryManager, ITransientDependency
    {
        /// <summary>
        /// Returns one page of rows for input.Key as JObjects; the count passed to PagedResultDto
        /// stays 0 unless RequireTotalCount is set and the count mode is not "none".
        /// </summary>
        public async Task<PagedResultDto<JObject>> Resources(ResourceQueryInput input)
        {
            // All lookups and both SQL statements run inside one unit of work. The timeout scope
            // is declared with using var, so it is disposed when this lambda ends.
            return await _unitOfWorkManager.WithUnitOfWorkAsync(async () =>
            {
                using var timeoutScope = new DbCommandTimeoutScope(
                    DbContext.Database,
                    _resourceQueryCommandTimeoutSeconds);

                var inputStr = JsonConvert.SerializeObject(input, Formatting.Indented);

                // Normalises paging before any SQL is built. A negative Skip becomes 0. A Take of
                // 0 or less falls back to DefaultTake, and a larger Take is capped at MaxTake.
                var skip = input.Skip < 0 ? 0 : input.Skip;
                var take = input.Take <= 0 ? DefaultTake : Math.Min(input.Take, MaxTake);
                // The normalised values are written back to input, so
                // IsDateHeaderFilterGroupRequest and ApplySearchFilter, which receive input later,
                // read the same paging.
                input.Skip = skip;
                input.Take = take;
                // Gives the ReadUserData* helpers further down a non-null object to read
                // useKeyset, lastId and totalCountMode from.
                input.UserData ??= new JObject();

                // This single list is passed by ref to every FilterBuilder.Convert call and to
                // ApplySearchFilter, so it collects every named parameter the WHERE, HAVING and
                // join conditions refer to. It is cloned before the count and data parameters are
                // added.
                var parameters = new List<NpgsqlParameter>();

                // A null tenant id is turned into an IS NULL tenant condition for dynamic
                // resources further down, not into a tenant equality.
                int? TenantId = _unitOfWorkManager.Current.GetTenantId();

                if (input.Key == null)
                    throw new UserFriendlyException("Please specify resource key");

                // Build dependency tree for resources
                var mainKey = CommonHelper.GetKey(input.Key, out string mainkeyAs);

                // Maps each table alias used in the SQL to its ResourceKey. It starts with only
                // the main alias; PrepareTableNames adds the join aliases, and every builder
                // resolves selectors through it.
                var tableNames = new Dictionary<string, ResourceKey>
                {
                    { mainkeyAs, mainKey }
                };

                // Filled once the main FROM target is known: tenant, soft-delete and definition
                // conditions for dynamic resources, or WhereBuilder's clause for mapped tables.
                // The org-unit EXISTS condition may be appended to it.
                string mainWhere = string.Empty;

                // Dynamic resources all live in the DynamicEntity table, so the definition Id must
                // be known to filter rows by DynamicEntityDefinitionId. A key with no definition
                // stops the request with ResourceNotFound.
                if (mainKey.IsDynamic)
                {
                    var mainResource = await _resourceDefinitionManager.GetByKeyAsync(mainKey.Key) ?? throw new UserFriendlyException(L("ResourceNotFound{0}", mainKey.Key));
                    mainKey.Id = mainResource.Id; // Ensure we have the Id for dynamic resources
                    // Writes the key back into the alias map so that the map entry carries the
                    // resolved Id.
                    tableNames[mainkeyAs] = mainKey;
                }

                // True when the caller named no columns. The whole document is then returned, per
                // alias, instead of a projection built by ColumnBuilder.
                bool buildObject = false;

                #region Build Columns Objext
                string jsonBuildObject = string.Empty;

                // For a dynamic main resource the object opened here is keyed by the main alias.
                // Its value is the stored Document merged with id, audit columns and ReferenceId,
                // with the timestamps converted AT TIME ZONE 'UTC'. The closing parenthesis is not
                // written here: join pairs are appended first, and the ")" is added just before
                // the SELECT is assembled.
                if (input.Columns == null || input.Columns.Count == 0)
                {
                    if (mainKey.IsDynamic)
                        jsonBuildObject = $@"
                            jsonb_build_object('{mainkeyAs}', ""{mainkeyAs}"".""{nameof(DynamicEntity.Document)}"" 
                            || jsonb_build_object('id', ""{mainkeyAs}"".""{nameof(DynamicEntity.Id)}"")
                            || jsonb_build_object('CreationTime', ""{mainkeyAs}"".""{nameof(DynamicEntity.CreationTime)}"" AT TIME ZONE 'UTC')
                            || jsonb_build_object('CreatorUserId', ""{mainkeyAs}"".""{nameof(DynamicEntity.CreatorUserId)}"")
                            || jsonb_build_object('ReferenceId', ""{mainkeyAs}"".""{nameof(DynamicEntity.ReferenceId)}"")
                            || jsonb_build_object('LastModifierUserId', ""{mainkeyAs}"".""{nameof(DynamicEntity.LastModifierUserId)}"")
                            || jsonb_build_object('LastModificationTime', ""{mainkeyAs}"".""{nameof(DynamicEntity.LastModificationTime)}""  AT TIME ZONE 'UTC')";
                    else
                    {
                        jsonBuildObject = CommonHelper.GetJonBuildObject(mainKey.Key, mainkeyAs) + jsonBuildObject;
                    }

                    buildObject = true;
                }
                #endregion

                // Get DynamicEntity Query
                var joins = string.Empty;
                // Stays null until the alias map is final. With joins it is built right after
                // PrepareTableNames; otherwise it is built after the join block, so the catalog
                // always covers every alias.
                IFieldCatalog fieldCatalog = null;

                if (input.Joins != null && input.Joins.Count > 0)
                {
                    // Adds the join aliases to the map. The lookups below use the map's indexer,
                    // so a join that names an alias absent from the map throws.
                    tableNames = await PrepareTableNames(input.Joins, tableNames);
                    fieldCatalog = await BuildFieldCatalogAsync(mainkeyAs, tableNames);

                    foreach (var join in input.Joins)
                    {
                        var tidKeyAs = CommonHelper.GetKeyAs(join.Tid);
                        var sidKeyAs = CommonHelper.GetKeyAs(join.Sid);

                        var tidKey = tableNames[tidKeyAs];
                        var sidKey = tableNames[sidKeyAs];

                        // Ensure Id is set for dynamic resources
                        if(!sidKey.Id.HasValue && sidKey.IsDynamic)
                        {
                            var sourceResource = await _resourceDefinitionManager.GetByKeyAsync(sidKey.Key) ?? throw new UserFriendlyException(L("ResourceNotFound{0}", sidKey.Key));
                            sidKey.Id = sourceResource.Id; // Ensure we have the Id for dynamic resources

                        }

                        if (!tidKey.Id.HasValue && tidKey.IsDynamic)
                        {
                            var targetResource = await _resourceDefinitionManager.GetByKeyAsync(tidKey.Key) ?? throw new UserFriendlyException(L("ResourceNotFound{0}", tidKey.Key));
                            tidKey.Id = targetResource.Id; // Ensure we have the Id for dynamic resources
                        }

                        // When whole documents are returned, each join target adds one "'alias',
                        // value" pair to the open object. A dynamic target contributes its
                        // Document merged with id and audit fields; ReferenceId is not included,
                        // unlike on the main alias. A mapped target takes its pair from
                        // CommonHelper.
                        if (buildObject)
                        {
                            if (tidKey.IsDynamic)
                                jsonBuildObject += $@", '{tidKeyAs}', ""{tidKeyAs}"".""{nameof(DynamicEntity.Document)}"" 
                                        || jsonb_build_object('id', ""{tidKeyAs}"".""Id"", 
                                                              'CreationTime', ""{tidKeyAs}"".""CreationTime"" AT TIME ZONE 'UTC',
                                                              'CreatorUserId', ""{tidKeyAs}"".""CreatorUserId"",
                                                              'LastModifierUserId', ""{tidKeyAs}"".""LastModifierUserId"",
                                                              'LastModificationTime', ""{tidKeyAs}"".""LastModificationTime"" AT TIME ZONE 'UTC')";
                            else
                            {
                                var staticColumns = CommonHelper.GetJonBuildObjectInsideJoin(tidKey.Key, tidKeyAs);
                                jsonBuildObject = jsonBuildObject + ", " + staticColumns;
                            }
                        }

                        var extraJoinQuery = "";
                        // Extra rules on a join are turned into SQL with an empty aggregate map
                        // and the having flag set to false. A non-empty result is passed to the
                        // join builder as " AND (...)". Rules that cannot be converted to the
                        // [selector, operator, value] form reject the request.
                        if (join.Query != null && join.Query.Rules != null && join.Query.Rules.Count > 0)
                        {
                            if (TryConvertQueryToFilterExpression(join.Query, out var joinFilterExpression))
                            {
                                var joinQuery = FilterBuilder.Convert(
                                    joinFilterExpression,
                                    tableNames,
                                    new Dictionary<string, string>(),
                                    false,
                                    mainkeyAs,
                                    ref parameters,
                                    Logger,
                                    fieldCatalog
                                );
                                if (!string.IsNullOrWhiteSpace(joinQuery))
                                {
                                    extraJoinQuery = " AND (" + joinQuery + ")";
                                }
                            }
                            else
                            {
                                throw new UserFriendlyException("Unsupported query rule in join.query. Please use filter format [selector, operator, value].");
                            }
                        }

                        // Chooses one of four join shapes depending on which side is dynamic. A
                        // dynamic side is identified by its definition Id, and a mapped side by
                        // its table key.
                        if (tidKey.IsDynamic)
                        {
                            if (sidKey.IsDynamic) // join with dynamic target and dynamic source
                                joins += JoinQueryBuilder.JoinQueryBuilder_TargetIsDynamicSourceIsDynamic(
                                    TenantId,
                                    tidKey.Id.Value,
                                    sidKey.Id.Value,
                                    tidKeyAs,
                                    sidKeyAs,
                                    join,
                                    extraJoinQuery
                                );
                            else // join with dynamic target and mapped source
                                joins += JoinQueryBuilder.JoinQueryBuilder_TargetIsDynamicSourceIsMapped(
                                    TenantId,
                                    tidKey.Id.Value,
                                    tidKeyAs,
                                    sidKeyAs,
                                    join,
                                    extraJoinQuery
                                );
                        }
                        else
                        {
                            if (sidKey.IsDynamic) // join with mapped target and dynamic source
                                joins += JoinQueryBuilder.JoinQueryBuilder_TargetIsMappedSourceIsDynamic(
                                    TenantId,
                                    sidKey.Id.Value,
                                    tidKey.Key,
                                    tidKeyAs,
                                    sidKeyAs,
                                    join,
                                    extraJoinQuery
                                );
                            else // join with mapped target and mapped source
                            {
                                joins += JoinQueryBuilder.JoinQueryBuilder_TargetIsMappedSourceIsMapped(TenantId, tidKey.Key, tidKeyAs, sidKey.Key, sidKeyAs, join, extraJoinQuery);
                            }
                        }
                    }
                }

                // Covers the no-join case, where the catalog was not built inside the join block.
                fieldCatalog ??= await BuildFieldCatalogAsync(mainkeyAs, tableNames);

                // Build Selected columns
                var columns = string.Empty;

                // ColumnBuild fills this through ref with the aggregate columns. The filter step
                // uses it to move conditions on aggregates into a HAVING clause.
                var aggrColumns = new Dictionary<string, string>(); // Initialize aggregation columns dictionary

                if (!buildObject)
                {
                    // Explicit columns become the argument list of one jsonb_build_object in the
                    // SELECT.
                    columns = ColumnBuilder.ColumnBuild(input.Columns, tableNames, ref aggrColumns);
                }

                // Build Grouping
                var groupsInSelect = string.Empty;
                string groupQuery = string.Empty;
                string groupOrderBy = string.Empty;
                var groupSummaryProjections = new List<GroupSummaryProjection>();
                // Computed before grouping because it changes both how GroupBuild writes the group
                // columns and which ORDER BY wins later.
                var isDateHeaderFilterGroupRequest = IsDateHeaderFilterGroupRequest(input, mainkeyAs);
                // Grouping adds the group columns and the group summary aggregates to the
                // projection and makes groupQuery non-empty. A non-empty groupQuery switches the
                // statement to plain LIMIT/OFFSET paging and turns off the default Id ordering.
                if (input.Group != null && input.Group.Count > 0)
                {
                    groupsInSelect = GroupBuilder.GroupBuild(
                        input.Group,
                        tableNames,
                        out groupQuery,
                        out groupOrderBy,
                        mainkeyAs,
                        fieldCatalog,
                        isDateHeaderFilterGroupRequest
                    ); // Build grouping columns

                    // With no explicit columns, whole-document mode leaves columns empty, so the
                    // group columns become the only projection.
                    if (string.IsNullOrEmpty(columns))
                    {
                        columns = groupsInSelect;
                    }
                    else
                    {
                        columns = columns + "," + groupsInSelect;
                    }

                    groupSummaryProjections = BuildGroupSummaryProjections(
                        input.GroupSummary,
                        tableNames,
                        mainkeyAs,
                        fieldCatalog
                    );
                    var aggregateColumns = BuildGroupAggregateColumns(groupSummaryProjections, true);
                    if (!string.IsNullOrWhiteSpace(aggregateColumns))
                    {
                        columns = columns + "," + aggregateColumns;
                    }


                    // Grouped rows have no single document per row, so the SELECT switches to
                    // jsonb_build_object over columns even when no columns were requested.
                    buildObject = false; // If grouping is used, we do not build objects directly in SQL

                    groupQuery = " GROUP BY " + groupQuery; // Append grouping
                }


                // True only for an ungrouped, explicit projection that ColumnBuilder reports as
                // made up only of aggregates. Such a query yields one row over all filtered rows
                // and skips id paging.
                var aggregateOnlyProjection = string.IsNullOrWhiteSpace(groupQuery)
                    && !buildObject
                    && ColumnBuilder.IsAggregateOnlyProjection(input.Columns);

                // Build base SELECT query
                jsonBuildObject += ")";
                var selectQuery = "SELECT ";
                if (buildObject)
                {
                    selectQuery = selectQuery + jsonBuildObject + $" AS \"{nameof(DynamicEntity.Document)}\" FROM ";
                }
                else
                    selectQuery += $"jsonb_build_object({columns}) AS \"{nameof(DynamicEntity.Document)}\" FROM ";

                // The tenant id is an int and the definition Id a long, so both are written into
                // the SQL text directly; all other filter values travel as parameters.
                if (mainKey.IsDynamic)
                {
                    if (!TenantId.HasValue)
                        mainWhere = $" WHERE \"{mainkeyAs}\".\"{nameof(DynamicEntity.TenantId)}\" IS NULL AND \"{mainkeyAs}\".\"IsDeleted\"=false " +
                        $"AND \"{mainkeyAs}\".\"{nameof(DynamicEntity.DynamicEntityDefinitionId)}\" ={mainKey.Id}";
                    else
                        mainWhere = $" WHERE \"{mainkeyAs}\".\"{nameof(DynamicEntity.TenantId)}\"={TenantId} AND \"{mainkeyAs}\".\"IsDeleted\"=false " +
                        $"AND \"{mainkeyAs}\".\"{nameof(DynamicEntity.DynamicEntityDefinitionId)}\" ={mainKey.Id}";

                    selectQuery += $"\"{nameof(DynamicEntity)}\" AS \"{mainkeyAs}\"";
                }
                else
                {
                    mainWhere = WhereBuilder.GetWhereQuery(TenantId, mainKey.Key, mainkeyAs);
                    selectQuery += $"\"{mainKey.Key}\" AS \"{mainkeyAs}\"";
                }

                // Restricts rows to those whose document field holds the id of a user who shares
                // an organisation unit with the logged-in user. The field name defaults to
                // employeeId and is passed as a parameter.
                if (input.OnlyInMyOrgUnit)
                {
                    if (!input.LoggedUserId.HasValue)
                        throw new UserFriendlyException("User is not logged in.");

                    string ouUserIdJsonField = string.IsNullOrWhiteSpace(input.OuIdField)
                        ? "employeeId"
                        : input.OuIdField.Trim();

                    var pMyUserId = new NpgsqlParameter("p_my_user_id", input.LoggedUserId.Value);
                    parameters.Add(pMyUserId);

                    var pOuUserIdField = new NpgsqlParameter("p_ou_user_id_field", NpgsqlDbType.Text)
                    {
                        Value = ouUserIdJsonField
                    };
                    parameters.Add(pOuUserIdField);

                    // The regular expression check casts the field only when it is all digits. Any
                    // other value yields NULL, which matches no UserId, so that row is excluded.
                    // The EXISTS is appended to mainWhere, so the count and the page queries both
                    // apply it.
                    mainWhere += $@"
                AND EXISTS (
                    SELECT 1
                    FROM ""AbpUserOrganizationUnits"" AS assignedOu
                    WHERE 
                    assignedOu.""{nameof(Abp.Authorization.Users.UserOrganizationUnit.IsDeleted)}"" = false AND
                    assignedOu.""UserId"" = (
                        CASE
                            WHEN (""{mainkeyAs}"".""{nameof(DynamicEntity.Document)}""->>@p_ou_user_id_field) ~ '^\d+$'
                            THEN (""{mainkeyAs}"".""{nameof(DynamicEntity.Document)}""->>@p_ou_user_id_field)::bigint
                            ELSE NULL
                        END
                    )
                    AND assignedOu.""OrganizationUnitId"" IN (
                        SELECT myOu.""OrganizationUnitId""
                        FROM ""AbpUserOrganizationUnits"" AS myOu
                        WHERE myOu.""UserId"" = @p_my_user_id
                    )
                )
            ";
                }

                // Build WHERE clause
                var filter = string.Empty;
                var havingFilter = string.Empty; // Initialize having filter for aggregations

                // The filter is serialized back to JSON and converted twice: once for the WHERE
                // part, and once with the having flag set for aggregate conditions when aggregate
                // columns exist.
                if (input.Filter != null)
                {
                    string filterExpression = JsonConvert.SerializeObject(input.Filter);
                    var filterQuery = FilterBuilder.Convert(
                        filterExpression,
                        tableNames,
                        aggrColumns,
                        false,
                        mainkeyAs,
                        ref parameters,
                        Logger,
                        fieldCatalog
                    );

                    // Removes a dangling connector. For "a = @p0 and" the check for "or" is false,
                    // so three characters are cut. A trailing " or" loses two.
                    filterQuery = filterQuery.TrimEnd();

                    if (filterQuery.EndsWith(" and") || filterQuery.EndsWith(" or"))
                    {
                        filterQuery = filterQuery[..^(filterQuery.EndsWith("or") ? 2 : 3)];
                    }


                    if (!string.IsNullOrWhiteSpace(filterQuery))
                    {
                        filter = " AND (" + filterQuery + ")";
                    }

                    if (aggrColumns.Count > 0)
                    {
                        havingFilter = FilterBuilder.Convert(
                            filterExpression,
                            tableNames,
                            aggrColumns,
                            true,
                            mainkeyAs,
                            ref parameters,
                            Logger,
                            fieldCatalog
                        ).Trim(); // Build having filter if there are aggregation columns

                        if (havingFilter.EndsWith(" and") || havingFilter.EndsWith(" or"))
                        {
                            havingFilter = havingFilter[..^(havingFilter.EndsWith("or") ? 2 : 3)];
                        }
                    }

                }

                // Query rules in filter form are ANDed after the main filter. They share the same
                // aggregate map and parameter list.
                if (input.Query != null && input.Query.Rules != null && input.Query.Rules.Count > 0)
                {
                    if (TryConvertQueryToFilterExpression(input.Query, out var queryFilterExpression))
                    {
                        var queryFilterSql = FilterBuilder.Convert(
                            queryFilterExpression,
                            tableNames,
                            aggrColumns,
                            false,
                            mainkeyAs,
                            ref parameters,
                            Logger,
                            fieldCatalog
                        );
                        if (!string.IsNullOrWhiteSpace(queryFilterSql))
                        {
                            filter = filter + " AND (" + queryFilterSql + ")";
                        }
                    }
                    else
                    {
                        throw new UserFriendlyException("Unsupported query rule in 'query'. Please use filter format [selector, operator, value].");
                    }
                }

                // Search may append further conditions to filter and add parameters, so it runs
                // before countFilter is captured.
                ApplySearchFilter(input, tableNames, mainkeyAs, fieldCatalog, ref parameters, ref filter);

                // Keyset paging comes from UserData useKeyset, or is switched on below once skip
                // passes KeysetSwitchThreshold.
                var useKeyset = ReadUserDataBool(input.UserData, "useKeyset");
                var lastId = ReadUserDataLong(input.UserData, "lastId");
                // The keyset cut is "Id below the last id", so it is switched on here only for the
                // default order, Id descending.
                if (!useKeyset && skip > KeysetSwitchThreshold && lastId.HasValue && string.IsNullOrWhiteSpace(groupQuery) && input.Sort is not { Count: > 0 })
                {
                    useKeyset = true;
                }

                // The count covers every filtered row, not only those past the keyset cut.
                var countFilter = filter;
                // Example: with lastId 1000 the page holds only ids below 1000, read without
                // OFFSET. Grouped queries never get this condition.
                if (string.IsNullOrWhiteSpace(groupQuery) && useKeyset && lastId.HasValue)
                {
                    parameters.Add(new NpgsqlParameter("p_keyset_last_id", NpgsqlDbType.Bigint)
                    {
                        Value = lastId.Value
                    });
                    filter += $" AND \"{mainkeyAs}\".\"{nameof(DynamicEntity.Id)}\" < @p_keyset_last_id";
                }


                // Build ORDER BY clause
                var orderBy = string.Empty;
                // A date-header group request sorts by GroupBuild's own order, and any requested
                // sort is ignored.
                if (isDateHeaderFilterGroupRequest && !string.IsNullOrWhiteSpace(groupOrderBy))
                {
                    orderBy = "ORDER BY " + groupOrderBy;
                }
                else if (input.Sort != null && input.Sort.Count > 0)
                {
                    var orderByBuilder = new StringBuilder(orderBy);
                    foreach (var sortString in input.Sort)
                    {
                        // In a grouped query only sorts on grouped columns, or on the
                        // pseudo-selector "count" (written as count(*)), are kept. Other sort
                        // entries are dropped.
                        if (string.IsNullOrEmpty(groupQuery) || GroupBuilder.IsSortColumnInGroup(sortString.Selector, input.Group ?? new List<ResourceGroup>()))
                        {
                            if (orderByBuilder.Length > 0)
                            {
                                orderByBuilder.Append(',');
                            }
                            orderByBuilder.Append(SortBuilder.Convert(sortString, tableNames, mainkeyAs, fieldCatalog));
                        }
                        else if (sortString.Selector == "count")
                        {
                            if (orderByBuilder.Length > 0)
                            {
                                orderByBuilder.Append(',');
                            }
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
                        orderBy = "ORDER BY " + orderByBuilder.ToString();
                    }
                }

                // Whole-document queries without an explicit order get newest-first by Id.
                if (string.IsNullOrWhiteSpace(groupQuery) && string.IsNullOrEmpty(orderBy) && buildObject)
                    orderBy = $"ORDER BY \"{mainkeyAs}\".\"{nameof(DynamicEntity.Id)}\" DESC";

                var havingQuery = string.Empty;
                if (!string.IsNullOrEmpty(havingFilter))
                {
                    havingQuery = " HAVING " + havingFilter;
                }

                // Same FROM target as in selectQuery, repeated here because the count and the
                // page-id CTE need FROM and WHERE without the SELECT list.
                var mainFromClause = mainKey.IsDynamic
                    ? $"\"{nameof(DynamicEntity)}\" AS \"{mainkeyAs}\""
                    : $"\"{mainKey.Key}\" AS \"{mainkeyAs}\"";
                var baseFromWhereSql = ResourceSqlPlanBuilder.BuildBaseFromWhere(mainFromClause, joins, mainWhere, filter);

                // A UserData totalCountMode overrides RequireTotalCount. The value is trimmed and
                // lower-cased, so " Limited" becomes "limited". Anything other than exact, limited
                // or none falls back to what RequireTotalCount implies.
                var totalCountMode = (ReadUserDataText(input.UserData, "totalCountMode")
                    ?? (input.RequireTotalCount ? "exact" : "none")).Trim().ToLowerInvariant();
                if (totalCountMode is not ("exact" or "limited" or "none"))
                    totalCountMode = input.RequireTotalCount ? "exact" : "none";

                // Execute count query only if totalCount is required
                int resourceCount = 0;
                // RequireTotalCount must still be true: a UserData mode of exact alone runs no
                // count.
                if (input.RequireTotalCount && totalCountMode != "none")
                {
                    // The count gets its own parameter list, so p_count_limit reaches only the
                    // count statement.
                    var countParameters = CloneParameters(parameters);
                    // The limit of 50000 is passed to BuildCountSql only when there is no GROUP BY
                    // or HAVING; grouped counts always use the exact form.
                    var useLimitedCount = totalCountMode == "limited"
                        && string.IsNullOrWhiteSpace(groupQuery)
                        && string.IsNullOrWhiteSpace(havingQuery);
                    if (useLimitedCount)
                    {
                        countParameters.Add(new NpgsqlParameter("p_count_limit", NpgsqlDbType.Integer)
                        {
                            Value = 50000
                        });
                    }

                    // Built from countFilter, which was captured before the keyset condition was
                    // added, so a keyset page still counts every matching row.
                    var countCommand = ResourceSqlPlanBuilder.BuildCountSql(
                        ResourceSqlPlanBuilder.BuildBaseFromWhere(mainFromClause, joins, mainWhere, countFilter),
                        groupQuery,
                        havingQuery,
                        useLimitedCount,
                        "p_count_limit");
                    var countData = await DbContext.DynamicEntitiesCountQuery
                        .FromSqlRaw(
                            ResourceSqlPlanBuilder.EscapeForFromSqlRaw(countCommand),
                            countParameters.Cast<object>().ToArray())
                        .FirstOrDefaultAsync();
                    // An empty count result reads as 0.
                    resourceCount = countData?.count ?? 0;
                }

                // Ungrouped queries always get a deterministic order, by Id descending by default.
                // This is needed because the page-id CTE picks its ids in this order. Grouped
                // queries may have no ORDER BY.
                var orderSql = string.IsNullOrWhiteSpace(orderBy)
                    ? (string.IsNullOrWhiteSpace(groupQuery) ? $"ORDER BY \"{mainkeyAs}\".\"{nameof(DynamicEntity.Id)}\" DESC" : string.Empty)
                    : orderBy;
                var projectionOrderSql = ResourceSqlPlanBuilder.BuildProjectionOrderSql(
                    orderSql,
                    !string.IsNullOrWhiteSpace(groupQuery),
                    aggregateOnlyProjection);
                // Each data statement gets a fresh copy of the shared parameters plus its own
                // p_take and, where OFFSET is used, p_skip.
                var dataParameters = CloneParameters(parameters);
                dataParameters.Add(new NpgsqlParameter("p_take", NpgsqlDbType.Integer)
                {
                    Value = take
                });

                string command;
                var isGroupQueryEmpty = string.IsNullOrWhiteSpace(groupQuery);
                // An aggregate-only projection is one row over every filtered row, so it is not
                // limited to the ids of one page.
                if (isGroupQueryEmpty && !aggregateOnlyProjection)
                {
                    // Ungrouped paging first selects just the page's ids in a CTE over
                    // baseFromWhereSql, then builds JSON only for rows whose id is in that set.
                    // The last argument of BuildPagedIdsCte chooses OFFSET paging (true) or a
                    // keyset page without OFFSET (false).
                    var pagedIdFilter = ResourceSqlPlanBuilder.BuildPagedIdFilter(mainkeyAs, nameof(DynamicEntity.Id));
                    if (useKeyset && lastId.HasValue)
                    {
                        var pageIdsCte = ResourceSqlPlanBuilder.BuildPagedIdsCte(
                            mainkeyAs,
                            nameof(DynamicEntity.Id),
                            baseFromWhereSql,
                            orderSql,
                            false);
                        command = $"""

{pageIdsCte}
{selectQuery} {joins} {mainWhere} {filter}
AND {pagedIdFilter}
{projectionOrderSql}
""";
                    }
                    else
                    {
                        dataParameters.Add(new NpgsqlParameter("p_skip", NpgsqlDbType.Integer)
                        {
                            Value = skip
                        });

                        var pageIdsCte = ResourceSqlPlanBuilder.BuildPagedIdsCte(
                            mainkeyAs,
                            nameof(DynamicEntity.Id),
                            baseFromWhereSql,
                            orderSql,
                            true);
                        command = $"""

{pageIdsCte}
{selectQuery} {joins} {mainWhere} {filter}
AND {pagedIdFilter}
{projectionOrderSql}
""";
                    }
                }
                else
                {
                    // Grouped and aggregate-only queries cannot be narrowed by row id, so LIMIT
                    // and OFFSET apply to the final rows.
                    dataParameters.Add(new NpgsqlParameter("p_skip", NpgsqlDbType.Integer)
                    {
                        Value = skip
                    });

                    command = $"""
{selectQuery} {joins} {mainWhere} {filter} {groupQuery} {havingQuery} {(string.IsNullOrWhiteSpace(projectionOrderSql) ? string.Empty : projectionOrderSql)} LIMIT @p_take OFFSET @p_skip
""";
                }

                // Whole documents of a single dynamic resource need no SQL-side JSON, so whole
                // rows are loaded and converted with BuildDynamicDocumentPayload. Joins or
                // grouping force the SQL projection.
                var canProjectInCSharp = isGroupQueryEmpty
                    && buildObject
                    && mainKey.IsDynamic
                    && string.IsNullOrWhiteSpace(joins);

                List<JObject> resources;
                if (canProjectInCSharp)
                {
                    var rowParameters = CloneParameters(parameters);
                    rowParameters.Add(new NpgsqlParameter("p_take", NpgsqlDbType.Integer)
                    {
                        Value = take
                    });

                    string rowCommand;
                    if (useKeyset && lastId.HasValue)
                    {
                        var pageIdsCte = ResourceSqlPlanBuilder.BuildPagedIdsCte(
                            mainkeyAs,
                            nameof(DynamicEntity.Id),
                            baseFromWhereSql,
                            orderSql,
                            false);
                        rowCommand = $"""

{pageIdsCte}
SELECT "{mainkeyAs}".*
FROM "{nameof(DynamicEntity)}" AS "{mainkeyAs}"
JOIN page_ids AS p ON p."{nameof(DynamicEntity.Id)}" = "{mainkeyAs}"."{nameof(DynamicEntity.Id)}"
{orderSql}
""";
                    }
                    else
                    {
                        rowParameters.Add(new NpgsqlParameter("p_skip", NpgsqlDbType.Integer)
                        {
                            Value = skip
                        });

                        var pageIdsCte = ResourceSqlPlanBuilder.BuildPagedIdsCte(
                            mainkeyAs,
                            nameof(DynamicEntity.Id),
                            baseFromWhereSql,
                            orderSql,
                            true);
                        rowCommand = $"""

{pageIdsCte}
SELECT "{mainkeyAs}".*
FROM "{nameof(DynamicEntity)}" AS "{mainkeyAs}"
JOIN page_ids AS p ON p."{nameof(DynamicEntity.Id)}" = "{mainkeyAs}"."{nameof(DynamicEntity.Id)}"
{orderSql}
""";
                    }

                    // The tenant, IsDeleted and definition conditions are already inside the
                    // page_ids CTE, so EF global query filters are turned off. Rows are read
                    // untracked, and the outer query repeats orderSql so the page keeps the CTE's
                    // order.
                    var rows = await DbContext.DynamicEntities
                        .FromSqlRaw(
                            ResourceSqlPlanBuilder.EscapeForFromSqlRaw(rowCommand),
                            rowParameters.Cast<object>().ToArray())
                        .IgnoreQueryFilters()
                        .AsNoTracking()
                        .ToListAsync();

                    // IncludeMeta and WrapKey control how each row's document and metadata are
                    // shaped into the returned JObject.
                    resources = rows
                        .Select(row => BuildDynamicDocumentPayload(row, mainkeyAs, input.IncludeMeta, input.WrapKey))
                        .ToList();
                }
                else
                {
                    // Execute the main query
                    var contextQuery = DbContext.DynamicEntitiesQuery
                        .FromSqlRaw(
                            ResourceSqlPlanBuilder.EscapeForFromSqlRaw(command),
                            dataParameters.Cast<object>().ToArray());

                    // Each row carries the jsonb built under the Document alias, returned as
                    // DocumentObject.
                    var dynamicEntityQueries = await contextQuery.ToListAsync();

                    // Map the result to JObject
                    resources = dynamicEntityQueries
                        .Select(deq => deq.DocumentObject)
                        .ToList();
                }

                // resourceCount is 0 whenever no count ran.
                return new PagedResultDto<JObject>(resourceCount, resources);
            });
        }
    }
}
