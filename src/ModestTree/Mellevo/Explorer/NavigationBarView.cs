/*
 * Builds the navigation bar panel and the profile header inside it, and keeps their visual state
 * in step with NavigationBarController. Construct creates the main panel from one UI factory, then
 * uses the factory injected under the ProfileHeader id to create the profile view inside
 * ProfileHeaderPanel. It then sets tooltips and the version text, clears each sidebar selection,
 * hides everything and registers with the controller. Afterwards the controller drives the view
 * through the public methods. Sidebar selection and multiplayer state recolor icons, and the two
 * dropdown methods fill _profileControls and hand it to PositionDropdownControls, which stacks the
 * listed buttons and resizes the dropdown background.
 */
using System.Net.Http;
using ModestTree.Dalrelor;
using ModestTree.Util;
using UnityEngine;
using Zenject;
using System.Collections.Generic;
using ModestTree.Mellevo;

namespace ModestTree.Mellevo.Explorer
{
    public class NavigationBarView : DisposableCollectorBase
    {

        public ProfileView ProfilePanel { get; private set; }
        public View Panel { get; private set; }

        /// <summary>
        /// Pairs a dropdown control with whether PositionDropdownControls should activate and place
        /// it.
        /// </summary>
        public class ProfileDropdownItem
        {
            public IMgElement Control { get; private set; }
            public bool ShowControl { get; private set; }

            public ProfileDropdownItem(IMgElement control, bool showControl)
            {
                Control = control;
                ShowControl = showControl;
            }
        }

        readonly NavigationBarController _controller;
        readonly RectTransform _rootTransform;
        readonly IUiFactory _profileUiFactory;
        readonly IUiFactory _uiFactory;
        /// <summary>
        /// Rebuilt from empty by each dropdown method before PositionDropdownControls reads it.
        /// List order is the top-to-bottom order of the dropdown.
        /// </summary>
        readonly List<ProfileDropdownItem> _profileControls = new List<ProfileDropdownItem>();

        /// <summary>
        /// Two IUiFactory instances are injected: the one with Id ProfileHeader builds the profile
        /// header view, and the unnamed one builds the main panel.
        /// </summary>
        public NavigationBarView(
            NavigationBarController controller,
            RectTransform rootTransform,
            [Inject(Id = "ProfileHeader")]
            IUiFactory profileUiFactory,
            IUiFactory uiFactory)
        {
            _controller = controller;
            _rootTransform = rootTransform;
            _profileUiFactory = profileUiFactory;
            _uiFactory = uiFactory;
        }

        [Inject]
        public void Construct()
        {
            // Unlike LoginView, the registry is kept only as a local and is not stored.
            var uiRegistry = _uiFactory.Create(_rootTransform.transform);

            Panel = uiRegistry.CreateView<View>();
            Panel.Root.RectTransform.FillToParent();

            // Profile header
            ProfilePanel = _profileUiFactory.Create(Panel.ProfileHeaderPanel.RectTransform).CreateView<ProfileView>();
            ProfilePanel.Root.RectTransform.FillToParent();
            ProfilePanel.Root.gameObject.SetActive(true);
            ProfilePanel.TaskQueueButton.gameObject.SetActive(false);

            ProfilePanel.VersionInfoText.Text = "Version: " + BuildVersionHelper.VersionInfo.ToStringWithMicroVersion();

            // Setup tooltips
            Panel.ProjectsButton.SetTooltip("Create Room");
            Panel.InvitesButton.SetTooltip("Join Room");
            Panel.SettingsButton.SetTooltip("Settings");
            Panel.AvatarSettingsButton.SetTooltip("Avatar Settings");
            Panel.TwoButtonProjectsButton.SetTooltip("Projects");
            Panel.TwoButtonSettingsButton.SetTooltip("Settings");

            // Clears the highlight of all four sidebar buttons and sets their icons to the
            // unselected color. For Invites and AvatarSettings, the color falls back to
            // DisabledIconColor if that button is not interactable at this point.
            SetSelectedSidebarButton(NavigationBarController.SidebarButton.Projects, false);
            SetSelectedSidebarButton(NavigationBarController.SidebarButton.Invites, false);
            SetSelectedSidebarButton(NavigationBarController.SidebarButton.AvatarSettings, false);
            SetSelectedSidebarButton(NavigationBarController.SidebarButton.Settings, false);

            Panel.StatusButtonPanel.gameObject.SetActive(false);

            // Hidden before registering, so the controller starts from a hidden bar.
            Hide();
            _controller.RegisterView(this);
        }
        public override void Dispose()
        {
            // Only unregisters; unlike LoginView, the panel's GameObject is not destroyed here.
            _controller.UnregisterView(this);
            base.Dispose();
        }
        public void Show()
        {
            Panel.Root.gameObject.SetActive(true);
        }
        public void Hide()
        {
            Panel.Root.gameObject.SetActive(false);
            // Hiding also closes the profile options list and the sub-menu click blocker, so
            // neither is still open when the bar is shown again.
            ProfilePanel.ProfileOptionsList.gameObject.SetActive(false);
            Panel.SubMenuClickBlocker.gameObject.SetActive(false);
        }


        public void SetMultiplayerState(bool isEnabled)
        {
            // Only the Invites and AvatarSettings icons and buttons are affected. Setting
            // interactable matters because SetSelectedSidebarButton reads it later to decide their
            // color.
            var enabled = isEnabled ? Panel.IconColor : Panel.DisabledIconColor;
            Panel.InvitesIcon.Color = enabled;
            Panel.AvatarSettingsIcon.Color = enabled;
            Panel.InvitesButton.interactable = isEnabled;
            Panel.AvatarSettingsButton.interactable = isEnabled;
        }
        public void SetSelectedSidebarButton(NavigationBarController.SidebarButton button, bool state)
        {
            // Example: selecting Projects activates both the four-button and the two-button
            // highlight and sets both icons to IconSelectedColor, so the two sidebar layouts stay
            // in step.
            var color = state ? Panel.IconSelectedColor : Panel.IconUnselectedColor;

            switch(button)
            {
                case NavigationBarController.SidebarButton.Projects:
                    Panel.ProjectsButtonHighlight.gameObject.SetActive(state);
                    Panel.TwoButtonProjectsButtonHighlight.gameObject.SetActive(state);
                    Panel.ProjectsIcon.Color = color;
                    Panel.TwoButtonProjectsIcon.Color = color;
                    break;
                case NavigationBarController.SidebarButton.Invites:
                    Panel.InvitesButtonHighlight.gameObject.SetActive(state);
                    // A non-interactable Invites button keeps DisabledIconColor whether selected
                    // or not, so selection cannot undo SetMultiplayerState(false). The highlight
                    // still follows state.
                    color = Panel.InvitesButton.interactable ? color : Panel.DisabledIconColor;
                    Panel.InvitesIcon.Color = color;
                    break;
                case NavigationBarController.SidebarButton.Settings:
                    Panel.SettingsButtonHighlight.gameObject.SetActive(state);
                    Panel.TwoButtonSettingsButtonHighlight.gameObject.SetActive(state);
                    Panel.SettingsIcon.Color = color;
                    Panel.TwoButtonSettingsIcon.Color = color;
                    break;
                case NavigationBarController.SidebarButton.AvatarSettings:
                    Panel.AvatarSettingsButtonHighlight.gameObject.SetActive(state);
                    // Same rule as Invites: a disabled AvatarSettings button stays in
                    // DisabledIconColor.
                    color = Panel.AvatarSettingsButton.interactable ? color : Panel.DisabledIconColor;
                    Panel.AvatarSettingsIcon.Color = color;
                    break;
            }
        }
        public void ShowProjectScreenProfileDropdownControls(bool offlineAvailable)
        {
            // Returns without doing anything if called before Construct has created the profile
            // panel.
            if(ProfilePanel == null)
            {
                return;
            }

            ProfilePanel.Root.gameObject.SetActive(true);
            // Cleared first so repeated calls do not pile up duplicate entries.
            _profileControls.Clear();
            // When available, the offline entry is added first, so it sits above Sign out.
            if(offlineAvailable)
            {
                ProfilePanel.OfflineText.Text = "Offline Mode";
                ProfilePanel.OfflineIcon.Sprite = ProfilePanel.OfflineSprite;
                _profileControls.Add(new ProfileDropdownItem(ProfilePanel.OfflineButton, true));
            }
            ProfilePanel.SignoutText.Text = "Sign out";
            ProfilePanel.SignoutIcon.Sprite = ProfilePanel.SignoutSprite;
            _profileControls.Add(new ProfileDropdownItem(ProfilePanel.SignoutButton, true));
            // Needed because PositionDropdownControls only toggles controls that are in the list.
            // When offline is unavailable the button is left out of the list, so it is hidden here
            // instead.
            ProfilePanel.OfflineButton.gameObject.SetActive(offlineAvailable);

            PositionDropdownControls();
        }
        /// <summary>
        /// Unlike the project screen variant, this does not activate the profile root and always
        /// lists both entries, with the offline button relabelled Go Online.
        /// </summary>
        public void ShowOfflineModeScreenDropdownControls()
        {
            if(ProfilePanel == null)
            {
                return;
            }

            _profileControls.Clear();

            ProfilePanel.OfflineText.Text = "Go Online";
            ProfilePanel.OfflineIcon.Sprite = ProfilePanel.OfflineSprite;
            _profileControls.Add(new ProfileDropdownItem(ProfilePanel.OfflineButton, true));

            ProfilePanel.SignoutText.Text = "Sign out";
            ProfilePanel.SignoutIcon.Sprite = ProfilePanel.SignoutSprite;
            _profileControls.Add(new ProfileDropdownItem(ProfilePanel.SignoutButton, true));

            PositionDropdownControls();
        }
        /// <summary>
        /// Requires a non-empty _profileControls, since index 0 is read. Both callers add the
        /// sign-out entry, so this holds for them.
        /// </summary>
        void PositionDropdownControls()
        {
            var bottomOffset = 0.0f;

            // The first item's layout is used as a template for every item, so all shown items
            // take its size and horizontal placement. Only the y position and pivot are
            // overwritten per item.
            var testLocals = _profileControls[0].Control.RectTransform.GetLocals();

            foreach(var item in _profileControls)
            {
                var show = item.ShowControl;
                item.Control.gameObject.SetActive(show);

                // Each shown item is pinned by its top edge at the running offset, and the offset
                // then grows by the template height. Example: with SizeDelta.y 40 and two shown
                // items, they land at y 0 and -40, and bottomOffset ends at 80. Items not shown
                // are deactivated and take no space.
                if(show)
                {
                    testLocals.AnchoredPosition.y = -bottomOffset;
                    testLocals.Pivot.y = 1;
                    bottomOffset += testLocals.SizeDelta.y;
                    item.Control.RectTransform.SetLocals(testLocals);
                }
            }

            // Background height is the user info height plus the stacked items plus the padding.
            // With user info 100 and the 80 above, that gives 100 + 80 + 38 = 218.
            var bgHeight = ProfilePanel.UserInfo.RectTransform.rect.height + bottomOffset + ProfileView.ProfileDropdownBottomPadding;
            ProfilePanel.BackgroundImage.RectTransform.SetRect(VertAnchor.Bottom, VertEdge.Bottom, 0.0f, bgHeight);
        }

        /// <summary>
        /// Tagged elements of the main panel. It holds both the four-button and the two-button
        /// sidebar variants, which SetSelectedSidebarButton updates together.
        /// </summary>
        public class View
        {
            [UiTagRoot]
            public IMgControl Root { get; private set; }

            [UiTag("ErrorTextColor")]
            public Color ErrorTextColor { get; private set; }
            [UiTag("DefaultTextColor")]
            public Color DefaultTextColor { get; private set; }

            [UiTag("Logo")]
            public IMgImage Logo { get; private set; }
            [UiTag("ProfileHeaderPanel")]
            public IMgControl ProfileHeaderPanel { get; private set; }

            [UiTag("Sidebar")]
            public IMgControl SidebarRoot { get; private set; }
            [UiTag("TwoButtonSidebar")]
            public IMgControl TwoButtonSidebarRoot { get; private set; }
            [UiTag("FourButtonSidebar")]
            public IMgControl FourButtonSidebarRoot { get; private set; }
            [UiTag("IconSelectedColor")]
            public Color IconSelectedColor { get; private set; }
            [UiTag("IconUnselectedColor")]
            public Color IconUnselectedColor { get; private set; }
            [UiTag("ProjectsButton")]
            public IMgButton ProjectsButton { get; private set; }
            [UiTag("ProjectsButtonHighlight")]
            public IMgImage ProjectsButtonHighlight { get; private set; }
            [UiTag("ProjectsIcon")]
            public IMgImage ProjectsIcon { get; private set; }
            [UiTag("InvitesButton")]
            public IMgButton InvitesButton { get; private set; }
            [UiTag("InvitesButtonHighlight")]
            public IMgImage InvitesButtonHighlight { get; private set; }
            [UiTag("InvitesIcon")]
            public IMgImage InvitesIcon { get; private set; }
            [UiTag("InvitesNumberPanel")]
            public IMgControl InvitesNumberPanel { get; private set; }
            [UiTag("SettingsButton")]
            public IMgButton SettingsButton { get; private set; }
            [UiTag("SettingsButtonHighlight")]
            public IMgImage SettingsButtonHighlight { get; private set; }
            [UiTag("SettingsIcon")]
            public IMgImage SettingsIcon { get; private set; }
            [UiTag("StatusText")]
            public IMgText StatusText { get; private set; }
            [UiTag("StatusButtonPanel")]
            public IMgButton StatusButtonPanel { get; private set; }
            [UiTag("AvatarSettingsButton")]
            public IMgButton AvatarSettingsButton { get; private set; }
            [UiTag("AvatarSettingsButtonHighlight")]
            public IMgImage AvatarSettingsButtonHighlight { get; private set; }
            [UiTag("AvatarSettingsIcon")]
            public IMgImage AvatarSettingsIcon { get; private set; }

            [UiTag("SubMenuClickBlocker")]
            public IMgControl SubMenuClickBlocker { get; private set; }

            //2 button version
            [UiTag("ExitButton")]
            public IMgControl ExitButton { get; private set; }
            [UiTag("ProjectsButton")]
            public IMgButton TwoButtonProjectsButton { get; private set; }
            [UiTag("TwoButtonProjectsButtonHighlight")]
            public IMgImage TwoButtonProjectsButtonHighlight { get; private set; }
            [UiTag("TwoButtonProjectsIcon")]
            public IMgImage TwoButtonProjectsIcon { get; private set; }
            [UiTag("TwoButtonSettingsButton")]
            public IMgButton TwoButtonSettingsButton { get; private set; }
            [UiTag("TwoButtonSettingsButtonHighlight")]
            public IMgImage TwoButtonSettingsButtonHighlight { get; private set; }
            [UiTag("TwoButtonSettingsIcon")]
            public IMgImage TwoButtonSettingsIcon { get; private set; }
            [UiTag("IconColor")]
            public Color IconColor { get; private set; }
            [UiTag("DisabledIconColor")]
            public Color DisabledIconColor { get; private set; }
            [UiTag("VisibleSize")]
            public IMgControl VisibleSizePanel { get; private set; }
        }

        /// <summary>
        /// Tagged elements of the profile header and its dropdown. The two sprites are assigned to
        /// the dropdown icons by the dropdown methods.
        /// </summary>
        public class ProfileView
        {
            [UiTagRoot]
            public IMgControl Root { get; set; }

            [UiTag("ProfileImage")]
            public IMgImage ProfileImage { get; private set; }
            [UiTag("DefaultProfileText")]
            public IMgText DefaultProfileText { get; private set; }
            [UiTag("ProfileOptionsButton")]
            public IMgButton ProfileOptionsButton { get; private set; }
            [UiTagRoot]
            public Transform ProfileOptionsListParent { get; private set; }
            [UiTag("ProfileOptionsList")]
            public IMgControl ProfileOptionsList { get; private set; }
            [UiTag("TaskQueueButton")]
            public IMgButton TaskQueueButton { get; private set; }
            [UiTag("SignoutSprite")]
            public Sprite SignoutSprite { get; private set; }
            [UiTag("OfflineSprite")]
            public Sprite OfflineSprite { get; private set; }

            [UiTag("UserNameBig")]
            public IMgText UserNameBigText { get; private set; }
            [UiTag("UserName")]
            public IMgText UserNameText { get; private set; }
            [UiTag("UserId")]
            public IMgText UserIdText { get; private set; }
            [UiTag("UserImageLetter")]
            public IMgText UserProfileImageText { get; private set; }
            [UiTag("UserImage")]
            public IMgImage UserProfileImage { get; private set; }
            [UiTag("UserInfo")]
            public IMgControl UserInfo { get; private set; }
            [UiTag("OfflineButton")]
            public IMgButton OfflineButton { get; private set; }
            [UiTag("OfflineIcon")]
            public IMgImage OfflineIcon { get; private set; }
            [UiTag("OfflineText")]
            public IMgText OfflineText { get; private set; }
            [UiTag("SignOutButton")]
            public IMgButton SignoutButton { get; private set; }
            [UiTag("SignoutIcon")]
            public IMgImage SignoutIcon { get; private set; }
            [UiTag("SignoutText")]
            public IMgText SignoutText { get; private set; }
            [UiTag("UpdateButton")]
            public IMgButton UpdateButton { get; private set; }
            [UiTag("SettingsButton")]
            public IMgButton SettingsButton { get; private set; }
            [UiTag("dropdownbackground")]
            public IMgImage BackgroundImage { get; private set; }
            [UiTag("VersionInfoText")]
            public IMgText VersionInfoText { get; private set; }

            /// <summary>
            /// Static and mutable, so changing it affects the dropdown background height of every
            /// instance.
            /// </summary>
            public static float ProfileDropdownBottomPadding = 38;
        }

        /// <summary>
        /// Zenject factory whose RectTransform argument becomes the constructor's rootTransform.
        /// </summary>
        public class Factory : PlaceholderFactory<RectTransform, NavigationBarView> { }
    }
}
