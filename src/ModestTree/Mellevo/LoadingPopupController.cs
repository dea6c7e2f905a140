/*
 * Builds the loading screen UI and drives it from a few reactive properties. Initialize creates
 * the UI through the factory, finds its elements by id, and records the default logo, accent color
 * and panel layout. It then wires the flags: the loading-scene flag and the forced-show flag
 * together decide visibility and which progress value feeds the slider. Each rise of the
 * loading-scene flag picks a random background and hint that have not been shown yet. Tick
 * rewrites the message every frame while the screen is shown, so the trailing dots animate.
 * Setters that touch UI elements rely on references that Initialize assigns, so they must be
 * called after it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ModestTree.Util;
using ModestTree.Common;
using UniRx;
using UnityEngine;
using UnityEngine.UI;
using Zenject;
using ModestTree;
using UniRx.Triggers;

namespace ModestTree.Mellevo
{
    public class LoadingPopupController : DisposableCollectorBase, IInitializable, ITickable
    {
        /// <summary>
        /// Each phase keeps three dots and wraps the dots not yet shown in a fully transparent
        /// rich-text color, so the message keeps the same width from one phase to the next.
        /// </summary>
        const string _defaultLoadingText = "LOADING";
        const float _phaseInterval = 0.33f;
        readonly string[] _phaseText = { "<color=#00000000>...</color>", ".<color=#00000000>..</color>", "..<color=#00000000>.</color>", "..." };
        /// <summary>
        /// Any progress at or below this value is raised to it, except the sentinel -1, so a bar
        /// that has started never looks empty.
        /// </summary>
        const float _minimumSliderValue = 0.085f;

        readonly ReactiveProperty<bool> _isLoadingScene = new ReactiveProperty<bool>(false);
        readonly ReactiveProperty<bool> _forceShowLoadingScreen = new ReactiveProperty<bool>(false);
        readonly ReactiveProperty<bool> _isVisible = new ReactiveProperty<bool>(false);

        /// <summary>
        /// -1 means no progress has been reported, and OnProgressUpdated then shows a full bar.
        /// </summary>
        readonly ReactiveProperty<float> _loadingSceneProgress = new ReactiveProperty<float>(-1);
        readonly ReactiveProperty<string> _message = new ReactiveProperty<string>();
        readonly ReactiveProperty<float> _forceShowLoadingScreenProgress = new ReactiveProperty<float>(-1);
        readonly Settings _settings;
        /// <summary>
        /// Restarted when the root goes from inactive to shown, and used to time the dot animation
        /// phases.
        /// </summary>
        DateTime _startLoadingTime = DateTime.Now;

        readonly SavedSettingsHelper _savedSettingsHelper;
        readonly IUiFactory _loadingScreenUiFactory;
        readonly SignalBus _signalBus;

        IUiRegistry _uiRegistry;
        private RectTransform _root;
        private RectTransform _loadingScreenElements;
        private RectTransform _loadingPanelRectTransform;
        private Image _robotImage;
        private Image _backgroundImage;
        private Image _splashScreenImage;
        private Image _logoImage;
        private Text _hintText;
        private Text _hintTitle;
        private Text _messageField;
        private Slider _loadingProgressBar;
        private Image _progressBarFillImage;

        private LoadingScreenItem[] _overridenLoadingScreenItems;
        private Sprite _backgroundImageOverride;

        private Sprite _defaultLogoSprite;
        private Color _defaultAccentColor;
        private RectLocals _loadingPanelInitialLocals;

        public LoadingPopupController(
            SavedSettingsHelper savedSettingsHelper,
            IUiFactory loadingScreenUiFactory,
            SignalBus signalbus,
            Settings settings)
        {
            _savedSettingsHelper = savedSettingsHelper;
            _loadingScreenUiFactory = loadingScreenUiFactory;
            _signalBus = signalbus;
            _settings = settings;
        }

        public GameObject Root
        {
            get { return _uiRegistry.Root; }
        }

        /// <summary>
        /// Returns a new list copied from the settings array, or null when that array is null.
        /// </summary>
        public List<LoadingScreenItem> DefaultLoadingScreenItems
        {
            get
            {
                return _settings.LoadingScreenItems?.ToList();
            }
        }

        /// <summary>
        /// Throws if LoadingScreenItems is null or empty, because the first item supplies the
        /// fallback background.
        /// </summary>
        public Sprite DefaultBackgroundImage
        {
            get
            {
                return _settings.LoadingScreenItems[0].BackgroundImage;
            }
        }

        public Sprite DefaultLogo
        {
            get
            {
                return _defaultLogoSprite;
            }
        }

        public Color DefaultAccentColor
        {
            get
            {
                return _defaultAccentColor;
            }
        }

        public void Initialize()
        {
            _uiRegistry = _loadingScreenUiFactory.Create(null);
            
            _root = _uiRegistry.GetRoot<RectTransform>();
            
            _backgroundImage = _uiRegistry.Get<Image>(ObjectIds.BackgroundImage);
            _backgroundImage.preserveAspect = true;
            _backgroundImage.maskable = false;
            // Whenever either image's RectTransform reports a change in dimensions, both images
            // are re-centered and resized to the root.
            _backgroundImage.gameObject.AddComponent<RectTransformChangeListener>().RectTransformDimensionsChange += OnBackgroundImageRectTransformChange;

            _splashScreenImage = _uiRegistry.Get<Image>(ObjectIds.SplashScreenImage);
            _splashScreenImage.gameObject.AddComponent<RectTransformChangeListener>().RectTransformDimensionsChange += OnBackgroundImageRectTransformChange;
            
            _logoImage = _uiRegistry.Get<Image>(ObjectIds.Logo);
            // The robot image is optional here, so later code checks it for null before toggling
            // it.
            _robotImage = _uiRegistry.TryGet<Image>(ObjectIds.RobotImage);

            _hintText = _uiRegistry.Get<Text>(ObjectIds.HintText);
            _hintTitle = _uiRegistry.Get<Text>(ObjectIds.HintTitle);

            _messageField = _uiRegistry.Get<Text>(ObjectIds.LoadingText);
            _loadingProgressBar = _uiRegistry.Get<Slider>(ObjectIds.LoadingProgressBar);
            _progressBarFillImage = _loadingProgressBar.fillRect.GetComponent<Image>();

            _loadingScreenElements = _uiRegistry.Get<RectTransform>(ObjectIds.LoadingScreenElements);
            _loadingPanelRectTransform = _uiRegistry.Get<RectTransform>(ObjectIds.LoadingAndSliderPanel);

            _defaultLogoSprite = _logoImage.sprite;
            _defaultAccentColor = _progressBarFillImage.color;
            _loadingPanelInitialLocals = _loadingPanelRectTransform.GetLocals();
            var settings = _savedSettingsHelper.GetSettings();
            // Both flags of every item copy the saved IsDisplayed value. When that value is true,
            // no item is available, so the first pick resets all flags before it chooses.
            foreach (var item in _settings.LoadingScreenItems)
            {
                item.IsHintDisplayed = settings.LoadingScreen.IsDisplayed;
                item.IsImageDisplayed = settings.LoadingScreen.IsDisplayed;
            }

            _message
                .Subscribe(_ => OnMessageChanged())
                .AddTo(this);

            // ReactiveProperty emits its current value on subscribe, so this runs once at once
            // with false and returns. After that it runs on each change of the flag.
            _isLoadingScene
                .Subscribe(GenerateRandomLoadingScreenItems)
                .AddTo(this);

            // A change to either flag recomputes visibility.
            _isLoadingScene.Merge(_forceShowLoadingScreen)
                .Subscribe(_ => LoadingSceneVisibilityChanged())
                .AddTo(this);

            // Any emission from the four properties recomputes the slider value.
            ObservableEx.ParameterlessMerge(_isLoadingScene, _forceShowLoadingScreen, _loadingSceneProgress, _forceShowLoadingScreenProgress)
                .Subscribe(_ => OnProgressUpdated())
                .AddTo(this);
            
            SetIsLoadingScene(false);

            // Dispose removes this subscription before base disposal.
            _signalBus.Subscribe<ShowLoadingScreenSignal>(OnShowLoadingScreen);
        }

        public override void Dispose()
        {
            _signalBus.Unsubscribe<ShowLoadingScreenSignal>(OnShowLoadingScreen);
            base.Dispose();
        }

        public void Tick()
        {
            // The message is refreshed only while the screen is shown, because no frame needs it
            // when hidden.
            if (!(_isLoadingScene.Value || _forceShowLoadingScreen.Value))
            {
                return;
            }

            OnMessageChanged();  // We use Tick() so we can display the '...' animation within this message
        }

        /// <summary>
        /// A null or empty array clears the override, shows the robot image again and picks a new
        /// item from the settings right away. A non-empty array hides the robot image and takes
        /// effect at the next pick.
        /// </summary>
        public void SetLoadingScreenItemsOverride(LoadingScreenItem[] overrideItems)
        {
            if (overrideItems == null || overrideItems.Length == 0)
            {
                _overridenLoadingScreenItems = null;
                if (_robotImage != null)
                {
                    _robotImage.gameObject.SetActive(true);
                }
                GenerateRandomLoadingScreenItems(true);
            }
            else
            {
                _overridenLoadingScreenItems = overrideItems;
                if (_robotImage != null)
                {
                    _robotImage.gameObject.SetActive(false);
                }
            }
        }

        /// <summary>
        /// A non-null override only takes effect at the next random pick. Null at once restores the
        /// first settings item's background.
        /// </summary>
        public void SetBackgroundOverride(Sprite backgroundOverride)
        {
            _backgroundImageOverride = backgroundOverride;

            if (backgroundOverride == null)
            {
                _backgroundImage.sprite = DefaultBackgroundImage;
            }
        }

        public void SetLogoOverride(Sprite logoOverride)
        {
            // These take effect at once. Null falls back to the defaults captured in Initialize.
            _logoImage.sprite = logoOverride != null ? logoOverride : _defaultLogoSprite;
        }

        public void SetColorOverride(Color? colorOverride)
        {
            _progressBarFillImage.color = colorOverride ?? _defaultAccentColor;
        }

        public void SetMessage(string text)
        {
            _message.Value = text;
        }

        public void ResetMessage()
        {
            // With null, OnMessageChanged shows the default "LOADING" text.
            _message.Value = default(string);
        }

        public void SetIsLoadingScene(bool isLoadingScene)
        {
            _isLoadingScene.Value = isLoadingScene;
            // Clearing the flag also resets progress to -1, so the next load does not start from a
            // stale value.
            if (!isLoadingScene)
            {
                SetLoadingSceneProgress(-1);
            }
        }

        public void SetLoadingSceneProgress(float loadingProgress)
        {
            // For example, 0.03 becomes 0.085 and 0.5 stays as it is. -1 passes unchanged as the
            // no-progress sentinel.
            if (loadingProgress <= _minimumSliderValue && loadingProgress != -1)
            {
                loadingProgress = _minimumSliderValue;
            }
            _loadingSceneProgress.Value = loadingProgress;
        }

        public void SetForceShowLoadingScreen(bool forceShowLoadingScreen)
        {
            _forceShowLoadingScreen.Value = forceShowLoadingScreen;
            if (!forceShowLoadingScreen)
            {
                // Clearing the flag resets the forced progress to -1, as SetIsLoadingScene does
                // for scene progress.
                SetForceShowLoadingScreenProgress(-1);
            }
        }
        
        public void SetUseSplashScreen(bool useSplashScreen)
        {
            // Splash mode hides the hint and image elements and centers the loading panel on both
            // axes. Normal mode restores the panel layout recorded in Initialize.
            if (useSplashScreen)
            {
                _loadingScreenElements.gameObject.SetActive(false);
                _loadingPanelRectTransform.SetRect(HorzAnchor.Center, HorzEdge.Center, 0);
                _loadingPanelRectTransform.SetRect(VertAnchor.Middle, VertEdge.Middle, 0);
            }
            else
            {
                _loadingScreenElements.gameObject.SetActive(true);
                _loadingPanelRectTransform.SetLocals(_loadingPanelInitialLocals);
            }
        }

        public void SetForceShowLoadingScreenProgress(float forcedProgress)
        {
            if (forcedProgress <= _minimumSliderValue && forcedProgress != -1)
            {
                forcedProgress = _minimumSliderValue;
            }
            _forceShowLoadingScreenProgress.Value = forcedProgress;
        }

        /// <summary>
        /// Picks an image and a hint, independently and possibly from different items, out of the
        /// override items if any, otherwise the settings items. A true flag means the item was
        /// already shown in the current cycle.
        /// </summary>
        public void GenerateRandomLoadingScreenItems(bool isLoadingScene)
        {
            if (!isLoadingScene)
            {
                return;
            }

            LoadingScreenItem[] itemsToUse;
            if (_overridenLoadingScreenItems != null && _overridenLoadingScreenItems.Length > 0)
            {
                itemsToUse = _overridenLoadingScreenItems;
            }
            else
            {
                itemsToUse = _settings.LoadingScreenItems;
            }

            List<LoadingScreenItem> availableImages = new List<LoadingScreenItem>();
            List<LoadingScreenItem> availableHints = new List<LoadingScreenItem>();
            for (int i = 0; i < itemsToUse.Length; i ++)
            {
                if (!itemsToUse[i].IsImageDisplayed)
                {
                    availableImages.Add(itemsToUse[i]);
                }
                if (!itemsToUse[i].IsHintDisplayed)
                {
                    availableHints.Add(itemsToUse[i]);
                }
            }
            
            // For example, with 3 items whose images are all shown but one hint is not, the image
            // pool is empty. All flags are reset and the recursion draws from all 3 items. After a
            // reset both pools are full, so the recursion goes only one level deep.
            if (availableImages.Count == 0 || availableHints.Count == 0)
            {
                if (itemsToUse.Length > 0)
                {
                    foreach (LoadingScreenItem item in itemsToUse)
                    {
                        item.IsHintDisplayed = false;
                        item.IsImageDisplayed = false;
                    }
                    GenerateRandomLoadingScreenItems(isLoadingScene);
                }
                else
                {
                    // With no items at all, the background and hint texts are left as they are.
                    Log.Warn("There are no available hints to display. Please add Loading Screen Items in 'LoadingPopupUiInstaller' installer. Loading Default Loading Screen...");
                }

            }
            else
            {
                var randomIndexImage = UnityEngine.Random.Range(0, availableImages.Count);
                var randomIndexHint = UnityEngine.Random.Range(0, availableHints.Count);
                
                // A background override wins over the random image, but the drawn item is still
                // marked as shown.
                if (_backgroundImageOverride != null)
                {
                    _backgroundImage.sprite = _backgroundImageOverride;
                }
                else
                {
                    // An item without its own image falls back to the first settings item's
                    // background.
                    _backgroundImage.sprite = availableImages[randomIndexImage].BackgroundImage != null ?
                        availableImages[randomIndexImage].BackgroundImage :
                        DefaultBackgroundImage;
                }
                _hintText.text = availableHints[randomIndexHint].HintText;
                _hintTitle.text = availableHints[randomIndexHint].HintTitle;
                availableImages[randomIndexImage].IsImageDisplayed = true;
                availableHints[randomIndexHint].IsHintDisplayed = true;
            }
            // Re-centers after any sprite change; this also runs when nothing was picked.
            OnBackgroundImageRectTransformChange();
        }

        private void LoadingSceneVisibilityChanged()
        {
            _isVisible.Value = _isLoadingScene.Value || _forceShowLoadingScreen.Value;
            // The timer restarts when the root was inactive before this change, so the dot
            // animation starts at its first phase when the screen appears.
            if (!Root.activeSelf)
            {
                _startLoadingTime = DateTime.Now;
            }
            Root.SetActive(_isVisible.Value);
            // Hiding the screen clears any custom message.
            if (!_isVisible.Value)
            {
                ResetMessage();
            }
        }

        private void OnProgressUpdated()
        {
            // Scene-loading progress wins when both flags are set. A value of -1, whether
            // unreported or from neither flag being set, shows a full bar. For example, forced
            // show with no progress set gives a value of 1.
            float currentProgress = -1;
            if (_isLoadingScene.Value)
            {
                currentProgress = _loadingSceneProgress.Value;
            }
            else if (_forceShowLoadingScreen.Value)
            {
                currentProgress = _forceShowLoadingScreenProgress.Value;
            }

            if (currentProgress == -1)
            {
                currentProgress = 1;
            }
            _loadingProgressBar.value = currentProgress;
        }

        void OnMessageChanged()
        {
            var currentMessage = _message.Value;
            if (string.IsNullOrEmpty(currentMessage))
            {
                currentMessage = _defaultLoadingText;
            }

            // For example, 0.7 s elapsed / 0.33 gives 2.12, which floors to 2. That selects phase
            // 2, "..", with one dot hidden. The four phases cycle every 1.32 s.
            var textIndex = Mathf.FloorToInt((float)DateTime.Now.Subtract(_startLoadingTime).TotalSeconds / _phaseInterval) % _phaseText.Length;
            _messageField.text = currentMessage + _phaseText[textIndex];
        }

        private void OnBackgroundImageRectTransformChange()
        {
            CenterBackgroundImage(_backgroundImage);
            CenterBackgroundImage(_splashScreenImage);
        }

        private void CenterBackgroundImage(Image image)
        {
            // This is skipped when there is no image, sprite or texture to measure.
            if (image == null || image.sprite == null || image.sprite.texture == null)
            {
                return;
            }
            Vector2 textureBounds = new Vector2(image.sprite.texture.width, image.sprite.texture.height);
            // The size comes from the root rect size and the texture's pixel size, and the image
            // is centered on both axes with that width and height.
            Vector2 bestFitSize = _root.rect.size.GetBestFitEnvelopeSize(textureBounds);
            image.rectTransform.SetRect(HorzAnchor.Center, HorzEdge.Center, 0, bestFitSize.x);
            image.rectTransform.SetRect(VertAnchor.Middle, VertEdge.Middle, 0, bestFitSize.y);
        }

        private void OnShowLoadingScreen(ShowLoadingScreenSignal args)
        {
            // Show false also resets the forced progress through SetForceShowLoadingScreen.
            SetForceShowLoadingScreen(args.Show);
        }

        [System.Serializable]
        public class LoadingScreenItem
        {
            public Sprite BackgroundImage;
            public string HintTitle;
            public string HintText;
            /// <summary>
            /// These display flags are runtime state. NonSerialized keeps them out of the
            /// serialized settings.
            /// </summary>
            [NonSerialized]
            public bool IsImageDisplayed;
            [NonSerialized]
            public bool IsHintDisplayed;
        }

        [Serializable]
        public class Settings
        {
            public LoadingScreenItem[] LoadingScreenItems;
        }

        /// <summary>
        /// These keys are looked up in the UI registry. Each must match an element of the created
        /// UI, except RobotImage, which is looked up with TryGet.
        /// </summary>
        static class ObjectIds
        {
            public const string Logo = "Logo";
            public const string RobotImage = "RobotImage";
            public const string BackgroundImage = "BackgroundImage";
            public const string SplashScreenImage = "SplashScreenImage";
            public const string HintText = "HintText";
            public const string HintTitle = "HintTitle";
            public const string LoadingText = "LoadingText";
            public const string LoadingProgressBar = "LoadingProgressBar";
            public const string LoadingAndSliderPanel = "LogoAndSliderPanel";
            public const string LoadingScreenElements = "LoadingScreenElements";
        }
    }
}
