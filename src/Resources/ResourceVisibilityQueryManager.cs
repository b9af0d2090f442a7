/*
 * Returns a page of JSON documents for a resource key, either from one database context or from a
 * tenant database followed by the host database. The entry point defaults the visibility mode and
 * normalizes skip and take. It then resolves the key through CommonHelper and checks the tenant's
 * connection string to choose a path. The single-context path resolves one definition id,
 * optionally runs a count query, and then runs a paged data query. The split path queries tenant
 * branches and host branches in separate units of work, caps each at MaxTake rows, then merges and
 * pages in memory.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Abp.Application.Services.Dto;
using Abp.Dependency;
using Abp.Domain.Repositories;
using Abp.Domain.Uow;
using Abp.EntityFrameworkCore;
using Abp.Runtime.Session;
using Abp.UI;
using Bpm.Configuration;
using Bpm.DynamicQL.Utils;
using Bpm.EntityFrameworkCore;
using Bpm.MultiTenancy;
using Bpm.Resource;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json.Linq;
using Npgsql;

namespace Bpm.DynamicQL.Resources;

public class ResourceVisibilityQueryManager : BpmDomainServiceBase, ITransientDependency
{
    private readonly IDbContextProvider<BpmDbContext> _dbContextProvider;
    private readonly IUnitOfWorkManager _unitOfWorkManager;
    private readonly IRepository<Tenant> _tenantRepository;
    private readonly IAbpSession _abpSession;
    /// <summary>
    /// Null when the setting is missing, unparsable or not positive, and then passed as null to
    /// every DbCommandTimeoutScope.
    /// </summary>
    private readonly int? _resourceQueryCommandTimeoutSeconds;
    /// <summary>
    /// A take of zero or less becomes DefaultTake, and a larger one is clamped to MaxTake, which
    /// also caps each branch query in the split path.
    /// </summary>
    private const int DefaultTake = 50;
    private const int MaxTake = 200000;

    public ResourceVisibilityQueryManager(
        IDbContextProvider<BpmDbContext> dbContextProvider,
        IUnitOfWorkManager unitOfWorkManager,
        IRepository<Tenant> tenantRepository,
        IAbpSession abpSession,
        IAppConfigurationAccessor appConfigurationAccessor)
    {
        _dbContextProvider = dbContextProvider;
        _unitOfWorkManager = unitOfWorkManager;
        _tenantRepository = tenantRepository;
        _abpSession = abpSession;
        // Read once per instance, so the setting is fixed for this object's lifetime.
        _resourceQueryCommandTimeoutSeconds = ResolveResourceQueryCommandTimeoutSeconds(appConfigurationAccessor);
    }

    /// <summary>
    /// Resolved on every access, so it gives the context of whichever unit of work is current at
    /// that moment; the host query depends on this after it opens its own unit of work.
    /// </summary>
    private BpmDbContext DbContext => _dbContextProvider.GetDbContext();

    /// <summary>
    /// ResourcesWithVisibility — hai luồng:
    /// <list type="bullet">
    /// <item>Host dùng chung DB: một lần query (tenant+host rows trong cùng context).</item>
    /// <item>Tenant đã tách DB: truy vấn DB tenant rồi DB host (2 lần), merge + phân trang trên server.</item>
    /// </list>
    /// Thứ tự cố định: TenantRows trước HostRows.
    /// </summary>
    public async Task<PagedResultDto<JObject>> ResourcesWithVisibility(ResourceQueryInput input)
    {
        // Only null is rejected here; an empty key continues into CommonHelper.GetKey.
        if (input.Key == null)
            throw new UserFriendlyException("Please specify resource key");

        if (string.IsNullOrWhiteSpace(input.VisibilityMode))
        {
            // This mutates the caller's input object, so the builder sees the defaulted mode.
            input.VisibilityMode = "TenantGlobalShared";
        }

        // For example, Skip -5 gives 0, Take 0 gives 50, and Take 500000 gives 200000.
        var skip = input.Skip < 0 ? 0 : input.Skip;
        var take = input.Take <= 0 ? DefaultTake : Math.Min(input.Take, MaxTake);
        var currentTenantId = _abpSession.TenantId;
        // Only the Key of the helper's result is used, and the out value is discarded.
        var resourceKey = CommonHelper.GetKey(input.Key, out _).Key;

        // Host sessions have no tenant id, so they skip the tenant lookup and always take the
        // single-context path.
        var separateDb = currentTenantId.HasValue && await TenantHasSeparateDatabaseAsync(currentTenantId.Value);
        if (!separateDb)
        {
            return await QuerySingleContextAsync(input, resourceKey, currentTenantId, skip, take);
        }

        return await QuerySplitAcrossDatabasesAsync(input, resourceKey, currentTenantId, skip, take);
    }

    private async Task<PagedResultDto<JObject>> QuerySingleContextAsync(
        ResourceQueryInput input,
        string resourceKey,
        int? currentTenantId,
        int skip,
        int take)
    {
        return await _unitOfWorkManager.WithUnitOfWorkAsync(async () =>
        {
            using var timeoutScope = new DbCommandTimeoutScope(
                DbContext.Database,
                _resourceQueryCommandTimeoutSeconds);

            // A result of 0 means no definition matched, because FirstOrDefaultAsync on an int
            // yields 0.
            var defId = await ResolveDefinitionIdAsync(resourceKey, hostOnly: false, preferTenantId: currentTenantId);
            if (defId == 0)
            {
                return new PagedResultDto<JObject>(0, new List<JObject>());
            }

            // One parameter list comes from the builder, and both the count and data queries are
            // built from clones of it.
            var unionSql = ResourceVisibilityQueryBuilder.BuildUnionSql(
                defId, resourceKey, currentTenantId, input, out var parameters,
                ResourceVisibilityQueryBuilder.ResourceBranchSet.All);

            var total = 0;
            if (input.RequireTotalCount)
            {
                var countSql = ResourceVisibilityQueryBuilder.BuildCountSql(unionSql);
                // Each command gets fresh parameter objects, so the count and data commands never
                // share instances.
                var countParams = CloneParameters(parameters);
                var countResult = await DbContext.DynamicEntitiesCountQuery
                    .FromSqlRaw(ResourceSqlPlanBuilder.EscapeForFromSqlRaw(countSql), countParams.ToArray())
                    .FirstOrDefaultAsync();
                // When RequireTotalCount is false, total stays 0 even though rows are returned.
                total = countResult?.count ?? 0;
            }

            var dataSql = ResourceVisibilityQueryBuilder.BuildPagedSql(unionSql);
            var dataParams = CloneParameters(parameters);
            // Paging parameters are added only to the data query's clone, so the count query never
            // receives them.
            dataParams.Add(new NpgsqlParameter("p_take", NpgsqlTypes.NpgsqlDbType.Integer) { Value = take });
            dataParams.Add(new NpgsqlParameter("p_skip", NpgsqlTypes.NpgsqlDbType.Integer) { Value = skip });

            var rows = await DbContext.DynamicEntitiesQuery
                .FromSqlRaw(ResourceSqlPlanBuilder.EscapeForFromSqlRaw(dataSql), dataParams.ToArray())
                .ToListAsync();

            return new PagedResultDto<JObject>(total, rows.ConvertAll(r => r.DocumentObject));
        });
    }

    /// <summary>
    /// Hai DB khác nhau: truy vấn lần lượt tenant → host, merge server-side, phân trang sau cùng.
    /// Thứ tự Merge: TenantRows rồi HostRows.
    /// </summary>
    private async Task<PagedResultDto<JObject>> QuerySplitAcrossDatabasesAsync(
        ResourceQueryInput input,
        string resourceKey,
        int? currentTenantId,
        int skip,
        int take)
    {
        var tenantRows = await _unitOfWorkManager.WithUnitOfWorkAsync(async () =>
        {
            using var timeoutScope = new DbCommandTimeoutScope(
                DbContext.Database,
                _resourceQueryCommandTimeoutSeconds);

            // A definition owned by the current tenant is preferred, and a host definition is the
            // fallback.
            var tenantDefId = await ResolveDefinitionIdAsync(resourceKey, hostOnly: false, preferTenantId: currentTenantId);
            if (tenantDefId == 0)
                return new List<JObject>();

            return await ExecuteBranchesAsync(
                tenantDefId, resourceKey, currentTenantId, input,
                ResourceVisibilityQueryBuilder.ResourceBranchSet.Tenant);
        });

        List<JObject> hostRows;
        // RequiresNew opens a separate unit of work, so setting the tenant id to null affects only
        // the host query and resolves a host-side context.
        using (var uow = _unitOfWorkManager.Begin(new UnitOfWorkOptions
        {
            Scope = System.Transactions.TransactionScopeOption.RequiresNew,
            IsTransactional = false
        }))
        {
            using (_unitOfWorkManager.Current.SetTenantId(null))
            using (_unitOfWorkManager.Current.DisableFilter(Abp.Domain.Uow.AbpDataFilters.MayHaveTenant))
            using (new DbCommandTimeoutScope(DbContext.Database, _resourceQueryCommandTimeoutSeconds))
            {
                var hostDefId = await ResolveDefinitionIdAsync(resourceKey, hostOnly: true, preferTenantId: null);
                hostRows = hostDefId == 0
                    ? new List<JObject>()
                    : await ExecuteBranchesAsync(
                        hostDefId, resourceKey, currentTenantId, input,
                        ResourceVisibilityQueryBuilder.ResourceBranchSet.Host);
                // The unit of work is completed inside the tenant, filter and timeout scopes,
                // before they are disposed.
                await uow.CompleteAsync();
            }
        }

        // The merged rows are ordered by id, newest first, and skip and take apply only
        // after merging. As a result, the total counts both branches up to their caps.
        var merged = ResourceVisibilityMerger.Merge(tenantRows, hostRows);
        // Total is the size of the merged list, built from branch results already capped at
        // MaxTake, and RequireTotalCount has no effect on this path.
        var total = merged.Count;
        // For example, skip 100 and take 50 return merged items 100 to 149.
        var pageItems = merged.Skip(skip).Take(take).ToList();

        return new PagedResultDto<JObject>(total, pageItems);
    }

    private async Task<List<JObject>> ExecuteBranchesAsync(
        int definitionId,
        string resourceKey,
        int? tenantId,
        ResourceQueryInput input,
        ResourceVisibilityQueryBuilder.ResourceBranchSet branches)
    {
        var unionSql = ResourceVisibilityQueryBuilder.BuildUnionSql(
            definitionId, resourceKey, tenantId, input, out var parameters, branches);

        // The SQL orders by the document id cast to bigint, so each id must be numeric text.
        // MaxTake is a compile-time constant, so interpolating it adds no user input to the SQL.
        var sql = $@"
SELECT v.""Document""
FROM (
{unionSql}
) AS v
ORDER BY (v.""Document""->>'id')::bigint DESC
LIMIT {MaxTake}";

        // The parameters are used for a single command here, so they are not cloned.
        var rows = await DbContext.DynamicEntitiesQuery
            .FromSqlRaw(ResourceSqlPlanBuilder.EscapeForFromSqlRaw(sql), parameters.ToArray())
            .ToListAsync();

        return rows.ConvertAll(r => r.DocumentObject);
    }

    /// <summary>
    /// Tenant được coi là tách DB nếu cấu hình có <see cref="Tenant.ConnectionString"/>.
    /// Nếu DB thực tế cùng host nhưng vẫn có connection string riêng, kết quả có thể bị tách đôi không cần thiết.
    /// </summary>
    private async Task<bool> TenantHasSeparateDatabaseAsync(int tenantId)
    {
        // A new non-transactional unit of work with tenant id null reads the tenant record on the
        // host side, independent of any ambient unit of work.
        using var uow = _unitOfWorkManager.Begin(new UnitOfWorkOptions
        {
            Scope = System.Transactions.TransactionScopeOption.RequiresNew,
            IsTransactional = false
        });
        using var _ = _unitOfWorkManager.Current.SetTenantId(null);
        var tenant = await _tenantRepository.FirstOrDefaultAsync(tenantId);
        // A missing tenant or a blank connection string yields false, which selects the
        // single-context path.
        var result = tenant != null && !string.IsNullOrWhiteSpace(tenant.ConnectionString);
        await uow.CompleteAsync();
        return result;
    }

    private async Task<int> ResolveDefinitionIdAsync(string key, bool hostOnly, int? preferTenantId)
    {
        // Soft-deleted definitions are excluded.
        var query = DbContext.DynamicEntityDefinitions.AsNoTracking().Where(d => d.Key == key && !d.IsDeleted);
        if (hostOnly)
            query = query.Where(d => d.TenantId == null);
        else
            query = query.Where(d => d.TenantId == preferTenantId || d.TenantId == null);

        // Tenant-owned rows sort as 0 and host rows as 1. For example, if tenant 5 owns id 12 and
        // the host owns id 3, the query returns 12.
        return await query
            .OrderBy(d => d.TenantId == null ? 1 : 0)
            .Select(d => d.Id)
            .FirstOrDefaultAsync();
    }

    private static List<NpgsqlParameter> CloneParameters(List<NpgsqlParameter> source)
    {
        var clone = new List<NpgsqlParameter>(source.Count);
        foreach (var p in source)
        {
            // Only the name and value are copied, so any explicit NpgsqlDbType on the source is
            // not carried over.
            clone.Add(new NpgsqlParameter(p.ParameterName, p.Value));
        }

        return clone;
    }

    private static int? ResolveResourceQueryCommandTimeoutSeconds(IAppConfigurationAccessor appConfigurationAccessor)
    {
        var raw = appConfigurationAccessor.Configuration["ResourceQuery:CommandTimeoutSeconds"];
        // For example, "30" gives 30, while "0", "-5", "abc" or a missing value give null.
        return int.TryParse(raw, out var seconds) && seconds > 0 ? seconds : null;
    }
}
