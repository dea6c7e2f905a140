/*
 * Shows a canvas whenever the AsyncProcessor is in any block mode, and turns on the canvas's image
 * only in the LoadingScreen mode. Initialize creates the canvas, hides it and then follows the
 * processor's BlockMode stream. Dispose destroys the canvas before calling the base Dispose.
 */
using System;
using ModestTree.Dalrelor;
using ModestTree;
using Zenject;
using UniRx;
using UnityEngine;
using ModestTree.Util;

namespace ModestTree.Mellevo
{
    public class AsyncLoadingOverlayDisplayer : DisposableCollectorBase, IInitializable
    {
        readonly MgInputManager _inputManager;
        readonly IFactory<MgCanvas> _canvasFactory;
        readonly AsyncProcessor _asyncProcessor;

        MgCanvas _canvas;
        MgImage _overlayImage;

        public AsyncLoadingOverlayDisplayer(
            AsyncProcessor asyncProcessor,
            IFactory<MgCanvas> canvasFactory,
            MgInputManager inputManager)
        {
            _inputManager = inputManager;
            _canvasFactory = canvasFactory;
            _asyncProcessor = asyncProcessor;
        }

        public void Initialize()
        {
            _canvas = _canvasFactory.Create();

            _overlayImage = _canvas.GetComponentInChildren<MgImage>();

            // The displayer gives this canvas input focus while blocking, so the factory must
            // produce a canvas that can be interacted with and focused.
            Assert.That(_canvas.IsInteractable);
            Assert.That(_canvas.IsFocusable);

            _canvas.gameObject.SetActive(false);

            // StartWith replays the current mode, so the canvas matches it at once rather than
            // waiting for the first change. The handler ignores the emitted value and reads
            // BlockMode.Value again.
            _asyncProcessor.BlockMode.StartWith(_asyncProcessor.BlockMode.Value)
                .Subscribe(OnBlockModeChanged)
                .AddTo(this);
        }

        public override void Dispose()
        {
            GameObject.Destroy(_canvas.gameObject);
            base.Dispose();
        }

        void OnBlockModeChanged()
        {
            // Any mode but None shows the canvas, and only LoadingScreen also enables the image.
            // For example, BlockInputAndDisplayOverlay gives an active canvas with the image
            // hidden.
            var displayActive = _asyncProcessor.BlockMode.Value != AsyncBlockModes.None;
            var displayOverlay = _asyncProcessor.BlockMode.Value == AsyncBlockModes.LoadingScreen;

            _canvas.gameObject.SetActive(displayActive);

            if (displayActive)
            {
                // We always need to be focused or else the MgInputManager won't know who we are when clicking
                _inputManager.SetFocus(_canvas);
            }
            else
            {
                // This also runs for the initial replayed value when the mode starts as None.
                _inputManager.ClearFocus();
            }

            _overlayImage.enabled = displayOverlay;
        }
    }
}
