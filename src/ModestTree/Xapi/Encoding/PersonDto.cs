/*
 * Maps a person object to JSON. Each identifier key holds an array rather than a single value, so
 * one person can list several names, mailboxes, hashes, OpenIDs and accounts.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace ModestTree.Xapi.Encoding
{
    [Serializable]
    public class PersonDto : ObjectDto
    {
        [JsonProperty("name", NullValueHandling = NullValueHandling.Ignore)]
        public List<string> Names
        {
            get;
            set;
        }

        [JsonProperty("mbox", NullValueHandling = NullValueHandling.Ignore)]
        public List<string> Mailboxes
        {
            get;
            set;
        }

        [JsonProperty("mbox_sha1sum", NullValueHandling = NullValueHandling.Ignore)]
        public List<string> MailboxSha1s
        {
            get;
            set;
        }
            
        [JsonProperty("openid", NullValueHandling = NullValueHandling.Ignore)]
        public List<string> OpenIds
        {
            get;
            set;
        }
            
        /// <summary>
        /// Reuses ActorAccountDto, so each account entry has the same homePage and name keys as an
        /// actor's single account.
        /// </summary>
        [JsonProperty("account", NullValueHandling = NullValueHandling.Ignore)]
        public List<ActorAccountDto> Accounts
        {
            get;
            set;
        }

        [JsonConstructor]
        public PersonDto()
        {
        }
    }
}
