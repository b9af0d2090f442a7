/*
 * Counts the rows that a resource query would return from PostgreSQL, where the main resource is
 * either a dynamic resource stored in the shared "DynamicEntity" table or a mapped table named by
 * its key. Inside one unit of work it resolves keys to definition ids and builds the SQL in order:
 * join clauses, a tenant- and deletion-aware FROM/WHERE, an optional organization-unit
 * restriction, GROUP BY, filter, HAVING, query-rule and search conditions. Every condition builder
 * appends to one shared NpgsqlParameter list, which is handed to the final raw SQL call, so all
 * building must finish before execution. A missing count row yields zero.
 */
using Abp.Domain.Uow;
using Abp.UI;
using Bpm.DynamicQL.Fields;
using Bpm.DynamicQL.InputDto;
using Bpm.DynamicQL.QueryBuilder.Dto;
using Bpm.DynamicQL.Utils;
using Bpm.DynamicQL.Validation;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Npgsql;
using NpgsqlTypes;
using Newtonsoft.Json.Linq;
using Abp.Dependency;
using Castle.Core.Logging;

namespace Bpm.DynamicQL.Resources
{
    public partial class ResourceQueryManager : BpmDomainServiceBase, IResourceQueryManager, ITransientDependency
    {
        public async Task<int> ResourcesCount(ResourceQueryInput input)
        {
            // The whole build and the database call run inside one unit of work, so Current is set
            // when the tenant id is read and when the definition lookups and the final query run.
            return await _unitOfWorkManager.WithUnitOfWorkAsync(async () =>
            {
                // make list of parameters
                var parameters = new List<NpgsqlParameter>();

                // The tenant id comes from the unit of work, not from the input; a null value
                // means the host side and becomes "TenantId IS NULL" for dynamic resources below.
                var tenantId = _unitOfWorkManager.Current.GetTenantId();

                if (input.Key == null)
                {
                    throw new UserFriendlyException("Please specify resource key");
                }

                //.........................................................................
                // Fetch main resource name

                string mainKeyAs;
                // The returned key describes the resource, and the alias from the out parameter is
                // the name used in SQL and the key of tableNames; joins later look up both sides
                // by alias.
                var mainKey = CommonHelper.GetKey(input.Key, out mainKeyAs);

                var tableNames = new Dictionary<string, ResourceKey>
                {
                    { mainKeyAs, mainKey }
                };

                // Only dynamic resources need a definition id, because their rows are selected by
                // DynamicEntityDefinitionId; an unknown key stops the request with a user-facing
                // error.
                if (mainKey.IsDynamic)
                {
                    var mainResource = await _resourceDefinitionManager.GetByKeyAsync(mainKey.Key) ?? throw new UserFriendlyException(L("ResourceNotFound{0}", mainKey.Key));
                    mainKey.Id = mainResource.Id;

                    tableNames[mainKeyAs] = mainKey;
                }

                //.........................................................................
                // Join resources (Mandatory for PostgreSQL)

                //join resources
                string joins = string.Empty;
                IFieldCatalog fieldCatalog = null;
                // Joins are optional; when present, tableNames is widened with the joined keys
                // first, so the field catalog built next can resolve fields of every joined alias
                // used in join filters.
                if (input.Joins != null && input.Joins.Count > 0)
                {
                    tableNames = await PrepareTableNames(input.Joins, tableNames);
                    fieldCatalog = await BuildFieldCatalogAsync(mainKeyAs, tableNames);

                    foreach (var join in input.Joins)
                    {
                        // Table/Query names as specifed by the user (alias if specified)
                        var tidKeyAs = CommonHelper.GetKeyAs(join.Tid);
                        var sidKeyAs = CommonHelper.GetKeyAs(join.Sid);

                        // Both indexers throw if PrepareTableNames did not register the alias
                        // named by the join's Tid or Sid.
                        var tidKey = tableNames[tidKeyAs];
                        var sidKey = tableNames[sidKeyAs];

                        // A key whose Id is already set is not looked up again, so a resource used
                        // in several joins triggers only one definition lookup.
                        if (sidKey.IsDynamic && !sidKey.Id.HasValue)
                        {
                            var sourceResource = await _resourceDefinitionManager.GetByKeyAsync(sidKey.Key) ?? throw new UserFriendlyException(L("ResourceNotFound{0}", sidKey.Key));
                            sidKey.Id = sourceResource.Id;
                        }
                        if (tidKey.IsDynamic && !tidKey.Id.HasValue)
                        {
                            var targetResource = await _resourceDefinitionManager.GetByKeyAsync(tidKey.Key) ?? throw new UserFriendlyException(L("ResourceNotFound{0}", tidKey.Key));
                            tidKey.Id = targetResource.Id;
                        }

                        string extraJoinQuery = string.Empty;
                        // Join rules become an extra " AND (...)" on that join's condition; they
                        // are converted without aggregates or HAVING, and any rule that cannot be
                        // turned into a filter expression rejects the request.
                        if (join.Query?.Rules != null && join.Query.Rules.Count > 0)
                        {
                            if (TryConvertQueryToFilterExpression(join.Query, out var joinFilterExpression))
                            {
                                var joinQuery = FilterBuilder.Convert(joinFilterExpression, tableNames, new Dictionary<string, string>(), false, mainKeyAs, ref parameters, Logger, fieldCatalog);
                                if (!string.IsNullOrWhiteSpace(joinQuery))
                                {
                                    extraJoinQuery = $" AND ({joinQuery})";
                                }
                            }
                            else
                            {
                                throw new UserFriendlyException("Unsupported query rule in join.query. Please use filter format [selector, operator, value].");
                            }
                        }

                        // One of four builders is chosen from the dynamic/mapped combination of
                        // target and source; dynamic sides are passed by their resolved definition
                        // id, mapped sides by table name. The Id.Value reads rely on the lookups
                        // just above.
                        if (tidKey.IsDynamic)
                        {
                            if (sidKey.IsDynamic)
                                joins += JoinQueryBuilder.JoinQueryBuilder_TargetIsDynamicSourceIsDynamic(tenantId, tidKey.Id.Value, sidKey.Id.Value, tidKeyAs, sidKeyAs, join, extraJoinQuery);
                            else
                                joins += JoinQueryBuilder.JoinQueryBuilder_TargetIsDynamicSourceIsMapped(tenantId, tidKey.Id.Value, tidKeyAs, sidKeyAs, join, extraJoinQuery);
                        }
                        else
                        {
                            if (sidKey.IsDynamic)
                                joins += JoinQueryBuilder.JoinQueryBuilder_TargetIsMappedSourceIsDynamic(tenantId, sidKey.Id.Value, tidKey.Key, tidKeyAs, sidKeyAs, join, extraJoinQuery);
                            else
                            {
                                joins += JoinQueryBuilder.JoinQueryBuilder_TargetIsMappedSourceIsMapped(tenantId, tidKey.Key, tidKeyAs, sidKey.Key, sidKeyAs, join, extraJoinQuery);
                            }
                        }
                    }
                }

                //.........................................................................
                // Build FROM and WHERE query

                // Build WHERE query
                string fromClause;
                string whereClause;

                if (mainKey.IsDynamic)
                {
                    fromClause = $"\"DynamicEntity\" AS \"{mainKeyAs}\"";
                    // Tenant id and definition id are written into the SQL text as numbers rather
                    // than parameters; with no tenant, only host rows (TenantId IS NULL) are
                    // counted.
                    if (tenantId == null)
                        whereClause =
                            $" WHERE \"{mainKeyAs}\".\"TenantId\" IS NULL" +
                            $" AND \"{mainKeyAs}\".\"IsDeleted\"=false" +
                            $" AND \"{mainKeyAs}\".\"DynamicEntityDefinitionId\"={mainKey.Id}";
                    else
                        whereClause =
                            $" WHERE \"{mainKeyAs}\".\"TenantId\"={tenantId} AND \"{mainKeyAs}\".\"IsDeleted\"=false" +
                            $" AND \"{mainKeyAs}\".\"DynamicEntityDefinitionId\"={mainKey.Id}";
                }
                else
                {
                    fromClause = $"\"{mainKey.Key}\" AS \"{mainKeyAs}\"";
                    // Mapped tables get their tenant and soft-delete conditions from WhereBuilder,
                    // keyed by table name and alias.
                    whereClause = WhereBuilder.GetWhereQuery(tenantId, mainKey.Key, mainKeyAs);
                }

                // Keeps only rows whose Document JSON field, "employeeId" unless OuIdField is
                // given, holds the id of a user assigned (non-deleted assignment) to any
                // organization unit the logged-in user belongs to. For example, "42" counts when
                // user 42 shares a unit with the caller, while "abc" or a missing field casts to
                // NULL and matches nothing.
                if (input.OnlyInMyOrgUnit)
                {
                    if (!input.LoggedUserId.HasValue)
                        throw new UserFriendlyException("User is not logged in.");

                    var ouUserIdJsonField = string.IsNullOrWhiteSpace(input.OuIdField) ? "employeeId" : input.OuIdField.Trim();
                    // The caller's user id and the JSON field name are bound as parameters, so the
                    // field name is read with ->> at run time rather than spliced into the SQL.
                    var pMyUserId = new NpgsqlParameter("p_my_user_id", input.LoggedUserId.Value);
                    parameters.Add(pMyUserId);
                    var pOuUserIdField = new NpgsqlParameter("p_ou_user_id_field", ouUserIdJsonField);
                    parameters.Add(pOuUserIdField);

                    whereClause += $@"
                        AND EXISTS (
                            SELECT 1
                            FROM ""AbpUserOrganizationUnits"" AS assignedOu
                            WHERE
                            assignedOu.""{nameof(Abp.Authorization.Users.UserOrganizationUnit.IsDeleted)}"" = false AND
                            assignedOu.""UserId"" = (
                                CASE
                                    WHEN (""{mainKeyAs}"".""Document""->>@p_ou_user_id_field) ~ '^\d+$'
                                    THEN (""{mainKeyAs}"".""Document""->>@p_ou_user_id_field)::bigint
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

                // The catalog is built here only when no joins were given; otherwise the one built
                // for the joins is reused.
                fieldCatalog ??= await BuildFieldCatalogAsync(mainKeyAs, tableNames);

                // Build GROUP BY clause
                string groupQuery = string.Empty;
                string groupsInSelect = string.Empty;
                var isDateHeaderFilterGroupRequest = IsDateHeaderFilterGroupRequest(input, mainKeyAs);
                if (input.Group != null && input.Group.Count > 0)
                {
                    string groupCols;
                    string groupOrderBy;
                    // The GROUP BY columns come back through the out parameter; only those columns
                    // are used to build the grouping clause of the count.
                    groupsInSelect = GroupBuilder.GroupBuild(input.Group, tableNames, out groupCols, out groupOrderBy, mainKeyAs, fieldCatalog, isDateHeaderFilterGroupRequest);
                    groupQuery = " GROUP BY " + groupCols;
                }

                // Build filter query
                string filter = string.Empty;
                string havingQuery = string.Empty;
                var aggrColumns = new Dictionary<string, string>();
                // The filter is serialized to JSON and converted twice, first for row conditions
                // and then with the HAVING flag for aggregate conditions; both calls share
                // aggrColumns and the parameter list.
                if (input.Filter != null)
                {
                    var filterExpression = JsonConvert.SerializeObject(input.Filter);
                    var filterQuery = FilterBuilder.Convert(filterExpression, tableNames, aggrColumns, false, mainKeyAs, ref parameters, Logger, fieldCatalog);
                    filterQuery = (filterQuery ?? string.Empty).TrimEnd();
                    // A dangling connector is cut off; for "x = @p0 and", "and" does not end with
                    // "or", so three characters go and "x = @p0 " remains, while a trailing " or"
                    // loses two.
                    if (filterQuery.EndsWith(" and") || filterQuery.EndsWith(" or"))
                    {
                        filterQuery = filterQuery[..(filterQuery.EndsWith("or") ? ^2 : ^3)];
                    }
                    if (!string.IsNullOrWhiteSpace(filterQuery))
                        filter += string.Format(" AND ({0})", filterQuery);

                    var havingFilter = FilterBuilder.Convert(filterExpression, tableNames, aggrColumns, true, mainKeyAs, ref parameters, Logger, fieldCatalog);
                    // Unlike the WHERE part, the HAVING text is trimmed at both ends before the
                    // same connector removal.
                    havingFilter = (havingFilter ?? string.Empty).Trim();
                    if (havingFilter.EndsWith(" and") || havingFilter.EndsWith(" or"))
                    {
                        havingFilter = havingFilter[..(havingFilter.EndsWith("or") ? ^2 : ^3)];
                    }

                    if (!string.IsNullOrWhiteSpace(havingFilter))
                        havingQuery = string.Format(" HAVING {0}", havingFilter);
                }

                // Top-level query rules follow the join-rule path: converted rules are ANDed into
                // the WHERE filter, and unconvertible rules reject the request.
                if (input.Query?.Rules != null && input.Query.Rules.Count > 0)
                {
                    if (TryConvertQueryToFilterExpression(input.Query, out var queryFilterExpression))
                    {
                        var queryFilter = FilterBuilder.Convert(queryFilterExpression, tableNames, aggrColumns, false, mainKeyAs, ref parameters, Logger, fieldCatalog);
                        if (!string.IsNullOrWhiteSpace(queryFilter))
                        {
                            filter += $" AND ({queryFilter})";
                        }
                    }
                    else
                    {
                        throw new UserFriendlyException("Unsupported query rule in 'query'. Please use filter format [selector, operator, value].");
                    }
                }

                // The search step may add both conditions to filter and values to parameters, so
                // it must run before the SQL is assembled.
                ApplySearchFilter(input, tableNames, mainKeyAs, fieldCatalog, ref parameters, ref filter);

                var baseFromWhereSql = ResourceSqlPlanBuilder.BuildBaseFromWhere(fromClause, joins, whereClause, filter);
                // The count statement wraps the base FROM/WHERE with the grouping and HAVING
                // clauses and receives "p_count_limit" as a parameter name; the text is passed
                // through EscapeForFromSqlRaw before it reaches FromSqlRaw.
                var countSql = ResourceSqlPlanBuilder.BuildCountSql(baseFromWhereSql, groupQuery, havingQuery, false, "p_count_limit");
                var countQuery = DbContext.DynamicEntitiesCountQuery.FromSqlRaw(
                    ResourceSqlPlanBuilder.EscapeForFromSqlRaw(countSql),
                    parameters.ToArray());
                // Only the first row is read; when none comes back, the null-conditional below
                // turns the result into 0.
                var count = await countQuery.FirstOrDefaultAsync();

                return count?.count ?? 0;
            });
        }
    }
}
