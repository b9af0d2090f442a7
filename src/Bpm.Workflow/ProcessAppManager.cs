#nullable disable
using Abp.EntityFrameworkCore;
using Bpm.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore;
using Npgsql;

namespace Bpm.Workflow
{
    /// <summary>
    /// Reads process apps of the current tenant, falling back to the host's.
    /// </summary>
    public class ProcessAppManager : BpmDomainServiceBase
    {
        private readonly IDbContextProvider<BpmDbContext> _dbContextProvider;

        public ProcessAppManager(IDbContextProvider<BpmDbContext> dbContextProvider)
        {
            _dbContextProvider = dbContextProvider;
        }

        /// <summary>
        /// The live app with this code (the tenant's before the host's), or null. Without
        /// includeForm, WebFormDefinition is left null.
        /// </summary>
        public async Task<ProcessApp> GetAppAsync(string appCode, bool includeForm)
        {
            var tenantId = CurrentUnitOfWork?.GetTenantId() ?? AbpSession.TenantId;
            var apps = await _dbContextProvider.GetDbContext().Database.SqlQueryRaw<ProcessApp>(
                    "SELECT \"Id\", \"TenantId\", \"AppCode\", \"Name\", \"WebFormDefinition\" " +
                    "FROM \"WorkflowProcessApp\" WHERE \"AppCode\" = @p_app_code AND NOT \"IsDeleted\" " +
                    "AND (\"TenantId\" IS NULL OR \"TenantId\" = @p_tenant_id) " +
                    "ORDER BY \"TenantId\" IS NULL, \"Id\" LIMIT 1",
                    new NpgsqlParameter("p_app_code", appCode ?? string.Empty),
                    new NpgsqlParameter("p_tenant_id", NpgsqlTypes.NpgsqlDbType.Integer) { Value = (object)tenantId ?? DBNull.Value })
                .ToListAsync();
            var app = apps.FirstOrDefault();
            if (app != null && !includeForm)
                app.WebFormDefinition = null;
            return app;
        }
    }
}
