/*
 * Shows the single-player launch popup, whose title, button text and language dropdown depend on
 * _sceneSettings.IsEditor. The launch button goes to OnSubmit, and a cancel fires
 * SelectedActionChosenSubject straight away with no confirmation panel. As in the multiplayer
 * popup, the factory supplies the language list and the dropdown binding keeps
 * _sceneSettings.Project.Language in step with the selection.
 */
using System.Collections.Generic;
using ModestTree.Dalrelor;
using Mgui = ModestTree.Dalrelor;
using ModestTree.Util;
using UniRx;
using UnityEngine;
using Zenject;
using ModestTree.Mellevo;

namespace ModestTree.Frontend
{
    public class EntryPointSingleplayerPopup : EntryPointPopupBase
    {
        readonly List<LanguageEntry> _availableLanguages;
        readonly ILanguageDropdownBinder _languageDropdownBinder;

        SinglePlayerPromptView _view;
        protected override bool _useVr
        {
            get { return true; }
        }
        public string LaunchButtonText
        {
            get { return _view.LaunchButtonText.Text; }
            set { _view.LaunchButtonText.Text = value; }
        }

        /// <summary>
        /// Zenject passes in the List&lt;LanguageEntry&gt; given to Factory.Create, and it is read
        /// only in InitializeAppearance.
        /// </summary>
        public EntryPointSingleplayerPopup(List<LanguageEntry> availableLanguages, ILanguageDropdownBinder languageDropdownBinder)
        {
            _availableLanguages = availableLanguages;
            _languageDropdownBinder = languageDropdownBinder;
        }

        protected override void InitializeAppearance()
        {
            _view = _uiRegistry.CreateView<SinglePlayerPromptView>();
            _view.LaunchButton.Events.ControlPress.Subscribe(this.OnSubmit).AddTo(this);
            // The close button's cancel ends the popup as its chosen action.
            CancelChosenSubject.Subscribe(() => SelectedActionChosenSubject.OnNext(Unit.Default)).AddTo(this);
            // Editor mode retitles the popup "Edit Lesson", labels the button "Edit" and hides the
            // language panel.
            bool isEditor = _sceneSettings.IsEditor;
            SetTitle(isEditor ? "Edit Lesson" : "Launch Single Player Lesson");
            _view.LaunchButtonText.Text = isEditor ? "Edit" : "Launch";

            LanguageDropdownBinding languageDropdownBinding = _languageDropdownBinder.Bind(_view.LanguageDropdown, _availableLanguages, _sceneSettings.LanguageInfo.UserPreferredLanguage, this);

            // For example, if languages exist but editor mode is on, this is false, so the panel
            // is hidden and the window is 250 tall rather than 370.
            bool languagesShown = languageDropdownBinding.HasLanguages && !isEditor;
            _view.LanguageDropdownPanel.gameObject.SetActive(languagesShown);

            WindowHeight = languagesShown ? SinglePlayerPromptView.ExpandedHeight : SinglePlayerPromptView.CollapsedHeight;

            // Applies the current selection now and then each later change, even when the panel is
            // hidden.
            ChangeProjectLanguage(languageDropdownBinding.SelectedLanguage.Value);

            languageDropdownBinding.SelectedLanguage.Subscribe(ChangeProjectLanguage).AddTo(this);

            // Runs after the view, title and height are set.
            base.InitializeAppearance();
        }

        /// <summary>
        /// Only the launch button and its label move between the VR and non-VR panels; this view
        /// has no cancel button.
        /// </summary>
        protected override void RepositionFooterButtons()
        {
            RectTransform launchButtonParent = IsVrButtonShowing ? _view.LaunchWithVrParentPanel.RectTransform : _view.LaunchWithoutVrParentPanel.RectTransform;
            _view.LaunchButton.RectTransform.SetParent(launchButtonParent);
            _view.LaunchButton.RectTransform.FillToParent();
            _view.LaunchButtonText.RectTransform.SetParent(launchButtonParent);
            _view.LaunchButtonText.RectTransform.FillToParent();
        }

        void ChangeProjectLanguage(string languageName)
        {
            _sceneSettings.Project.Language = languageName;
        }

#pragma warning disable 0109

        /// <summary>
        /// Unlike the multiplayer view this class is public. Its tags and heights match that view's
        /// launch and language parts.
        /// </summary>
        public class SinglePlayerPromptView
        {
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

            [UiTag("SelectLanguagePanel")]
            public Mgui.IMgControl LanguageDropdownPanel { get; protected set; }

            [UiTag("LanguageDropDown")]
            public Mgui.IMgDropdown LanguageDropdown { get; protected set; }
        }
#pragma warning restore 0109

        /// <summary>
        /// The List&lt;LanguageEntry&gt; passed to Create becomes the constructor's
        /// availableLanguages.
        /// </summary>
        public class Factory : PlaceholderFactory<List<LanguageEntry>, EntryPointSingleplayerPopup>
        {
        }
    }
}
