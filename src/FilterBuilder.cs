/*
 * Turns a JSON filter array into a PostgreSQL WHERE fragment. The array holds nested ["field",
 * "operator", value] conditions, "and"/"or" connector strings and ["!", expr] negations. Convert
 * parses the text and hands the token to BuildTokenSql, which recurses through groups and sends
 * each leaf condition to BuildSimpleCondition. That method resolves the column, normalizes the
 * operator and dispatches to the IN, BETWEEN, blank, pattern and comparison builders. Each bound
 * value goes through CreateParameter, which coerces it to a data type, names it from the selector
 * and the list's current count, and appends it to the caller's filterParams, so the returned SQL
 * only works together with that list. The isAggrBuild flag picks whether conditions on aggrColumns
 * keys or all other conditions produce SQL.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Globalization;
using System.Text.RegularExpressions;
using Bpm.DynamicQL.Fields;
using Bpm.DynamicQL.QueryBuilder.Dto;
using Abp.UI;
using Castle.Core.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Npgsql;
using NpgsqlTypes;

namespace Bpm.DynamicQL
{

    /// <summary>
    /// Holds no mutable state of its own: the two static fields are a compiled regex and an
    /// operator set that this class only reads, so each result depends on the arguments and the
    /// caller's list.
    /// </summary>
    internal static class FilterBuilder
    {

        // ─────────────────────────────────────────────────────────────
        // Entry point
        // ─────────────────────────────────────────────────────────────

        internal static string Convert(
            string filterExpression,
            IDictionary<string, ResourceKey> tableNames,
            Dictionary<string, string> aggrColumns,
            bool isAggrBuild,
            string mainkeyAs,
            ref List<NpgsqlParameter> filterParams,
            ILogger logger = null,
            IFieldCatalog fieldCatalog = null)
        {
            // Null, empty or whitespace-only input means no filter: an empty string comes back and
            // filterParams is not touched.
            if (string.IsNullOrWhiteSpace(filterExpression)) return string.Empty;

            // The reader throws a JsonReaderException on malformed JSON. Nothing here catches it,
            // so it reaches the caller. Date-like strings stay strings, as sent; the column's type
            // decides whether they bind as dates.
            var token = JToken.ReadFrom(new JsonTextReader(new System.IO.StringReader(filterExpression)) { DateParseHandling = DateParseHandling.None });

            // filterParams must already be a list; parameters are appended, never replaced, so
            // parameters from earlier calls stay and new names continue from its count.
            return BuildTokenSql(
                token,
                tableNames,
                aggrColumns,
                isAggrBuild,
                mainkeyAs,
                ref filterParams,
                logger,
                fieldCatalog);
        }

        // Legacy name compatibility
        internal static string ConvertWorking(
            string filterExpression,
            IDictionary<string, ResourceKey> tableNames,
            Dictionary<string, string> aggrColumns,
            bool isAggrBuild,
            string mainkeyAs,
            ref List<NpgsqlParameter> filterParams,
            ILogger logger = null,
            IFieldCatalog fieldCatalog = null)
        {
            // Forwards every argument unchanged, including the ref list, so both entry points give
            // the same SQL and parameters.
            return Convert(
                filterExpression,
                tableNames,
                aggrColumns,
                isAggrBuild,
                mainkeyAs,
                ref filterParams,
                logger,
                fieldCatalog);
        }

        // ─────────────────────────────────────────────────────────────
        // Core SQL builder
        // ─────────────────────────────────────────────────────────────

        private static string BuildTokenSql(
            JToken token,
            IDictionary<string, ResourceKey> tableNames,
            Dictionary<string, string> aggrColumns,
            bool isAggrBuild,
            string mainkeyAs,
            ref List<NpgsqlParameter> filterParams,
            ILogger logger,
            IFieldCatalog fieldCatalog)
        {
            // Only arrays carry conditions; a bare string, number or object at any level yields an
            // empty string, which the compound loop then drops.
            if (token.Type != JTokenType.Array) return string.Empty;

            var arr = (JArray)token;
            if (arr.Count == 0) return string.Empty;

            // ["!", <expr>]
            if (arr.Count == 2 && arr[0].Type == JTokenType.String && arr[0].ToString() == "!")
            {
                // If the inner part builds nothing, for example because every condition in it was
                // skipped, the negation is dropped as well instead of producing NOT ().
                var inner = BuildTokenSql(
                    arr[1],
                    tableNames,
                    aggrColumns,
                    isAggrBuild,
                    mainkeyAs,
                    ref filterParams,
                    logger,
                    fieldCatalog);

                return string.IsNullOrWhiteSpace(inner) ? string.Empty : "NOT (" + inner + ")";
            }

            // DevExpress strict simple condition: ["Field", "Op", value]
            if (IsSimpleConditionArray(arr))
            {
                return BuildSimpleCondition(
                    arr,
                    tableNames,
                    aggrColumns,
                    isAggrBuild,
                    mainkeyAs,
                    ref filterParams,
                    logger,
                    fieldCatalog);
            }

            // Compound expression
            var parts = new List<string>();
            // The connector starts as AND and stays in force until another connector string
            // appears, so [A, "or", B, C] gives (A) OR (B) OR (C).
            var connector = "and";

            foreach (var item in arr)
            {
                if (item.Type == JTokenType.String)
                {
                    // Connector strings match after trimming and lowercasing, so "AND" and " Or "
                    // work; any other bare string recurses, comes back empty and is skipped.
                    var normalized = ((string)item).Trim().ToLowerInvariant();
                    if (normalized == "and" || normalized == "or")
                    {
                        connector = normalized;
                        continue;
                    }
                }

                // Recursion shares the same filterParams, so parameter ordinals keep rising across
                // the whole tree.
                var sql = BuildTokenSql(
                    item,
                    tableNames,
                    aggrColumns,
                    isAggrBuild,
                    mainkeyAs,
                    ref filterParams,
                    logger,
                    fieldCatalog);

                // Skipped parts, such as synthetic selectors, conditions left out by isAggrBuild
                // or empty groups, add no connector, so the output never starts with or repeats a
                // dangling AND/OR.
                if (string.IsNullOrWhiteSpace(sql)) continue;

                if (parts.Count == 0)
                {
                    // The first kept part gets no connector, so a leading "or" only changes how
                    // later parts are joined.
                    parts.Add("(" + sql + ")");
                }
                else
                {
                    // Parts are joined flat with no extra grouping, so with mixed connectors SQL
                    // precedence applies: [A, "or", B, "and", C] becomes (A) OR (B) AND (C), which
                    // PostgreSQL reads as A OR (B AND C).
                    parts.Add(connector.ToUpperInvariant() + " (" + sql + ")");
                }
            }

            return string.Join(" ", parts);
        }

        private static string BuildSimpleCondition(
            JArray condition,
            IDictionary<string, ResourceKey> tableNames,
            Dictionary<string, string> aggrColumns,
            bool isAggrBuild,
            string mainkeyAs,
            ref List<NpgsqlParameter> filterParams,
            ILogger logger,
            IFieldCatalog fieldCatalog)
        {
            var selector = condition[0].ToString();
            var op = NormalizeOperator(condition[1].ToString());
            // A two-element condition such as ["Name", "isblank"] gets a JSON null value.
            var value = condition.Count >= 3 ? condition[2] : JValue.CreateNull();

            // Synthetic selectors (e.g. "$lookup.3") are not queryable
            // columns. Skip them.
            if (IsSyntheticSelector(selector))
            {
                logger?.Debug("FilterBuilder: ignoring synthetic selector '" + selector + "'");
                return string.Empty;
            }

            // aggrColumns maps a selector to its SQL expression, and a key match marks an
            // aggregate condition; the map itself must not be null.
            var isAggrCol = aggrColumns.ContainsKey(selector);

            // Aggregate WHERE handling
            if (!isAggrBuild && isAggrCol)
            {
                // In main query, skip aggregate conditions
                return string.Empty;
            }

            if (isAggrBuild && !isAggrCol)
            {
                // In aggregate-specific query, skip non-aggregate conditions
                return string.Empty;
            }

            string expression;
            FieldDescriptor descriptor = null;

            if (isAggrCol)
            {
                // Aggregate expressions are used verbatim and leave descriptor null, so later
                // steps guess the type from the value or treat the expression as text.
                expression = aggrColumns[selector];
            }
            else
            {
                // Resolve supplies the field's SQL forms and its descriptor, whose DataType drives
                // the expression choice, the blank test and the parameter types.
                var built = FieldExpressionResolver.Resolve(
                    selector,
                    tableNames,
                    mainkeyAs,
                    fieldCatalog,
                    out _,
                    out descriptor);

                expression = ChooseExpressionForOperator(built, descriptor, op);
            }

            // Unary operators
            switch (op)
            {
                case "isblank":
                case "isnotblank":
                    // Blank tests ignore any value sent with the condition.
                    return BuildBlankCondition(expression, descriptor, op == "isnotblank");
            }

            // Value operators
            switch (op)
            {
                case "in":
                case "not in":
                    return BuildInCondition(expression, selector, value, descriptor, op == "not in", ref filterParams);

                case "between":
                case "not between":
                    return BuildBetweenCondition(expression, selector, value, descriptor, op == "not between", ref filterParams);

                case "contains":
                case "notcontains":
                case "startswith":
                case "endswith":
                    {
                        // Pattern operators bind the value as text whatever the field type; the
                        // wildcards are added afterwards by rewriting the parameter's Value.
                        var p = CreateParameter(selector, value, FieldDataType.String, ref filterParams, out var pName);

                        // A JSON null was stored as DBNull.Value, whose text is empty, so a null
                        // value gives the pattern '%%'.
                        var raw = (p.Value ?? string.Empty).ToString();
                        // For a value "ab": startswith gives "ab%", endswith gives "%ab", and
                        // contains and notcontains give "%ab%".
                        p.Value = op == "startswith"
                            ? raw + "%"
                            : op == "endswith"
                                ? "%" + raw
                                : "%" + raw + "%";

                        // ILIKE ignores case on both sides.
                        if (op == "notcontains")
                            return $"{expression} NOT ILIKE @{pName}";

                        return $"{expression} ILIKE @{pName}";
                    }

                case "is":
                case "is not":
                    {
                        // A JSON null, including a missing third element, yields IS NULL or IS NOT
                        // NULL with no parameter.
                        if (value.Type == JTokenType.Null)
                            return $"{expression} {op.ToUpperInvariant()} NULL";

                        // IS takes no parameter, so a value is compared null-safely instead.
                        CreateParameter(selector, value, descriptor?.DataType ?? FieldDataType.String, ref filterParams, out var pName);
                        // IS NOT DISTINCT FROM treats two NULLs as equal, so a value that coerces
                        // to NULL, such as an empty string for an Int field, matches NULL rows.
                        return $"{expression} {(op == "is" ? "IS NOT DISTINCT FROM" : "IS DISTINCT FROM")} @{pName}";
                    }

                default:
                    {
                        // An op reaching here is either a symbol NormalizeOperator produced or an
                        // unrecognised name it passed through lowercased; the check below rejects
                        // names such as "like".
                        var sqlOp = op == "equal" ? "=" : op == "notequal" ? "<>" : op;
                        if (!ComparisonOperators.Contains(sqlOp))
                            throw new UserFriendlyException("Unsupported filter operator: " + op);

                        // Without a descriptor (aggregate columns) the JSON value picks the type:
                        // 5 binds as bigint, 2.5 as numeric, true as boolean, a date-like string
                        // as timestamp, and anything else as text.
                        var dataType = descriptor?.DataType ?? GuessDataType(value);
                        CreateParameter(selector, value, dataType, ref filterParams, out var pName);
                        return $"{expression} {sqlOp} @{pName}";
                    }
            }
        }

        // ─────────────────────────────────────────────────────────────
        // Operator semantics helpers
        // ─────────────────────────────────────────────────────────────

        private static string ChooseExpressionForOperator(
            SqlBuiltExpression built,
            FieldDescriptor descriptor,
            string op)
        {
            // descriptor is non-null here because aggregate selectors never reach this method.
            // String and Json fields get RawExpr for every operator, including the ordering ones,
            // and all other types get TypedExpr.
            if (descriptor.DataType == FieldDataType.String || descriptor.DataType == FieldDataType.Json)
            {
                // For string comparisons, preserving raw text expression is safer
                // because it reduces accidental implicit casting semantics.
                switch (op)
                {
                    case "<":
                    case "<=":
                    case ">":
                    case ">=":
                        return built.RawExpr;

                    default:
                        return built.RawExpr;
                }
            }

            return built.TypedExpr;
        }

        /// <summary>
        /// Builds a parameter-free blank test. For text the expression is cast to text and trimmed,
        /// so NULL, '' and '   ' all count as blank, and isnotblank is the exact complement.
        /// </summary>
        private static string BuildBlankCondition(string expression, FieldDescriptor descriptor, bool notBlank)
        {
            // Conservative approach that preserves parameterization and no server eval:
            // - non-text: IS [NOT] NULL
            // - text/json: IS [NOT] NULL OR btrim(col)=''
            if (descriptor != null && descriptor.DataType != FieldDataType.String && descriptor.DataType != FieldDataType.Json)
            {
                // Non-text typed fields have no empty value to test, so blank means NULL only.
                return notBlank ? expression + " IS NOT NULL" : expression + " IS NULL";
            }

            // Raw expression case (relation resolved as string)
            if (notBlank)
                return $"({expression} IS NOT NULL AND btrim(({expression})::text) <> '')";

            // With no descriptor (an aggregate), the value is read as text, so whitespace-only
            // values count as blank as well as NULL.
            return $"({expression} IS NULL OR btrim(({expression})::text) = '')";
        }

        private static string BuildInCondition(
            string expression,
            string selector,
            JToken valueToken,
            FieldDescriptor descriptor,
            bool notIn,
            ref List<NpgsqlParameter> filterParams)
        {
            // The value must be a JSON array even for one item; a scalar throws instead of being
            // read as a one-item list.
            if (valueToken.Type != JTokenType.Array)
                throw new UserFriendlyException("IN operation expects array value: " + selector);

            var arr = (JArray)valueToken;
            // PostgreSQL does not accept IN (), so an empty list becomes a constant predicate.
            if (arr.Count == 0)
            {
                // Empty IN => false ; empty NOT IN => true
                return notIn ? "1=1" : "1=0";
            }

            var names = new List<string>(arr.Count);
            // Items are typed from the descriptor or else as text, with no guess from the items,
            // so an aggregate IN binds the number 5 as the text "5".
            var dataType = descriptor?.DataType ?? FieldDataType.String;

            foreach (var item in arr)
            {
                // One parameter per item: selector "Id" on an Int field with [1, 2] and an empty
                // list before gives "... IN (@Id_0, @Id_1)".
                CreateParameter(selector, item, dataType, ref filterParams, out var pName);
                names.Add("@" + pName);
            }

            var op = notIn ? "NOT IN" : "IN";
            return $"{expression} {op} ({string.Join(", ", names)})";
        }

        private static string BuildBetweenCondition(
            string expression,
            string selector,
            JToken valueToken,
            FieldDescriptor descriptor,
            bool notBetween,
            ref List<NpgsqlParameter> filterParams)
        {
            JToken start, end;

            // The array form uses its first two items and ignores any more; a shorter array, like
            // a scalar, reaches the exception.
            if (valueToken.Type == JTokenType.Array && ((JArray)valueToken).Count >= 2)
            {
                var arr = (JArray)valueToken;
                start = arr[0];
                end = arr[1];
            }
            else if (valueToken.Type == JTokenType.Object)
            {
                // In object form a missing start or end binds as NULL, and BETWEEN with a NULL
                // bound is never true.
                start = valueToken["start"] ?? JValue.CreateNull();
                end = valueToken["end"] ?? JValue.CreateNull();
            }
            else
            {
                throw new UserFriendlyException("Between operation expects [start,end] or {start,end} for selector: " + selector);
            }

            // Both bounds share one type, taken from the descriptor or guessed from start alone,
            // so for an aggregate [10, 20] binds both bounds as bigint.
            var dataType = descriptor?.DataType ?? GuessDataType(start);

            // The _start/_end suffixes survive sanitising: selector Amount with two earlier
            // parameters gives @Amount_start_2 and @Amount_end_3.
            CreateParameter(selector + "_start", start, dataType, ref filterParams, out var n1);
            CreateParameter(selector + "_end", end, dataType, ref filterParams, out var n2);

            var expr = $"{expression} BETWEEN @{n1} AND @{n2}";
            return notBetween ? "NOT (" + expr + ")" : expr;
        }

        // ─────────────────────────────────────────────────────────────
        // Parameter helpers
        // ─────────────────────────────────────────────────────────────

        private static NpgsqlParameter CreateParameter(
            string selector,
            JToken token,
            FieldDataType dataType,
            ref List<NpgsqlParameter> filterParams,
            out string parameterName)
        {
            // The name must be taken before the Add below, because its ordinal is the list's
            // current count; this keeps names unique while parameters are only appended.
            parameterName = NextParamName(selector, filterParams);

            // For a JValue, the CLR value is kept, such as long, double or bool. Arrays
            // and objects are passed as their JSON text.
            var raw = token.Type == JTokenType.Null ? null : (token as JValue)?.Value ?? token.ToString();

            NpgsqlParameter p;
            // Each typed branch fixes the NpgsqlDbType and coerces the value, so a value that
            // cannot be coerced throws before anything is added. In these branches a JSON null or
            // a blank string becomes DBNull.Value.
            switch (dataType)
            {
                case FieldDataType.Int:
                    p = new NpgsqlParameter(parameterName, NpgsqlDbType.Bigint) { Value = (object)CoerceLong(raw) ?? DBNull.Value };
                    break;

                case FieldDataType.Decimal:
                    p = new NpgsqlParameter(parameterName, NpgsqlDbType.Numeric) { Value = (object)CoerceDecimal(raw) ?? DBNull.Value };
                    break;

                case FieldDataType.Bool:
                    p = new NpgsqlParameter(parameterName, NpgsqlDbType.Boolean) { Value = (object)CoerceBool(raw) ?? DBNull.Value };
                    break;

                case FieldDataType.Date:
                    // Date drops any time part, so a timestamp string binds as its calendar day;
                    // DateTime keeps the time.
                    p = new NpgsqlParameter(parameterName, NpgsqlDbType.Date) { Value = (object)CoerceDate(raw, dateOnly: true) ?? DBNull.Value };
                    break;

                case FieldDataType.DateTime:
                    p = new NpgsqlParameter(parameterName, NpgsqlDbType.Timestamp) { Value = (object)CoerceDate(raw, dateOnly: false) ?? DBNull.Value };
                    break;

                case FieldDataType.Uuid:
                    p = new NpgsqlParameter(parameterName, NpgsqlDbType.Uuid) { Value = (object)CoerceGuid(raw) ?? DBNull.Value };
                    break;

                default:
                    // Everything else, String and Json included, binds as text: a JSON null
                    // becomes DBNull, and numbers and booleans become their .NET text, such as "5"
                    // or "True".
                    p = new NpgsqlParameter(parameterName, NpgsqlDbType.Text) { Value = raw == null ? DBNull.Value : raw.ToString() };
                    break;
            }

            filterParams.Add(p);
            return p;
        }

        private static string NextParamName(string selector, List<NpgsqlParameter> filterParams)
        {
            // Safe short alias: sanitize dotted selector path and append ordinal
            var alias = ParamNameSafe.Replace(selector, "_").Trim('_');
            // A selector with no usable characters, such as "..", falls back to "p", giving names
            // like p_0. Otherwise runs of other characters become one underscore and edge
            // underscores are trimmed, so "Customer.Name" with three parameters already listed
            // gives Customer_Name_3.
            if (string.IsNullOrWhiteSpace(alias))
                alias = "p";

            return $"{alias}_{filterParams.Count}";
        }

        // ─────────────────────────────────────────────────────────────
        // Selector + operator normalization
        // ─────────────────────────────────────────────────────────────

        /// <summary>
        /// True for synthetic selectors (e.g. "$lookup.3"), i.e. selectors with a
        /// path segment starting with '$'. They are not queryable columns.
        /// </summary>
        private static bool IsSyntheticSelector(string selector)
        {
            // A null or empty selector does not count as synthetic and goes on to Resolve.
            if (string.IsNullOrEmpty(selector)) return false;

            foreach (var segment in selector.Split('.'))
            {
                // Only the first character of each dot-separated segment counts: "a.$b" is
                // synthetic, "a$b" is not.
                if (segment.Length > 0 && segment[0] == '$') return true;
            }

            return false;
        }

        private static bool IsSimpleConditionArray(JArray arr)
        {
            // Needs at least two items with string first and second, so ["Name", "isblank"]
            // qualifies without a value, while a leading "!" is left to the negation branch.
            return arr.Count >= 2
                   && arr[0].Type == JTokenType.String
                   && arr[1].Type == JTokenType.String
                   && (string)arr[0] != "!";
        }

        private static string NormalizeOperator(string op)
        {
            // A missing or whitespace-only operator means equality.
            if (string.IsNullOrWhiteSpace(op)) return "=";
            var clean = op.Trim().ToLowerInvariant();

            // Matching uses the trimmed, lowercased text, so "Contains" and " EQ " work, but inner
            // spacing must be exact: "not  in" with two spaces is not an alias.
            switch (clean)
            {
                case "=":
                case "==":
                case "eq":
                case "equal":
                case "equals":
                    return "=";

                case "<>":
                case "!=":
                case "notequal":
                case "not equal":
                case "ne":
                    return "<>";

                case ">":
                case "greater":
                    return ">";

                case ">=":
                case "greaterorequal":
                case "greater or equal":
                    return ">=";

                case "<":
                case "less":
                    return "<";

                case "<=":
                case "lessorequal":
                case "less or equal":
                    return "<=";

                case "in":
                case "anyof":
                    return "in";

                case "notin":
                case "not in":
                case "noneof":
                    return "not in";

                case "isblank":
                    return "isblank";

                case "isnotblank":
                    return "isnotblank";

                case "contains":
                    return "contains";

                case "notcontains":
                    return "notcontains";

                case "startswith":
                    return "startswith";

                case "endswith":
                    return "endswith";

                case "between":
                    return "between";

                case "not between":
                    return "not between";

                case "is":
                    return "is";

                case "is not":
                    return "is not";

                default:
                    // Unknown operators pass through lowercased and are rejected by
                    // BuildSimpleCondition's comparison branch, unless the condition was skipped
                    // before that.
                    return clean;
            }
        }

        private static FieldDataType GuessDataType(JToken token)
        {
            switch (token.Type)
            {
                case JTokenType.Integer: return FieldDataType.Int;
                case JTokenType.Float: return FieldDataType.Decimal;
                case JTokenType.Boolean: return FieldDataType.Bool;
                case JTokenType.Date: return FieldDataType.DateTime;

                default:
                    // Strings, nulls and other token types become text unless the text parses as a
                    // date; TryParseDate ends with a current-culture parse, so which strings count
                    // as dates can depend on the server culture.
                    if (TryParseDate(token.ToString(), out _))
                        return FieldDataType.DateTime;

                    return FieldDataType.String;
            }
        }

        // ─────────────────────────────────────────────────────────────
        // Type coercion helpers
        // ─────────────────────────────────────────────────────────────

        private static long? CoerceLong(object value)
        {
            // long and int pass straight through; other values go through their text, so "42" and
            // "1,000" parse, while a JSON 2.5 (a double) becomes "2.5", which integer parsing
            // rejects, and it throws.
            if (value == null || value == DBNull.Value) return null;
            if (value is long l) return l;
            if (value is int i) return i;

            var raw = value.ToString();
            if (string.IsNullOrWhiteSpace(raw)) return null;

            if (long.TryParse(raw, NumberStyles.Any, CultureInfo.InvariantCulture, out var parsed))
                return parsed;

            throw new UserFriendlyException($"Unable to parse integer filter value: {value}");
        }

        private static decimal? CoerceDecimal(object value)
        {
            if (value == null || value == DBNull.Value) return null;
            if (value is decimal dec) return dec;
            // Doubles are cast directly; other values, such as a JSON integer held as long, go
            // through text, so 5 becomes "5" and parses to 5.
            if (value is double dbl) return (decimal)dbl;

            var raw = value.ToString();
            if (string.IsNullOrWhiteSpace(raw)) return null;

            if (decimal.TryParse(raw, NumberStyles.Any, CultureInfo.InvariantCulture, out var parsed))
                return parsed;

            throw new UserFriendlyException($"Unable to parse numeric filter value: {value}");
        }

        private static bool? CoerceBool(object value)
        {
            if (value == null || value == DBNull.Value) return null;
            // Only true/false text is accepted, in any case, so 1, "1" or "yes" throw.
            if (value is bool b) return b;

            var raw = value.ToString();
            if (string.IsNullOrWhiteSpace(raw)) return null;

            if (bool.TryParse(raw, out var parsed))
                return parsed;

            throw new UserFriendlyException($"Unable to parse boolean filter value: {value}");
        }

        private static DateTime? CoerceDate(object value, bool dateOnly)
        {
            if (value == null || value == DBNull.Value) return null;

            // A value that is already a DateTime keeps its time unless dateOnly asks for the date
            // part.
            if (value is DateTime dt)
                return dateOnly ? dt.Date : dt;

            var raw = value.ToString();
            if (string.IsNullOrWhiteSpace(raw)) return null;

            if (TryParseDate(raw, out var parsed))
                return dateOnly ? parsed.Date : parsed;

            throw new UserFriendlyException($"Unable to parse date filter value: {value}");
        }

        private static Guid? CoerceGuid(object value)
        {
            if (value == null || value == DBNull.Value) return null;
            if (value is Guid g) return g;

            var raw = value.ToString();
            if (string.IsNullOrWhiteSpace(raw)) return null;

            // Guid.TryParse accepts the usual textual forms, with or without hyphens or braces.
            if (Guid.TryParse(raw, out var parsed))
                return parsed;

            throw new UserFriendlyException($"Unable to parse uuid filter value: {value}");
        }

        /// <summary>
        /// Parses the date formats commonly supplied by filter builders and
        /// client code. The exact formats are tried first, then a general
        /// invariant-culture parse, then a current-culture parse.
        /// </summary>
        private static bool TryParseDate(string input, out DateTime dateTime)
        {
            // Drop everything from a double colon (::) onwards.
            var dblColon = input.IndexOf("::", StringComparison.Ordinal);
            // A date string with a cast suffix such as "::timestamp" therefore still parses; only
            // in this case is the remaining text trimmed.
            if (dblColon >= 0)
            {
                input = input.Substring(0, dblColon).Trim();
            }

            // The exact formats use four-digit years and 24-hour times with no offset; anything
            // else, including text with a zone offset, reaches the general parses.
            var formats = new[]
            {
                "yyyy-MM-dd",
                "yyyy/MM/dd",
                "yyyy-MM-dd HH:mm:ss",
                "yyyy/MM/dd HH:mm:ss",
                "yyyy-MM-ddTHH:mm:ss",
                "yyyy-MM-ddTHH:mm:ss.fff",
                "yyyy-MM-dd HH:mm:ss.fff"
            };

            // AssumeLocal makes a string with no offset a local time.
            if (DateTime.TryParseExact(
                    input,
                    formats,
                    CultureInfo.InvariantCulture,
                    DateTimeStyles.AssumeLocal,
                    out dateTime))
            {
                return true;
            }

            // This general parse turns a string with an offset, such as a trailing Z, into the
            // server's local time.
            if (DateTime.TryParse(input, CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out dateTime))
                return true;

            // The current culture is the last resort, so the same text can parse differently on
            // servers with different culture settings.
            if (DateTime.TryParse(input, CultureInfo.CurrentCulture, DateTimeStyles.AssumeLocal, out dateTime))
                return true;

            return false;
        }

        // ─────────────────────────────────────────────────────────────
        // Fields
        // ─────────────────────────────────────────────────────────────

        private static readonly Regex ParamNameSafe = new Regex("[^a-zA-Z0-9_]+", RegexOptions.Compiled);

        /// <summary>
        /// The default comparer is case-sensitive, which is enough because the six entries are
        /// symbols and NormalizeOperator already lowercases names.
        /// </summary>
        private static readonly HashSet<string> ComparisonOperators = new HashSet<string> { "=", "<>", "<", "<=", ">", ">=" };
    }
}
