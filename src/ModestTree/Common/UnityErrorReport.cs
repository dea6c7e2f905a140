/*
 * Holds one error report as five settable string properties (message, full log, product, platform
 * and version), with no logic of its own.
 */
using ModestTree.Util;

namespace ModestTree.Common
{
    [Preserve]
    public class UnityErrorReport
    {
        [Preserve]
        public string Message
        {
            get; set;
        }
        /// <summary>
        /// Nothing here fills, links or checks these properties, so each one can hold any string,
        /// including null.
        /// </summary>
        [Preserve]
        public string FullLog
        {
            get; set;
        }
        [Preserve]
        public string Product
        {
            get; set;
        }
        [Preserve]
        public string Platform
        {
            get; set;
        }
        [Preserve]
        public string Version
        {
            get; set;
        }
    }
}
