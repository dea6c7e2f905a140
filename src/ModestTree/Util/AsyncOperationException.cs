/*
 * Exception subclass with no added state; both constructors pass the message, and optionally a
 * wrapped cause, straight to Exception.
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
