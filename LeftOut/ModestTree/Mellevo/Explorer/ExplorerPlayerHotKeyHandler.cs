/*
 * Listens to root key presses once initialized. The right and left arrows step the state manager
 * forward and back, and F9 fires a screenshot capture.
 */
using System;
using ModestTree.Mellevo.CommonSignals;
using ModestTree.Dalrelor;
using ModestTree.Util;
using UniRx;
using UnityEngine;
using Zenject;

namespace ModestTree.Mellevo.Explorer
{
    public class ExplorerPlayerHotKeyHandler : DisposableCollectorBase, IInitializable
    {
        private readonly CaptureScreenshot _captureScreenshot;
        private readonly MgInputManager _inputManager;
        private readonly StateManager _stateManager;
        
        int _currentStateIndex = 0;

        [Inject]
        public ExplorerPlayerHotKeyHandler(CaptureScreenshot captureScreenshot, MgInputManager inputManager, StateManager stateManager)
        {
            _captureScreenshot = captureScreenshot;
            _inputManager = inputManager;
            _stateManager = stateManager;
        }

        public void Initialize()
        {
            // AddTo(this) ties the subscription to this collector, so disposing the handler stops
            // key handling.
            _inputManager.RootControl.KeyPressStream
                .Subscribe(OnKeyPress)
                .AddTo(this);
        }

        /// <summary>
        /// Each key is checked in its own branch; a key code matches at most one branch, and any
        /// other key is ignored.
        /// </summary>
        void OnKeyPress(MgKeyPressArgs args)
        {
            if (args.KeyCode == KeyCode.RightArrow)
            {
                _stateManager.NextState();
            }
            if (args.KeyCode == KeyCode.LeftArrow)
            {
                _stateManager.PreviousState();
            }
            if (args.KeyCode == KeyCode.F9)
            {
                _captureScreenshot.Fire(null);
            }
        }
    }
}
