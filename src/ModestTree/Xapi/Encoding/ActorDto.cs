/*
 * Maps an agent or group to JSON, with ActorAccountDto as the nested account object. ActorDto
 * inherits "objectType" and can nest further ActorDto instances under "member", so a group and its
 * members are read and written by the same type.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace ModestTree.Xapi.Encoding
{
    [Serializable]
    public class ActorDto : ObjectDto 
    {
        [JsonProperty("name", NullValueHandling = NullValueHandling.Ignore)]
        public string Name
        {
            get;
            set;
        }

        /// <summary>
        /// Recursive: each member is itself an ActorDto, and the list is null when the input has no
        /// "member" array.
        /// </summary>
        [JsonProperty("member", NullValueHandling = NullValueHandling.Ignore)]
        public List<ActorDto> GroupMembers
        {
            get;
            set;
        }

        /// <summary>
        /// Mailbox, MailboxSha1, OpenId and Account are separate identifier fields, and nothing
        /// here requires exactly one of them to be set.
        /// </summary>
        [JsonProperty("mbox", NullValueHandling = NullValueHandling.Ignore)]
        public string Mailbox
        {
            get;
            set;
        }

        [JsonProperty("mbox_sha1sum", NullValueHandling = NullValueHandling.Ignore)]
        public string MailboxSha1
        {
            get;
            set;
        }

        [JsonProperty("openid", NullValueHandling = NullValueHandling.Ignore)]
        public string OpenId
        {
            get;
            set;
        }
        
        [JsonProperty("account", NullValueHandling = NullValueHandling.Ignore)]
        public ActorAccountDto Account
        {
            get;
            set;
        }

        [JsonConstructor]
        public ActorDto()
        {
        }
    }

    [Serializable]
    public class ActorAccountDto
    {
        [JsonProperty("homePage", NullValueHandling = NullValueHandling.Ignore)]
        public string HomePage
        {
            get;
            set;
        }

        [JsonProperty("name", NullValueHandling = NullValueHandling.Ignore)]
        public string Name
        {
            get;
            set;
        }

        [JsonConstructor]
        public ActorAccountDto()
        {
        }
    }
}
