using System.Collections.Generic;

namespace ChainOfTrust.Models
{
    /// <summary>
    /// Groups open and grant items to be sent together; either list may be null when it is missing
    /// from the JSON.
    /// </summary>
    public class SendTrustChainItemModel
    {
        /// <summary>
        /// Open items list
        /// </summary>
        public List<TrustChainItem> OpenItems { get; set; }

        /// <summary>
        /// Grant items list
        /// </summary>
        public List<TrustChainItem> GrantItems { get; set; }
    }
}
