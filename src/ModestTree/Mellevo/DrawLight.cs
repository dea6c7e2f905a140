/*
 * Abstract base for light gizmo drawers that fixes DrawGizmoBase to Light and passes both managers
 * on to it.
 */
using UnityEngine;

/*
 * ゲームオブジェクトの描画を行うハンドラクラスの基底クラス[ライト]
 */

namespace ModestTree.Mellevo
{
    public abstract class DrawLight : DrawGizmoBase<Light>
    {
        public DrawLight(GizmoManager gizmoManager, GizmoHandleManager gizmoHandleManager)
            : base(gizmoManager, gizmoHandleManager)
        {
        }
    }
}
