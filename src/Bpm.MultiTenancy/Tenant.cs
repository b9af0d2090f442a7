using Abp.Domain.Entities;

namespace Bpm.MultiTenancy
{
    /// <summary>
    /// A tenant (table "AbpTenants"). A tenant with a ConnectionString keeps its records in its own
    /// database; the others share the host's.
    /// </summary>
    public class Tenant : Entity<int>, ISoftDelete
    {
        public string? Name { get; set; }
        public string? TenancyName { get; set; }
        public bool IsDeleted { get; set; }
        public string? ConnectionString { get; set; }
    }
}
