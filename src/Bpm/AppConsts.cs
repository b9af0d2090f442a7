/*
 * Names the "DynamicEntity" table's columns: tenant, soft-delete flag, definition id and the JSON
 * document.
 */
namespace Bpm
{
    public static class AppConsts
    {
        /// <summary>
        /// Column names of the "DynamicEntity" table.
        /// </summary>
        public static class DynamicEntity
        {
            public const string TenantId = "TenantId";
            public const string IsDeleted = "IsDeleted";
            public const string DynamicEntityDefinitionId = "DynamicEntityDefinitionId";
            public const string Document = "Document";
        }
    }
}
