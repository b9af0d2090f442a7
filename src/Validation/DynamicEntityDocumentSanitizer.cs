/*
 * Removes every top-level property whose name matches one of a fixed set of record bookkeeping
 * columns, ignoring case, and leaves nested objects untouched.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace Bpm.DynamicQL.Validation;

public static class DynamicEntityDocumentSanitizer
{
    /// <summary>
    /// The set ignores case, so "ID" or "tenantid" are removed too, and the duplicate "id"/"Id"
    /// entries have no effect.
    /// </summary>
    private static readonly HashSet<string> StaticColumns = new(
        new[]
        {
            "id",
            "Id",
            "TenantId",
            "CreatorUserId",
            "CreationTime",
            "LastModifierUserId",
            "LastModificationTime",
            "DeleterUserId",
            "DeletionTime",
            "IsDeleted",
            "DynamicEntityDefinitionId",
            "OrganizationUnitId"
        },
        StringComparer.OrdinalIgnoreCase);

    public static JObject Sanitize(JObject document)
    {
        // A null document becomes a new empty object that Sanitize returns, but
        // RemoveStaticColumns discards that object.
        if (document == null)
        {
            document = new JObject();
        }

        // The ToArray snapshot lets properties be removed inside the loop without changing the
        // live collection being enumerated.
        foreach (var property in document.Properties().ToArray())
        {
            if (StaticColumns.Contains(property.Name))
            {
                property.Remove();
            }
        }

        return document;
    }

    public static void RemoveStaticColumns(JObject document)
    {
        _ = Sanitize(document);
    }
}
