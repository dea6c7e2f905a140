using System.Collections.Generic;
using ModestTree.Util;

namespace ModestTree.Xapi
{
    /// <summary>
    /// Defined within the Actor section of the xAPI, the Person Data exists for responses from GetPerson API requests => Not 
    /// a valid LRS or Actor data object itself.
    /// </summary>
    public class PersonData : ObjectData
    {
        /// <summary>
        /// Each list may hold several values because one person can combine many agent identities.
        /// </summary>
        public List<string> Names;
        public List<string> Emails;
        public List<string> EmailSha1s;
        public List<string> OpenIds;
        public List<ActorData.ActorAccountData> Accounts;

        public PersonData()
        {
            // Fixes the object type so serialized output always carries "Person".
            ObjectType = "Person";
        }
    }
}
