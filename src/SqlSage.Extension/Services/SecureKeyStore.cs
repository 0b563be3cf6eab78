using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace SqlSage.Extension
{
    /// <summary>The user's Anthropic API key, kept DPAPI-protected for the current Windows user in
    /// anthropic.key under %LOCALAPPDATA%\SqlSage (or the given folder); never stored as plain text.</summary>
    public sealed class SecureKeyStore
    {
        /// <summary>
        /// The entropy is part of the protection: a blob only unprotects with the same bytes, so
        /// changing this string makes existing key files load as null.
        /// </summary>
        private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("SqlSage.AnthropicApiKey");
        private readonly string _path;

        public SecureKeyStore(string folder = null)
        {
            folder = folder ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SqlSage");
            _path = Path.Combine(folder, "anthropic.key");
        }

        /// <summary>
        /// Only checks that the file exists; a file that can no longer be unprotected still reports
        /// true.
        /// </summary>
        public bool HasKey => File.Exists(_path);

        public void Save(string key)
        {
            if (string.IsNullOrWhiteSpace(key)) throw new ArgumentException("The API key is empty.", nameof(key));
            // Trimmed before sealing, so whitespace or newlines pasted with the key are not
            // stored.
            byte[] sealedKey = ProtectedData.Protect(Encoding.UTF8.GetBytes(key.Trim()), Entropy, DataProtectionScope.CurrentUser);
            Directory.CreateDirectory(Path.GetDirectoryName(_path));
            File.WriteAllBytes(_path, sealedKey);
        }

        /// <summary>The key, or null when none is saved or it can't be unprotected (another user or machine).</summary>
        public string Load()
        {
            try
            {
                return HasKey ? Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(_path), Entropy, DataProtectionScope.CurrentUser)) : null;
            }
            catch (CryptographicException)
            {
                // Only unprotect failures map to null; I/O errors reading the file still reach the
                // caller.
                return null;
            }
        }

        public void Clear()
        {
            if (HasKey) File.Delete(_path);
        }
    }
}
