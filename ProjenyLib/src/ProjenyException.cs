using System;

namespace ProjenyLib
{
    // Will be thrown when user config is wrong in the system
    // Or if a path does not exist, etc.
    public class ProjenyException : Exception
    {
        /// <summary>
        /// Thrown for user configuration problems, such as missing paths or invalid settings.
        /// </summary>
        public ProjenyException()
        {
        }

        public ProjenyException(string message) : base(message)
        {
        }

        public ProjenyException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }
}
