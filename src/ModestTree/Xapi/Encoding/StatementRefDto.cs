/*
 * Points to another statement by its id only, usable as a statement's object through the ObjectDto
 * base.
 */
using System;
using Newtonsoft.Json;

namespace ModestTree.Xapi.Encoding
{
    [Serializable]
    public class StatementRefDto : ObjectDto
    {
        [JsonProperty("id", NullValueHandling = NullValueHandling.Ignore)]
        public string Id { get; set; }

        [JsonConstructor]
        public StatementRefDto()
            : base()
        {
        }
    }
}
