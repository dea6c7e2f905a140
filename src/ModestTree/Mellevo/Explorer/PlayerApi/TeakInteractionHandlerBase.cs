/*
 * Base class for script-driven player interactions that a Teak VM awaits. The VM calls Start,
 * Enter, Advance, Exit, Complete or Abort, and each call lends the VM to subclasses through Vm
 * only while it runs. Advance registers the handler with the scene so pointer and drag callbacks
 * reach it, then asks the subclass for a state until SetInteractionComplete stores a result.
 * Auto-advance skips input and completes at once. Detaching unregisters the handler and clears its
 * subscriptions, and SaveState and RestoreState persist attachment, state and result.
 */
using System;
using ModestTree.Teak.Engine;
using UniRx;
using UnityEngine;
using MgRaycastHit = ModestTree.Dalrelor.MgRaycastHit;
using IMgPointerClickArgs = ModestTree.Dalrelor.IMgPointerClickArgs;
using IMgPointerDownArgs = ModestTree.Dalrelor.IMgPointerDownArgs;
using IMgPointerUpArgs = ModestTree.Dalrelor.IMgPointerUpArgs;
using IMgDragStartArgs = ModestTree.Dalrelor.IMgDragStartArgs;
using IMgDragTickArgs = ModestTree.Dalrelor.IMgDragTickArgs;
using IMgDragEndArgs = ModestTree.Dalrelor.IMgDragEndArgs;

namespace ModestTree.Mellevo.Explorer.PlayerApi
{
    public abstract class TeakInteractionHandlerBase : ITeakRestorable, ITeakAwaitable
    {        
        /// <summary>
        /// Bit flags that are combined to say which input callbacks a handler wants.
        /// </summary>
        [Flags]
        public enum ObjectInteractions
        {
            None = 0,
            Click = (1 << 0),
            DragStart = (1 << 1),
            DragEnd = (1 << 2),
            DragTick = (1 << 3),
            MouseDown = (1 << 4),
            MouseUp = (1 << 5),
            /// <summary>
            /// These two are aliases that reuse the Click and DragTick bits, so adding them to a
            /// mask sets no new bit.
            /// </summary>
            ClickEnd = Click,
            DragUpdate = DragTick
        }

        protected readonly TeakScene _teakScene;
        protected readonly SceneManager _sceneManager;
        /// <summary>
        /// Holds subscriptions made while attached. Every detach clears it, including detaches
        /// during restore, so anything added here lives only until the next detach.
        /// </summary>
        protected readonly CompositeDisposable _subscriptions = new CompositeDisposable();

        /// <summary>
        /// Once this is Complete, Advance does nothing further.
        /// </summary>
        TeakAwaitableStates _state;
        bool _isAttached;
        object _result;
        /// <summary>
        /// Non-null only inside one of the public VM calls, which set it on entry and null it on
        /// exit.
        /// </summary>
        TeakVm _vm;

        protected TeakInteractionHandlerBase(SceneManager sceneManager, TeakScene teakScene)
        {
            _sceneManager = sceneManager;
            _teakScene = teakScene;
        }

        public abstract ObjectInteractions InteractionTypes
        {
            get;
        }

        /// <summary>
        /// The guard lets Enter and repeated Advance calls register the handler with the scene only
        /// once.
        /// </summary>
        void AttachInteraction()
        {
            if (!_isAttached)
            {
                _isAttached = true;
                _teakScene.AttachInteractionHandler(this);
                OnAttachInteraction(false);
            }
        }

        /// <summary>
        /// The subclass hook runs before unregistering and before subscriptions are cleared, so it
        /// can still use them.
        /// </summary>
        void DetatchInteraction()
        {
            if (_isAttached)
            {
                OnDetatchInteraction(false);
                _teakScene.DetatchInteractionHandler(this);
                _subscriptions.Clear();
                _isAttached = false;
            }
        }
        
        protected TeakVm Vm
        {
            get { return _vm; }
        }

        protected void ClearSelection()
        {
            for (var i = 0; i < _sceneManager.SceneObjectViews.Count; i++)
            {
                _sceneManager.SceneObjectViews[i].IsSelected = false;
            }
        }

        protected virtual void OnAttachInteraction(bool isRestored)
        {
        }

        protected virtual void OnDetatchInteraction(bool isRestored)
        {
        }

        protected virtual TeakAwaitableStates OnAdvanceInteraction()
        {
            return TeakAwaitableStates.Blocking;
        }

        protected virtual void OnInteractionCancelled()
        {
        }

        protected virtual void OnSaveState(TeakStateBuffer buffer)
        {
        }

        protected virtual void OnRestoreState(TeakStateBuffer buffer)
        {
        }

        /// <summary>
        /// Advance keeps this Complete state even if OnAdvanceInteraction returns something else
        /// afterwards.
        /// </summary>
        protected void SetInteractionComplete(object result)
        {
            _state = TeakAwaitableStates.Complete;
            _result = result;
        }

        protected virtual object OnInteractionAutoAdvanced()
        {
            return null;
        }

        protected virtual void OnInteractionStarted()
        {
        }

        protected virtual void OnInteractionComplete()
        {
        }

        public virtual void OnMouseClick(ITeakTransform target, IMgPointerClickArgs args)
        {
        }

        public virtual void OnMouseDown(ITeakTransform target, IMgPointerDownArgs args)
        {
        }

        public virtual void OnMouseUp(ITeakTransform target, IMgPointerUpArgs args)
        {
        }


        public virtual void OnDragStart(ITeakTransform target, IMgDragStartArgs args)
        {
        }


        public virtual void OnDragTick(ITeakTransform target, IMgDragTickArgs args)
        {
        }


        public virtual void OnDragEnd(ITeakTransform target, IMgDragEndArgs args)
        {
        }

        public void SaveState(TeakStateBuffer buffer)
        {
            buffer.Write(_isAttached);
            buffer.Write((int)_state);
            buffer.WriteInstance(_result);
            OnSaveState(buffer);
        }

        /// <summary>
        /// Fields must be read in the same order SaveState wrote them: attachment flag, state as an
        /// int, result, then subclass data.
        /// </summary>
        public void RestoreState(TeakStateBuffer buffer)
        {
            var wasAttached = buffer.ReadBoolean();
            _state = (TeakAwaitableStates)buffer.ReadInt32();
            _result = buffer.ReadInstance();
            OnRestoreState(buffer);

            // Only the hooks, subscriptions and flag are reconciled here. The _teakScene
            // registration calls used by Attach and Detach are not repeated.
            if (wasAttached != _isAttached)
            {
                if (_isAttached)
                {
                    OnDetatchInteraction(true);
                    _subscriptions.Clear();
                    _isAttached = false;
                }
                else
                {
                    OnAttachInteraction(true);
                    _isAttached = true;
                }
            }

            Assert.That(_isAttached == wasAttached, "interaction state could not be restored");
        }

        /// <summary>
        /// Starting does not attach. Attachment waits for Enter or the first Advance.
        /// </summary>
        public void Start(TeakVm vm)
        {
            _vm = vm;
            OnInteractionStarted();
            _vm = null;
        }


        public void Enter(TeakVm vm)
        {
            _vm = vm;
            AttachInteraction();
            _vm = null;
        }

        public void Exit(TeakVm vm)
        {
            _vm = vm;
            DetatchInteraction();
            _vm = null;
        }

        /// <summary>
        /// Detaching first stops input callbacks before the completion hook runs.
        /// </summary>
        public void Complete(TeakVm vm)
        {
            _vm = vm;
            DetatchInteraction();
            OnInteractionComplete();
            _vm = null;
        }


        /// <summary>
        /// The exception is not passed on. Subclasses only see OnInteractionCancelled.
        /// </summary>
        public void Abort(TeakVm vm, Exception ex)
        {
            _vm = vm;
            DetatchInteraction();
            OnInteractionCancelled();
            _vm = null;
        }

        public void Advance(TeakVm vm)
        {
            if (_state != TeakAwaitableStates.Complete)
            {
                _vm = vm;
                // With auto-advance on, the flag is reset and the subclass's auto-advance result
                // completes the interaction in the same call, without attaching.
                if (Vm.IsAutoAdvance)
                {
                    Vm.ResetAutoAdvance();
                    var info = OnInteractionAutoAdvanced();
                    SetInteractionComplete(info);
                }
                else
                {
                    AttachInteraction();
                    var state = OnAdvanceInteraction();

                    // For example, if an input callback during OnAdvanceInteraction calls
                    // SetInteractionComplete and the method then returns Blocking, _state stays
                    // Complete.
                    if (_state != TeakAwaitableStates.Complete)
                    {
                        _state = state;
                    }
                }
                _vm = null;
            }
        }

        public abstract float? CheckTargetPriority(MgRaycastHit raycastHit, out ITeakTransform target);

        public TeakAwaitableStates State
        {
            get { return _state; }
        }

        public object Result
        {
            get { return _result; }
        }

        /// <summary>
        /// Walks from the hit component's transform up through its parents. It returns true if
        /// target is the hit object or any ancestor, so a hit on a child of target counts. A hit
        /// with no component returns false.
        /// </summary>
        public static bool CheckTargetRaycasts(MgRaycastHit curHit, Transform target)
        {
            var hitComponent = curHit.HitComponent;
            if (hitComponent != null)
            {
                for (var t = hitComponent.transform; t != null; t = t.parent)
                {
                    if (t == target)
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Checks targets in array order and returns the first that matches. An empty array, or no
        /// match, gives false with selected set to null.
        /// </summary>
        public static bool CheckTargetRaycasts(MgRaycastHit curHit, ITeakTransform[] targets, out ITeakTransform selected)
        {
            foreach (var target in targets)
            {
                if (CheckTargetRaycasts(curHit, target.UnityTransform))
                {
                    selected = target;
                    return true;
                }
            }

            selected = null;
            return false;
        }
    }
}
