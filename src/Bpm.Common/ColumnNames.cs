namespace Bpm.Common
{
    /// <summary>
    /// Column names of the record tables ("DynamicEntity" and the process app data table).
    /// </summary>
    public static class ColumnNames
    {
        public const string Id = "Id";
        public const string Document = "Document";
        public const string CreationTime = "CreationTime";
        public const string CreatorUserId = "CreatorUserId";
        public const string LastModifierUserId = "LastModifierUserId";
        public const string LastModificationTime = "LastModificationTime";
        public const string DynamicEntityDefinitionId = "DynamicEntityDefinitionId";

        /// <summary>
        /// The real columns of a record table; any other selector reads the Document.
        /// </summary>
        public static readonly IReadOnlyCollection<string> DynamicEntityStaticColumns = new[]
        {
            Id, "TenantId", DynamicEntityDefinitionId, CreatorUserId, CreationTime, LastModifierUserId,
            LastModificationTime, "DeleterUserId", "DeletionTime", "IsDeleted", "ReferenceId", "OrganizationUnitId"
        };

        public static class ProcessResource
        {
            public const string Document = "Document";
        }

        public static class DynamicEntityCommon
        {
            public const string TenantId = "TenantId";
            public const string IsDeleted = "IsDeleted";
            public const string DynamicEntityDefinitionId = "DynamicEntityDefinitionId";
        }
    }
}
