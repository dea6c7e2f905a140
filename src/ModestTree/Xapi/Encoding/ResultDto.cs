/*
 * Maps a result and its nested score to JSON. Numeric and boolean members are nullable, so an
 * unset value is omitted while false or zero is still written. For example, Success = false
 * serializes as "success": false, but Success = null drops the key.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace ModestTree.Xapi.Encoding
{
    [Serializable]
    public class ResultDto
    {
        [JsonProperty("score", NullValueHandling = NullValueHandling.Ignore)]
        public ScoreDto Score
        {
            get;
            set;
        }

        [JsonProperty("success", NullValueHandling = NullValueHandling.Ignore)]
        public bool? Success
        {
            get;
            set;
        }

        [JsonProperty("completion", NullValueHandling = NullValueHandling.Ignore)]
        public bool? Completion
        {
            get;
            set;
        }

        [JsonProperty("response", NullValueHandling = NullValueHandling.Ignore)]
        public string Response
        {
            get;
            set;
        }

        /// <summary>
        /// The duration stays as its JSON text and is not parsed into a time span here.
        /// </summary>
        [JsonProperty("duration", NullValueHandling = NullValueHandling.Ignore)]
        public string DurationString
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
        public ResultDto() { }
    }

    [Serializable]
    public class ScoreDto
    {
        /// <summary>
        /// Stored as float, so a JSON number such as 0.1 is rounded to the nearest single-precision
        /// value on read.
        /// </summary>
        [JsonProperty("scaled", NullValueHandling = NullValueHandling.Ignore)]
        public float? Scaled
        {
            get;
            set;
        }

        [JsonProperty("raw", NullValueHandling = NullValueHandling.Ignore)]
        public float? Raw
        {
            get;
            set;
        }

        [JsonProperty("min", NullValueHandling = NullValueHandling.Ignore)]
        public float? Min
        {
            get;
            set;
        }

        /// <summary>
        /// Min and Max are stored independently, and nothing here keeps Raw between them or Scaled
        /// within any range.
        /// </summary>
        [JsonProperty("max", NullValueHandling = NullValueHandling.Ignore)]
        public float? Max
        {
            get;
            set;
        }

        [JsonConstructor]
        public ScoreDto() { }
    }
}
