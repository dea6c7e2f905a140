using UnityEngine;
using UnityEngine.UI;

namespace ModestTree.Dalrelor
{
    /// <summary>
    /// The vertex helper Mgui graphics fill their mesh with; made from a mesh it starts with that
    /// mesh's vertices and triangles.
    /// </summary>
    public class MgVertexHelper : VertexHelper
    {
        public MgVertexHelper()
        {
        }

        public MgVertexHelper(Mesh mesh)
        {
            var positions = mesh.vertices;
            var colors = mesh.colors32;
            var uvs = mesh.uv;
            for (int i = 0; i < positions.Length; i++)
            {
                AddVert(
                    positions[i],
                    i < colors.Length ? colors[i] : (Color32)Color.white,
                    i < uvs.Length ? (Vector4)uvs[i] : Vector4.zero);
            }
            var triangles = mesh.triangles;
            for (int i = 0; i + 2 < triangles.Length; i += 3)
                AddTriangle(triangles[i], triangles[i + 1], triangles[i + 2]);
        }

        /// <summary>
        /// Adds four vertices as a quad of two triangles.
        /// </summary>
        public void AddUIVertexQuad(UIVertex[] verts)
        {
            int start = currentVertCount;
            for (int i = 0; i < 4; i++)
                AddVert(verts[i]);
            AddTriangle(start, start + 1, start + 2);
            AddTriangle(start + 2, start + 3, start);
        }
    }
}
