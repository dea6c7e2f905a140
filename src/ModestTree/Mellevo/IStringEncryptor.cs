/*
 * Contract for reversible string encryption; TripleDESStringEncryptor's TryDecrypt returns null on
 * failure.
 */
using System.Security.Cryptography;
using UnityEngine;
using UnityEngine.Assertions;

namespace ModestTree.Mellevo
{
    public interface IStringEncryptor
    {
        string Encrypt(string plainText);
        string TryDecrypt(string encryptedText);
    }
}
