/*
 * Identifies a resource by Key, definition Id or AppCode and scrubs the string parts. Normalize
 * removes every match of CommonHelper.TextNumberDotUnderline_Regex from Key and AppCode, skipping
 * null or blank values, and the deserialization callback runs it immediately.
 */
using System.Runtime.Serialization;
using System.Text.RegularExpressions;
using Abp.Runtime.Validation;
using Bpm.DynamicQL.Utils;

namespace Bpm.DynamicQL.InputDto;


public class IndexRecommendationInput : IShouldNormalize
{
    public string Key { get; set; }
    public int? DefinitionId { get; set; }
    public string AppCode { get; set; }

    public void Normalize()
    {
        if (!string.IsNullOrWhiteSpace(Key))
        {
            Key = Regex.Replace(Key, CommonHelper.TextNumberDotUnderline_Regex, string.Empty);
        }

        if (!string.IsNullOrWhiteSpace(AppCode))
        {
            AppCode = Regex.Replace(AppCode, CommonHelper.TextNumberDotUnderline_Regex, string.Empty);
        }
    }

    [OnDeserialized]
    internal void OnDeserialized(StreamingContext c)
    {
        Normalize();
    }
}
