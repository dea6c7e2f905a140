/*
 * Listens to the menu action handler for DisplayInfo actions and, outside VR and when the action
 * is not meant for the world, loads the action's media through the asset manager and shows it in
 * one DisplayInfoWindow that is created on first use. Each new action first runs HideWindow, which
 * hides the window and releases the previous texture or video handle, so at most one load is held
 * at a time. Hiding comes from the hide stream, and the window's close button asks the menu
 * handler to hide the display. Dispose releases the handles, then the window, then the
 * subscriptions held by the base collector.
 */
using System;
using ModestTree.Common;
using ModestTree.Dalrelor;
using ModestTree.Util;
using UniRx;
using UnityEngine;
using Zenject;

namespace ModestTree.Mellevo.Explorer
{
    /// <summary>
    /// Shows the lesson's DisplayInfo actions (title, text, an image or a video) in a content
    /// window in the player UI's info container, when VR is not selected (XrContentHandler shows
    /// them in VR), and hides it when the menu handler hides the display or its close button is
    /// pressed.
    /// </summary>
    public class PlayerUiContentHandler : DisposableCollectorBase, IInitializable
    {
        readonly MenuActionHandler _menuActionHandler;
        readonly PlayerUiContentWindow.Factory _contentWindowFactory;
        readonly ProductSceneSettings _sceneSettings;
        readonly AsyncProcessor _asyncProcessor;
        readonly IAssetManager _assetManager;
        readonly IPlayerUi _playerUi;
        readonly MgCanvas _canvas;
        /// <summary>
        /// Created in ShowInfo and kept for the handler's lifetime; it is null until the first
        /// action arrives, so every use is null-checked.
        /// </summary>
        DisplayInfoWindow _displayInfoWindow;
        /// <summary>
        /// At most one of the two handles is set for a given action, and HideWindow disposes and
        /// clears both before a new load starts.
        /// </summary>
        AssetHandle<Texture2D> _textureHandle;
        AssetHandle<VideoLoadResult> _videoHandle;

        public PlayerUiContentHandler(
            MenuActionHandler menuActionHandler,
            PlayerUiContentWindow.Factory contentWindowFactory,
            ProductSceneSettings sceneSettings,
            AsyncProcessor asyncProcessor,
            IAssetManager assetManager,
            IPlayerUi playerUi,
            [Inject(Id = "RootPanel")] RectTransform rootPanel)
        {
            _menuActionHandler = menuActionHandler;
            _contentWindowFactory = contentWindowFactory;
            _sceneSettings = sceneSettings;
            _asyncProcessor = asyncProcessor;
            _assetManager = assetManager;
            _playerUi = playerUi;
            // The canvas is read from the injected root panel once and passed to every window the
            // factory creates.
            _canvas = rootPanel.GetComponent<MgCanvas>();
        }

        public void Initialize()
        {
            // Only DisplayInfo actions reach this handler. Adding the subscriptions to this
            // collector lets base.Dispose end them.
            _menuActionHandler.ActionTriggeredStream
                .Where(action => action.Data.ActionType == ActionData.ActionTypes.DisplayInfo)
                .Subscribe(OnDisplayInfoActionTriggered)
                .AddTo(this);
            _menuActionHandler.HideDisplayStream.Subscribe(_ => HideWindow()).AddTo(this);
        }

        public override void Dispose()
        {
            _textureHandle?.Dispose();
            _videoHandle?.Dispose();
            _displayInfoWindow?.Dispose();
            base.Dispose();
        }

        void OnDisplayInfoActionTriggered(MenuActionHandler.InteractionInfo info)
        {
            // VR projects and in-world actions are left to other handlers; returning before
            // HideWindow leaves any window already open in the player UI as it is.
            if (_sceneSettings.Project.IsVrSelected || info.DisplayInWorld)
            {
                return;
            }
            HideWindow();

            // A missing MediaSettings counts the same as an empty file id, so the text-only branch
            // handles both.
            var fileId = info.Data.MediaSettings?.FileId ?? Guid.Empty;
            // Without a file the popup shows text only; files other than images and Mp4 show nothing.
            if (fileId == Guid.Empty)
            {
                ShowInfo(null, null, info);
                return;
            }
            // An id with no entry makes the switch value null, which matches no case, so nothing
            // is shown, just as for an unsupported file type.
            switch (_assetManager.FindEntry(fileId)?.FileType)
            {
                case MtFileTypes.ScalerImage:
                case MtFileTypes.Image:
                case MtFileTypes.Png:
                    // The handle is stored before subscribing so HideWindow or Dispose can release
                    // it while it is still loading. A success shows the image, and a failure is
                    // only logged.
                    _textureHandle = _assetManager.Load<Texture2D>(fileId);
                    _textureHandle.LoadContentStream.Subscribe(x => ShowInfo(null, x, info)).AddTo(_textureHandle);
                    _textureHandle.LoadExceptionStream.Subscribe(OnLoadError).AddTo(_textureHandle);
                    break;
                case MtFileTypes.Mp4:
                    // Same pattern for Mp4: the loaded VideoLoadResult goes in the video slot and
                    // the image slot stays null.
                    _videoHandle = _assetManager.Load<VideoLoadResult>(fileId);
                    _videoHandle.LoadContentStream.Subscribe(x => ShowInfo(x, null, info)).AddTo(_videoHandle);
                    _videoHandle.LoadExceptionStream.Subscribe(OnLoadError).AddTo(_videoHandle);
                    break;
            }
        }

        void ShowInfo(VideoLoadResult video, Texture2D image, MenuActionHandler.InteractionInfo info)
        {
            // The window is made on first use: the player UI's view, which holds its container, is
            // built when the lesson is.
            if (_displayInfoWindow == null)
            {
                // The close-button subscription is owned by the handler rather than by a load
                // handle, so it lasts as long as the window.
                var window = _contentWindowFactory.Create(_canvas, _playerUi.DisplayInfoContainer);
                _displayInfoWindow = new DisplayInfoWindow(_asyncProcessor, window);
                window.CloseButtonPressedStream.Subscribe(_ => _menuActionHandler.HideDisplay()).AddTo(this);
            }

            var action = info.Data;
            // Example: a video with a non-empty Url plays; a video whose Url is empty falls
            // through to ShowImage with video.Image; an image alone shows the image; with neither,
            // only the title and description are shown.
            if (video != null && !string.IsNullOrEmpty(video.Url))
            {
                _displayInfoWindow.ShowVideo(video.Url, action.MediaSettings, action.Title, action.Description);
            }
            else if (video != null || image != null)
            {
                // When image is null here, video must be non-null by the branch condition, so
                // video.Image is read only in that case.
                _displayInfoWindow.ShowImage(image ?? video.Image, action.Title, action.Description);
            }
            else
            {
                _displayInfoWindow.ShowInfo(action.Title, action.Description);
            }
        }

        void HideWindow()
        {
            // Before any window exists the Hide call is skipped. The handles are nulled after
            // disposal so a later HideWindow or Dispose does not release them again.
            _displayInfoWindow?.Hide();
            _videoHandle?.Dispose();
            _textureHandle?.Dispose();
            _videoHandle = null;
            _textureHandle = null;
        }

        void OnLoadError(Exception exception)
        {
            // A null exception is ignored; otherwise only its message is logged and no window is
            // shown for that action.
            if (exception != null)
            {
                Log.Error($"Error trying to load on-click popup: {exception.Message}");
            }
        }
    }
}
