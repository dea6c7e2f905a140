namespace ModestTree.Mellevo
{
    /// <summary>
    /// Handle the Collider options to draw
    /// </summary>
    public abstract class DrawCollider<T> : DrawGizmoBase<T>
    {
        /// <summary>
        /// Passes both managers straight to the base; adds no state of its own.
        /// </summary>
        public DrawCollider(GizmoManager gizmoManager, GizmoHandleManager gizmoHandleManager)
          : base(gizmoManager, gizmoHandleManager)
        {
        }
    }

}
