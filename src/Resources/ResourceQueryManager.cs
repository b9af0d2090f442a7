/*
 * Runs read queries over dynamic resources stored as jsonb documents in PostgreSQL's DynamicEntity
 * table and returns JSON shaped for a grid: data pages, distinct header-filter values, raw
 * document pages, index suggestions and a report of lookup values with no matching row. Most entry
 * points run inside a unit of work and read the current tenant from it. The SQL they build is
 * scoped by tenant, soft-delete flag and resource definition id. It goes through
 * EscapeForFromSqlRaw before FromSqlRaw maps each row onto DynamicEntitiesQuery's Document column.
 * LoadData and GetResourcesNonExist both build on the paged Resources query of this partial class.
 */
using Abp.Application.Services.Dto;
using Abp.Collections.Extensions;
using Abp.Dependency;
using Abp.Domain.Uow;
using Abp.EntityFrameworkCore;
using Abp.UI;
using Bpm.Configuration;
using Bpm.DynamicQL.Fields;
using Bpm.DynamicQL.InputDto;
using Bpm.DynamicQL.QueryBuilder;
using Bpm.DynamicQL.QueryBuilder.Dto;
using Bpm.DynamicQL.Utils;
using Bpm.EntityFrameworkCore;
using Bpm.Resource;
using Bpm.Resources;
using Bpm.Resources.Cache;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Npgsql;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using NpgsqlTypes;

namespace Bpm.DynamicQL.Resources
{
    public partial class ResourceQueryManager : BpmDomainServiceBase, IResourceQueryManager, ITransientDependency
    {
        private readonly IDbContextProvider<BpmDbContext> _dbContextProvider;
        private readonly IUnitOfWorkManager _unitOfWorkManager;
        private readonly IResourceManager _resourceManager;
        private readonly IResourceDefinitionManager _resourceDefinitionManager;
        /// <summary>
        /// Resolved once per instance in the constructor and kept nullable, so an unset timeout
        /// stays distinct from a configured one.
        /// </summary>
        private readonly int? _resourceQueryCommandTimeoutSeconds;
        private const string GroupCountAlias = "__dx_group_count";
        private const int DefaultTake = 50;
        private const int MaxTake = 200000;
        /// <summary>
        /// LoadData adds its keyset hint only above this offset: Skip 10001 adds it, while Skip
        /// 10000 does not.
        /// </summary>
        private const int KeysetSwitchThreshold = 10000;

        public ResourceQueryManager(
            IDbContextProvider<BpmDbContext> dbContextProvider,
            IUnitOfWorkManager unitOfWorkManager,
            IResourceManager resourceManager,
            IResourceDefinitionManager resourceDefinitionManager,
            IAppConfigurationAccessor appConfigurationAccessor)
        {
            _dbContextProvider = dbContextProvider;
            _unitOfWorkManager = unitOfWorkManager;
            _resourceManager = resourceManager;
            _resourceDefinitionManager = resourceDefinitionManager;
            _resourceQueryCommandTimeoutSeconds = ResolveResourceQueryCommandTimeoutSeconds(appConfigurationAccessor);
        }

        /// <summary>
        /// Read on each access, so every query uses the context of the unit of work that is active
        /// at that moment.
        /// </summary>
        private BpmDbContext DbContext => _dbContextProvider.GetDbContext();

        /// <summary>
        /// Fills one JObject in steps: the page from Resources supplies data and totalCount, then
        /// summaries, grouping and a keyset hint are added as the input asks.
        /// </summary>
        public async Task<JObject> LoadData(ResourceQueryInput input)
        {
            var page = await Resources(input);

            var payload = new JObject
            {
                ["data"] = JArray.FromObject(page.Items),
                ["totalCount"] = page.TotalCount
            };

            // The `is { Count: > 0 }` pattern is false for both null and empty lists, so neither
            // case adds a summary key.
            if (input.TotalSummary is { Count: > 0 })
            {
                var summaryValues = await GetResourceSummaryValuesAsync(input);
                payload["summary"] = JArray.FromObject(summaryValues);
            }

            if (input.Group is { Count: > 0 })
            {
                // Groups are built only from the items of the current page, so data is replaced
                // and groupCount counts the entries of the returned list, not groups across the
                // whole result.
                var groupedData = BuildNestedGroups(page.Items, input.Group, input.GroupSummary);
                payload["data"] = JArray.FromObject(groupedData);
                payload["groupCount"] = groupedData.Count;
            }

            // OFFSET paging gets slower the deeper it goes, so past 10,000 skipped rows the client
            // is told to page by id, unless its userData flag useKeyset already reads true.
            if (input.Skip > KeysetSwitchThreshold && !ReadUserDataBool(input.UserData, "useKeyset"))
            {
                payload["userData"] = new JObject
                {
                    ["suggestedUseKeyset"] = true,
                    ["keysetField"] = "id"
                };
            }

            return payload;
        }

        /// <summary>
        /// Returns the distinct values of one selector for a dynamic resource, narrowed by the grid
        /// filter and an optional search, with Skip and Take paging.
        /// </summary>
        public async Task<List<HeaderFilterValueDto>> LoadHeaderFilterValues(HeaderFilterLoadInput input)
        {
            return await _unitOfWorkManager.WithUnitOfWorkAsync(async () =>
            {
                var tenantId = _unitOfWorkManager.Current.GetTenantId();
                if (string.IsNullOrWhiteSpace(input.Key))
                {
                    throw new UserFriendlyException("Please specify resource key");
                }

                if (string.IsNullOrWhiteSpace(input.Selector))
                {
                    throw new UserFriendlyException("Please specify selector");
                }

                // The alias returned here quotes every column below, and it is the only name in
                // tableNames, so the selector and the filter can resolve only against the main
                // resource.
                var mainKey = CommonHelper.GetKey(input.Key, out var mainAlias);
                if (!mainKey.IsDynamic)
                {
                    throw new UserFriendlyException("HeaderFilterValues currently supports dynamic resources only.");
                }

                var mainResource = await _resourceDefinitionManager.GetByKeyAsync(mainKey.Key)
                    ?? throw new UserFriendlyException(L("ResourceNotFound{0}", mainKey.Key));
                // The definition id is copied onto the key so the WHERE clause and anything
                // reading tableNames see it.
                mainKey.Id = mainResource.Id;

                var tableNames = new Dictionary<string, ResourceKey>(StringComparer.OrdinalIgnoreCase)
                {
                    [mainAlias] = mainKey
                };

                // The field catalog lets the resolver and FilterBuilder map field names to typed
                // SQL. built.RawExpr is the plain expression, and descriptor together with
                // GroupInterval shapes the selected value.
                var fieldCatalog = await BuildFieldCatalogAsync(mainAlias, tableNames);
                var built = FieldExpressionResolver.Resolve(
                    input.Selector,
                    tableNames,
                    mainAlias,
                    fieldCatalog,
                    out _,
                    out var descriptor
                );
                var selectorExpr = BuildHeaderSelectorExpression(built, descriptor, input.GroupInterval);

                var parameters = new List<NpgsqlParameter>();
                // A null tenant needs IS NULL, because = NULL matches no row in SQL. tenantId is a
                // nullable integer, so it is written straight into the text.
                var where = tenantId == null
                    ? $@"""{mainAlias}"".""{AppConsts.DynamicEntity.TenantId}"" IS NULL"
                    : $@"(""{mainAlias}"".""{AppConsts.DynamicEntity.TenantId}""={tenantId})";
                where += $@" AND ""{mainAlias}"".""{AppConsts.DynamicEntity.IsDeleted}""=false";
                where += $@" AND ""{mainAlias}"".""{AppConsts.DynamicEntity.DynamicEntityDefinitionId}""={mainKey.Id}";

                if (input.Filter != null)
                {
                    // The filter is serialized back to a JSON string for FilterBuilder, which
                    // appends its parameters to the shared list by ref. The search parameter below
                    // is then named from the list's count, so after two filter parameters it
                    // becomes p_hf_search_2.
                    var filterExpression = JsonConvert.SerializeObject(input.Filter);
                    var extra = FilterBuilder.Convert(
                        filterExpression,
                        tableNames,
                        new Dictionary<string, string>(),
                        false,
                        mainAlias,
                        ref parameters,
                        Logger,
                        fieldCatalog
                    );
                    if (!string.IsNullOrWhiteSpace(extra))
                    {
                        where += $" AND ({extra})";
                    }
                }

                if (!string.IsNullOrWhiteSpace(input.SearchValue))
                {
                    // The value is trimmed and wrapped in %, so ' ab ' becomes %ab% and ILIKE
                    // matches it anywhere, ignoring case. The match runs against the raw
                    // expression, not the grouped selector expression.
                    var p = new NpgsqlParameter($"p_hf_search_{parameters.Count}", NpgsqlDbType.Text)
                    {
                        Value = "%" + input.SearchValue.Trim() + "%"
                    };
                    parameters.Add(p);
                    where += $" AND ({built.RawExpr} ILIKE @{p.ParameterName})";
                }

                // PostgreSQL orders SELECT DISTINCT only by what it selects, so the rows are ordered
                // by the selected jsonb object, which compares by its one value. Each value is
                // wrapped in a jsonb object so the row maps onto the Document column of
                // DynamicEntitiesQuery.
                var sql = $@"
SELECT DISTINCT jsonb_build_object('value', {selectorExpr}) AS ""Document""
FROM ""DynamicEntity"" AS ""{mainAlias}""
WHERE {where}
ORDER BY ""Document""
LIMIT {input.Take} OFFSET {input.Skip}";

                // The whole text goes through EscapeForFromSqlRaw because FromSqlRaw reads braces
                // as parameter placeholders.
                var rows = await DbContext
                    .DynamicEntitiesQuery
                    .FromSqlRaw(ResourceSqlPlanBuilder.EscapeForFromSqlRaw(sql), parameters.ToArray())
                    .ToListAsync();

                return rows
                    .Select(x =>
                    {
                        // Both a JSON null and a missing key leave Value and Text null.
                        x.DocumentObject.TryGetValue("value", out var valueToken);
                        var normalized = valueToken?.Type == JTokenType.Null ? null : valueToken;
                        return new HeaderFilterValueDto
                        {
                            Value = normalized,
                            Text = normalized?.ToString()
                        };
                    })
                    .ToList();
            });
        }

        /// <summary>
        /// Wraps the key in an input object and defers to the overload below.
        /// </summary>
        public async Task<List<string>> GetIndexRecommendations(string key)
        {
            return await GetIndexRecommendations(new IndexRecommendationInput { Key = key });
        }

        /// <summary>
        /// Returns DDL text and executes none of it. The pg_trgm extension line comes first, then
        /// the indexes built from each resolved definition's parsed schema.
        /// </summary>
        public async Task<List<string>> GetIndexRecommendations(IndexRecommendationInput input)
        {
            return await _unitOfWorkManager.WithUnitOfWorkAsync(async () =>
            {
                // Callers may pass null; an empty input is used in its place.
                input ??= new IndexRecommendationInput();
                var definitions = await ResolveIndexRecommendationDefinitions(input);
                var result = new List<string>
                {
                    "CREATE EXTENSION IF NOT EXISTS pg_trgm;"
                };
                foreach (var definition in definitions)
                {
                    var schema = DynamicEntityDefinitionHelper.ParseSchema(definition.JsonDefinition, 0);
                    result.AddRange(BuildDefinitionIndexes(definition.Id, schema));
                }

                return result;
            });
        }

        /// <summary>
        /// Load list of data
        /// </summary>
        /// <param name="input">input</param>
        public async Task<List<JObject>> GetResources(GetResourceInput input)
        {
            return await _unitOfWorkManager.WithUnitOfWorkAsync(async () =>
            {
                var TenantId = _unitOfWorkManager.Current.GetTenantId();
                // A Limit of 0 is read as unset and becomes 10. Any other value goes to Take
                // unchanged.
                if (input.Limit == 0)
                {
                    input.Limit = 10;
                }
                // The key users is matched case-insensitively and is served by GetFormApiUsersData
                // instead of DynamicEntity rows.
                if (input.Id.ToLower().Equals("users"))
                {
                    return await GetFormApiUsersData(input);
                }
                var whereQuery = string.Empty;
                var resourceDef = await _resourceDefinitionManager.GetByKeyAsync(input.Id) ?? throw new UserFriendlyException(L("ResourceNotFound{0}", input.Id));
                // Only one table is queried, so columns are left unqualified. A null tenant
                // selects host rows through IS NULL.
                if (TenantId == null)
                    whereQuery = $@"
                    ""{AppConsts.DynamicEntity.TenantId}"" IS NULL AND
                    ""{AppConsts.DynamicEntity.IsDeleted}""=false AND
                    ""{AppConsts.DynamicEntity.DynamicEntityDefinitionId}"" ={resourceDef.Id}";
                else
                    whereQuery = $@"
                    ""{AppConsts.DynamicEntity.TenantId}""={TenantId} AND
                    ""{AppConsts.DynamicEntity.IsDeleted}""=false AND
                    ""{AppConsts.DynamicEntity.DynamicEntityDefinitionId}"" ={resourceDef.Id}";

                var parameters = new List<NpgsqlParameter>();
                var resourceSchema = DynamicEntityDefinitionHelper.ParseSchema(resourceDef.JsonDefinition, 0);
                // The query string becomes SQL conditions checked against the resource schema,
                // with its values added to parameters. An empty result adds nothing to the WHERE
                // clause.
                var filterQuery = GetResourceHelper.ProcessQueryString(input.QueryString, ref parameters, Logger, resourceSchema);
                if (!string.IsNullOrWhiteSpace(filterQuery))
                {
                    whereQuery += " AND ( " + filterQuery + " )";
                }

                var sortQuery = string.Empty;
                if (input.Sort != null)
                {
                    // Sort takes the form 'field [ASC|DESC]' split on single spaces, and any other
                    // direction is dropped, leaving ascending order. For example, 'name desc'
                    // gives Document->>'name' DESC. Quotes in the field are doubled to keep it
                    // inside the literal, and ->> yields text, so '10' sorts before '9'.
                    var sortField = input.Sort.Split(' ');
                    if (sortField?.Length > 0)
                    {
                        var direction = sortField.Length > 1 ? sortField[1].Trim().ToUpperInvariant() : string.Empty;
                        var sortDirection = direction == "ASC" || direction == "DESC" ? " " + direction : string.Empty;
                        var sortKey = sortField[0].Replace("'", "''");
                        sortQuery = $@" ""{AppConsts.DynamicEntity.Document}""->>'{sortKey}'{sortDirection}";
                    }
                }
                else
                {
                    // With no sort given, the newest rows come first by Id.
                    sortQuery = @" ""Id"" DESC";
                }

                // Each row becomes {id, data}, where data is the document with id merged in. On
                // jsonb, || lets the right side win, so the row's Id replaces any id key stored in
                // the document.
                var selectCommand = $@"
                    SELECT
                        jsonb_build_object(
                            'id', ""Id"",
                            'data',
                                ""Document""
                                || jsonb_build_object('id', ""Id"")
                        ) AS ""Document""
                    FROM ""DynamicEntity"" 
                    WHERE {whereQuery}
                    ORDER BY {sortQuery}";
                var contextQuery = DbContext.DynamicEntitiesQuery.FromSqlRaw(
                    ResourceSqlPlanBuilder.EscapeForFromSqlRaw(selectCommand),
                    parameters.ToArray());
                // EF Core wraps the raw SQL as a subquery and applies OFFSET and LIMIT around it
                // in the database.
                var resourcesQuery = await contextQuery.Skip(input.Skip).Take(input.Limit).ToListAsync();
                return resourcesQuery.Select(deq => deq.DocumentObject).ToList();
            });
        }

        /// <summary>
        /// Reports which supplied lookup values have no matching row by querying the matches
        /// through Resources and comparing normalized keys in memory.
        /// </summary>
        public async Task<GetResourcesNonExistOutput> GetResourcesNonExist(ResourceQueryInput input)
        {
            return await _unitOfWorkManager.WithUnitOfWorkAsync(async () =>
            {
                if (input == null)
                {
                    throw new UserFriendlyException("Input is required.");
                }

                if (string.IsNullOrWhiteSpace(input.Key))
                {
                    throw new UserFriendlyException("key is required.");
                }

                if (string.IsNullOrWhiteSpace(input.LookupField))
                {
                    throw new UserFriendlyException("lookupField is required.");
                }

                if (input.LookupValues == null)
                {
                    throw new UserFriendlyException("lookupValues is required.");
                }

                // All counts are taken from the normalized list, not the raw input. Existing is
                // derived as input minus missing, so 5 values with 2 missing give 3 existing.
                var resourceInputValues = NormalizeResourceInputValues(input.LookupValues, true);
                var output = new GetResourcesNonExistOutput
                {
                    ResourceInputCount = resourceInputValues.Count
                };

                // With nothing to look up, only ResourceInputCount is set and no query runs.
                if (resourceInputValues.Count == 0)
                {
                    return output;
                }

                // Only the alias is needed here, to read the lookup field from each returned row.
                CommonHelper.GetKey(input.Key, out var mainAlias);
                var lookupQuery = BuildResourcesNonExistLookupQuery(input, resourceInputValues);
                var existingRows = await Resources(lookupQuery);
                // Blank values are dropped so they can't count as matches. The rest are normalized
                // into an ordinal set for lookups.
                var existingLookupKeys = existingRows.Items
                    .Select(row => ReadLookupValue(row, input.LookupField, mainAlias))
                    .Where(value => !string.IsNullOrWhiteSpace(value))
                    .Select(NormalizeLookupKey)
                    .ToHashSet(StringComparer.Ordinal);

                // Each input value is normalized the same way before the check, so both sides
                // compare the same key form. The output keeps the values as given and in input
                // order.
                output.ResourcesNonExist = resourceInputValues
                    .Where(value => !existingLookupKeys.Contains(NormalizeLookupKey(value)))
                    .ToList();
                output.ResourceNonExistCount = output.ResourcesNonExist.Count;
                output.ResourceExistingCount = output.ResourceInputCount - output.ResourceNonExistCount;
                return output;
            });
        }
    }
}
