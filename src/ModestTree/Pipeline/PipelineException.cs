/*
 * Exception for pipeline errors that can carry the Guid of a related asset; the constructors pair
 * a message with an optional asset key and an optional inner exception.
 */
using System;

namespace ModestTree.Pipeline
{
    public class PipelineException : Exception
    {
        /// <summary>
        /// Null when a constructor without a key was used; being readonly, it is set only during
        /// construction.
        /// </summary>
        public readonly Guid? AssetKey;

        public PipelineException(string message) : base(message)
        {
        }

        public PipelineException(string message, Guid? referenceAssetKey) : base(message)
        {
            AssetKey = referenceAssetKey;
        }

        public PipelineException(string message, Exception innerException) : base(message, innerException)
        {
        }

        public PipelineException(string message, Guid? referenceAssetKey, Exception innerException) : base(message, innerException)
        {
            AssetKey = referenceAssetKey;
        }
    }
}
