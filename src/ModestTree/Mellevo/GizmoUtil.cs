/*
 * Immediate-mode GL drawing helpers. A shared line material is created lazily on first use: it
 * blends by source alpha, has no culling, no depth writes and no depth test, so lines draw on top
 * of everything. DrawLines draws in the current matrix space. The two trail methods switch to an
 * orthographic projection, so their points are in 0 to 1 screen coordinates with z forced to 0.
 */
using System.Collections.Generic;
using UnityEngine;
using System.Linq;

namespace ModestTree.Mellevo
{
    public static class GizmoUtil
    {
        static Material _lineMaterial;
        public static Material LineMaterial
        {
            get
            {
                if (_lineMaterial == null)
                {
                    InitLineMaterial();
                }

                return _lineMaterial;
            }
        }

        static void InitLineMaterial()
        {
            _lineMaterial = new Material(Shader.Find("Hidden/Internal-Colored"));
            // HideAndDontSave keeps the generated material out of the hierarchy and out of saved
            // scenes, and it is not unloaded with scenes.
            _lineMaterial.hideFlags = HideFlags.HideAndDontSave;
            _lineMaterial.SetInt("_SrcBlend", (int) UnityEngine.Rendering.BlendMode.SrcAlpha);
            _lineMaterial.SetInt("_DstBlend", (int) UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
            _lineMaterial.SetInt("_Cull", (int)UnityEngine.Rendering.CullMode.Off);
            _lineMaterial.SetInt("_ZWrite", 0);
            _lineMaterial.SetInt("_ZTest", (int) UnityEngine.Rendering.CompareFunction.Disabled);
        }
        public static void DrawLines(List<Vector3> points, Color color)
        {
            GL.PushMatrix();
            LineMaterial.SetPass(0);
            // GL.LINES joins points in pairs. For example, four points draw two separate segments,
            // not a connected path.
            GL.Begin(GL.LINES);

            GL.Color(color);

            foreach (var point in points)
            {
                GL.Vertex3(point.x, point.y, point.z);
            }

            GL.End();
            GL.PopMatrix();
        }

        public static void DrawGizmoTrail(List<Vector2> points, Material material)
        {
            // Each quad needs exactly four points, so a count that is not a multiple of four draws
            // nothing at all. For example, eight points draw two quads, while six points draw
            // none.
            if (points.Count() % 4 != 0)
            {
                return;
            }

            GL.PushMatrix();
            material.SetPass(0);
            GL.LoadOrtho();
            GL.Begin(GL.QUADS);

            foreach (var point in points)
            {
                GL.Vertex3(point.x, point.y, 0);
            }

            GL.End();
            GL.PopMatrix();
        }

        public static void DrawGizmoCircleTrail(List<Vector3> points, Material material)
        {
            // Each triangle needs three points, so a count such as seven makes the whole call draw
            // nothing.
            if (points.Count() % 3 != 0)
            {
                return;
            }

            GL.PushMatrix();
            material.SetPass(0);
            GL.LoadOrtho();
            GL.Begin(GL.TRIANGLES);

            foreach (var point in points)
            {
                GL.Vertex3(point.x, point.y, 0);
            }

            GL.End();
            GL.PopMatrix();
        }
    }
}
