/*
 * Shows the join-room popup for a multiplayer launch, with a language dropdown, launch and cancel
 * buttons, and a confirmation panel swapped in place of the join content. Cancelling does not end
 * the popup: CancelChosenSubject opens the confirmation panel. That panel's cancel button returns
 * to the join content, and its close button calls DeclineInvite, which records Cancel and fires
 * SelectedActionChosenSubject. IsHost only changes the confirmation wording. The language list
 * comes from the factory, and each selection from the dropdown binding is written to
 * _sceneSettings.Project.Language.
 */
using System.Collections.Generic;
using ModestTree.Util;
using UniRx;
using ModestTree.Dalrelor;
using Mgui = ModestTree.Dalrelor;
using UnityEngine;
using Zenject;
using ModestTree.Mellevo;

namespace ModestTree.Frontend
{
    public class EntryPointMultiplayerPopup : EntryPointPopupBase
    {
        readonly List<LanguageEntry> _availableLanguages;
        readonly ILanguageDropdownBinder _languageDropdownBinder;

        MultiplayerPromptView _view;
        protected override bool _useVr
        {
            get { return true; }
        }
        public string LaunchButtonText
        {
            get { return _view.LaunchButtonText.Text; }
            set { _view.LaunchButtonText.Text = value; }
        }
        public string CancelButtonText
        {
            get { return _view.CancelButtonText.Text; }
            set { _view.CancelButtonText.Text = value; }
        }
        public bool IsHost
        {
            get; set;
        }
        string DeclinePopupBodyText
        {
            set { _view.DeclinePopupBody.Text = value; }
            get { return _view.DeclinePopupBody.Text; }
        }
        bool DeclinePopupVisible
        {
            set { _view.DeclinePopupContent.gameObject.SetActive(value); }
            // Reads activeInHierarchy, so it returns false whenever a parent is inactive, even if
            // the content itself is active.
            get { return _view.DeclinePopupContent.gameObject.activeInHierarchy; }
        }

        /// <summary>
        /// Zenject passes in the List&lt;LanguageEntry&gt; given to Factory.Create. The list is
        /// kept and read only in InitializeAppearance.
        /// </summary>
        public EntryPointMultiplayerPopup(List<LanguageEntry> availableLanguages, ILanguageDropdownBinder languageDropdownBinder)
        {
            _availableLanguages = availableLanguages;
            _languageDropdownBinder = languageDropdownBinder;
        }

        protected override void InitializeAppearance()
        {
            // _view has to be created first because every later step and the other members go
            // through it. base.InitializeAppearance runs last, after the view and the heights are
            // set.
            _view = _uiRegistry.CreateView<MultiplayerPromptView>();
            _view.LaunchButton.Events.ControlPress.Subscribe(this.OnSubmit).AddTo(this);
            _view.CancelButton.Events.ControlPress.Subscribe(CancelButtonMouseClick).AddTo(this);
            _view.DeclinePopupCancelButton.Events.ControlPress.Subscribe(OnDeclinePopupCancelButtonPressed).AddTo(this);
            _view.DeclinePopupCloseButton.Events.ControlPress.Subscribe(OnDeclinePopupCloseButtonPressed).AddTo(this);
            CancelChosenSubject.Subscribe(ShowDeclinePopup).AddTo(this);
            // The body is an input field made multi-line and non-interactable, so it shows the
            // confirmation text read-only and wrapped.
            _view.DeclinePopupBody.LineType = Mgui.MgInputFieldTypes.LineType.MultiLineNewline;
            _view.DeclinePopupBody.interactable = false;

            LanguageDropdownBinding languageDropdownBinding = _languageDropdownBinder.Bind(_view.LanguageDropdown, _availableLanguages, _sceneSettings.LanguageInfo.UserPreferredLanguage, this);

            bool languagesShown = languageDropdownBinding.HasLanguages;
            _view.LanguageDropdownPanel.gameObject.SetActive(languagesShown);

            // With languages the window is 370 tall; without them it is 250.
            WindowHeight = languagesShown ? MultiplayerPromptView.ExpandedHeight : MultiplayerPromptView.CollapsedHeight;

            // Applies the binding's current language now, then follows every later change.
            ChangeProjectLanguage(languageDropdownBinding.SelectedLanguage.Value);

            languageDropdownBinding.SelectedLanguage.Subscribe(ChangeProjectLanguage).AddTo(this);

            // Starts in the join state with the confirmation panel hidden.
            HideDeclinePopup();

            base.InitializeAppearance();
        }

        void OnDeclinePopupCancelButtonPressed()
        {
            HideDeclinePopup();
        }

        void OnDeclinePopupCloseButtonPressed()
        {
            DeclineInvite();
        }

        public void DeclineInvite()
        {
            // SelectedAction is set before OnNext so that subscribers read Cancel.
            SelectedAction = SelectedActions.Cancel;
            SelectedActionChosenSubject.OnNext(Unit.Default);
        }

        /// <summary>
        /// Public so callers can open the confirmation directly. It collapses the window to 250,
        /// hides the join content and picks host or guest wording from IsHost; for example, IsHost
        /// true sets both the title and the button to "Close Room".
        /// </summary>
        public void ShowDeclinePopup()
        {
            WindowHeight = MultiplayerPromptView.CollapsedHeight;
            _view.JoinPopupWindow.gameObject.SetActive(false);
            _view.DeclinePopupContent.gameObject.SetActive(true);

            SetTitle(IsHost ? "Close Room" : "Decline Invite");
            DeclinePopupBodyText = IsHost ? "Are you sure you want to close this room?" : "Are you sure you want to decline this invite?";
            _view.DeclinePopupCloseButtonText.Text = IsHost ? "Close Room" : "Decline";
        }

        /// <summary>
        /// Undoes ShowDeclinePopup: expanded height, join content shown and the title reset.
        /// </summary>
        void HideDeclinePopup()
        {
            WindowHeight = MultiplayerPromptView.ExpandedHeight;
            _view.JoinPopupWindow.gameObject.SetActive(true);
            _view.DeclinePopupContent.gameObject.SetActive(false);
            SetTitle("Join Room");
        }

        protected override void RepositionFooterButtons()
        {
            // IsVrButtonShowing chooses which pair of panels hosts the buttons, and FillToParent
            // stretches each moved element to its new parent.
            RectTransform launchButtonParent = IsVrButtonShowing ? _view.LaunchWithVrParentPanel.RectTransform : _view.LaunchWithoutVrParentPanel.RectTransform;
            _view.LaunchButton.RectTransform.SetParent(launchButtonParent);
            _view.LaunchButton.RectTransform.FillToParent();
            // The label is reparented separately to the same panel so that it fills the same area
            // as the button.
            _view.LaunchButtonText.RectTransform.SetParent(launchButtonParent);
            _view.LaunchButtonText.RectTransform.FillToParent();
            RectTransform cancelButtonParent = IsVrButtonShowing ? _view.CancelWithVrParentPanel.RectTransform : _view.CancelWithoutVrParentPanel.RectTransform;
            _view.CancelButton.RectTransform.SetParent(cancelButtonParent);
            _view.CancelButton.RectTransform.FillToParent();
        }

        void ChangeProjectLanguage(string languageName)
        {
            _sceneSettings.Project.Language = languageName;
        }
#pragma warning disable 0109
        private class MultiplayerPromptView
        {
            /// <summary>
            /// Window heights used with the language panel shown (370), or with it hidden and for
            /// the confirmation panel (250).
            /// </summary>
            public const float ExpandedHeight = 370;
            public const float CollapsedHeight = 250;

            [UiTagRoot]
            public new Mgui.IMgControl Root { get; protected set; }

            [UiTag("LaunchButtonText")]
            public Mgui.IMgText LaunchButtonText { get; protected set; }

            [UiTag("LaunchButton")]
            public Mgui.IMgButton LaunchButton { get; protected set; }

            [UiTag("LaunchWithVrParentPanel")]
            public Mgui.IMgControl LaunchWithVrParentPanel { get; protected set; }

            [UiTag("LaunchWithoutVrParentPanel")]
            public Mgui.IMgControl LaunchWithoutVrParentPanel { get; protected set; }

            [UiTag("CancelButtonText")]
            public Mgui.IMgText CancelButtonText { get; protected set; }

            [UiTag("CancelButton")]
            public Mgui.IMgButton CancelButton { get; protected set; }

            [UiTag("CancelWithVrParentPanel")]
            public Mgui.IMgControl CancelWithVrParentPanel { get; protected set; }

            [UiTag("CancelWithoutVrParentPanel")]
            public Mgui.IMgControl CancelWithoutVrParentPanel { get; protected set; }

            /// <summary>
            /// The property name differs from its tag here: JoinPopupWindow is tagged
            /// JoinPopupContent.
            /// </summary>
            [UiTag("JoinPopupContent")]
            public Mgui.IMgControl JoinPopupWindow { get; private set; }

            [UiTag("DeclinePopupContent")]
            public Mgui.IMgControl DeclinePopupContent { get; private set; }

            [UiTag("DeclinePopupBody")]
            public Mgui.IMgInputField DeclinePopupBody { get; private set; }

            [UiTag("DeclinePopupCancelButton")]
            public Mgui.IMgButton DeclinePopupCancelButton { get; private set; }

            [UiTag("DeclinePopupCloseButton")]
            public Mgui.IMgButton DeclinePopupCloseButton { get; private set; }

            [UiTag("DeclinePopupCloseButtonText")]
            public Mgui.IMgText DeclinePopupCloseButtonText { get; private set; }

            [UiTag("SelectLanguagePanel")]
            public Mgui.IMgControl LanguageDropdownPanel { get; protected set; }

            [UiTag("LanguageDropDown")]
            public Mgui.IMgDropdown LanguageDropdown { get; protected set; }
        }
#pragma warning restore 0109

        /// <summary>
        /// The List&lt;LanguageEntry&gt; passed to Create becomes the constructor's
        /// availableLanguages. FrontendPopupInstaller binds this factory with the same argument
        /// type.
        /// </summary>
        public class Factory : PlaceholderFactory<List<LanguageEntry>, EntryPointMultiplayerPopup>
        {
        }
    }
}
