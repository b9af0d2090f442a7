namespace Bpm.DynamicQL.Apps
{
    /// <summary>
    /// Column and table names the app queries use. It sits in the module's namespace so that no
    /// Bpm.DynamicEntityProperties namespace can hide it.
    /// </summary>
    public static class DynamicEntityProperties
    {
        public const string Id = "Id";
        public const string Document = "Document";
        public const string TenantId = "TenantId";
        public const string AppInstanceId = "AppInstanceId";
        public const string AppCode = "AppCode";
        public const string CreatorUserId = "CreatorUserId";
        public const string CreationTime = "CreationTime";
        public const string LastModifierUserId = "LastModifierUserId";
        public const string LastModificationTime = "LastModificationTime";
        public const string ProcessState = "ProcessState";
        public const string AbpUserOrganizationUnits = "AbpUserOrganizationUnits";
    }
}
