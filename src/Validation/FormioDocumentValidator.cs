/*
 * Checks a JSON document against compiled field rules and gathers every failure instead of
 * stopping at the first. For each rule it finds the field by key, either directly or along a
 * dotted path. A missing required field is reported once and the rule moves on, and an absent
 * optional field is skipped. Otherwise the type, string, numeric and date checks run in turn, so
 * one field can collect several errors. ThrowIfInvalid wraps Validate and raises all messages
 * together.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Mail;
using System.Text.RegularExpressions;
using Abp.UI;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Bpm.DynamicQL.Validation;

public static class FormioDocumentValidator
{
    public static FormioValidationResult Validate(JObject document, IReadOnlyList<ValidationRule> rules)
    {
        var result = new FormioValidationResult();
        // A null document, null rules or an empty rule list yield an empty, valid result.
        if (document == null || rules == null || rules.Count == 0)
        {
            return result;
        }

        foreach (var rule in rules)
        {
            var token = TryGetValue(document, rule.Key);
            // Requiredness is judged against the whole document, because a conditional rule
            // depends on another field's value.
            if (IsRequired(rule, document) && IsMissing(token))
            {
                result.Errors.Add(new ValidationError
                {
                    Key = rule.Key,
                    Message = "Field is required."
                });
                // Skipping the remaining checks keeps a missing required field to exactly one
                // error.
                continue;
            }

            if (IsMissing(token))
            {
                continue;
            }

            ValidateType(rule, token, result);
            ValidateStringRule(rule, token, result);
            ValidateNumericRule(rule, token, result);
            ValidateDateRule(rule, token, result);
        }

        return result;
    }

    public static void ThrowIfInvalid(JObject document, IReadOnlyList<ValidationRule> rules)
    {
        var result = Validate(document, rules);
        if (result.IsValid)
        {
            return;
        }

        // Each error becomes one line such as "age: Expected an integer.".
        var message = string.Join(
            Environment.NewLine,
            result.Errors.Select(e => e.Key + ": " + e.Message));

        throw new UserFriendlyException(message);
    }

    private static void ValidateType(ValidationRule rule, JToken token, FormioValidationResult result)
    {
        // Types other than the number, integer and boolean families, such as "string" or "email",
        // get no type check here.
        var type = rule.Type.Trim().ToLowerInvariant();
        if (type == "number" || type == "currency")
        {
            // Both JSON numbers and numeric strings such as "12.5" pass.
            if (!TryGetDecimal(token, out _))
            {
                AddError(result, rule.Key, "Expected a number.");
            }

            return;
        }

        if (type == "int" || type == "integer")
        {
            if (!TryGetLong(token, out _))
            {
                AddError(result, rule.Key, "Expected an integer.");
            }

            return;
        }

        if (type == "checkbox" || type == "boolean")
        {
            if (!TryGetBoolean(token, out _))
            {
                AddError(result, rule.Key, "Expected a boolean.");
            }
        }
    }

    private static void ValidateStringRule(ValidationRule rule, JToken token, FormioValidationResult result)
    {
        // Non-string values are rendered as text first, so length and pattern rules also apply to
        // numbers (12345 has length 5) and to the JSON text of objects and arrays.
        var value = TokenToString(token);
        if (value == null)
        {
            return;
        }

        if (rule.MinLength.HasValue && value.Length < rule.MinLength.Value)
        {
            AddError(result, rule.Key, $"Length must be at least {rule.MinLength.Value}.");
        }

        if (rule.MaxLength.HasValue && value.Length > rule.MaxLength.Value)
        {
            AddError(result, rule.Key, $"Length must be at most {rule.MaxLength.Value}.");
        }

        if (!string.IsNullOrWhiteSpace(rule.Pattern))
        {
            // Without anchors the pattern only has to match somewhere, so "\d+" accepts "ab1".
            if (!Regex.IsMatch(value, rule.Pattern))
            {
                AddError(result, rule.Key, "Value does not match required pattern.");
            }
        }

        if (rule.Email)
        {
            try
            {
                // Any exception from parsing the address counts as an invalid email.
                _ = new MailAddress(value);
            }
            catch
            {
                AddError(result, rule.Key, "Expected a valid email address.");
            }
        }
    }

    private static void ValidateNumericRule(ValidationRule rule, JToken token, FormioValidationResult result)
    {
        if (!rule.Min.HasValue && !rule.Max.HasValue)
        {
            return;
        }

        // A value that cannot be parsed as a number skips the bounds here. Only number-typed rules
        // report it, in ValidateType. For example, with Min 1 and Max 10, the value "0" gives the
        // single error "Value must be >= 1.".
        if (!TryGetDecimal(token, out var value))
        {
            return;
        }

        if (rule.Min.HasValue && value < rule.Min.Value)
        {
            AddError(result, rule.Key, $"Value must be >= {rule.Min.Value}.");
        }

        if (rule.Max.HasValue && value > rule.Max.Value)
        {
            AddError(result, rule.Key, $"Value must be <= {rule.Max.Value}.");
        }
    }

    private static void ValidateDateRule(ValidationRule rule, JToken token, FormioValidationResult result)
    {
        if (!rule.Date)
        {
            return;
        }

        // The date check runs only for date or datetime types.
        if (!TryGetDate(token, out _))
        {
            AddError(result, rule.Key, "Expected a valid date/time.");
        }
    }

    private static bool IsRequired(ValidationRule rule, JObject document)
    {
        if (!rule.Required)
        {
            return false;
        }

        // When ConditionalShow is null or false, the field is required unconditionally.
        if (!rule.ConditionalShow.HasValue || !rule.ConditionalShow.Value)
        {
            return true;
        }

        if (string.IsNullOrWhiteSpace(rule.ConditionalWhen))
        {
            return true;
        }

        var conditionToken = TryGetValue(document, rule.ConditionalWhen);
        var actual = TokenToString(conditionToken);
        var expected = rule.ConditionalEq ?? string.Empty;
        // Compares as text ignoring case; a missing "when" value becomes null, which never equals
        // the expected text (empty at least), so the field is then optional.
        return string.Equals(actual, expected, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// An exact key, compared ignoring case, wins first, so a literal property named "a.b" beats
    /// the nested path. Otherwise "address.city" walks document["address"]["city"]. An array or
    /// other non-object along the way ends the walk with null.
    /// </summary>
    private static JToken TryGetValue(JObject source, string path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return null;
        }

        if (source.TryGetValue(path, StringComparison.OrdinalIgnoreCase, out var direct))
        {
            return direct;
        }

        // Empty segments are dropped, so "a..b" resolves like "a.b".
        var segments = path.Split('.', StringSplitOptions.RemoveEmptyEntries);
        if (segments.Length == 0)
        {
            return null;
        }

        JToken current = source;
        foreach (var segment in segments)
        {
            if (current is not JObject obj || !obj.TryGetValue(segment, StringComparison.OrdinalIgnoreCase, out current))
            {
                return null;
            }
        }

        return current;
    }

    /// <summary>
    /// Counts as missing: no token, JSON null or undefined, a whitespace-only string, or an empty
    /// array. False, 0 and an empty object count as present.
    /// </summary>
    private static bool IsMissing(JToken token)
    {
        if (token == null)
        {
            return true;
        }

        if (token.Type == JTokenType.Null || token.Type == JTokenType.Undefined)
        {
            return true;
        }

        if (token.Type == JTokenType.String)
        {
            return string.IsNullOrWhiteSpace(token.Value<string>());
        }

        if (token.Type == JTokenType.Array)
        {
            return !token.HasValues;
        }

        return false;
    }

    private static bool TryGetDecimal(JToken token, out decimal value)
    {
        // A number outside the decimal range, such as 1e30, fails through the caught
        // OverflowException.
        if (token.Type == JTokenType.Integer || token.Type == JTokenType.Float)
        {
            try
            {
                value = (decimal)token;
                return true;
            }
            catch (OverflowException)
            {
                value = 0;
                return false;
            }
        }

        var text = TokenToString(token);
        // NumberStyles.Any also accepts thousands separators, exponents and parentheses, so
        // "1,234.5" and "(5)" (which parses as -5) both count as numbers. A boolean renders as
        // "True" and fails.
        return decimal.TryParse(text, NumberStyles.Any, CultureInfo.InvariantCulture, out value);
    }

    private static bool TryGetLong(JToken token, out long value)
    {
        if (token.Type == JTokenType.Integer)
        {
            try
            {
                value = (long)token;
                return true;
            }
            catch (OverflowException)
            {
                value = 0;
                return false;
            }
        }

        var text = TokenToString(token);
        // With NumberStyles.Any, text like "12.0" passes (its fraction is zero) and "12.5" fails; integer JSON tokens pass within the long range.
        return long.TryParse(text, NumberStyles.Any, CultureInfo.InvariantCulture, out value);
    }

    private static bool TryGetBoolean(JToken token, out bool value)
    {
        if (token.Type == JTokenType.Boolean)
        {
            value = token.Value<bool>();
            return true;
        }

        var text = TokenToString(token);
        // bool.TryParse accepts "true" or "FALSE" in any case, but "1" and "yes" fail.
        return bool.TryParse(text, out value);
    }

    private static bool TryGetDate(JToken token, out DateTime value)
    {
        if (token.Type == JTokenType.Date)
        {
            value = token.Value<DateTime>();
            return true;
        }

        var text = TokenToString(token) ?? string.Empty;
        // Text is tried with invariant rules first and then with the server's current culture. A
        // day-first string can therefore fail the invariant month-first parse yet pass on a
        // day-first server.
        return DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out value)
            || DateTime.TryParse(text, CultureInfo.CurrentCulture, DateTimeStyles.AssumeLocal, out value);
    }

    /// <summary>
    /// Strings are returned raw and other primitives are formatted with invariant culture, so 1.5
    /// becomes "1.5". A boolean becomes "True", and objects and arrays become compact JSON.
    /// </summary>
    private static string TokenToString(JToken token)
    {
        if (token == null || token.Type == JTokenType.Null || token.Type == JTokenType.Undefined)
        {
            return null;
        }

        if (token is JValue value && value.Type == JTokenType.String)
        {
            return value.Value<string>();
        }

        if (token is JValue jv)
        {
            return jv.Value is IFormattable f
                ? f.ToString(null, CultureInfo.InvariantCulture)
                : jv.Value?.ToString();
        }

        return JsonConvert.SerializeObject(token);
    }

    private static void AddError(FormioValidationResult result, string key, string message)
    {
        result.Errors.Add(new ValidationError
        {
            Key = key,
            Message = message
        });
    }
}
