/*
 * Attribute carrying a string value, stored lowercased using the current culture's rules.
 */
using Bpm.DynamicQL.Utils;
using System;

namespace Bpm.DynamicQL.InputDto
{
    internal class QueryRuleValueAttribute : Attribute
    {
        public string Value { get; }

        public QueryRuleValueAttribute(string value)
        {
            Value = value.ToLower();
        }
    }
}
