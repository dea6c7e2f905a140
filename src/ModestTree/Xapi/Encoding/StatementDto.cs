/*
 * Holds one xAPI statement as sent to or read from a learning record store, with each field mapped
 * to its JSON key; deriving from ObjectDto lets a whole statement sit as another statement's
 * sub-statement object.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace ModestTree.Xapi.Encoding
{
    [Serializable]
    public class StatementDto : ObjectDto
    {
        /// <summary>
        /// Ignore drops null properties when writing and skips JSON nulls when reading, so unset
        /// fields never appear as explicit nulls.
        /// </summary>
        [JsonProperty("id", NullValueHandling = NullValueHandling.Ignore)]
        public string Id { get; set; }

        [JsonProperty("actor", NullValueHandling = NullValueHandling.Ignore)]
        public ActorDto Actor { get; set; }

        [JsonProperty("verb", NullValueHandling = NullValueHandling.Ignore)]
        public VerbDto Verb { get; set; }

        /// <summary>
        /// Declared as the base type so that it can hold an activity, actor, statement reference or
        /// sub-statement.
        /// </summary>
        [JsonProperty("object", NullValueHandling = NullValueHandling.Ignore)]
        public ObjectDto Object { get; set; }

        [JsonProperty("result", NullValueHandling = NullValueHandling.Ignore)]
        public ResultDto Result { get; set; }

        [JsonProperty("context", NullValueHandling = NullValueHandling.Ignore)]
        public ContextDto Context { get; set; }

        /// <summary>
        /// Timestamps stay as strings, so this class does no date parsing or time zone conversion.
        /// </summary>
        [JsonProperty("timestamp", NullValueHandling = NullValueHandling.Ignore)]
        public string Timestamp { get; set; }

        [JsonProperty("stored", NullValueHandling = NullValueHandling.Ignore)]
        public string Stored { get; set; }

        [JsonProperty("authority", NullValueHandling = NullValueHandling.Ignore)]
        public ActorDto Authority { get; set; }

        [JsonProperty("version", NullValueHandling = NullValueHandling.Ignore)]
        public string Version { get; set; }

        [JsonProperty("attachments", NullValueHandling = NullValueHandling.Ignore)]
        public List<AttachmentDto> Attachments { get; set; }

        [JsonConstructor]
        public StatementDto()
            : base()
        {
        }
    }
}
