using System;
using System.Security.Cryptography;
using System.Text;

namespace Plugin.App.Extensions
{
    public static class StringExtensions
    {
        /// <summary>
        /// Возвращает SHA-256 хеш строки в формате hex (заглавные буквы без разделителей)
        /// </summary>
        public static string ToSha256Hash(this string value)
        {
            if (value == null)
            {
                throw new ArgumentNullException(nameof(value));
            }

            using var sha256 = SHA256.Create();
            // UTF-8 bytes are hashed, so the same text always gives the same digest.
            var bytes = Encoding.UTF8.GetBytes(value);
            // BitConverter gives pairs like "AB-CD". Removing the hyphens leaves 64 uppercase hex
            // characters for the 32-byte digest.
            return BitConverter.ToString(sha256.ComputeHash(bytes))
                .Replace("-", string.Empty);
        }
    }
}
