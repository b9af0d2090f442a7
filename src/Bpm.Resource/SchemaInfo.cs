#nullable disable
using Newtonsoft.Json.Linq;

namespace Bpm.Resource
{
    /// <summary>
    /// One input field of a Form.io definition: its component type, default value, select data
    /// source, encryption and required flags, and the component itself (Item).
    /// </summary>
    public class SchemaInfo
    {
        public string Type { get; set; }
        public string DefaultValue { get; set; }
        public string DataResource { get; set; }
        public string ValueProperty { get; set; }
        public bool Encrypted { get; set; }
        public bool IsRequired { get; set; }
        public JToken Item { get; set; }
    }
}
