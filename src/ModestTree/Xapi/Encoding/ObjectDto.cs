/*
 * Base for JSON objects that carry an "objectType" key; ActivityDto, ActorDto and PersonDto
 * inherit from it.
 */
using System;
using Newtonsoft.Json;

namespace ModestTree.Xapi.Encoding
{
    [Serializable]
    public class ObjectDto
    {
        [JsonProperty("objectType", NullValueHandling = NullValueHandling.Ignore)]
        public virtual string ObjectType
        {
            get;
            set;
        }

        [JsonConstructor]
        public ObjectDto()
        {
        }
    }
}
