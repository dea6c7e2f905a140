using System;
using ChainOfTrust.Models;
using ChainOfTrust.Util;
using Newtonsoft.Json;

namespace ChainOfTrust
{
	/// <summary>
	/// Trust chain items to be deposited on the trust chain
	/// </summary>
	public sealed class TrustChainOrigin
	{
        /// <summary>
        /// Classification for the data model
        /// </summary>
        public Classifications Classification { get; set; }
        /// <summary>
        /// Data items together with payload and checksum
        /// </summary>
        public TrustChainData Data { get; set; }
        /// <summary>
        /// Previous signature in chain
        /// </summary>
        public string PreviousSignature { get; set; }
        /// <summary>
        /// <see cref="Data"/> checksum
        /// </summary>
        public string SelfSignature { get; set; }
    }

    /// <summary>
    /// Data container for trust chain items.
    /// </summary>
    public sealed class TrustChainItem
    {
        /// <summary>
        /// Classification for the data model
        /// </summary>
        public Classifications Classification { get; set; }
        /// <summary>
        /// Data items together with payload and checksum
        /// </summary>
        public TrustChainData Data { get; set; }
        /// <summary>
        /// Previous signature in chain
        /// </summary>
        public string PreviousSignature { get; set; }
        /// <summary>
        /// <see cref="Data"/> checksum
        /// </summary>
        public string SelfSignature { get; set; }
        /// <summary>
        /// Creation date
        /// </summary>
        public DateTime CreationDate { get; set; }

        /// <summary>
        /// ReferenceField: <i>Optional</i><br/>
        /// A reference to the previous item.<br/>
        /// This property will not be serialized during hashing
        /// and is simply a developer friendly way of navigating items offline.
        /// </summary>
        [JsonIgnore]
        public TrustChainItem PreviousItem { get; set; }
        
        /// <summary>
        /// Maps both kinds of slash to '-', so base64 signature text can be used where slashes
        /// would split a path or key. Two signatures that differ only by '/' versus '\' give the
        /// same result. Throws on a null signature.
        /// </summary>
        public string SanitizeSignature(string sig)
        {
            // Only slashes are replaced; '+' and '=' padding from base64 stay as they are.
            return sig.Replace('\\', '-').Replace('/', '-');
        }
    }

    /// <summary>
    /// Data container for trust chain items.
    /// </summary>
    public sealed class TrustChainData
    {
        /// <summary>
        /// Raw payload bytes, which TrustChainUtil.SerializeData fills with UTF-8 JSON and
        /// DeserializeData reads back.
        /// </summary>
        public byte[] Payload { get; set; }
    }
}
