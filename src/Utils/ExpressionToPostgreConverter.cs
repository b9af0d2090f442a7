/*
 * Parses the JSON from the first '[' and turns it, recursively, into one PostgreSQL condition over
 * the "Document" jsonb column. Groups become parenthesised AND/OR chains, and ["!", x] becomes NOT
 * (x). Each leaf becomes a cast comparison or an ILIKE. Field names must pass a regex, and values
 * are written in as literals with single quotes doubled. A malformed part throws FormatException,
 * which Convert catches along with JSON errors, logs and turns into "".
 */
using System.Globalization;
using System.Text.RegularExpressions;
using Castle.Core.Logging;
using Newtonsoft.Json.Linq;

namespace Bpm.DynamicQL.Utils
{
    /// <summary>
    /// Turns a bracketed filter of a query string ("filter=[["age",">",30],"and",["name","contains","a"]]")
    /// into a WHERE fragment over the "Document" column. Conditions are [field, operator, value],
    /// joined by "and"/"or" and negated by ["!", condition]. The result is a text fragment with no
    /// parameter list, so values are written as escaped literals.
    /// </summary>
    public static class ExpressionToPostgreConverter
    {
        /// <summary>
        /// Field names go into the SQL as text, so only dot-joined identifiers pass: "address.city"
        /// does, while "a-b" or "1x" throws FormatException.
        /// </summary>
        private static readonly Regex FieldPath = new("^[A-Za-z_][A-Za-z0-9_]*(\\.[A-Za-z_][A-Za-z0-9_]*)*$", RegexOptions.Compiled);

        public static string Convert(string expression, ILogger logger)
        {
            // Null or bracket-free input gives "" (no filter); otherwise any text before the first
            // '[', such as "filter=", is dropped.
            var start = expression?.IndexOf('[') ?? -1;
            if (start < 0)
            {
                return string.Empty;
            }

            try
            {
                return ConvertToken(JToken.Parse(expression.Substring(start)));
            }
            catch (Exception e) when (e is Newtonsoft.Json.JsonException or FormatException)
            {
                logger?.Warn($"[ExpressionToPostgreConverter] Rejected filter: {expression} ({e.Message})");
                return string.Empty;
            }
        }

        private static string ConvertToken(JToken token)
        {
            if (token is not JArray array || array.Count == 0)
            {
                throw new FormatException("A filter must be a non-empty array.");
            }

            // This is checked before the group and condition cases: ["!", ["a","=",1]] gives NOT
            // (("Document"->>'a')::numeric = 1).
            if (array.Count == 2 && array[0].Type == JTokenType.String && (string)array[0] == "!")
            {
                return $"NOT ({ConvertToken(array[1])})";
            }

            if (array[0] is JArray)
            {
                var sql = new System.Text.StringBuilder();
                // A string item sets the joiner for the next condition: "or" in any case gives OR,
                // any other string gives AND, and the choice holds until the next string.
                var joiner = " AND ";
                foreach (var item in array)
                {
                    if (item.Type == JTokenType.String)
                    {
                        joiner = ((string)item).Equals("or", StringComparison.OrdinalIgnoreCase) ? " OR " : " AND ";
                        continue;
                    }

                    sql.Append(sql.Length > 0 ? joiner : string.Empty).Append('(').Append(ConvertToken(item)).Append(')');
                }

                return sql.ToString();
            }

            if (array.Count != 3)
            {
                throw new FormatException("A condition is [field, operator, value].");
            }

            return ConvertCondition((string)array[0], ((string)array[1])?.ToLowerInvariant(), array[2]);
        }

        private static string ConvertCondition(string field, string op, JToken value)
        {
            if (field == null || !FieldPath.IsMatch(field))
            {
                throw new FormatException($"Invalid field: {field}");
            }

            var segments = field.Split('.');
            // One segment reads with ->>, several with #>> and a path: "a.b" reads
            // "Document"#>>'{a,b}', both as text.
            var text = segments.Length == 1
                ? $"(\"Document\"->>'{field}')"
                : $"(\"Document\"#>>'{{{string.Join(",", segments)}}}')";

            // Null pairs only with = or <>, giving IS NULL or IS NOT NULL.
            if (value.Type == JTokenType.Null)
            {
                return op switch
                {
                    "=" => $"{text} IS NULL",
                    "<>" => $"{text} IS NOT NULL",
                    _ => throw new FormatException($"Operator {op} does not take null.")
                };
            }

            // The value's JSON type picks the cast: 30 compares as ::numeric with literal 30, true
            // as ::boolean, and a string as quoted text.
            var (left, literal) = value.Type switch
            {
                JTokenType.Integer or JTokenType.Float =>
                    ($"{text}::numeric", System.Convert.ToDecimal(((JValue)value).Value, CultureInfo.InvariantCulture).ToString(CultureInfo.InvariantCulture)),
                JTokenType.Boolean => ($"{text}::boolean", (bool)value ? "true" : "false"),
                _ => (text, Quote(value.ToString()))
            };

            // The pattern operators always match the text form with ILIKE, whatever the value's
            // type.
            return op switch
            {
                "=" or "<>" or ">" or ">=" or "<" or "<=" => $"{left} {op} {literal}",
                "contains" => $"{text} ILIKE {Quote("%" + GetResourceHelper.EscapeLikePattern(value.ToString()) + "%")}",
                "notcontains" => $"{text} NOT ILIKE {Quote("%" + GetResourceHelper.EscapeLikePattern(value.ToString()) + "%")}",
                "startswith" => $"{text} ILIKE {Quote(GetResourceHelper.EscapeLikePattern(value.ToString()) + "%")}",
                "endswith" => $"{text} ILIKE {Quote("%" + GetResourceHelper.EscapeLikePattern(value.ToString()))}",
                _ => throw new FormatException($"Unknown operator: {op}")
            };
        }

        /// <summary>
        /// O'Neil becomes 'O''Neil'.
        /// </summary>
        private static string Quote(string value) => "'" + value.Replace("'", "''") + "'";
    }
}
