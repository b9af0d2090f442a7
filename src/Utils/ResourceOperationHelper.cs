/*
 * Converts a field's default-value string into a JSON token. A few fixed tokens are replaced by a
 * value generated at call time, and any other text is converted according to the field type.
 */
using System.Globalization;
using Abp;
using Bpm.Common;
using Newtonsoft.Json.Linq;

namespace Bpm.DynamicQL.Utils;
public static class ResourceOperationHelper
{
    public static JToken ParseDefaultValue(string type, string value)
    {
        // A token match wins over the type, so "@now()" yields the current UTC time even for a
        // number field. Other text falls to the type switch: "number" and "currency" parse with
        // the invariant culture, so "1.5" becomes 1.5 whatever the server locale. "checkbox"
        // accepts only true/false text in any case, and every other type keeps the raw string.
        switch (value)
        {
            case "@now()":
                return DateTime.UtcNow;
            case "@rfid()":
                var rGuid = SequentialGuidGenerator.Instance.Create(SequentialGuidGenerator.SequentialGuidDatabaseType.PostgreSql);
                return HashGenerator.GenerateHash(rGuid.ToString());
            case "@uuid()":
                var uGuid = SequentialGuidGenerator.Instance.Create(SequentialGuidGenerator.SequentialGuidDatabaseType.PostgreSql);
                return uGuid.ToString();
            case "@random()":
                var random = new Random();
                // The upper bound is exclusive, so the value falls in 0 to 999.
                return random.Next(0, 1000);
            case "@guid()":
                var guid = Guid.NewGuid();
                return guid.ToString();
            default:
                return type switch
                {
                    "number" or "currency" => double.Parse(value, CultureInfo.InvariantCulture),
                    "checkbox" => bool.Parse(value),
                    _ => value,
                };
        }
    }
}
