/*
 * Resolves a normalized position on one MgCanvas into hits on the graphics under it. Graphics are
 * ordered from highest to lowest depth, and nested sub-raycasters are run before their owning
 * control's hit is added. The position is checked against every registered graphic of the canvas.
 * Each hit graphic contributes one hit per MgMonoControl on its GameObject. The canvas's own hit
 * is appended last. Intermediate records come from static pools and are returned through
 * DisposeBlock at the end of each scope, while the MgRaycastHit objects are left in the caller's
 * buffer.
 */
using System;
using System.Collections.Generic;
using ModestTree.Util;
using UnityEngine;
using UnityEngine.UI;
using Zenject;

namespace ModestTree.Dalrelor
{
    public class MgCanvasRaycaster : MonoBehaviour, ISubRaycaster
    {
        /// <summary>
        /// Pooled record of a graphic and the hit position normalized inside its rect. Dispose
        /// returns it to the pool and clears both fields.
        /// </summary>
        class GraphicRaycastHitInfo : IDisposable
        {
            public static readonly StaticMemoryPool
                <Graphic, Vector2, GraphicRaycastHitInfo> Pool
                    = new StaticMemoryPool<Graphic, Vector2, GraphicRaycastHitInfo>(
                        OnSpawned, OnDespawned);

            static void OnSpawned(
                Graphic graphic, Vector2 normalizedHitPos,
                GraphicRaycastHitInfo that)
            {
                that.Graphic = graphic;
                that.NormalizedHitPos = normalizedHitPos;
            }

            static void OnDespawned(GraphicRaycastHitInfo that)
            {
                that.Graphic = null;
                that.NormalizedHitPos = Vector2.zero;
            }

            public Graphic Graphic
            {
                get; private set;
            }

            public Vector2 NormalizedHitPos
            {
                get; private set;
            }

            public void Dispose()
            {
                Pool.Despawn(this);
            }
        }

        /// <summary>
        /// Pooled record of a control, its normalized hit position and the MgRaycastHit spawned for
        /// it.
        /// </summary>
        class RaycastControlHitInfo : IDisposable
        {
            public static readonly StaticMemoryPool
                <MgMonoControl, Vector2, MgRaycastHit, RaycastControlHitInfo> Pool
                    = new StaticMemoryPool
                        <MgMonoControl, Vector2, MgRaycastHit, RaycastControlHitInfo>(
                            OnSpawned, OnDespawned);

            static void OnSpawned(
                MgMonoControl control, Vector2 normalizedHitPos, MgRaycastHit hit,
                RaycastControlHitInfo that)
            {
                that.Control = control;
                that.NormalizedHitPos = normalizedHitPos;
                that.Hit = hit;
            }

            static void OnDespawned(RaycastControlHitInfo that)
            {
                that.Control = null;
                that.NormalizedHitPos = Vector2.zero;
                that.Hit = null;
            }

            public MgMonoControl Control
            {
                get; private set;
            }

            public Vector2 NormalizedHitPos
            {
                get; private set;
            }

            public MgRaycastHit Hit
            {
                get; private set;
            }

            public void Dispose()
            {
                Pool.Despawn(this);
            }
        }

        MgRaycastHit.Pool _hitPool;

        [Tooltip("Optional. Leave this null and it will use the canvas that is on the same transform")]
        [SerializeField]
        MgCanvas _canvas;

        [Inject]
        public void Construct(MgRaycastHit.Pool hitPool)
        {
            _hitPool = hitPool;
            // A serialized canvas takes precedence. Otherwise the MgCanvas on this object is used.
            _canvas = _canvas != null ? _canvas : this.GetComp<MgCanvas>();
        }

        public void Raycast(
            Vector2 normalizedCanvasPos, Vector3? worldPos,
            MgRaycastCanvasContext _,
            MgRaycastCameraContext cameraContext,
            MgRaycastHit parentHit, List<MgRaycastHit> buffer)
        {
            if (!_canvas.IsInteractable)
            {
                return;
            }

            // The canvas-space position is what each graphic's rect is tested against.
            var canvasPos = _canvas.CoordHelper.NormalizedCanvasPositionToCanvasPosition(normalizedCanvasPos);
            var canvasContext = new MgRaycastCanvasContext(_canvas, canvasPos, normalizedCanvasPos);

            // Positions outside 0..1 lie off the canvas and produce no hits, not even the canvas's
            // own.
            if (normalizedCanvasPos.x < 0f || normalizedCanvasPos.x > 1f
                || normalizedCanvasPos.y < 0f || normalizedCanvasPos.y > 1f)
            {
                return;
            }

            // Note: We scope these explicitly here for performance otherwise we use too many
            // memory pools (which is a performance issue)
            using (var block = DisposeBlock.Spawn())
            {
                var sortedHitList = block.Spawn(ListPool<RaycastControlHitInfo>.Instance);
                RaycastAll(canvasContext, cameraContext, worldPos, parentHit, sortedHitList);
                // Registering each record with the block returns it to its pool when the block
                // ends, after the loop has read it.
                block.AddRange(sortedHitList);

                for (int i = 0; i < sortedHitList.Count; i++)
                {
                    var hitInfo = sortedHitList[i];

                    // A control whose object also holds a sub-raycaster (such as an MgViewport)
                    // receives the hit position inside that graphic, and its hits come before the
                    // control's own.
                    var subRaycaster = hitInfo.Control.TryGetComp<ISubRaycaster>();

                    if (subRaycaster != null)
                    {
                        using (ProfileBlock.Start("Raycasting sub raycaster '{0}'", subRaycaster.GetType()))
                        {
                            subRaycaster.Raycast(
                                hitInfo.NormalizedHitPos, worldPos, canvasContext, cameraContext, hitInfo.Hit, buffer);
                        }
                    }

                    buffer.Add(hitInfo.Hit);
                }
            }

            // The canvas's hit is parented to the incoming parentHit, not to any graphic hit.
            buffer.Add(_hitPool.Spawn(_canvas, cameraContext, canvasContext, worldPos, parentHit));
        }

        void RaycastAll(
            MgRaycastCanvasContext canvasContext,
            MgRaycastCameraContext cameraContext,
            Vector3? worldPos,
            MgRaycastHit parentHit,
            List<RaycastControlHitInfo> buffer)
        {
            // Note: We scope these explicitly here for performance otherwise we use too many
            // memory pools (which is a performance issue)
            using (var block = DisposeBlock.Spawn())
            {
                var sortedRayHits = block.Spawn(ListPool<GraphicRaycastHitInfo>.Instance);

                RaycastAllGraphicsUnsorted(canvasContext.CanvasPosition, sortedRayHits);
                block.AddRange(sortedRayHits);

                // Higher depth draws on top, so it comes first. Example: depths 3, 7, 5 become 7,
                // 5, 3.
                sortedRayHits.Sort((left, right) =>
                    right.Graphic.depth.CompareTo(left.Graphic.depth));

                for (int i = 0; i < sortedRayHits.Count; i++)
                {
                    var hitInfo = sortedRayHits[i];
                    GetAllControlHits(
                        hitInfo, canvasContext, cameraContext, worldPos,
                        parentHit, buffer);
                }
            }
        }

        // For each graphic we can have multiple controls
        void GetAllControlHits(
            GraphicRaycastHitInfo graphicHit,
            MgRaycastCanvasContext canvasContext,
            MgRaycastCameraContext cameraContext,
            Vector3? worldPos,
            MgRaycastHit parentHit,
            List<RaycastControlHitInfo> buffer)
        {
            // Each graphic must yield exactly one control that is its own: the MgMonoControl beside
            // it (its MonoControl), added on first hit.
            var hasFoundParent = false;
            // Ensures the graphic has an MgMonoControl, adding one on first hit. Every
            // MgMonoControl on the object is then turned into a hit, and the asserts check that
            // the graphic's own control appears exactly once.
            var graphicControl = graphicHit.Graphic.gameObject.GetOrAddComp<MgMonoControl>();
            foreach (var control in graphicControl.gameObject.GetComponents<MgMonoControl>())
            {
                if (control == graphicControl)
                {
                    Assert.That(!hasFoundParent);
                    hasFoundParent = true;
                }

                // Each control hit gets parentHit as its parent, so controls on the same graphic
                // are siblings, not a chain.
                var parentHitToUse = _hitPool.Spawn(
                    control, cameraContext, canvasContext, worldPos, parentHit);
                buffer.Add(RaycastControlHitInfo.Pool.Spawn(control, graphicHit.NormalizedHitPos, parentHitToUse));
            }

            Assert.That(hasFoundParent);
        }

        void RaycastAllGraphicsUnsorted(
            Vector2 rayCanvasPos, List<GraphicRaycastHitInfo> buffer)
        {
            var graphics = MgGraphicRegistry.GetGraphicsForCanvas(_canvas);

            for (int i = 0; i < graphics.Count; i++)
            {
                var graphic = graphics[i];

                // Unity reports depth -1 for a graphic the canvas has not processed. Such graphics
                // are skipped with destroyed ones.
                if (graphic == null || graphic.depth == -1)
                {
                    continue;
                }

                // The rect is flattened into canvas space so that a 0..1 result means the point is
                // inside the graphic.
                var rectTransform = _canvas.CoordHelper.FlattenRectTransform(graphic.rectTransform);
                var normalizedHitPos = rectTransform.GetNormalizedLocalPosition(rayCanvasPos);

                if (normalizedHitPos.x >= 0f && normalizedHitPos.x <= 1f
                    && normalizedHitPos.y >= 0f && normalizedHitPos.y <= 1f)
                {
                    // MgGraphic decides through its own IsValidRaycast test. Any other graphic
                    // uses its raycastTarget flag.
                    if (graphic is MgGraphic mgGraphic ? mgGraphic.IsValidRaycast(rayCanvasPos) : graphic.raycastTarget)
                    {
                        buffer.Add(GraphicRaycastHitInfo.Pool.Spawn(graphic, normalizedHitPos));
                    }
                }
            }
        }
    }
}
