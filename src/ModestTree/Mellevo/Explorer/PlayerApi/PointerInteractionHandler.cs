/*
 * Waits for a pointer event on a set of targets and completes the Teak interaction with a result:
 * the hit target, or true/false when ReturnBoolean is set. Mouse down, click and drag start are
 * ignored while the scene is not interactive. GetEventResult decides whether an event counts:
 * models and hit-point layers are accepted, and anything else is accepted only as a miss when
 * CaptureMissedClicks is set. When the handler waits for a release, each advance also checks
 * whether the pointer and the right VR trigger are already up; if so it completes as a miss,
 * waiting one extra advance first in VR.
 */
using ModestTree.Dalrelor;
using ModestTree.Teak.Engine;
using ModestTree.Util;
using UnityEngine;
using Zenject;

namespace ModestTree.Mellevo.Explorer.PlayerApi
{
    [TeakIgnore]
    public class PointerInteractionHandler : TeakInteractionHandlerBase, ITeakAwaitable<TeakModel>
    {
        readonly Args _args;
        readonly IMgInputManager _inputManager;
        readonly ITeakVrController _rightVrController;
        
        /// <summary>
        /// Set once the one-advance VR grace has been used; it is never cleared, so the grace
        /// applies only once per handler.
        /// </summary>
        bool _waitedOneFrame;

        public PointerInteractionHandler(
            [Inject(Id = "RightTeakVrController")] ITeakVrController rightController,
            SceneManager sceneManager,
            IMgInputManager inputManager,
            TeakScene teakScene,
            Args args)
            : base(sceneManager, teakScene)
        {
            _args = args;
            _inputManager = inputManager;
            _rightVrController = rightController;
        }

        public override ObjectInteractions InteractionTypes
        {
            get { return _args.InteractionTypes; }
        }

        protected override TeakAwaitableStates OnAdvanceInteraction()
        {
            if(!Vm.IsSimulating)
            {
                // Applies only to handlers waiting on a release. If nothing is pressed any more,
                // the release was missed, so the interaction completes as a miss (false or null).
                if (_args.InteractionTypes.HasAnyFlags(
                            ObjectInteractions.DragEnd | ObjectInteractions.MouseUp) &&
                        _inputManager.PointerInfo.ButtonState != MgPointerButtonStates.Down &&
                        !_rightVrController.IsTriggerDown)
                {
                    // This is a HACK to get around the issue where Unity has a race condition where the OnDragStart() might get called
                    // after the trigger is released, which will cause the drag to never be ended.
                    // OnMouseClick still is called and will work if we make the drag cursor too small
                    if (UnityPlatformHelper.IsVr && !_waitedOneFrame)
                    {
                        // In VR the first detection only records the wait; completion happens on
                        // the next advance if the pointer is still released.
                        _waitedOneFrame = true;
                    }
                    else
                    {
                        if (_args.ReturnBoolean)
                        {
                            SetInteractionComplete(false);
                        }
                        else
                        {
                            SetInteractionComplete(null);
                        }
                    }
                }
            }

            return base.OnAdvanceInteraction();
        }

        protected override object OnInteractionAutoAdvanced()
        {
            // Skipping completes as if the first target had been hit, or as a miss when there are
            // no targets.
            if (_args.Targets != null && _args.Targets.Length > 0)
            {
                return _args.ReturnBoolean ? (object)true : _args.Targets[0];
            }

            return _args.ReturnBoolean ? (object)false : null;
        }

        protected override void OnAttachInteraction(bool isRestored)
        {
            base.OnAttachInteraction(isRestored);

            if (!isRestored)
            {
                if (_args.Targets != null)
                {
                    _teakScene.BeginInteraction(_args.Targets, true);
                }
            }
        }

        protected override void OnDetatchInteraction(bool isRestored)
        {
            base.OnDetatchInteraction(isRestored);

            if (!isRestored)
            {
                if (_args.Targets != null)
                {
                    _teakScene.CompleteInteraction(_args.Targets, true);
                }
            }
        }

        public override float? CheckTargetPriority(MgRaycastHit raycastHit, out ITeakTransform target)
        {
            // Hits on real targets win with priority 0 over the float.MaxValue claims below.
            if (_args.Targets != null)
            {
                if (CheckTargetRaycasts(raycastHit, _args.Targets, out target))
                {
                    return 0;
                }
            }

            // CaptureAnyClick claims every hit whose hit component carries a TeakPlayerHandle at
            // the lowest priority, so real targets found earlier still win.
            if (_args.CaptureAnyClick && raycastHit.HitComponent != null && raycastHit.HitComponent.TryGetComponent<TeakPlayerHandle>(out var playerHandle))
            {
                target = playerHandle.PlayerObject as ITeakTransform;
                return float.MaxValue;
            }

            // Claims any remaining hit with a null target at the lowest priority, so a click on
            // nothing this handler knows is still captured.
            if (_args.CaptureMissedClicks)
            {
                target = null;
                return float.MaxValue;
            }

            target = null;
            return null;
        }

        public override void OnMouseDown(ITeakTransform target, IMgPointerDownArgs args)
        {
            if (!_sceneManager.Interactive)
            {
                return;
            }

            base.OnMouseDown(target, args);

            // UI is blocking teak?
            if (args.IsUsed)
            {
                return;
            }

            // StartDragImmediately is tri-state. Null handles the down like a normal click. True
            // completes on the down and passes the pointer on through UseForDrag(null). False
            // ignores mouse down entirely.
            if (_args.StartDragImmediately != null)
            {
                object result;
                if (_args.StartDragImmediately.Value && GetEventResult(target, out result))
                {
                    args.UseForDrag(null);
                    SetInteractionComplete(result);
                }
            }
            else
            {
                object result;
                if (GetEventResult(target, out result))
                {
                    args.Use();
                    SetInteractionComplete(result);
                }
            }
        }

        public override void OnMouseUp(ITeakTransform target, IMgPointerUpArgs args)
        {
            // Release events skip the Interactive and IsUsed checks that mouse down, click and
            // drag start make.
            base.OnMouseUp(target, args);

            object result;
            if (GetEventResult(target, out result))
            {
                SetInteractionComplete(result);
            }
        }

        public override void OnDragStart(ITeakTransform target, IMgDragStartArgs args)
        {
            if (!_sceneManager.Interactive)
            {
                return;
            }

            base.OnDragStart(target, args);

            if (args.IsUsed)
            {
                return;
            }

            object result;
            if (GetEventResult(target, out result))
            {
                args.Use();
                SetInteractionComplete(result);
            }
        }

        public override void OnDragEnd(ITeakTransform target, IMgDragEndArgs args)
        {
            base.OnDragEnd(target, args);

            object result;
            if (GetEventResult(target, out result))
            {
                SetInteractionComplete(result);
            }
        }

        public override void OnMouseClick(ITeakTransform target, IMgPointerClickArgs args)
        {
            if (!_sceneManager.Interactive)
            {
                return;
            }

            base.OnMouseClick(target, args);

            object result;
            if (GetEventResult(target, out result))
            {
                SetInteractionComplete(result);
            }
        }

        /// <summary>
        /// Decides whether an event completes the interaction and what it yields. For example, a
        /// click on a TeakModel yields that model, or true when ReturnBoolean is set. Any other
        /// target, including null, counts as a miss: it yields false or null, and only when
        /// CaptureMissedClicks is set; otherwise the event is not taken.
        /// </summary>
        bool GetEventResult(ITeakTransform target, out object result)
        {
            // Capture all nodes by default because otherwise there are cases where the user will click something and have
            // nothing happen which is confusing
            if (target is TeakModel || target is TeakHitPoint.TeakHitPointLayer)
            {
                result = _args.ReturnBoolean ? (object)true : target;
                return true;
            }

            if (_args.CaptureMissedClicks)
            {
                result = _args.ReturnBoolean ? (object)false : null;
                return true;
            }

            result = null;
            return false;
        }

        // The arguments to CreatePartnerFactory() and ctor must match
        public class Factory : PlaceholderFactory<Args, PointerInteractionHandler>
        {}

        public class Args
        {
            public bool ReturnBoolean;
            public bool CaptureAnyClick;
            /// <summary>
            /// Accepts events on unknown or missing targets as misses, both in CheckTargetPriority
            /// and in GetEventResult.
            /// </summary>
            public bool CaptureMissedClicks;

            public bool? StartDragImmediately;

            public ITeakTransform[] Targets;
            /// <summary>
            /// Reported through InteractionTypes. Including DragEnd or MouseUp turns on the
            /// missed-release check in OnAdvanceInteraction.
            /// </summary>
            public ObjectInteractions InteractionTypes;
        }
    }
}
