/*
 * Turns a viewport position on one camera into an ordered list of MgRaycastHit entries. It does
 * this in three passes: screen-space-camera canvases rendered by this camera, physics colliders
 * under the ray, and the camera's two virtual controls. The virtual controls bracket the result,
 * with the override hit first and the root hit last. Every canvas and collider hit is parented to
 * the root hit. Construct registers the camera with MgCameraRegistry and OnDestroy removes it, so
 * the two calls pair up over the component's life.
 */
using System;
using System.Collections.Generic;
using ModestTree.Util;
using UnityEngine;
using Zenject;

namespace ModestTree.Dalrelor
{
    public class MgCameraRaycaster : MonoBehaviour, ISubRaycaster
    {
        Camera _camera;
        bool _disposed;
        MgCameraRegistry _cameraRegistry;
        MgCanvasRegistry _canvasRegistry;

        MgVirtualControl _rootControl;
        MgVirtualControl _overrideControl;

        /// <summary>
        /// Reused across raycasts to avoid allocation. It doubles whenever a cast fills it.
        /// </summary>
        RaycastHit[] _raycastTemp = new RaycastHit[25];

        MgRaycastHit.Pool _hitPool;

        [Inject]
        public void Construct(MgCameraRegistry cameraRegistry, MgCanvasRegistry canvasRegistry, MgRaycastHit.Pool hitPool)
        {
            // Both virtual controls take the GameObject's name and have raycast events turned off.
            _rootControl = new MgVirtualControl(name);
            _rootControl.UseRaycastEvent = false;

            _hitPool = hitPool;
            _overrideControl = new MgVirtualControl(name);
            _overrideControl.UseRaycastEvent = false;

            _camera = GetComponent<Camera>();
            Assert.IsNotNull(_camera);

            _canvasRegistry = canvasRegistry;
            _cameraRegistry = cameraRegistry;
            // Construct must run before OnDestroy, which removes this same camera from the
            // registry.
            cameraRegistry.Add(_camera);
        }

        public IMgControl RootControl
        {
            get
            {
                return _rootControl;
            }
        }

        public IMgControl OverrideControl
        {
            get
            {
                return _overrideControl;
            }
        }

        /// <summary>
        /// Marks a raycaster that is never the root of a raycast pass (set on an added camera's).
        /// </summary>
        public bool IsNeverRootRaycaster { get; set; }

        public Camera Camera
        {
            get
            {
                return _camera;
            }
        }

        public void OnDestroy()
        {
            // Asserts that destruction happens only once.
            Assert.That(!_disposed);
            _disposed = true;
            _cameraRegistry.Remove(_camera);
        }

        public void Raycast(
            Vector2 viewportPos, Vector3? _,
            MgRaycastCanvasContext canvasContext,
            MgRaycastCameraContext __,
            MgRaycastHit parentHit, List<MgRaycastHit> buffer)
        {
            // To match other raycasters, don't return anything if we're outside the bounds
            if (viewportPos.x < 0f || viewportPos.x > 1f || viewportPos.y < 0f || viewportPos.y > 1f)
            {
                return;
            }

            // Built only after the bounds check, because the context asserts a 0..1 position.
            var cameraContext = new MgRaycastCameraContext(_camera, viewportPos);

            var worldPos = _camera.ViewportToWorldPoint(viewportPos);
            // Both hits are spawned up front so canvas and collider hits can use mainHit as their
            // parent. Only the override hit is added now, keeping it first in the buffer.
            var overrideHit = _hitPool.Spawn(_overrideControl, cameraContext, canvasContext, worldPos, parentHit);
            var mainHit = _hitPool.Spawn(_rootControl, cameraContext, canvasContext, worldPos, parentHit);

            buffer.Add(overrideHit);

            for (int i = 0; i < _canvasRegistry.Canvases.Count; i++)
            {
                var canvas = _canvasRegistry.Canvases[i];

                // Only interactable canvases in ScreenSpaceCamera mode that this camera renders
                // are raycast here. World-space canvases are reached through their colliders
                // below.
                if (canvas.CanvasCamera != _camera
                    || canvas.Canvas.renderMode != RenderMode.ScreenSpaceCamera
                    || !canvas.IsInteractable)
                {
                    continue;
                }

                var subRaycaster = canvas.GetComponent<ISubRaycaster>();

                if (subRaycaster != null)
                {
                    using (ProfileBlock.Start("Raycasting sub raycaster '{0}'", subRaycaster.GetType()))
                    {
                        subRaycaster.Raycast(viewportPos, worldPos, canvasContext, cameraContext, mainHit, buffer);
                    }
                }
            }

            using (ProfileBlock.Start("Raycasting 3D colliders"))
            {
                var ray = _camera.ViewportPointToRay(viewportPos);
                // Example: a camera that renders every layer gives ~mask = 0, then 4, then a mask
                // with every bit except 4 set. So physics hits only rendered layers other than
                // Ignore Raycast.
                var layerMask = (LayerMask)~_camera.cullingMask;
                // ignore the "Ignore Raycast" layer
                layerMask.value |= 4;
                layerMask.value = ~layerMask.value;

                var priorityHitList = ListPool<MgRaycastHit>.Instance.Spawn();
                var normalHitList = ListPool<MgRaycastHit>.Instance.Spawn();
                int count;
                // A full buffer may mean hits were dropped. Example: 25 hits in a 25-slot array
                // grows it to 50 and casts again, and the loop stops once count is below the
                // length.
                while (true)
                {
                    count = Physics.RaycastNonAlloc(
                        ray, _raycastTemp, _camera.farClipPlane, layerMask);

                    if (count < _raycastTemp.Length)
                    {
                        break;
                    }
                    _raycastTemp = new RaycastHit[_raycastTemp.Length * 2];
                }
                // Only the first 'count' entries are valid and sorted. Slots beyond hold leftovers
                // from earlier casts.
                Array.Sort(
                    _raycastTemp, 0, count, RaycastHitComparer.Instance);

                for (int i = 0; i < count; ++i)
                {
                    var canvases = ListPool<MgCanvas>.Instance.Spawn();
                    // A collider carrying an MgCanvas is treated as a world canvas. Exactly one
                    // interactable MgCanvas is expected on it.
                    _raycastTemp[i].collider.GetComponents(canvases);
                    if (canvases.Count > 0 && canvases[0].IsInteractable)
                    {
                        Assert.That(canvases.Count == 1);
                        var subRaycaster =
                            canvases[0].GetComponent<ISubRaycaster>();

                        if (subRaycaster != null)
                        {
                            // The world hit point becomes a normalized canvas position. The
                            // canvas's hits go straight into the buffer in ray order, ahead of all
                            // collider-control hits.
                            var normalizedCanvasPos =
                                canvases[0].CoordHelper.WorldPositionToNormalizedCanvasPosition(
                                    _raycastTemp[i].point);
                            subRaycaster.Raycast(
                                normalizedCanvasPos, _raycastTemp[i].point, canvasContext, cameraContext, mainHit, buffer);
                        }
                        ListPool<MgCanvas>.Instance.Despawn(canvases);
                    }
                    else
                    {
                        // Colliders tagged RaycastPriority put their controls before all untagged
                        // ones, while ray order is kept within each group.
                        bool isPriorityHit =
                            _raycastTemp[i].collider.CompareTag("RaycastPriority");
                        var monoControls = ListPool<MgMonoControl>.Instance.Spawn();
                        _raycastTemp[i].collider.GetComponents(monoControls);
                        // A newer control (a scene part's) is hit through an MgMonoControl beside it, as MgGraphic's is.
                        if (monoControls.Count == 0 && _raycastTemp[i].collider.GetComponent<MgControlBase>() != null)
                            monoControls.Add(_raycastTemp[i].collider.gameObject.AddComponent<MgMonoControl>());

                        foreach (var control in monoControls)
                        {
                            if (isPriorityHit)
                            {
                                priorityHitList.Add(
                                    _hitPool.Spawn(
                                        control, cameraContext, canvasContext, _raycastTemp[i].point, mainHit));
                            }
                            else
                            {
                                normalHitList.Add(
                                    _hitPool.Spawn(
                                        control, cameraContext, canvasContext, _raycastTemp[i].point, mainHit));
                            }
                        }
                        ListPool<MgMonoControl>.Instance.Despawn(monoControls);
                        ListPool<MgCanvas>.Instance.Despawn(canvases);
                    }
                }

                // Final order is the override hit, canvas hits, priority control hits, normal
                // control hits, then the root hit. The pooled lists are returned, but the hits
                // they held now belong to the buffer.
                buffer.AddRange(priorityHitList);
                buffer.AddRange(normalHitList);
                ListPool<MgRaycastHit>.Instance.Despawn(priorityHitList);
                ListPool<MgRaycastHit>.Instance.Despawn(normalHitList);
            }

            buffer.Add(mainHit);
        }
    }
}
