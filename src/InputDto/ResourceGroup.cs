/*
 * Grouping descriptor whose Selector, GroupInterval and Type are stripped of
 * CommonHelper.TextNumberDotUnderline_Regex matches once JSON deserialization finishes; IsExpanded
 * is never changed.
 */
using Abp.Extensions;
using Abp.Runtime.Validation;
using System.Runtime.Serialization;
using System.Text.RegularExpressions;
using Bpm.DynamicQL.Utils;
namespace Bpm.DynamicQL.InputDto
{
    public class ResourceGroup : IShouldNormalize
    {
        public string Selector { get; set; }
        public bool? IsExpanded { get; set; }
        public string Type { get; set; }
        public string GroupInterval { get; set; }

        public void Normalize()
        {
          // Each field is cleaned only when it is non-null, so an absent value stays null and an
          // empty string stays empty.
          if(Selector != null)
            { 
            Selector = Regex.Replace(Selector, CommonHelper.TextNumberDotUnderline_Regex, string.Empty); }
          if(GroupInterval != null)
            {
                GroupInterval = Regex.Replace(GroupInterval, CommonHelper.TextNumberDotUnderline_Regex, string.Empty);
            }
          if(Type != null)
            {
                Type = Regex.Replace(Type, CommonHelper.TextNumberDotUnderline_Regex, string.Empty);
            }
        }
        [OnDeserialized]
        internal void OnDeserialized(StreamingContext c) {
            Normalize();
        }
    }
}
