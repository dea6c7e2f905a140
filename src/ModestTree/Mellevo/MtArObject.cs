/*
 * Holds an AR object's data (bounding box, two asset keys, offset pose, point cloud) and its
 * versioned serializer. The nested Serializer writes every field by name and reads them back in
 * the same order. Because it is a nested class, it can fill the private setters, and it gives data
 * below version 176 an empty point cloud.
 */
using System;
using UnityEngine;
using UniRx;
using ModestTree;
using ModestTree.Util;
using ModestTree.Util.Debugging;
using ModestTree.Util.Serialization;
using Zenject;

namespace ModestTree.Mellevo
{
    public class MtArObject
    {
        public MtArObject() {}

        /// <summary>
        /// Stores the point cloud array as given, so the caller and this object share the same
        /// array.
        /// </summary>
        public MtArObject(
            Bounds boundingBox,
            Guid modelKey,
            Guid arObjectKey,
            Vector3 arOffsetPosition,
            Quaternion arOffsetRotation,
            Vector3[] pointCloud
        ) {
            this._boundingBox = boundingBox;
            this._modelKey = modelKey;
            this._arObjectKey = arObjectKey;
            this._arOffsetPosition = arOffsetPosition;
            this._arOffsetRotation = arOffsetRotation;
            this._pointCloud = pointCloud;
        }

        Bounds _boundingBox;
        Guid _modelKey;
        Guid _arObjectKey;
        Vector3 _arOffsetPosition;
        Quaternion _arOffsetRotation;
        Vector3[] _pointCloud;

        public Bounds BoundingBox {
            get { return _boundingBox; }
            private set { _boundingBox = value; }
        }

        /// <summary>
        /// Read-only shortcut to the bounding box center; it changes only when BoundingBox is
        /// replaced.
        /// </summary>
        public Vector3 Center {
            get { return _boundingBox.center; }
        }

        public Guid ModelAssetKey {
            get { return _modelKey; }
            private set { _modelKey = value; }
        }

        public Guid ArObjectAssetKey {
            get { return _arObjectKey; }
            private set { _arObjectKey = value; }
        }

        public Vector3 ArOffsetPosition {
            get { return _arOffsetPosition; }
            private set { _arOffsetPosition = value; }
        }

        public Quaternion ArOffsetRotation {
            get { return _arOffsetRotation; }
            private set { _arOffsetRotation = value; }
        }

        /// <summary>
        /// Unlike the other properties, this setter is public, so any holder can swap the point
        /// cloud after construction.
        /// </summary>
        public Vector3[] ArObjectPointCloud {
            get { return _pointCloud; }
            set { _pointCloud = value; }
        }

        public class Serializer : Serializer<MtArObject>
        {
            /// <summary>
            /// Rebuilds the object through its parameterless constructor and private setters,
            /// reading keys in the order SerializeConstructor writes them.
            /// </summary>
            public override MtArObject DeserializeConstructor(int version, ISerializationReader reader) {
                var ret = new MtArObject();

                var boundingCenter = reader.Read<Vector3>("BoundingBoxCenter");
                var boundingSize = reader.Read<Vector3>("BoundingBoxSize");
                // Bounds is stored as center and size, so it is rebuilt here from those two
                // vectors.
                ret.BoundingBox = new Bounds(boundingCenter, boundingSize);
                ret.ModelAssetKey = reader.Read<Guid>("ModelAssetKey");
                ret.ArObjectAssetKey = reader.Read<Guid>("ArObjectAssetKey");
                ret.ArOffsetPosition = reader.Read<Vector3>("ArOffsetPosition");
                ret.ArOffsetRotation = reader.Read<Quaternion>("ArOffsetRotation");

                // Version 175 or lower skips reading ArObjectPointCloud and gets an empty array;
                // version 176 and up reads it.
                if (version < 176) {
                    ret.ArObjectPointCloud = new Vector3[] {};
                } else {
                    ret.ArObjectPointCloud = reader.Read<Vector3[]>("ArObjectPointCloud");
                }

                return ret;
            }

            /// <summary>
            /// Always writes the point cloud, so the output matches the layout read for version 176
            /// and up.
            /// </summary>
            public override void SerializeConstructor(MtArObject value, ISerializationWriter writer) {
                writer.Write("BoundingBoxCenter", value.BoundingBox.center);
                writer.Write("BoundingBoxSize", value.BoundingBox.size);
                writer.Write("ModelAssetKey", value.ModelAssetKey);
                writer.Write("ArObjectAssetKey", value.ArObjectAssetKey);
                writer.Write("ArOffsetPosition", value.ArOffsetPosition);
                writer.Write("ArOffsetRotation", value.ArOffsetRotation);
                writer.Write("ArObjectPointCloud", value.ArObjectPointCloud);
            }
        }
    }
}
