/*
 * Builds PostgreSQL text that lists the DynamicEntity rows of one definition visible to a tenant,
 * each as a jsonb "Document" holding the row, its source label and permission flags. BuildUnionSql
 * picks branches from the requested ResourceBranchSet, the visibility mode and the include flags.
 * It adds tenant-preference and override exclusions to the host branches and fills the parameter
 * list. BuildPagedSql or BuildCountSql then wraps that union. The paged form also needs p_take and
 * p_skip, which BuildUnionSql does not create.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Bpm.DynamicQL.InputDto;
using Npgsql;

namespace Bpm.DynamicQL.Resources;

/// <summary>
/// Produces the tenant + host-global + shared resource query as a UNION ALL so
/// the database can page the result with `LIMIT N OFFSET M`.
///
/// Branches:
///   T  Tenant rows owned by the calling tenant.
///   H  Host (TenantId IS NULL) Global/System rows.
///   S  Shared rows shared into the calling tenant.
/// </summary>
public static class ResourceVisibilityQueryBuilder
{
    /// <summary>Flags used by callers to select the tenant/host branches.</summary>
    [Flags]
    public enum ResourceBranchSet
    {
        /// <summary>Tenant rows only.</summary>
        Tenant = 1,

        /// <summary>Host global/system/shared branches.</summary>
        Host = 2,

        /// <summary>Both tenant and host branches (the default).</summary>
        All = Tenant | Host
    }

    /// <summary>
    /// Build a SQL fragment + parameter list for the visibility query.
    ///
    /// Each branch projects a jsonb object aliased as "Document".
    /// </summary>
    public static string BuildUnionSql(
        int definitionId,
        string resourceKey,
        int? tenantId,
        ResourceQueryInput input,
        out List<NpgsqlParameter> parameters,
        ResourceBranchSet branches = ResourceBranchSet.All)
    {
        // A null tenant id or resource key is bound as SQL NULL, and equality with NULL is never
        // true, so predicates on those parameters match nothing.
        parameters = new List<NpgsqlParameter>
        {
            new NpgsqlParameter("p_def_id", definitionId),
            new NpgsqlParameter("p_tenant_id", (object)tenantId ?? DBNull.Value),
            new NpgsqlParameter("p_resource_key", (object)resourceKey ?? DBNull.Value)
        };

        // A blank mode becomes TenantOnly, which enables only the tenant branch because the host
        // branches list other modes.
        var mode = string.IsNullOrWhiteSpace(input.VisibilityMode) ? "TenantOnly" : input.VisibilityMode;
        var branchesSql = new List<string>();

        var includeTenant = (branches & ResourceBranchSet.Tenant) != 0;
        var includeHost = (branches & ResourceBranchSet.Host) != 0;

        // The tenant branch is skipped for a caller without a tenant id and in GlobalOnly or
        // SharedOnly. Any other mode string, even an unrecognised one, includes it.
        if (includeTenant && tenantId.HasValue && mode is not ("GlobalOnly" or "SharedOnly"))
        {
            branchesSql.Add(BuildTenantBranch());
        }

        // The global branch does not need a tenant id, so a host caller in HostAll with
        // IncludeGlobal gets global rows, while the shared branch below is skipped for it.
        if (includeHost && (input.IncludeGlobal || input.IncludeSystem)
                        && mode is "TenantGlobal" or "TenantGlobalShared" or "GlobalOnly" or "HostAll")
        {
            branchesSql.Add(BuildGlobalBranch(tenantId, input));
        }

        // Sharing is always relative to a receiving tenant, so this branch needs a tenant id.
        if (includeHost && input.IncludeShared && tenantId.HasValue
                        && mode is "TenantShared" or "TenantGlobalShared" or "SharedOnly" or "HostAll")
        {
            branchesSql.Add(BuildSharedBranch(input));
        }

        // An empty branch list would leave the wrappers with an empty subquery, so a
        // false-filtered select with the same single "Document" column is returned instead.
        if (branchesSql.Count == 0)
        {
            // No branch applies: a query that returns no rows.
            return @"SELECT jsonb_build_object('id', e.""Id"") AS ""Document""
                         FROM ""DynamicEntity"" e WHERE false";
        }

        // UNION ALL keeps duplicates. Global rows have Global or System scope while shared rows
        // have Shared scope, so those two branches never return the same row.
        return string.Join("\nUNION ALL\n", branchesSql);
    }

    /// <summary>
    /// Wrap the UNION ALL with an outer ORDER BY + LIMIT/OFFSET so the database
    /// can page the result.
    /// </summary>
    public static string BuildPagedSql(string unionSql)
    {
        // Paging by id descending gives a stable order across all branches. The id is read back
        // out of the jsonb and cast so it compares numerically.
        return $@"
SELECT v.""Document""
FROM (
{unionSql}
) AS v
ORDER BY (v.""Document""->>'id')::bigint DESC
LIMIT @p_take OFFSET @p_skip";
    }

    /// <summary>Wrap the UNION ALL with COUNT(*) for pagination totals.</summary>
    public static string BuildCountSql(string unionSql)
    {
        // The cast to int gives the count as an integer instead of PostgreSQL's bigint.
        return $@"SELECT COUNT(*)::int AS count FROM (
{unionSql}
) AS v";
    }

    // -----------------------------------------------------------------
    // Branch builders
    // -----------------------------------------------------------------

    private static string BuildTenantBranch()
    {
        // Rows with no scope count as Tenant. Shared rows the tenant owns appear here labelled
        // TenantSharedOwner, which is why the shared branch excludes the caller's own rows. The
        // owner falls back to TenantId when OwnerTenantId is null.
        return @"
SELECT jsonb_build_object(
    'id',             e.""Id"",
    'tenantId',       e.""TenantId"",
    'ownerTenantId',  coalesce(e.""OwnerTenantId"", e.""TenantId""),
    'scope',          e.""Scope"",
    'effectiveScope', coalesce(e.""Scope"", 'Tenant'),
    'resourceSource', CASE WHEN coalesce(e.""Scope"", 'Tenant') = 'Shared' THEN 'TenantSharedOwner' ELSE 'Tenant' END,
    'document',       e.""Document"",
    'canEdit',        true,
    'canUse',         true,
    'canOverride',    false,
    'canShare',       true,
    'canHide',        false,
    'isHiddenForTenant',   false,
    'isReplacedForTenant', false
) AS ""Document""
FROM ""DynamicEntity"" e
WHERE e.""DynamicEntityDefinitionId"" = @p_def_id
  AND e.""IsDeleted"" = false
  AND e.""TenantId"" = @p_tenant_id
  AND coalesce(e.""Scope"", 'Tenant') IN ('Tenant', 'Shared')";
    }

    /// <summary>
    /// Host rows have TenantId NULL. The scope list follows the flags, for example IncludeGlobal
    /// alone gives ('Global'); the last arm covers both flags being false.
    /// </summary>
    private static string BuildGlobalBranch(int? tenantId, ResourceQueryInput input)
    {
        var scopeIn = input switch
        {
            { IncludeGlobal: true, IncludeSystem: true } => "('Global', 'System')",
            { IncludeGlobal: true } => "('Global')",
            { IncludeSystem: true } => "('System')",
            _ => "('Global', 'System')"
        };

        // Each preference filter returns empty text when tenantId is null, so a host caller sees
        // global rows without any tenant exclusions.
        return $@"
SELECT jsonb_build_object(
    'id',             e.""Id"",
    'tenantId',       e.""TenantId"",
    'ownerTenantId',  e.""OwnerTenantId"",
    'scope',          e.""Scope"",
    'effectiveScope', coalesce(e.""Scope"", 'Tenant'),
    'resourceSource', CASE WHEN coalesce(e.""Scope"", 'Tenant') = 'System' THEN 'System' ELSE 'Global' END,
    'document',       e.""Document"",
    'canEdit',        false,
    'canUse',         true,
    'canOverride',    true,
    'canShare',       false,
    'canHide',        true,
    'isHiddenForTenant',   false,
    'isReplacedForTenant', false
) AS ""Document""
FROM ""DynamicEntity"" e
WHERE e.""DynamicEntityDefinitionId"" = @p_def_id
  AND e.""IsDeleted"" = false
  AND e.""TenantId"" IS NULL
  AND coalesce(e.""Scope"", 'Tenant') IN {scopeIn}
  {BuildHideResourceFilter(tenantId, input)}
  {BuildUseCustomOnlyFilter(tenantId, input)}
  {BuildReplacePreferenceFilter(tenantId, input)}
  {BuildOverrideFilter(tenantId, input)}";
    }

    private static string BuildSharedBranch(ResourceQueryInput input)
    {
        // Shared rows must be active share grants for the calling tenant and
        // not be owned by the calling tenant (otherwise they would already
        // be part of the tenant branch).
        return $@"
SELECT jsonb_build_object(
    'id',             e.""Id"",
    'tenantId',       e.""TenantId"",
    'ownerTenantId',  coalesce(e.""OwnerTenantId"", e.""TenantId""),
    'scope',          e.""Scope"",
    'effectiveScope', coalesce(e.""Scope"", 'Tenant'),
    'resourceSource', 'SharedWithMe',
    'document',       e.""Document"",
    'canEdit',        false,
    'canUse',         true,
    'canOverride',    st.""CanOverride"",
    'canShare',       false,
    'canHide',        true,
    'isHiddenForTenant',   false,
    'isReplacedForTenant', false
) AS ""Document""
FROM ""DynamicEntity"" e
JOIN ""DynamicEntityShareTenant"" st ON st.""DynamicEntityId"" = e.""Id""
WHERE e.""DynamicEntityDefinitionId"" = @p_def_id
  AND e.""IsDeleted"" = false
  AND coalesce(e.""Scope"", 'Tenant') = 'Shared'
  AND st.""IsDeleted"" = false
  AND st.""SharedTenantId"" = @p_tenant_id
  AND coalesce(e.""OwnerTenantId"", e.""TenantId"") <> @p_tenant_id
  AND (st.""ExpiresAt"" IS NULL OR st.""ExpiresAt"" > now())
  {BuildHideResourceFilter(0, input)}
  {BuildUseCustomOnlyFilter(0, input)}
  {BuildReplacePreferenceFilter(0, input)}
  {BuildOverrideFilter(0, input)}";
    }

    /// <summary>
    /// Hides a single entity the tenant marked HideResource, matched by entity id. IncludeHidden
    /// turns the exclusion off.
    /// </summary>
    private static string BuildHideResourceFilter(int? tenantId, ResourceQueryInput input)
    {
        if (input.IncludeHidden || !input.RespectTenantPreferences || !tenantId.HasValue)
            return string.Empty;

        return @"AND NOT EXISTS (
    SELECT 1 FROM ""DynamicEntityTenantPreference"" p
    WHERE p.""TenantId"" = @p_tenant_id
      AND p.""DynamicEntityId"" = e.""Id""
      AND p.""PreferenceType"" = 'HideResource'
      AND p.""IsDeleted"" = false
)";
    }

    /// <summary>
    /// A UseCustomOnlyByKey preference is matched by resource key, not entity id, so it removes
    /// every host and shared row for that key and leaves only the tenant's own rows. IncludeHidden
    /// does not turn this off. With a null key, the comparison matches no preference.
    /// </summary>
    private static string BuildUseCustomOnlyFilter(int? tenantId, ResourceQueryInput input)
    {
        if (!input.RespectTenantPreferences || !tenantId.HasValue)
            return string.Empty;

        return @"AND NOT EXISTS (
    SELECT 1 FROM ""DynamicEntityTenantPreference"" p
    WHERE p.""TenantId"" = @p_tenant_id
      AND p.""ResourceKey"" = @p_resource_key
      AND p.""PreferenceType"" = 'UseCustomOnlyByKey'
      AND p.""IsDeleted"" = false
)";
    }

    /// <summary>
    /// Only a ReplaceResource preference that names a replacement entity removes the source row.
    /// IncludeReplaced shows replaced rows again.
    /// </summary>
    private static string BuildReplacePreferenceFilter(int? tenantId, ResourceQueryInput input)
    {
        if (input.IncludeReplaced || !input.RespectTenantPreferences || !tenantId.HasValue)
            return string.Empty;

        return @"AND NOT EXISTS (
    SELECT 1 FROM ""DynamicEntityTenantPreference"" p
    WHERE p.""TenantId"" = @p_tenant_id
      AND p.""DynamicEntityId"" = e.""Id""
      AND p.""PreferenceType"" = 'ReplaceResource'
      AND p.""ReplacementDynamicEntityId"" IS NOT NULL
      AND p.""IsDeleted"" = false
)";
    }

    /// <summary>
    /// Excludes a source row the tenant has overridden, detected two ways. One is an active Replace
    /// or Copy override record. The other is a tenant entity of the same definition whose document
    /// points back through sourceGlobalEntityId or sourceSharedEntityId. NULLIF maps empty text to
    /// NULL so the bigint cast does not fail on it.
    /// </summary>
    private static string BuildOverrideFilter(int? tenantId, ResourceQueryInput input)
    {
        if (input.IncludeReplaced || !input.PreferTenantOverride || !tenantId.HasValue)
            return string.Empty;

        return @"AND NOT EXISTS (
    SELECT 1 FROM ""DynamicEntityResourceOverride"" o
    WHERE o.""TenantId"" = @p_tenant_id
      AND o.""SourceDynamicEntityId"" = e.""Id""
      AND o.""IsActive"" = true
      AND o.""OverrideMode"" IN ('Replace', 'Copy')
)
AND NOT EXISTS (
    SELECT 1 FROM ""DynamicEntity"" ov
    WHERE ov.""TenantId"" = @p_tenant_id
      AND ov.""IsDeleted"" = false
      AND ov.""DynamicEntityDefinitionId"" = e.""DynamicEntityDefinitionId""
      AND (
            NULLIF(ov.""Document""->>'sourceGlobalEntityId', '')::bigint = e.""Id""
         OR NULLIF(ov.""Document""->>'sourceSharedEntityId', '')::bigint = e.""Id""
      )
)";
    }
}
