#nullable disable
using Newtonsoft.Json.Linq;

namespace Bpm.Resource
{
    /// <summary>
    /// One record of a resource definition; its fields live in the jsonb Document column of
    /// the "DynamicEntity" table, with the audited, multi-tenant, soft-deleted columns of Entity.
    /// </summary>
    public class DynamicEntity : Bpm.Entities.Entity
    {
        public const string TableName = "DynamicEntity";
        public const string DocumentColumn = "Document";
        public const string TenantIdColumn = "TenantId";
        public const string IsDeletedColumn = "IsDeleted";
        public const string DynamicEntityDefinitionIdColumn = "DynamicEntityDefinitionId";

        public int DynamicEntityDefinitionId { get; set; }
        public JObject Document { get; set; }
        public string DocumentHash { get; set; }
        public string InitialHash { get; set; }
        public EntityStateEnum EntityState { get; set; }
        public long? ReferenceId { get; set; }
        public long? OrganizationUnitId { get; set; }
    }
}
