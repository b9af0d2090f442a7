/*
 * Top-level request describing which resource to read, with columns, sorting, grouping, joins, a
 * filter, paging and a nested query. Its own Normalize cleans only Columns and Key. Entries in
 * Sort, Group and Joins are cleaned by their own OnDeserialized callbacks, and DataField and
 * Filter are not changed here.
 */
using Abp.Extensions;
using Abp.Runtime.Validation;
using Bpm.DynamicQL.Utils;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using System.Text.RegularExpressions;

namespace Bpm.DynamicQL.InputDto
{
    public class TenantResourceInput : IShouldNormalize
    {
        public string Key { get; set; }
        public int? TenantId { get; set; }
        public List<string> Columns { get; set; } = new List<string>();
        public string DataField { get; set; }
        public List<SortDto> Sort { get; set; } = new List<SortDto>();
        public List<ResourceGroup> Group { get; set; } = new List<ResourceGroup>();
        public ResourceGlue Glue { get; set; } = ResourceGlue.and;
        public int Skip { get; set; } = 0;
        public int Take { get; set; } = 10000000;
        public object Filter { get; set; }
        public List<ResourceJoin> Joins { get; set; } = new List<ResourceJoin>();
        public ResourceQuery Query { get; set; }
        public void Normalize()
        {
            // "columns": null stays null (no columns); null entries are kept.
            Columns = Columns?.Select(column => column != null ? Regex.Replace(column, CommonHelper.TextNumberDotUnderline_Regex, string.Empty) : column).ToList();
            // A null, empty or whitespace-only Key is left as it is; otherwise matches of
            // CommonHelper.TextNumberDotUnderline_Regex are removed.
            if (!string.IsNullOrWhiteSpace(Key))
            {
                Key = Regex.Replace(Key, CommonHelper.TextNumberDotUnderline_Regex, string.Empty);
            }

           }
        [OnDeserialized]
        internal void OnDeserialized(StreamingContext c)
        {
            Normalize();
        }
    }
}
