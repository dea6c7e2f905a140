using UniRx;
using UnityEngine;
using Zenject;

using ModestTree.Mellevo;

namespace ModestTree.Mellevo.Explorer.PlayerApi
{
    public class DragOnAxisEventArgs
    {
        // DraggedTarget and AllTargets are null when local mouse drag has no target to drag yet (in-between first and second mouse down)
        //   In that case, update gizmo parameters based on previously set parameters. i.e.
        //   start position and axis should remain fixed since it's based on the position 
        //   when the mouse was initially grabbed
        public TeakModel DraggedTarget;
        public TeakModel[] AllTargets;
        public Vector3 AxisStart;
        public Vector3 AxisEnd;
        // Position of target along axis. In the case of dragging the tail/head of a distance gizmo, this is 3d world position of
        // mouse when constrained to axis
        // In the case of dragging the middle of a distance gizmo, this is position of middle of the gizmo
        public Vector3 CurrentPosition;
        /// <summary>
        /// Where CurrentPosition falls along the axis from AxisStart to AxisEnd.
        /// </summary>
        public float NormalizedPosition;
    }
}
