// Stand-in of the game engine's UI mesh builder and layout/mask components: vertices and
// triangles are kept in lists; nothing is drawn.
using System;
using System.Collections.Generic;
using UnityEngine.EventSystems;

namespace UnityEngine
{
    [Serializable]
    public struct UIVertex
    {
        public Vector3 position;
        public Vector3 normal;
        public Vector4 tangent;
        public Color32 color;
        public Vector4 uv0;
        public Vector4 uv1;
        public Vector4 uv2;
        public Vector4 uv3;

        public static UIVertex simpleVert = new UIVertex
        {
            position = Vector3.zero,
            normal = Vector3.back,
            tangent = new Vector4(1f, 0f, 0f, -1f),
            color = new Color32(255, 255, 255, 255),
        };
    }
}

namespace UnityEngine.UI
{
    public class VertexHelper : IDisposable
    {
        readonly List<UIVertex> m_Vertices = new List<UIVertex>();
        readonly List<int> m_Indices = new List<int>();

        public VertexHelper() { }

        public int currentVertCount => m_Vertices.Count;

        public void Clear()
        {
            m_Vertices.Clear();
            m_Indices.Clear();
        }

        public void AddVert(Vector3 position, Color32 color, Vector4 uv0)
        {
            var v = UIVertex.simpleVert;
            v.position = position;
            v.color = color;
            v.uv0 = uv0;
            m_Vertices.Add(v);
        }

        public void AddVert(UIVertex v) => m_Vertices.Add(v);

        public void AddTriangle(int idx0, int idx1, int idx2)
        {
            m_Indices.Add(idx0);
            m_Indices.Add(idx1);
            m_Indices.Add(idx2);
        }

        public void PopulateUIVertex(ref UIVertex vertex, int i) => vertex = m_Vertices[i];

        public void SetUIVertex(UIVertex vertex, int i) => m_Vertices[i] = vertex;

        /// <summary>Writes the vertices out as a triangle list (three per triangle).</summary>
        public void GetUIVertexStream(List<UIVertex> stream)
        {
            stream.Clear();
            foreach (var index in m_Indices) stream.Add(m_Vertices[index]);
        }

        public void AddUIVertexTriangleStream(List<UIVertex> verts)
        {
            var start = m_Vertices.Count;
            for (var i = 0; i < verts.Count; i++)
            {
                m_Vertices.Add(verts[i]);
                m_Indices.Add(start + i);
            }
        }

        /// <summary>
        /// Only positions, colours and triangle indices reach the mesh in this stub, while Unity's
        /// FillMesh also writes normals, tangents and UV channels and throws when there are 65000
        /// or more vertices.
        /// </summary>
        public void FillMesh(Mesh mesh)
        {
            mesh.Clear();
            var positions = new List<Vector3>();
            var colors = new List<Color32>();
            foreach (var v in m_Vertices)
            {
                positions.Add(v.position);
                colors.Add(v.color);
            }
            mesh.SetVertices(positions);
            mesh.SetColors(colors);
            mesh.SetTriangles(m_Indices, 0);
        }

        public void Dispose() => Clear();
    }

    public class LayoutElement : UIBehaviour
    {
        [SerializeField] float m_MinWidth = -1;
        [SerializeField] float m_MinHeight = -1;
        [SerializeField] float m_PreferredWidth = -1;
        [SerializeField] float m_PreferredHeight = -1;

        // Nothing is laid out here, so a changed size asks for no rebuild.
        protected void SetDirty() { }

        public virtual float minWidth { get => m_MinWidth; set => m_MinWidth = value; }
        public virtual float minHeight { get => m_MinHeight; set => m_MinHeight = value; }
        public virtual float preferredWidth { get => m_PreferredWidth; set => m_PreferredWidth = value; }
        public virtual float preferredHeight { get => m_PreferredHeight; set => m_PreferredHeight = value; }
    }

    public class RectMask2D : UIBehaviour
    {
        public Vector4 padding { get; set; }
    }
}
