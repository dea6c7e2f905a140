/*
 * Drives the loading screen UI. It builds the panel under a root object and shows the root while
 * either a scene load or a forced display is active. It sizes a fill image from the current
 * progress and animates trailing dots after a message. State lives in reactive properties that the
 * setters write and that Initialize subscribes to, so callers only change values and the UI
 * follows. Logo and color setters may run before Initialize; their values are stored and applied
 * when the panel is created.
 */
using System;
using System.Collections.Generic;
using ModestTree.Util;
using UniRx;
using UnityEngine;
using UnityEngine.UI;
using Zenject;

namespace ModestTree.Mellevo
{
    public class LoadingPopupController : DisposableCollectorBase, IInitializable, ITickable
    {
        readonly TickableManager _tickManager;
        readonly IUiFactory _loadingScreenUiFactory;
        readonly GameObject _root;

        const string _defaultLoadingText = "Loading";
        /// <summary>
        /// Seconds per dot step, so a full cycle of the four phases takes 1.32 seconds.
        /// </summary>
        const float _phaseInterval = 0.33f;

        /// <summary>
        /// Each phase keeps three dots but hides some with a fully transparent rich-text color, so
        /// the text width stays constant while the visible dots grow.
        /// </summary>
        readonly string[] _phaseText = {
            "<color=#00000000>...</color>",
            ".<color=#00000000>..</color>",
            "..<color=#00000000>.</color>",
            "..."
        };

        UiObjectRegistry _uiObjectRegistry;
        /// <summary>
        /// Colors registered through OverrideColor, replayed onto the panel in Initialize.
        /// </summary>
        Dictionary<string, Color> _customColors = new Dictionary<string, Color>();
        /// <summary>
        /// Fill size as built by the factory; progress scales its width relative to this.
        /// </summary>
        Vector2 _startSizeDelta;
        Sprite _logoOverride;
        /// <summary>
        /// Reset when the screen goes from hidden to shown; the dot phase is measured from this
        /// moment.
        /// </summary>
        DateTime _startLoadingTime = DateTime.Now;

        ReactiveProperty<bool> _isLoadingScene = new ReactiveProperty<bool>(false);
        ReactiveProperty<bool> _forceShowLoadingScreen = new ReactiveProperty<bool>(false);
        ReactiveProperty<string> _message = new ReactiveProperty<string>();
        /// <summary>
        /// -1 means no known progress, which OnProgressUpdated treats as 1.
        /// </summary>
        ReactiveProperty<float> _loadingSceneProgress = new ReactiveProperty<float>(-1);
        ReactiveProperty<float> _forceShowLoadingScreenProgress = new ReactiveProperty<float>(-1);

        Image _fillImage;
        Image _logoImage;
        Text _messageField;

        public LoadingPopupController(
            TickableManager tickManager,
            IUiFactory loadingScreenUiFactory,
            GameObject root)
        {
            _tickManager = tickManager;
            _loadingScreenUiFactory = loadingScreenUiFactory;
            _root = root;
        }

        public void Initialize()
        {
            // The panel must contain the fill and loading text elements, which are fetched with
            // Get; the logo is optional and looked up with TryGet.
            _uiObjectRegistry = _loadingScreenUiFactory.Create(_root.transform);
            if (_uiObjectRegistry.TryGet(ObjectIds.Logo, out _logoImage)
                && _logoOverride != null)
            {
                _logoImage.sprite = _logoOverride;
            }

            // Applies colors that were stored before the panel existed.
            foreach (var customColor in _customColors)
            {
                if (_uiObjectRegistry != null)
                {
                    Image temp = null;
                    if (_uiObjectRegistry.TryGet(customColor.Key, out temp))
                    {
                        temp.color = customColor.Value;
                    }
                }
            }

            _fillImage = _uiObjectRegistry.Get<Image>(ObjectIds.Fill);
            _messageField = _uiObjectRegistry.Get<Text>(ObjectIds.LoadingText);

            _startSizeDelta = _fillImage.rectTransform.sizeDelta;

            _message.Subscribe(_ => OnMessageChanged()).AddTo(this);

            // Visibility depends only on the two flags. Progress also listens to those flags, so
            // switching which source is active picks up the matching progress value.
            ObservableEx.ParameterlessMerge(_isLoadingScene, _forceShowLoadingScreen)
                .Subscribe(_ => LoadingSceneVisibilityChanged()).AddTo(this);

            ObservableEx.ParameterlessMerge(_isLoadingScene, _forceShowLoadingScreen, _loadingSceneProgress, _forceShowLoadingScreenProgress)
                .Subscribe(_ => OnProgressUpdated()).AddTo(this);

            // Leaves the controller idle, with progress cleared, until a loader sets the loading
            // flag.
            SetIsLoadingScene(false);
        }

        public void Tick()
        {
            // Skips work while hidden; while shown, redrawing every frame is what advances the dot
            // animation even when the message has not changed.
            if (!_isLoadingScene.Value && !_forceShowLoadingScreen.Value)
            {
                return;
            }

            OnMessageChanged();
        }

        public void OverrideColor(string id, Color color)
        {
            // Only the first color per id is stored for replay in Initialize; a later call for the
            // same id still recolors the live image once the panel exists.
            if (!_customColors.ContainsKey(id))
            {
                _customColors.Add(id, color);
            }

            if (_uiObjectRegistry != null)
            {
                Image temp = null;
                if (_uiObjectRegistry.TryGet(id, out temp))
                {
                    temp.color = color;
                }
            }
        }

        public void SetMessage(string text)
        {
            _message.Value = text;
        }

        public void ResetMessage()
        {
            _message.Value = null;
        }

        public void SetLogoOverride(Sprite logoOverride)
        {
            _logoOverride = logoOverride;

            // Before Initialize the logo image is unknown, so the sprite is only stored and gets
            // applied when the panel is built.
            if (_logoImage != null)
            {
                _logoImage.sprite = logoOverride;
            }
        }

        public void SetIsLoadingScene(bool isLoadingScene)
        {
            _isLoadingScene.Value = isLoadingScene;

            if (!isLoadingScene)
            {
                // In case we stopped the loading state for any reason - ensure that we are no longer
                // in progress mode.
                SetLoadingSceneProgress(-1f);
            }
        }

        public void SetLoadingSceneProgress(float loadingProgress)
        {
            _loadingSceneProgress.Value = loadingProgress;
        }

        public void SetForceShowLoadingScreen(bool forceShowLoadingScreen)
        {
            _forceShowLoadingScreen.Value = forceShowLoadingScreen;

            if (!forceShowLoadingScreen)
            {
                // In case we stopped the loading state for any reason - ensure that we are no longer
                // in progress mode.
                SetForceShowLoadingScreenProgress(-1f);
            }
        }

        public void SetForceShowLoadingScreenProgress(float forcedProgress)
        {
            _forceShowLoadingScreenProgress.Value = forcedProgress;
        }

        void LoadingSceneVisibilityChanged()
        {
            var shouldBeOn = _isLoadingScene.Value || _forceShowLoadingScreen.Value;

            // Checked before SetActive so the timer restarts only when the screen turns on from
            // hidden, not on each change while it is already shown.
            if (!_root.activeSelf)
            {
                _startLoadingTime = DateTime.Now;
            }

            _root.SetActive(shouldBeOn);

            if (!shouldBeOn)
            {
                // Clears any custom text so the next showing starts with the default message.
                ResetMessage();
            }
        }

        void OnProgressUpdated()
        {
            var progress = -1f;

            // A scene load takes priority over a forced display when both are active.
            if (_isLoadingScene.Value)
            {
                progress = _loadingSceneProgress.Value;
            }
            else if (_forceShowLoadingScreen.Value)
            {
                progress = _forceShowLoadingScreenProgress.Value;
            }

            // Show full if -1
            if (progress == -1)
            {
                progress = 1;
            }

            // Width shrinks as progress grows: at 0.25 it is 75% of the starting width, and at 1
            // (or -1) it is zero; the height is unchanged.
            _fillImage.rectTransform.sizeDelta = new Vector2(
                (1 - progress) * _startSizeDelta.x, _startSizeDelta.y);
        }

        void OnMessageChanged()
        {
            var resultText = _message.Value;

            if (string.IsNullOrEmpty(resultText))
            {
                resultText = _defaultLoadingText;
            }

            // Example: 1.0 s elapsed gives floor(1.0 / 0.33) = 3, showing three dots; at 1.4 s,
            // floor(4.24) = 4, and 4 % 4 wraps back to phase 0.
            var phase = Mathf.FloorToInt((float)DateTime.Now.Subtract(_startLoadingTime).TotalSeconds / _phaseInterval)
                % _phaseText.Length;

            _messageField.text = resultText + _phaseText[phase];
        }

        /// <summary>
        /// Ids of the elements looked up in the panel's registry.
        /// </summary>
        static class ObjectIds
        {
            public const string Fill = "fill";
            public const string Logo = "logo";
            public const string LoadingText = "loadingtext";
        }
    }
}
