/*
 * Shared base for gizmo drawers: it creates handles through GizmoHandleManager, routes each
 * handle's begin, tick and end streams to overridable callbacks, and puts the handle on the
 * viewport layer that matches the camera's culling mask. Every created handle is tracked so
 * HideGizmo can drop the subscriptions and return the handles to the pool. Subclasses create their
 * handles in ShowGizmo and implement Draw, which PostRender calls, to place the handles and draw
 * lines. _lastViewportPosition is the drag anchor: it is set at drag begin and moved forward by
 * subclasses on each tick. CreateGizmoHandle reads _currentCamera, so the camera must be set
 * before ShowGizmo runs.
 */
using System.Collections.Generic;
using ModestTree.Dalrelor;
using ModestTree.Util;
using UniRx;
using UnityEngine;
using Zenject;

namespace ModestTree.Mellevo
{
    public abstract class DrawGizmoBase<T> : IDisplayGizmo
    {
        /// <summary>
        /// Number of segments per circle drawn by subclasses; 36 gives steps of 10 degrees.
        /// </summary>
        protected const int SampleLinesCount = 36;
        protected readonly GizmoManager _gizmoManager;
        protected readonly GizmoHandleManager _gizmoHandleManager;
        /// <summary>
        /// Holds the stream subscriptions made in CreateGizmoHandle, so they can be flushed
        /// together in HideGizmo.
        /// </summary>
        protected readonly DisposeGroup _disposeGroup = new DisposeGroup();
        /// <summary>
        /// Every handle created through CreateGizmoHandle, kept so HideGizmo can release each one.
        /// </summary>
        protected readonly List<GizmoHandle> _handles = new List<GizmoHandle>();
        /// <summary>
        /// Viewport position of the previous pointer sample; subclasses measure each tick's motion
        /// from it.
        /// </summary>
        protected Vector2 _lastViewportPosition;

        /// <summary>
        /// Camera the handles belong to; it is given to each handle as GizmoCamera and chooses the
        /// handle's layer.
        /// </summary>
        [InjectOptional] protected Camera _currentCamera;

        public DrawGizmoBase(
            GizmoManager gizmoManager,
            GizmoHandleManager gizmoHandleManager)
        {
            _gizmoManager = gizmoManager;
            _gizmoHandleManager = gizmoHandleManager;
        }

        public abstract void ShowGizmo();

        public virtual void HideGizmo()
        {
            // The subscriptions are flushed before the handles go back to the pool, where another
            // drawer may take them.
            _disposeGroup.Flush();

            foreach (var handle in _handles)
            {
                _gizmoHandleManager.ReleaseGizmoHandle(handle);
            }

            // Emptied so that a later ShowGizmo starts fresh and the same handle is not released
            // twice.
            _handles.Clear();
        }

        protected virtual void OnGizmoChangeBegin(GizmoHandle sender, Vector2 viewportPosition)
        {
            _gizmoManager.TriggerGizmoHandleChangeBegin();

            // The anchor is recorded only when the handle reports IsActive; the subclasses' tick
            // handlers also ignore inactive senders.
            if (sender.IsActive)
            {
                _lastViewportPosition = viewportPosition;
            }
        }

        /// <summary>
        /// Does nothing by default; subclasses override it to turn pointer motion into model
        /// changes.
        /// </summary>
        protected virtual void OnGizmoChangeTick(GizmoHandle sender, Vector2 viewportPosition)
        {
        }

        protected virtual void OnGizmoChangeEnd(GizmoHandle sender, Vector2 viewportPosition)
        {
            _gizmoManager.TriggerGizmoHandleChangeEnd();
        }

        protected abstract void Draw();

        public virtual void PreCull()
        {
        }

        public virtual void PostRender()
        {
            Draw();
        }

        /// <summary>
        /// Recurses through all children, so every renderer in the handle prefab ends up on the
        /// same layer.
        /// </summary>
        private void SetLayer(GameObject gameObject, int layer)
        {
            gameObject.layer = layer;

            foreach (var childTransform in gameObject.transform.GetChildren())
            {
                SetLayer(childTransform.gameObject, layer);
            }
        }

        /// <summary>
        /// Colours are set before the handle is activated at the end, so the handle's OnEnable
        /// reset to NormalColor uses the colour given here. Each lambda captures its own handle, so
        /// the callbacks know which handle sent the event.
        /// </summary>
        protected GizmoHandle CreateGizmoHandle(string name, GizmoStyle style, Color normalColor)
        {
            var gizmoHandle = _gizmoHandleManager.CreateGizmoHandle(name, style);
            gizmoHandle.NormalColor = normalColor;
            gizmoHandle.ActiveColor = GizmoSettings.ActiveColor;

            gizmoHandle.GizmoChangeBeginStream.Subscribe(args => OnGizmoChangeBegin(gizmoHandle, args))
                .AddTo(_disposeGroup);

            gizmoHandle.GizmoChangeTickStream.Subscribe(args => OnGizmoChangeTick(gizmoHandle, args))
                .AddTo(_disposeGroup);

            gizmoHandle.GizmoChangeEndStream.Subscribe(args => OnGizmoChangeEnd(gizmoHandle, args))
                .AddTo(_disposeGroup);
            gizmoHandle.GizmoCamera = _currentCamera;
            SetLayer(gizmoHandle.gameObject, GetCameraLayer(_currentCamera));

            _handles.Add(gizmoHandle);
            gizmoHandle.gameObject.SetActive(true);
            return gizmoHandle;
        }

        /// <summary>
        /// Returns the first of the four viewport handle layers found in the camera's culling mask,
        /// checked in order 1 to 4. For example, a mask that contains both the Viewport2 and
        /// Viewport3 layers gives Viewport2GizmoHandle.
        /// </summary>
        private int GetCameraLayer(Camera camera)
        {
            var viewportLayer1 = LayerMask.NameToLayer("Viewport1GizmoHandle");
            var viewportLayer2 = LayerMask.NameToLayer("Viewport2GizmoHandle");
            var viewportLayer3 = LayerMask.NameToLayer("Viewport3GizmoHandle");
            var viewportLayer4 = LayerMask.NameToLayer("Viewport4GizmoHandle");

            if (((LayerMask)camera.cullingMask).ContainsLayer(viewportLayer1))
            {
                return viewportLayer1;
            }
            if (((LayerMask)camera.cullingMask).ContainsLayer(viewportLayer2))
            {
                return viewportLayer2;
            }
            if (((LayerMask)camera.cullingMask).ContainsLayer(viewportLayer3))
            {
                return viewportLayer3;
            }
            if (((LayerMask)camera.cullingMask).ContainsLayer(viewportLayer4))
            {
                return viewportLayer4;
            }

            // With no match the handle stays on layer 0, Unity's Default layer.
            return 0;
        }
    }
}
