/*
 * Turns URL query-string filters into PostgreSQL WHERE fragments over the jsonb "Document" column,
 * and over "User"/"Role" columns for user lists. Values are bound as NpgsqlParameter entries
 * appended to the caller's list. ProcessQueryString splits the string on '&' and hands bracketed
 * expressions to ExpressionToPostgreConverter. It maps name__op=value pairs to comparison clauses,
 * and plain or regex pairs go through TryBuildMatchClause, which picks a cast from the schema
 * entry or from what the value parses as. In ProcessQueryString a field name enters SQL text only
 * after NormalizeFieldName and IsValidFieldName, and parameter names are built from the list's
 * current count. The remaining helpers split "name as alias" and "name type" strings and emit
 * jsonb_build_object fragments for a fixed set of Abp tables.
 */
using Bpm.DynamicQL.Fields;
using Bpm.Resource;
using Castle.Core.Logging;
using Npgsql;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Web;

namespace Bpm.DynamicQL.Utils
{
    internal static class GetResourceHelper
    {
        /// <summary>
        /// A letter first, then at most 63 letters, digits or underscores. "first_name" passes,
        /// while "data.name" and "2nd" fail, which is why the "data." prefix is stripped before
        /// this check.
        /// </summary>
        private static readonly Regex SafeFieldNameRegex = new Regex("^[A-Za-z][A-Za-z0-9_]{0,63}$", RegexOptions.Compiled);

        /// <summary>
        /// Builds one OR group for a "||"-separated list of fields that all match the same value.
        /// For "data.name||data.email__regex" with data "ann" it yields " ( clauseForName OR
        /// clauseForEmail)". Each clause adds its own parameter to the shared list.
        /// </summary>
        public static string RegexBuilder(string expression, string data, ref List<NpgsqlParameter> parameters, ILogger logger, IDictionary<string, SchemaInfo>? schema = null)
        {
            var clauses = new List<string>();
            // RemoveEmptyEntries drops the empty piece from a doubled or trailing "||", so
            // "a||||b" gives two names.
            var rawFieldNames = expression.Split("||", StringSplitOptions.RemoveEmptyEntries);

            foreach (var rawFieldName in rawFieldNames)
            {
                // The last piece still carries the "__regex" suffix and possibly "=value".
                // Normalizing cuts those off along with a leading '?' and the "data." prefix.
                var fieldName = NormalizeFieldName(rawFieldName);
                if (!IsValidFieldName(fieldName))
                {
                    // A bad name is skipped and logged, not fatal. The remaining names still form
                    // the OR group.
                    logger.Warn($"[RegexBuilder] Rejected invalid field name: {rawFieldName}");
                    continue;
                }

                // A false result means the value could not be parsed for that field's schema type,
                // for example "abc" for a numeric field. No parameter is added for that field.
                if (TryBuildMatchClause(fieldName, data, ref parameters, schema, logger, out var clause))
                {
                    clauses.Add(clause);
                }
            }

            // With no usable field the group becomes " (1=0)", so the AND chain it joins matches
            // no rows instead of silently dropping the filter.
            return clauses.Count > 0 ? $" ({string.Join(" OR ", clauses)})" : " (1=0)";
        }
        /// <summary>
        /// Each '&amp;'-separated part is one filter. The method returns the bracket-converter
        /// conditions first, then the field conditions, joined by " AND ". Parameters are appended
        /// to the passed list, and names are numbered by its count, so one list must be reused for
        /// a whole query. Null, empty or whitespace input returns an empty string with no
        /// parameters added.
        /// </summary>
        public static string ProcessQueryString(string querystring, ref List<NpgsqlParameter> parameters, ILogger logger, IDictionary<string, SchemaInfo>? schema = null)
        {

            if (string.IsNullOrWhiteSpace(querystring))
            {
                return string.Empty;
            }


            // A part with no '=' or with more than one '=' fails the two-element check below and
            // adds nothing, unless it holds '['.
            string[] queryParts = querystring.Split("&");

            string converterCondition = string.Empty;
            string fieldCondition = string.Empty;
            // Paging, sorting and projection arguments are handled elsewhere and never become
            // filters. The match is exact and case-sensitive, so "Limit" would be treated as a
            // field.
            string[] defaultArgs = { "id", "limit", "skip", "field", "sort" };
            foreach (var expression in queryParts)
            {
                logger.Info($"Expression: {expression}");

                var keyValue = expression.Split("=");
                // Trim removes a leading '?' left from the start of the query string, so "?id=5"
                // is still recognised as the reserved "id" argument.
                var argName = keyValue[0].Trim(Convert.ToChar("?")).Trim();
                var ifExist = defaultArgs.Any(x => x.Equals(argName));

                logger.Info($"ifExist: {ifExist}");

                if (ifExist == false)
                {
                    // The decoded expression is needed because brackets usually arrive
                    // percent-encoded, for example "filter%5Bx%5D" becomes "filter[x]" before the
                    // '[' test.
                    var convertedExpression = ConvertToExpectedFormat(expression);
                    if (convertedExpression.Contains('['))
                    {

                        // Every non-empty bracket result is ANDed into converterCondition, kept
                        // apart from fieldCondition until the end.
                        var convertedFilter = ExpressionToPostgreConverter.Convert(convertedExpression, logger);
                        logger.Info($"convertedfilter: {convertedFilter}");
                        if (!string.IsNullOrWhiteSpace(convertedFilter))
                        {
                            if (!string.IsNullOrWhiteSpace(converterCondition))
                            {
                                converterCondition += " AND ";
                            }
                            converterCondition += convertedFilter;
                        }
                        // A bracketed part is never also treated as a key=value pair, even when
                        // its converter result is empty.
                        continue;
                    }

                    // Only parts that split into exactly two pieces on '=' are field filters.
                    if (keyValue.Length.Equals(2) && keyValue[1] != null)
                    {

                        var op = "eq";

                        //check if valuse is regex
                        if (convertedExpression.Contains("__regex", StringComparison.OrdinalIgnoreCase))
                        {
                            // This test runs on the whole decoded part and ignores case, so it
                            // takes priority over the "__" split below. "name__REGEX=x" is still
                            // treated as regex.
                            op = "regex";
                        }
                        else if (keyValue[0].Contains("__"))
                        {
                            // For "age__gte=18" the name part becomes "age" and the operator
                            // "gte". An unknown suffix such as "__foo" falls through to the
                            // default equality match. Operator names are matched case-sensitively.
                            var queryOp = keyValue[0].Split("__");
                            if (queryOp.Length > 1 && queryOp[1] != null)
                            {
                                argName = queryOp[0];
                                op = queryOp[1];
                            }
                        }



                        var value = keyValue[1];
                        // This strips a leading '?' and any "data." prefix, so "data.age" and
                        // "age" address the same Document key.
                        var key = NormalizeFieldName(argName);
                        // HttpUtility.UrlDecode also turns '+' into a space, unlike
                        // Uri.UnescapeDataString used for convertedExpression.
                        var decodeValue = HttpUtility.UrlDecode(value);
                        // The three parse flags are computed once for the raw value. The range
                        // cases use isNumber, and the default case uses all three to decide
                        // whether an unmatched value should block results.
                        var isNumber = TryParseDecimal(decodeValue, out var number);
                        var isDateTime = TryParseDateTime(decodeValue, out var dateTime);
                        var isBool = bool.TryParse(decodeValue, out _);



                        // The AND separator is appended before the switch runs; a case that adds
                        // nothing has it taken off again after the switch.
                        if (!string.IsNullOrWhiteSpace(fieldCondition))
                        {
                            fieldCondition += " AND ";

                        }
                        switch (op)
                        {

                            case "ne":
                                {
                                    if (IsValidFieldName(key))
                                    {
                                        // The name is taken before Add, so it carries the count at
                                        // that moment. With two parameters already present, key
                                        // "status" becomes "qs_status_2". The value is compared as
                                        // text.
                                        var neParameterName = NextParameterName(key, parameters.Count);
                                        parameters.Add(new NpgsqlParameter(neParameterName, decodeValue));
                                        fieldCondition += $" (\"Document\"->>'{key}') != @{neParameterName}";
                                    }
                                    else
                                    {
                                        logger.Warn($"[ProcessQueryString] Rejected invalid field name: {argName}");
                                    }
                                    break;
                                }
                            case "gt":
                                {

                                    if (!isNumber)
                                    {
                                        // A non-numeric bound such as "age__gt=abc" makes the
                                        // condition false rather than ignoring it, so the AND
                                        // chain returns no rows.
                                        fieldCondition += " 1=0";
                                    }
                                    else if (IsValidFieldName(key))
                                    {
                                        // The jsonb text is cast to numeric so values compare by
                                        // number. As text, "9" would sort after "10".
                                        var gtParameterName = NextParameterName(key, parameters.Count);
                                        parameters.Add(new NpgsqlParameter(gtParameterName, number));
                                        fieldCondition += $" (\"Document\"->>'{key}')::numeric > @{gtParameterName}";
                                    }
                                    else
                                    {
                                        logger.Warn($"[ProcessQueryString] Rejected invalid field name: {argName}");
                                    }
                                    break;
                                }
                            case "gte":
                                {

                                    if (!isNumber)
                                    {
                                        fieldCondition += " 1=0";
                                    }
                                    else if (IsValidFieldName(key))
                                    {
                                        var gteParameterName = NextParameterName(key, parameters.Count);
                                        parameters.Add(new NpgsqlParameter(gteParameterName, number));
                                        fieldCondition += $" (\"Document\"->>'{key}')::numeric >= @{gteParameterName}";
                                    }
                                    else
                                    {
                                        logger.Warn($"[ProcessQueryString] Rejected invalid field name: {argName}");
                                    }
                                    break;
                                }
                            case "lt":
                                {

                                    if (!isNumber)
                                    {
                                        fieldCondition += " 1=0";
                                    }
                                    else if (IsValidFieldName(key))
                                    {
                                        var ltParameterName = NextParameterName(key, parameters.Count);
                                        parameters.Add(new NpgsqlParameter(ltParameterName, number));
                                        fieldCondition += $" (\"Document\"->>'{key}')::numeric < @{ltParameterName}";
                                    }
                                    else
                                    {
                                        logger.Warn($"[ProcessQueryString] Rejected invalid field name: {argName}");
                                    }
                                    break;
                                }
                            case "lte":
                                {

                                    if (!isNumber)
                                    {
                                        fieldCondition += " 1=0";
                                    }
                                    else if (IsValidFieldName(key))
                                    {
                                        var lteParameterName = NextParameterName(key, parameters.Count);
                                        parameters.Add(new NpgsqlParameter(lteParameterName, number));
                                        fieldCondition += $" (\"Document\"->>'{key}')::numeric <= @{lteParameterName}";
                                    }
                                    else
                                    {
                                        logger.Warn($"[ProcessQueryString] Rejected invalid field name: {argName}");
                                    }
                                    break;
                                }
                            case "in":
                                {

                                    if (IsValidFieldName(key))
                                    {
                                        var inParameterName = NextParameterName(key, parameters.Count);
                                        // "a, 'b',c" is bound as a text array {a,b,c}, and ANY
                                        // matches when the field text equals any element.
                                        parameters.Add(new NpgsqlParameter(inParameterName, SplitListValue(decodeValue)));
                                        fieldCondition += $" (\"Document\"->>'{key}') = ANY(@{inParameterName})";
                                    }
                                    else
                                    {
                                        logger.Warn($"[ProcessQueryString] Rejected invalid field name: {argName}");
                                    }
                                    break;
                                }
                            case "nin":
                                {

                                    if (IsValidFieldName(key))
                                    {
                                        var ninParameterName = NextParameterName(key, parameters.Count);
                                        parameters.Add(new NpgsqlParameter(ninParameterName, SplitListValue(decodeValue)));
                                        // "<> ALL" keeps a row only when its field text differs
                                        // from every listed element.
                                        fieldCondition += $" (\"Document\"->>'{key}') <> ALL(@{ninParameterName})";
                                    }
                                    else
                                    {
                                        logger.Warn($"[ProcessQueryString] Rejected invalid field name: {argName}");
                                    }
                                    break;
                                }
                            case "regex":
                                {

                                    // The whole decoded part, not just the name, is passed because
                                    // it may list several fields joined by "||". RegexBuilder
                                    // validates each name itself and uses ILIKE or typed equality
                                    // instead of a regular expression.
                                    fieldCondition += RegexBuilder(convertedExpression, decodeValue, ref parameters, logger, schema);
                                    break;
                                }

                            case "exists":
                                {
                                    if (IsValidFieldName(key))
                                    {
                                        // No parameter is needed because only presence is tested.
                                        // A missing key gives SQL NULL from ->>.
                                        fieldCondition += $" (\"Document\"->>'{key}') IS NOT NULL";
                                    }
                                    else
                                    {
                                        logger.Warn($"[ProcessQueryString] Rejected invalid field name: {argName}");
                                    }
                                    break;
                                }




                            default:
                                // Reject any field name that is not a plain identifier --
                                // this prevents quote / semicolon / parenthesis smuggling.
                                if (!IsValidFieldName(key))
                                {
                                    logger.Warn($"[ProcessQueryString] Rejected invalid field name: {argName}");
                                    break;
                                }

                                // Equality for a plain "key=value" pair. The cast comes from the
                                // schema entry for the key, or from what the value parses as when
                                // the key has no entry.
                                if (TryBuildMatchClause(key, decodeValue, ref parameters, schema, logger, out var fieldClause))
                                {
                                    fieldCondition += fieldClause;
                                }
                                else if (isNumber || isDateTime || isBool || !string.IsNullOrWhiteSpace(decodeValue))
                                {
                                    // Reached only when a schema type rejected the value, for
                                    // example "abc" for a numeric field. A non-blank value then
                                    // forces no rows, so a bad filter never widens the result.
                                    fieldCondition += " 1=0";
                                }

                                break;



                        }

                        // A case that added nothing leaves the " AND " appended before the switch
                        // dangling. Removing it keeps "a AND " from reaching SQL.
                        if (fieldCondition.EndsWith(" AND "))
                            fieldCondition = fieldCondition[..^" AND ".Length];
                    }
                }

            }

            // Bracket conditions come first. For "filter[...]" plus "age__gt=3" the result is
            // "<converted> AND  (\"Document\"->>'age')::numeric > @qs_age_0".
            if (!string.IsNullOrWhiteSpace(fieldCondition))
            {
                if (!string.IsNullOrWhiteSpace(converterCondition))
                {
                    converterCondition += " AND ";
                }
                converterCondition += fieldCondition;
            }

            return converterCondition;
        }
        /// <summary>
        /// Splits on commas, trims spaces and then single quotes, and drops empty entries. "x,,'y'"
        /// gives ["x","y"], and an empty input gives an empty array.
        /// </summary>
        private static string[] SplitListValue(string value)
        {
            return value
                .Split(',', StringSplitOptions.RemoveEmptyEntries)
                .Select(x => x.Trim().Trim('\''))
                .ToArray();
        }
        /// <summary>
        /// Returns a leading-space SQL fragment comparing one Document key to the value with a
        /// type-appropriate cast. It adds exactly one parameter on success and none on failure.
        /// Callers must have validated fieldName, because it is written into the SQL string as a
        /// literal key.
        /// </summary>
        private static bool TryBuildMatchClause(string fieldName, string value, ref List<NpgsqlParameter> parameters, IDictionary<string, SchemaInfo>? schema, ILogger logger, out string clause)
        {
            var fieldType = ResolveFieldDataType(fieldName, value, schema);
            // The name is computed before the type check. It is only added to the list on success,
            // so a failed call does not consume a number.
            var parameterName = NextParameterName(fieldName, parameters.Count);

            switch (fieldType)
            {
                case FieldDataType.Int:
                case FieldDataType.Decimal:
                    if (!TryParseDecimal(value, out var number))
                    {
                        logger.Info($"[ProcessQueryString] Skipping numeric filter for field '{fieldName}' because '{value}' is not numeric.");
                        clause = string.Empty;
                        return false;
                    }

                    parameters.Add(new NpgsqlParameter(parameterName, number));
                    // Int and Decimal share the numeric cast, so an Int field given "2.5" still
                    // parses and compares as 2.5.
                    clause = $" (\"Document\"->>'{fieldName}')::numeric = @{parameterName}";
                    return true;
                case FieldDataType.Bool:
                    if (!bool.TryParse(value, out var boolValue))
                    {
                        logger.Info($"[ProcessQueryString] Skipping boolean filter for field '{fieldName}' because '{value}' is not boolean.");
                        clause = string.Empty;
                        return false;
                    }

                    parameters.Add(new NpgsqlParameter(parameterName, boolValue));
                    clause = $" (\"Document\"->>'{fieldName}')::boolean = @{parameterName}";
                    return true;
                case FieldDataType.Date:
                    if (!TryParseDateTime(value, out var dateValue))
                    {
                        logger.Info($"[ProcessQueryString] Skipping date filter for field '{fieldName}' because '{value}' is not a valid date.");
                        clause = string.Empty;
                        return false;
                    }

                    // The time part is dropped on both sides, so "::date =" matches any time on
                    // that calendar day.
                    parameters.Add(new NpgsqlParameter(parameterName, dateValue.Date));
                    clause = $" (\"Document\"->>'{fieldName}')::date = @{parameterName}::date";
                    return true;
                case FieldDataType.DateTime:
                    if (!TryParseDateTime(value, out var dateTimeValue))
                    {
                        logger.Info($"[ProcessQueryString] Skipping datetime filter for field '{fieldName}' because '{value}' is not a valid datetime.");
                        clause = string.Empty;
                        return false;
                    }

                    parameters.Add(new NpgsqlParameter(parameterName, dateTimeValue));
                    clause = $" (\"Document\"->>'{fieldName}')::timestamp = @{parameterName}";
                    return true;
                default:
                    // Unknown and string types do a case-insensitive substring match. The value is
                    // escaped so that "50%_off" becomes the pattern "%50\%\_off%" and matches
                    // those characters literally.
                    var safeValue = EscapeLikePattern(value);
                    parameters.Add(new NpgsqlParameter(parameterName, $"%{safeValue}%"));
                    clause = $" \"Document\"->>'{fieldName}' ILIKE @{parameterName}";
                    return true;
            }
        }
        /// <summary>
        /// The schema entry wins when present. Otherwise the value decides in a fixed order: "12.5"
        /// gives Decimal, "true" gives Bool, text that parses as a date or time gives DateTime, and
        /// anything else, such as "abc", gives String.
        /// </summary>
        private static FieldDataType ResolveFieldDataType(string fieldName, string value, IDictionary<string, SchemaInfo>? schema)
        {
            if (TryGetSchemaInfo(schema, fieldName, out var schemaInfo))
            {
                // Mapping the schema's type string to FieldDataType is left to
                // RuntimeFieldCatalog.
                return RuntimeFieldCatalog.FromSchemaType(schemaInfo.Type);
            }

            // Decimal is tried before DateTime, so a bare number like "2024" is always treated as
            // numeric, never as a year.
            if (TryParseDecimal(value, out _))
            {
                return FieldDataType.Decimal;
            }

            if (bool.TryParse(value, out _))
            {
                return FieldDataType.Bool;
            }

            if (TryParseDateTime(value, out _))
            {
                return FieldDataType.DateTime;
            }

            return FieldDataType.String;
        }
        /// <summary>
        /// Looks up a field's schema entry, first with the dictionary's own comparer and then by a
        /// case-insensitive scan. A schema with keys differing only in case resolves to whichever
        /// the scan meets first.
        /// </summary>
        private static bool TryGetSchemaInfo(IDictionary<string, SchemaInfo>? schema, string fieldName, out SchemaInfo schemaInfo)
        {
            if (schema != null)
            {
                if (schema.TryGetValue(fieldName, out schemaInfo))
                {
                    return true;
                }

                // The linear scan only runs when the direct lookup misses, so exact-case names
                // avoid its cost.
                foreach (var item in schema)
                {
                    if (string.Equals(item.Key, fieldName, StringComparison.OrdinalIgnoreCase))
                    {
                        schemaInfo = item.Value;
                        return true;
                    }
                }
            }

            // The out value is null on a false return. Callers read it only when the method
            // returns true.
            schemaInfo = null!;
            return false;
        }
        /// <summary>
        /// Reduces a raw query fragment to a bare field key. "?data.age__gte=5" becomes "age": the
        /// leading '?' is trimmed, then the text from '=' onward, then from "__" onward, then the
        /// "data." prefix. Null or whitespace gives an empty string, which IsValidFieldName
        /// rejects.
        /// </summary>
        private static string NormalizeFieldName(string rawFieldName)
        {
            if (string.IsNullOrWhiteSpace(rawFieldName))
            {
                return string.Empty;
            }

            var normalized = rawFieldName.Trim().TrimStart('?');
            // '=' is cut before "__", so a "__" inside the value part cannot shorten the name.
            var equalsIndex = normalized.IndexOf('=');
            if (equalsIndex >= 0)
            {
                normalized = normalized.Substring(0, equalsIndex);
            }

            var operatorIndex = normalized.IndexOf("__", StringComparison.Ordinal);
            if (operatorIndex >= 0)
            {
                normalized = normalized.Substring(0, operatorIndex);
            }

            if (normalized.StartsWith("data.", StringComparison.OrdinalIgnoreCase))
            {
                normalized = normalized.Substring("data.".Length);
            }

            return normalized.Trim();
        }
        /// <summary>
        /// The index is the list count at call time, which keeps names unique within one list even
        /// when the same field is filtered twice: "qs_age_0" and "qs_age_1".
        /// </summary>
        private static string NextParameterName(string fieldName, int index)
        {
            return $"qs_{fieldName}_{index}";
        }
        /// <summary>
        /// The invariant culture is tried first, so "1.5" always parses the same way. Current
        /// culture is only a fallback, for a decimal comma. NumberStyles.Float takes no thousands
        /// separators, so a comma is never read as one and a comma-separated list is not a number.
        /// </summary>
        private static bool TryParseDecimal(string value, out decimal number)
        {
            return decimal.TryParse(
                value,
                NumberStyles.Float,
                CultureInfo.InvariantCulture,
                out number)
                || decimal.TryParse(
                value,
                NumberStyles.Float,
                CultureInfo.CurrentCulture,
                out number);
        }
        /// <summary>
        /// Invariant culture is tried first with RoundtripKind, which keeps a trailing "Z" or
        /// offset in the resulting Kind. Current culture is the fallback for local date formats.
        /// </summary>
        private static bool TryParseDateTime(string value, out DateTime dateTime)
        {
            return DateTime.TryParse(
                value,
                CultureInfo.InvariantCulture,
                DateTimeStyles.AllowLeadingWhite | DateTimeStyles.AllowTrailingWhite | DateTimeStyles.AllowInnerWhite | DateTimeStyles.RoundtripKind,
                out dateTime)
                || DateTime.TryParse(
                value,
                CultureInfo.CurrentCulture,
                DateTimeStyles.AllowWhiteSpaces,
                out dateTime);
        }
        /// <summary>
        /// Validates that a field name is a plain identifier (letter followed by
        /// alphanumeric / underscore, max 64 chars). Used as a defence-in-depth
        /// guard wherever the raw field name would otherwise be concatenated into
        /// a SQL string literal.
        /// </summary>
        private static bool IsValidFieldName(string? fieldName)
        {
            return !string.IsNullOrWhiteSpace(fieldName)
                && SafeFieldNameRegex.IsMatch(fieldName);
        }
        /// <summary>
        /// Escapes the special characters that have meaning in SQL LIKE patterns
        /// so that arbitrary user input can be embedded inside a `%value%` pattern
        /// without enabling pattern injection.
        /// </summary>
        internal static string EscapeLikePattern(string? value)
        {
            if (value is null)
            {
                return string.Empty;
            }

            // The backslash is escaped first. Doing it later would double the backslashes just
            // added before '%' and '_'.
            return value
                .Replace("\\", "\\\\")
                .Replace("%", "\\%")
                .Replace("_", "\\_");
        }
        /// <summary>
        /// Splits "name alias" or "name as alias" into the name, which is returned, and the alias,
        /// which goes to the out value. Without a space, the alias is the trimmed name passed
        /// through CleanAlternateName, so "users" returns "users" with alias "user".
        /// </summary>
        internal static string GetAlternateName(string name, out string alternate)
        {
            name = name.Trim();
            alternate = CleanAlternateName(name);
            if (name.Contains(' '))
            {
                //this splits on a pattern when there is at least one space separating the two
                var data = name.Split(new string[] { " as ", " " }, StringSplitOptions.RemoveEmptyEntries);

                // Only the first two pieces are used. "users as u extra" still gives name "users"
                // and alias "u".
                if (data.Length >= 2)
                {
                    name = data[0];
                    alternate = data[1];
                }
            }

            return name;
        }
        /// <summary>
        /// Same split as GetAlternateName, but returns only the alias part. A single word yields
        /// its cleaned form.
        /// </summary>
        private static string GetKeyAs(string name)
        {
            string keyAs = CleanAlternateName(name.Trim());
            if (name.Contains(' '))
            {
                //this splits on a pattern when there is at least one space separating the two
                var data = name.Split(new string[] { " as ", " " }, StringSplitOptions.RemoveEmptyEntries);

                if (data.Length >= 2)
                {

                    keyAs = data[1];
                }
            }

            return keyAs;
        }
        /// <summary>
        /// Maps a table name to a SQL fragment that nests a fixed set of that table's columns as a
        /// JSON object under the key KeyAs. KeyAs is used both as the JSON key and as the quoted
        /// table alias, so the query must alias the joined table by the same text. Unlisted names
        /// return an empty string, as do "binaryObjects" and "tasks".
        /// </summary>
        internal static string GetJonBuildObject(string Key, string KeyAs)
        {
            return Key switch
            {

                "AbpUsers" => $"jsonb_build_object('{KeyAs}', jsonb_build_object('id',\"{KeyAs}\".\"Id\",'tenantId',\"{KeyAs}\".\"TenantId\",'userName',\"{KeyAs}\".\"UserName\",'name', \"{KeyAs}\".\"Name\",'surname', \"{KeyAs}\".\"Surname\", 'emailAddress', \"{KeyAs}\".\"EmailAddress\", 'profilePictureId', \"{KeyAs}\".\"ProfilePictureId\")",
                "AbpOrganizationUnits" => $"jsonb_build_object('{KeyAs}', jsonb_build_object('id',\"{KeyAs}\".\"Id\",'tenantId',\"{KeyAs}\".\"TenantId\",'parentId',\"{KeyAs}\".\"ParentId\",'displayName', \"{KeyAs}\".\"DisplayName\",'code', \"{KeyAs}\".\"Code\")",
                "AbpRoles" => $"jsonb_build_object('{KeyAs}', jsonb_build_object('id',\"{KeyAs}\".\"Id\",'tenantId',\"{KeyAs}\".\"TenantId\",'name', \"{KeyAs}\".\"Name\",'displayName', \"{KeyAs}\".\"DisplayName\", 'isStatic', \"{KeyAs}\".\"IsStatic\", 'isDefault', \"{KeyAs}\".\"IsDefault\")",
                "AbpUserRoles" => $"jsonb_build_object('{KeyAs}', jsonb_build_object('id',\"{KeyAs}\".\"Id\",'tenantId',\"{KeyAs}\".\"TenantId\",'userId', \"{KeyAs}\".\"UserId\",'roleId', \"{KeyAs}\".\"RoleId\")",
                "AbpUserOrganizationUnits" => $"jsonb_build_object('{KeyAs}', jsonb_build_object('id',\"{KeyAs}\".\"Id\",'tenantId',\"{KeyAs}\".\"TenantId\",'userId', \"{KeyAs}\".\"UserId\",'organizationUnitId', \"{KeyAs}\".\"OrganizationUnitId\")",
                "AbpOrganizationUnitRoles" => $"jsonb_build_object('{KeyAs}', jsonb_build_object('id',\"{KeyAs}\".\"Id\",'tenantId',\"{KeyAs}\".\"TenantId\",'roleId', \"{KeyAs}\".\"RoleId\",'organizationUnitId', \"{KeyAs}\".\"OrganizationUnitId\")",
                "binaryObjects" => "",
                "tasks" => "",
                _ => string.Empty
            };
        }
        /// <summary>
        /// The same key/column pairs as GetJonBuildObject without the outer jsonb_build_object
        /// call. The fragment starts with a space and "'KeyAs'," so it can be spliced into an
        /// argument list that is already open.
        /// </summary>
        internal static string GetJonBuildObjectInsideJoin(string Key, string KeyAs)
        {
            return Key switch
            {
                "AbpUsers" => $" '{KeyAs}', jsonb_build_object('id',\"{KeyAs}\".\"Id\",'tenantId',\"{KeyAs}\".\"TenantId\",'userName',\"{KeyAs}\".\"UserName\",'name', \"{KeyAs}\".\"Name\",'surname', \"{KeyAs}\".\"Surname\", 'emailAddress', \"{KeyAs}\".\"EmailAddress\", 'profilePictureId', \"{KeyAs}\".\"ProfilePictureId\")",
                "AbpOrganizationUnits" => $" '{KeyAs}', jsonb_build_object('id',\"{KeyAs}\".\"Id\",'tenantId',\"{KeyAs}\".\"TenantId\",'parentId',\"{KeyAs}\".\"ParentId\",'displayName', \"{KeyAs}\".\"DisplayName\",'code', \"{KeyAs}\".\"Code\")",
                "AbpRoles" => $" '{KeyAs}', jsonb_build_object('id',\"{KeyAs}\".\"Id\",'tenantId',\"{KeyAs}\".\"TenantId\",'name', \"{KeyAs}\".\"Name\",'displayName', \"{KeyAs}\".\"DisplayName\", 'isStatic', \"{KeyAs}\".\"IsStatic\", 'isDefault', \"{KeyAs}\".\"IsDefault\")",
                "AbpUserRoles" => $" '{KeyAs}', jsonb_build_object('id',\"{KeyAs}\".\"Id\",'tenantId',\"{KeyAs}\".\"TenantId\",'userId', \"{KeyAs}\".\"UserId\",'roleId', \"{KeyAs}\".\"RoleId\")",
                "AbpUserOrganizationUnits" => $" '{KeyAs}', jsonb_build_object('id',\"{KeyAs}\".\"Id\",'tenantId',\"{KeyAs}\".\"TenantId\",'userId', \"{KeyAs}\".\"UserId\",'organizationUnitId', \"{KeyAs}\".\"OrganizationUnitId\")",
                "AbpOrganizationUnitRoles" => $" '{KeyAs}', jsonb_build_object('id',\"{KeyAs}\".\"Id\",'tenantId',\"{KeyAs}\".\"TenantId\",'roleId', \"{KeyAs}\".\"RoleId\",'organizationUnitId', \"{KeyAs}\".\"OrganizationUnitId\")",
                "binaryObjects" => "",
                "tasks" => "",
                _ => string.Empty
            };
        }
        /// <summary>
        /// Turns known plural aliases into singular ones, for example "orgUnits" or
        /// "organizationUnits" into "organizationUnit". Matching is exact and case-sensitive, and
        /// any other text is returned unchanged.
        /// </summary>
        private static string CleanAlternateName(string KeyAs)
        {
            return KeyAs switch
            {
                "users" => "user",
                "organizationUnits" or "orgUnits" => "organizationUnit",
                "roles" => "role",
                "userRoles" => "userRole",
                "userOrganizationUnits" => "userOrganizationUnit",
                "organizationUnitRoles" => "organizationUnitRole",
                _ => KeyAs
            };
        }
        /// <summary>
        /// Splits "name type" or "name as type" and returns the name. The type goes to the out
        /// value only if it is one of the JsonbTypes constants. Otherwise, or with no second word,
        /// the out value stays "numeric".
        /// </summary>
        internal static string GetKeyTypes(string name, out string type)
        {
            type = "numeric";

            if (name.Contains(' '))
            {
                //this splits on a pattern when there is at least one space separating the two
                var data = name.Split(new string[] { " as ", " " }, StringSplitOptions.RemoveEmptyEntries);

                if (data.Length >= 2)
                {
                    name = data[0].Trim();
                    if (!string.IsNullOrEmpty(data[1]) && IsTypeAllowed(data[1]))
                    {
                        type = data[1];
                    }
                }
            }

            return name;
        }
        /// <summary>
        /// Builds the filter for a user listing. Plain key=value pairs become equality tests on
        /// "User" columns, and "role" tests "Role"."DisplayName". isRoleIncluded is set so the
        /// caller knows the Role table is referenced. Parameters are created fresh rather than
        /// appended to a caller's list.
        /// </summary>
        public static string ProcessUserQueryString(string querystring, ref bool isRoleIncluded, out List<NpgsqlParameter> parameters)
        {

            string[] queryParts = querystring.Split("&");

            parameters = new List<NpgsqlParameter>();
            string[] defaultArgs = { "id", "limit", "skip", "field", "data", "sort" };

            string sqlPart = string.Empty;
            foreach (var expression in queryParts)
            {
                var keyValue = expression.Split("=");
                var argName = keyValue[0].Trim(Convert.ToChar("?")).Trim();
                var ifExist = defaultArgs.Any(x => x.Equals(argName));

                if (ifExist == false)
                {
                    var convertedExpression = ConvertToExpectedFormat(expression);
                    if (convertedExpression.Contains('['))
                    {

                        // A bracketed part returns the converter result at once, so conditions
                        // from other parts in the same query string are not included. The
                        // converter is given no logger here.
                        return ExpressionToPostgreConverter.Convert(convertedExpression, null);
                    }


                    if (keyValue.Length.Equals(2) && keyValue[1] != null)
                    {

                        var op = "eq";

                        if (keyValue[0].Contains("__"))
                        {
                            var queryOp = keyValue[0].Split("__");
                            if (queryOp.Length > 1 && queryOp[1] != null)
                            {
                                argName = queryOp[0];
                                op = queryOp[1];
                            }
                        }

                        var value = HttpUtility.UrlDecode(keyValue[1]);


                        // Operator suffixes such as "__gt" or "__in" add no condition here. Only
                        // the default case, reached by a plain pair or an unknown suffix, filters.
                        switch (op)
                        {

                            case "ne":
                                {
                                    break;
                                }
                            case "gt":
                                {
                                    break;
                                }
                            case "gte":
                                {

                                    break;
                                }
                            case "lt":
                                {

                                    break;
                                }
                            case "lte":
                                {

                                    break;
                                }
                            case "in":
                                {

                                    break;
                                }
                            case "nin":
                                {
                                    break;
                                }
                            case "regex":
                                {

                                    break;
                                }

                            case "exists":
                                {
                                    break;
                                }




                            default:
                                {
                                    // The separator has no trailing space because each fragment
                                    // starts with one, giving "a = @x AND b = @y".
                                    var separator = string.IsNullOrWhiteSpace(sqlPart) ? string.Empty : " AND";
                                    // Any casing of "role" matches, and argName keeps its casing
                                    // in the parameter name, so "Role=Admin" binds "@Roleparam".
                                    if (argName.ToLower().Equals("role"))
                                    {
                                        parameters.Add(new NpgsqlParameter(argName + "param", value ?? ""));
                                        isRoleIncluded = true;
                                        sqlPart += $"{separator} \"Role\".\"DisplayName\" = @{argName}param";
                                    }
                                    else if (IsValidFieldName(argName))
                                    {
                                        parameters.Add(new NpgsqlParameter(argName, argName));
                                        parameters.Add(new NpgsqlParameter(argName + "param", $"%{value}%"));
                                        parameters.Add(new NpgsqlParameter(argName + "value", value ?? ""));
                                        // argName passed IsValidFieldName before it is quoted as a
                                        // column identifier. The comparison is exact equality, and
                                        // a missing value binds an empty string.
                                        sqlPart += $"{separator} \"User\".\"{argName}\" = @{argName}value";
                                    }




                                    break;
                                }
                        }
                    }
                }

            }

            return sqlPart;
        }
        /// <summary>
        /// True only when the text equals, with exact case, the value of one of the public const
        /// string fields of JsonbTypes. The check uses reflection on each call.
        /// </summary>
        internal static bool IsTypeAllowed(string type)
        {
            var fields = typeof(JsonbTypes).GetFields();
            foreach (var field in fields)
            {
                // IsLiteral with !IsInitOnly selects compile-time constants, skipping static
                // readonly and instance fields.
                if (field.IsLiteral && !field.IsInitOnly && field.FieldType == typeof(string))
                {
                    var value = (string)field.GetRawConstantValue();
                    if (type.Equals(value))
                    {
                        return true;
                    }

                }
            }
            return false;
        }
        /// <summary>
        /// Decodes one query part for operator and bracket detection. "a%5B0%5D=x%20y" becomes
        /// "a[0]=x y", and the three characters \\" collapse to the two characters \" after
        /// unescaping.
        /// </summary>
        private static string ConvertToExpectedFormat(string uriString)
        {
            uriString = uriString.Replace("%5B", "[");
            uriString = uriString.Replace("%5D", "]");

            // Unescape the data string using Uri.UnescapeDataString
            string unescapedString = Uri.UnescapeDataString(uriString);

            // Replace "\\\"" with "\""
            string result = Regex.Replace(unescapedString, @"\\(\\"")", "$1");

            // Return the converted URI string
            return result;
        }
    }
}
