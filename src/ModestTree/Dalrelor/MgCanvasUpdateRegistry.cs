/*
 * Collects canvas elements that need a layout or graphic rebuild and drains both queues once per
 * canvas render, just before canvases are drawn. Elements enter the layout queue through
 * RegisterTransformForLayoutRebuild, which also pulls in parents that watch child layout, and
 * enter the graphic queue through the graphic registration methods. Each pass drops destroyed
 * entries, sorts the layout queue from shallow to deep, and calls Rebuild for every layout phase.
 * It then signals completion, publishes LayoutCompleteStream, clears the queue, culls, and runs
 * every graphic phase. Two flags record whether a layout or graphic pass is running; while one is
 * set, registering or removing elements of that kind is ignored or refused.
 */
using System;
using System.Collections.Generic;
using UniRx;
using UnityEngine;
using Zenject;

namespace ModestTree.Dalrelor
{
    // Copied from CanvasUpdateRegistry
    public class MgCanvasUpdateRegistry
    {
        /// <summary>
        /// Held once so that every Sort call reuses the same delegate.
        /// </summary>
        private static readonly Comparison<IMgCanvasElement>
            s_SortLayoutFunction = SortLayoutList;

        private static MgCanvasUpdateRegistry s_Instance;

        private bool _performingLayoutUpdate;
        private bool _performingGraphicUpdate;
        private int _consecutiveFrameCount;
        private int _lastLayoutFrame;

        readonly MgIndexedSet<IMgCanvasElement> _layoutRebuildQueue = new MgIndexedSet<IMgCanvasElement>();
        readonly MgIndexedSet<IMgCanvasElement> _graphicRebuildQueue = new MgIndexedSet<IMgCanvasElement>();
        readonly Subject _layoutCompleteStream = new Subject();

        protected MgCanvasUpdateRegistry()
        {
            // Subscribing here means the first access to instance starts the per-render updates.
            Canvas.willRenderCanvases += PerformUpdate;
        }

        public static MgCanvasUpdateRegistry instance
        {
            get
            {
                // Created lazily on first access, which also hooks the render event.
                if (s_Instance == null)
                    s_Instance = new MgCanvasUpdateRegistry();
                return s_Instance;
            }
        }

        public IObservableRx<Unit> LayoutCompleteStream
        {
            get
            {
                return _layoutCompleteStream;
            }
        }

        /// <summary>
        /// Destroyed Unity objects compare equal to null through Unity's overloaded comparison, so
        /// the cast catches them; other elements only need a plain null check.
        /// </summary>
        bool ObjectValidForUpdate(IMgCanvasElement element)
        {
            var valid = element != null;
            var obj = element as UnityEngine.Object;

            if (element is UnityEngine.Object)
            {
                valid = obj != null;
            }

            return valid;
        }

        public void ClearQueue()
        {
            _layoutRebuildQueue.Clear();
            _graphicRebuildQueue.Clear();
        }

        void CleanInvalidItems()
        {
            // So MonoBehaviours (which are components) have a bool that says if they are enabled or not.
            // But I can't find a way of doing the same for non-monobehaviour canvas elements (because they cant be ran via a coroutine)
            // so instead I made a hacky IsDestroyed() method which can determine this for us.
            for (var i = _layoutRebuildQueue.Count - 1; i >= 0; --i)
            {
                // Walks backwards so that RemoveAt doesn't shift entries not yet visited;
                // destroyed entries get their completion callback as they leave.
                var item = _layoutRebuildQueue[i];
                if (item == null)
                {
                    _layoutRebuildQueue.RemoveAt(i);
                    continue;
                }

                if (item.IsDestroyed)
                {
                    _layoutRebuildQueue.RemoveAt(i);
                    item.LayoutComplete();
                    continue;
                }
            }

            for (var i = _graphicRebuildQueue.Count - 1; i >= 0; --i)
            {
                var item = _graphicRebuildQueue[i];
                if (item == null)
                {
                    _graphicRebuildQueue.RemoveAt(i);
                    continue;
                }

                if (item.IsDestroyed)
                {
                    _graphicRebuildQueue.RemoveAt(i);
                    item.GraphicUpdateComplete();
                    continue;
                }
            }
        }

        void PerformElementUpdate(MgCanvasUpdate executing, IMgCanvasElement rebuild)
        {
            // A failing element is logged with its transform as context and doesn't stop the rest
            // of the phase.
            try
            {
                if (ObjectValidForUpdate(rebuild))
                {
                    rebuild.Rebuild(executing);
                }
            }
            catch (Exception e)
            {
                Debug.LogException(e, rebuild.transform);
            }
        }

        void PerformUpdate()
        {
            using (ProfileBlock.Start("MgCanvasUpdateRegistry.PerformUpdate"))
            {
                PerformUpdateInternal();
            }
        }

        void PerformUpdateInternal()
        {
            using (ProfileBlock.Start("MgCanvasUpdateRegistry.CleanInvalidItems"))
            {
                CleanInvalidItems();
            }

            // Set before any Rebuild, so layout registrations made during the pass are ignored and
            // layout removals are refused with an error.
            _performingLayoutUpdate = true;

            if (_layoutRebuildQueue.Count > 0)
            {
                // Counts layout passes on back-to-back frames. Example: with layout every frame,
                // the count passes 60 after 61 increments, logs one warning and starts again from
                // zero.
                if (_lastLayoutFrame == Time.frameCount - 1)
                {
                    _consecutiveFrameCount++;
                }

                _lastLayoutFrame = Time.frameCount;

                if (_consecutiveFrameCount > 60)
                {
                    Log.Warn(
                        "MgCanvasUpdateRegistry layout ran 60 consecutive frames.  Is there an infinite layout rebuild happening somewhere?");
                    _consecutiveFrameCount = 0;
                }
            }

            using (ProfileBlock.Start("CanvasElement Layout"))
            {
                // Sorted by depth, then by LayoutPriority; for example a root (0 ancestors) comes
                // before its grandchild (2 ancestors) whatever their priorities.
                _layoutRebuildQueue.Sort(s_SortLayoutFunction);

                // Runs every MgCanvasUpdate value from Prelayout to PostLayout in numeric order,
                // so the phases the layout handlers react to must lie in that range.
                for (var i = (int) MgCanvasUpdate.Prelayout; i <= (int) MgCanvasUpdate.PostLayout; ++i)
                {
                    var executing = (MgCanvasUpdate) i;

                    // These two phases walk the queue from the end, deepest elements first, so
                    // children are sized before their ancestors; all other phases go parents
                    // first.
                    if (executing == MgCanvasUpdate.LayoutRightLeftHorizontal
                        || executing == MgCanvasUpdate.LayoutBottomUpVertical)
                    {
                        for (var j = _layoutRebuildQueue.Count - 1; j >= 0; j--)
                        {
                            PerformElementUpdate(executing, instance._layoutRebuildQueue[j]);
                        }
                    }
                    else
                    {
                        for (int j = 0; j < _layoutRebuildQueue.Count; j++)
                        {
                            PerformElementUpdate(executing, instance._layoutRebuildQueue[j]);
                        }
                    }
                }

                // Completion is reported only after every phase has run for every element.
                for (int i = 0; i < _layoutRebuildQueue.Count; i++)
                {
                    _layoutRebuildQueue[i].LayoutComplete();
                }
            }

            using (ProfileBlock.Start("MgCanvasUpdateRegistry.PerformUpdate2"))
            {
                // Subscribers run while the queue still holds this pass's elements and while
                // layout registrations are still ignored.
                _layoutCompleteStream.OnNext();

                // Layout requests made during the pass were ignored, so after this clear the queue
                // stays empty until the next registration.
                instance._layoutRebuildQueue.Clear();
                _performingLayoutUpdate = false;

                // now layout is complete do culling...
                MgClipperRegistry.instance.Cull();

                // From here until the graphic queue is cleared, new graphic registrations fail
                // with an error.
                _performingGraphicUpdate = true;

                // Phases run from PreRender up to, but not including, MaxUpdateValue, each over
                // the whole graphic queue.
                for (var i = (int) MgCanvasUpdate.PreRender; i < (int) MgCanvasUpdate.MaxUpdateValue; ++i)
                {
                    for (var k = 0; k < instance._graphicRebuildQueue.Count; k++)
                    {
                        try
                        {
                            var element = instance._graphicRebuildQueue[k];
                            if (ObjectValidForUpdate(element))
                            {
                                using (ProfileBlock.Start("{0}.Rebuild", element.GetType()))
                                {
                                    element.Rebuild((MgCanvasUpdate) i);
                                }
                            }
                        }
                        catch (Exception e)
                        {
                            Debug.LogException(e, instance._graphicRebuildQueue[k].transform);
                        }
                    }
                }

                for (int i = 0; i < _graphicRebuildQueue.Count; i++)
                {
                    _graphicRebuildQueue[i].GraphicUpdateComplete();
                }

                instance._graphicRebuildQueue.Clear();
                _performingGraphicUpdate = false;
            }
        }

        static int ParentCount(Transform child)
        {
            // Counts ancestors; a null transform and a root both count as 0.
            if (child == null)
                return 0;
            var parent = child.parent;
            int parentCount = 0;
            while (parent != null)
            {
                parentCount++;
                parent = parent.parent;
            }

            return parentCount;
        }

        static int SortLayoutList(IMgCanvasElement x, IMgCanvasElement y)
        {
            Transform t1 = x.transform;
            Transform t2 = y.transform;

            // layout the parents before the children as they may have an effect on the children's layout
            int p1 = ParentCount(t1);
            int p2 = ParentCount(t2);
            if (p1 != p2)
            {
                return p1 - p2;
            }

            // Sorted by layout priority

            return x.LayoutPriority.CompareTo(y.LayoutPriority);
        }

        // Try to register the transform and his parents for layout rebuild.
        // If a childwatcher was added anywhere along the chain this function runs into it will add those
        // as well from leaf to root.
        public static void RegisterTransformForLayoutRebuild(Transform transform)
        {
            // Requests made during a layout pass are dropped rather than deferred, so a resize
            // caused by layout can't queue another rebuild in the same pass.
            if (IsRebuildingLayout())
            {
                return;
            }

            instance.InternalRegisterTransformForLayoutRebuild(transform);
        }

        void InternalRegisterForLayoutRebuild(IMgCanvasElement element)
        {
            // The Contains check keeps each element in the queue at most once.
            if (!_layoutRebuildQueue.Contains(element))
            {
                _layoutRebuildQueue.Add(element);
            }
        }

        void InternalRegisterTransformForLayoutRebuild(Transform transform)
        {
            // Pooled list used for both GetComponents calls and returned at the end; the recursive
            // call takes its own list from the pool.
            var components = MgListPool<Component>.Get();
            // Every IMgCanvasElement component on this transform is queued, not just the caller.
            transform.GetComponents(typeof(IMgCanvasElement), components);
            for (int i = 0; i < components.Count; i++)
            {
                InternalRegisterForLayoutRebuild((IMgCanvasElement) components[i]);
            }

            if (transform.parent != null)
            {
                // Climbs only while each next parent has a child layout watcher. Example: with
                // watchers on B and A, registering C (a child of B, which is a child of A) queues
                // C, B and A; a parent without a watcher ends the climb.
                transform.parent.GetComponents(typeof(IMgChildLayoutWatcher), components);
                if (components.Count > 0)
                    InternalRegisterTransformForLayoutRebuild(transform.parent);
            }

            MgListPool<Component>.Release(components);
        }

        public static void RegisterCanvasElementForGraphicRebuild(IMgCanvasElement element)
        {
            instance.InternalRegisterCanvasElementForGraphicRebuild(element);
        }

        public static bool TryRegisterCanvasElementForGraphicRebuild(IMgCanvasElement element)
        {
            // Reports whether the element was added; false means it was already queued or a
            // graphic pass is running.
            return instance.InternalRegisterCanvasElementForGraphicRebuild(element);
        }

        bool InternalRegisterCanvasElementForGraphicRebuild(IMgCanvasElement element)
        {
            if (_performingGraphicUpdate)
            {
                Debug.LogError(string.Format(
                    "Trying to add {0} for graphic rebuild while we are already inside a graphic rebuild loop. This is not supported.",
                    element));
                return false;
            }

            if (_graphicRebuildQueue.Contains(element))
            {
                return false;
            }

            _graphicRebuildQueue.Add(element);
            return true;
        }

        public static void UnRegisterCanvasElementForRebuild(IMgCanvasElement element)
        {
            // Removes the element from both queues; each half only logs an error if its own kind
            // of pass is running.
            instance.InternalUnRegisterCanvasElementForLayoutRebuild(element);
            instance.InternalUnRegisterCanvasElementForGraphicRebuild(element);
        }

        void InternalUnRegisterCanvasElementForLayoutRebuild(IMgCanvasElement element)
        {
            if (_performingLayoutUpdate)
            {
                Debug.LogError(string.Format(
                    "Trying to remove '{0}' from rebuild list while we are already inside a rebuild loop. This is not supported.",
                    element));
                return;
            }

            // Completion is signalled even when the element wasn't queued.
            element.LayoutComplete();
            instance._layoutRebuildQueue.Remove(element);
        }


        void InternalUnRegisterCanvasElementForGraphicRebuild(IMgCanvasElement element)
        {
            if (_performingGraphicUpdate)
            {
                Debug.LogError(string.Format(
                    "Trying to remove {0} from rebuild list while we are already inside a rebuild loop. This is not supported.",
                    element));
                return;
            }

            element.GraphicUpdateComplete();
            instance._graphicRebuildQueue.Remove(element);
        }

        public static bool IsRebuildingLayout()
        {
            return instance._performingLayoutUpdate;
        }

        public static bool IsRebuildingGraphics()
        {
            return instance._performingGraphicUpdate;
        }
    }
}
