/*
 * Mesh effect that writes each vertex's x and y position into its uv1 channel in place, leaving
 * the vertex count and other attributes unchanged.
 */
using UnityEngine;
using UnityEngine.UI;

namespace ModestTree.Dalrelor
{
    [AddComponentMenu("MGUI/Effects/Position As UV1", 16)]
    public class MgPositionAsUV1 : MgBaseMeshEffect
    {
        protected MgPositionAsUV1()
        {}

        public override void ModifyMesh(MgVertexHelper vh)
        {
            UIVertex v = new UIVertex();
            for (int i = 0; i < vh.currentVertCount; ++i)
            {
                vh.PopulateUIVertex(ref v, i);
                v.uv1 = new Vector2(v.position.x, v.position.y);
                vh.SetUIVertex(v, i);
            }
        }
    }
}
