/*
 * Shows a full-screen popup that asks whether to download or update a project, lets the user pick
 * languages, and then shows download progress or a final message. Injection builds the view, wires
 * every button to one of three handlers, and fills the language list; the view must exist before
 * the language rows are added. User choices leave the popup only through StartDownloadSubject
 * (selected language codes) and ClosePopupSubject. Whoever drives the download pushes state, file
 * names, sizes and rates through the public properties, and their reactive backing fields redraw
 * the matching view parts. Deep-link mode allows exactly one language, shows a splash background,
 * and ignores the close and cancel buttons.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using ModestTree;
using ModestTree.Dalrelor;
using ModestTree.DorriZa;
using ModestTree.Util;
using UniRx;
using UnityEngine;
using Zenject;
using ModestTree.Common;
using Debug = UnityEngine.Debug;

namespace ModestTree.FrontendUtils
{
    public class ProjectDownloaderPopup : PopupBase
    {
        /// <summary>
        /// Emits the language codes to download, in list row order; when the project has no
        /// languages, it emits a one-element list holding "default".
        /// </summary>
        public readonly Subject<List<string>> StartDownloadSubject = new Subject<List<string>>();
        /// <summary>
        /// Emits when the user asks to close, through a close or cancel button or the cancel key;
        /// the popup does not close itself.
        /// </summary>
        public readonly Subject ClosePopupSubject = new Subject();
        /// <summary>
        /// Each reactive field below is subscribed in InitializeApearance, so setting the matching
        /// public property redraws the view; the state field drives panel visibility in
        /// StateChanged.
        /// </summary>
        private readonly ReactiveProperty<State> _currentState = new ReactiveProperty<State>();
        private readonly ReactiveProperty<string> _currentFileName = new ReactiveProperty<string>();
        private readonly ReactiveProperty<string> _currentFileCount = new ReactiveProperty<string>();
        private readonly ReactiveProperty<Single> _totalProgress = new ReactiveProperty<Single>();
        private readonly ReactiveProperty<long> _currentFileProgress = new ReactiveProperty<long>();
        private readonly ReactiveProperty<long> _currentFileSize = new ReactiveProperty<long>();
        private readonly ReactiveProperty<long> _downloadRate = new ReactiveProperty<long>();
        private string _projectName;
        protected IUiRegistry _uiRegistry;
        protected IUiRegistry _closeButtonUiRegistry;
        private DownloadPopupView _view;
        protected ICommonPopupHandler _popupHandler;
        protected ProductSceneSettings _sceneSettings;
        /// <summary>
        /// True only when the injected language list was non-null and non-empty; it decides whether
        /// the left button opens language selection or starts a "default" download.
        /// </summary>
        private bool _projectHasLanguages;
        private bool _isDeepLink;
        private State _initialState;
        private List<string> _availableLanguages;
        public override IMgControl PopupBody { get { return _view.Root; } }

        public string ProjectName
        {
            get { return _projectName; }
            set
            {
                _projectName = value;
                // Needs the view, so it is valid only after injection has run; the name is shown
                // upper-cased.
                _view.PromptProjectText.Text = $"{_projectName}".ToUpper();
            }
        }

        public string Message
        {
            get { return _view.MessageField.Text; }
            set { _view.MessageField.Text = value; }
        }

        public string FileName
        {
            get { return _currentFileName.Value; }
            set { _currentFileName.Value = value;}
        }

        public string FileCount
        {
            get { return _currentFileCount.Value; }
            set { _currentFileCount.Value = value; }
        }

        public long CurrentFileProgress
        {
            get { return _currentFileProgress.Value; }
            set { _currentFileProgress.Value = value; }
        }

        public long CurrentFileSize
        {
            get { return _currentFileSize.Value; }
            set { _currentFileSize.Value = value; }
        }

        public float TotalProgress
        {
            get { return _totalProgress.Value; }
            set { _totalProgress.Value = value; }
        }

        public long DownloadRate
        {
            get { return _downloadRate.Value; }
            set { _downloadRate.Value = value; }
        }

        public State CurrentState
        {
            get { return _currentState.Value; }
            set { _currentState.Value = value; }
        }
        
        /// <summary>
        /// Zenject calls this once with the factory's three runtime arguments plus the injected
        /// services. The order matters: the registries must exist before the view is built, and the
        /// view must exist before LoadLanguages adds rows. A null language list becomes an empty
        /// one, so later code can read _availableLanguages.Count without checking for null.
        /// </summary>
        [Inject]
        public void InitializeApearance(
            bool isDeepLink, State initialState, List<string> availableLanguages, ICommonPopupHandler popupHandler, ProductSceneSettings sceneSettings, 
            [Inject(Id = "PopupAppearance")] IUiFactory uiFactory, 
            [Inject(Id = "PopupCloseButton")] IUiFactory closeButtonUiFactory)
        {
            _isDeepLink = isDeepLink;
            _initialState = initialState;
            _popupHandler = popupHandler;
            _sceneSettings = sceneSettings;

            _uiRegistry = uiFactory.Create(null);
            // The close button is built under the window transform, while the main view comes from
            // a registry created with no parent.
            _closeButtonUiRegistry = closeButtonUiFactory.Create(WindowTransform);
            
            Assert.That(initialState == State.PromptToDownload || initialState == State.PromptToUpdate, $"Current initial states supports prompt to download or update, not '{initialState}'");
            // Set before the view exists; the state subscription made in InitializeApearance then
            // applies this value to the panels.
            _currentState.Value = initialState;

            if (availableLanguages != null && availableLanguages.Count > 0)
            {
                _projectHasLanguages = true;
                _availableLanguages = availableLanguages;
            }
            else
            {
                _projectHasLanguages = false;
                _availableLanguages = new List<string>();
            }
            
            InitializeApearance();
            
            // Without languages the list stays empty and the language handlers never run.
            if (_projectHasLanguages)
            {
                LoadLanguages();
                ProcessLanguages();
            }
        }
        
        /// <summary>
        /// Builds the view and wires all input. Left and update buttons go to OnLeftButtonClicked;
        /// both download-language buttons go to OnDownloadClicked; every other button goes to
        /// OnCloseButtonClicked. Every subscription is tied to this popup's lifetime with
        /// AddTo(this).
        /// </summary>
        protected virtual void InitializeApearance()
        {
            _view = _uiRegistry.CreateView<DownloadPopupView>();
            _view.Root.RectTransform.SetRect(HorzAnchor.Stretch, HorzEdge.Center, 0);
            _view.Root.RectTransform.SetRect(VertAnchor.Stretch, VertEdge.Middle, 0);
            
            // Only the first matching product flag picks the logo; if none matches, the view keeps
            // its own sprite.
            if (_sceneSettings.IsXplorer)
            {
                _view.Logo.Sprite = _uiRegistry.Get<Sprite>("XplorerLogo");
            }
            else if (_sceneSettings.IsTalsalio)
            {
                _view.Logo.Sprite = _uiRegistry.Get<Sprite>("EditorLogo");
            }
            else if (_sceneSettings.IsTechCompanion)
            {
                _view.Logo.Sprite = _uiRegistry.Get<Sprite>("TechCompanionLogo");
            }
            else if (_sceneSettings.IsBarc)
            {
                _view.Logo.Sprite = _uiRegistry.Get<Sprite>("BarcLogo");
            }
            
            var closeButton = _closeButtonUiRegistry.GetRoot<IMgButton>();
            // Anchors the close button to the top-right corner, offset by its own width plus 10,
            // negated.
            closeButton.RectTransform.SetRect(HorzAnchor.Right, HorzEdge.Right, -closeButton.RectTransform.rect.width - 10);
            closeButton.RectTransform.SetRect(VertAnchor.Top, VertEdge.Top, 0f);
            
            closeButton.Events.ControlPress.Subscribe(x => OnCloseButtonClicked()).AddTo(this);
            _view.LeftButton.Events.ControlPress.Subscribe(x => OnLeftButtonClicked()).AddTo(this);
            _view.RightButton.Events.ControlPress.Subscribe(x => OnCloseButtonClicked()).AddTo(this);
            _view.UpdateProjectButton.Events.ControlPress.Subscribe(x => OnLeftButtonClicked()).AddTo(this);
            _view.CancelUpdateButton.Events.ControlPress.Subscribe(x => OnCloseButtonClicked()).AddTo(this);
            _view.DownloadLanguageButtonCenter.Events.ControlPress.Subscribe(x => OnDownloadClicked()).AddTo(this);
            _view.DownloadLanguageButton.Events.ControlPress.Subscribe(x => OnDownloadClicked()).AddTo(this);
            _view.CancelLanguageButton.Events.ControlPress.Subscribe(x => OnCloseButtonClicked()).AddTo(this);
            // This one subscribes to PointerClick, while the other buttons use ControlPress.
            _view.CancelButton.Events.PointerClick.Subscribe(x => OnCloseButtonClicked()).AddTo(this);
            _view.LanguagesList.ViewAttachedStream.Subscribe(OnLanguagesListViewAttached).AddTo(this);
            _currentState.Subscribe(x => StateChanged()).AddTo(this);
            _currentFileName.Subscribe(x=>CurrentFileNameChanged()).AddTo(this);
            _currentFileCount.Subscribe(x=>CurrentFileCountChanged()).AddTo(this);
            // Rate, size and progress share one redraw, so a change to any one of them rebuilds
            // the whole speed and progress line from all three current values.
            ObservableEx.ParameterlessMerge(_downloadRate, _currentFileSize, _currentFileProgress).Subscribe(x => OnCurrentFileDownloadUpdated()).AddTo(this);
            
            _view.MessageField.interactable = false;
            _view.MessageField.SetFocusable(false);
            _view.Progressbar.interactable = false;
            // Reparents the fill image under the fill area of the progress bar.
            _view.ProgressbarFillImage.RectTransform.SetParent(_view.ProgressbarFillArea.RectTransform);
            
            // Deep links skip the yes/no prompt and open straight to language selection. They show
            // one centred download button and hide the cancel button beside it.
            CurrentState = _isDeepLink ? State.SelectLanguage : _initialState;
            _view.DownloadLanguageButtonCenter.gameObject.SetActive(_isDeepLink);
            _view.DownloadLanguageButton.gameObject.SetActive(!_isDeepLink);
            _view.CancelLanguageButton.gameObject.SetActive(!_isDeepLink);

            _view.SelectLanguagesText.Text = _isDeepLink ? "SELECT A LANGUAGE TO DOWNLOAD AND LAUNCH" : "SELECT LANGUAGES TO DOWNLOAD";
            _view.PromptStatusText.Text = "ARE YOU SURE YOU WANT TO DOWNLOAD THIS PROJECT?";
            _view.LeftButtonText.Text = "Yes";
        }
        
        /// <summary>
        /// Lifts the popup body out of the base window into the window's parent and stretches it,
        /// then hides the base window and its click blocker, so the body alone covers the
        /// container.
        /// </summary>
        public override void PerformLayout(object parent, RectTransform container, Rect bounds)
        {
            base.PerformLayout(this, container, bounds);

            var popupBaseView = GetPopupBaseView();
            popupBaseView.Body.RectTransform.SetParent(popupBaseView.Window.RectTransform.parent as RectTransform);
            popupBaseView.Body.RectTransform.FillToParent();
            popupBaseView.Window.gameObject.SetActive(false);
            popupBaseView.ClickBlocker.gameObject.SetActive(false);
            
            if (_isDeepLink)
            {
                // For deep links the view's own click-blocker image shows the splash sprite, kept
                // at its aspect ratio and centred.
                _view.ClickBlockerImage.Sprite = _view.SplashBackgroundImage;
                _view.ClickBlockerImage.PreserveAspect = true;
                CenterBackgroundImage(_view.ClickBlockerImage);
            }
        }
        
        public override void Dispose()
        {
            base.Dispose();
        }

        /// <summary>
        /// The cancel key calls ClosePopup directly, so unlike the close buttons it also works in
        /// deep-link mode. Events that another handler has already used are ignored.
        /// </summary>
        protected override void OnKeyPress(IMgKeyPressArgs args)
        {
            if (args.IsUsed)
            {
                return;
            }

            if (args.IsCancelKey())
            {
                args.Use();
                ClosePopup();
            }
        }
        
        /// <summary>
        /// Adds one row per language returned by LanguageHelper for the available names. In
        /// deep-link mode each row's selection is watched so that selecting it clears the others.
        /// </summary>
        private void LoadLanguages()
        {
            var languages = LanguageHelper.GetLanguageInfoFromNames(_availableLanguages);
            foreach (var languageInfo in languages)
            {
                var languageModel = new LanguageModel
                {
                    Code = languageInfo.Name,
                    DisplayName = languageInfo.DisplayName
                };
                var languageRowModel = new LanguageRowModel(languageModel);
                _view.LanguagesList.AddRow(languageRowModel);

                if (_isDeepLink)
                {
                    languageRowModel.IsSelected.Subscribe(args => SelectOneLanguageOnly(languageRowModel, args)).AddTo(this);
                }
            }
        }

        /// <summary>
        /// With exactly one language, that row is pre-selected and locked, because it is the only
        /// choice. Otherwise every row stays clickable, and rows whose code matches the project
        /// language or the user's preferred language are pre-selected. In deep-link mode
        /// SelectOneLanguageOnly leaves only the last match in row order: with rows en, fr, de,
        /// project fr and preferred de, only de ends up selected.
        /// </summary>
        private void ProcessLanguages()
        {
            if (_availableLanguages.Count == 1)
            {
                // Rows[0] exists because LoadLanguages added one row per available language.
                var model = _view.LanguagesList.Rows[0].Tags.MainTag as LanguageRowModel;
                model.IsSelected.Value = true;
                model.IsInteractable = false;
                return;
            }
            
            foreach (var row in _view.LanguagesList.Rows)
            {
                var model = row.Tags.MainTag as LanguageRowModel;
                model.IsInteractable = true;
                if (model.LanguageModel.Code == _sceneSettings.Project.Language || 
                    model.LanguageModel.Code == _sceneSettings.LanguageInfo.UserPreferredLanguage)
                {
                    model.IsSelected.Value = true;
                }
            }
        }
        
        private void OnLeftButtonClicked()
        {
            // From either prompt state, a project with languages moves on to language selection
            // rather than downloading at once.
            if (_projectHasLanguages)
            {
                CurrentState = State.SelectLanguage;
            }
            else
            {
                // Start downloading the project default language if the project has no languages
                StartDownloadSubject.OnNext(new List<string> {"default"});
            }
        }
        
        /// <summary>
        /// In deep-link mode every button routed here does nothing.
        /// </summary>
        private void OnCloseButtonClicked()
        {
            if (_isDeepLink)
            {
                return;
            }
            ClosePopup();
        }

        /// <summary>
        /// Collects the codes of all selected rows in list order. An empty selection shows an error
        /// through the popup handler, worded for single or multiple selection, and emits nothing.
        /// </summary>
        private void OnDownloadClicked()
        {
            if (!_projectHasLanguages)
            {
                return;
            }
            var languagesToDownload = new List<string>();
            foreach (var row in _view.LanguagesList.Rows)
            {
                var model = row.Tags.MainTag as LanguageRowModel;
                if (model.IsSelected.Value)
                {
                    languagesToDownload.Add(model.LanguageModel.Code);
                }
            }

            if (languagesToDownload.IsEmpty())
            {
                if (_isDeepLink)
                {
                    _popupHandler.DisplayMessage("Download Error", "Please select a language before proceeding with the download.");
                }
                else
                {
                    _popupHandler.DisplayMessage("Download Error", "Please select at least one language before proceeding with the download.");
                }
                
                return;
            }

            // The single-selection rule makes a count of one certain here. The chosen language is
            // written into the project settings before the download request goes out.
            if (_isDeepLink)
            {
                Assert.That(languagesToDownload.Count == 1);
                _sceneSettings.Project.Language = languagesToDownload[0];
            }
            StartDownloadSubject.OnNext(languagesToDownload);
        }

        /// <summary>
        /// Runs each time the list attaches a view to a row; the new LanguageRowView ties its
        /// subscriptions to that row view's disposables, so nothing needs to keep a reference to
        /// it.
        /// </summary>
        private void OnLanguagesListViewAttached(IMgListRowModel rowModel)
        {
            new LanguageRowView(rowModel.Tags.MainTag as LanguageRowModel, rowModel);
        }

        /// <summary>
        /// Ignores deselection, so clearing the other rows does not call back into this logic.
        /// Those rows become false without triggering this method again.
        /// </summary>
        private void SelectOneLanguageOnly(LanguageRowModel model, bool isSelected)
        {
            if (!isSelected)
            {
                return;
            }
            foreach (var row in _view.LanguagesList.Rows)
            {
                var rowModel = row.Tags.MainTag as LanguageRowModel;
                if (rowModel != model)
                {
                    rowModel.IsSelected.Value = false;
                }
            }
        }
        
        private void ClosePopup()
        {
            ClosePopupSubject.OnNext(Unit.Default);
        }
        
        /// <summary>
        /// Each state shows exactly one group of panels. The cancel button is shown while
        /// downloading and when complete (labelled "Close"), and while publishing only outside
        /// deep-link mode. Publishing and Complete both show the message panel.
        /// </summary>
        private void StateChanged()
        {
            _view.Progressbar.gameObject.SetActive(CurrentState == State.Downloading);
            _view.DownloadProgressPanel.gameObject.SetActive(CurrentState == State.Downloading);
            
            _view.PromptDownloadPanel.gameObject.SetActive(CurrentState == State.PromptToDownload);
            _view.DownloadButtonPanel.gameObject.SetActive(CurrentState == State.PromptToDownload);

            _view.PromptUpdatePanel.gameObject.SetActive(CurrentState == State.PromptToUpdate);
            _view.UpdateButtonPanel.gameObject.SetActive(CurrentState == State.PromptToUpdate);

            _view.DownloadLanguagesListPanel.gameObject.SetActive(CurrentState == State.SelectLanguage);
            _view.DownloadLanguagesButtonPanel.gameObject.SetActive(CurrentState == State.SelectLanguage);

            _view.MessagePanel.gameObject.SetActive(CurrentState == State.Publishing || CurrentState == State.Complete);

            _view.CancelButton.gameObject.SetActive((!_isDeepLink && CurrentState == State.Publishing) || CurrentState == State.Downloading || CurrentState == State.Complete);
            _view.CancelButtonText.Text = CurrentState == State.Complete ? "Close" : "Cancel";
        }
       
        /// <summary>
        /// Skips updates when the view has no file-name text or the new name is null or empty, so
        /// the previous name stays on screen. The same guard also covers the initial null value
        /// sent when the subscription is made.
        /// </summary>
        private void CurrentFileNameChanged()
        {
            if (_view.FileName == null || string.IsNullOrEmpty(FileName))
            {
                return;
            }
            _view.FileName.SetTextWithEllipsis(FileName);
        }
        
        private void CurrentFileCountChanged()
        {
            if (_view.FileCount == null || string.IsNullOrEmpty(FileCount))
            {
                return;
            }
            _view.FileCount.SetTextWithEllipsis(FileCount);
        }

        /// <summary>
        /// With a known size, the bar shows this file's fraction: 5 MB of 20 MB gives 0.25. The
        /// text shows the rate, the overall TotalProgress as a percentage (0.4 becomes "40.0 %"),
        /// and the bytes done of the total. A size of zero or less is treated as unknown, so the
        /// bar drops to 0 and only the rate and bytes so far are shown.
        /// </summary>
        private void OnCurrentFileDownloadUpdated()
        {
            var rateStr = HumanReadableUtil.GetBytes(DownloadRate, 2) + "/s";
            var progressStr = HumanReadableUtil.GetBytes(CurrentFileProgress, 2) ?? "";

            if (CurrentFileSize > 0)
            {
                _view.Progressbar.Value = (float) CurrentFileProgress / CurrentFileSize;
                var sizeStr = HumanReadableUtil.GetBytes(CurrentFileSize, 2) ?? "";
                _view.SpeedAndTimeLeft.Text = $"{rateStr} ({TotalProgress * 100:0.0} %) | " + progressStr + " of " + sizeStr;
            }
            else // Indeterminate, show size
            {
                _view.Progressbar.Value = 0;
                _view.SpeedAndTimeLeft.Text = rateStr + " | " + progressStr;
            }
        }
        
        /// <summary>
        /// Sizes the image from the root rect and the sprite's texture pixel size using
        /// GetBestFitEnvelopeSize, then centres it on both axes with that width and height.
        /// </summary>
        private void CenterBackgroundImage(IMgImage image)
        {
            var splashImageSize = new Vector2(image.Sprite.texture.width, image.Sprite.texture.height);
            var scaledSize = _view.Root.RectTransform.rect.size.GetBestFitEnvelopeSize(splashImageSize);
            image.RectTransform.SetRect(HorzAnchor.Center, HorzEdge.Center, 0, scaledSize.x);
            image.RectTransform.SetRect(VertAnchor.Middle, VertEdge.Middle, 0, scaledSize.y);
        }

        /// <summary>
        /// Pairs a language code, used in download requests and compared with settings, with the
        /// name shown in the row.
        /// </summary>
        public class LanguageModel
        {
            public string Code;
            public string DisplayName;
        }

        /// <summary>
        /// Holds one row's state. Selection is reactive and drives both the toggle and the
        /// deep-link single-selection rule. Interactability is a plain flag that is read only when
        /// the row view refreshes or the row is clicked.
        /// </summary>
        public class LanguageRowModel
        {
            private readonly LanguageModel _languageModel;
            private bool _isInteractable;
            private readonly ReactiveProperty<bool> _isSelected = new ReactiveProperty<bool>();

            public LanguageRowModel(LanguageModel languageModel)
            {
                _languageModel = languageModel;
            }
            
            public ReactiveProperty<bool> IsSelected => _isSelected;

            public bool IsInteractable
            {
                get { return _isInteractable; }
                set { _isInteractable = value; }
            }

            public LanguageModel LanguageModel => _languageModel;
        }

        /// <summary>
        /// Binds one list row's tagged controls to a LanguageRowModel for as long as that row view
        /// exists.
        /// </summary>
        public class LanguageRowView
        {
            private readonly LanguageRowModel _languageRowModel;

            [UiTagRoot] 
            public IMgButton LanguageRowButton { get; private set; }
            [UiTag("txt_label")] 
            public IMgText LanguageName { get; private set; }
            [UiTag("LanguageToggleBox")] 
            public IMgToggle Toggle { get; private set; }
            
            /// <summary>
            /// PopulateView must fill the tagged properties before Toggle and the buttons are used.
            /// The toggle no longer flips itself on click: a click on the row or the toggle flips
            /// the model instead, and the model's change redraws the toggle.
            /// </summary>
            public LanguageRowView(LanguageRowModel languageRowModel, IMgListRowModel rowModel)
            {
                _languageRowModel = languageRowModel;
                rowModel.View.Registry.PopulateView(this);

                Toggle.ToggleOnClick = false;

                UpdateView();
                
                _languageRowModel.IsSelected.Subscribe(x => UpdateView()).AddTo(rowModel.ViewDisposables);
                
                ObservableEx.ParameterlessMerge(LanguageRowButton.Events.ControlPress, Toggle.Events.ControlPress)
                    .Subscribe(x => OnLanguageRowClicked()).AddTo(rowModel.ViewDisposables);
            }

            /// <summary>
            /// Locked rows, such as the only language of a single-language project, ignore clicks.
            /// </summary>
            private void OnLanguageRowClicked()
            {
                if (!_languageRowModel.IsInteractable)
                {
                    return;
                }
                _languageRowModel.IsSelected.Value = !_languageRowModel.IsSelected.Value;
            }

            private void UpdateView()
            {
                Toggle.IsOn = _languageRowModel.IsSelected.Value;
                Toggle.interactable = _languageRowModel.IsInteractable;
                LanguageName.SetTextWithEllipsis(_languageRowModel.LanguageModel.DisplayName);
            }
        }
        
        /// <summary>
        /// Each property is filled from the view element whose tag matches its attribute.
        /// ClickBlocker and ClickBlockerImage share one tag, reading that element as a control and
        /// as an image.
        /// </summary>
        public class DownloadPopupView
        {
            [UiTagRoot]
            public IMgControl Root { get; protected set; }
            
            [UiTag("LogoPanel")]
            public IMgControl LogoPanel { get; private set; }

            [UiTag("Logo")]
            public IMgImage Logo { get; private set; }

            [UiTag("Slider")]
            public IMgSlider Progressbar { get; private set; }

            [UiTag("FillArea")]
            public IMgImage ProgressbarFillArea { get; private set; }

            [UiTag("Fill")]
            public IMgImage ProgressbarFillImage { get; private set; }

            [UiTag("CancelButton")]
            public IMgButton CancelButton { get; private set; }

            [UiTag("CancelButtonText")]
            public IMgText CancelButtonText { get; private set; }

            [UiTag("PromptDownloadPanel")]
            public IMgControl PromptDownloadPanel { get; protected set; }

            [UiTag("PromptStatusText")]
            public IMgText PromptStatusText { get; protected set; }

            [UiTag("PromptProjectText")]
            public IMgText PromptProjectText { get; protected set; }

            [UiTag("PromptUpdatedPanel")]
            public IMgControl PromptUpdatePanel { get; protected set; }

            [UiTag("UpdateButtonPanel")]
            public IMgControl UpdateButtonPanel { get; protected set; }

            [UiTag("UpdateButton")]
            public IMgButton UpdateProjectButton { get; protected set; }

            [UiTag("CancelUpdateButton")]
            public IMgButton CancelUpdateButton { get; protected set; }

            [UiTag("MessagePanelScrollView")]
            public IMgControl MessagePanel { get; protected set; }

            [UiTag("InputField_Input")]
            public IMgInputField MessageField { get; protected set; }

            [UiTag("DownloadButtonPanel")]
            public IMgControl DownloadButtonPanel { get; protected set; }

            [UiTag("LeftButton")]
            public IMgButton LeftButton { get; protected set; }
            
            [UiTag("LeftButtonText")]
            public IMgText LeftButtonText { get; protected set; }

            [UiTag("RightButton")]
            public IMgButton RightButton { get; protected set; }
            
            [UiTag("RightButtonText")]
            public IMgText RightButtonText { get; protected set; }

            [UiTag("DownloadProgressPanel")]
            public IMgControl DownloadProgressPanel { get; protected set; }

            [UiTag("FileName")]
            public IMgText FileName { get; protected set; }
            
            [UiTag("FileCount")]
            public IMgText FileCount { get; protected set; }
            
            [UiTag("SpeedAndTimeLeft")]
            public IMgText SpeedAndTimeLeft { get; protected set; }
            
            [UiTag("DownloadLanguagesListPanel")]
            public IMgControl DownloadLanguagesListPanel { get; protected set; }

            [UiTag("SelectLanguagesText")]
            public IMgText SelectLanguagesText { get; protected set; }

            [UiTag("LanguagesList")]
            public IMgList LanguagesList { get; protected set; }

            [UiTag("DownloadLanguagesButtonPanel")]
            public IMgControl DownloadLanguagesButtonPanel { get; protected set; }

            [UiTag("DownloadLanguageButtonCenter")]
            public IMgButton DownloadLanguageButtonCenter { get; protected set; }

            [UiTag("DownloadLanguageButton")]
            public IMgButton DownloadLanguageButton { get; protected set; }

            [UiTag("CancelLanguageButton")]
            public IMgButton CancelLanguageButton { get; protected set; }

            [UiTag("SplashBackgroundImage")]
            public Sprite SplashBackgroundImage { get; protected set; }

            [UiTag("ClickBlocker")]
            public IMgControl ClickBlocker { get; protected set; }

            [UiTag("ClickBlocker")]
            public IMgImage ClickBlockerImage { get; protected set; }
        }

        /// <summary>
        /// The three runtime arguments are the deep-link flag, the initial state and the available
        /// language names, in the order the injection method takes them.
        /// </summary>
        public class Factory : PlaceholderFactory<bool, State, List<string>, ProjectDownloaderPopup>
        {
        }
        
        /// <summary>
        /// The injection asserts that the start state is PromptToDownload or PromptToUpdate.
        /// SelectLanguage is entered from the left button or by a deep link. Publishing,
        /// Downloading and Complete are never set inside this class; a caller assigns them through
        /// CurrentState.
        /// </summary>
        public enum State
        {
            PromptToDownload,
            PromptToUpdate,
            SelectLanguage,
            Publishing,
            Downloading,
            Complete
        }
    }
}
