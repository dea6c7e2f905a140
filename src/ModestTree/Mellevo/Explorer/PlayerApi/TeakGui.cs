/*
 * Holds the list of immediate-mode GUI elements that player scripts add, and draws them on each
 * OnGUI event while enabled. Initialize hooks the GUI stream, resolves the lazily injected hotkey
 * handler and UI facade, and follows the current viewport so that ScreenRect tracks its on-screen
 * area. While a control named "InputField" has focus, hotkeys and camera movement are switched
 * off. They are switched back on when focus leaves or the GUI is hidden.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UniRx;
using Zenject;
using ModestTree.Util;
using ModestTree.Teak.Engine;
using ModestTree.Dalrelor;

namespace ModestTree.Mellevo.Explorer.PlayerApi
{
    public class TeakGui : DisposableCollectorBase, IInitializable
    {
        readonly LazyInject<ExplorerPlayerHotkeyHandler> _explorerPlayerHotkeyHandlerInject;
        readonly LazyInject<PlayerUiFacade> _playerUiFacadeInject;
        readonly List<ITeakGuiElement> _guiElements = new List<ITeakGuiElement>();
        readonly TeakPersistentSettings _teakPersistentSettings;
        readonly UnityEventManager _unityEventManager;
        /// <summary>
        /// Holds only the size subscription of the current viewport, so it can be dropped whenever
        /// the viewport changes without touching the subscriptions tied to this object.
        /// </summary>
        DisposeGroup _disposeGroup = new DisposeGroup();
        ExplorerPlayerHotkeyHandler _explorerPlayerHotkeyHandler;
        PlayerUiFacade _playerUiFacade;
        IMgViewport _currentViewport;
        Rect _screenRect;
        IDisposable _movementLock;
        /// <summary>
        /// Starts false, so nothing is drawn until SetEnabled(true, ...) is called.
        /// </summary>
        bool _enabled;
        /// <summary>
        /// Remembers whether focus was already handed to an input field, so hotkeys and the
        /// movement lock change only on a focus transition rather than on every frame.
        /// </summary>
        bool _inputFieldFocused;

        public TeakGui(
            LazyInject<ExplorerPlayerHotkeyHandler> explorerPlayerHotkeyHandlerInject,
            LazyInject<PlayerUiFacade> playerUiFacadeInject,
            TeakPersistentSettings teakPersistentSettings,
            UnityEventManager unityEventManager)
        {
            _explorerPlayerHotkeyHandlerInject = explorerPlayerHotkeyHandlerInject;
            _playerUiFacadeInject = playerUiFacadeInject;
            _teakPersistentSettings = teakPersistentSettings;
            _unityEventManager = unityEventManager;
        }

        [TeakIgnore]
        public void Initialize()
        {
            // Until a viewport reports a size, ScreenRect covers the whole screen.
            _screenRect = new Rect(0f, 0f, Screen.width, Screen.height);

            _unityEventManager.OnGuiStream
                .Subscribe(_ => OnGui())
                .AddTo(this);

            // The lazy values are resolved here rather than in the constructor, so these objects
            // are built only once Initialize runs.
            _explorerPlayerHotkeyHandler = _explorerPlayerHotkeyHandlerInject.Value;
            _playerUiFacade = _playerUiFacadeInject.Value;

            // If the facade has no viewport at this point, none is followed later, and ScreenRect
            // stays at full screen size.
            if (_playerUiFacade.Viewport != null)
            {
                _playerUiFacade.Viewport.ViewportProperty
                    .Subscribe(OnViewportChanged)
                    .AddTo(this);
            }
        }

        [TeakIgnore]
        public override void Dispose()
        {
            _guiElements.Clear();
            // Drops the current viewport size subscription. The subscriptions added with
            // AddTo(this) are left to base.Dispose.
            _disposeGroup.Flush();

            base.Dispose();
        }

        public Rect ScreenRect
        {
            get { return _screenRect; }
        }

        public void AddElement(ITeakGuiElement element)
        {
            _guiElements.Add(element);
        }

        public void RemoveElement(ITeakGuiElement element)
        {
            _guiElements.Remove(element);
        }

        public void ClearElements()
        {
            _guiElements.Clear();
        }

        /// <summary>
        /// Returns the first element whose Name matches, or null if none does.
        /// </summary>
        public ITeakGuiElement GetElementByName(string name)
        {
            ITeakGuiElement element = null;

            for (var i = 0; i < _guiElements.Count; i++)
            {
                if (_guiElements[i].Name == name)
                {
                    element = _guiElements[i];
                    break;
                }
            }
            return element;
        }

        /// <summary>
        /// Only writes the persisted setting when asked; the current state is always set, and
        /// persisted values are not read here.
        /// </summary>
        public void SetEnabled(bool enabled, bool makePersistent)
        {
            if (makePersistent)
            {
                _teakPersistentSettings.GuiEnabled = enabled;
            }

            _enabled = enabled;
        }

        [TeakIgnore]
        void OnGui()
        {
            if (!_enabled)
            {
                // Hidden GUI has no focused field, so give hotkeys and camera movement back.
                if (_inputFieldFocused)
                {
                    ReleaseInputFieldFocus();
                }
                return;
            }

            // Elements draw in insertion order, so later elements are drawn over earlier ones.
            for (var i = 0; i < _guiElements.Count; i++)
            {
                _guiElements[i].Render();
            }

            // Matches the control name that TeakGuiTextInput sets before drawing its field, so any
            // text input added here blocks hotkeys while focused.
            if (GUI.GetNameOfFocusedControl() == "InputField")
            {
                if (!_inputFieldFocused)
                {
                    _inputFieldFocused = true;
                    _explorerPlayerHotkeyHandler.Enabled = false;

                    // Takes the movement lock only once and keeps it until ReleaseInputFieldFocus
                    // disposes it. Disposing the lock is what gives movement back.
                    if (_playerUiFacade.CameraInputHandler != null && _movementLock == null)
                    {
                        _movementLock = _playerUiFacade.CameraInputHandler.DisableMovement();
                    }
                }
            }
            else if (_inputFieldFocused)
            {
                ReleaseInputFieldFocus();
            }
        }

        [TeakIgnore]
        void ReleaseInputFieldFocus()
        {
            _inputFieldFocused = false;
            _explorerPlayerHotkeyHandler.Enabled = true;

            if (_movementLock != null)
            {
                _movementLock.Dispose();
                _movementLock = null;
            }
        }

        [TeakIgnore]
        void OnViewportChanged(IMgViewport viewport)
        {
            _currentViewport = viewport;
            // Drops the previous viewport's size subscription first, so size events from an old
            // viewport no longer reach this object.
            _disposeGroup.Flush();

            if (_currentViewport != null)
            {
                _currentViewport.ViewportSizeStream
                    .Subscribe(_ => OnViewportSizeChanged())
                    .AddTo(_disposeGroup);
            }
        }

        [TeakIgnore]
        void OnViewportSizeChanged()
        {
            var worldCoords = new Vector3[4];
            // GetWorldCorners fills four corners in the order bottom-left, top-left, top-right,
            // bottom-right, so index 0 and index 2 are opposite corners.
            _currentViewport.RectTransform.GetWorldCorners(worldCoords);

            // Get the bottom-left and top-right screen space coordinates
            Vector3 screenPosBottomLeft = RectTransformUtility.WorldToScreenPoint(null, worldCoords[0]);
            Vector3 screenPosTopRight = RectTransformUtility.WorldToScreenPoint(null, worldCoords[2]);

            // Flip the y coordinate, so the viewport position is defined from the top-left
            var width = screenPosTopRight.x - screenPosBottomLeft.x;
            var height = screenPosTopRight.y - screenPosBottomLeft.y;
            // GUI y grows downward, so the top edge is measured from the screen top. For example,
            // with a screen height of 1080 and corners at (50,100) and (850,900), the result is
            // Rect(50, 180, 800, 800).
            var y = Screen.height - (screenPosTopRight.y);

            _screenRect = new Rect(screenPosBottomLeft.x, y, width, height);
        }
    }
}
