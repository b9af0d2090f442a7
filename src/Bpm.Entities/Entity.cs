/*
 * Plain auto-properties with no logic; DynamicEntity inherits them, and the record queries read
 * these columns by name.
 */
namespace Bpm.Entities
{
    /// <summary>
    /// The audited, multi-tenant, soft-deleted shape of the product's tables.
    /// </summary>
    public class Entity
    {
        public long Id { get; set; }
        /// <summary>
        /// Null marks a host row, which host-side queries match with TenantId IS NULL.
        /// </summary>
        public int? TenantId { get; set; }
        public long? CreatorUserId { get; set; }
        public DateTime CreationTime { get; set; }
        public long? LastModifierUserId { get; set; }
        public DateTime? LastModificationTime { get; set; }
        public long? DeleterUserId { get; set; }
        public DateTime? DeletionTime { get; set; }
        public bool IsDeleted { get; set; }
    }
}
