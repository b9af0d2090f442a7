using Abp.Extensions;
using Abp.Runtime.Validation;
using Bpm.DynamicQL.Utils;
using Bpm.Workflow;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.Serialization;
using System.Text.RegularExpressions;
using Bpm.DynamicQL.InputDto;

namespace Bpm.DynamicQL
{
    /// <summary>
    /// Request for resource queries. OnDeserialized repairs paging and defaults when the request is
    /// read by Json.NET, and ABP's Normalize cleans Key again later. Running Normalize twice gives
    /// the same result because the regex replace is repeated on already cleaned text.
    /// </summary>
    public class ResourceQueryInput : IShouldNormalize
    {
        /// <summary>
        /// multaban muhtasar banevshtan bishazad "u.id" esm sotoone marboote ra estekhraj mikonad
        /// </summary>
        public List<string> Columns { get; set; } = new();


        /// <summary>
        /// In case of UserLookup there is NO DataSource. 
        /// User source is Identity and "key" refer to a user. 
        /// OuKey and ApiKey too.
        /// Key = 0 isn't validate!
        /// </summary>
        [JsonProperty(Required = Required.Always)]
        public required string Key { get; set; }
        public string DataField { get; set; }
        public string SearchValue { get; set; }

        public List<ResourceJoin> Joins { get; set; } = new();
        public object Filter { get; set; }

        public ResourceQuery Query { get; set; }


        public string LookupField { get; set; }
        public List<string> LookupValues { get; set; }
        public JObject UserData { get; set; }


        /// <summary>
        /// Alias for Columns. It is used only when Columns arrives null or empty.
        /// </summary>
        public List<string> Select { get; set; } = new(); // == Columns


        //---

        public List<SortDto> Sort { get; set; } = new();
        public List<ResourceGroup> Group { get; set; } = new();

        //---


        public List<SummaryDescriptor> TotalSummary { get; set; } = new();

        //---

        public List<SummaryDescriptor> GroupSummary { get; set; } = new();

        //---

        public List<string> SearchExpr { get; set; } = new();
        public string SearchOperation { get; set; } = "contains";

        [DefaultValue(ResourceGlue.and)]
        public ResourceGlue? Glue { get; set; } = ResourceGlue.and;

        [DefaultValue(true)]
        public bool RequireTotalCount { get; set; } = true;
        [DefaultValue(true)]
        public bool IncludeMeta { get; set; } = true;
        [DefaultValue(true)]
        public bool WrapKey { get; set; } = true;

        [DefaultValue(0)]
        public int Skip { get; set; } = 0;

        [DefaultValue(200000)]
        public int Take { get; set; } = 200000;
        public bool OnlyInMyOrgUnit { get; set; } = false;


        /// <summary>
        /// Visibility mode: TenantOnly, TenantGlobal, TenantShared, TenantGlobalShared, GlobalOnly, SharedOnly or HostAll; null=TenantGlobalShared
        /// </summary>
        [DefaultValue((string)null)]
        public string VisibilityMode { get; set; } = null;

        /// <summary>
        /// Include global resources (accessible from all tenants)
        /// </summary>
        [DefaultValue(true)]
        public bool IncludeGlobal { get; set; } = true;

        /// <summary>
        /// Include system resources (internal and shared by default)
        /// </summary>
        [DefaultValue(true)]
        public bool IncludeSystem { get; set; } = true;

        /// <summary>
        /// Include shared resources (all tenants, default allowed without explicit config)
        /// </summary>
        [DefaultValue(true)]
        public bool IncludeShared { get; set; } = true;

        /// <summary>
        /// Prefer tenant-specific resources over shared ones when both exist
        /// </summary>
        [DefaultValue(true)]
        public bool PreferTenantOverride { get; set; } = true;

        /// <summary>
        /// Whether to respect tenant-specific resource preferences (includes/excludes)
        /// </summary>
        [DefaultValue(true)]
        public bool RespectTenantPreferences { get; set; } = true;

        /// <summary>
        /// Include hidden resources (for superadmin review purposes if they explicitly set these to true)
        /// </summary>
        [DefaultValue(false)]
        public bool IncludeHidden { get; set; } = false;

        /// <summary>
        /// Include resources that have been replaced (for superadmin review purposes if they explicitly set these to true)
        /// </summary>
        [DefaultValue(false)]
        public bool IncludeReplaced { get; set; } = false;
        /// <summary>
        /// Cleans Key with the same regex used for AppInput columns. A blank Key is skipped, but
        /// the JSON contract already requires Key to be present.
        /// </summary>
        public void Normalize()
        {
            //especially when called both from ui (like mainController.handleApi()) & call apis obtain Columns that end with "Id" from tables of BPM context dont have "Id" in end so nor found!
            if (!Key.IsNullOrWhiteSpace())
            {
                Key = Regex.Replace(Key, CommonHelper.TextNumberDotUnderline_Regex, string.Empty);
            }
        }

        [OnDeserialized]
        internal void OnDeserialized(StreamingContext c)
        {
            // Negative Skip becomes 0. Take of 0 or less falls back to the 200000 default rather
            // than returning nothing.
            if (Skip < 0) Skip = 0;
            if (Take <= 0) Take = 200000;
            // An explicit null Glue in JSON would override the initializer, so it is reset to and.
            Glue ??= ResourceGlue.and;
            // Ensures later code can read UserData without a null check.
            if (UserData == null) UserData = new JObject();
            // Columns then refers to the same list object as Select, not a copy. If Select was
            // also null, Columns stays null.
            if (Columns == null || Columns.Count == 0) Columns = Select;
            // Normalize runs before the nested items so Key is cleaned first. The nested lists may
            // be null or hold null entries, hence the null-conditional calls.
            Normalize();

            Joins?.ForEach(x =>x?.Normalize());
            Sort?.ForEach(x => x?.Normalize());
            Group?.ForEach(x => x?.Normalize());
            TotalSummary?.ForEach(x => x?.Normalize());
            GroupSummary?.ForEach(x => x?.Normalize());
        }

        //---

        public long? LoggedUserId { get; set; }
        public string OuIdField { get; set; }
    }
}
