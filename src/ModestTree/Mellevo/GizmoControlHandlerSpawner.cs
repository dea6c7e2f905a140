/*
 * Holds one Zenject memory pool for each kind of gizmo handler: position on axis, camera clip
 * plane, camera field of view, scale, rotation and position on plane. It passes each spawn's
 * arguments unchanged to the matching pool. Spawn either reuses a despawned instance or creates
 * one, then passes the arguments to its OnSpawned. For the rotation and scale handlers, Despawn
 * returns the instance to the pool it came from.
 */
using UnityEngine;
using Zenject;

namespace ModestTree.Mellevo
{
    public class GizmoControlHandlerSpawner
    {
        readonly GizmoControlHandlerDragPositionOnAxis.Pool _dragPositionOnAxisHandlerPool;
        readonly GizmoControlHandlerDragCameraClipPlaneOnAxis.Pool _dragCameraClipPlaneOnAxisHandlerPool;
        readonly GizmoControlHandlerDragCameraFovOnAxis.Pool _dragCameraFovOnAxisHandlerPool;
        readonly GizmoControlHandlerDragScaleOnAxis.Pool _dragScaleOnAxisHandlerPool;

        readonly GizmoControlHandlerDragRotationOnAxis.Pool _dragRotationOnAxisHandlerPool;
        readonly GizmoControlHandlerDragPositionOnPlane.Pool _dragPositionOnPlaneHandlerPool;

        public GizmoControlHandlerSpawner(
            GizmoControlHandlerDragPositionOnAxis.Pool dragPositionOnAxisHandlerPool,
            GizmoControlHandlerDragCameraClipPlaneOnAxis.Pool dragCameraClipPlaneOnAxisHandlerPool,
            GizmoControlHandlerDragCameraFovOnAxis.Pool dragCameraFovOnAxisHandlerPool,
            GizmoControlHandlerDragScaleOnAxis.Pool dragScaleOnAxisHandlerPool,
            GizmoControlHandlerDragRotationOnAxis.Pool dragRotationOnAxisHandlerPool,
            GizmoControlHandlerDragPositionOnPlane.Pool dragPositionOnPlaneHandlerPool)
        {
            _dragScaleOnAxisHandlerPool = dragScaleOnAxisHandlerPool;
            _dragPositionOnAxisHandlerPool = dragPositionOnAxisHandlerPool;
            _dragCameraClipPlaneOnAxisHandlerPool = dragCameraClipPlaneOnAxisHandlerPool;
            _dragCameraFovOnAxisHandlerPool = dragCameraFovOnAxisHandlerPool;
            _dragRotationOnAxisHandlerPool = dragRotationOnAxisHandlerPool;
            _dragPositionOnPlaneHandlerPool = dragPositionOnPlaneHandlerPool;
        }

        /// <summary>
        /// The rotation handler reads the mouse and the current rotation inside OnSpawned, so the
        /// drag starts from the state at the moment of this call.
        /// </summary>
        public GizmoControlHandlerDragRotationOnAxis SpawnRotateAroundAxis(
            GizmoControl control,
            Camera camera,
            IEditContext positionContext,
            IEditContext rotationContext,
            Vector3 axis)
        {
            return _dragRotationOnAxisHandlerPool.Spawn(control, camera, positionContext, rotationContext, axis);
        }

        /// <summary>
        /// The two normals define the planes the scale handler intersects with the mouse ray.
        /// scaleAxis is the component index used when scaling is not uniform.
        /// </summary>
        public GizmoControlHandlerDragScaleOnAxis SpawnDragScaleOnAxis(
            GizmoControl control,
            Camera camera,
            IEditContext positionContext,
            IEditContext scaleContext,
            Vector3 axis,
            Vector3 normal1,
            Vector3 normal2,
            int scaleAxis)
        {
            return _dragScaleOnAxisHandlerPool.Spawn(
                control, camera, positionContext, scaleContext, axis, normal1, normal2, scaleAxis);
        }

        /// <summary>
        /// Arguments go to the pool in the same order they are received.
        /// </summary>
        public GizmoControlHandlerDragPositionOnAxis SpawnDragPositionOnAxis(
            GizmoControl control,
            Camera camera,
            IEditContext positionContext,
            Vector3 axis,
            Vector3 normal1,
            Vector3 normal2)
        {
            return _dragPositionOnAxisHandlerPool.Spawn(control, camera, positionContext, axis, normal1, normal2);
        }

        /// <summary>
        /// Unlike the rotation, scale and position-on-axis spawns, this takes no GizmoControl.
        /// </summary>
        public GizmoControlHandlerDragCameraClipPlaneOnAxis SpawnDragCameraClipPlaneOnAxis(
            Camera camera,
            IEditContext positionContext,
            IEditContext nearClipPlaneContext,
            IEditContext farClipPlaneContext,
            bool editNearClip,
            Vector3 axis)
        {
            return _dragCameraClipPlaneOnAxisHandlerPool.Spawn(
                camera, positionContext, nearClipPlaneContext, farClipPlaneContext, editNearClip, axis);
        }

        public GizmoControlHandlerDragCameraFovOnAxis SpawnDragCameraFovOnAxis(
            Camera camera,
            IEditContext positionContext,
            IEditContext fovContext,
            Vector3 axis)
        {
            return _dragCameraFovOnAxisHandlerPool.Spawn(
                camera, positionContext, fovContext, axis);
        }

        /// <summary>
        /// Takes a single plane normal and no GizmoControl.
        /// </summary>
        public GizmoControlHandlerDragPositionOnPlane SpawnDragPositionOnPlane(
            Camera camera, IEditContext positionContext, Vector3 normal)
        {
            return _dragPositionOnPlaneHandlerPool.Spawn(camera, positionContext, normal);
        }
    }
}
