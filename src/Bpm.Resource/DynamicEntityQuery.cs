#nullable disable
using System.ComponentModel.DataAnnotations.Schema;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Bpm.Resource
{
    /// <summary>
    /// Keyless row of the module's raw queries: each query projects one jsonb column "Document".
    /// </summary>
    public class DynamicEntityQuery
    {
        [NotMapped]
        [JsonIgnore]
        public long Id { get; set; }

        [JsonIgnore]
        public string Document { get; set; }

        [NotMapped]
        public JObject DocumentObject => Document == null ? null : JObject.Parse(Document);
    }
}
