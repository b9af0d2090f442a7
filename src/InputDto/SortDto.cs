/*
 * Sort entry whose Selector and Type are stripped of CommonHelper.TextNumberDotUnderline_Regex
 * matches after JSON deserialization; null or whitespace-only values are left unchanged.
 */
using Abp.Extensions;
using Abp.Runtime.Validation;
using Bpm.DynamicQL.Utils;
using System.Runtime.Serialization;
using System.Text.RegularExpressions;

namespace Bpm.DynamicQL.InputDto
{
    public class SortDto : IShouldNormalize
    {
        public string Selector { get; set; }
        public string Type { get; set; }
        public bool Desc { get; set; }
        public SortDto()
        {
            // Desc stays false unless the input sets it to true.
            Desc = false;
        }

        public void Normalize()
        {
            if (!Selector.IsNullOrWhiteSpace())
            {
                Selector = Regex.Replace(Selector, CommonHelper.TextNumberDotUnderline_Regex, string.Empty);
            }
            if (!Type.IsNullOrWhiteSpace())
            {
                Type = Regex.Replace(Type, CommonHelper.TextNumberDotUnderline_Regex, string.Empty);
            }
        }
        [OnDeserialized]
        internal void OnDeserialized(StreamingContext c) { Normalize(); }
    }
}
