/*
 * Models an xAPI verb as an id plus display names keyed by language; Create builds it, and its
 * serializer writes and reads it under the keys "id" and "display".
 */
using System.Collections.Generic;
using ModestTree.Util;
using UnityEngine;

namespace ModestTree.Xapi
{
    public class VerbData
    {
        public string Id;
        public Dictionary<string, string> LanguageDisplayNamePairs;

        /// <summary>
        /// Asserts a non-empty id, then stores the name under "en-US" as the only display entry;
        /// the name itself may be null.
        /// </summary>
        public static VerbData Create(string id, string name)
        {
            Assert.That(!string.IsNullOrEmpty(id), "An Id is required for a verb");

            var verbData = new VerbData()
            {
                Id = id,
                LanguageDisplayNamePairs = new Dictionary<string, string>()
            };
            verbData.LanguageDisplayNamePairs.Add("en-US", name);
            return verbData;
        }

        #region Serialization

        public class Serializer : SerializerSimple<VerbData>
        {
            public override void SerializeConstructor(VerbData value, ISerializationWriter writer)
            {
                writer.Write("id", value.Id);
                writer.Write("display", value.LanguageDisplayNamePairs);
            }

            /// <summary>
            /// The display map is taken as read, so it can hold several languages, not just the
            /// single entry Create adds.
            /// </summary>
            public override VerbData DeserializeConstructor(int version, ISerializationReader reader)
            {
                return new VerbData()
                {
                    Id = reader.Read<string>("id"),
                    LanguageDisplayNamePairs = reader.Read<Dictionary<string, string>>("display")
                };
            }
        }
        #endregion
    }
}
