namespace Bpm
{
    /// <summary>
    /// Columns every multi-tenant, soft-deleted table has.
    /// </summary>
    public static class EntityCommonField
    {
        public const string TenantId = "TenantId";
        public const string IsDeleted = "IsDeleted";
    }
}
