/*
 * Describes the query options for a task lookup and cleans some of them before use. As an ABP
 * IShouldNormalize input, Normalize fills in paging defaults and strips characters from the column
 * names and the key.
 */
using Abp.Extensions;
using Abp.Runtime.Validation;
using Bpm.DynamicQL.InputDto;
using Bpm.DynamicQL.QueryBuilder.Dto;
using Bpm.Workflow;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Bpm.DynamicQL.Utils;

namespace Bpm.DynamicQL.Tasks
{
    using System;

    /// <summary>
    /// Besides the paging defaults, Normalize changes only Columns and Key. Filter, Query, Sort,
    /// Group and Joins are left exactly as received.
    /// </summary>
    public class TaskInput : IShouldNormalize
    {
        public string Key { get; set; }
        public List<string> Keys { get; set; }
        public TaskState? TaskState { get; set; }
        public ActivityState? ActivityState { get; set; }
        public ProcessState? ProcessState { get; set; }
        public string ActivityCode { get; set; }
        public string ActivityGuid { get; set; }
        public long? AssignedUserId { get; set; }
        public long? AppInstanceId { get; set; }
        public List<ResourceJoin> Joins { get; set; }
        public List<string> Columns { get; set; }
        public List<SortDto> Sort { get; set; }
        public List<ResourceGroup> Group { get; set; }
        public long? OuId { get; set; }

        public object Filter { get; set; }

        public ResourceGlue? Glue { get; set; } = ResourceGlue.and;
        public ResourceQuery Query { get; set; }

        public int? Skip { get; set; } = 0;
        public string Search { get; set; }

        public int? Take { get; set; } = 1000000;
        public void Normalize()
        {
            // A Skip that was explicitly set to null becomes 0. A null Take becomes 10000000,
            // which differs from the 1000000 the property starts with when it is never assigned.
            Skip ??= 0;
            Take ??= 10000000;
            if (Columns != null)
            {
                for (int i = 0; i < Columns.Count; i++)
                {

                    // Null entries are skipped and kept in the list. Every other entry loses
                    // whatever matches CommonHelper.TextNumberDotUnderline_Regex.
                    if (Columns[i] != null)
                    {
                        Columns[i] = Regex.Replace(Columns[i], CommonHelper.TextNumberDotUnderline_Regex, string.Empty);
                    }
                }
            }
            // The same replacement runs on Key only when it has visible text, so a null or blank
            // key is left unchanged.
            if(!Key.IsNullOrWhiteSpace())
            {
                Key = Regex.Replace(Key, CommonHelper.TextNumberDotUnderline_Regex, string.Empty);
            }
        }
    }
}
