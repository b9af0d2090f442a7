using Abp.Extensions;
using Abp.Runtime.Validation;
using Bpm.DynamicQL.InputDto;
using Bpm.DynamicQL.Utils;
using Bpm.Workflow;
using Newtonsoft.Json;
using System;
using System.ComponentModel;
using System.Linq;
using System.Runtime.Serialization;
using System.Text.RegularExpressions;

namespace Bpm.DynamicQL
{
    /// <summary>
    /// Request for one resource by Id and QueryString. Both are required in the JSON, and only Id
    /// is cleaned.
    /// </summary>
    public class GetResourceInput : IShouldNormalize
    {
        /// <summary>
        /// In case of UserLookup there is NO DataSource. 
        /// User source is Identity and "key" refer to a user. 
        /// OuKey and ApiKey too.
        /// Key = 0 isn't validate!
        /// </summary>
        [JsonProperty(Required = Required.Always)]
        public required string Id { get; set; }

        [JsonProperty(Required = Required.Always)]
        public required string QueryString { get; set; }

        [DefaultValue(0)]
        public int Skip { get; set; } = 0;

        [DefaultValue(10)]
        public int Limit { get; set; } = 10;

        public string Sort { get; set; } = null;
        public string Field { get; set; } = null;


        /// <summary>
        /// Removes characters matched by CommonHelper.TextNumberDotUnderline_Regex from Id. A blank
        /// Id is skipped.
        /// </summary>
        public void Normalize()
        {
            //especially when called both from ui (like mainController.handleApi()) & call apis obtain Columns that end with "Id" from tables of BPM context dont have "Id" in end so nor found!
            if (!Id.IsNullOrWhiteSpace())
            {
                Id = Regex.Replace(Id, CommonHelper.TextNumberDotUnderline_Regex, string.Empty);
            }
        }
        [OnDeserialized]
        internal void OnDeserialized(StreamingContext c)
        {
            // Negative Skip becomes 0. Limit of 0 or less falls back to 10, so a page size is
            // always positive.
            if (Skip < 0) Skip = 0;
            if (Limit <= 0) Limit = 10;
            Normalize();
        }
    }
}
