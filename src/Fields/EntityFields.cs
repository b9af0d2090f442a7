namespace Bpm.DynamicQL.Fields
{
    /// <summary>
    /// Table and column names of the record table.
    /// </summary>
    public static class EntityFields
    {
        public const string DynamicEntity = "DynamicEntity";
        public const string Document = "Document";
        public const string TenantId = "TenantId";
        public const string DynamicEntityDefinitionId = "DynamicEntityDefinitionId";
        public const string CreationTime = "CreationTime";
        public const string LastModificationTime = "LastModificationTime";
    }
}
