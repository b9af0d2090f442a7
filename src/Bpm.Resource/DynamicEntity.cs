#nullable disable
using Newtonsoft.Json.Linq;

namespace Bpm.Resource
{
    /// <summary>
    /// One record of a resource definition; its fields live in the jsonb Document column of
    /// the "DynamicEntity" table.
    /// </summary>
    public class DynamicEntity
    {
        public const string TableName = "DynamicEntity";
        public const string DocumentColumn = "Document";
        public const string TenantIdColumn = "TenantId";
        public const string IsDeletedColumn = "IsDeleted";
        public const string DynamicEntityDefinitionIdColumn = "DynamicEntityDefinitionId";

        public long Id { get; set; }
        public int? TenantId { get; set; }
        public int DynamicEntityDefinitionId { get; set; }
        public JObject Document { get; set; }
        public string DocumentHash { get; set; }
        public string InitialHash { get; set; }
        public EntityStateEnum EntityState { get; set; }
        public long? ReferenceId { get; set; }
        public long? OrganizationUnitId { get; set; }
        public DateTime CreationTime { get; set; }
        public long? CreatorUserId { get; set; }
        public DateTime? LastModificationTime { get; set; }
        public long? LastModifierUserId { get; set; }
        public bool IsDeleted { get; set; }
        public long? DeleterUserId { get; set; }
        public DateTime? DeletionTime { get; set; }
    }
}
