/*
 * Describes a resource query scoped to an organizational unit, with columns, joins, filters,
 * sorting, grouping, summaries and paging. After Json.NET populates it, OnDeserialized repairs
 * paging and Glue, fills empty Columns from Select, and cleans Key through Normalize. It then
 * normalizes every nested join, sort, group and summary entry. ABP may call Normalize again as the
 * IShouldNormalize hook.
 */
using Abp.Extensions;
using Abp.Runtime.Validation;
using Bpm.DynamicQL.InputDto;
using Bpm.DynamicQL.Utils;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.Serialization;
using System.Text.RegularExpressions;

namespace Bpm.DynamicQL
{
    /// <summary>
    /// Input for OU-specific resource queries
    /// </summary>
    public class OuResourceQueryInput : IShouldNormalize
    {
        public long? OuId { get; set; }

        [DefaultValue(false)]
        public bool ReturnOu { get; set; } = false;

        [DefaultValue(false)]
        public bool IncludeChildren { get; set; } = false;


        /// <summary>
        /// Mutaban muhtasar: 'u.id' estekhraj mikonad
        /// </summary>
        public List<string> Columns { get; set; } = new();


        /// <summary>
        /// Json.NET rejects input that omits Key or sends it as null.
        /// </summary>
        [JsonProperty(Required = Required.Always)]
        public required string Key { get; set; }

        public string DataField { get; set; }
        public string SearchValue { get; set; }

        public List<ResourceJoin> Joins { get; set; } = new();
        public object Filter { get; set; }
        public ResourceQuery Query { get; set; }
        public List<string> Select { get; set; } = new();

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

        [DefaultValue(0)]
        public int Skip { get; set; } = 0;

        [DefaultValue(200000)]
        public int Take { get; set; } = 200000;
        public void Normalize()
        {
            //especially when called both from ui (like mainController.handleApi()) & call apis obtain Columns that end with "Id" from tables of BPM context dont have "Id" in end so nor found!
            if (!Key.IsNullOrWhiteSpace())
            {
                // Every match of the shared pattern is removed, while a null or whitespace-only
                // key is left untouched.
                Key = Regex.Replace(Key, CommonHelper.TextNumberDotUnderline_Regex, string.Empty);
            }
        }

        [OnDeserialized]
        internal void OnDeserialized(StreamingContext c)
        {
            if (Skip < 0) Skip = 0;
            // Example: Skip -3 becomes 0, and Take 0 or -5 becomes 200000, the same value as the
            // default.
            if (Take <= 0) Take = 200000;
            Glue ??= ResourceGlue.and;
            // Columns then references the same list as Select. Columns ["a"] overrides Select,
            // while empty Columns with Select ["u.id"] yields ["u.id"].
            if (Columns == null || Columns.Count == 0) Columns = Select;
            Normalize();

            // Null lists and null entries are skipped, and each remaining entry normalizes itself.
            Joins?.ForEach(x => x?.Normalize());
            Sort?.ForEach(x => x?.Normalize());
            Group?.ForEach(x => x?.Normalize());
            TotalSummary?.ForEach(x => x?.Normalize());
            GroupSummary?.ForEach(x => x?.Normalize());
        }
    }
}
