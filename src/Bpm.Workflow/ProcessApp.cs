#nullable disable
namespace Bpm.Workflow
{
    /// <summary>
    /// A process app ("WorkflowProcessApp"): its code and the Form.io JSON of its web form.
    /// </summary>
    public class ProcessApp
    {
        public long Id { get; set; }
        public int? TenantId { get; set; }
        public string AppCode { get; set; }
        public string Name { get; set; }
        public string WebFormDefinition { get; set; }
    }
}
