/*
 * Enums for query input: condition kinds, rule value types, how rules are joined, and sort
 * direction.
 */
namespace Bpm.DynamicQL.InputDto
{
    public enum QueryConditionType
    {
        equal,
        notEqual,
    }

    public enum QueryRuleType
    {
        text,
        number,
        date,
        timestamp,
        timestamptz,
        /// <summary>
        /// Bool and Boolean are the only members carrying a QueryRuleValue attribute, which gives
        /// lowercase text unlike their capitalized names.
        /// </summary>
        [QueryRuleValue("bool")]
        Bool,
        [QueryRuleValue("boolean")]
        Boolean,
        year,
    }

    public enum ResourceGlue
    {
        and,
        or
    }

    public enum SortMod
    {
        asc,
        desc
    }
}
