/*
 * Decides which state object each VR controller shows. Any active-state change from the
 * StateManager switches the right controller to teleport interaction and the left to None.
 * Reinitialize enables this handling and resets both controllers to None. Until Reinitialize has
 * been called, every call to OnControllerStateChanged is ignored.
 */
using System;
using UniRx;
using UnityEngine;
using ModestTree.Mellevo;
using ModestTree;
using Zenject;
using VRTK;

namespace ModestTree.Mellevo.Explorer
{
    public class VrStateManager : VrControllerStateManager
    {
        private readonly VrControllerHandler _leftController;
        private readonly VrControllerHandler _rightController;
        private readonly FreeModeSignal _freeModeSignal;
        private readonly StateManager _stateManager;
        private VRTK_SDKManager _sdkManager;

        /// <summary>
        /// Stays false until Reinitialize, so state changes before that point do nothing.
        /// </summary>
        private bool _initialized = false;

        public VrStateManager(
            [Inject(Id = "LeftController")] VrControllerHandler leftController,
            [Inject(Id = "RightController")] VrControllerHandler rightController,
            StateManager stateManager)
        {
            _leftController = leftController;
            _rightController = rightController;
            _stateManager = stateManager;
        }

        public override void Initialize()
        {
            base.Initialize();
            _stateManager.ActiveStateChangedStream.Subscribe(OnStateChanged).AddTo(this);
        }

        public void Reinitialize()
        {
            _initialized = true;
            // The flag is set first so that this reset to None passes the guard.
            OnControllerStateChanged(VrControllerState.None);
        }

        private void OnStateChanged()
        {
            // Whatever the new active state is, the controllers switch to teleport interaction; no
            // state value is inspected here.
            OnControllerStateChanged(VrControllerState.InteractTeleport);
        }

        protected override void OnControllerStateChanged(VrControllerState state)
        {
            if (!_initialized)
            {
                return;
            }

            Log.Trace(StringExtensions.Fmt("Change State To {0}", state.Name));

            // States are compared by their Value; any state other than None and InteractTeleport
            // leaves the controllers unchanged.
            if (state.Value == VrControllerState.None.Value)
            {
                _leftController.ShowStateObject(VrControllerState.None);
                _rightController.ShowStateObject(VrControllerState.None);
            
            }
            else if(state.Value == VrControllerState.InteractTeleport.Value)
            {
                _leftController.ShowStateObject(VrControllerState.None);
                _rightController.ShowStateObject(VrControllerState.InteractTeleport);
            }
        }
    }
}
