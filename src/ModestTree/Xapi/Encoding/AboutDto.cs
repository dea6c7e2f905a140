/*
 * Carries the JSON shape with a "version" list and an "extensions" object; Json.NET builds it
 * through the empty constructor, then fills each property present in the input.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace ModestTree.Xapi.Encoding
{
    [Serializable]
    public class AboutDto
    {
        [JsonProperty("version", NullValueHandling = NullValueHandling.Ignore)]
        public List<string> Versions
        {
            get;
            set;
        }

        [JsonProperty("extensions", NullValueHandling = NullValueHandling.Ignore)]
        public Dictionary<string, object> Extensions
        {
            get;
            set;
        }

        [JsonConstructor]
        public AboutDto()
        {
        }
    }
}
