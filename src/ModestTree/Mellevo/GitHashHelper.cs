/*
 * Computes the hash Git gives a blob: SHA-1 over the header "blob <byte count>\0" followed by the
 * data, returned as 40 lowercase hex characters.
 */
using System;
using ModestTree.Util.Debugging;
using UnityEngine;
using System.Security.Cryptography;
using System.Text;

namespace ModestTree.Mellevo
{
    public static class GitHashHelper
    {
        public static string ComputeSha1Hash(byte[] data)
        {
            using (var sha1Hash = new SHA1CryptoServiceProvider())
            {
                var header = System.Text.Encoding.UTF8.GetBytes(
                    string.Format("blob {0}\0", data.Length));

                // The header must be hashed before the data. For 3 bytes of data, the header is
                // "blob 3" plus a NUL.
                sha1Hash.TransformBlock(header, 0, header.Length, header, 0);
                sha1Hash.TransformFinalBlock(data, 0, data.Length);

                // Convert the byte array to string format
                var sBuilder = new StringBuilder();
                foreach (var b in sha1Hash.Hash)
                {
                    sBuilder.Append(b.ToString("x2"));
                }

                return sBuilder.ToString();
            }
        }
    }
}
