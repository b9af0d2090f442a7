/*
 * Describes one query rule: a field, a rule type, a condition, include and exclude lists, and a
 * nested query. After JSON deserialization it strips matches of
 * CommonHelper.TextNumberDotUnderline_Regex from Field and from every non-null entry of Includes
 * and NonIncludes. Condition cleans itself through its own OnDeserialized, and Query is not
 * touched here.
 */
using Abp.Extensions;
using Abp.Runtime.Validation;
using Bpm.DynamicQL.Utils;
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Text.RegularExpressions;
using static System.StringComparer;

namespace Bpm.DynamicQL.InputDto
{
    public class QueryRule : IShouldNormalize
    {
        public string Field { get; set; }
        public QueryRuleType Type { get; set; } = QueryRuleType.text;
        public QueryCondition Condition { get; set; }
        public List<string> Includes { get; set; }
        public List<string> NonIncludes { get; set; }
        public ResourceQuery Query { get; set; }

        public QueryRule()
        {
            // At construction Field, Includes and NonIncludes are still null, so this call leaves
            // them unchanged; JSON input is cleaned in OnDeserialized.
            Normalize();
        }

        public void Normalize()
        {
            // Field lands in the SQL as a column name and a document key, so it is cleaned as
            // QueryCondition.Field is.
            if (!Field.IsNullOrWhiteSpace())
            {
                Field = Regex.Replace(Field, CommonHelper.TextNumberDotUnderline_Regex, string.Empty);
            }
            if (Includes != null)
            {
                // Entries are replaced in place by index, so the same list instance is kept and
                // null entries stay null.
                for (int i = 0; i < Includes.Count; i++)
                {
                    if (Includes[i] != null)
                    {
                        Includes[i] = Regex.Replace(Includes[i], CommonHelper.TextNumberDotUnderline_Regex, string.Empty);
                    }
                }
            }
            if (NonIncludes != null)
            {
                for (int i = 0; i < NonIncludes.Count; i++)
                {
                    if (NonIncludes[i] != null)
                    {
                        NonIncludes[i] = Regex.Replace(NonIncludes[i], CommonHelper.TextNumberDotUnderline_Regex, string.Empty);
                    }
                }
            }

        }

        [OnDeserialized]
        internal void OnDeserialized(StreamingContext c)
        {
            Normalize();
        }
    }
}
