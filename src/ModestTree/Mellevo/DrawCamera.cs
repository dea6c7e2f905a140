/*
 * Abstract gizmo drawer for Camera targets, holding an aspect value and a full unit rect for
 * subclasses.
 */
using UnityEngine;

namespace ModestTree.Mellevo
{
    public abstract class DrawCamera : DrawGizmoBase<Camera>
    {
        protected float _aspect;
        protected Rect _standard = new Rect(0, 0, 1, 1);

        public DrawCamera(GizmoManager gizmoManager, GizmoHandleManager gizmoHandleManager)
          : base(gizmoManager, gizmoHandleManager)
        { }
    }
}
