/*
 * Encrypts strings to Base64 text and back with TripleDES, using one provider and a fixed key and
 * IV held for the object's lifetime. Each call asks the provider for a fresh encryptor or
 * decryptor and writes through a CryptoStream into memory. Encryption takes UTF-8 bytes to Base64,
 * and decryption reverses those steps.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using ModestTree.Util;

namespace ModestTree.Common
{
    public class TripleDESStringEncryptor : IStringEncryptor
    {
        readonly byte[] _key;
        readonly byte[] _iv;
        readonly TripleDESCryptoServiceProvider _provider;

        public TripleDESStringEncryptor()
        {
            _key = Encoding.ASCII.GetBytes("REPLACE_WITH_24_CHAR_KEY");
            _iv = Encoding.ASCII.GetBytes("PLACE_IV");
            _provider = new TripleDESCryptoServiceProvider();
        }

        public string Encrypt(string plainText)
        {
            return Transform1(plainText, _provider.CreateEncryptor(_key, _iv));
        }

        /// <summary>
        /// Any failure, such as input that is not Base64 or whose padding does not decrypt, is
        /// logged and turned into null, so callers must check for null. Encrypt has no such guard
        /// and lets exceptions through.
        /// </summary>
        public string TryDecrypt(string encryptedText)
        {
            try
            {
                return Transform2(encryptedText, _provider.CreateDecryptor(_key, _iv));
            }
            catch (System.Exception e)
            {
                Log.ErrorException("Failed to decrypt string", e);
                return null;
            }
        }

        string ConvertToBase64(byte[] binaryData)
        {
            return System.Convert.ToBase64String(binaryData);
        }

        byte[] ConvertFromBase64(string base64Str)
        {
            return System.Convert.FromBase64String(base64Str);
        }

        string Transform1(string text, ICryptoTransform transform)
        {
            Assert.IsNotNull(text);

            using (var stream = new MemoryStream())
            using (var cryptoStream = new CryptoStream(stream, transform, CryptoStreamMode.Write))
            {
                var buffer = Encoding.UTF8.GetBytes(text);
                cryptoStream.Write(buffer, 0, buffer.Length);
                // FlushFinalBlock writes the padded last block; without it the tail of the input
                // would be missing from the stream. With the provider's default PKCS7 padding,
                // "hi" (2 bytes) pads to one 8-byte block, which encodes as 12 Base64 characters.
                cryptoStream.FlushFinalBlock();
                return ConvertToBase64(stream.ToArray());
            }
        }

        private string Transform2(string text, ICryptoTransform transform)
        {
            Assert.IsNotNull(text);

            using (var stream = new MemoryStream())
            using (var cryptoStream = new CryptoStream(stream, transform, CryptoStreamMode.Write))
            {
                var buffer = ConvertFromBase64(text);
                cryptoStream.Write(buffer, 0, buffer.Length);
                cryptoStream.FlushFinalBlock();
                return Encoding.UTF8.GetString(stream.ToArray());
            }
        }
    }
}
