/*
 * Routes input events to IMgInputDispatcher components and builds the chains they bubble along.
 * Execute delivers to one component's dispatcher; ExecuteHierarchy walks an EventBubbleChain in
 * order and stops at the first target that marks the args used. A dispatcher qualifies only if its
 * object is active, it has observers of its own or forwarded ones, it is enabled and it is
 * interactable. Bubble chains come from pointer raycast hits, walking each hit and its parent hits
 * up to the nearest Canvas. Static buffers are shared by these calls, so calls must not overlap.
 */
using System.Collections.Generic;
using System.Linq;
using ModestTree.Dalrelor.Internal;
using UnityEngine;
using UnityEngine.EventSystems;
using Mgui = ModestTree.Dalrelor;

namespace ModestTree.Dalrelor
{
    public static class MgInputDispatcherUtil
    {
        public static void Execute<TArgs>(Component eventTarget, MgControlEventsEnum eventEnum, TArgs args) where TArgs : IMgEventArgs
        {
            // Args must be MgEventArgs at runtime, as the target is set through it.
            Assert.IsType<MgEventArgs>(args);
            var dispatcher = TryGetDispatcher(eventTarget.gameObject, eventEnum);
            if (dispatcher != null)
            {
                // The target is set only when a qualifying dispatcher exists; otherwise args keep
                // their previous target.
                if (args is MgEventArgs mgEventArgs)
                    mgEventArgs.SetEventTarget(eventTarget);
                if (args is MgDragStartArgs dragStartArgs)
                    dragStartArgs.DragSource = args.EventTarget.TryGetControl() as IMgControl;
                dispatcher.TriggerEvent(eventEnum, args);
            }
        }

        /// Bubble event and send to first active component implementing event
        public static GameObject ExecuteHierarchy<TArgs>(EventBubbleChain eventBubbleChain, MgControlEventsEnum eventEnum, TArgs args) where TArgs : IMgEventArgs
        {
            // IsUsed is read after each step, so args must carry usage state.
            Assert.IsType<IMgEventUsage>(args);
            for (int i = 0; i < eventBubbleChain.Count; i++)
            {
                var go = eventBubbleChain[i].gameObject;
                // Entries whose object is null or destroyed are skipped.
                if (go != null)
                {
                    MgInputDispatcherUtil.Execute(eventBubbleChain[i].Component, eventEnum, args);
                    bool isUsed = ((IMgEventUsage)args).IsUsed;
                    var usedBy = ((IMgEventUsage)args).UsedBy;
                    // The same args object travels the whole chain; once used, later entries are
                    // not called.
                    if (isUsed)
                    {
                        Assert.That(isUsed);
                        // Use records the args target, which Execute set from this entry's
                        // component, so it must be this GameObject.
                        Assert.That(usedBy == go);
                        return go;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Returns root or its nearest ancestor with a qualifying dispatcher, or null; unlike the
        /// bubble chain this walk does not stop at a Canvas.
        /// </summary>
        public static GameObject GetEventHandler(GameObject root, MgControlEventsEnum eventEnum)
        {
            if (root == null)
                return null;

            for (var t = root.transform; t != null; t = t.parent)
            {
                if (CanHandleEvent(t.gameObject, eventEnum))
                    return t.gameObject;
            }
            return null;
        }

        static bool CanHandleEvent(GameObject target, MgControlEventsEnum eventEnum)
        {
            return TryGetDispatcher(target, eventEnum) != null;
        }

        static bool CanHandleEvent(IMgInputDispatcher dispatcher, MgControlEventsEnum eventEnum)
        {
            if (dispatcher.ControlEvents.HasObservers(eventEnum))
                return true;

            // A dispatcher with no observers of its own still qualifies when its ForwardEventsTo
            // target observes the event.
            if (dispatcher.ForwardEventsTo?.HasObservers(eventEnum) == true)
                return true;

            return false;
        }

        static IMgInputDispatcher TryGetDispatcher(GameObject go, MgControlEventsEnum eventEnum)
        {
            if (go == null || !go.activeInHierarchy)
                return null;
            var dispatcher = go.TryGetComp<IMgInputDispatcher>();
            if (dispatcher == null)
            {
                // A null from TryGetComp while TryGetFirstComp still finds a dispatcher raises
                // this exception instead of returning null.
                if (go.TryGetFirstComp<IMgInputDispatcher>() != null)
                {
                    throw Assert.CreateException("Multiple IMgInputDispatcher per GameObject is not supported");
                }
                return null;
            }
            if (!ShouldSendToDispatcher(dispatcher, eventEnum))
                return null;
            return dispatcher;
        }

        static bool ShouldSendToDispatcher(IMgInputDispatcher dispatcher, MgControlEventsEnum eventEnum)
        {
            if (!CanHandleEvent(dispatcher, eventEnum))
                return false;

            // Non-Behaviour dispatchers skip this check, since the null-conditional gives null,
            // not false.
            if ((dispatcher as Behaviour)?.isActiveAndEnabled == false)
                return false;

            // Unity's Selectable must be absent; only MgSelectable's interactable flag is
            // consulted.
            Assert.IsNull(dispatcher.gameObject.TryGetComp<UnityEngine.UI.Selectable>());
            if (dispatcher.gameObject.TryGetComp<ModestTree.Dalrelor.Unity.MgSelectable>()?.interactable == false)
                return false;

            // Only the first IMgControl on the object decides interactability.
            if (dispatcher.gameObject.TryGetFirstComp<IMgControl>()?.IsInteractable() == false)
                return false;

            return true;
        }

        public static void GetEventBubbleChain(GameObject targetGo, IPointerEventData eventData, EventBubbleChain outEventBubbleChain)
        {
            outEventBubbleChain.Clear();
            // Invalid hits are dropped and order is kept; the first valid hit starts the chain.
            var _raycastHits = eventData.allRaycastHits;
            _topHitsBuffer.Clear();
            for (int i = 0; i < _raycastHits.Count; i++)
            {
                if (_raycastHits[i].IsValid())
                    _topHitsBuffer.Add(_raycastHits[i]);
            }
            var firstHit = _topHitsBuffer.FirstOrDefault();

            // Note: Unity UI only returns top raycast hit. Also, typical case is a flat context menu at the top of ZSort z-axis.
            if (firstHit != null)
            {
                _eventTargetsBuffer.Clear();

                // For each hit and then its ParentHit chain, adds active objects from the hit
                // object up to its Canvas, each paired with that hit. Example: a hit on Button
                // under Panel under Canvas, whose parent hit is on Window under Canvas2, gives
                // Button, Panel, Canvas, Window, Canvas2.
                for (var hit = firstHit; hit != null; hit = hit.ParentHit)
                {
                    _gameObjectBuffer.Clear();
                    GetEventBubbleChain(hit.gameObject, _gameObjectBuffer);

                    for (int i = 0; i < _gameObjectBuffer.Count; i++)
                        _eventTargetsBuffer.Add(Mgui.EventTarget.Spawn(_gameObjectBuffer[i], hit));
                }

                // Cut off events not related to targetGo by searching for targetGo
                for (int i = 0; i < _eventTargetsBuffer.Count; i++)
                {
                    // Entries before the first match of targetGo are dropped and the rest are
                    // copied, so the chain starts at targetGo.
                    if (_eventTargetsBuffer[i].gameObject == targetGo)
                    {
                        // remove event targets before targetGo
                        if (i > 0)
                            _eventTargetsBuffer.RemoveRange(0, i);

                        for (int j = 0; j < _eventTargetsBuffer.Count; j++)
                            outEventBubbleChain.Add(_eventTargetsBuffer[j]);
                        return;
                    }
                }
                // If targetGo is not in any hit's chain, the output stays empty from the Clear
                // above.
                return;
            }
            // Reached only with no valid hit: a single entry for targetGo with no hit.
            if (targetGo != null)/* Fallback to targetGo */
                outEventBubbleChain.Add(Mgui.EventTarget.Spawn(targetGo, hit: null));
        }

        // Expensive method but only called at start of mouse/keyboard event, not per frame
        public static void GetFocusChain(GameObject targetGo, List<IMgControlBase> results)
        {
            // Appends to results without clearing; controls run from targetGo outward, each
            // object's in GetComponents order.
            var gameObjectsBuffer = _getFocusChainGameObjectBuffer;
            var controlsBuffer = _getFocusChainControlBuffer;
            GetEventBubbleChain(targetGo, gameObjectsBuffer);

            foreach (var go in gameObjectsBuffer)
            {
                controlsBuffer.Clear();
                go.GetComponents(controlsBuffer);
                foreach (var control in controlsBuffer)
                {
                    results.Add(control);
                }
            }
            gameObjectsBuffer.Clear();
            controlsBuffer.Clear();
        }

        /// <summary>
        /// Results must be empty. Inactive objects are skipped but still climbed through; the walk
        /// ends after the first object holding a Canvas, which is itself included when active.
        /// </summary>
        static void GetEventBubbleChain(GameObject targetGo, List<GameObject> results)
        {
            Assert.IsNotNull(results);
            Assert.IsEmpty(results);

            if (targetGo == null)
                return;

            for (var t = targetGo.transform; t != null; t = t.parent)
            {
                var go = t.gameObject;
                if (go.activeInHierarchy)
                {
                    results.Add(go);
                }
                if (go.HasComp<Canvas>())
                    break;
            }
        }

        /// <summary>
        /// Reused between calls to avoid allocations; each call clears them before use.
        /// </summary>
        static List<MgRaycastHit> _topHitsBuffer = new List<MgRaycastHit>();
        static List<EventTarget> _eventTargetsBuffer = new List<EventTarget>();
        static List<GameObject> _gameObjectBuffer = new List<GameObject>();
        static List<GameObject> _getFocusChainGameObjectBuffer = new List<GameObject>();
        static List<IMgControlBase> _getFocusChainControlBuffer = new List<IMgControlBase>();
    }
}
