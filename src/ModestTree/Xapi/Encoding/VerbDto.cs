/*
 * Describes a statement's verb: its identifier plus its display text.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace ModestTree.Xapi.Encoding
{
    [Serializable]
    public class VerbDto
    {
        [JsonProperty("id", NullValueHandling = NullValueHandling.Ignore)]
        public string Id { get; set; }

        /// <summary>
        /// Maps language tags to the verb's display text, matching the xAPI "display" language map.
        /// </summary>
        [JsonProperty("display", NullValueHandling = NullValueHandling.Ignore)]
        public Dictionary<string, string> LocalDisplay { get; set; }

        [JsonConstructor]
        public VerbDto()
        {
        }
    }
}
