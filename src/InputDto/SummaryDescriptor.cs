/*
 * Summary request made of a selector and a summary type, both stripped of
 * CommonHelper.TextNumberDotUnderline_Regex matches after JSON deserialization.
 */
using Abp.Collections.Extensions;
using Abp.Extensions;
using Abp.Runtime.Validation;
using Bpm.DynamicQL.Utils;
using System.Runtime.Serialization;
using System.Text.RegularExpressions;

namespace Bpm.DynamicQL.InputDto
{
    public class SummaryDescriptor : IShouldNormalize
    {
        public string Selector { get; set; } = string.Empty;
        /// <summary>
        /// These defaults apply only when the property is absent from JSON. An explicit null
        /// replaces them, and Normalize leaves null as it is.
        /// </summary>
        public string SummaryType { get; set; } = "count";
        public void Normalize()
        {
            if (!Selector.IsNullOrWhiteSpace())
            {
                Selector = Regex.Replace(Selector, CommonHelper.TextNumberDotUnderline_Regex, string.Empty);
            }
            if (!SummaryType.IsNullOrWhiteSpace())
            {
                SummaryType = Regex.Replace(SummaryType, CommonHelper.TextNumberDotUnderline_Regex, string.Empty);
            }
        }
        [OnDeserialized]
        internal void OnDeserialized(StreamingContext c) { Normalize(); }
    }
}
