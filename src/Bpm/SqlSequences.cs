namespace Bpm
{
    /// <summary>
    /// Column names shared by "DynamicEntity" and "AbpTenants", and the SQL alias of the tenant
    /// table.
    /// </summary>
    public static class SqlSequences
    {
        public const string tenantAs = "tenant";
        public const string TenantId = "TenantId";
        public const string IsDeleted = "IsDeleted";
        public const string Id = "Id";
    }
}
