/*
 * Describes one 3D gizmo editing session and starts or ends it. Gizmo3dInputArgs holds the camera
 * and render layer, the transform to mirror, and the edit contexts for position, rotation, scale,
 * light type and camera settings, plus the modes the session allows. Gizmos3dFacade passes a
 * filled args object to a spawn notifier, which starts the session. Its Despawn ends the session
 * only while one is running.
 */
using System;
using System.Collections.Generic;
using ModestTree;
using UnityEngine;
using ModestTree.Dalrelor;
using Zenject;

namespace ModestTree.Mellevo
{
    public class Gizmo3dInputArgs : DisposableCollectorBase
    {
        /// <summary>
        /// Invoked when a switch to a different, permitted mode goes ahead, before the previous
        /// mode's handler is despawned.
        /// </summary>
        public Action ModeChangedCallback;
        public MgMonoControl FocusRoot;

        public RectTransform UiParent;

        public Camera Camera;
        public int RenderLayer;

        /// <summary>
        /// When set, position, rotation and local scale are copied from the edit contexts onto it,
        /// at most once per tick in which any of them changed.
        /// </summary>
        public Transform Transform;
        public GameObject FocusObject3d;

        public IEditContext PositionContext;
        public IEditContext RotationContext;
        public IEditContext ScaleContext;
        public IEditContext LightTypeContext;

        /// <summary>
        /// Returns null when there is no position context or it cannot supply a value right now, so
        /// callers must handle a missing position.
        /// </summary>
        public Vector3? TryGetPosition()
        {
            if (PositionContext != null && PositionContext.CanGetValue)
            {
                return PositionContext.GetValue<Vector3>();
            }

            return null;
        }

        /// <summary>
        /// Only modes listed here can be switched to; at least one of them must be a real mode, or
        /// choosing the starting mode fails.
        /// </summary>
        public readonly List<Gizmo3dModes> ValidModes = new List<Gizmo3dModes>();

        public class CameraArgsInfo
        {
            public IEditContext NearClipContext;
            public IEditContext FarClipContext;
            public IEditContext FovContext;
            public IEditContext AspectContext;
            public IEditContext IsOrthographicContext;
        }

        // We create this by default in code to avoid null reference exceptions
        // but we allow outside users to extract this and re-set it to null
        // if they wish to disable the camera edit mode
        public CameraArgsInfo CameraArgs = new CameraArgsInfo();
    }

    public class Gizmos3dFacade : Kernel
    {
        readonly PoolSpawnNotifier<Gizmo3dInputArgs> _spawnNotifier;
        readonly Gizmo3dUserSettings _gizmoModel;

        public Gizmos3dFacade(
            PoolSpawnNotifier<Gizmo3dInputArgs> spawnNotifier,
            Gizmo3dUserSettings gizmoModel)
        {
            _spawnNotifier = spawnNotifier;
            _gizmoModel = gizmoModel;
        }

        public bool IsSpawned
        {
            get { return _spawnNotifier.IsSpawned; }
        }

        public Gizmo3dUserSettings GizmoModel
        {
            get { return _gizmoModel; }
        }

        public void Spawn(Gizmo3dInputArgs args)
        {
            _spawnNotifier.TriggerSpawn(args);
        }

        public void Despawn()
        {
            // The guard makes a call with nothing spawned do nothing, so Despawn can be called at
            // any time.
            if (_spawnNotifier.IsSpawned)
            {
                _spawnNotifier.TriggerDespawn();
            }
        }
    }
}
