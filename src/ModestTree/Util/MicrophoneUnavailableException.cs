using System;

namespace ModestTree.Util
{
    /// <summary>
    /// A microphone could not be started (for example another program holds it).
    /// </summary>
    public class MicrophoneUnavailableException : Exception
    {
        public MicrophoneUnavailableException(string message)
            : base(message)
        {
        }
    }
}
