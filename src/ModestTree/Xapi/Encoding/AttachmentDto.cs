/*
 * Holds the JSON metadata for one attachment: usage type, display and description language maps,
 * content type, length, hash and file location. It keeps no attachment content itself.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace ModestTree.Xapi.Encoding
{
    [Serializable]
    public class AttachmentDto
    {
        [JsonProperty("usageType", NullValueHandling = NullValueHandling.Ignore)]
        public string UsageType
        {
            get;
            set;
        }

        [JsonProperty("display", NullValueHandling = NullValueHandling.Ignore)]
        public Dictionary<string, string> LocalDisplay
        {
            get;
            set;
        }


        [JsonProperty("description", NullValueHandling = NullValueHandling.Ignore)]
        public Dictionary<string, string> LocalDescription
        {
            get;
            set;
        }


        [JsonProperty("contentType", NullValueHandling = NullValueHandling.Ignore)]
        public string ContentType
        {
            get;
            set;
        }


        /// <summary>
        /// Nullable so an unknown length is omitted, while a length of 0 is still written, because
        /// only null is skipped.
        /// </summary>
        [JsonProperty("length", NullValueHandling = NullValueHandling.Ignore)]
        public int? Length
        {
            get;
            set;
        }


        /// <summary>
        /// Kept as the text found under the "sha2" key; no hash is computed or compared here.
        /// </summary>
        [JsonProperty("sha2", NullValueHandling = NullValueHandling.Ignore)]
        public string Sha2
        {
            get;
            set;
        }


        [JsonProperty("fileUrl", NullValueHandling = NullValueHandling.Ignore)]
        public string FileUrl
        {
            get;
            set;
        }

        // Constructor for json serialization
        [JsonConstructor]
        public AttachmentDto()
        {
        }
    }
}
