using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Bpm.Common
{
    public static class HashGenerator
    {
        /// <summary>
        /// SHA-256 of the document's compact JSON, as lower-case hex.
        /// </summary>
        public static string GenerateSha256Hash(JObject document)
        {
            return GenerateHash(document?.ToString(Formatting.None) ?? string.Empty);
        }

        /// <summary>
        /// SHA-256 of the UTF-8 text, as lower-case hex.
        /// </summary>
        public static string GenerateHash(string value)
        {
            return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value ?? string.Empty))).ToLowerInvariant();
        }
    }
}
