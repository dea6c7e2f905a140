/*
 * Exception that carries a message and, through the second constructor, the inner exception that
 * caused the failure.
 */
using System;

namespace ModestTree.Util
{
    public class AsyncOperationException : Exception
    {
        public AsyncOperationException(string message)
            : base(message)
        {
        }

        public AsyncOperationException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
