/*
 * Draws the wireframe of a mesh collider from its index and vertex arrays, mapped into world
 * space, in the collider colour. It creates no handles, so this gizmo can only be viewed, not
 * edited. The Factory lets Zenject build instances from a Camera argument.
 */
using System.Collections.Generic;

using UnityEngine;
using Zenject;

/*
 * 描画方向[メッシュコライダー]
 */

namespace ModestTree.Mellevo
{
    public class DrawMeshCollider : DrawCollider<MeshCollider>
    {
        public DrawMeshCollider(GizmoManager gizmoManager, GizmoHandleManager gizmoHandleManager)
            : base(gizmoManager, gizmoHandleManager)
        {
        }

        /// <summary>
        /// No handles are created, so nothing in this gizmo can be dragged.
        /// </summary>
        public override void ShowGizmo()
        {
        }

        protected override void Draw()
        {
            DrawGizmo();
        }

        private void DrawGizmo()
        {
            var mesh = _gizmoManager.CurrentContext.Value;

            var points = new List<Vector3>();

            var indices = mesh.Indices;
            var vertices = mesh.Vertices;

            // Indices are read as a triangle list, so the length must be a whole multiple of
            // three. Each triangle adds its three edges as six points. An edge shared by two
            // triangles is added once for each. An empty index array produces an empty line list.
            for (var i = 0; i < indices.Length; i += 3)
            {
                // Each vertex is mapped from the collider's local space to world space with
                // LocalToWorldMatrix.
                points.Add(_gizmoManager.LocalToWorldMatrix.MultiplyPoint3x4(vertices[indices[i]]));
                points.Add(_gizmoManager.LocalToWorldMatrix.MultiplyPoint3x4(vertices[indices[i + 1]]));

                points.Add(_gizmoManager.LocalToWorldMatrix.MultiplyPoint3x4(vertices[indices[i + 1]]));
                points.Add(_gizmoManager.LocalToWorldMatrix.MultiplyPoint3x4(vertices[indices[i + 2]]));

                points.Add(_gizmoManager.LocalToWorldMatrix.MultiplyPoint3x4(vertices[indices[i + 2]]));
                points.Add(_gizmoManager.LocalToWorldMatrix.MultiplyPoint3x4(vertices[indices[i]]));
            }

            GizmoUtil.DrawLines(points, GizmoSettings.ColliderColor);
        }

        // ********************************
        // Factory クラス
        // ********************************

        public class Factory : PlaceholderFactory<Camera, DrawMeshCollider>
        {
        }
    }
}
