/*
 * Mirrors the async processor's block mode onto a canvas. Any mode other than None turns the
 * canvas on, and only ShowAndBlock also shows the canvas's child image and the optional loading
 * UI. Status titles from the same processor are forwarded to the status bar. Initialize has to run
 * before any of the handlers, because it finds the image and builds the loading root. StartBlock
 * and EndBlock set the same visuals directly, without reading the processor's mode.
 */
using System;
using ModestTree;
using ModestTree.Dalrelor;
using ModestTree.Util;
using UnityEngine;
using UniRx;
using Zenject;

namespace ModestTree.Mellevo
{
    public class AsyncBlockDisplayHandler : DisposableCollectorBase, IInitializable
    {
        readonly StatusBar _statusBar;
        readonly MgCanvas _canvas;
        readonly AsyncProcessor _asyncProcessor;
        readonly IUiFactory _loadingImageFactory;

        MgImage _image;
        MgMonoControl _loadingRoot;

        public AsyncBlockDisplayHandler(
            AsyncProcessor asyncProcessor, MgCanvas canvas, StatusBar statusBar,
            [InjectOptional] IUiFactory loadingImageFactory)
        {
            _statusBar = statusBar;
            _canvas = canvas;
            _asyncProcessor = asyncProcessor;
            _loadingImageFactory = loadingImageFactory;
        }

        public void Initialize()
        {
            _canvas.UseRaycastEvent = true;
            // Expects an MgImage somewhere under the canvas, since every handler below uses _image
            // without a null check.
            _image = _canvas.GetComponentInChildren<MgImage>();

            // The loading factory is optional. Without it, _loadingRoot stays null and every later
            // method skips it.
            if (_loadingImageFactory != null)
            {
                var uiObj = _loadingImageFactory.Create(_canvas.transform);
                _loadingRoot = uiObj.GetRoot<MgMonoControl>();
                _loadingRoot.RectTransform.FillToParent();
                // The loading UI is built stretched over the canvas but starts hidden until a mode
                // asks for it.
                _loadingRoot.gameObject.SetActive(false);
            }

            // StartWith emits the current mode first, so the canvas matches the processor's state
            // at once instead of waiting for the first change. AddTo ties both subscriptions to
            // this collector's disposal.
            _asyncProcessor.BlockMode.StartWith(_asyncProcessor.BlockMode.Value)
                .Subscribe(OnBlockModeChanged).AddTo(this);

            _asyncProcessor.StatusTitle
                .Subscribe(OnStatusTitleChanged).AddTo(this);
        }

        void OnStatusTitleChanged(string asyncStatus)
        {
            _statusBar.Post(asyncStatus);
        }

        void OnBlockModeChanged()
        {
            // A blocking mode other than ShowAndBlock leaves the canvas enabled with the image and
            // loading UI hidden. It blocks without showing anything.
            _canvas.enabled = (_asyncProcessor.BlockMode.Value != AsyncBlockModes.None);
            _image.enabled = (_asyncProcessor.BlockMode.Value == AsyncBlockModes.ShowAndBlock);

            if (_loadingRoot != null)
            {
                _loadingRoot.gameObject.SetActive(_asyncProcessor.BlockMode.Value == AsyncBlockModes.ShowAndBlock);
            }
        }

        /// <summary>
        /// Sets the visuals directly without changing BlockMode, so the next BlockMode emission
        /// overwrites whatever this set.
        /// </summary>
        public void StartBlock(bool showLoading)
        {
            _canvas.enabled = true;
            _image.enabled = showLoading;

            if (_loadingRoot != null)
            {
                _loadingRoot.gameObject.SetActive(showLoading);
            }
        }

        public void EndBlock()
        {
            _canvas.enabled = false;
            _image.enabled = false;

            if (_loadingRoot != null)
            {
                _loadingRoot.gameObject.SetActive(false);
            }
        }
    }
}
