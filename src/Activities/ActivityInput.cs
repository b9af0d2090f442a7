using Abp.Extensions;
using Abp.Runtime.Validation;
using Bpm.DynamicQL.InputDto;
using Bpm.DynamicQL.Utils;
using Bpm.Workflow;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace Bpm.DynamicQL.Activities
{
    public class ActivityInput : IShouldNormalize
    {
        /// <summary>
        /// Key of activity, required type is string
        /// </summary>
        public string Key { get; set; }
        /// <summary>
        /// The state of the activity
        /// </summary>
        public ActivityState? ActivityState { get; set; }
        /// <summary>
        /// The activity type
        /// </summary>
        public ActivityType? ActivityType { get; set; }
        /// <summary>
        /// The process state of activity
        /// </summary>
        public ProcessState? ProcessState { get; set; }
        /// <summary>
        /// Reference code of activity
        /// </summary>
        public string ActivityCode { get; set; }
        /// <summary>
        /// Unique Guid of Activity
        /// </summary>
        public string ActivityGuid { get; set; }
        /// <summary>
        /// Reference user taking part in the activity
        /// </summary>
        public long? ParticipantUserId { get; set; }
        /// <summary>
        /// The user to be assigned an activity
        /// </summary>
        public long? AssignedToUserId { get; set; }

        /// <summary>
        /// Joins to add to the query
        /// </summary>
        public List<ResourceJoin> Joins { get; set; }
        /// <summary>
        /// List of columns to return for this activity
        /// </summary>
        public List<string> Columns { get; set; }
        /// <summary>
        /// Sort order fields
        /// </summary>
        public List<SortDto> Sort { get; set; }
        /// <summary>
        /// The order field to be grouped
        /// </summary>
        public List<ResourceGroup> Group { get; set; }
        /// <summary>
        /// The query condition
        /// </summary>
        public object Filter { get; set; }
        /// <summary>
        /// Glue defaults to and, so separate conditions are combined with AND unless the caller
        /// sets it.
        /// </summary>
        public ResourceGlue? Glue { get; set; } = ResourceGlue.and;

        /// <summary>
        /// Allows groups of conditions
        /// where (key match value) AND (key match value) OR (key match value)
        /// </summary>
        public ResourceQuery Query { get; set; }
        public int? Skip { get; set; }
        public int? Take { get; set; }


        public void Normalize()
        {
            // Skip defaults to 0 so paging always starts from the first row when none is given.
            Skip ??= 0;
            // Take defaults to 10000000 rather than being left null, so an unbounded listing is
            // still passed a concrete page size; callers wanting a real page must set Take
            // themselves.
            Take ??= 10000000;

            if (Columns != null)
            {
                for (int i = 0; i < Columns.Count; i++)
                {
                    // Null entries in Columns are kept as they are and never passed to
                    // Regex.Replace.
                    if (Columns[i] != null)
                    {
                        // Any character matched by the shared pattern is removed, so only the
                        // allowed characters reach the query as a column name. A column that
                        // becomes empty stays in the list as an empty string.
                        Columns[i] = Regex.Replace(Columns[i], CommonHelper.TextNumberDotUnderline_Regex, string.Empty);
                    }

                }
            }

            if (!Key.IsNullOrWhiteSpace())
            {
                // Key gets the same stripping as the columns. A null or whitespace-only key is
                // left unchanged.
                Key = Regex.Replace(Key, CommonHelper.TextNumberDotUnderline_Regex, string.Empty);
            }
        }
    }

}
