/*
 * Maps controller states onto what the two controllers display, starting in InteractTeleport once
 * the base initialization is done; None hides both state objects, and InteractTeleport shows it on
 * the right controller only.
 */
using UnityEngine;
using ModestTree;
using Zenject;
using ModestTree.Util;

namespace ModestTree.Mellevo {
    public class BasicVrControllerStateManager : VrControllerStateManager
    {
        readonly VrControllerHandler _leftController;
        readonly VrControllerHandler _rightController;

        public BasicVrControllerStateManager([Inject(Id = "LeftController")]VrControllerHandler leftController,
                                             [Inject(Id ="RightController")]VrControllerHandler rightController)
        {
            _leftController = leftController;
            _rightController = rightController;
        }

        public override void Initialize()
        {
            base.Initialize();

            // base.Initialize runs first so the state change is handled by a fully set up manager.
            ChangeState(VrControllerState.InteractTeleport);
        }

        protected override void OnControllerStateChanged(VrControllerState state) {
            Log.Info("Change State To {0}".Fmt(state.Name));
            // States are compared by Value; states other than these two are only logged and leave
            // both controllers as they are.
            if(state.Value == VrControllerState.None.Value) {
                _leftController.ShowStateObject(VrControllerState.None);
                _rightController.ShowStateObject(VrControllerState.None);
            } else if(state.Value == VrControllerState.InteractTeleport.Value) {
                _leftController.ShowStateObject(VrControllerState.None);
                _rightController.ShowStateObject(VrControllerState.InteractTeleport);
            }
        }
    }
}
