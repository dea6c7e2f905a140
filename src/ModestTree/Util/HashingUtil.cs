using System.Security.Cryptography;
using System.Text;

namespace ModestTree.Util
{
    public static class HashingUtil
    {
        /// <summary>
        /// The SHA-256 digest of the text's UTF-8 bytes, as lower-case hex with the high nibble
        /// first.
        /// </summary>
        public static string Sha256Hash(string text)
        {
            var hash = SHA256.HashData(Encoding.UTF8.GetBytes(text ?? ""));
            var result = new StringBuilder(hash.Length * 2);

            foreach (var value in hash)
            {
                result.Append(value.ToString("x2"));
            }

            return result.ToString();
        }
    }
}
