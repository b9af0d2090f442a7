/*
 * Acts as an order-100 record checker. It compiles the schema into rules once per distinct schema
 * text and applies field validation. Only when that passes does it enforce unique fields,
 * comparing the document's value with every other non-deleted record of the same definition and
 * tenant.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Abp.Dependency;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json.Linq;

namespace Bpm.DynamicQL.Validation;

public sealed class FormioDynamicEntityRecordChecker : IDynamicEntityRecordChecker, ITransientDependency
{
    /// <summary>
    /// The cache is static and shared by all instances, and entries are never evicted. A null
    /// Schema maps to the empty key, so every such context reuses rules compiled from the first
    /// one's ParsedSchema.
    /// </summary>
    private static readonly ConcurrentDictionary<string, IReadOnlyList<ValidationRule>> RuleCache
        = new(StringComparer.Ordinal);

    public int Order => 100;

    public async Task CheckAsync(DynamicEntityValidationContext context, DynamicEntityValidationResult result)
    {
        var rules = RuleCache.GetOrAdd(context.Schema ?? string.Empty, _ => FormioSchemaCompiler.Compile(context.ParsedSchema));
        var validationResult = FormioDocumentValidator.Validate(context.Document, rules);
        foreach (var error in validationResult.Errors)
        {
            result.Errors.Add(error);
        }

        // Any field error skips the uniqueness checks, which are the ones that query the database.
        if (!validationResult.IsValid)
        {
            return;
        }

        foreach (var uniqueRule in rules.Where(x => x.Unique))
        {
            if (!TryGetValue(context.Document, uniqueRule.Key, out var token))
            {
                continue;
            }

            var normalizedValue = NormalizeToken(token);
            // Blank values are never checked, so many records may leave a unique field empty.
            if (string.IsNullOrWhiteSpace(normalizedValue))
            {
                continue;
            }

            // Values live inside JSON documents, so every candidate record is loaded and compared
            // in memory, once per unique rule. Excluding the entity's own Id keeps an update from
            // clashing with itself.
            var entities = await context.DbContext.DynamicEntities
                .AsNoTracking()
                .Where(x => x.DynamicEntityDefinitionId == context.DynamicEntityDefinitionId)
                .Where(x => !x.IsDeleted)
                .Where(x => x.Id != context.Entity.Id)
                .Where(x => x.TenantId == context.TenantId)
                .ToListAsync();

            var duplicated = entities.Any(x => IsSameValue(
                x.Document,
                uniqueRule.Key,
                normalizedValue));

            if (duplicated)
            {
                result.Errors.Add(new ValidationError
                {
                    Key = uniqueRule.Key,
                    Message = (uniqueRule.Label ?? uniqueRule.Key) + " must be unique."
                });
            }
        }
    }

    /// <summary>
    /// Resolves keys the same way as the document validator: an exact key ignoring case first, then
    /// a dotted path.
    /// </summary>
    private static bool TryGetValue(JObject document, string key, out JToken token)
    {
        token = null;
        if (document.TryGetValue(key, StringComparison.OrdinalIgnoreCase, out token))
        {
            return true;
        }

        var segments = key.Split('.', StringSplitOptions.RemoveEmptyEntries);
        if (segments.Length == 0)
        {
            return false;
        }

        JToken current = document;
        foreach (var segment in segments)
        {
            if (current is not JObject obj || !obj.TryGetValue(segment, StringComparison.OrdinalIgnoreCase, out current))
            {
                return false;
            }
        }

        token = current;
        return true;
    }

    private static bool IsSameValue(JObject candidate, string key, string normalizedValue)
    {
        return TryGetValue(candidate, key, out var token) && NormalizeToken(token) == normalizedValue;
    }

    /// <summary>
    /// Strings are trimmed but keep their case, so " ABC " equals "ABC" but not "abc". Other values
    /// compare as compact JSON, so the number 5 and the string "5" clash, while 5.0 and 5 do not.
    /// </summary>
    private static string NormalizeToken(JToken token)
    {
        if (token == null || token.Type == JTokenType.Null || token.Type == JTokenType.Undefined)
        {
            return string.Empty;
        }

        return token.Type == JTokenType.String
            ? token.Value<string>()?.Trim() ?? string.Empty
            : token.ToString(Newtonsoft.Json.Formatting.None).Trim();
    }
}
