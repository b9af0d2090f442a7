/*
 * Holds one filter condition (a field, a type and a free-form Filter value) and cleans Field after
 * JSON deserialization by removing every match of CommonHelper.TextNumberDotUnderline_Regex.
 * AllowExpression is excluded from JSON, so it is always false when OnDeserialized runs, and a
 * deserialized Field is therefore always cleaned. Field stays raw only when code sets
 * AllowExpression to true and then calls Normalize. NormalizeOperator maps many operator spellings
 * onto a small canonical set.
 */
using Abp.Extensions;
using Abp.Runtime.Validation;
using Bpm.DynamicQL.Utils;
using Newtonsoft.Json;
using System;
using System.Runtime.Serialization;
using System.Text.RegularExpressions;
using static System.StringComparer;

namespace Bpm.DynamicQL.InputDto
{
    public class QueryCondition : IShouldNormalize
    {
        public dynamic Filter { get; set; }

        public string Field { get; set; }

        public string Type { get; set; }

        [JsonIgnore]
        public bool AllowExpression { get; set; } = false;

        public void Normalize()
        {
            // A null or whitespace-only Field is left as it is.
            if (!Field.IsNullOrWhiteSpace())
            {
                if (!AllowExpression)
                {
                    Field = Regex.Replace(Field, CommonHelper.TextNumberDotUnderline_Regex, string.Empty);
                }
            }
        }

        [OnDeserialized]
        internal void OnDeserialized(StreamingContext c)
        {
            Normalize();
        }

        private static string NormalizeOperator(string op)
        {
            // The input is trimmed and lowercased before matching, so " GTE " becomes "gte" and
            // maps to ">="; null or blank input means equality.
            if (string.IsNullOrWhiteSpace(op)) return "=";
            string o = op.Trim().ToLowerInvariant();
            switch (o)
            {
                case "=":
                case "==":
                case "eq":
                case "equal":
                case "equals": return "=";
                case "!=":
                case "<>":
                case "ne":
                case "notequal":
                case "not equal":
                case "not equals": return "<>";
                case ">":
                case "gt":
                case "greater":
                case "greaterthan": return ">";
                case ">=":
                case "gte":
                case "greaterorequal":
                case "greater or equal":
                case "greater or equals": return ">=";
                case "<":
                case "lt":
                case "less":
                case "lessthan": return "<";
                case "<=":
                case "lte":
                case "lessorequal":
                case "less or equal":
                case "less or equals": return "<=";
                case "like":
                case "contains":
                case "match":
                case "matches": return "like";
                case "ilike":
                case "icontains":
                case "imatch":
                case "caseinsensitivematch": return "ilike";
                case "in":
                case "anyof":
                case "oneof": return "in";
                case "not in":
                case "nin":
                case "noneof":
                case "notin": return "not in";
                // isnull, istrue and isfalse all collapse to "is", so the result alone does not
                // carry which of them was asked for.
                case "is":
                case "isnull":
                case "istrue":
                case "isfalse": return "is";
                case "is not":
                case "isnot":
                case "isnotnull": return "is not";
                default:
                    if (string.IsNullOrEmpty(o))
                    {
                        return "=";
                    }
                    // Unrecognized operators pass through trimmed and lowercased, so "Between"
                    // returns "between". ResourceJoin.NormalizeJoinOn differs here, because it
                    // falls back to "=".
                    return o;
            }
        }
    }
}
