using System;

namespace ModestTree.Util
{
    /// <summary>
    /// Guids in their short form: the 16 bytes in URL-safe base64 without padding (22 characters),
    /// as project short codes and keys in URLs use them.
    /// </summary>
    public static class GuidUtil
    {
        public static string EncodeShortGuid(Guid guid)
        {
            return Convert.ToBase64String(guid.ToByteArray()).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }

        /// <summary>
        /// Reads a guid written either in its short form or in any form Guid.TryParse takes.
        /// </summary>
        public static bool TryParseGuid(string text, out Guid guid)
        {
            guid = Guid.Empty;

            if (string.IsNullOrEmpty(text))
            {
                return false;
            }

            if (Guid.TryParse(text, out guid))
            {
                return true;
            }

            if (text.Length != 22)
            {
                return false;
            }

            var bytes = new byte[16];

            if (!Convert.TryFromBase64String(text.Replace('-', '+').Replace('_', '/') + "==", bytes, out var written) || written != 16)
            {
                return false;
            }

            guid = new Guid(bytes);
            return true;
        }
    }
}
