/*
 * Mutable data bag passed to GizmoManager.ShowGizmo and held as the edit context value; it carries
 * the fields for every gizmo kind at once. GizmoManager reads IsWorld, UseSnap, IsUniformScale,
 * ColliderType, LightType and Orthographic to choose drawers. The other fields are left to the
 * drawers.
 */
using UnityEngine;

namespace ModestTree.Mellevo
{
    public class GizmoModel
    {
        /// <summary>
        /// Returned by GizmoManager.CenterPosition and CenterRotation; the position is also the
        /// point whose distance from the camera sets handle length and scale.
        /// </summary>
        public Vector3 Position;
        public Quaternion Rotation;

        public bool UseSnap;
        public bool IsWorld;

        public Vector3 Scale;
        public bool IsUniformScale;

        public Vector3 BoundCenter;

        public Vector3 BoundSize;

        public Vector3 PivotPoint;
        public Vector3 DeltaPosition;
        
        public MtColliderInfo.UnityColliderType ColliderType;

        public Vector3 Center;
        public Vector3 Size;
        public float Radius;
        public float Height;
        public int Direction;

        public int[] Indices;
        public Vector3[] Vertices;

        public LightType LightType;
        public float Range;
        public float SpotAngle;
        public Quaternion DirectionalLightDirection;

        public bool Orthographic;
        public float NearClipPlane;
        public float FarClipPlane;
        public float FieldOfView;
        public float OrthographicSize;
        public Rect Rect;
        
        public Matrix4x4 LocalToWorldMatrix;
        public Matrix4x4 WorldToLocalMatrix;
    }
}
