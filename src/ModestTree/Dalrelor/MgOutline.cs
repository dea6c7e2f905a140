/*
 * Outline effect built from four diagonally offset shadow copies of the mesh.
 */
using UnityEngine;
using UnityEngine.UI;

namespace ModestTree.Dalrelor
{
    [AddComponentMenu("MGUI/Effects/Outline", 15)]
    public class MgOutline : MgShadow
    {
        protected MgOutline()
        {}

        public override void ModifyMesh(MgVertexHelper vh)
        {
            if (!IsActive)
                return;

            var verts = MgListPool<UIVertex>.Get();
            vh.GetUIVertexStream(verts);

            // Each of the four shadow passes appends one copy of the current range, so N vertices
            // grow to 5N.
            int neededCpacity = verts.Count * 5;
            if (verts.Capacity < neededCpacity)
                verts.Capacity = neededCpacity;

            int start = 0;
            int end = verts.Count;
            // Each pass turns the range [start, end) into offset shadow vertices in place and
            // appends unshifted copies after it. The next pass works on those copies, so after
            // four passes the originals sit last and draw on top.
            ApplyShadowZeroAlloc(verts, effectColor, start, verts.Count, effectDistance.x, effectDistance.y);

            start = end;
            end = verts.Count;
            ApplyShadowZeroAlloc(verts, effectColor, start, verts.Count, effectDistance.x, -effectDistance.y);

            start = end;
            end = verts.Count;
            ApplyShadowZeroAlloc(verts, effectColor, start, verts.Count, -effectDistance.x, effectDistance.y);

            start = end;
            end = verts.Count;
            ApplyShadowZeroAlloc(verts, effectColor, start, verts.Count, -effectDistance.x, -effectDistance.y);

            vh.Clear();
            vh.AddUIVertexTriangleStream(verts);
            MgListPool<UIVertex>.Release(verts);
        }
    }
}
