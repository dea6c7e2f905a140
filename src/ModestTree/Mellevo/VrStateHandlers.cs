/*
 * Controller state handlers. The teleport handler shows the touch object or the interaction ray
 * according to the controller's selection type, swaps Touch and Raycast on each grip press, and
 * shows the teleport pointer while teleport is held, firing it on release. The none handler
 * switches the manager to the Menu state on a menu press, and the help handler adds a tooltip that
 * is visible only while it is attached. Stream subscriptions go into the base's _disposeGroup.
 */
using System;
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using ModestTree;
using UniRx;
using Zenject;
using VRTK;
using ModestTree.Util;

namespace ModestTree.Mellevo
{
    public class VrBasicTeleportStateHandler : VrControllerStateHandlerBase
    {
        public GameObject InteractTouch;
        public GameObject InteractRay;
        public GameObject TeleportRay;

        public VrControllerHandler.SelectionTypes DefaultSelectionType;

        protected VRTK_Pointer _teleportPointer;
        protected VRTK_Pointer _interactPointer;
        protected VRTK_StraightPointerRenderer _interactPointerRayRenderer;
        protected GameObject _interactTouch;

        /// <summary>
        /// Used both as the drawn ray's maximum length and as the ray selector's reach, so the two
        /// match.
        /// </summary>
        private float _interactRayLength = 1.1f;

        private bool _isTeleporting;

        private bool _attatched = false;

        protected override void Awake() {
            base.Awake();

            _teleportPointer = TeleportRay.GetComponent<VRTK_Pointer>();
            _interactPointer = InteractRay.GetComponent<VRTK_Pointer>();
            _interactPointerRayRenderer = InteractRay.GetComponent<VRTK_StraightPointerRenderer>();
            _interactPointerRayRenderer.maximumLength = _interactRayLength;
            _interactTouch = InteractTouch;

            // The inspector's default selection type is applied once, before any grip press can
            // swap it.
            _controller.SelectionType = DefaultSelectionType;
        }

        public override void Attach()
        {
            base.Attach();

            _controller
                .IsConnectedStream
                .Subscribe(IsConnectedChanged)
                .AddTo(_disposeGroup);

            _controller
                .GripPressStream
                .Subscribe(GripPressChanged)
                .AddTo(_disposeGroup);

            // Clearing first keeps repeated attaches from stacking duplicate selectors; the ray
            // selector is added before the touch one.
            _controller.Selectors.Clear();

            _controller.Selectors.Add(
                VrControllerHandler.Selector.CreateRay(_interactPointer.transform, _interactRayLength)
            );

            _controller.Selectors.Add(
                VrControllerHandler.Selector.CreateTouch(_interactTouch)
            );

            _attatched = true;
        }

        public override void Detach() {
            // All three pointers are hidden before the base detaches, and _attatched then stops
            // Update from turning them back on.
            Toggle(_interactPointer, false);
            Toggle(_interactTouch, false);
            Toggle(_teleportPointer, false);

            _attatched = false;
            base.Detach();
        }

        public override void Update() {
            base.Update();

            if(!_attatched) { return; }

            // SelectionTypes.All enables both touch and ray.
            var isTouch = _controller.SelectionType == VrControllerHandler.SelectionTypes.Touch || _controller.SelectionType == VrControllerHandler.SelectionTypes.All;
            var isRaycast = _controller.SelectionType == VrControllerHandler.SelectionTypes.Raycast || _controller.SelectionType == VrControllerHandler.SelectionTypes.All;

            // The interaction ray hides while teleporting so only the teleport pointer is visible.
            Toggle(_interactPointer, isRaycast && !_isTeleporting);
            Toggle(_interactTouch, isTouch);
        }
        /// <summary>
        /// On connect, the objects snap to the controller's attach points.
        /// </summary>
        private void IsConnectedChanged(bool newValue) {
            if(newValue) {
                //Set inital pos before load
                var attach_tip = _controller.GetAttachTransform(VrControllerAttachPoint.Tip);
                var attach_touch = _controller.GetAttachTransform(VrControllerAttachPoint.Indicator);

                _interactTouch.transform.position = attach_touch.position;
                _interactTouch.transform.rotation = attach_touch.rotation;

                _interactPointer.transform.position = attach_tip.position;
                _interactPointer.transform.rotation = attach_tip.rotation;

                _teleportPointer.transform.position = attach_tip.position;
                _teleportPointer.transform.rotation = attach_tip.rotation;
            }
        }

        /// <summary>
        /// Edge-triggered: the teleport pointer shows only when activity starts, and is fired and
        /// hidden only when it stops, so repeated values do nothing.
        /// </summary>
        protected void UpdateTeleport(bool isTeleportActive) {
            if(isTeleportActive && !_isTeleporting) {
                _isTeleporting = true;
                Toggle(_teleportPointer, true);
                TeleportingStateChanged(true);
            }

            if(!isTeleportActive && _isTeleporting) {
                _isTeleporting = false;
                _teleportPointer.TriggerAction();
                Toggle(_teleportPointer, false);
                TeleportingStateChanged(false);
            }
        }

        /// <summary>
        /// Unlike releasing in UpdateTeleport, cancelling hides the pointer without TriggerAction,
        /// so no teleport happens.
        /// </summary>
        protected void CancelTeleport() {
            if(_isTeleporting) {
                _isTeleporting = false;
                Toggle(_teleportPointer, false);
                TeleportingStateChanged(false);
            }
        }

        /// <summary>
        /// Only a press swaps Touch and Raycast; All and any other type stay as they are.
        /// </summary>
        private void GripPressChanged(bool newValue) {
            if(newValue) {
                if(_controller.SelectionType == VrControllerHandler.SelectionTypes.Touch) {
                    _controller.SelectionType = VrControllerHandler.SelectionTypes.Raycast;
                } else if(_controller.SelectionType == VrControllerHandler.SelectionTypes.Raycast) {
                    _controller.SelectionType = VrControllerHandler.SelectionTypes.Touch;
                }
            }
        }

        protected virtual void TeleportingStateChanged(bool isTeleporting) {}

        private static void Toggle(GameObject gameObject, bool active) {
            if(gameObject != null) {
                gameObject.SetActive(active);
            }
        }

        private static void Toggle(VRTK_Pointer pointer, bool active) {
            if(pointer != null) {
                pointer.Toggle(active);
            }
        }
    }

    public class VrHelpStateHandler : VrNoneStateHandler {
        public GameObject ToolTip;

        public override void Attach()
        {
            base.Attach();
            ToggleToolTip(true);
        }

        public override void Detach()
        {
            base.Detach();
            ToggleToolTip(false);
        }

        public void ToggleToolTip(bool active)
        {
            ToolTip.SetActive(active);
        }
    }

    public class VrNoneStateHandler : VrControllerStateHandlerBase
    {
        public override void Attach()
        {
            base.Attach();

            // Skip(1) ignores the first value the stream emits, so only later menu presses act.
            _controller
                .MenuPressStream
                .Skip(1)
                .Subscribe(MenuPressChanged)
                .AddTo(_disposeGroup);
        }

        protected void MenuPressChanged(bool newValue) {
            if(newValue)
            {
                _controllerStateManager.ChangeState(VrControllerState.Menu);
            }
        }
    }
}
