/*
 * Stores a named transform (position, rotation, scale, a parent index and a list of MtInfo) behind
 * properties. A nested serializer writes and reads all six private fields under fixed keys, in the
 * same order.
 */
using ModestTree;
using ModestTree.Util;
using System.Collections.Generic;
using UnityEngine;

namespace ModestTree.Mellevo
{
    public class MtTransform
    {
        public class Serializer : SerializerSimple<MtTransform>
        {
            public override void SerializeContents(MtTransform value, ISerializationWriter writer)
            {
                writer.Write("Name", value._name);
                writer.Write("Position", value._position);
                writer.Write("Rotation", value._rotation);
                writer.Write("Scale", value._scale);
                writer.Write("ParentIndex", value._parentIndex);
                writer.Write("Infoes", value._infoes);
            }

            public override void DeserializeContents(MtTransform value, int version, ISerializationReader reader)
            {
                value._name = reader.Read<string>("Name");
                value._position = reader.Read<Vector3>("Position");
                value._rotation = reader.Read<Quaternion>("Rotation");
                value._scale = reader.Read<Vector3>("Scale");
                value._parentIndex = reader.Read<int>("ParentIndex");
                value._infoes = reader.Read<List<MtInfo>>("Infoes");
            }
        }

        string _name;
        Vector3 _position;
        /// <summary>
        /// _rotation and _scale are never initialised, so a new instance holds an all-zero
        /// Quaternion rather than identity, and a zero scale, until they are set or deserialized.
        /// </summary>
        Quaternion _rotation;
        Vector3 _scale;
        /// <summary>
        /// Starts at -1 for new instances; the serializer writes whatever value is held, with no
        /// range check.
        /// </summary>
        int _parentIndex = -1;
        List<MtInfo> _infoes = new List<MtInfo>();

        public MtTransform() { }
        public MtTransform(string name)
        {
            _name = name;
        }

        public string Name { get { return _name; } set { _name = value; } }

        public int ParentIndex
        {
            get { return _parentIndex; }
            set { _parentIndex = value; }
        }

        /// <summary>
        /// Getter only, so callers edit the list in place; deserialization swaps in a new list, so
        /// a reference taken earlier stops tracking this object.
        /// </summary>
        public List<MtInfo> Infoes { get { return _infoes; } }

        public Vector3 Position { get { return _position; } set { _position = value; } }

        public Quaternion Rotation { get { return _rotation; } set { _rotation = value; } }

        public Vector3 Scale { get { return _scale; } set { _scale = value; } }
    }
}
