/*
 * Points a statement's object at another statement by its id. The constructor fixes ObjectType to
 * "StatementRef", and the serializer writes that type together with the id.
 */
using ModestTree.Util;
using UnityEngine;

namespace ModestTree.Xapi
{
    // Used in the 'object' section of a Statement
    // Section 4d of the specification
    public class StatementRefData : ObjectData
    {
        public string Id;

        public StatementRefData()
        {
            ObjectType = "StatementRef";
        }

        public static StatementRefData Create(string statementId)
        {
            return new StatementRefData()
            {
                Id = statementId
            };
        }

        #region Serialization

        public class Serializer : SerializerSimple<StatementRefData>
        {
            public override void SerializeConstructor(StatementRefData value, ISerializationWriter writer)
            {
                writer.Write("objectType", value.ObjectType);
                writer.Write("id", value.Id);
            }

            public override StatementRefData DeserializeConstructor(int version, ISerializationReader reader)
            {
                // The initializer runs after the constructor, so the objectType that was read
                // replaces the preset "StatementRef", even when the reader returns null.
                return new StatementRefData()
                {
                    ObjectType = reader.Read<string>("objectType"),
                    Id = reader.Read<string>("id")
                };
            }
        }
        #endregion
    }
}
