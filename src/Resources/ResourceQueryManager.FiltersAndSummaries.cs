/*
 * Turns resource query rules and filter objects into a JSON filter form, reads lookup values and
 * user-data settings out of JSON rows, and builds SQL aggregate projections for group summaries.
 * In that filter form each condition is a [field, operator, value] array, and conditions are
 * joined as [left, "and"|"or", right]. ConvertQueryToToken and ConvertRuleToToken call each other
 * for nested queries. Along the way they tell apart rules that are simply empty (skipped) from
 * rules that cannot be translated (unsupported). On the summary side, BuildGroupSummaryProjections
 * gives each descriptor an alias based on its position, and BuildGroupAggregateColumns later emits
 * those aliases as quoted key/expression pairs.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Linq.Expressions;
using Abp.Configuration;
using Abp.Data;
using Abp.Dependency;
using Abp.Extensions;
using Abp.Domain.Uow;
using Abp.Timing.Timezone;
using Abp.UI;
using Bpm.DynamicQL.Fields;
using Bpm.DynamicQL.InputDto;
using Bpm.DynamicQL.QueryBuilder;
using Bpm.DynamicQL.QueryBuilder.Dto;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Npgsql;
using NpgsqlTypes;

namespace Bpm.DynamicQL.Resources;

public partial class ResourceQueryManager : BpmDomainServiceBase, IResourceQueryManager, ITransientDependency
{
    /// <summary>
    /// With no current filter the lookup array itself is returned; otherwise the result is
    /// [current, "and", lookup], with current converted first so a blank filter string adds
    /// nothing.
    /// </summary>
    private static JToken CombineResourceFilters(object currentFilter, JArray lookupFilter)
    {
        var currentToken = ConvertFilterToToken(currentFilter);
        return currentToken == null ? lookupFilter : new JArray(currentToken, "and", lookupFilter);
    }

    /// <summary>
    /// Accepts null, a JToken, JSON text or any other object; a JToken is deep-cloned so the
    /// caller's token is not changed when it is nested in a new array, whitespace-only text yields
    /// null, and text that is not valid JSON throws from JToken.Parse.
    /// </summary>
    private static JToken ConvertFilterToToken(object filter)
    {
        if (filter == null)
        {
            return null;
        }

        if (filter is JToken filterToken)
        {
            return filterToken.DeepClone();
        }

        if (filter is string filterText)
        {
            return string.IsNullOrWhiteSpace(filterText) ? null : JToken.Parse(filterText);
        }

        return JToken.FromObject(filter);
    }

    /// <summary>
    /// Trims and lowercases with the invariant culture so that, for example, " ABC " and "abc"
    /// produce the same key.
    /// </summary>
    private static string NormalizeLookupKey(string value)
    {
        return value.Trim().ToLowerInvariant();
    }

    /// <summary>
    /// The first segment of the qualified selector is looked up on the row; if the row has no such
    /// key, the remaining path is walked from the row itself. Key matching ignores case.
    /// </summary>
    private static string ReadLookupValue(JObject row, string lookupField, string mainAlias)
    {
        var qualifiedField = FieldExpressionResolver.Qualify(lookupField, mainAlias);
        var (segment, path) = FieldExpressionResolver.SplitSelector(qualifiedField);
        var current = row.TryGetValue(segment, StringComparison.OrdinalIgnoreCase, out var segmentToken)
            ? segmentToken
            : row;

        // Objects are stepped into by key and arrays by numeric index, so "items.0" picks element
        // 0. A missing key sets current to null, and the next step then returns null; a bad or
        // out-of-range index returns null at once.
        foreach (var nested in path.Split('.', StringSplitOptions.RemoveEmptyEntries))
        {
            if (current is JObject obj)
            {
                current = obj.TryGetValue(nested, StringComparison.OrdinalIgnoreCase, out var nestedToken)
                    ? nestedToken
                    : null;
            }
            else if (current is JArray arr && int.TryParse(nested, out var idx) && idx >= 0 && idx < arr.Count)
            {
                current = arr[idx];
            }
            else
            {
                return null;
            }
        }

        if (current == null || current.Type == JTokenType.Null)
        {
            return null;
        }

        // Scalars come back as their plain text, while objects and arrays come back as compact
        // JSON.
        return current is JValue ? current.ToString() : current.ToString(Formatting.None);
    }

    /// <summary>
    /// Only a JSON boolean, or text that bool.TryParse accepts such as "true" or "False", counts; a
    /// missing key, a null userData or any other value gives false.
    /// </summary>
    private static bool ReadUserDataBool(JObject userData, string key)
    {
        if ((userData == null) || !userData.TryGetValue(key, StringComparison.OrdinalIgnoreCase, out var token))
        {
            return false;
        }

        if (token.Type == JTokenType.Boolean)
        {
            return token.Value<bool>();
        }

        return bool.TryParse(token.ToString(), out var parsed) && parsed;
    }

    /// <summary>
    /// Integer tokens are read directly; other tokens are parsed as text with NumberStyles.Any and
    /// the invariant culture, so "1,000" gives 1000, and anything unparsable gives null.
    /// </summary>
    private static long? ReadUserDataLong(JObject userData, string key)
    {
        if ((userData == null) || !userData.TryGetValue(key, StringComparison.OrdinalIgnoreCase, out var token))
        {
            return null;
        }

        if (token.Type == JTokenType.Integer)
        {
            return token.Value<long>();
        }

        return long.TryParse(token.ToString(), NumberStyles.Any, CultureInfo.InvariantCulture, out var parsed)
            ? parsed
            : null;
    }

    /// <summary>
    /// Non-string tokens are turned into their text form, and blank results are reported as null so
    /// callers need only one check.
    /// </summary>
    private static string ReadUserDataText(JObject userData, string key)
    {
        if ((userData == null) || !userData.TryGetValue(key, StringComparison.OrdinalIgnoreCase, out var token))
        {
            return null;
        }

        var text = token.Type == JTokenType.String ? token.Value<string>() : token.ToString();
        return string.IsNullOrWhiteSpace(text) ? null : text;
    }

    /// <summary>
    /// Returns false only when the query consists solely of untranslatable rules; a query with no
    /// usable rules returns true with a null expression, meaning no filter.
    /// </summary>
    private static bool TryConvertQueryToFilterExpression(ResourceQuery query, out string filterExpression)
    {
        filterExpression = null;
        var token = ConvertQueryToToken(query, out var unsupported);

        if (unsupported)
        {
            return false;
        }

        filterExpression = token?.ToString(Formatting.None);
        return true;
    }

    /// <summary>
    /// Rules are folded from the left: with glue "and" and rules a, b, c the result is
    /// [[a,"and",b],"and",c]. Glue values other than or are treated as "and".
    /// </summary>
    private static JToken ConvertQueryToToken(ResourceQuery query, out bool unsupported)
    {
        unsupported = false;
        if (query?.Rules == null || query.Rules.Count == 0)
        {
            return null;
        }

        var glue = query.Glue == ResourceGlue.or ? "or" : "and";
        JToken current = null;
        var hasSupportedRule = false;
        var hasUnsupportedRule = false;

        // Skipped rules (null, blank or empty-valued) are dropped silently, and unsupported rules
        // are also dropped as long as at least one rule was translated.
        foreach (var rule in query.Rules)
        {
            var ruleToken = ConvertRuleToToken(rule, out var ruleSkipped);
            if (ruleToken == null)
            {
                if (ruleSkipped)
                {
                    continue;
                }

                hasUnsupportedRule = true;
                continue;
            }

            hasSupportedRule = true;
            current = current == null ? ruleToken : new JArray(current, glue, ruleToken);
        }

        // Only when no rule was translated and at least one was unsupported does the query become
        // unsupported; if all rules were skipped, the result is null but still counts as
        // supported.
        if (current == null && hasUnsupportedRule && !hasSupportedRule)
        {
            unsupported = true;
            return null;
        }
        return current;
    }

    /// <summary>
    /// A null result comes with skipped = true when the rule had nothing to filter, and with
    /// skipped = false when it cannot be expressed, which the caller counts as unsupported.
    /// </summary>
    private static JToken ConvertRuleToToken(QueryRule rule, out bool skipped)
    {
        skipped = false;
        if (rule == null)
        {
            skipped = true;
            return null;
        }

        if (rule.Query != null)
        {
            var nestedToken = ConvertQueryToToken(rule.Query, out var unsupported);
            if (unsupported)
            {
                return null;
            }

            // A nested query that yields nothing is treated as a skipped rule rather than as an
            // unsupported one.
            if (nestedToken == null)
            {
                skipped = true;
            }

            return nestedToken;
        }
        if (string.IsNullOrWhiteSpace(rule.Field))
        {
            skipped = true;
            return null;
        }

        // A condition that names its own Field is not translated and is reported as unsupported.
        if (rule.Condition?.Field != null)
        {
            return null;
        }

        // Includes take precedence over NonIncludes and over the condition; blank entries are
        // removed, so an all-blank list still gives an "in" with an empty array.
        if (rule.Includes != null)
        {
            var includeValues = RemoveEmptyFilterValues(rule.Includes);
            return new JArray(rule.Field, "in", JArray.FromObject(includeValues));
        }
        if (rule.NonIncludes != null)
        {
            var nonIncludeValues = RemoveEmptyFilterValues(rule.NonIncludes);
            return new JArray(rule.Field, "not in", JArray.FromObject(nonIncludeValues));
        }

        var op = NormalizeRuleOperator(rule.Condition?.Type);
        // isblank and isnotblank need no value, so they are kept even when the filter is empty and
        // then carry a JSON null.
        if (op != "isblank" && op != "isnotblank" && IsEmptyFilterValue(rule.Condition?.Filter))
        {
            skipped = true;
            return null;
        }

        object filter = rule.Condition?.Filter != null
            ? JToken.FromObject(rule.Condition.Filter)
            : JValue.CreateNull();

        return new JArray(rule.Field, op, filter);
    }

    private static List<string> RemoveEmptyFilterValues(IEnumerable<string> values)
    {
        return values.Where(value => !string.IsNullOrWhiteSpace(value)).ToList();
    }

    /// <summary>
    /// The JValue check has to come before the general JToken check, because JValue is a JToken.
    /// Arrays count as empty only when they are JTokens with no items; other objects, such as
    /// lists, count as non-empty.
    /// </summary>
    private static bool IsEmptyFilterValue(object filter)
    {
        if (filter == null)
        {
            return true;
        }

        if (filter is string text)
        {
            return string.IsNullOrWhiteSpace(text);
        }

        if (filter is JValue jValue)
        {
            if (jValue.Type == JTokenType.Null)
            {
                return true;
            }
            return jValue.Type == JTokenType.String && string.IsNullOrWhiteSpace(jValue.Value<string>());
        }

        if (filter is JToken token)
        {
            if (token.Type == JTokenType.Null)
            {
                return true;
            }
            if (token.Type == JTokenType.String)
            {
                return string.IsNullOrWhiteSpace(token.Value<string>());
            }
            if (token.Type == JTokenType.Array && !token.HasValues)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// A missing operator defaults to "=". Known aliases are mapped to symbols, and any other text
    /// is passed through lowercased, for example "Contains" becomes "contains".
    /// </summary>
    private static string NormalizeRuleOperator(string op)
    {
        if (string.IsNullOrWhiteSpace(op))
        {
            return "=";
        }

        var normalized = op.Trim().ToLowerInvariant();
        return normalized switch
        {
            "equal" or "eq" => "=",
            "not equal" or "notequal" => "<>",
            "greater" => ">",
            "greater or equal" or "greaterorequal" => ">=",
            "less" => "<",
            "less or equal" or "lessorequal" => "<=",
            "beginswith" => "startswith",
            "notcontains" => "notcontains",
            _ => normalized,
        };
    }

    /// <summary>
    /// Matching ignores case and surrounding spaces, and "average" is mapped to "avg"; a blank
    /// value or an unknown type throws a UserFriendlyException.
    /// </summary>
    private static string NormalizeSummaryType(string summaryType)
    {
        if (string.IsNullOrWhiteSpace(summaryType))
        {
            throw new UserFriendlyException("SummaryType is required.");
        }

        var normalized = summaryType.Trim().ToLowerInvariant();
        return normalized switch
        {
            "count" => "count",
            "sum" => "sum",
            "min" => "min",
            "max" => "max",
            "avg" or "average" => "avg",
            _ => throw new UserFriendlyException($"Unsupported summary type: {summaryType}"),
        };
    }

    private List<GroupSummaryProjection> BuildGroupSummaryProjections(
        List<SummaryDescriptor> groupSummary,
        IDictionary<string, ResourceKey> tableNames,
        string mainAlias,
        IFieldCatalog fieldCatalog)
    {
        if (groupSummary == null || groupSummary.Count == 0)
        {
            return new List<GroupSummaryProjection>();
        }

        var projections = new List<GroupSummaryProjection>(groupSummary.Count);
        for (var i = 0; i < groupSummary.Count; i++)
        {
            var descriptor = groupSummary[i];
            var summaryType = NormalizeSummaryType(descriptor.SummaryType);
            // Aliases follow the descriptor's index, so reordering groupSummary renames the
            // columns; for example, the third descriptor gets "__gs_2".
            var alias = $"__gs_{i}";

            // Only count may omit a selector, in which case it counts all rows with COUNT(*);
            // every other summary type without a selector throws below.
            if (summaryType == "count" && string.IsNullOrWhiteSpace(descriptor.Selector))
            {
                projections.Add(new GroupSummaryProjection
                {
                    SummaryType = summaryType,
                    Alias = alias,
                    SqlExpression = "COUNT(*)",
                    DataType = FieldDataType.Int,
                });
                continue;
            }

            if (string.IsNullOrWhiteSpace(descriptor.Selector))
            {
                throw new UserFriendlyException($"Selector is required for summary '{summaryType}'.");
            }

            var expressionPair = FieldExpressionResolver.Resolve(
                descriptor.Selector,
                tableNames,
                mainAlias,
                fieldCatalog,
                out var _,
                out var fieldDescriptor);

            // String and Json fields use the raw expression, while all other types use the typed
            // expression so that numeric aggregates work on typed values.
            var castExpression = fieldDescriptor.DataType switch
            {
                FieldDataType.String => expressionPair.RawExpr,
                FieldDataType.Json => expressionPair.RawExpr,
                _ => expressionPair.TypedExpr,
            };

            switch (summaryType)
            {
                case "count":
                    projections.Add(new GroupSummaryProjection
                    {
                        SummaryType = summaryType,
                        Alias = alias,
                        SqlExpression = $"COUNT({castExpression})",
                        DataType = FieldDataType.Int,
                    });
                    break;
                case "sum":
                    EnsureNumericSummary(descriptor.Selector, fieldDescriptor.DataType, summaryType);
                    projections.Add(new GroupSummaryProjection
                    {
                        SummaryType = summaryType,
                        Alias = alias,
                        SqlExpression = $"SUM({castExpression})",
                        DataType = FieldDataType.Decimal,
                    });
                    break;
                // avg produces no AVG call but two columns instead, "<alias>_sum" and
                // "<alias>_cnt", so whoever reads the result must divide the sum by the count.
                case "avg":
                    EnsureNumericSummary(descriptor.Selector, fieldDescriptor.DataType, summaryType);
                    projections.Add(new GroupSummaryProjection
                    {
                        SummaryType = summaryType,
                        Alias = $"{alias}_sum",
                        SqlExpression = $"SUM({castExpression})",
                        AuxAlias = $"{alias}_cnt",
                        AuxSqlExpression = $"COUNT({castExpression})",
                        DataType = FieldDataType.Decimal,
                    });
                    break;
                // min and max keep the field's own data type, whereas count reports Int and sum
                // and avg report Decimal.
                case "min":
                    projections.Add(new GroupSummaryProjection
                    {
                        SummaryType = summaryType,
                        Alias = alias,
                        SqlExpression = $"MIN({castExpression})",
                        DataType = fieldDescriptor.DataType,
                    });
                    break;
                case "max":
                    projections.Add(new GroupSummaryProjection
                    {
                        SummaryType = summaryType,
                        Alias = alias,
                        SqlExpression = $"MAX({castExpression})",
                        DataType = fieldDescriptor.DataType,
                    });
                    break;
            }
        }

        return projections;
    }

    /// <summary>
    /// Only Int and Decimal fields pass; any other type throws, and the message names the selector
    /// and its type.
    /// </summary>
    private static void EnsureNumericSummary(string selector, FieldDataType dataType, string summaryType)
    {
        var isNumeric = dataType is FieldDataType.Int or FieldDataType.Decimal;
        if (!isNumeric)
        {
            throw new UserFriendlyException($"Summary '{summaryType}' requires numeric selector. '{selector}' is {dataType}.");
        }
    }

    /// <summary>
    /// When requested, the group count pair comes first. Each projection then adds "'alias',
    /// expression", and avg also adds its count pair, giving for example "'__gs_0', SUM(x),
    /// '__gs_1_sum', SUM(y), '__gs_1_cnt', COUNT(y)".
    /// </summary>
    private static string BuildGroupAggregateColumns(IReadOnlyList<GroupSummaryProjection> projections, bool includeGroupCount)
    {
        var columns = new List<string>();
        if (includeGroupCount)
        {
            columns.Add($"'{GroupCountAlias}', COUNT(*)");
        }

        foreach (var projection in projections)
        {
            columns.Add($"'{projection.Alias}', {projection.SqlExpression}");

            // The auxiliary pair is emitted only when both its alias and its expression are set,
            // which in this code is true only for avg.
            if (!string.IsNullOrWhiteSpace(projection.AuxAlias) &&
                !string.IsNullOrWhiteSpace(projection.AuxSqlExpression))
            {
                columns.Add($"'{projection.AuxAlias}', {projection.AuxSqlExpression}");
            }
        }

        return string.Join(", ", columns);
    }
}
