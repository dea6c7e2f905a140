/*
 * Immutable, singly linked attribute list: each node holds a name, a kind and contents, plus a
 * link to the node added before it. The Add helpers grow the list by prepending, so lookups start
 * at the newest node. The nested Serializer stores a node together with its Parent chain.
 */
using ModestTree.Util;

namespace ModestTree.Teak.Engine
{
    public class TeakAttribute
    {
        public readonly TeakAttribute Parent;
        public readonly string AttributeName;
        public readonly Types AttributeType;
        public readonly object Contents;

        public TeakAttribute(TeakAttribute parent, string attributeName, Types attributeType, object contents)
        {
            Parent = parent;
            AttributeName = attributeName;
            AttributeType = attributeType;
            Contents = contents;
        }

        /// <summary>
        /// Replaces root with a new node whose Parent is the old root. For example, starting from
        /// null, AddValue(ref r, "a", 1) followed by AddSyntax(ref r, "b", s) leaves r = b -&gt; a
        /// -&gt; null. Existing nodes are readonly and never modified, so anyone still holding an
        /// older root keeps the shorter list.
        /// </summary>
        public static void Add(ref TeakAttribute root, string name, Types attributeType, object value)
        {
            root = new TeakAttribute(root, name, attributeType, value);
        }

        public static void AddValue(ref TeakAttribute root, string name, object value)
        {
            root = new TeakAttribute(root, name, Types.Value, value);
        }

        public static void AddSyntax(ref TeakAttribute root, string name, TeakSyntax value)
        {
            root = new TeakAttribute(root, name, Types.Syntax, value);
        }

        public enum Types
        {
            /// <summary>
            /// The Contents is a simple object.
            /// </summary>
            Value = 0,

            /// <summary>
            /// The Contents is a TeakSyntax.
            /// </summary>
            Syntax = 1,
        }

        /// <summary>
        /// The serializer.
        /// </summary>
        public class Serializer : Serializer<TeakAttribute>
        {
            public override void SerializeConstructor(TeakAttribute value, ISerializationWriter writer)
            {
                writer.Write<TeakAttribute>("Parent", value.Parent);
                writer.Write<string>("AttributeName", value.AttributeName);
                writer.Write<Types>("AttributeType", value.AttributeType);
                writer.Write<object>("Contents", value.Contents);
            }

            /// <summary>
            /// C# evaluates arguments left to right, so the fields are read in the same order
            /// SerializeConstructor writes them: Parent, AttributeName, AttributeType, Contents.
            /// </summary>
            public override TeakAttribute DeserializeConstructor(int version, ISerializationReader reader)
            {
                return new TeakAttribute(reader.Read<TeakAttribute>("Parent")
                    , reader.Read<string>("AttributeName")
                    , reader.Read<Types>("AttributeType")
                    , reader.Read<object>("Contents"));
            }
        }
    }
}
