/*
 * Models an xAPI actor, which is either an agent or a group. Each public factory builds the base
 * object through CreateAgent or CreateGroup. It then sets IfiType and fills the one identifier
 * field that matches it (Email, EmailSha1, OpenId or Account), leaving the others null. Group
 * factories copy the member list and assert that every member is an agent. The nested serializers
 * write every field by key, including the account and member list, and read them back under the
 * same keys.
 */
using System;
using System.Collections.Generic;
using ModestTree.Util;

namespace ModestTree.Xapi
{
    public class ActorData : ObjectData
    {
        /// <summary>
        /// The helpers set this together with the ObjectType string: Agent with "Agent", Group with
        /// "Group".
        /// </summary>
        public ActorTypes ActorType;
        /// <summary>
        /// Says which identifier field is filled; the factories use None only for anonymous groups.
        /// </summary>
        public IfiTypes IfiType;

        public string Name;
        /// <summary>
        /// Only CreateGroup fills this; agents built by the factories leave it null.
        /// </summary>
        public List<ActorData> GroupMembers;

        public string Email;
        public string EmailSha1;
        public string OpenId;
        public ActorAccountData Account;

        public static ActorData CreateAgentFromAccount(string accountName, string homePage, string name = null)
        {
            // Both account parts must be non-empty for an agent identified by account.
            Assert.That(!String.IsNullOrEmpty(accountName), "AccountName required for creating an Agent with IfiType of Account");
            Assert.That(!String.IsNullOrEmpty(homePage), "HomePage required for creating an Agent with IfiType of Account");

            var agent = CreateAgent(name);
            agent.IfiType = IfiTypes.Account;
            agent.Account = new ActorAccountData();
            agent.Account.Name = accountName;
            agent.Account.HomePage = homePage;

            return agent;
        }

        public static ActorData CreateAgentFromEmail(string email, string name = null)
        {
            Assert.That(!String.IsNullOrEmpty(email), "Email required for creating an Agent with IfiType of Email");

            var agent = CreateAgent(name);
            agent.IfiType = IfiTypes.Email; 

            // The address must already carry the "mailto:" prefix; a bare address fails this
            // check.
            Assert.That(email.StartsWith("mailto:"), "The required format for email is \"mailto:emailAddress\"");
            agent.Email = email;

            return agent;
        }

        public static ActorData CreateAgentFromEmailSha1(string emailSha1, string name = null)
        {
            Assert.That(!String.IsNullOrEmpty(emailSha1), "EmailSha1 required for creating an Agent with IfiType of EmailSha1");

            var agent = CreateAgent(name);
            agent.IfiType = IfiTypes.EmailSha1;
            // The hash string is stored as given; nothing here computes or checks its format.
            agent.EmailSha1 = emailSha1;

            return agent;
        }

        public static ActorData CreateAgentFromOpenId(string openId, string name = null)
        {
            Assert.That(!String.IsNullOrEmpty(openId), "OpenId required for creating an Agent with IfiType of OpenId");

            var agent = CreateAgent(name);
            agent.IfiType = IfiTypes.OpenId;
            agent.OpenId = openId;

            return agent;
        }

        public static ActorData CreateAnonymousGroup(List<ActorData> groupMembers, string groupName = null)
        {
            var group = CreateGroup(groupMembers, groupName);
            // An anonymous group is identified only by its members, so no identifier field is set.
            group.IfiType = IfiTypes.None;

            return group;
        }

        public static ActorData CreateIdentifiedGroupFromAccount(string groupAccountName, string homePage, List<ActorData> groupMembers, string groupName = null)
        {
            var group = CreateGroup(groupMembers, groupName);
            group.IfiType = IfiTypes.Account;
            // The group gets its own account identity in addition to its member list.
            group.Account = new ActorAccountData();
            group.Account.Name = groupAccountName;
            group.Account.HomePage = homePage;

            return group;
        }

        public static ActorData CreateIdentifiedGroupFromEmail(string groupEmail, List<ActorData> groupMembers, string groupName = null)
        {
            var group = CreateGroup(groupMembers, groupName);
            group.IfiType = IfiTypes.Email;

            // groupEmail must be non-null and start with "mailto:", because StartsWith is called
            // on it directly.
            Assert.That(groupEmail.StartsWith("mailto:"), "The required format for email is \"mailto:emailAddress\"");
            group.Email = groupEmail;

            return group;
        }

        public static ActorData CreateIdentifiedGroupFromEmailSha1(string groupEmailSha1, List<ActorData> groupMembers, string groupName = null)
        {
            var group = CreateGroup(groupMembers, groupName);
            group.IfiType = IfiTypes.EmailSha1;
            group.EmailSha1 = groupEmailSha1;

            return group;
        }

        public static ActorData CreateIdentifiedGroupFromOpenId(string groupOpenId, List<ActorData> groupMembers, string groupName = null)
        {
            var group = CreateGroup(groupMembers, groupName);
            group.IfiType = IfiTypes.OpenId;
            group.OpenId = groupOpenId;

            return group;
        }

        /// <summary>
        /// Sets the agent type and object type and an optional name; callers then set IfiType and
        /// the matching identifier.
        /// </summary>
        private static ActorData CreateAgent(string name = null)
        {
            var agent = new ActorData();
            agent.ActorType = ActorTypes.Agent;
            agent.ObjectType = "Agent";
            agent.Name = name;

            return agent;
        }

        private static ActorData CreateGroup(List<ActorData> groupMembers, string groupName = null)
        {
            // A null list is rejected, but an empty list passes and yields a group with no
            // members.
            Assert.That(groupMembers != null, "GroupMembers required for a Group Actor");

            var group = new ActorData();
            group.ActorType = ActorTypes.Group;
            group.ObjectType = "Group";
            group.Name = groupName;
            // The list is copied, so later changes to the caller's list do not change membership;
            // the member objects themselves are shared.
            group.GroupMembers = new List<ActorData>(groupMembers);

            // This check runs for every group factory, identified or anonymous, so a group can
            // never be nested inside another group.
            foreach (var member in groupMembers)
            {
                Assert.That(member.ActorType == ActorTypes.Agent, "An Anonymous Group MUST NOT contain Group Objects in the \"member\" identifiers");
            }

            return group;
        }

        public enum ActorTypes
        {
            Agent,
            Group
        }

        public enum IfiTypes
        {
            None, // Only applicable to Groups
            Email,
            EmailSha1,
            OpenId,
            Account
        }

        /// <summary>
        /// The name and home page pair used when IfiType is Account.
        /// </summary>
        public class ActorAccountData
        {
            public string Name;
            public string HomePage;

            public class Serializer : SerializerSimple<ActorAccountData>
            {
                public override void SerializeConstructor(
                    ActorAccountData value,
                    ISerializationWriter writer)
                {
                    // The keys "name" and "homePage" are read back with the same spelling below.
                    writer.Write("name", value.Name);
                    writer.Write("homePage", value.HomePage);
                }

                public override ActorAccountData DeserializeConstructor(
                    int version,
                    ISerializationReader reader)
                {
                    return new ActorAccountData
                    {
                        Name = reader.Read<string>("name"),
                        HomePage = reader.Read<string>("homePage")
                    };
                }
            }
        }

        public class Serializer : SerializerSimple<ActorData>
        {
            public override void SerializeConstructor(
                ActorData value,
                ISerializationWriter writer)
            {
                // All identifier fields are written whatever IfiType is, so unused ones go out as
                // null.
                writer.Write("objectType", value.ObjectType);
                writer.Write("actorType", value.ActorType);
                writer.Write("ifiType", value.IfiType);
                writer.Write("name", value.Name);
                writer.Write("groupMembers", value.GroupMembers);
                writer.Write("email", value.Email);
                writer.Write("emailSha1", value.EmailSha1);
                writer.Write("openId", value.OpenId);
                writer.Write("actorAccount", value.Account);

            }

            public override ActorData DeserializeConstructor(
                int version,
                ISerializationReader reader)
            {
                // No assertions run here, so deserialized actors bypass the checks the factories
                // enforce.
                return new ActorData
                {
                    ObjectType = reader.Read<string>("objectType"),  
                    ActorType = reader.Read<ActorTypes>("actorType"),
                    IfiType = reader.Read<IfiTypes>("ifiType"),
                    Name = reader.Read<string>("name"),
                    GroupMembers = reader.Read<List<ActorData>>("groupMembers"),
                    Email = reader.Read<string>("email"),
                    EmailSha1 = reader.Read<string>("emailSha1"),
                    OpenId = reader.Read<string>("openId"),
                    Account = reader.Read<ActorAccountData>("actorAccount")

                };
            }
        }

    }
        
}
