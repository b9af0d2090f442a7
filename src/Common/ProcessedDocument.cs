/*
 * Holds a JSON object together with a settable set of distinct Guid values.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;

namespace Bpm.DynamicQL.Common
{
    class ProcessedDocument
    {
        public JObject Document { get; set; }
        public HashSet<Guid> Files { get; set; }
    }
}
