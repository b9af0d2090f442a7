/*
 * Builds and runs a raw PostgreSQL query that returns resource rows as JSON documents, one page at
 * a time, limited to an organization-unit scope. ResourcesWithOuScope resolves the main resource
 * key and registers every join alias through PrepareTableNames. It then builds the select, join,
 * where, filter, group, having and order fragments as strings and runs a count query and a page
 * query over the same text. Two pieces of state run through every step: tableNames, which maps
 * each SQL alias to its ResourceKey, and parameters, which the builders fill and both queries
 * share. The two public entry points differ only in whether a user id reaches the scope clause.
 */
using Abp.Application.Services.Dto;
using Abp.Domain.Entities;
using Abp.Domain.Uow;
using Abp.UI;
using Bpm.DynamicQL.QueryBuilder.Dto;
using Bpm.DynamicQL.Utils;
using Bpm.DynamicQL.Fields;
using Bpm.EntityFrameworkCore;
using Bpm.MultiTenancy;
using Bpm.Resources;
using Bpm.Resources.Cache;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Npgsql;
using System.Text;
using System.Text.RegularExpressions;
using Abp.EntityFrameworkCore;
using Abp.Runtime.Security;
using Bpm.Resource;
using Microsoft.EntityFrameworkCore;
using Bpm.DynamicQL.InputDto;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Abp.Dependency;
using Abp.Domain.Services;
using Abp.Extensions;
using System.Linq;
using Abp.Runtime.Validation;

namespace Bpm.DynamicQL.OrganizationResources;

public class OrganizationResourceQueryManager : BpmDomainServiceBase
{
    private readonly IDbContextProvider<BpmDbContext> _dbContextProvider;
    private readonly IUnitOfWorkManager _unitOfWorkManager;
    private readonly IResourceManager _resourceManager;
    /// <summary>
    /// Looks up dynamic resource definitions by key, so that dynamic aliases get the definition Id
    /// used in WHERE and JOIN conditions.
    /// </summary>
    private readonly IResourceDefinitionManager _resourceDefinitionManager;

    public OrganizationResourceQueryManager(
        IDbContextProvider<BpmDbContext> dbContextProvider,
        IUnitOfWorkManager unitOfWorkManager,
        IResourceManager resourceManager,
        IResourceDefinitionManager resourceDefinitionManager
    )
    {
        _dbContextProvider = dbContextProvider;
        _unitOfWorkManager = unitOfWorkManager;
        _resourceManager = resourceManager;
        _resourceDefinitionManager = resourceDefinitionManager;
    }

    /// <summary>
    /// The context is fetched from the provider on every access, so it belongs to whichever unit of
    /// work is current when the query runs.
    /// </summary>
    private BpmDbContext DbContext => _dbContextProvider.GetDbContext();

    /// <summary>
    /// Resources defined for the user's organization unit(s).
    /// </summary>
    public async Task<PagedResultDto<JObject>> GetResourcesForUserAsync(OuResourceQueryInput input, long userId)
    {
        // Passes the user id on, so BuildOuScopeClause receives it along with the input's OuId and
        // IncludeChildren; the inner call opens its own unit of work through the same manager.
        return await _unitOfWorkManager.WithUnitOfWorkAsync(async () =>
        {
            return await ResourcesWithOuScope(input, userId);
        });
    }

    /// <summary>
    /// Resources defined for the specific organization unit(s).
    /// </summary>
    public async Task<PagedResultDto<JObject>> GetResourcesInOu(OuResourceQueryInput input)
    {
        // No user id is passed, so the scope clause is built with userId null and only the input's
        // OuId and IncludeChildren.
        return await ResourcesWithOuScope(input);
    }

    /// <summary>
    /// Assembles the SQL in stages, with the alias map and parameter list as shared state: key
    /// resolution, output shape, joins, columns, grouping, the optional OU join, FROM and WHERE
    /// with the OU scope, filters and HAVING, then sorting. It then counts the rows of the same
    /// query without ORDER BY and returns one Skip/Take page of Document objects with that total.
    /// </summary>
    public async Task<PagedResultDto<JObject>> ResourcesWithOuScope(OuResourceQueryInput input, long? userId = null)
    {
        return await _unitOfWorkManager.WithUnitOfWorkAsync(async () =>
        {
            // Builders append their NpgsqlParameters here, through ref or by sharing the list, and
            // the same list goes to both FromSqlRaw calls, so the count and page queries bind
            // identical placeholders.
            List<NpgsqlParameter> parameters = new List<NpgsqlParameter>();

            // A null tenant id means host data; every tenant condition below switches between IS
            // NULL and an equality on this value.
            int? TenantId = _unitOfWorkManager.Current.GetTenantId();

            if (input.Key == null)
                throw new UserFriendlyException("Please specify resource key");

            string mainkeyAs;
            // The out alias names the main table in every generated fragment and is also its key
            // in tableNames.
            ResourceKey mainKey = input.Key.GetKey(out mainkeyAs);

            Dictionary<string, ResourceKey> tableNames = new Dictionary<string, ResourceKey>
            {
                { mainkeyAs, mainKey }
            };

            #region Dynamic / Static

            // A dynamic key must resolve to a definition, because its Id later filters
            // DynamicEntityDefinitionId; an unknown key throws a UserFriendlyException.
            if (mainKey.IsDynamic)
            {
                ResourceDefinitionCacheItem mainResource = await _resourceDefinitionManager.GetByKeyAsync(mainKey.Key) ??
                                                           throw new UserFriendlyException(L("ResourceNotFound{0}", mainKey.Key));
                mainKey.Id = mainResource.Id;
                // The key is written back under its alias so later lookups through tableNames see
                // the resolved Id.
                tableNames[mainkeyAs] = mainKey;
            }

            #endregion

            #region Columns

            // With no explicit columns, the whole row becomes one jsonb object keyed by alias, for
            // example {"a": {...document, id, CreationTime...}}. The jsonb_build_object opened
            // below is left unclosed so that joins and the OU block can append more 'alias', value
            // pairs, and it is closed later by the ")" append.
            bool buildObject = false;
            string jsonBuildObject = string.Empty;
            if (input.Columns == null || input.Columns.Count == 0)
            {
                #region Dynamic / Static

                if (mainKey.IsDynamic)
                {
                    // The row's Document is merged with its id and audit fields using jsonb ||,
                    // and the timestamps are converted with AT TIME ZONE 'UTC'.
                    jsonBuildObject = $@"
                    jsonb_build_object('{mainkeyAs}', ""{mainkeyAs}"".""{nameof(DynamicEntity.Document)}""
                    || jsonb_build_object('id', ""{mainkeyAs}"".""Id"")
                    || jsonb_build_object('CreationTime', ""{mainkeyAs}"".""{nameof(DynamicEntity.CreationTime)}"" AT TIME ZONE 'UTC')
                    || jsonb_build_object('CreatorUserId', ""{mainkeyAs}"".""{nameof(DynamicEntity.CreatorUserId)}"")
                    || jsonb_build_object('LastModifierUserId', ""{mainkeyAs}"".""{nameof(DynamicEntity.LastModifierUserId)}"")
                    || jsonb_build_object('LastModificationTime', ""{mainkeyAs}"".""{nameof(DynamicEntity.LastModificationTime)}"" AT TIME ZONE 'UTC')";
                }
                else
                {
                    // For a mapped table, CommonHelper.GetJonBuildObject supplies the opening
                    // fragment for the main alias.
                    jsonBuildObject = CommonHelper.GetJonBuildObject(mainKey.Key, mainkeyAs) + jsonBuildObject;
                }

                #endregion

                buildObject = true;
            }

            #endregion

            #region Join

            string joins = string.Empty;
            if (input.Joins != null && input.Joins.Count > 0)
            {
                // Every source and target alias is registered before the loop, so join filters can
                // refer to aliases from any join in the list.
                tableNames = await PrepareTableNames(input.Joins, tableNames);

                foreach (ResourceJoin join in input.Joins)
                {
                    string tidKeyAs = join.Tid.GetKeyAs();
                    string sidKeyAs = join.Sid.GetKeyAs();

                    ResourceKey tidKey = tableNames[tidKeyAs];
                    ResourceKey sidKey = tableNames[sidKeyAs];

                    #region Dynamic / Static

                    // Ids are normally filled by PrepareTableNames or the main-key lookup; this
                    // resolves one only when it is still missing, and an unknown key throws.
                    if (!sidKey.Id.HasValue && sidKey.IsDynamic)
                    {
                        ResourceDefinitionCacheItem sourceResource = await _resourceDefinitionManager.GetByKeyAsync(sidKey.Key)
                                                                     ?? throw new UserFriendlyException(L("ResourceNotFound{0}", sidKey.Key));
                        sidKey.Id = sourceResource.Id;
                    }

                    if (!tidKey.Id.HasValue && tidKey.IsDynamic)
                    {
                        ResourceDefinitionCacheItem targetResource = await _resourceDefinitionManager.GetByKeyAsync(tidKey.Key)
                                                                     ?? throw new UserFriendlyException(L("ResourceNotFound{0}", tidKey.Key));
                        tidKey.Id = targetResource.Id;
                    }

                    #endregion

                    #region Dynamic / Dynamic

                    // Only the target side adds an entry to the row object. A source alias gets
                    // its own entry only if it is the main alias or another join's target, so
                    // joining a→b gives {"a": ..., "b": ...}.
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
                            string staticColumns = CommonHelper.GetJonBuildObjectInsideJoin(tidKey.Key, tidKeyAs);
                            jsonBuildObject = jsonBuildObject + ", " + staticColumns;
                        }
                    }

                    #endregion

                    string extraJoinQuery = string.Empty;
                    // Extra rules on a join become further ON conditions ANDed to the join
                    // condition, and their parameters go into the shared list.
                    if (join.Query is { Rules.Count: > 0 })
                    {
                        StringBuilder joinQuery = FilterQueryBuilder.Convert(join.Query, tableNames, ref parameters);

                        extraJoinQuery = $" AND ({joinQuery})";
                    }

                    #region Dynamic / Dynamic

                    // The four cases select a JoinQueryBuilder variant: a dynamic side is passed
                    // as its definition Id, and a mapped side as its table name (Key). The ! on Id
                    // relies on the resolution steps above.
                    if (tidKey.IsDynamic)
                    {
                        if (sidKey.IsDynamic)
                        {
                            joins += JoinQueryBuilder.JoinQueryBuilder_TargetIsDynamicSourceIsDynamic(
                                TenantId,
                                tidKey.Id!.Value,
                                sidKey.Id!.Value,
                                tidKeyAs,
                                sidKeyAs,
                                join,
                                extraJoinQuery
                            );
                        }
                        else
                        {
                            joins += JoinQueryBuilder.JoinQueryBuilder_TargetIsDynamicSourceIsMapped(
                                TenantId,
                                tidKey.Id!.Value,
                                tidKeyAs,
                                sidKeyAs,
                                join,
                                extraJoinQuery
                            );
                        }
                    }
                    else
                    {
                        if (sidKey.IsDynamic)
                        {
                            joins += JoinQueryBuilder.JoinQueryBuilder_TargetIsMappedSourceIsDynamic(
                                TenantId,
                                sidKey.Id!.Value,
                                tidKey.Key,
                                tidKeyAs,
                                sidKeyAs,
                                join,
                                extraJoinQuery
                            );
                        }
                        else
                        {
                            joins += JoinQueryBuilder.JoinQueryBuilder_TargetIsMappedSourceIsMapped(
                                TenantId,
                                tidKey.Key,
                                tidKeyAs,
                                sidKey.Key,
                                sidKeyAs,
                                join,
                                extraJoinQuery
                            );
                        }
                    }

                    #endregion
                }
            }

            #endregion


            #region Build Columns

            string columns = string.Empty;
            Dictionary<string, string> aggrColumns = new Dictionary<string, string>();
            // Explicit columns become jsonb_build_object arguments, and ColumnBuild records any
            // aggregate columns in aggrColumns, which later decides whether a HAVING clause is
            // built.
            if (!buildObject)
                columns = ColumnBuilder.ColumnBuild(input.Columns, tableNames, ref aggrColumns);

            #endregion

            #region Group

            string groupsInSelect = string.Empty;
            string groupQuery = string.Empty;
            // GroupBuild returns the select expressions and, through out, the GROUP BY list. With
            // no explicit columns, the output is either DataField's column or the grouped
            // expressions. A whole-row object cannot be selected under GROUP BY in PostgreSQL, so
            // buildObject is turned off and the row object built above goes unused.
            if (input.Group != null && input.Group.Count > 0)
            {
                groupsInSelect = GroupBuilder.GroupBuild(
                    input.Group,
                    tableNames,
                    out groupQuery
                );

                if (string.IsNullOrEmpty(columns))
                    columns = !string.IsNullOrWhiteSpace(input.DataField)
                        ? ColumnBuilder.PopulateCommonColumn(input.DataField, tableNames)
                        : groupsInSelect;
                else
                    columns = columns + "," + groupsInSelect;

                buildObject = false;
                groupQuery = " GROUP BY " + groupQuery;
            }

            #endregion

            #region Return organization unit

            // Optional left join to AbpOrganizationUnits that adds the row's
            // organization unit to the output.
            string ouAlias = $"{mainkeyAs}_ou";
            // The OU is rendered as a jsonb object with id, displayName, code and parentId taken
            // from the joined alias, for example "a_ou" for main alias "a".
            string ouJsonExpr = $@"jsonb_build_object(
                    'id', ""{ouAlias}"".""Id"",
                    'displayName', ""{ouAlias}"".""DisplayName"",
                    'code', ""{ouAlias}"".""Code"",
                    'parentId', ""{ouAlias}"".""ParentId""
               )";
            // A LEFT JOIN keeps rows that have no matching OU, whose OU fields then come back
            // null. The tenant condition follows the current tenant, for example "TenantId" = 5 or
            // IS NULL for the host, and soft-deleted units are excluded.
            if (input.ReturnOu)
            {
                string ouTenantCond = !TenantId.HasValue
                    ? $@"""{ouAlias}"".""{nameof(IMayHaveTenant.TenantId)}"" IS NULL"
                    : $@"""{ouAlias}"".""{nameof(IMayHaveTenant.TenantId)}"" = {TenantId}";

                joins += $@"
                LEFT JOIN ""AbpOrganizationUnits"" AS ""{ouAlias}""
                    ON ""{mainkeyAs}"".""OrganizationUnitId"" = ""{ouAlias}"".""Id""
                   AND {ouTenantCond}
                   AND ""{ouAlias}"".""IsDeleted"" = false";

                // Inject into whichever output the resource is going to produce.
                if (buildObject)
                {
                    // In the row-object case the OU becomes a sibling entry beside the alias
                    // entries; with explicit columns and no grouping it is appended as one more
                    // key/value pair of the column object.
                    jsonBuildObject += ", 'organizationUnit', " + ouJsonExpr;
                }
                else if (string.IsNullOrEmpty(groupQuery))
                {
                    columns += ", 'organizationUnit', " + ouJsonExpr;
                }
                // (If group is set, skip — group aggregates don't include OU.)
            }

            #endregion

            // This closes the jsonb_build_object left open above; the string is used only when
            // buildObject is still true.
            jsonBuildObject += ")";

            #region Select Query

            string selectQuery = "SELECT ";
            if (buildObject)
                selectQuery = selectQuery + jsonBuildObject + " AS \"" + nameof(DynamicEntityQuery.Document) + "\" FROM ";
            else
                selectQuery += $@"jsonb_build_object({columns}) AS ""{nameof(DynamicEntityQuery.Document)}"" FROM ";

            #endregion

            #region Dynamic / Static

            string where;
            // Dynamic rows live in the shared DynamicEntity table, so the WHERE clause limits them
            // to the current tenant (or the host), rows not marked deleted, and the main
            // definition Id.
            if (mainKey.IsDynamic)
            {
                if (!TenantId.HasValue)
                    where = $@" WHERE ""{mainkeyAs}"".""{nameof(IMayHaveTenant.TenantId)}"" IS NULL AND ""{mainkeyAs}"".""{nameof(DynamicEntity.IsDeleted)}""=false " +
                            $@"AND ""{mainkeyAs}"".""{nameof(DynamicEntity.DynamicEntityDefinitionId)}"" ={mainKey.Id}";
                else
                    where = $@" WHERE ""{mainkeyAs}"".""{nameof(IMayHaveTenant.TenantId)}""={TenantId} AND ""{mainkeyAs}"".""{nameof(DynamicEntity.IsDeleted)}""=false " +
                            $@"AND ""{mainkeyAs}"".""{nameof(DynamicEntity.DynamicEntityDefinitionId)}"" ={mainKey.Id}";

                selectQuery += $@"""{nameof(DynamicEntity)}"" AS ""{mainkeyAs}""";
            }
            else
            {
                where = WhereBuilder.GetWhereQuery(TenantId, mainKey.Key, mainkeyAs);

                selectQuery += $@"""{mainKey.Key}"" AS ""{mainkeyAs}""";
            }

            // OU scope filter, appended to the conditions above.
            {
                // The int? tenant id is widened to long? for the scope builder. That builder
                // receives the same parameter list, so any placeholders it adds are bound in both
                // queries.
                long? tenantIdForScope = TenantId.HasValue ? TenantId.Value : null;
                string ouClause = CommonHelper.BuildOuScopeClause(
                    mainkeyAs, tenantIdForScope, parameters, input.OuId, input.IncludeChildren, userId);
                where += ouClause;
            }

            #endregion

            #region Filter

            string filter = string.Empty;
            string havingFilter = string.Empty;
            if (input.Filter != null)
            {
                // The filter object is serialized back to JSON and converted twice: once with
                // false for WHERE conditions, and, when aggregate columns exist, once with true
                // for the HAVING conditions.
                string filterExpression = JsonConvert.SerializeObject(input.Filter);

                string filterQuery = FilterBuilder.Convert(
                    filterExpression,
                    tableNames,
                    aggrColumns,
                    false,
                    mainkeyAs,
                    ref parameters,
                    Logger
                );
                filterQuery = filterQuery.TrimEnd();
                // A dangling trailing conjunction is cut off: "x = @p0 and" loses its last 3
                // characters and "x = @p0 or" its last 2, leaving valid SQL inside the
                // parentheses.
                if (filterQuery.EndsWith(" and") || filterQuery.EndsWith(" or"))
                {
                    int conjunctionLength = filterQuery.EndsWith("or") ? 2 : 3;
                    filterQuery = filterQuery.Substring(0, filterQuery.Length - conjunctionLength);
                }

                if (!string.IsNullOrWhiteSpace(filterQuery))
                    filter = " AND (" + filterQuery + ")";

                if (aggrColumns.Count > 0)
                {
                    havingFilter =
                        FilterBuilder.Convert(
                            filterExpression,
                            tableNames,
                            aggrColumns,
                            true,
                            mainkeyAs,
                            ref parameters,
                            Logger
                        );
                    havingFilter = havingFilter.Trim();

                    // The same trailing-conjunction trim is applied to the HAVING text.
                    if (havingFilter.EndsWith(" and") || havingFilter.EndsWith(" or"))
                    {
                        int conjunctionLength = havingFilter.EndsWith("or") ? 2 : 3;
                        havingFilter = havingFilter.Substring(0, havingFilter.Length - conjunctionLength);
                    }
                }
            }

            // Structured query rules are ANDed onto the WHERE clause after any filter conditions.
            if (input.Query != null && input.Query.Rules != null && input.Query.Rules.Count > 0)
            {
                StringBuilder filterQuery = FilterQueryBuilder.Convert(
                    input.Query,
                    tableNames,
                    ref parameters
                );

                filter += $" AND ({filterQuery})";
            }

            string havingQuery = string.Empty;
            if (!string.IsNullOrEmpty(havingFilter))
                havingQuery = " HAVING " + havingFilter;

            #endregion

            #region Sort

            string orderBy = string.Empty;
            // Each sort entry that is kept adds a comma-separated term; ORDER BY is emitted only
            // if at least one term survives.
            if (input.Sort != null && input.Sort.Count > 0)
            {
                StringBuilder orderByBuilder = new StringBuilder(orderBy);
                foreach (var sortString in input.Sort)
                {
                    // Under GROUP BY, a sort on a column that is not grouped is dropped, except
                    // for "count".
                    if (string.IsNullOrEmpty(groupQuery) || GroupBuilder.IsSortColumnInGroup(sortString.Selector, input.Group))
                    {
                        if (orderByBuilder.Length > 0)
                            orderByBuilder.Append(',');
                        orderByBuilder.Append(SortBuilder.Convert(sortString, tableNames));
                    }
                    else if (sortString.Selector == "count")
                    {
                        if (orderByBuilder.Length > 0)
                            orderByBuilder.Append(',');
                        // A "count" sort orders groups by count(*), descending when Desc is set.
                        if (sortString.Desc)
                            orderByBuilder.Append(" count(*) DESC");
                        else
                            orderByBuilder.Append(" count(*) ");
                    }
                }

                if (orderByBuilder.Length > 0)
                    orderBy = "ORDER BY " + orderByBuilder.ToString();
            }

            // Whole-row output with no grouping and no sort falls back to the main alias's Id,
            // descending, so that Skip/Take page over a defined order.
            if (string.IsNullOrWhiteSpace(groupQuery) && string.IsNullOrEmpty(orderBy) && buildObject)
                orderBy = $@"ORDER BY ""{mainkeyAs}"".""{nameof(DynamicEntity.Id)}"" DESC";

            #endregion

            // The count query reuses the same text without ORDER BY and wraps it in SELECT
            // COUNT(*), so under grouping the total counts groups; three groups give a total of 3.
            string command = $"{selectQuery} {joins} {where} {filter} {groupQuery} {havingQuery} {orderBy}";

            string countCommand = $"{selectQuery} {joins} {where} {filter} {groupQuery} {havingQuery}";
            countCommand = "SELECT COUNT(*) FROM (" + countCommand + ") AS countQuery";

            // The SQL is logged with placeholders only; the parameter values are not included.
            Logger.Info("command: " + command);

            // Both raw queries receive the same parameter objects from the shared list.
            var contextQuery = DbContext.DynamicEntitiesQuery.FromSqlRaw(command, parameters.Select(x => (object)x).ToArray());
            var resourceCountQuery = DbContext.DynamicEntitiesCountQuery.FromSqlRaw(countCommand, parameters.Select(x => (object)x).ToArray());

            // The total falls back to 0 when the count query returns no row.
            var resourceCountRow = await resourceCountQuery.FirstOrDefaultAsync();
            var total = resourceCountRow?.count ?? 0;

            // Skip and Take are composed by EF Core on top of the raw SQL, so only the requested
            // page is fetched.
            var rows = await contextQuery.Skip(input.Skip).Take(input.Take).ToListAsync();
            var docs = rows.Select(deq => deq.DocumentObject).ToList();
            return new PagedResultDto<JObject>(total, docs);
        });
    }

    /// <summary>
    /// Registers the source and then the target alias of each join in the given dictionary and
    /// returns that same instance. TryAdd keeps the first entry for an alias, so the main alias or
    /// a repeated alias is neither replaced nor looked up again. A newly added dynamic key without
    /// an Id is resolved through the definition manager, and an unknown key throws a
    /// UserFriendlyException. For example, with main alias "a" and joins a→b, b→c, the aliases b
    /// and c are added.
    /// </summary>
    private async Task<Dictionary<string, ResourceKey>> PrepareTableNames(List<ResourceJoin> joins, Dictionary<string, ResourceKey> tableNames)
    {
        foreach (ResourceJoin join in joins)
        {
            #region Dynamic / Static

            string sidKeyAs;
            ResourceKey sidKey = join.Sid.GetKey(out sidKeyAs);

            if (tableNames.TryAdd(sidKeyAs, sidKey))
            {
                if (sidKey.IsDynamic && !sidKey.Id.HasValue)
                {
                    ResourceDefinitionCacheItem sourceResource = await _resourceDefinitionManager.GetByKeyAsync(sidKey.Key)
                                                                 ?? throw new UserFriendlyException(L("ResourceNotFound{0}", sidKey.Key));
                    sidKey.Id = sourceResource.Id;
                }
            }

            string tidKeyAs;
            ResourceKey tidKey = join.Tid.GetKey(out tidKeyAs);

            if (tableNames.TryAdd(tidKeyAs, tidKey))
            {
                if (tidKey.IsDynamic && !tidKey.Id.HasValue)
                {
                    ResourceDefinitionCacheItem targetResource = await _resourceDefinitionManager.GetByKeyAsync(tidKey.Key)
                                                                 ?? throw new UserFriendlyException(L("ResourceNotFound{0}", tidKey.Key));
                    tidKey.Id = targetResource.Id;
                }
            }

            #endregion
        }

        return tableNames;
    }
}
