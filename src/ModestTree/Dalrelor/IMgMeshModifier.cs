/*
 * Hooks that let an implementer alter UI mesh geometry.
 */
using UnityEngine;

namespace ModestTree.Dalrelor
{
    public interface IMgMeshModifier
    {
        /// <summary>
        /// Marked obsolete with error false, so calls still compile, only warning.
        /// </summary>
        [System.Obsolete("use IMeshModifier.ModifyMesh (VertexHelper verts) instead", false)]
        void ModifyMesh(Mesh mesh);

        void ModifyMesh(MgVertexHelper verts);
    }
}
