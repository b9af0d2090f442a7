/*
 * Turns a field-keyed form schema into flat validation rules, one per field. Each rule merges the
 * parsed SchemaInfo (type and required flag) with the raw component JSON: its label, its unique
 * flag, its validate block (required, lengths, bounds, pattern and email) and its conditional
 * block (show, when and eq). Values are read leniently, so strings such as "true" or "5" count.
 * Unreadable values leave the limit unset.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Bpm.DynamicQL;
using Bpm.Resource;
using Newtonsoft.Json.Linq;

namespace Bpm.DynamicQL.Validation;

/// <summary>
/// Compile stores Type trimmed and lowercased, which is the form ValidateType compares against.
/// </summary>
public sealed class ValidationRule
{
    public required string Key { get; init; }
    public string Label { get; init; }
    public string Type { get; init; } = "string";
    public bool Required { get; init; }
    public bool Unique { get; init; }
    public int? MinLength { get; init; }
    public int? MaxLength { get; init; }
    public decimal? Min { get; init; }
    public decimal? Max { get; init; }
    public string Pattern { get; init; }
    public bool Email { get; init; }
    public bool Date { get; init; }
    public bool? ConditionalShow { get; init; }
    public string ConditionalWhen { get; init; }
    public string ConditionalEq { get; init; }
}

public static class FormioSchemaCompiler
{
    public static IReadOnlyList<ValidationRule> Compile(string formioJson)
    {
        if (string.IsNullOrWhiteSpace(formioJson))
        {
            // Blank text yields no rules without any parsing.
            return Array.Empty<ValidationRule>();
        }

        var schema = DynamicEntityDefinitionHelper.ParseSchema(formioJson);
        return Compile(schema);
    }

    public static IReadOnlyList<ValidationRule> Compile(IDictionary<string, SchemaInfo> schema)
    {
        if (schema == null || schema.Count == 0)
        {
            return Array.Empty<ValidationRule>();
        }

        var rules = new List<ValidationRule>(schema.Count);
        foreach (var kvp in schema)
        {
            var key = kvp.Key;
            var info = kvp.Value;
            // When Item is not an object, only the SchemaInfo type and required flag apply, and
            // the label falls back to the key.
            var item = info.Item as JObject;
            var validate = item?["validate"] as JObject;
            var conditional = item?["conditional"] as JObject;

            var type = (info.Type ?? "string").Trim().ToLowerInvariant();
            var rule = new ValidationRule
            {
                Key = key,
                Label = ReadString(item?["label"]) ?? key,
                Type = type,
                Required = info.IsRequired || ReadBool(validate?["required"]),
                Unique = ReadBool(item?["unique"]) || ReadBool(validate?["unique"]),
                MinLength = ReadInt(validate?["minLength"]),
                MaxLength = ReadInt(validate?["maxLength"]),
                Min = ReadDecimal(validate?["min"]),
                Max = ReadDecimal(validate?["max"]),
                Pattern = ReadString(validate?["pattern"]),
                Email = type == "email" || ReadBool(validate?["email"]),
                Date = type == "date" || type == "datetime",
                ConditionalShow = ReadNullableBool(conditional?["show"]),
                ConditionalWhen = ReadString(conditional?["when"]),
                ConditionalEq = ReadString(conditional?["eq"])
            };

            rules.Add(rule);
        }

        return rules;
    }

    private static string ReadString(JToken token)
    {
        if (token == null || token.Type == JTokenType.Null || token.Type == JTokenType.Undefined)
        {
            return null;
        }

        // Non-string tokens become their text, so a number 5 yields "5". Whitespace-only values
        // become null.
        var value = token.ToString().Trim();
        return string.IsNullOrWhiteSpace(value) ? null : value;
    }

    private static bool ReadBool(JToken token)
    {
        if (token == null || token.Type == JTokenType.Null || token.Type == JTokenType.Undefined)
        {
            return false;
        }

        if (token.Type == JTokenType.Boolean)
        {
            return token.Value<bool>();
        }

        // A non-boolean token is true only when its text parses as a boolean, such as "True". "1"
        // gives false.
        return bool.TryParse(token.ToString(), out var value) && value;
    }

    private static bool? ReadNullableBool(JToken token)
    {
        if (token == null || token.Type == JTokenType.Null || token.Type == JTokenType.Undefined)
        {
            return null;
        }

        if (token.Type == JTokenType.Boolean)
        {
            return token.Value<bool>();
        }

        // Unparseable text becomes null, which IsRequired treats as an unconditionally required
        // field.
        return bool.TryParse(token.ToString(), out var value) ? value : null;
    }

    private static int? ReadInt(JToken token)
    {
        if (token == null || token.Type == JTokenType.Null || token.Type == JTokenType.Undefined)
        {
            return null;
        }

        if (token.Type == JTokenType.Integer)
        {
            return token.Value<int>();
        }

        // "10" and "10.0" parse, but "10.5" fails, so that length limit becomes null and is not
        // enforced.
        return int.TryParse(token.ToString(), NumberStyles.Any, CultureInfo.InvariantCulture, out var value) ? value : null;
    }

    private static decimal? ReadDecimal(JToken token)
    {
        if (token == null || token.Type == JTokenType.Null || token.Type == JTokenType.Undefined)
        {
            return null;
        }

        if (token.Type == JTokenType.Integer || token.Type == JTokenType.Float)
        {
            return token.Value<decimal>();
        }

        // Text bounds such as "1,000" parse to 1000 under NumberStyles.Any. Any other unparseable
        // text leaves the bound unset.
        return decimal.TryParse(token.ToString(), NumberStyles.Any, CultureInfo.InvariantCulture, out var value) ? value : null;
    }
}
