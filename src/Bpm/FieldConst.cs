namespace Bpm
{
    /// <summary>
    /// Column names of the "DynamicEntity" table (and of "AbpTenants" for Id and IsDeleted).
    /// </summary>
    public static class FieldConst
    {
        public const string Document = "Document";
        public const string Id = "Id";
        public const string TenantId = "TenantId";
        public const string IsDeleted = "IsDeleted";
        public const string CreatorUserId = "CreatorUserId";
        public const string CreationTime = "CreationTime";
        public const string LastModifierUserId = "LastModifierUserId";
        public const string LastModificationTime = "LastModificationTime";
    }
}
