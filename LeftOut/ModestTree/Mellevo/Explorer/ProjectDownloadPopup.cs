/*
 * Runs the sync popup that prompts for, downloads and updates a project on top of PopupBase.
 * Zenject calls InitializeApearance after construction to build the panel and close button from
 * two named UI factories. Show(projectName, isDeepLink) then fills the texts, stores the deep-link
 * flag and opens the popup. SetState switches which panel groups are visible for each controller
 * state. PerformLayout lifts the body out of the standard window so it fills the window's parent,
 * and in deep-link mode puts a centered splash sprite behind it; both PerformLayout and SetState
 * read the flag that Show stores.
 */
using System.IO;
using ModestTree.DorriZa;
using ModestTree.Util;
using UnityEngine;
using Zenject;
using Mgui = ModestTree.Dalrelor;

namespace ModestTree.Mellevo.Explorer
{
    public class ProjectDownloadPopup : PopupBase
    {
        /// <summary>
        /// Created in InitializeApearance, and its Root is what PopupBody returns.
        /// </summary>
        public View Panel;
        public Mgui.IMgButton CloseButton;
        IUiRegistry _uiRegistry;
        IUiRegistry _closeButtonUiRegistry;
        /// <summary>
        /// Only Show sets this, so before Show runs it is false and layout and states follow the
        /// non-deep-link path.
        /// </summary>
        bool _isDeepLink;

        public override Mgui.IMgControl PopupBody => Panel.Root;

        /// <summary>
        /// The two factories are resolved by the ids "PopupAppearance" and "PopupCloseButton", so
        /// the container bindings must use exactly those ids. Show, SetState and PerformLayout all
        /// dereference Panel, so this method must have run first.
        /// </summary>
        [Inject]
        public void InitializeApearance(
            [Inject(Id = "PopupAppearance")] IUiFactory uiFactory,
            [Inject(Id = "PopupCloseButton")] IUiFactory closeButtonUiFactory)
        {
            _uiRegistry = uiFactory.Create();
            // The close button's registry is created under WindowTransform; the panel's registry
            // gets no parent here.
            _closeButtonUiRegistry = closeButtonUiFactory.Create(WindowTransform);

            Panel = _uiRegistry.CreateView<View>();
            Panel.Root.RectTransform.SetRect(HorzAnchor.Stretch, HorzEdge.Center, 0);
            Panel.Root.RectTransform.SetRect(VertAnchor.Stretch, VertEdge.Middle, 0);
            Panel.Logo.Sprite = _uiRegistry.Get<Sprite>("XplorerLogo");
            CloseButton = _closeButtonUiRegistry.GetRoot<Mgui.IMgButton>();
            // Pins the close button to the right edge with an offset of minus its own width minus
            // 10, so a 40-unit-wide button gets -50. It sits at the top edge with no offset.
            CloseButton.RectTransform.SetRect(HorzAnchor.Right, HorzEdge.Right, -CloseButton.RectTransform.rect.width - 10);
            CloseButton.RectTransform.SetRect(VertAnchor.Top, VertEdge.Top, 0);
            // The message field and progress bar only display values; users cannot edit or drag
            // them.
            Panel.MessageField.interactable = false;
            Panel.Progressbar.interactable = false;
            Panel.ProgressbarFillImage.RectTransform.SetParent(Panel.ProgressbarFillArea.RectTransform);
            // CancelUpdateButtonText has no tag in View, so it is taken as the first IMgText found
            // under the cancel-update button.
            Panel.CancelUpdateButtonText = Panel.CancelUpdateButton.GetComponentInChildren<Mgui.IMgText>();
        }

        /// <summary>
        /// Deep-link mode shows only the centered download button and asks for a single language.
        /// Otherwise the left-hand download and cancel buttons appear and the text asks for
        /// languages. The window is fixed at 800x340 and the project name is shown in upper case.
        /// </summary>
        public void Show(string projectName, bool isDeepLink)
        {
            SetTitle("Sync project");
            WindowWidth = 800;
            WindowHeight = 340;

            Panel.PromptProjectText.Text = projectName.ToUpper();
            _isDeepLink = isDeepLink;
            Panel.DownloadLanguageButtonCenter.gameObject.SetActive(_isDeepLink);
            Panel.DownloadLanguageButton.gameObject.SetActive(!_isDeepLink);
            Panel.CancelLanguageButton.gameObject.SetActive(!_isDeepLink);
            Panel.SelectLanguagesText.Text = _isDeepLink ? "SELECT A LANGUAGE TO DOWNLOAD AND LAUNCH" : "SELECT LANGUAGES TO DOWNLOAD";
            Panel.PromptStatusText.Text = "ARE YOU SURE YOU WANT TO DOWNLOAD THIS PROJECT?";
            Panel.LeftButtonText.Text = "Yes";

            Show();
        }

        /// <summary>
        /// Lays out as a normal popup first. It then moves the body next to the window, makes it
        /// fill that parent, and hides the standard window frame and click blocker, so the panel
        /// takes the whole area instead of a framed dialog.
        /// </summary>
        public override void PerformLayout(object parent, RectTransform container, Rect bounds)
        {
            base.PerformLayout(this, container, bounds);
            var popupBase = GetPopupBaseView();
            popupBase.Body.RectTransform.SetParent(popupBase.Window.RectTransform.parent);
            popupBase.Body.RectTransform.FillToParent();
            popupBase.Window.gameObject.SetActive(false);
            popupBase.ClickBlocker.gameObject.SetActive(false);

            // For deep links, the panel's own click-blocker image gets the splash sprite with
            // aspect kept. It is then sized from Panel.Root's current rect.
            if(_isDeepLink)
            {
                Panel.ClickBlockerImage.Sprite = Panel.SplashBackgroundImage;
                Panel.ClickBlockerImage.PreserveAspect = true;
                CenterBackgroundImage(Panel.ClickBlockerImage);
            }
        }

        /// <summary>
        /// Each panel group is active only in its own state. Downloading shows the progress bar and
        /// progress panel, PromptToDownload shows the download prompt and buttons, PromptToUpdate
        /// the update prompt and buttons, SelectLanguage the language list and its buttons, and
        /// Publishing or Complete the message panel. A state that matches none of these hides all
        /// of these groups.
        /// </summary>
        public void SetState(ProjectDownloadController.ViewState state)
        {
            Panel.Progressbar.gameObject.SetActive(state == ProjectDownloadController.ViewState.Downloading);
            Panel.DownloadProgressPanel.gameObject.SetActive(state == ProjectDownloadController.ViewState.Downloading);
            Panel.PromptDownloadPanel.gameObject.SetActive(state == ProjectDownloadController.ViewState.PromptToDownload);
            Panel.DownloadButtonPanel.gameObject.SetActive(state == ProjectDownloadController.ViewState.PromptToDownload);
            
            Panel.PromptUpdatePanel.gameObject.SetActive(state == ProjectDownloadController.ViewState.PromptToUpdate);
            Panel.UpdateButtonPanel.gameObject.SetActive(state == ProjectDownloadController.ViewState.PromptToUpdate);
            
            Panel.DownloadLanguagesListPanel.gameObject.SetActive(state == ProjectDownloadController.ViewState.SelectLanguage);
            Panel.DownloadLanguagesButtonPanel.gameObject.SetActive(state == ProjectDownloadController.ViewState.SelectLanguage);
            
            Panel.MessagePanel.gameObject.SetActive(state == ProjectDownloadController.ViewState.Publishing || state == ProjectDownloadController.ViewState.Complete);
            
            Panel.CancelButton.gameObject.SetActive(!_isDeepLink && state == ProjectDownloadController.ViewState.Publishing || state == ProjectDownloadController.ViewState.Downloading || state == ProjectDownloadController.ViewState.Complete);
            // Complete relabels the cancel button "Close"; every other state shows "Cancel".
            Panel.CancelButtonText.Text = state == ProjectDownloadController.ViewState.Complete ? "Close" : "Cancel";
        }

        /// <summary>
        /// Sizes the image to whatever GetBestFitEnvelopeSize returns for the panel rect and the
        /// sprite's texture size in pixels. The image is centered on both axes with zero offset,
        /// and image.Sprite must already be set.
        /// </summary>
        void CenterBackgroundImage(Mgui.IMgImage image)
        {
            var imageSize = new Vector2(image.Sprite.texture.width, image.Sprite.texture.height);
            var envelopeSize = Panel.Root.RectTransform.rect.size.GetBestFitEnvelopeSize(imageSize);
            image.RectTransform.SetRect(HorzAnchor.Center, HorzEdge.Center, 0, envelopeSize.x);
            image.RectTransform.SetRect(VertAnchor.Middle, VertEdge.Middle, 0, envelopeSize.y);
        }

        /// <summary>
        /// Row in the language list, made of the row button, its label and a selection toggle.
        /// </summary>
        public class LanguageView
        {
            [UiTagRoot] public Mgui.IMgButton LanguageRowButton { get; private set; }
            [UiTag("txt_label")] public Mgui.IMgText LanguageName { get; private set; }
            [UiTag("LanguageToggleBox")] public Mgui.IMgToggle Toggle { get; private set; }

            /// <summary>
            /// A null view does nothing; otherwise only the toggle's on state changes.
            /// </summary>
            public static void UpdateSelectedState(LanguageView view, bool isSelected)
            {
                if(view == null)
                {
                    return;
                }

                view.Toggle.IsOn = isSelected;
            }

            /// <summary>
            /// A null view does nothing; otherwise only the toggle's interactable flag changes, and
            /// the row button is left alone.
            /// </summary>
            public static void UpdateInteractableState(LanguageView view, bool isInteractable)
            {
                if(view == null)
                {
                    return;
                }

                view.Toggle.interactable = isInteractable;
            }
        }

        /// <summary>
        /// Controls are grouped by the state that shows them. CancelUpdateButtonText is the only
        /// untagged member, because InitializeApearance assigns it.
        /// </summary>
        public class View
        {
            //Main
            [UiTagRoot] public Mgui.IMgControl Root { get; protected set; }
            [UiTag("LogoPanel")] public Mgui.IMgControl LogoPanel { get; private set; }
            [UiTag("Logo")] public Mgui.IMgImage Logo { get; private set; }
            [UiTag("Slider")] public Mgui.IMgSlider Progressbar { get; private set; }
            [UiTag("FillArea")] public Mgui.IMgImage ProgressbarFillArea { get; private set; }
            [UiTag("Fill")] public Mgui.IMgImage ProgressbarFillImage { get; private set; }
            [UiTag("CancelButton")] public Mgui.IMgButton CancelButton { get; private set; }
            [UiTag("CancelButtonText")] public Mgui.IMgText CancelButtonText { get; private set; }

            //PromptToDownload
            [UiTag("PromptDownloadPanel")] public Mgui.IMgControl PromptDownloadPanel { get; protected set; }
            [UiTag("PromptStatusText")] public Mgui.IMgText PromptStatusText { get; protected set; }
            [UiTag("PromptProjectText")] public Mgui.IMgText PromptProjectText { get; protected set; }

            //PromptToUpdate
            [UiTag("PromptUpdatedPanel")] public Mgui.IMgControl PromptUpdatePanel { get; protected set; }
            [UiTag("UpdateButtonPanel")] public Mgui.IMgControl UpdateButtonPanel { get; protected set; }
            [UiTag("UpdateButton")] public Mgui.IMgButton UpdateProjectButton { get; protected set; }
            [UiTag("CancelUpdateButton")] public Mgui.IMgButton CancelUpdateButton { get; protected set; }
            public Mgui.IMgText CancelUpdateButtonText { get; set; }

            //Publishing, Complete
            [UiTag("MessagePanelScrollView")] public Mgui.IMgControl MessagePanel { get; protected set; }
            [UiTag("InputField_Input")] public Mgui.IMgInputField MessageField { get; protected set; }

            //PromptToDownload
            [UiTag("DownloadButtonPanel")] public Mgui.IMgControl DownloadButtonPanel { get; protected set; }
            [UiTag("LeftButton")] public Mgui.IMgButton LeftButton { get; protected set; }
            [UiTag("LeftButtonText")] public Mgui.IMgText LeftButtonText { get; protected set; }
            [UiTag("RightButton")] public Mgui.IMgButton RightButton { get; protected set; }
            [UiTag("RightButtonText")] public Mgui.IMgText RightButtonText { get; protected set; }

            //Downloading
            [UiTag("DownloadProgressPanel")] public Mgui.IMgControl DownloadProgressPanel { get; protected set; }
            [UiTag("FileName")] public Mgui.IMgText FileName { get; protected set; }
            [UiTag("FileCount")] public Mgui.IMgText FileCount { get; protected set; }
            [UiTag("SpeedAndTimeLeft")] public Mgui.IMgText SpeedAndTimeLeft { get; protected set; }

            //SelectLanguages
            [UiTag("DownloadLanguagesListPanel")] public Mgui.IMgControl DownloadLanguagesListPanel { get; protected set; }
            [UiTag("SelectLanguagesText")] public Mgui.IMgText SelectLanguagesText { get; protected set; }
            [UiTag("LanguagesList")] public Mgui.IMgList LanguagesList { get; protected set; }
            [UiTag("DownloadLanguagesButtonPanel")] public Mgui.IMgControl DownloadLanguagesButtonPanel { get; protected set; }
            [UiTag("DownloadLanguageButtonCenter")] public Mgui.IMgButton DownloadLanguageButtonCenter { get; protected set; }
            [UiTag("DownloadLanguageButton")] public Mgui.IMgButton DownloadLanguageButton { get; protected set; }
            [UiTag("CancelLanguageButton")] public Mgui.IMgButton CancelLanguageButton { get; protected set; }

            //Deep Links
            [UiTag("SplashBackgroundImage")] public Sprite SplashBackgroundImage { get; protected set; }
            [UiTag("ClickBlocker")] public Mgui.IMgControl ClickBlocker { get; protected set; }
            /// <summary>
            /// It shares the "ClickBlocker" tag with the property above but is read as an image, so
            /// its sprite and aspect can be set.
            /// </summary>
            [UiTag("ClickBlocker")] public Mgui.IMgImage ClickBlockerImage { get; protected set; }
        }

        /// <summary>
        /// Zenject factory with no arguments; PopupView's getter calls Create on it.
        /// </summary>
        public class Factory : PlaceholderFactory<ProjectDownloadPopup>
        {
        }
    }
}
