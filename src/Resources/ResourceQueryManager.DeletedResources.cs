/*
 * Builds and runs raw PostgreSQL for a paged query over soft-deleted rows of one resource, with
 * optional joins to other resources, filters, grouping and sorting, and returns the total count
 * together with one page. DeletedResources resolves the main key and its alias, looks up
 * definition ids for dynamic resources, then assembles the SELECT, JOIN, WHERE, filter, GROUP BY
 * and ORDER BY strings in that order. The alias-to-key map and one parameter list are shared by
 * every builder call, so all of them see the same aliases and add to the same bound parameters.
 * The private helpers build a field catalog from parsed dynamic schemas, detect date-header group
 * requests, add text search predicates, shape row documents into JSON, copy parameters,
 * de-duplicate input values and derive a lookup query from an existing input.
 */
using Abp.Application.Services.Dto;
using Abp.Dependency;
using Abp.Domain.Uow;
using Abp.UI;
using Bpm.DynamicQL.InputDto;
using Bpm.DynamicQL.Utils;
using Bpm.Resource;
using Bpm.Resources;
using Bpm.Resources.Cache;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;
using Npgsql;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Bpm.DynamicQL;
using Bpm.DynamicQL.QueryBuilder.Dto;
using Bpm.EntityFrameworkCore;
using Bpm.DynamicQL.Fields;
using Newtonsoft.Json.Linq;
using NpgsqlTypes;

namespace Bpm.DynamicQL.Resources
{ 
    public partial class ResourceQueryManager : BpmDomainServiceBase, IResourceQueryManager, ITransientDependency
    {
        /// <summary>
        /// Runs inside a unit of work. It returns the row count of the whole built query together
        /// with the page that input.Skip and input.Take select from it.
        /// </summary>
        public async Task<PagedResultDto<DynamicEntityQuery>> DeletedResources(ResourceQueryInput input)
        {
            // The unit of work supplies Current, which the next line reads for the tenant. The
            // count and the page fetch also run inside it.
            return await _unitOfWorkManager.WithUnitOfWorkAsync(async () =>
            {
                // This list is passed by ref to every FilterBuilder.Convert call for join rules,
                // the filter and the query rules. All of their parameters therefore end up in the
                // one array that FromSqlRaw binds.
                var parameters = new List<NpgsqlParameter>();
                // A null tenant id selects the IS NULL branch of the dynamic WHERE clause further
                // down.
                var TenantId = _unitOfWorkManager.Current.GetTenantId();
                if (input.Key == null)
                    throw new UserFriendlyException("Please specify resource key");

                // GetKey returns the resource key and puts its alias in mainkeyAs. Every table and
                // column reference in the SQL is quoted through this alias.
                var mainKey = CommonHelper.GetKey(input.Key, out var mainkeyAs);

                // Maps each alias to its resource key. The join step adds the joined aliases, and
                // the column, group, filter and sort builders resolve selectors through this map.
                var tableNames = new Dictionary<string, ResourceKey>() { { mainkeyAs, mainKey } };


                // A dynamic main resource is read from the shared DynamicEntity table and
                // restricted by DynamicEntityDefinitionId, so its definition id must be known
                // before the WHERE clause is built. An unknown key fails here with a user-facing
                // error.
                if (mainKey.IsDynamic)
                {
                    var mainResource = await _resourceDefinitionManager.GetByKeyAsync(mainKey.Key) ??
                                       throw new UserFriendlyException(L("ResourceNotFound{0}", mainKey.Key));
                    mainKey.Id = mainResource.Id;
                    // Writing the key back into the map keeps the resolved id in the map whether
                    // ResourceKey is a class or a struct.
                    tableNames[mainkeyAs] = mainKey;
                }

                // When true, the SELECT returns whole row documents rather than listed columns.
                // Grouping turns it off later.
                var buildObject = false;
                var jsonBuildObject = string.Empty;
                var joins = string.Empty;
                IFieldCatalog? fieldCatalog = null;
                if (input.Columns == null || input.Columns.Count == 0)
                {
                    // Opens an outer jsonb_build_object keyed by the alias and leaves it unclosed
                    // so that joined aliases can add pairs inside it. For alias "o" the text
                    // becomes jsonb_build_object('o', "o".document || id || CreationTime ||
                    // LastModificationTime in UTC, and the closing parenthesis is added later.
                    if (mainKey.IsDynamic)

                        jsonBuildObject += $@"
                                             jsonb_build_object('{mainkeyAs}',""{mainkeyAs}"".""{Fields.EntityFields.Document}"" 
                                                                || jsonb_build_object('id', ""{mainkeyAs}"".""Id"") 
                                                                || jsonb_build_object('CreationTime', ""{mainkeyAs}"".""{Fields.EntityFields.CreationTime}"") 
                                                                || jsonb_build_object('LastModificationTime', ""{mainkeyAs}"".""{Fields.EntityFields.LastModificationTime}"" AT TIME ZONE 'UTC')";
                    else
                    {
                        // For a mapped table the helper supplies the opening of the object.
                        // Because the string is still empty here, prepending gives the same text
                        // as assigning it.
                        jsonBuildObject = CommonHelper.GetJonBuildObject(mainKey.Key, mainkeyAs) + jsonBuildObject;
                    }

                    buildObject = true;
                }



                if (input.Joins != null && input.Joins.Count > 0)
                {
                    // The joined aliases are added to the map first, so the catalog built next
                    // also covers the joined schemas.
                    tableNames = await PrepareTableNames(input.Joins, tableNames);
                    fieldCatalog = await BuildFieldCatalogAsync(mainkeyAs, tableNames);
                    foreach (var join in input.Joins)
                    {
                        // Both aliases must already be in tableNames; the indexer below throws
                        // KeyNotFoundException for an alias that PrepareTableNames did not add.
                        var tidKeyAs = CommonHelper.GetKeyAs(join.Tid);
                        var sidKeyAs = CommonHelper.GetKeyAs(join.Sid);

                        ResourceKey tidKey = tableNames[tidKeyAs];

                        ResourceKey sidKey = tableNames[sidKeyAs];


                        // The join builders below read Id.Value for dynamic sides, so a missing id
                        // is looked up here. An unknown key raises a user-facing error instead of
                        // an InvalidOperationException from Value.
                        if (!sidKey.Id.HasValue && sidKey.IsDynamic)
                        {
                            var sourceResource = await _resourceDefinitionManager.GetByKeyAsync(sidKey.Key) ??
                                                 throw new UserFriendlyException(L("ResourceNotFound{0}", sidKey.Key));
                            sidKey.Id = sourceResource.Id;
                        }

                        if (!tidKey.Id.HasValue && tidKey.IsDynamic)
                        {
                            var targetResource = await _resourceDefinitionManager.GetByKeyAsync(tidKey.Key) ??
                                                 throw new UserFriendlyException(L("ResourceNotFound{0}", tidKey.Key));
                            tidKey.Id = targetResource.Id;
                        }

                        // Each joined alias adds a ", 'alias', value" pair inside the still-open
                        // outer object. For example, joining alias "c" to main alias "o" yields a
                        // document with keys "o" and "c".
                        if (buildObject)
                        {


                            if (tidKey.IsDynamic)
                                jsonBuildObject +=
                                    $", '{tidKeyAs}', \"{tidKeyAs}\".\"{Bpm.DynamicQL.Fields.EntityFields.Document}\" || jsonb_build_object('id', \"{tidKeyAs}\".\"Id\")";
                            else
                            {
                                jsonBuildObject +=
                                    ", " + CommonHelper.GetJonBuildObjectInsideJoin(tidKey.Key, tidKeyAs);
                            }


                        }

                        // Join-level rules become an extra condition " AND (...)" that each join
                        // builder receives with the join.
                        var extraJoinQuery = string.Empty;
                        if (join.Query != null && join.Query.Rules != null && join.Query.Rules.Count > 0)
                        {
                            // Rules that cannot be turned into the [selector, operator, value]
                            // filter form are rejected with an error rather than ignored.
                            if (TryConvertQueryToFilterExpression(join.Query, out var joinFilterExpression))
                            {
                                // An empty aggregate map is passed because columns and their
                                // aggregates are only built after all joins are processed.
                                var joinQuery = FilterBuilder.Convert(
                                    joinFilterExpression,
                                    tableNames,
                                    new Dictionary<string, string>(),
                                    false,
                                    mainkeyAs,
                                    ref parameters,
                                    Logger,
                                    fieldCatalog);
                                if (!string.IsNullOrWhiteSpace(joinQuery))
                                {
                                    extraJoinQuery = " AND (" + joinQuery + ")";
                                }
                            }
                            else
                            {
                                throw new UserFriendlyException(
                                    "Unsupported query rule in join.query. Please use filter format [selector, operator, value].");
                            }
                        }

                        // Picks one of four join builders by how target and source are stored.
                        // Dynamic sides are passed by definition id, and mapped sides are passed
                        // by their table key.
                        if (tidKey.IsDynamic)
                        {
                            if (sidKey.IsDynamic)
                                joins += JoinQueryBuilder.JoinQueryBuilder_TargetIsDynamicSourceIsDynamic(
                                    TenantId, tidKey.Id.Value, sidKey.Id.Value, tidKeyAs, sidKeyAs, join, extraJoinQuery);
                            else
                                joins += JoinQueryBuilder.JoinQueryBuilder_TargetIsDynamicSourceIsMapped(
                                    TenantId, tidKey.Id.Value, tidKeyAs, sidKeyAs, join, extraJoinQuery);

                        }


                        else
                        {
                            if (sidKey.IsDynamic)

                                joins += JoinQueryBuilder.JoinQueryBuilder_TargetIsMappedSourceIsDynamic(TenantId,
                                    sidKey.Id.Value,
                                    tidKey.Key,
                                    tidKeyAs, sidKeyAs, join, extraJoinQuery);
                            else
                            {
                                joins += JoinQueryBuilder.JoinQueryBuilder_TargetIsMappedSourceIsMapped(TenantId,
                                    tidKey.Key,
                                    tidKeyAs,
                                    sidKey.Key, sidKeyAs, join, extraJoinQuery);
                            }
                        }
                    }
                }

                // When there are no joins the catalog is built here, covering only the main alias.
                fieldCatalog ??= await BuildFieldCatalogAsync(mainkeyAs, tableNames);

                var columns = string.Empty;
                var aggrColumns = new Dictionary<string, string>();
                // Explicit columns are built only when whole documents are not selected.
                // ColumnBuild also fills aggrColumns, which the main filter and query conversions
                // receive later.
                if (!buildObject)
                {
                    columns = ColumnBuilder.ColumnBuild(input.Columns, tableNames, ref aggrColumns);
                }

                var groupsInSelect = string.Empty;
                var groupQuery = string.Empty;
                var groupOrderBy = string.Empty;
                // Computed before GroupBuild because it changes the group expressions and decides
                // whether ORDER BY follows the group order.
                var isDateHeaderFilterGroupRequest = IsDateHeaderFilterGroupRequest(input, mainkeyAs);
                // Group selects are added to any explicit columns, and buildObject is cleared so
                // that SELECT wraps the combined list in a single jsonb_build_object. For example,
                // columns "'a', x" and groups "'g', y" give "'a', x,'g', y".
                if (input.Group != null && input.Group.Count > 0)
                {
                    groupsInSelect = GroupBuilder.GroupBuild(input.Group, tableNames, out groupQuery, out groupOrderBy, mainkeyAs, fieldCatalog, isDateHeaderFilterGroupRequest);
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

                // Always closes the outer jsonb_build_object opened above for the main alias. Joined aliases
                // add their key/value pairs inside that same call, so all of them must be appended
                // before this line. When grouping has cleared buildObject, the string is built but
                // never used.
                jsonBuildObject += ")";
                // Both forms return a single jsonb value named by EntityFields.Document, which the
                // DynamicEntitiesQuery set reads.
                var selectQuery = "SELECT ";

                if (buildObject)
                {
                    selectQuery += jsonBuildObject + " AS \"" + Bpm.DynamicQL.Fields.EntityFields.Document +
                                   "\" FROM ";
                }

                else
                    selectQuery += $"jsonb_build_object({columns}) AS \"{Bpm.DynamicQL.Fields.EntityFields.Document}\" FROM ";


                string @where;
                if (mainKey.IsDynamic)
                {
                    // The host context has no tenant, and "= NULL" never matches in SQL, so host
                    // rows are matched with IS NULL. For dynamic resources only rows with
                    // IsDeleted=true and the resolved definition id are kept.
                    if (!TenantId.HasValue)
                        where =
                            $" WHERE \"{mainkeyAs}\".\"{Bpm.DynamicQL.Fields.EntityFields.TenantId}\" IS NULL AND \"{mainkeyAs}\".\"IsDeleted\"=true " +
                            $"AND \"{mainkeyAs}\".\"{Bpm.DynamicQL.Fields.EntityFields.DynamicEntityDefinitionId}\" ={mainKey.Id}";
                    else
                        where =
                            $" WHERE \"{mainkeyAs}\".\"{Bpm.DynamicQL.Fields.EntityFields.TenantId}\"={TenantId} AND \"{mainkeyAs}\".\"IsDeleted\"=true " +
                            $"AND \"{mainkeyAs}\".\"{Bpm.DynamicQL.Fields.EntityFields.DynamicEntityDefinitionId}\" ={mainKey.Id}";

                    // FROM the shared DynamicEntity table under the main alias; the join text
                    // follows it in the command.
                    selectQuery +=
                        $"\"{Bpm.DynamicQL.Fields.EntityFields.DynamicEntity}\" AS \"{mainkeyAs}\"";
                }
                else
                {
                    where = WhereBuilder.GetWhereQuery(TenantId, mainKey.Key, mainkeyAs);
                    // Mapped resources are selected from their own table under the main alias, and
                    // WhereBuilder supplies their WHERE clause.
                    selectQuery += $"\"{mainKey.Key}\" AS \"{mainkeyAs}\"";
                }


                // Each filter piece starts with " AND (", so it extends the WHERE clause it
                // follows.
                var filter = string.Empty;

                if (input.Filter != null)
                {
                    // The filter object is serialized back to JSON because FilterBuilder.Convert
                    // takes the expression as a string.
                    string filterExpression =
                        JsonConvert.SerializeObject(input.Filter);

                    var filterQuery = FilterBuilder.Convert(
                        filterExpression,
                        tableNames,
                        aggrColumns,
                        false,
                        mainkeyAs,
                        ref parameters,
                        Logger,
                        fieldCatalog);
                    if (!string.IsNullOrWhiteSpace(filterQuery))
                    {
                        filter = " AND (" + filterQuery + ")";
                    }
                }

                // Query rules are ANDed after the filter, and unsupported rules raise an error
                // just as they do for join rules.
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
                            fieldCatalog);
                        if (!string.IsNullOrWhiteSpace(queryFilterSql))
                        {
                            filter += " AND (" + queryFilterSql + ")";
                        }
                    }
                    else
                    {
                        throw new UserFriendlyException(
                            "Unsupported query rule in 'query'. Please use filter format [selector, operator, value].");
                    }
                }

                var orderBy = string.Empty;

                // For a date-header group request the order follows the group expressions, and
                // input.Sort is ignored.
                if (isDateHeaderFilterGroupRequest && !string.IsNullOrWhiteSpace(groupOrderBy))
                {
                    orderBy = "ORDER BY " + groupOrderBy;
                }
                else if (input.Sort != null && input.Sort.Count > 0)
                {
                    var orderByBuilder = new System.Text.StringBuilder(orderBy);
                    foreach (var sortString in input.Sort)
                    {
                        // While grouping, only sorts on grouped selectors go through SortBuilder,
                        // the selector "count" becomes count(*), and any other sort is dropped.
                        // For example, with Group [status] and Sort [status desc, count desc,
                        // name] the result is status via SortBuilder, then count(*) DESC, and name
                        // is dropped.
                        if (string.IsNullOrEmpty(groupQuery) ||
                            (input.Group ?? new List<ResourceGroup>()).Any(group =>
                                group.Selector.Equals(sortString.Selector)))
                        {
                            if (orderByBuilder.Length > 0)
                            {
                                orderByBuilder.Append(',');
                            }
                            orderByBuilder.Append(SortBuilder.Convert(sortString, tableNames, mainkeyAs, fieldCatalog));
                        }
                        else
                        {
                            if (sortString.Selector == "count")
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
                    }

                    // If every sort was dropped, no ORDER BY is emitted at all.
                    if (orderByBuilder.Length > 0)
                    {
                        orderBy = "ORDER BY " + orderByBuilder.ToString();
                    }
                }

                // The parts are joined with single spaces, so empty parts only leave extra spaces.
                var command =
                    $"{selectQuery} {joins} {where} {filter} {groupQuery} {orderBy}";

                // The Npgsql parameters are bound by their @names, which the filter builders and
                // search predicates placed in the SQL text.
                var contextQuery = DbContext.DynamicEntitiesQuery.FromSqlRaw(
                    ResourceSqlPlanBuilder.EscapeForFromSqlRaw(command), parameters.ToArray());

                // EF Core composes Count and Skip/Take over the raw SQL as a subquery, so the
                // database runs the query twice: once synchronously for the full count and once
                // for the page.
                var resourceCount = contextQuery.Count();
                var resources = await contextQuery.Skip(input.Skip).Take(input.Take).ToListAsync();

                return new PagedResultDto<DynamicEntityQuery>(resourceCount, resources);
            });
        }

        /// <summary>
        /// Only dynamic aliases with a resolved id get a parsed schema; mapped aliases reach the
        /// catalog only through tableNames. Alias lookup in the schema map ignores case.
        /// </summary>
        private async Task<IFieldCatalog> BuildFieldCatalogAsync(
            string mainAlias,
            IDictionary<string, ResourceKey> tableNames)
        {
            var schemaByAlias =
                new Dictionary<string, IDictionary<string, Bpm.Resource.SchemaInfo>>(StringComparer.OrdinalIgnoreCase);

            foreach (var table in tableNames)
            {
                if (!table.Value.IsDynamic || !table.Value.Id.HasValue)
                {
                    continue;
                }

                var def = await _resourceDefinitionManager.GetAsync(table.Value.Id.Value);
                var schema = DynamicEntityDefinitionHelper.ParseSchema(def.JsonDefinition, 0);
                schemaByAlias[table.Key] = schema;
            }

            return new RuntimeFieldCatalog(mainAlias, tableNames, schemaByAlias);
        }

        /// <summary>
        /// Delegates to GroupBuilder.BuildGroupExpression with true as its last argument, so the
        /// caller gets the same expression form that group building uses.
        /// </summary>
        private static string BuildHeaderSelectorExpression(
            Bpm.DynamicQL.Fields.SqlBuiltExpression built,
            Bpm.DynamicQL.Fields.FieldDescriptor descriptor,
            string groupInterval)
        {
            return GroupBuilder.BuildGroupExpression(built, descriptor, groupInterval, true);
        }

        /// <summary>
        /// True only when DataField is set, at least one group uses a date interval, and every
        /// group selector names the same field as DataField. Both sides are qualified against the
        /// main alias and then compared ignoring case, so an unqualified selector and an
        /// alias-qualified one can match.
        /// </summary>
        private static bool IsDateHeaderFilterGroupRequest(ResourceQueryInput input, string mainAlias)
        {
            if (string.IsNullOrWhiteSpace(input.DataField) || input.Group == null || input.Group.Count == 0)
            {
                return false;
            }

            if (!input.Group.Any(group => GroupBuilder.IsDateInterval(group.GroupInterval)))
            {
                return false;
            }

            var qualifiedDataField = FieldExpressionResolver.Qualify(input.DataField, mainAlias);
            return input.Group.All(group =>
                !string.IsNullOrWhiteSpace(group.Selector) &&
                string.Equals(FieldExpressionResolver.Qualify(group.Selector, mainAlias), qualifiedDataField,
                    StringComparison.OrdinalIgnoreCase));
        }

        private void ApplySearchFilter(
            ResourceQueryInput input,
            IDictionary<string, ResourceKey> tableNames,
            string mainAlias,
            IFieldCatalog fieldCatalog,
            ref List<NpgsqlParameter> parameters,
            ref string filter)
        {
            if (string.IsNullOrWhiteSpace(input.SearchValue))
            {
                return;
            }

            if (input.SearchExpr == null || input.SearchExpr.Count == 0)
            {
                return;
            }

            // A missing operation means contains, and any unrecognised operation is treated as
            // contains as well.
            var searchOperation = (input.SearchOperation ?? "contains").Trim().ToLowerInvariant();
            var searchPredicates = new List<string>();

            foreach (var expr in input.SearchExpr.Where(x => !string.IsNullOrWhiteSpace(x)))
            {
                var built = FieldExpressionResolver.Resolve(
                    expr,
                    tableNames,
                    mainAlias,
                    fieldCatalog,
                    out _,
                    out _);

                var parameterName = $"p_search_{parameters.Count}";
                var searchValue = input.SearchValue.Trim();

                // Equality operations use the trimmed value with no wildcards, so under ILIKE they
                // match the whole text ignoring case. notcontains uses the same %value% pattern as
                // contains, and the predicate below negates it.
                var searchPattern = searchOperation switch
                {
                    "startswith" => searchValue + "%",
                    "endswith" => "%" + searchValue,
                    "=" or "==" or "eq" or "equal" or "equals" => searchValue,
                    "notcontains" => "%" + searchValue + "%",
                    _ => "%" + searchValue + "%"
                };

                parameters.Add(new NpgsqlParameter(parameterName, NpgsqlDbType.Text) { Value = searchPattern });

                var predicate = searchOperation switch
                {
                    "=" or "==" or "eq" or "equal" or "equals" => $"{built.RawExpr} ILIKE @{parameterName}",
                    "notcontains" => $"{built.RawExpr} NOT ILIKE @{parameterName}",
                    _ => $"{built.RawExpr} ILIKE @{parameterName}"
                };

                searchPredicates.Add(predicate);
            }

            if (searchPredicates.Count > 0)
            {
                filter += " AND (" + string.Join(" OR ", searchPredicates) + ")";
            }
        }

        /// <summary>
        /// Deep-clones the row document so the entity's own JSON is not changed; a null or
        /// non-object document becomes an empty object. With wrapKey the payload is nested, for
        /// example {"orders": {...}} for resourceKey "orders".
        /// </summary>
        private static JObject BuildDynamicDocumentPayload(
            Bpm.Resource.DynamicEntity row,
            string resourceKey,
            bool includeMeta,
            bool wrapKey)
        {
            var payload = row.Document?.DeepClone() as JObject ?? new JObject();

            if (includeMeta)
            {
                payload["id"] = row.Id;
                // SpecifyKind only labels the stored time as UTC without shifting it. Missing
                // nullable ids and times are written as explicit JSON nulls rather than left out.
                payload["CreationTime"] = JToken.FromObject(DateTime.SpecifyKind(row.CreationTime, DateTimeKind.Utc));
                payload["CreatorUserId"] = row.CreatorUserId.HasValue
                    ? JToken.FromObject(row.CreatorUserId.Value)
                    : JValue.CreateNull();
                payload["ReferenceId"] = row.ReferenceId.HasValue
                    ? JToken.FromObject(row.ReferenceId.Value)
                    : JValue.CreateNull();
                payload["LastModifierUserId"] = row.LastModifierUserId.HasValue
                    ? JToken.FromObject(row.LastModifierUserId.Value)
                    : JValue.CreateNull();
                payload["LastModificationTime"] = row.LastModificationTime.HasValue
                    ? JToken.FromObject(DateTime.SpecifyKind(row.LastModificationTime.Value, DateTimeKind.Utc))
                    : JValue.CreateNull();
            }

            if (!wrapKey)
            {
                return payload;
            }

            return new JObject
            {
                [resourceKey] = payload
            };
        }

        /// <summary>
        /// Each copy carries only the name, NpgsqlDbType and value. Other settings, such as
        /// direction or size, are not copied.
        /// </summary>
        private static List<NpgsqlParameter> CloneParameters(IEnumerable<NpgsqlParameter> parameters)
        {
            var clones = new List<NpgsqlParameter>();
            foreach (var parameter in parameters)
            {
                var clone = new NpgsqlParameter(parameter.ParameterName, parameter.NpgsqlDbType)
                {
                    Value = parameter.Value
                };
                clones.Add(clone);
            }

            return clones;
        }

        /// <summary>
        /// Skips blank entries and keeps the first raw form of each distinct value in input order.
        /// With normalize, values are compared after trimming and lowercasing, so [" A", "a", "b",
        /// ""] gives [" A", "b"]; without it, the comparison is exact and ordinal.
        /// </summary>
        private static List<string> NormalizeResourceInputValues(IEnumerable<string> resourceInput, bool normalize)
        {
            var normalizedValues = new List<string>();
            var seen = new HashSet<string>(StringComparer.Ordinal);
            foreach (var raw in resourceInput)
            {
                if (string.IsNullOrWhiteSpace(raw))
                {
                    continue;
                }

                var normalized = normalize ? raw.Trim().ToLowerInvariant() : raw;
                if (seen.Add(normalized))
                {
                    normalizedValues.Add(raw);
                }
            }

            return normalizedValues;
        }

        /// <summary>
        /// Copies the input by a JSON round trip, so the caller's object is left unchanged and only
        /// serialized properties carry over. The copy keeps the key and existing filters, adds
        /// [LookupField, "in", values] to them, and resets projection, grouping, summaries, sorting
        /// and paging so it returns up to MaxTake key-wrapped rows without metadata.
        /// </summary>
        private static ResourceQueryInput BuildResourcesNonExistLookupQuery(
            ResourceQueryInput input,
            List<string> lookupValues)
        {
            var inputJson = JsonConvert.SerializeObject(input);

            var query = JsonConvert.DeserializeObject<ResourceQueryInput>(inputJson)
                        ?? throw new UserFriendlyException("Invalid resource query input.");

            var valuesFilter = new JArray(input.LookupField, "in", JArray.FromObject(lookupValues));
            query.Filter = CombineResourceFilters(query.Filter, valuesFilter);

            query.Columns = new List<string>();
            query.Select = new List<string>();
            query.DataField = null;
            query.Group = new List<ResourceGroup>();
            query.TotalSummary = new List<SummaryDescriptor>();
            query.GroupSummary = new List<SummaryDescriptor>();
            query.Sort = new List<SortDto>();
            query.Skip = 0;
            query.Take = MaxTake;
            query.RequireTotalCount = false;
            query.IncludeMeta = false;
            query.WrapKey = true;
            query.LookupValues = null;

            return query;
        }
    }
}
