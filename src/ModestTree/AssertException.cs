using System;

namespace ModestTree
{
    /// <summary>
    /// Thrown when a condition that the code relies on does not hold (see Assert).
    /// </summary>
    public class AssertException : Exception
    {
        public AssertException(string message)
            : base(message)
        {
        }
    }
}
