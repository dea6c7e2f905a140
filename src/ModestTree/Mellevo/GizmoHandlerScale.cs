/*
 * Runs a scale gizmo that takes its instance from a pool. OnSpawned stores the camera, render
 * layer and edit contexts, spawns three axis controls and subscribes to their drag events and to
 * the camera's after-render stream, with every subscription kept in _disposables. A drag start
 * builds a change handler for the grabbed axis, Update forwards each frame to that handler while
 * dragging, and a drag end despawns it. After each render, OnPostRender sizes the gizmo from the
 * frustum height, draws the axis lines and places the handles. OnDespawned flushes subscriptions,
 * ends any open drag, despawns controls and resets state, so OnSpawned must come before Update or
 * rendering.
 */
using System;
using ModestTree;
using System.Collections.Generic;
using UniRx;
using UnityEngine;
using UnityEngine.Serialization;
using Zenject;

using ModestTree.Util;

namespace ModestTree.Mellevo
{
    /// <summary>
    /// Pooled scale gizmo: one handle per local axis, with a line drawn from the centre to each
    /// handle after every camera render.
    /// </summary>
    public class GizmoHandlerScale : IPoolable<Camera, int, IEditContext, IEditContext, IEditContext>, IGizmoModeHandler
    {
        /// <summary>
        /// Builds a separate handler object for each drag; only one is held at a time in
        /// _changeHandler.
        /// </summary>
        private readonly GizmoControlHandlerSpawner _changeHandlerSpawner;
        private readonly Settings _settings;
        private readonly GizmoControlSpawner _gizmoControlSpawner;
        private readonly Pool _pool;

        /// <summary>
        /// Position and rotation contexts are read here; the position and scale contexts go to the
        /// drag handler, and any of them may be null.
        /// </summary>
        IEditContext _positionContext;
        IEditContext _rotationContext;
        IEditContext _scaleContext;

        private Camera _camera;
        private int _renderLayer;
        /// <summary>
        /// Set and cleared together with _changeHandler, so Update can rely on this flag alone
        /// before calling the handler.
        /// </summary>
        private bool _isDragging;
        private IGizmoControlHandler _changeHandler;

        /// <summary>
        /// Holds the subscriptions made in SpawnControl and OnSpawned; OnDespawned flushes it, and
        /// OnSpawned asserts that it is empty.
        /// </summary>
        private readonly DisposeGroup _disposables = new DisposeGroup();
        /// <summary>
        /// Keyed by axis; Add throws on a duplicate key, so each type may be spawned once per use.
        /// </summary>
        private readonly Dictionary<ControlTypes, GizmoControl> _controls = new Dictionary<ControlTypes, GizmoControl>();

        public GizmoHandlerScale(
            Pool pool,
            GizmoControlSpawner gizmoControlSpawner,
            Settings settings,
            GizmoControlHandlerSpawner changeHandlerSpawner)
        {
            _changeHandlerSpawner = changeHandlerSpawner;
            _settings = settings;
            _gizmoControlSpawner = gizmoControlSpawner;
            _pool = pool;
            // Leaves a newly built instance in the same state as one that has just been despawned.
            SetDefaults();
        }

        /// <summary>
        /// Resets all state so OnSpawned's empty checks hold for the next use from the pool.
        /// </summary>
        void SetDefaults()
        {
            _positionContext = null;
            _rotationContext = null;
            _scaleContext = null;
            _camera = null;
            _renderLayer = 0;
            _isDragging = false;
            _changeHandler = null;
        }

        /// <summary>
        /// Hands this instance back to the pool it was constructed with.
        /// </summary>
        public void Despawn()
        {
            _pool.Despawn(this);
        }

        GizmoControl SpawnControl(ControlTypes type, Color color)
        {
            // The control is named after the enum member, for example "XAxis", and uses
            // _renderLayer, which must therefore be set first.
            var control = _gizmoControlSpawner.Spawn(type.ToString(), GizmoStyle.ScaleStyle, color, _renderLayer);
            // The lambda captures type, so a drag start reports which axis was grabbed.
            control.GizmoDragStarted.Subscribe(_ => OnGizmoChangeStarted (type)).AddTo(_disposables);
            control.GizmoDragEnded.Subscribe(_ => OnGizmoChangeEnded()).AddTo(_disposables);
            _controls.Add(type, control);
            return control;
        }

        public void OnSpawned(
            Camera camera, int renderLayer, IEditContext positionContext, IEditContext rotationContext, IEditContext scaleContext)
        {
            Assert.That(_disposables.IsEmpty);
            // Controls from a previous use must already have been despawned and cleared.
            Assert.That(_controls.Count == 0);
            // These fields are assigned before the SpawnControl calls below because SpawnControl
            // reads _renderLayer.
            _camera = camera;
            _renderLayer = renderLayer;
            _positionContext = positionContext;
            _rotationContext = rotationContext;
            _scaleContext = scaleContext;

            SpawnControl(ControlTypes.XAxis, GizmoSettings.XAxisColor);
            SpawnControl(ControlTypes.YAxis, GizmoSettings.YAxisColor);
            SpawnControl(ControlTypes.ZAxis, GizmoSettings.ZAxisColor);

            // GetOrAddComp attaches the camera event component if it is missing; the subscription
            // ends when _disposables is flushed.
            camera.gameObject.GetOrAddComp<CameraMonoBehaviourEvents>().AfterRenderStream
                .Subscribe(_ => OnPostRender()).AddTo(_disposables);
        }

        void OnGizmoChangeEnded()
        {
            Assert.That(_isDragging);
            Assert.IsNotNull(_changeHandler);

            // The handler is despawned before its reference is dropped, which returns it while it
            // is still reachable.
            _changeHandler.Despawn();
            _changeHandler = null;
            _isDragging = false;
        }

        /// <summary>
        /// Only one drag at a time; the handler is chosen by the grabbed axis.
        /// </summary>
        void OnGizmoChangeStarted(ControlTypes type)
        {
            Assert.That(!_isDragging);
            Assert.IsNull(_changeHandler);

            // GetChangeHandler indexes _controls, so this depends on the controls spawned in
            // OnSpawned.
            _changeHandler = GetChangeHandler(type);
            _isDragging = true;
        }

        public void Update()
        {
            if (_isDragging)
            {
                _changeHandler.Update();
            }
        }

        /// <summary>
        /// Axes go to the spawner rotated so the dragged axis comes first, then the other two in
        /// cyclic order (x,y,z / y,z,x / z,x,y); the enum value is passed as an int index.
        /// </summary>
        IGizmoControlHandler GetChangeHandler(ControlTypes type)
        {
            // The axes are read once at drag start from the current rotation and passed by value,
            // so the handler keeps them for the whole drag.
            Vector3 right, up, forward;
            GetAxes(out right, out up, out forward);

            switch (type)
            {
                case ControlTypes.XAxis:
                    // For example, dragging Y passes up, forward, right and index 1.
                    return _changeHandlerSpawner.SpawnDragScaleOnAxis(_controls[type], _camera, _positionContext, _scaleContext, right, up, forward, (int)type);
                case ControlTypes.YAxis:
                    return _changeHandlerSpawner.SpawnDragScaleOnAxis(_controls[type], _camera, _positionContext, _scaleContext, up, forward, right, (int)type);
                case ControlTypes.ZAxis:
                    return _changeHandlerSpawner.SpawnDragScaleOnAxis(_controls[type], _camera, _positionContext, _scaleContext, forward, right, up, (int)type);
            }

            // Reached only for a value outside the three enum members.
            throw Assert.CreateException();
        }

        void GetAxes(out Vector3 rightDir, out Vector3 upDir, out Vector3 forwardDir)
        {
            var rotation = CurrentRotation;
            rightDir = rotation * Vector3.right;
            upDir = rotation * Vector3.up;
            forwardDir = rotation * Vector3.forward;
        }

        /// <summary>
        /// Returns the unrotated local unit axis; CurrentRotation is not applied here.
        /// </summary>
        Vector3 GetAxis(ControlTypes type)
        {
            switch (type)
            {
                case ControlTypes.XAxis:
                    return Vector3.right;
                case ControlTypes.YAxis:
                    return Vector3.up;
                case ControlTypes.ZAxis:
                    return Vector3.forward;
            }

            throw Assert.CreateException();
        }

        public void OnDespawned()
        {
            // Subscriptions are cut first, so no drag or render callback fires during teardown.
            _disposables.Flush();

            // A drag still open at despawn is closed here, which despawns its handler.
            if (_changeHandler != null)
            {
                OnGizmoChangeEnded();
            }

            foreach (var control in _controls.Values)
            {
                control.Despawn();
            }

            // Emptying the map keeps OnSpawned's count assertion true for the next use.
            _controls.Clear();
            SetDefaults();
        }

        enum ControlTypes
        {
            XAxis, YAxis, ZAxis
        }

        /// <summary>
        /// Falls back to the origin when no position context is bound.
        /// </summary>
        Vector3 CurrentPosition
        {
            get
            {
                if (_positionContext == null)
                {
                    return Vector3.zero;
                }
                return _positionContext.GetValue<Vector3>();
            }
        }

        /// <summary>
        /// Falls back to no rotation when no rotation context is bound.
        /// </summary>
        Quaternion CurrentRotation
        {
            get
            {
                if (_rotationContext == null)
                {
                    return Quaternion.identity;
                }
                return _rotationContext.GetValue<Quaternion>();
            }
        }

        /// <summary>
        /// Handles are only repositioned while idle, so during a drag the change handler's
        /// placement of the handle is left as is and the axis lines follow it.
        /// </summary>
        public void OnPostRender()
        {
            // Length and handle scale are fractions of the frustum height at the gizmo, e.g. a
            // height of 10 with ratios 0.2 and 0.03 gives a length of 2 and a scale of 0.3.
            var position = CurrentPosition;
            var rotation = CurrentRotation;
            var frustumHeight = GizmoHandlerUtil.GetFrustumHeightAtPosition(_camera, position);
            var length = _settings.LengthToFrustumRatio * frustumHeight;
            var scale = frustumHeight * _settings.ControlScaleToFrustumRatio;

            // Lines are drawn before the handles are moved, so they use the handle positions from
            // the previous placement.
            DrawGizmo(position, rotation, length);

            if (!_isDragging)
            {
                DrawGizmoHandle(position, rotation, length, scale);
            }
        }

        /// <summary>
        /// Lines run to the controls' current positions rather than computed ones, so they also
        /// follow a handle being dragged.
        /// </summary>
        void DrawGizmo(Vector3 position, Quaternion rotation, float length)
        {
            using (var block = DisposeBlock.Spawn())
            {
                // The list is rented through the block and returned when the using scope ends.
                var linePoints = block.Spawn(ListPool<Vector3>.Instance);

                var xdirection = _controls[ControlTypes.XAxis];
                // Each line has two points, the centre and the handle; the list is cleared
                // afterwards so the next axis can reuse it.
                linePoints.Add(position);
                linePoints.Add(xdirection.transform.position);
                GizmoUtil.DrawLines(linePoints, _controls[ControlTypes.XAxis].CurrentColor);
                linePoints.Clear();

                var ydirection = _controls[ControlTypes.YAxis];
                linePoints.Add(position);
                linePoints.Add(ydirection.transform.position);
                GizmoUtil.DrawLines(linePoints, _controls[ControlTypes.YAxis].CurrentColor);
                linePoints.Clear();

                var zdirection = _controls[ControlTypes.ZAxis];
                linePoints.Add(position);
                linePoints.Add(zdirection.transform.position);
                GizmoUtil.DrawLines(linePoints, _controls[ControlTypes.ZAxis].CurrentColor);
                linePoints.Clear();
            }
        }

        /// <summary>
        /// Each handle sits at length along its local axis, facing along it, with its up taken from
        /// the camera-to-handle direction.
        /// </summary>
        void DrawGizmoHandle(Vector3 position, Quaternion rotation, float length, float scale)
        {
            var xHandle = _controls[ControlTypes.XAxis];
            // With identity rotation and length 2, the handle sits at position + (2, 0, 0).
            xHandle.transform.position = position + rotation * Vector3.right * length;
            // The handle faces along the rotated axis, with the camera-to-handle direction as its
            // up hint.
            xHandle.transform.rotation = Quaternion.LookRotation(rotation * Vector3.right, xHandle.transform.position - _camera.transform.position);
            // Uniform scale on all three components.
            xHandle.transform.localScale = Vector3.one * scale;

            var yHandle = _controls[ControlTypes.YAxis];
            yHandle.transform.position = position + rotation * Vector3.up * length;
            yHandle.transform.rotation = Quaternion.LookRotation(rotation * Vector3.up, yHandle.transform.position - _camera.transform.position);
            yHandle.transform.localScale = Vector3.one * scale;

            var zHandle = _controls[ControlTypes.ZAxis];
            zHandle.transform.position = position + rotation * Vector3.forward * length;
            zHandle.transform.rotation = Quaternion.LookRotation(rotation * Vector3.forward, zHandle.transform.position - _camera.transform.position);
            zHandle.transform.localScale = Vector3.one * scale;
        }

        [Serializable]
        public class Settings
        {
            /// <summary>
            /// Both values are multipliers of the frustum height measured at the gizmo's position.
            /// </summary>
            public float LengthToFrustumRatio;
            public float ControlScaleToFrustumRatio;
        }

        /// <summary>
        /// The pool's parameter order matches OnSpawned's arguments.
        /// </summary>
        public class Pool : PoolableMemoryPool<Camera, int, IEditContext, IEditContext, IEditContext, GizmoHandlerScale>
        {
        }
    }
}
