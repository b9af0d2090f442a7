/*
 * Carries everything a record checker needs for one validation pass: the entity and its definition
 * id, the schema text and its parsed form, the incoming and existing documents, the database
 * context, and tenant and user ids.
 */
using System.Collections.Generic;
using Bpm.EntityFrameworkCore;
using Bpm.Resource;
using Newtonsoft.Json.Linq;

namespace Bpm.DynamicQL.Validation;

public sealed class DynamicEntityValidationContext
{
    public required DynamicEntity Entity { get; init; }
    public string ResourceKey { get; init; }
    public required int DynamicEntityDefinitionId { get; init; }
    /// <summary>
    /// The Formio checker keys its rule cache on this text but compiles from ParsedSchema, so both
    /// must describe the same schema.
    /// </summary>
    public required string Schema { get; init; }
    public required JObject Document { get; init; }
    public JObject ExistingDocument { get; init; }
    public required IDictionary<string, SchemaInfo> ParsedSchema { get; init; }
    public required BpmDbContext DbContext { get; init; }
    public int? TenantId { get; init; }
    public long? CurrentUserId { get; init; }
    public bool IsCreate { get; init; }
}
