/*
 * Holds the settings of one collider as plain fields behind pass-through properties, and a nested
 * Serializer writes and reads them. SerializeContents writes each field under a named key.
 * DeserializeContents reads the same keys back in the same order, and reads the mesh index only
 * when the stored version is 68 or higher. The properties do no validation, so any mix of values
 * is stored and written as set, including fields that the chosen collider type does not use.
 */
using System;
using ModestTree.Util;
using UnityEngine;

namespace ModestTree.Mellevo
{
	/// <summary>
	/// Collider settings. Which fields are used depends on ColliderType.
	/// </summary>
	public class MtColliderInfo : MtInfo
    {
        /// <summary>
        /// Starts as None, the enum's zero value, until it is set or deserialized.
        /// </summary>
        private UnityColliderType _colliderType;
        private Vector3 _center;
        private Vector3 _size;
        private float _radius;
        private float _height;
        /// <summary>
        /// Direction is stored as a plain Int32 and is not checked against any range here.
        /// </summary>
        private Int32 _direction;
        private Guid _colliderMesh;
        private float _percent;
        /// <summary>
        /// A newly constructed object holds 0 here, but data read from an older version holds -1,
        /// so code checking for "no index" must not treat 0 as that case.
        /// </summary>
        private Int32 _colliderMeshIndex;

        public enum UnityColliderType
        {
            None,
            BoxCollider,
            CapsuleCollider,
            SphereCollider,
            MeshCollider,
            /// <summary>
            /// These four names are aliases that share the values of the longer names. Box equals
            /// BoxCollider (1), and Mesh equals MeshCollider (4), so comparisons and switches see
            /// either spelling as the same value.
            /// </summary>
            Box = BoxCollider,
            Capsule = CapsuleCollider,
            Sphere = SphereCollider,
            Mesh = MeshCollider,
        }

        public UnityColliderType ColliderType
        {
            get
            {
                return _colliderType;
            }
            set
            {
                _colliderType = value;
            }
        }

        public Vector3 Center
        {
            get
            {
                return _center;
            }
            set
            {
                _center = value;
            }
        }

        public Vector3 Size
        {
            get
            {
                return _size;
            }
            set
            {
                _size = value;
            }
        }

        public float Radius
        {
            get
            {
                return _radius;
            }
            set
            {
                _radius = value;
            }
        }

        public float Height
        {
            get
            {
                return _height;
            }
            set
            {
                _height = value;
            }
        }

        public Int32 Direction
        {
            get
            {
                return _direction;
            }
            set
            {
                _direction = value;
            }
        }

        public Guid ColliderMesh
        {
            get
            {
                return _colliderMesh;
            }
            set
            {
                _colliderMesh = value;
            }
        }

        public float Percent
        {
            get
            {
                return _percent;
            }
            set
            {
                _percent = value;
            }
        }

        public Int32 ColliderMeshIndex
        {
            get
            {
                return _colliderMeshIndex;
            }
            set
            {
                _colliderMeshIndex = value;
            }
        }

        /// <summary>
        /// The new modifier hides a nested Serializer of the same name on the base type. This one
        /// writes and reads only the fields declared in this class.
        /// </summary>
        public new class Serializer : SerializerSimple<MtColliderInfo>
        {
            /// <summary>
            /// Every key written here must match the key that DeserializeContents reads. Renaming
            /// one side alone would leave that field unreadable in saved data.
            /// </summary>
            public override void SerializeContents(MtColliderInfo value, ISerializationWriter writer)
            {
                writer.Write("ColliderType", value._colliderType);
                writer.Write("Center", value._center);
                writer.Write("Size", value._size);
                writer.Write("Radius", value._radius);
                writer.Write("Height", value._height);
                writer.Write("Direction", value._direction);
                writer.Write("ColliderMesh", value._colliderMesh);
                writer.Write("Percent", value._percent);
                // The field is stored under the key "MeshIndex", not under its field name.
                writer.Write("MeshIndex", value._colliderMeshIndex);
            }

            /// <summary>
            /// Reads the fields in the order and under the keys SerializeContents uses. The version
            /// argument decides whether the last key exists in the stored data.
            /// </summary>
            public override void DeserializeContents(MtColliderInfo value, int version, ISerializationReader reader)
            {
                value._colliderType = reader.Read<UnityColliderType>("ColliderType");
                value._center = reader.Read<Vector3>("Center");
                value._size = reader.Read<Vector3>("Size");
                value._radius = reader.Read<float>("Radius");
                value._height = reader.Read<float>("Height");
                value._direction = reader.Read<Int32>("Direction");
                value._colliderMesh = reader.Read<Guid>("ColliderMesh");
                value._percent = reader.Read<float>("Percent");

                // Version 68 added MeshIndex. Older files get -1, which means no index.
                if(version < 68)
                {
                    //Index not supported pre version 68.
                    value._colliderMeshIndex = -1;
                }
                else
                {
                    // Because the check is strictly less than, version 68 itself takes this branch
                    // and reads the stored value, while version 67 does not.
                    value._colliderMeshIndex = reader.Read<Int32>("MeshIndex");
                }
            }
        }
    }
}
