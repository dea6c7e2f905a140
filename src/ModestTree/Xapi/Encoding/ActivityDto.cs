/*
 * Describes an activity as JSON. ActivityDto adds an "id" and an optional "definition" to the
 * inherited "objectType". ActivityMetaDataDto holds the definition's language maps, interaction
 * details and extensions, with InteractionComponentDto as the element type of its five component
 * lists. Every property uses NullValueHandling.Ignore, so an unset member is left out of the
 * written JSON and a JSON null leaves the property null. Json.NET creates each object through its
 * empty constructor and then assigns properties, so nothing is validated here.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace ModestTree.Xapi.Encoding
{
    [Serializable]
    public class ActivityDto : ObjectDto
    {
        [JsonProperty("id", NullValueHandling = NullValueHandling.Ignore)]
        public string Id
        {
            get;
            set;
        }

        /// <summary>
        /// Null unless the input has a "definition" object, so readers must check it before
        /// touching its members.
        /// </summary>
        [JsonProperty("definition", NullValueHandling = NullValueHandling.Ignore)]
        public ActivityMetaDataDto Definition
        {
            get;
            set;
        }

        [JsonConstructor]
        public ActivityDto() { }
    }

    [Serializable]
    public class ActivityMetaDataDto
    {
        /// <summary>
        /// Language map from a tag to text; for example {"en-US": "Quiz"} deserializes to one entry
        /// with key en-US and value Quiz.
        /// </summary>
        [JsonProperty("name", NullValueHandling = NullValueHandling.Ignore)]
        public Dictionary<string, string> NamePairs
        {
            get;
            set;
        }
            
        [JsonProperty("description", NullValueHandling = NullValueHandling.Ignore)]
        public Dictionary<string, string> DescriptionPairs
        {
            get;
            set;
        }

        [JsonProperty("type", NullValueHandling = NullValueHandling.Ignore)]
        public string ActivityType
        {
            get;
            set;
        }
            
        [JsonProperty("moreInfo", NullValueHandling = NullValueHandling.Ignore)]
        public string MoreInfo
        {
            get;
            set;
        }
            
        [JsonProperty("interactionType", NullValueHandling = NullValueHandling.Ignore)]
        public string InteractionType
        {
            get;
            set;
        }
            
        /// <summary>
        /// Each string is one accepted response pattern, and the list keeps them in the order they
        /// were read.
        /// </summary>
        [JsonProperty("correctResponsesPattern", NullValueHandling = NullValueHandling.Ignore)]
        public List<string> CorrectResponsesPattern
        {
            get;
            set;
        }

        /// <summary>
        /// Choices, Scale, Source, Target and Steps share one element type; nothing here ties which
        /// of them is filled to InteractionType.
        /// </summary>
        [JsonProperty("choices", NullValueHandling = NullValueHandling.Ignore)]
        public List<InteractionComponentDto> Choices
        {
            get;
            set;
        }

        [JsonProperty("scale", NullValueHandling = NullValueHandling.Ignore)]
        public List<InteractionComponentDto> Scale
        {
            get;
            set;
        }

        [JsonProperty("source", NullValueHandling = NullValueHandling.Ignore)]
        public List<InteractionComponentDto> Source
        {
            get;
            set;
        }

        [JsonProperty("target", NullValueHandling = NullValueHandling.Ignore)]
        public List<InteractionComponentDto> Target
        {
            get;
            set;
        }

        [JsonProperty("steps", NullValueHandling = NullValueHandling.Ignore)]
        public List<InteractionComponentDto> Steps
        {
            get;
            set;
        }

        /// <summary>
        /// Values typed object come back from Json.NET as primitives for plain JSON values and as
        /// JObject or JArray for nested ones.
        /// </summary>
        [JsonProperty("extensions", NullValueHandling = NullValueHandling.Ignore)]
        public Dictionary<string, object> Extensions
        {
            get;
            set;
        }

        [JsonConstructor]
        public ActivityMetaDataDto() { }
    }

    [Serializable]
    public class InteractionComponentDto
    {
        [JsonProperty("id", NullValueHandling = NullValueHandling.Ignore)]
        public string Id
        {
            get;
            set;
        }

        [JsonProperty("description", NullValueHandling = NullValueHandling.Ignore)]
        public Dictionary<string, string> DescriptionPairs
        {
            get;
            set;
        }

        [JsonConstructor]
        public InteractionComponentDto() { }
    }
}
