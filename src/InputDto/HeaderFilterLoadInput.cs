/*
 * Carries paging, search and filter input for a header-filter load and cleans it on arrival. After
 * deserialization the callback clamps the paging values and then runs Normalize. Normalize removes
 * every match of CommonHelper.TextNumberDotUnderline_Regex from Key, Selector and GroupInterval,
 * and ABP can also call it through IShouldNormalize.
 */
using System.ComponentModel;
using System.Runtime.Serialization;
using System.Text.RegularExpressions;
using Abp.Runtime.Validation;
using Bpm.DynamicQL.Utils;

namespace Bpm.DynamicQL.InputDto;

public class HeaderFilterLoadInput : IShouldNormalize
{
    public string Key { get; set; } = string.Empty;

    public string Selector { get; set; } = string.Empty;

    [DefaultValue(0)]
    public int Skip { get; set; } = 0;

    [DefaultValue(100)]
    public int Take { get; set; } = 100;

    public string SearchValue { get; set; }

    public string GroupInterval { get; set; }

    public object Filter { get; set; }

    public void Normalize()
    {
        if (!string.IsNullOrWhiteSpace(Key))
        {
            Key = Regex.Replace(Key, CommonHelper.TextNumberDotUnderline_Regex, string.Empty);
        }

        if (!string.IsNullOrWhiteSpace(Selector))
        {
            Selector = Regex.Replace(Selector, CommonHelper.TextNumberDotUnderline_Regex, string.Empty);
        }

        if (!string.IsNullOrWhiteSpace(GroupInterval))
        {
            GroupInterval = Regex.Replace(GroupInterval, CommonHelper.TextNumberDotUnderline_Regex, string.Empty);
        }
    }

    [OnDeserialized]
    internal void OnDeserialized(StreamingContext c)
    {
        // A negative Skip becomes 0, and a zero or negative Take falls back to 100; for example,
        // Take = -5 gives 100.
        if (Skip < 0)
            Skip = 0;

        if (Take <= 0)
            Take = 100;

        Normalize();
    }
}
