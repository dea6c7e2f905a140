/*
 * Exception for file I/O failures that can carry the Guid of the asset involved.
 */
using System;

namespace ModestTree.Mellevo
{
    public class FileIoException : Exception
    {
        /// <summary>
        /// Stays Guid.Empty when a constructor without an asset key is used.
        /// </summary>
        public readonly Guid AssetKey;

        public FileIoException(string message)
            : base(message)
        {
        }

        public FileIoException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        public FileIoException(string message, Guid assetKey)
            : base(message)
        {
            AssetKey = assetKey;
        }

        public FileIoException(string message, Guid assetKey, Exception innerException)
            : base(message, innerException)
        {
            AssetKey = assetKey;
        }
    }
}
