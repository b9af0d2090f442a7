/*
 * Turns a tree of filter rules into one parenthesized PostgreSQL boolean expression, and collects
 * each value it binds as an Npgsql parameter in a list the caller passes in. Convert walks the
 * rules in order, recursing into nested queries and joining siblings with the query's glue text.
 * For each leaf rule it first adds any parameter to the list, then appends a fragment built by one
 * of the operand helpers. Each helper resolves "alias.name", or a bare name meaning the first
 * table in the map, to either a jsonb key read with ->> on a dynamic resource or a quoted,
 * capitalized static column. Condition types a helper does not spell out go through SqlOperator,
 * which accepts a fixed set of operators and throws for the rest.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Abp.Localization;
using Abp.Localization.Sources;
using Abp.Timing;
using Bpm.DynamicQL.Common;
using Bpm.DynamicQL.InputDto;
using Bpm.DynamicQL.QueryBuilder.Dto;
using Newtonsoft.Json.Linq;
using Npgsql;
using NpgsqlTypes;

namespace Bpm.DynamicQL;

/// <summary>
/// Has no mutable static state: its only static field is the read-only set of accepted operators.
/// Every call works on the query, table map and parameter list it is given.
/// </summary>
internal static class FilterQueryBuilder
{
    /// <summary>
    /// Builds the expression for one query level. A rule contributes one of four things: a nested
    /// group built recursively, an IN list when Includes is set, a comparison against another
    /// field, or a comparison whose value is bound as a parameter or written as NULL. The same
    /// filterParams list is passed down the recursion, so names taken in a nested query count when
    /// later rules check for clashes. Example: glue "AND" with rules on age and name gives
    /// "(&lt;age fragment&gt; AND &lt;name fragment&gt;)".
    /// </summary>
    public static StringBuilder Convert(ResourceQuery query,
        IDictionary<string, ResourceKey> tableNames,
        ref List<NpgsqlParameter> filterParams)
    {
        var filter = new StringBuilder();

        // Every level, nested ones included, gets its own parentheses, so a nested OR group keeps
        // its precedence inside an outer AND.
        filter.Append('(');

        var isFirstRule = true;

        // Rules are written in list order, and each rule's parameters are added to the list before
        // the next rule is looked at.
        foreach (var rule in query.Rules)
        {
            // The glue text is written as given and only between fragments, so there is never a
            // leading or trailing glue word.
            if (!isFirstRule)
                filter.Append($" {query.Glue} ");

            if (rule.Query != null)
            {
                // The recursive call returns a complete parenthesized group and adds its
                // parameters to the same list.
                var filterText = Convert(rule.Query, tableNames, ref filterParams);
                filter.Append(filterText);
            }
            else
            {
                // An include list takes precedence over the condition. When Includes is non-null,
                // Condition is not read and no parameter is added, because the values are written
                // into the SQL as quoted literals.
                if (rule.Includes != null)
                {
                    switch (rule.Type)
                    {
                        case QueryRuleType.text:
                            // Text fields are compared as text, whether they are read from jsonb
                            // or from a static column.
                            filter.Append(GetOperandTextInclude(rule.Field, rule.Includes, tableNames));
                            break;

                        case QueryRuleType.number:
                            // Numeric values are compared after casting the field to bigint.
                            filter.Append(GetOperandNumericInclude(rule.Field, rule.Includes, tableNames));
                            break;

                        case QueryRuleType.date:
                            // Date values are compared after casting the field to date, so the
                            // time part of a stored value is dropped.
                            filter.Append(GetOperandDateInclude(rule.Field, rule.Includes, tableNames));
                            break;
                        
                        case QueryRuleType.timestamp:
                            // Timestamp values are compared to the instant.
                            filter.Append(GetOperandTimeStampInclude(rule.Field, rule.Includes, tableNames));
                            break;
                        
                        case QueryRuleType.timestamptz:
                            filter.Append(GetOperandTimeStampTzInclude(rule.Field, rule.Includes, tableNames));
                            break;
                        
                        // Types with no include builder of their own, such as Bool and year, are
                        // matched as text.
                        default:
                            filter.Append(GetOperandTextInclude(rule.Field, rule.Includes, tableNames));
                            break;
                    }
                }
                else
                {
                    // useField means the value comes from another field named in Condition.Field.
                    // useNullType means the comparison is against a literal NULL and no parameter
                    // is bound.
                    var useNullType = false;
                    var useField = false;

                    if (!string.IsNullOrEmpty(rule.Condition.Field)) 
                        useField = true;
                    
                    // Filter counts as null when it is missing or when its text is "null" in any
                    // letter case.
                    if (rule.Condition.Filter == null || "NULL".Equals(rule.Condition.Filter.ToString().ToUpper())) 
                        useNullType = true;
                    
                    // The base parameter name is the rule's field followed by "_param".
                    var parameterName = rule.Field + "_param";

                    // StartsWith also matches the "_paramStart" and "_paramEnd" names of a range
                    // rule on the same field, so a later single-value rule on that field gets a
                    // suffix. Example: the first rule on "age" gets "age_param". A second rule on
                    // "age", made while the list holds 3 parameters, gets "age_param3".
                    var existingParam = filterParams.FirstOrDefault(x => x.ParameterName.StartsWith(parameterName));
                    
                    if (existingParam is not null)
                        parameterName = rule.Field + "_param" + filterParams.Count;
                    
                    // Each case adds its parameter, if any, and then appends the fragment. The
                    // fragment refers to the parameter only by name, so both steps must use the
                    // same parameterName.
                    switch (rule.Type)
                    {
                        case QueryRuleType.text:

                            // Comparison with another column: no parameter is created and Filter
                            // is not read.
                            if (useField)
                            {
                                filter.Append(GetOperandField(rule.Field, rule.Condition.Type,
                                    tableNames, rule.Condition.Field));
                            }
                            else
                            {
                                // With a null filter, no wildcard is added and nothing is bound;
                                // the helper writes NULL in place of the parameter.
                                if (!useNullType)
                                {
                                    // Turns the user's text into a LIKE pattern. contains, like,
                                    // ilike and notContains wrap the value on both sides ("ab"
                                    // becomes "%ab%"). startsWith and beginsWith add a trailing %,
                                    // and endsWith adds a leading one. Other types leave the value
                                    // unchanged. The result is written back into
                                    // rule.Condition.Filter, so the caller's query object holds
                                    // the pattern afterwards.
                                    switch (rule.Condition.Type)
                                    {
                                        case "contains":
                                            rule.Condition.Filter = string.Format("%{0}%", rule.Condition.Filter);
                                            break;
                                        case "like":
                                            rule.Condition.Filter = string.Format("%{0}%", rule.Condition.Filter);
                                            break;
                                        case "ilike":
                                            rule.Condition.Filter = string.Format("%{0}%", rule.Condition.Filter);
                                            break;
                                        case "notContains":
                                            rule.Condition.Filter = string.Format("%{0}%", rule.Condition.Filter);
                                            break;
                                        case "startsWith":
                                            rule.Condition.Filter = string.Format("{0}%", rule.Condition.Filter);
                                            break;
                                        case "endsWith":
                                            rule.Condition.Filter = string.Format("%{0}", rule.Condition.Filter);
                                            break;
                                        case "beginsWith":
                                            rule.Condition.Filter = string.Format("{0}%", rule.Condition.Filter);
                                            break;
                                    }

                                    // Bound as a text parameter. For like and ilike the fragment
                                    // takes its operator from SqlOperator. Example: an ilike on
                                    // bare field "name" of a static table aliased "t" gives
                                    // "\"t\".\"Name\" ilike @name_param".
                                    var param = new NpgsqlParameter(parameterName, NpgsqlDbType.Text)
                                    {
                                        Value = rule.Condition.Filter.ToString()
                                    };

                                    filterParams.Add(param);
                                }

                                // When useNullType is set, no parameter was added, and the helper
                                // writes NULL instead of @parameterName.
                                filter.Append(GetOperandTextValue(rule.Field, rule.Condition.Type,
                                    tableNames, parameterName, useNullType));
                            }

                            break;

                        // Numbers follow the same three paths as text: another field, a bound
                        // value, or NULL.
                        case QueryRuleType.number:

                            if (useField)
                            {
                                filter.Append(GetOperandField(rule.Field, rule.Condition.Type,
                                    tableNames, rule.Condition.Field));
                            }
                            else
                            {
                                if (!useNullType)
                                {
                                    // Parsed with the invariant culture, so "1.5" means one and a
                                    // half whatever the server locale. The default number style
                                    // also accepts thousands separators, so "1,500" becomes 1500.
                                    // Text that is not a number throws FormatException rather than
                                    // the localized date error.
                                    var param = new NpgsqlParameter(parameterName, NpgsqlDbType.Numeric)
                                    {
                                        Value = decimal.Parse(rule.Condition.Filter.ToString(), CultureInfo.InvariantCulture)
                                    };

                                    filterParams.Add(param);
                                }

                                filter.Append(GetOperandNumericValue(rule.Field, rule.Condition.Type,
                                    tableNames, parameterName, useNullType));
                            }
                            break;

                        case QueryRuleType.date:
                            // Range conditions read two values, Filter.start and Filter.end. They
                            // are bound under fixed names built from the field plus "_paramStart"
                            // and "_paramEnd". GetOperandDateValue writes those same names into
                            // its between clause, so both places must change together. These names
                            // skip the clash check used for single values.
                            if (rule.Condition.Type.Equals("between") || rule.Condition.Type.Equals("not between"))
                            {
                                var start = (string)rule.Condition.Filter.start;
                                // DateTime.TryParse uses the current culture. A value that fails
                                // to parse stops the whole conversion with a localized,
                                // user-facing error that names the field.
                                var isDateStart = DateTime.TryParse(start, out var filterDateStart);

                                if (!isDateStart)
                                    throw new Abp.UI.UserFriendlyException(L("IncorrectDateTimeValue", new object[] { rule.Field }));

                                // For the date type, both bounds are bound as timestamps as
                                // parsed. The timestamp and timestamptz cases below pass them
                                // through Clock.Normalize first.
                                var dateStartParam =
                                    new NpgsqlParameter(rule.Field + "_paramStart", NpgsqlDbType.Timestamp)
                                    {
                                        Value = filterDateStart
                                    };

                                filterParams.Add(dateStartParam);

                                // The end bound is parsed only after the start bound has been
                                // added to the list.
                                var end = (string)rule.Condition.Filter.end;
                                var isDateEnd = DateTime.TryParse(end, out var filterDateEnd);

                                if (!isDateEnd)
                                    throw new Abp.UI.UserFriendlyException(L("IncorrectDateTimeValue", new object[] { rule.Field }));

                                var dateEndParam =
                                    new NpgsqlParameter(rule.Field + "_paramEnd", NpgsqlDbType.Timestamp)
                                    {
                                        Value = filterDateEnd
                                    };

                                filterParams.Add(dateEndParam);

                                // parameterName is passed along but not used in a range clause;
                                // the helper reads the fixed start and end names instead.
                                filter.Append(GetOperandDateValue(rule.Field, rule.Condition,
                                    tableNames, useField, parameterName, useNullType, rule.Type));
                            }
                            else
                            {
                                if (!useNullType)
                                {
                                    // A single non-null value must parse as a date. A null filter
                                    // skips parsing and binding entirely.
                                    string dateString = rule.Condition.Filter.ToString();
                                    var isDate = DateTime.TryParse(dateString, out var filterDate);

                                    if (!isDate)
                                        throw new Abp.UI.UserFriendlyException(L("IncorrectDateTimeValue", new object[] { rule.Field }));

                                     // Bound as a date parameter after ABP's Clock.Normalize
                                     // adjusts its kind to the configured clock.
                                     var param = new NpgsqlParameter(parameterName, NpgsqlDbType.Date)
                                     {
                                         Value = Clock.Normalize(filterDate)
                                     };

                                     filterParams.Add(param);
                                }

                                // The helper casts the field to castType, here date, so equal
                                // matches whole days.
                                filter.Append(GetOperandDateValue(rule.Field, rule.Condition,
                                    tableNames, useField, parameterName, useNullType, rule.Type));
                            }

                            break;
                        
                        // Same flow as the date case, but every value passes through
                        // Clock.Normalize and is bound as a timestamp. castType timestamptz makes
                        // the helper write ::timestamptz casts.
                        case QueryRuleType.timestamptz:
                            if (rule.Condition.Type.Equals("between") || rule.Condition.Type.Equals("not between"))
                            {
                                // The range bounds are read from the filter's start and end
                                // members, exactly as in the date case.
                                var start = (string)rule.Condition.Filter.start;
                                var isDateStart = DateTime.TryParse(start, out var filterDateStart);

                                if (!isDateStart)
                                    throw new Abp.UI.UserFriendlyException(L("IncorrectDateTimeValue", new object[] { rule.Field }));

                                var dateStartParam =
                                    new NpgsqlParameter(rule.Field + "_paramStart", NpgsqlDbType.Timestamp)
                                    {
                                        Value = Clock.Normalize(filterDateStart)
                                    };

                                filterParams.Add(dateStartParam);

                                var end = (string)rule.Condition.Filter.end;
                                var isDateEnd = DateTime.TryParse(end, out var filterDateEnd);

                                if (!isDateEnd)
                                    throw new Abp.UI.UserFriendlyException(L("IncorrectDateTimeValue", new object[] { rule.Field }));

                                var dateEndParam =
                                    new NpgsqlParameter(rule.Field + "_paramEnd", NpgsqlDbType.Timestamp)
                                    {
                                        Value = Clock.Normalize(filterDateEnd)
                                    };

                                filterParams.Add(dateEndParam);

                                filter.Append(GetOperandDateValue(rule.Field, rule.Condition,
                                    tableNames, useField, parameterName, useNullType, rule.Type));
                            }
                            else
                            {
                                if (!useNullType)
                                {
                                    // A single value is normalized and bound as a timestamp under
                                    // the clash-checked name.
                                    string dateString = rule.Condition.Filter.ToString();
                                    var isDate = DateTime.TryParse(dateString, out var filterDate);

                                    if (!isDate)
                                        throw new Abp.UI.UserFriendlyException(L("IncorrectDateTimeValue", new object[] { rule.Field }));

                                    var param = new NpgsqlParameter(parameterName, NpgsqlDbType.Timestamp)
                                    {
                                        Value = Clock.Normalize(filterDate)
                                    };

                                    filterParams.Add(param);
                                }

                                filter.Append(GetOperandDateValue(rule.Field, rule.Condition,
                                    tableNames, useField, parameterName, useNullType, rule.Type));
                            }

                            break;
                        
                        // Same as timestamptz, except that the cast written into the SQL is
                        // ::timestamp.
                        case QueryRuleType.timestamp:
                            if (rule.Condition.Type.Equals("between") || rule.Condition.Type.Equals("not between"))
                            {
                                var start = (string)rule.Condition.Filter.start;
                                var isDateStart = DateTime.TryParse(start, out var filterDateStart);

                                if (!isDateStart)
                                    throw new Abp.UI.UserFriendlyException(L("IncorrectDateTimeValue", new object[] { rule.Field }));

                                var dateStartParam =
                                    new NpgsqlParameter(rule.Field + "_paramStart", NpgsqlDbType.Timestamp)
                                    {
                                        Value = Clock.Normalize(filterDateStart)
                                    };

                                filterParams.Add(dateStartParam);

                                var end = (string)rule.Condition.Filter.end;
                                var isDateEnd = DateTime.TryParse(end, out var filterDateEnd);

                                if (!isDateEnd)
                                    throw new Abp.UI.UserFriendlyException(L("IncorrectDateTimeValue", new object[] { rule.Field }));

                                var dateEndParam =
                                    new NpgsqlParameter(rule.Field + "_paramEnd", NpgsqlDbType.Timestamp)
                                    {
                                        Value = Clock.Normalize(filterDateEnd)
                                    };

                                filterParams.Add(dateEndParam);

                                filter.Append(GetOperandDateValue(rule.Field, rule.Condition,
                                    tableNames, useField, parameterName, useNullType, rule.Type));
                            }
                            else
                            {
                                if (!useNullType)
                                {
                                    string dateString = rule.Condition.Filter.ToString();
                                    var isDate = DateTime.TryParse(dateString, out var filterDate);

                                    if (!isDate)
                                        throw new Abp.UI.UserFriendlyException(L("IncorrectDateTimeValue", new object[] { rule.Field }));

                                    var param = new NpgsqlParameter(parameterName, NpgsqlDbType.Timestamp)
                                    {
                                        Value = Clock.Normalize(filterDate)
                                    };

                                    filterParams.Add(param);
                                }

                                filter.Append(GetOperandDateValue(rule.Field, rule.Condition,
                                    tableNames, useField, parameterName, useNullType, rule.Type));
                            }

                            break;

                        // Bool and Boolean share one path.
                        case QueryRuleType.Bool:
                        case QueryRuleType.Boolean:
                            if (useField)
                            {
                                filter.Append(GetOperandField(rule.Field, rule.Condition.Type,
                                    tableNames, rule.Condition.Field));
                            }
                            else
                            {
                                if (!useNullType)
                                {
                                    // ToLower lets "True" and "FALSE" parse. Any other text, such
                                    // as "1" or "yes", makes bool.Parse throw FormatException.
                                    var param = new NpgsqlParameter(parameterName, NpgsqlDbType.Boolean)
                                    {
                                        Value = bool.Parse(rule.Condition.Filter.ToString().ToLower())
                                    };

                                    filterParams.Add(param);
                                }

                                filter.Append(GetOperandBoolValue(rule.Field, rule.Condition.Type,
                                    tableNames, parameterName, useNullType));
                            }

                            break;

                       // Year conditions compare an integer with the year extracted from a date.
                       // Between binds two integers under the fixed start and end names, and any
                       // other non-null value binds one integer.
                       case QueryRuleType.year:
                            if (rule.Condition.Type.Equals("between") || rule.Condition.Type.Equals("not between"))
                            {
                                // int.Parse throws FormatException for text such as "12.5" or an
                                // empty string.
                                filterParams.Add(new NpgsqlParameter(rule.Field + "_paramStart", NpgsqlDbType.Integer) { Value = int.Parse(rule.Condition.Filter.start.ToString()) });
                                filterParams.Add(new NpgsqlParameter(rule.Field + "_paramEnd", NpgsqlDbType.Integer) { Value = int.Parse(rule.Condition.Filter.end.ToString()) });
                            }
                            else if (!useNullType)
                            {
                                var param = new NpgsqlParameter(parameterName, NpgsqlDbType.Integer)
                                {
                                    Value = int.Parse(rule.Condition.Filter.ToString())
                                };

                                filterParams.Add(param);
                            }

                            // castType date is passed, so the field is cast to date before its
                            // year is taken. Example: type equal on static field "born" of alias
                            // "t" gives EXTRACT(YEAR FROM ("t"."Born")::date) = @born_param.
                            filter.Append(GetOperandYearValue(rule.Field, rule.Condition,
                                tableNames, useField, parameterName, useNullType, QueryRuleType.date));
                            break;
                    }
                }
            }

            // Set only after the rule is written, so glue goes before every rule except the first.
            isFirstRule = false;
        }

        // The closing parenthesis matches the one opened at the start of this level.
        filter.Append(')');

        return filter;
    }
        
    /// <summary>
    /// Builds "column IN (...)" with the values written straight into the SQL text rather than
    /// bound. Example: includes ["x","y"] on bare field "status" of a static table aliased "t"
    /// gives "\"t\".\"Status\" IN ('x','y')".
    /// </summary>
    private static string GetOperandTextInclude(string field, List<string> includes,
        IDictionary<string, ResourceKey> tableNames)
    {
        // The default alias and resource key come from the first entry of the map as enumerated.
        // An empty map makes First throw InvalidOperationException.
        var alias = tableNames.First().Key;
        var fieldName = field;
        var resourceKey = tableNames.First().Value;
        
        
        // "alias.name" selects another table. Only the first two dot-separated parts are used, so
        // "t.a.b" resolves to key "a" of table "t".
        if (field.Contains('.'))
        {
            var item = field.Split('.');
            alias = item[0];
            fieldName = item[1];
            
            // An alias absent from the map fails with a user-facing error instead of producing SQL
            // that names an unknown table.
            if (!tableNames.ContainsKey(alias))
            {
                throw new Abp.UI.UserFriendlyException(alias + " table name not found in filter");
            }

            resourceKey = tableNames[alias];
        }
        
        // The normalized name is what is checked against the static column list and what is
        // written into the SQL.
        var normalizedField = NormalizeHelper.NormalizeDefaultColumnNames(fieldName);
        var list = "(";
        var stringSeparator = string.Empty;
            
        // Every double and single quote is removed from each value before it is wrapped in single
        // quotes, so "O'Hara" is matched as "OHara".
        foreach (var include in includes)
        {
            var item = include.ToString();
            item = item.Replace("\"", "");
            item = item.Replace("'", "");
            list = list + stringSeparator + "'" + item + "'";
            stringSeparator = ",";
        }

        // An empty list gives IN (''), which matches only empty strings.
        if (includes.Count == 0)
        {
            list += "''";
        }
        
        list += ")";
        
        // On a dynamic resource, a name that is not in the static column list is a jsonb key, read
        // as text with ->>. A name in that list, or any name on a non-dynamic resource, is a real
        // column.
        if (resourceKey.IsDynamic && !StaticColumns.ResourceTableColumns.Contains(normalizedField))
            return $"\"{alias}\".\"{StaticColumns.JsonbFieldName}\"->>'{normalizedField}' IN {list}";
        
        // Static columns are quoted with the first letter upper-cased, for example "createdDate"
        // becomes "CreatedDate". The double quotes make PostgreSQL keep that case. An empty name
        // would throw here.
        var columnName = char.ToUpper(normalizedField[0]) + normalizedField.Substring(1);
        
        return $"\"{alias}\".\"{columnName}\" IN {list}";
    }

    /// <summary>
    /// Uses the same alias resolution and quote removal as the text include, but casts the field to
    /// bigint. PostgreSQL coerces the quoted literals for the comparison, so includes ["3","7"]
    /// give ("t"."Qty")::bigint IN ('3','7'). A literal that is not an integer fails when the query
    /// runs.
    /// </summary>
    private static string GetOperandNumericInclude(string field, List<string> includes,
        IDictionary<string, ResourceKey> tableNames)
    {
        var alias = tableNames.First().Key;
        var fieldName = field;
        var resourceKey = tableNames.First().Value;
        
        
        if (field.Contains('.'))
        {
            var item = field.Split('.');
            alias = item[0];
            fieldName = item[1];
            
            if (!tableNames.ContainsKey(alias))
            {
                throw new Abp.UI.UserFriendlyException(alias + " table name not found in filter");
            }

            resourceKey = tableNames[alias];
        }
        
        var normalizedField = NormalizeHelper.NormalizeDefaultColumnNames(fieldName);
        var list = "(";
        var stringSeparator = string.Empty;
            
        foreach (var include in includes)
        {
            var item = include.ToString();
            item = item.Replace("\"", "");
            item = item.Replace("'", "");
            list = list + stringSeparator + "'" + item + "'";
            stringSeparator = ",";
        }

        // An empty list becomes IN (NULL), which is never true, so the rule matches no rows.
        list += includes.Count == 0 ? "NULL)" : ")";
        
        if (resourceKey.IsDynamic && !StaticColumns.ResourceTableColumns.Contains(normalizedField))
            return $"(\"{alias}\".\"{StaticColumns.JsonbFieldName}\"->>'{normalizedField}')::bigint IN {list}";
        
        var columnName = char.ToUpper(normalizedField[0]) + normalizedField.Substring(1);
        
        return $"(\"{alias}\".\"{columnName}\")::bigint IN {list}";
    }

    /// <summary>
    /// The values are listed the same way, and the column found by GetIncludeColumn is cast to
    /// date. A listed day therefore matches any stored time on that day.
    /// </summary>
    private static string GetOperandDateInclude(string field, List<string> includes,
        IDictionary<string, ResourceKey> tableNames)
    {
        var list = "(";
        var stringSeparator = string.Empty;
            
        foreach (var include in includes)
        {
            var item = include.ToString();
            item = item.Replace("\"", "");
            item = item.Replace("'", "");
            list = list + stringSeparator + "'" + item + "'";
            stringSeparator = ",";
        }

        // An empty list gives IN (NULL) and matches nothing, as in the numeric include.
        list += includes.Count == 0 ? "NULL)" : ")";

        return "(" + GetIncludeColumn(field, tableNames) + ")::date IN " + list;
    }
    
        
    /// <summary>
    /// Each value is converted to a JToken and back to text before its quotes are removed. The
    /// column is cast to timestamp, so a listed value must match to the instant.
    /// </summary>
    private static string GetOperandTimeStampInclude(string field, List<string> includes,
        IDictionary<string, ResourceKey> tableNames)
    {
        var list = "(";
        var stringSeparator = string.Empty;
            
        foreach (var include in includes)
        {
            var item = ((JToken)include).ToString();
            item = item.Replace("\"", "");
            item = item.Replace("'", "");
            list = list + stringSeparator + "'" + item + "'";
            stringSeparator = ",";
        }

        list += includes.Count == 0 ? "NULL)" : ")";

        return "(" + GetIncludeColumn(field, tableNames) + ")::timestamp IN " + list;
    }
    
    
    /// <summary>
    /// Built exactly like the timestamp include above, including the quote removal and the
    /// empty-list NULL.
    /// </summary>
    private static string GetOperandTimeStampTzInclude(string field, List<string> includes,
        IDictionary<string, ResourceKey> tableNames)
    {
        var list = "(";
        var stringSeparator = string.Empty;
            
        foreach (var include in includes)
        {
            var item = ((JToken)include).ToString();
            item = item.Replace("\"", "");
            item = item.Replace("'", "");
            list = list + stringSeparator + "'" + item + "'";
            stringSeparator = ",";
        }

        list += includes.Count == 0 ? "NULL)" : ")";

        return "(" + GetIncludeColumn(field, tableNames) + ")::timestamp IN " + list;
    }

    /// <summary>
    /// The column an include list is matched against: a key of the jsonb document, or a static
    /// column, of the table the field's alias names (the first table when it names none).
    /// </summary>
    private static string GetIncludeColumn(string field, IDictionary<string, ResourceKey> tableNames)
    {
        var alias = tableNames.First().Key;
        var fieldName = field;
        var resourceKey = tableNames.First().Value;

        // Alias resolution is the same as in the operand builders: a bare name uses the first
        // table, and an unknown alias throws.
        if (field.Contains('.'))
        {
            var item = field.Split('.');
            alias = item[0];
            fieldName = item[1];

            if (!tableNames.ContainsKey(alias))
            {
                throw new Abp.UI.UserFriendlyException(alias + " table name not found in filter");
            }

            resourceKey = tableNames[alias];
        }

        var normalizedField = NormalizeHelper.NormalizeDefaultColumnNames(fieldName);

        if (resourceKey.IsDynamic && !StaticColumns.ResourceTableColumns.Contains(normalizedField))
            return $"\"{alias}\".\"{StaticColumns.JsonbFieldName}\"->>'{normalizedField}'";

        return $"\"{alias}\".\"{char.ToUpper(normalizedField[0]) + normalizedField.Substring(1)}\"";
    }

    private static string GetOperandTextValue(string field, string conditionType,
        IDictionary<string, ResourceKey> tableNames, string parameterName, bool nullParam)
    {
        var alias = tableNames.First().Key;
        var fieldName = field;
        var resourceKey = tableNames.First().Value;
        
        if (field.Contains('.'))
        {
            var items = field.Split('.');
            alias = items[0];
            fieldName = items[1];
            
            if (!tableNames.ContainsKey(alias))
            {
                throw new Abp.UI.UserFriendlyException(alias + " table name not found in filter");
            }

            resourceKey = tableNames[alias];
        }
        
        var normalizedField = NormalizeHelper.NormalizeDefaultColumnNames(fieldName);
        // With NULL, "equal" gives "= NULL", which is never true in SQL. The "is" and "is not"
        // types are the ones that test for null, written as IS NOT DISTINCT FROM and IS DISTINCT
        // FROM.
        var filterValue = "NULL";
        
        if (!nullParam)
        {
            filterValue = "@" + parameterName;
        }
        
        // ->> returns text, so comparisons with the text parameter need no cast.
        if (resourceKey.IsDynamic && !StaticColumns.ResourceTableColumns.Contains(normalizedField))
        {
            switch (conditionType)
            {
                case "equal":
                    return $"\"{alias}\".\"{StaticColumns.JsonbFieldName}\"->>'{normalizedField}' = {filterValue}";
                case "notEqual":
                case "not equal":
                    return $"\"{alias}\".\"{StaticColumns.JsonbFieldName}\"->>'{normalizedField}' <> {filterValue}";
                case "contains":
                    return $"\"{alias}\".\"{StaticColumns.JsonbFieldName}\"->>'{normalizedField}' LIKE {filterValue}";
                case "notContains":
                case "not contains":
                    return $"\"{alias}\".\"{StaticColumns.JsonbFieldName}\"->>'{normalizedField}' NOT LIKE {filterValue}";
                case "beginsWith":
                case "begins with":
                case "startsWith":
                    return $"\"{alias}\".\"{StaticColumns.JsonbFieldName}\"->>'{normalizedField}' LIKE {filterValue}";
                case "notBeginsWith":
                case "not begins with":
                case "notStartsWith":
                    return $"\"{alias}\".\"{StaticColumns.JsonbFieldName}\"->>'{normalizedField}' NOT LIKE {filterValue}";
                case "endsWith":
                case "ends with":
                    return $"\"{alias}\".\"{StaticColumns.JsonbFieldName}\"->>'{normalizedField}' LIKE {filterValue}";
                case "notEndsWith":
                case "not ends with":
                    return $"\"{alias}\".\"{StaticColumns.JsonbFieldName}\"->>'{normalizedField}' NOT LIKE {filterValue}";
                // IS NOT DISTINCT FROM treats two NULLs as equal, so "is" with a NULL value also
                // matches rows where the jsonb key is missing.
                case "is":
                    return $"\"{alias}\".\"{StaticColumns.JsonbFieldName}\"->>'{normalizedField}' IS NOT DISTINCT FROM {filterValue}";
                case "is not":
                    return $"\"{alias}\".\"{StaticColumns.JsonbFieldName}\"->>'{normalizedField}' IS DISTINCT FROM {filterValue}";
                // Types such as "like", "ilike", "<>" or ">" arrive here. SqlOperator returns them
                // lower-cased or throws.
                default:
                    return $"\"{alias}\".\"{StaticColumns.JsonbFieldName}\"->>'{normalizedField}' {SqlOperator(conditionType)} {filterValue}";
            }
        }
        
        // Static column, capitalized and quoted as in the include builders.
        var column = char.ToUpper(normalizedField[0]) + normalizedField.Substring(1);
        
        switch (conditionType)
        {
            case "equal":
                return $"\"{alias}\".\"{column}\" = {filterValue}";
            case "notEqual":
            case "not equal":
                return $"\"{alias}\".\"{column}\" <> {filterValue}";
            case "contains":
                return $"\"{alias}\".\"{column}\" LIKE {filterValue}";
            case "notContains":
            case "not contains":
                return $"\"{alias}\".\"{column}\" NOT LIKE {filterValue}";
            case "beginsWith":
            case "begins with":
                return $"\"{alias}\".\"{column}\" LIKE {filterValue}";
            case "notBeginsWith":
            case "not begins with":
                return $"\"{alias}\".\"{column}\" NOT LIKE {filterValue}";
            case "endsWith":
            case "ends with":
                return $"\"{alias}\".\"{column}\" LIKE {filterValue}";
            case "notEndsWith":
            case "not ends with":
                return $"\"{alias}\".\"{column}\" NOT LIKE {filterValue}";
            case "is":
                return $"\"{alias}\".\"{column}\" IS NOT DISTINCT FROM {filterValue}";
            case "is not":
                return $"\"{alias}\".\"{column}\" IS DISTINCT FROM {filterValue}";
            default:
                return $"\"{alias}\".\"{column}\" {SqlOperator(conditionType)} {filterValue}";
        }
    }

    /// <summary>
    /// Compares one field with another field instead of a value, so no parameter is involved. field
    /// is the left side. fieldName, taken from Condition.Field, is the right side and may be in
    /// another table through its own alias. The right side may carry a type after a space, which
    /// becomes a cast when IsTypeAllowed accepts it.
    /// </summary>
    private static string GetOperandField(string field, string conditionType, IDictionary<string, ResourceKey> tableNames,
        string fieldName)
    {
        var alias = tableNames.First().Key;
        var resourceFieldName = field;
        var resourceKey = tableNames.First().Value;

        if (field.Contains('.'))
        {
            var items = field.Split('.');
            alias = items[0];
            resourceFieldName = items[1];

            if (!tableNames.ContainsKey(alias))
            {
                throw new Abp.UI.UserFriendlyException(alias + " table name not found in filter");
            }    
            
            resourceKey = tableNames[alias];
        }

        var normalizedField = NormalizeHelper.NormalizeDefaultColumnNames(resourceFieldName);
        // The right side starts with the left side's alias and resource key, which apply when
        // Condition.Field names no alias.
        var fieldPath = fieldName;
        var fieldPathAlias = alias;
        var fieldPathresourceKey = resourceKey;
        var fieldNamecolumn = fieldName;

        // An unknown right-side alias throws, with "query filter" in its message.
        if (fieldName.Contains('.'))
        {
            var items = fieldName.Split('.');
            fieldPathAlias = items[0];
            fieldNamecolumn = items[1];
            
            if (!tableNames.ContainsKey(fieldPathAlias))
            {
                throw new Abp.UI.UserFriendlyException(fieldPathAlias + " table name not found in query filter");
            }    
            
            fieldPathresourceKey = tableNames[fieldPathAlias];
        }
            
        var normalizedFieldPath = NormalizeHelper.NormalizeDefaultColumnNames(fieldNamecolumn);
        var pathField = normalizedFieldPath;
        var castSuffix = string.Empty;
        
        // Worked example: "amount numeric" gives pathField "amount" and typeStart 7. The Substring
        // then takes 14 − 7 = 7 characters, "numeric", so castSuffix is "::numeric". A type that
        // IsTypeAllowed rejects leaves no cast.
        if (pathField.Contains(' '))
        {
            pathField = pathField.Split(' ')[0];
            var typeStart = pathField.Length + 1;
            castSuffix = normalizedFieldPath.Substring(typeStart,
                normalizedFieldPath.Length - typeStart);
            castSuffix = Utils.GetResourceHelper.IsTypeAllowed(castSuffix) ? "::" + castSuffix : string.Empty;
        }
        
        // The static column test on the right side uses the name without its type part.
        if (fieldPathresourceKey.IsDynamic && !StaticColumns.ResourceTableColumns.Contains(pathField))
        {
            fieldPath = $"\"{fieldPathAlias}\".\"{StaticColumns.JsonbFieldName}\"->>'{normalizedFieldPath}'";
        }
        else
        {
            var column = char.ToUpper(pathField[0]) + pathField.Substring(1, pathField.Length - 1);
            // A static right-side column is quoted and capitalized, then followed by the cast
            // suffix when there is one, for example "\"b\".\"Amount\" ::numeric".
            fieldPath = $"\"{fieldPathAlias}\".\"{column}\" {castSuffix}";
        }
       
        
        // The left side is resolved the same way, and the fragment is left side, operator, right
        // side. Operators follow GetOperandTextValue's mapping.
        if (resourceKey.IsDynamic && !StaticColumns.ResourceTableColumns.Contains(normalizedField))
        {
            switch (conditionType)
            {
                case "equal":
                    return $"\"{alias}\".\"{StaticColumns.JsonbFieldName}\"->>'{normalizedField}' = {fieldPath}";
                case "notEqual":
                case "not equal":
                    return $"\"{alias}\".\"{StaticColumns.JsonbFieldName}\"->>'{normalizedField}' <> {fieldPath}";
                case "contains":
                    return $"\"{alias}\".\"{StaticColumns.JsonbFieldName}\"->>'{normalizedField}' LIKE {fieldPath}";
                case "notContains":
                case "not contains":
                    return $"\"{alias}\".\"{StaticColumns.JsonbFieldName}\"->>'{normalizedField}' NOT LIKE {fieldPath}";
                case "beginsWith":
                case "begins with":
                case "startsWith":
                    return $"\"{alias}\".\"{StaticColumns.JsonbFieldName}\"->>'{normalizedField}' LIKE {fieldPath}";
                case "notBeginsWith":
                case "not begins with":
                case "notStartsWith":
                    return
                        $"\"{alias}\".\"{StaticColumns.JsonbFieldName}\"->>'{normalizedField}' NOT LIKE {fieldPath}";
                case "endsWith":
                case "ends with":
                    return $"\"{alias}\".\"{StaticColumns.JsonbFieldName}\"->>'{normalizedField}' LIKE {fieldPath}";
                case "notEndsWith":
                case "not ends with":
                    return
                        $"\"{alias}\".\"{StaticColumns.JsonbFieldName}\"->>'{normalizedField}' NOT LIKE {fieldPath}";
                case "is":
                    return $"\"{alias}\".\"{StaticColumns.JsonbFieldName}\"->>'{normalizedField}' IS NOT DISTINCT FROM {fieldPath}";
                case "is not":
                    return
                        $"\"{alias}\".\"{StaticColumns.JsonbFieldName}\"->>'{normalizedField}' IS DISTINCT FROM {fieldPath}";
                default:
                    return $"\"{alias}\".\"{StaticColumns.JsonbFieldName}\"->>'{normalizedField}' {SqlOperator(conditionType)} {fieldPath}";
            }
        }

        // A static left-side column gets no cast, so it is compared with the right side as it is
        // stored.
        var column2 = char.ToUpper(normalizedField[0]) + normalizedField.Substring(1);

        switch (conditionType)
        {
            case "equal":
                return $"\"{alias}\".\"{column2}\" = {fieldPath}";
            case "notEqual":
            case "not equal":
                return $"\"{alias}\".\"{column2}\" <> {fieldPath}";
            case "contains":
                return $"\"{alias}\".\"{column2}\" LIKE {fieldPath}";
            case "notContains":
            case "not contains":
                return $"\"{alias}\".\"{column2}\" NOT LIKE {fieldPath}";
            case "beginsWith":
            case "begins with":
                return $"\"{alias}\".\"{column2}\" LIKE {fieldPath}";
            case "notBeginsWith":
            case "not begins with":
                return $"\"{alias}\".\"{column2}\" NOT LIKE {fieldPath}";
            case "endsWith":
            case "ends with":
                return $"\"{alias}\".\"{column2}\" LIKE {fieldPath}";
            case "notEndsWith":
            case "not ends with":
                return $"\"{alias}\".\"{column2}\" NOT LIKE {fieldPath}";
            case "is":
                return $"\"{alias}\".\"{column2}\" IS NOT DISTINCT FROM {fieldPath}";
            case "is not":
                return $"\"{alias}\".\"{column2}\" IS DISTINCT FROM {fieldPath}";
            default:
                return $"\"{alias}\".\"{column2}\" {SqlOperator(conditionType)} {fieldPath}";
        }
    }

    /// <summary>
    /// Casts the field to numeric and compares it with the numeric parameter or NULL. contains and
    /// notContains act as = and != here.
    /// </summary>
    private static string GetOperandNumericValue(string field, string conditionType,
        IDictionary<string, ResourceKey> tableNames, string parameterName, bool nullParam)
    {
        var alias = tableNames.First().Key;
        var fieldName = field;
        var resourceKey = tableNames.First().Value;
        
        if (field.Contains('.'))
        {
            var items = field.Split('.');
            alias = items[0];
            fieldName = items[1];
            
            if (!tableNames.ContainsKey(alias))
            {
                throw new Abp.UI.UserFriendlyException(alias + " table name not found in filter");
            }

            resourceKey = tableNames[alias];
        }
        
        var normalizedField = NormalizeHelper.NormalizeDefaultColumnNames(fieldName);
        // NULL replaces the parameter when the rule's filter was null; Convert then bound nothing.
        var filterValue = "NULL";
        
        if (!nullParam)
        {
            filterValue = "@" + parameterName;
        }
        
        if (resourceKey.IsDynamic && !StaticColumns.ResourceTableColumns.Contains(normalizedField))
        {
            // A three-part field, "alias.key.sub", reads a nested jsonb key. Example:
            // "t.price.amount" gives ("t".<jsonb column>->'price'->>'amount')::numeric. The ->
            // operator keeps the inner value as jsonb so that ->> can reach the sub-key. Parts
            // after the third are ignored.
            if (field.Contains('.'))
            {
                var items = field.Split('.');
                if (items.Length > 2)
                {
                    switch (conditionType)
                    {
                        case "greater":
                            return $"(\"{alias}\".\"{StaticColumns.JsonbFieldName}\"->'{normalizedField}'->>'{items[2]}')::numeric > {filterValue}";
                        case "less":
                            return $"(\"{alias}\".\"{StaticColumns.JsonbFieldName}\"->'{normalizedField}'->>'{items[2]}')::numeric < {filterValue}";
                        case "greaterOrEqual":
                        case "greater or equal":
                            return $"(\"{alias}\".\"{StaticColumns.JsonbFieldName}\"->'{normalizedField}'->>'{items[2]}')::numeric >= {filterValue}";
                        case "lessOrEqual":
                        case "less or equal":
                            return $"(\"{alias}\".\"{StaticColumns.JsonbFieldName}\"->'{normalizedField}'->>'{items[2]}')::numeric <= {filterValue}";
                        case "equal":
                            return $"(\"{alias}\".\"{StaticColumns.JsonbFieldName}\"->'{normalizedField}'->>'{items[2]}')::numeric = {filterValue}";
                        case "notEqual":
                        case "not equal":
                            return $"(\"{alias}\".\"{StaticColumns.JsonbFieldName}\"->'{normalizedField}'->>'{items[2]}')::numeric != {filterValue}";
                        case "contains":
                            return $"(\"{alias}\".\"{StaticColumns.JsonbFieldName}\"->'{normalizedField}'->>'{items[2]}')::numeric = {filterValue}";
                        case "notContains":
                        case "not contains":
                            return $"(\"{alias}\".\"{StaticColumns.JsonbFieldName}\"->'{normalizedField}'->>'{items[2]}')::numeric !={filterValue}";
                        case "is":
                            return $"(\"{alias}\".\"{StaticColumns.JsonbFieldName}\"->'{normalizedField}'->>'{items[2]}')::numeric IS NOT DISTINCT FROM {filterValue}";
                        case "is not":
                            return $"(\"{alias}\".\"{StaticColumns.JsonbFieldName}\"->'{normalizedField}'->>'{items[2]}')::numeric IS DISTINCT FROM {filterValue}";
                        default:
                            return $"(\"{alias}\".\"{StaticColumns.JsonbFieldName}\"->'{normalizedField}'->>'{items[2]}')::numeric {SqlOperator(conditionType)} {filterValue}";
                    }    
                }
            }
            // A one- or two-part field reads a single key as text and casts it to numeric. A
            // stored value that is not numeric makes the query fail when it runs.
            switch (conditionType)
            {
                case "greater":
                    return $"(\"{alias}\".\"{StaticColumns.JsonbFieldName}\"->>'{normalizedField}')::numeric > {filterValue}";
                case "less":
                    return $"(\"{alias}\".\"{StaticColumns.JsonbFieldName}\"->>'{normalizedField}')::numeric < {filterValue}";
                case "greaterOrEqual":
                case "greater or equal":
                    return $"(\"{alias}\".\"{StaticColumns.JsonbFieldName}\"->>'{normalizedField}')::numeric >= {filterValue}";
                case "lessOrEqual":
                case "less or equal":
                    return $"(\"{alias}\".\"{StaticColumns.JsonbFieldName}\"->>'{normalizedField}')::numeric <= {filterValue}";
                case "equal":
                    return $"(\"{alias}\".\"{StaticColumns.JsonbFieldName}\"->>'{normalizedField}')::numeric = {filterValue}";
                case "notEqual":
                case "not equal":
                    return $"(\"{alias}\".\"{StaticColumns.JsonbFieldName}\"->>'{normalizedField}')::numeric != {filterValue}";
                case "contains":
                    return $"(\"{alias}\".\"{StaticColumns.JsonbFieldName}\"->>'{normalizedField}')::numeric = {filterValue}";
                case "notContains":
                case "not contains":
                    return $"(\"{alias}\".\"{StaticColumns.JsonbFieldName}\"->>'{normalizedField}')::numeric !={filterValue}";
                case "is":
                    return $"(\"{alias}\".\"{StaticColumns.JsonbFieldName}\"->>'{normalizedField}')::numeric IS NOT DISTINCT FROM {filterValue}";
                case "is not":
                    return $"(\"{alias}\".\"{StaticColumns.JsonbFieldName}\"->>'{normalizedField}')::numeric IS DISTINCT FROM {filterValue}";
                default:
                    return $"(\"{alias}\".\"{StaticColumns.JsonbFieldName}\"->>'{normalizedField}')::numeric {SqlOperator(conditionType)} {filterValue}";
            }
        }

        // Static columns are cast to numeric for the comparison operators.
        var column = char.ToUpper(normalizedField[0]) + normalizedField.Substring(1);

        switch (conditionType)
        {
            case "greater":
                return $"(\"{alias}\".\"{column}\")::numeric > {filterValue}";
            case "less":
                return $"(\"{alias}\".\"{column}\")::numeric < {filterValue}";
            case "greaterOrEqual":
            case "greater or equal":
                return $"(\"{alias}\".\"{column}\")::numeric >= {filterValue}";
            case "lessOrEqual":
            case "less or equal":
                return $"(\"{alias}\".\"{column}\")::numeric <= {filterValue}";
            case "equal":
                return $"(\"{alias}\".\"{column}\")::numeric = {filterValue}";
            case "notEqual":
            case "not equal":
                return $"(\"{alias}\".\"{column}\")::numeric != {filterValue}";
            case "contains":
                return $"(\"{alias}\".\"{column}\")::numeric = {filterValue}";
            case "notContains":
            case "not contains":
                return $"(\"{alias}\".\"{column}\")::numeric != {filterValue}";
            // "is" and "is not" compare the column without a cast.
            case "is":
                return $"\"{alias}\".\"{column}\" IS NOT DISTINCT FROM {filterValue}";
            case "is not":
                return $"\"{alias}\".\"{column}\" IS DISTINCT FROM {filterValue}";
            default:
                return $"(\"{alias}\".\"{column}\")::numeric {SqlOperator(conditionType)} {filterValue}";
        }
    }

    /// <summary>
    /// Casts the field to bool and compares it with the bound boolean or NULL. The symbols "=",
    /// "&lt;&gt;" and "!=" are accepted as well as the named types.
    /// </summary>
    private static string GetOperandBoolValue(string field, string conditionType,
            IDictionary<string, ResourceKey> tableNames, string parameterName, bool nullParam)
    {
        var alias = tableNames.First().Key;
        var fieldName = field;
        var resourceKey = tableNames.First().Value;
        
        if (field.Contains('.'))
        {
            var items = field.Split('.');
            alias = items[0];
            fieldName = items[1];
            
            if (!tableNames.ContainsKey(alias))
            {
                throw new Abp.UI.UserFriendlyException(alias + " table name not found in filter");
            }

            resourceKey = tableNames[alias];
        }
        
            
        var normalizedField = NormalizeHelper.NormalizeDefaultColumnNames(fieldName);
        var filterValue = "NULL";
            
        if (!nullParam)
        {
            filterValue = "@" + parameterName;
        }
            
        // This builder checks only IsDynamic. On a dynamic resource, every boolean field is read
        // from the jsonb document, including names in the static column list.
        if (resourceKey.IsDynamic)
        {
            switch (conditionType)
            {
                case "equal":
                case "=":
                    return $"(\"{alias}\".\"{StaticColumns.JsonbFieldName}\"->>'{normalizedField}')::bool = {filterValue}";
                case "notEqual":
                case "not equal":
                case "<>":
                case "!=":
                    return $"(\"{alias}\".\"{StaticColumns.JsonbFieldName}\"->>'{normalizedField}')::bool != {filterValue}";
                case "is":
                    return $"(\"{alias}\".\"{StaticColumns.JsonbFieldName}\"->>'{normalizedField}')::bool IS NOT DISTINCT FROM {filterValue}";
                case "is not":
                    return $"(\"{alias}\".\"{StaticColumns.JsonbFieldName}\"->>'{normalizedField}')::bool IS DISTINCT FROM {filterValue}";
                default:
                    return $"(\"{alias}\".\"{StaticColumns.JsonbFieldName}\"->>'{normalizedField}')::bool {SqlOperator(conditionType)} {filterValue}";
            }
        }
        
        // On a non-dynamic resource the field is a capitalized static column cast to bool.
        var column = char.ToUpper(normalizedField[0]) + normalizedField.Substring(1);
        
        switch (conditionType)
        {
            case "equal":
            case "=":
                return $"(\"{alias}\".\"{column}\")::bool = {filterValue}";
            case "notEqual":
            case "not equal":
            case "<>":
            case "!=":
                return $"(\"{alias}\".\"{column}\")::bool != {filterValue}";
            case "is":
                return $"\"{alias}\".\"{column}\" IS NOT DISTINCT FROM {filterValue}";
            case "is not":
                return $"\"{alias}\".\"{column}\" IS DISTINCT FROM {filterValue}";
            default:
                return $"(\"{alias}\".\"{column}\")::bool {SqlOperator(conditionType)} {filterValue}";
        }        
    }

    private static string GetOperandDateValue(string field, QueryCondition condition,
            IDictionary<string, ResourceKey> tableNames, bool fieldParam, string parameterName, bool nullParam, QueryRuleType castType)
    {        
        var alias = tableNames.First().Key;
        var fieldName = field;
        var resourceKey = tableNames.First().Value;
        
        if (field.Contains('.'))
        {
            var items = field.Split('.');
            alias = items[0];
            fieldName = items[1];
            
            if (!tableNames.ContainsKey(alias))
            {
                throw new Abp.UI.UserFriendlyException(alias + " table name not found in query filter");
            }

            resourceKey = tableNames[alias];
        }
        
        var filterValue = "NULL";
        
        if (!nullParam)
        {
            filterValue = "@" + parameterName;   
        }
         
        // Builds the right side from Condition.Field, using the same alias and type-suffix rules
        // as GetOperandField. It then casts the result to castType so that both sides have one
        // type.
        if (fieldParam)
        {
            var pathAlias = alias;
            var pathresourceKey = resourceKey;
            var pathFieldName = condition.Field;
            
            if (condition.Field.Contains('.'))
            {
                var items = condition.Field.Split('.');
                pathAlias = items[0];
                pathFieldName = items[1];
            
                if (!tableNames.ContainsKey(pathAlias))
                {
                    throw new Abp.UI.UserFriendlyException(pathAlias + " table name not found in query filter");
                }

                pathresourceKey = tableNames[pathAlias];
            }
            
            var normalizedFieldPath = NormalizeHelper.NormalizeDefaultColumnNames(pathFieldName);
            var pathField = normalizedFieldPath;
            var castSuffix = string.Empty;
            
            if (pathField.Contains(' '))
            {
                pathField = pathField.Split(' ')[0];
                var typeStart = pathField.Length + 1;
                castSuffix = normalizedFieldPath.Substring(typeStart,
                    normalizedFieldPath.Length - typeStart);
                castSuffix = Utils.GetResourceHelper.IsTypeAllowed(castSuffix) ? "::" + castSuffix : string.Empty;
            }
            
            if (pathresourceKey.IsDynamic && !StaticColumns.ResourceTableColumns.Contains(pathField))
            {
                // A jsonb right side is read as text with ->> and cast to castType. Its type
                // suffix is not used here.
                filterValue = $"(\"{pathAlias}\".\"{StaticColumns.JsonbFieldName}\"->>'{normalizedFieldPath}')::{castType}";
            }
            else
            {
                // A static right-side column gets its optional type suffix inside the parentheses,
                // and then the castType cast.
                var pathColumn = char.ToUpper(pathField[0]) + pathField.Substring(1, pathField.Length - 1);
                filterValue = $"(\"{pathAlias}\".\"{pathColumn}\" {castSuffix})::{castType}";
            }
            
        }
        
        var normalizedField = NormalizeHelper.NormalizeDefaultColumnNames(fieldName);
        
        // For a jsonb left side, GetJsonbCast chooses the cast.
        if (resourceKey.IsDynamic && !StaticColumns.ResourceTableColumns.Contains(normalizedField))
        {
            var jsonbField = GetJsonbCast(alias, normalizedField, castType);

            // Example for field "due" on a dynamic resource with type "between": the cast jsonb
            // value is followed by "between @due_paramStart AND @due_paramEnd". These names must
            // match the ones Convert bound.
            return condition.Type switch
            {
                "greater" => $"{jsonbField} > {filterValue}",
                "less" => $"{jsonbField} < {filterValue}",
                "greaterOrEqual" or "greater or equal" => $"{jsonbField} >= {filterValue}",
                "lessOrEqual" or "less or equal" => $"{jsonbField} <= {filterValue}",
                "equal" => $"{jsonbField} = {filterValue}",
                "notEqual" or "not equal" => $"{jsonbField} != {filterValue}",
                "contains" => $"{jsonbField} = {filterValue}",
                "notContains" or "not contains" => $"{jsonbField} != {filterValue}",
                "is" => $"{jsonbField} IS NOT DISTINCT FROM {filterValue}",
                "is not" => $"{jsonbField} IS DISTINCT FROM {filterValue}",
                "between" => $"{jsonbField} between @{field}_paramStart AND @{field}_paramEnd",
                "not between" => $"{jsonbField} not between @{field}_paramStart AND @{field}_paramEnd",
                _ => $"{jsonbField} {SqlOperator(condition.Type)} {filterValue}"
            };
        }

        // The field is a static column, capitalized and quoted.
        var column =  char.ToUpper(normalizedField[0]) + normalizedField.Substring(1);
        
        // For static columns, "is", "is not", "between" and "not between" use the column without a
        // cast. The other types cast it to castType first.
        return condition.Type switch
        {
            "greater" => $"(\"{alias}\".\"{column}\")::{castType} >{filterValue}",
            "less" => $"(\"{alias}\".\"{column}\")::{castType} < {filterValue}",
            "greaterOrEqual" or "greater or equal" => $"(\"{alias}\".\"{column}\")::{castType} >= {filterValue}",
            "lessOrEqual" or "less or equal" => $"(\"{alias}\".\"{column}\")::{castType} <= {filterValue}",
            "equal" => $"(\"{alias}\".\"{column}\")::{castType} = {filterValue}",
            "notEqual" or "not equal" => $"(\"{alias}\".\"{column}\")::{castType} != {filterValue}",
            "contains" => $"(\"{alias}\".\"{column}\")::{castType} = {filterValue}",
            "notContains" or "not contains" => $"(\"{alias}\".\"{column}\")::{castType} != {filterValue}",
            "is" => $"\"{alias}\".\"{column}\" IS NOT DISTINCT FROM {filterValue}",
            "is not" => $"\"{alias}\".\"{column}\" IS DISTINCT FROM {filterValue}",
            "between" => $"\"{alias}\".\"{column}\" between @{field}_paramStart AND @{field}_paramEnd",
            "not between" => $"\"{alias}\".\"{column}\" not between @{field}_paramStart AND @{field}_paramEnd",
            _ => $"(\"{alias}\".\"{column}\")::{castType} {SqlOperator(condition.Type)} {filterValue}"
        };
    }

    /// <summary>
    /// Text read with -&gt;&gt; is cast straight to the given type, except for date. A date is cast
    /// to timestamp first and then to date, so a stored value that includes a time is reduced to
    /// its day.
    /// </summary>
    private static string GetJsonbCast(string tableAlias, string jsonKey, QueryRuleType type)
    {
        return type == QueryRuleType.date 
            ? $"((\"{tableAlias}\".\"{StaticColumns.JsonbFieldName}\"->>'{jsonKey}')::timestamp)::date" 
            : $"(\"{tableAlias}\".\"{StaticColumns.JsonbFieldName}\"->>'{jsonKey}')::{type}";
    }
    
    /// <summary>
    /// Same structure as GetOperandDateValue, but each side is wrapped in EXTRACT(YEAR FROM ...),
    /// so the integers Convert binds are compared with whole years. Convert's only call passes
    /// castType date, so the field is cast to date before its year is taken.
    /// </summary>
    private static string GetOperandYearValue(string field, QueryCondition condition,
        IDictionary<string, ResourceKey> tableNames, bool fieldParam, string parameterName, bool nullParam, QueryRuleType castType)
    {        
        var alias = tableNames.First().Key;
        var fieldName = field;
        var resourceKey = tableNames.First().Value;
        
        if (field.Contains('.'))
        {
            var items = field.Split('.');
            alias = items[0];
            fieldName = items[1];
            
            if (!tableNames.ContainsKey(alias))
            {
                throw new Abp.UI.UserFriendlyException(alias + " table name not found in query filter");
            }

            resourceKey = tableNames[alias];
        }
        
        // NULL stands in for the parameter when the year filter was null.
        var filterValue = "NULL";
        
        if (!nullParam)
        {
            filterValue = "@" + parameterName;   
        }
         
        // A right side taken from another field is also reduced to its year. Unlike
        // GetOperandDateValue, no type suffix after a space is parsed here.
        if (fieldParam)
        {
            var pathAlias = alias;
            var pathresourceKey = resourceKey;
            var pathFieldName = condition.Field;
            
            if (condition.Field.Contains('.'))
            {
                var items = condition.Field.Split('.');
                pathAlias = items[0];
                pathFieldName = items[1];
            
                if (!tableNames.ContainsKey(pathAlias))
                {
                    throw new Abp.UI.UserFriendlyException(pathAlias + " table name not found in query filter");
                }

                pathresourceKey = tableNames[pathAlias];
            }
            
            var normalizedFieldPath = NormalizeHelper.NormalizeDefaultColumnNames(pathFieldName);
            var pathField = normalizedFieldPath;
            
            if (pathresourceKey.IsDynamic && !StaticColumns.ResourceTableColumns.Contains(pathField))
            {
                filterValue = $"EXTRACT(YEAR FROM (\"{pathAlias}\".\"{StaticColumns.JsonbFieldName}\"->>'{normalizedFieldPath}')::{castType})";
            }
            else
            {
                filterValue = $"EXTRACT(YEAR FROM (\"{pathAlias}\".\"{char.ToUpper(pathField[0]) + pathField.Substring(1)}\")::{castType})";
            }
            
        }

        var normalizedField = NormalizeHelper.NormalizeDefaultColumnNames(fieldName);
        
        if (resourceKey.IsDynamic && !StaticColumns.ResourceTableColumns.Contains(normalizedField))
        {
            // For a jsonb key, the text is cast to castType and then its year is extracted;
            // between uses the fixed start and end names Convert bound.
            return condition.Type switch
            {
                "greater" => $"EXTRACT(YEAR FROM (\"{alias}\".\"{StaticColumns.JsonbFieldName}\"->>'{normalizedField}')::{castType}) > {filterValue}",
                "less" => $"EXTRACT(YEAR FROM (\"{alias}\".\"{StaticColumns.JsonbFieldName}\"->>'{normalizedField}')::{castType}) < {filterValue}",
                "greaterOrEqual" or "greater or equal" => $"EXTRACT(YEAR FROM (\"{alias}\".\"{StaticColumns.JsonbFieldName}\"->>'{normalizedField}')::{castType}) >= {filterValue}",
                "lessOrEqual" or "less or equal" => $"EXTRACT(YEAR FROM (\"{alias}\".\"{StaticColumns.JsonbFieldName}\"->>'{normalizedField}')::{castType}) <= {filterValue}",
                "equal" => $"EXTRACT(YEAR FROM (\"{alias}\".\"{StaticColumns.JsonbFieldName}\"->>'{normalizedField}')::{castType}) = {filterValue}",
                "notEqual" or "not equal" => $"EXTRACT(YEAR FROM (\"{alias}\".\"{StaticColumns.JsonbFieldName}\"->>'{normalizedField}')::{castType}) != {filterValue}",
                "contains" => $"EXTRACT(YEAR FROM (\"{alias}\".\"{StaticColumns.JsonbFieldName}\"->>'{normalizedField}')::{castType}) = {filterValue}",
                "notContains" or "not contains" => $"EXTRACT(YEAR FROM (\"{alias}\".\"{StaticColumns.JsonbFieldName}\"->>'{normalizedField}')::{castType}) != {filterValue}",
                "is" => $"EXTRACT(YEAR FROM (\"{alias}\".\"{StaticColumns.JsonbFieldName}\"->>'{normalizedField}')::{castType}) IS NOT DISTINCT FROM {filterValue}",
                "is not" => $"EXTRACT(YEAR FROM (\"{alias}\".\"{StaticColumns.JsonbFieldName}\"->>'{normalizedField}')::{castType}) IS DISTINCT FROM {filterValue}",
                "between" => $"EXTRACT(YEAR FROM (\"{alias}\".\"{StaticColumns.JsonbFieldName}\"->>'{normalizedField}')::{castType}) between @{field}_paramStart AND @{field}_paramEnd",
                "not between" => $"EXTRACT(YEAR FROM (\"{alias}\".\"{StaticColumns.JsonbFieldName}\"->>'{normalizedField}')::{castType}) not between @{field}_paramStart AND @{field}_paramEnd",
                _ => $"EXTRACT(YEAR FROM (\"{alias}\".\"{StaticColumns.JsonbFieldName}\"->>'{normalizedField}')::{castType}) {SqlOperator(condition.Type)} {filterValue}"
            };
        }

        // Static columns are cast to castType inside EXTRACT.
        var column = char.ToUpper(normalizedField[0]) + normalizedField.Substring(1);
        
        return condition.Type
            switch
            {
                "greater" => $"EXTRACT(YEAR FROM (\"{alias}\".\"{column}\")::{castType}) >{filterValue}",
                "less" => $"EXTRACT(YEAR FROM (\"{alias}\".\"{column}\")::{castType}) < {filterValue}",
                "greaterOrEqual" or "greater or equal" => $"EXTRACT(YEAR FROM (\"{alias}\".\"{column}\")::{castType}) >= {filterValue}",
                "lessOrEqual" or "less or equal" => $"EXTRACT(YEAR FROM (\"{alias}\".\"{column}\")::{castType}) <= {filterValue}",
                "equal" => $"EXTRACT(YEAR FROM (\"{alias}\".\"{column}\")::{castType}) = {filterValue}",
                "notEqual" or "not equal" => $"EXTRACT(YEAR FROM (\"{alias}\".\"{column}\")::{castType}) != {filterValue}",
                "contains" => $"EXTRACT(YEAR FROM (\"{alias}\".\"{column}\")::{castType}) = {filterValue}",
                "notContains" or "not contains" => $"EXTRACT(YEAR FROM (\"{alias}\".\"{column}\")::{castType}) != {filterValue}",
                "is" => $"\"{alias}\".\"{column}\" IS NOT DISTINCT FROM {filterValue}",
                "is not" => $"\"{alias}\".\"{column}\" IS DISTINCT FROM {filterValue}",
                "between" => $"EXTRACT(YEAR FROM (\"{alias}\".\"{column}\")::{castType}) between @{field}_paramStart AND @{field}_paramEnd",
                "not between" => $"EXTRACT(YEAR FROM (\"{alias}\".\"{column}\")::{castType}) not between @{field}_paramStart AND @{field}_paramEnd",
                _ => $"EXTRACT(YEAR FROM (\"{alias}\".\"{column}\")::{castType}) {SqlOperator(condition.Type)} {filterValue}"
            };
    }
    
    /// <summary>
    /// The SQL operators a condition type may name directly; any other type is refused, so no
    /// request text becomes SQL.
    /// </summary>
    private static readonly HashSet<string> SqlOperators = new() { "=", "<>", "!=", "<", "<=", ">", ">=", "like", "ilike", "not like", "not ilike" };

    /// <summary>
    /// Trims and lower-cases the condition type, then returns it only if it is in SqlOperators. "
    /// ILIKE " becomes "ilike", while "between", "contains" or a null type throws a user-facing
    /// error. Every default branch above goes through here, so a type that no switch names reaches
    /// the SQL only as one of these operators.
    /// </summary>
    private static string SqlOperator(string conditionType)
    {
        var sqlOperator = conditionType?.Trim().ToLowerInvariant();
        if (sqlOperator == null || !SqlOperators.Contains(sqlOperator))
            throw new Abp.UI.UserFriendlyException("Unsupported filter operator: " + conditionType);

        return sqlOperator;
    }

    /// <summary>
    /// Looks up a localized string in the "Bpm" source and formats it with args. The date parse
    /// errors use it and pass the field name.
    /// </summary>
    private static string L(string name, object[] args = null)
    {
        return LocalizationHelper.GetSource("Bpm").GetString(name, args);
    }
}
