/*
 * Holds one error report's message, full log, product, platform and version as settable string
 * properties, each marked Preserve like the class itself.
 */
using System;

using ModestTree.Util;

namespace ModestTree.Mellevo
{
    [Preserve]
    public class UnityErrorReport
    {
        [Preserve]
        public string Message
        {
            get;
            set;
        }

        [Preserve]
        public string FullLog
        {
            get;
            set;
        }

        [Preserve]
        public string Product
        {
            get;
            set;
        }

        [Preserve]
        public string Platform
        {
            get;
            set;
        }

        [Preserve]
        public string Version
        {
            get;
            set;
        }
    }
}
