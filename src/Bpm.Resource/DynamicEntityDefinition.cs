#nullable disable
namespace Bpm.Resource
{
    /// <summary>
    /// A resource definition: its key and its Form.io JSON (JsonDefinition), per tenant or host.
    /// </summary>
    public class DynamicEntityDefinition
    {
        public int Id { get; set; }
        public int? TenantId { get; set; }
        public string Key { get; set; }
        public string ModuleCode { get; set; }
        public string JsonDefinition { get; set; }
        public bool IsDeleted { get; set; }
    }
}
