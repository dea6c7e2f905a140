/*
 * Carries the Guid of the asset whose handling failed alongside the message, optionally wrapping
 * the underlying exception.
 */
using System;

namespace ModestTree.Mellevo
{
    public class AssetManagerException : Exception
    {
        public readonly Guid AssetKey;

        public AssetManagerException(Guid assetKey, string message) :
            base(message)
        {
            AssetKey = assetKey;
        }

        public AssetManagerException(Guid assetKey, string message, Exception innerException) :
            base(message, innerException)
        {
            AssetKey = assetKey;
        }

        public override string ToString()
        {
            // Puts the asset key between the message and the stack trace; the inner exception is
            // not part of this text.
            return string.Format("Message: {0}, Asset Id: {1}\nStack Trace: {2}", Message, AssetKey, StackTrace);
        }
    }
}
