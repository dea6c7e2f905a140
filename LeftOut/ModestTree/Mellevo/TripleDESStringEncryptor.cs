/*
 * Encrypts strings with Triple DES under a key and IV fixed in the constructor, and reverses that.
 * Encrypt runs UTF-8 bytes through an encryptor into a memory stream and returns Base64.
 * TryDecrypt decodes the Base64, runs the bytes through a decryptor and reads UTF-8 back.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using ModestTree;
using ModestTree.Mellevo;

namespace ModestTree.Mellevo
{
    public class TripleDESStringEncryptor : IStringEncryptor
    {
        private byte[] _key;
        private byte[] _iv;
        private TripleDESCryptoServiceProvider _provider;

        public TripleDESStringEncryptor()
        {
            // Triple DES needs a 24-byte key and an 8-byte IV, so these ASCII strings must keep
            // exactly those lengths.
            _key = Encoding.ASCII.GetBytes("KEY_PLACEHOLDER_24_BYTES");
            _iv = Encoding.ASCII.GetBytes("IV_PLCHD");
            _provider = new TripleDESCryptoServiceProvider();
        }

        public string Encrypt(string plainText)
        {
            return Transform(plainText, _provider.CreateEncryptor(_key, _iv));
        }

        /// <summary>
        /// Failures such as text that is not Base64 or does not decrypt cleanly are logged and
        /// become null, so callers must check for null; Encrypt has no such catch.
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

        string Transform(string text, ICryptoTransform transform)
        {
            Assert.IsNotNull(text);

            using (var stream = new MemoryStream())
            using (var cs = new CryptoStream(stream, transform, CryptoStreamMode.Write))
            {
                var binaryData = Encoding.UTF8.GetBytes(text);
                cs.Write(binaryData, 0, binaryData.Length);
                // Writes the padded last block; without it the output would lack its final bytes.
                cs.FlushFinalBlock();

                return ConvertToBase64(stream.ToArray());
            }
        }

        string Transform2(string text, ICryptoTransform transform)
        {
            Assert.IsNotNull(text);

            using (var stream = new MemoryStream())
            using (var cs = new CryptoStream(stream, transform, CryptoStreamMode.Write))
            {
                var binaryData = ConvertFromBase64(text);
                cs.Write(binaryData, 0, binaryData.Length);
                cs.FlushFinalBlock();

                return Encoding.UTF8.GetString(stream.ToArray());
            }
        }
    }
}
