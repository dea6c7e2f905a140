/*
 * Stores a camera's settings field by field, mirroring the properties of a Unity Camera, so they
 * can be serialized and later applied. The nested serializer writes all thirteen fields under
 * string keys and reads them back under the same keys in the same order. The class only stores
 * values; nothing here checks them or applies them to a camera.
 */
using System;
using ModestTree.Util;
using UnityEngine;

namespace ModestTree.Mellevo
{
	public class MtCameraInfo : MtInfo
    {
        private Boolean _orthographic;
        /// <summary>
        /// Mirrors Camera.fieldOfView, the vertical angle in degrees used when the camera is not
        /// orthographic.
        /// </summary>
        private float _fieldofView;
        /// <summary>
        /// Mirrors Camera.orthographicSize, half the vertical extent of the view in world units,
        /// used only when Orthographic is true.
        /// </summary>
        private float _orthographicSize;
        private CameraClearFlags _clearFlags;
        private Color _backgroundColor;
        private float _depth;
        /// <summary>
        /// Layer bitmask with one bit per Unity layer, e.g. 1 &lt;&lt; 5 renders only layer 5 and
        /// -1 renders every layer.
        /// </summary>
        private int _cullingMask;
        /// <summary>
        /// Near and far distances of the view volume, measured from the camera along its view
        /// direction.
        /// </summary>
        private float _nearClipPlane;
        private float _farClipPlane;
        /// <summary>
        /// Viewport as fractions of the screen in 0..1, e.g. (0, 0, 0.5, 1) is the left half.
        /// </summary>
        private Rect _normalizedViewPortRect;
        private bool _hdr;
        private bool _occlusionCulling;
        private RenderingPath _renderingPath;

        public bool Orthographic
        {
            get
            {
                return _orthographic;
            }set
            {
                _orthographic = value;
            }
        }

        public float FieldOfView
        {
            get
            {
                return _fieldofView;
            }set
            {
                _fieldofView = value;
            }
        }

        public float OrthographicSize
        {
            get
            {
                return _orthographicSize;
            }
            set
            {
                _orthographicSize = value;
            }
        }

        public CameraClearFlags ClearFlags
        {
            get
            {
                return _clearFlags;
            }
            set
            {
                _clearFlags = value;
            }
        }

        public Color BackgroundColor
        {
            get
            {
                return _backgroundColor;
            }
            set
            {
                _backgroundColor = value;
            }
        }

        public float Depth
        {
            get
            {
                return _depth;
            }
            set
            {
                _depth = value;
            }
        }

        public Int32 CullingMask
        {
            get
            {
                return _cullingMask;
            }
            set
            {
                _cullingMask = value;
            }
        }

        public float NearClipPlane
        {
            get
            {
                return _nearClipPlane;
            }
            set
            {
                _nearClipPlane = value;
            }
        }

        public float FarClipPlane
        {
            get
            {
                return _farClipPlane;
            }
            set
            {
                _farClipPlane = value;
            }
        }

        public Rect NormalizedViewPortRect
        {
            get
            {
                return _normalizedViewPortRect;
            }
            set
            {
                _normalizedViewPortRect = value;
            }
        }

        public bool HDR
        {
            get
            {
                return _hdr;
            }
            set
            {
                _hdr = value;
            }
        }

        public bool OcclusionCulling
        {
            get
            {
                return _occlusionCulling;
            }
            set
            {
                _occlusionCulling = value;
            }
        }

        public RenderingPath RenderingPath
        {
            get
            {
                return _renderingPath;
            }
            set
            {
                _renderingPath = value;
            }
        }

        /// <summary>
        /// Hides MtInfo.Serializer with new; the base serializer writes nothing, so only the fields
        /// below are stored.
        /// </summary>
        public new class Serializer : SerializerSimple<MtCameraInfo>
        {
            public override void SerializeContents(MtCameraInfo value, ISerializationWriter writer)
            {
                writer.Write("Orthographic", value._orthographic);
                // The key is spelled "FieldofView" here and in DeserializeContents; both must stay
                // identical or the value will not round-trip.
                writer.Write("FieldofView", value._fieldofView);
                writer.Write("OrthographicSize", value._orthographicSize);
                writer.Write("ClearFlags", value._clearFlags);
                writer.Write("BackgroundColor", value._backgroundColor);
                writer.Write("Depth", value._depth);
                writer.Write("CullingMask", value._cullingMask);
                writer.Write("NearClipPlane", value._nearClipPlane);
                writer.Write("FarClipPlane", value._farClipPlane);
                writer.Write("NormalizedViewPortRect", value._normalizedViewPortRect);
                writer.Write("HDR", value._hdr);
                writer.Write("OcclusionCulling", value._occlusionCulling);
                writer.Write("RenderingPath", value._renderingPath);
            }

            public override void DeserializeContents(MtCameraInfo value, int version, ISerializationReader reader)
            {
                value._orthographic = reader.Read<bool>("Orthographic");
                value._fieldofView = reader.Read<float>("FieldofView");
                value._orthographicSize = reader.Read<float>("OrthographicSize");
                value._clearFlags = reader.Read<CameraClearFlags>("ClearFlags");
                value._backgroundColor = reader.Read<Color>("BackgroundColor");
                value._depth = reader.Read<float>("Depth");
                value._cullingMask = reader.Read<int>("CullingMask");
                value._nearClipPlane = reader.Read<float>("NearClipPlane");
                value._farClipPlane = reader.Read<float>("FarClipPlane");
                value._normalizedViewPortRect = reader.Read<Rect>("NormalizedViewPortRect");
                value._hdr = reader.Read<bool>("HDR");
                value._occlusionCulling = reader.Read<bool>("OcclusionCulling");
                value._renderingPath = reader.Read<RenderingPath>("RenderingPath");
            }
        }
    }
}
