using System.Security.Cryptography;
using System.Text;
using Abp.Dependency;
using Bpm.Configuration;

namespace Bpm.Cryptography
{
    /// <summary>
    /// Encrypts field values with AES-256 (CBC, a random IV per value). The key is the SHA-256 of
    /// the setting Encryption:Key. Output: "ENC:" + Base64(IV + cipher text).
    /// </summary>
    public class EncryptionManager : ITransientDependency
    {
        public const string Prefix = "ENC:";
        private const int IvSize = 16;
        private readonly byte[] _key;

        public EncryptionManager(IAppConfigurationAccessor appConfigurationAccessor)
        {
            var passphrase = appConfigurationAccessor.Configuration["Encryption:Key"];
            if (string.IsNullOrEmpty(passphrase))
            {
                throw new InvalidOperationException("The setting Encryption:Key is missing.");
            }

            _key = SHA256.HashData(Encoding.UTF8.GetBytes(passphrase));
        }

        public string Encrypt(string value)
        {
            using var aes = Aes.Create();
            aes.Key = _key;
            aes.GenerateIV();
            var cipherText = aes.EncryptCbc(Encoding.UTF8.GetBytes(value ?? string.Empty), aes.IV);
            return Prefix + Convert.ToBase64String(aes.IV.Concat(cipherText).ToArray());
        }

        /// <summary>
        /// True for text this manager produced: the prefix, then Base64 of an IV and whole blocks.
        /// </summary>
        public static bool IsEncrypted(string value)
        {
            if (string.IsNullOrEmpty(value) || !value.StartsWith(Prefix, StringComparison.Ordinal))
            {
                return false;
            }

            var payload = value.Substring(Prefix.Length);
            var buffer = new byte[payload.Length];
            return Convert.TryFromBase64String(payload, buffer, out var length)
                   && length > IvSize
                   && length % IvSize == 0;
        }
    }
}
