using System;

namespace ModestTree.Dalrelor
{
    public static class MgDelegateExtensions
    {
        /// <summary>
        /// Warns when handlers are still subscribed to an event whose owner goes away.
        /// </summary>
        public static void WarnIfNonEmpty(this Delegate handlers, string message)
        {
            if (handlers != null)
                Log.Warn(message);
        }
    }
}
