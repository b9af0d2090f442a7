using Abp.Extensions;
using Abp.Runtime.Validation;
using Bpm.DynamicQL.InputDto;
using Bpm.DynamicQL.Utils;
using Bpm.Workflow;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace Bpm.DynamicQL
{
    /// <summary>
    /// Request for app queries. ABP calls Normalize after validation; there is no deserialization
    /// hook here, so Skip and Take are never clamped and Columns is not filled from a Select list.
    /// </summary>
    public class AppInput : IShouldNormalize
    {
        /// <summary>
        /// multaban muhtasar banevshtan bishazad "u.id" esm sotoone marboote ra estekhraj mikonad
        /// </summary>
        public List<string> Columns { get; set; } = new();

        /// <summary>
        /// pass null in case key is query key
        /// </summary>
        public string Key { get; set; }

        public List<ResourceJoin> Joins { get; set; } = new();


        public ProcessState? ProcessState { get; set; }

        public bool? IncludeActivities { get; set; }

        /// <summary>
        /// if ouId not null then userId is participant for ouId
        /// in other case it means call from MyTask
        /// </summary>
        public long? ParticipantUserId { get; set; }
        public string Search { get; set; }
        public string Filter { get; set; }

        public ResourceQuery Query { get; set; }
      
        //---
        public List<SortDto> Sort { get; set; } = new();
        public List<ResourceGroup> Group { get; set; } = new();

        public ResourceGlue? Glue { get; set; } = ResourceGlue.and;
        public int Skip { get; set; } = 0;
        /// <summary>
        /// Large default so an unpaged request returns effectively all rows.
        /// </summary>
        public int Take { get; set; } = 10000000;


        public bool OnlyInMyOrgUnit { get; set; } = false;

        /// <summary>
        /// User's ouId filter for resources with OwnerOuId
        /// </summary>
        public long? OuId { get; set; }

        /// <summary>
        /// Field name used to filter by user's ouId for resources with hierarchical OwnerOuId
        /// </summary>
        public string OuIdField { get; set; }
        public long? UserId { get; set; }
 

        /// <summary>
        /// Strips characters matched by CommonHelper.TextNumberDotUnderline_Regex from each column
        /// and from Key. Null column entries stay null, so the list keeps its length and order.
        /// </summary>
        public void Normalize()
        {
            //especially when called both from ui (like mainController.handleApi()) & call apis obtain Columns that end with "Id" from tables of BPM context dont have "Id" in end so nor found!
            Columns = Columns.Select(column => column == null ? null : Regex.Replace(column, CommonHelper.TextNumberDotUnderline_Regex, string.Empty)).ToList();

            // A null or blank Key is left as is, because a null Key marks the query key.
            if (!Key.IsNullOrWhiteSpace())
            {
                Key = Regex.Replace(Key, CommonHelper.TextNumberDotUnderline_Regex, string.Empty);
            }
        }
    }
}
