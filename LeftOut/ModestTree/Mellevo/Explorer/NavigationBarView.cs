/*
 * Builds and runs the explorer's navigation bar: a sidebar of buttons plus a profile header with a
 * dropdown of account actions. Construct creates the bar under the given root, spawns the profile
 * header prefab inside the bar's ProfileHeaderPanel, sets tooltips and version text, clears every
 * sidebar highlight, hides the bar, and only then registers with NavigationBarController. Dispose
 * undoes that registration. The public methods toggle visibility, grey out the multiplayer
 * buttons, mark sidebar buttons as selected, and rebuild the dropdown. Each dropdown builder fills
 * _profileControls and then calls PositionDropdownControls, which stacks those controls and
 * resizes the dropdown background to fit them.
 */
using System;
using System.Collections.Generic;
using ModestTree;
using ModestTree.Dalrelor;
using ModestTree.Util;
using ModestTree.Frontend;
using UnityEngine;
using Zenject;

namespace ModestTree.Mellevo.Explorer
{
    /// <summary>
    /// View half of the navigation bar; the controller is handed this instance in Construct and
    /// released in Dispose, so the pair must stay balanced.
    /// </summary>
    public class NavigationBarView : DisposableCollectorBase
    {
        readonly NavigationBarController _controller;
        readonly RectTransform _rootTransform;
        /// <summary>
        /// Zenject fills this from the binding with the id "ProfileHeader", so it spawns the
        /// profile header prefab rather than any other IUiPrefabFactory bound in the container.
        /// </summary>
        readonly IUiPrefabFactory _profileUiFactory;
        /// <summary>
        /// Used once in Construct to build the registry that creates the bar's own View.
        /// </summary>
        readonly IUiFactory _uiFactory;

        /// <summary>
        /// Set in Construct; the dropdown methods check it for null so a call before Construct does
        /// nothing instead of throwing.
        /// </summary>
        public ProfileHeaderView ProfilePanel
        {
            get;
            private set;
        }

        /// <summary>
        /// Widgets of the bar itself, resolved from UI tags; null until Construct has run, and
        /// Show, Hide and the sidebar methods assume it is set.
        /// </summary>
        public View Panel
        {
            get;
            private set;
        }

        /// <summary>
        /// Ordered list of the dropdown entries currently in use; list order is the top-to-bottom
        /// order PositionDropdownControls lays them out in, and each builder clears it before
        /// refilling.
        /// </summary>
        readonly List<ProfileDropdownItem> _profileControls = new List<ProfileDropdownItem>();

        /// <summary>
        /// Only stores dependencies; all UI work waits for the [Inject] Construct method, which
        /// Zenject calls after construction.
        /// </summary>
        public NavigationBarView(
            NavigationBarController controller, RectTransform rootTransform,
            [Inject(Id = "ProfileHeader")] IUiPrefabFactory profileUiFactory, IUiFactory uiFactory)
        {
            _controller = controller;
            _rootTransform = rootTransform;
            _profileUiFactory = profileUiFactory;
            _uiFactory = uiFactory;
        }

        [Inject]
        public void Construct()
        {
            // The registry is created under the root transform, so the View it creates below
            // becomes a child of that root.
            var uiRegistry = _uiFactory.Create(_rootTransform.transform);

            Panel = uiRegistry.CreateView<NavigationBarView.View>();
            // Stretches the bar to fill the root transform it was created under.
            Panel.Root.RectTransform.FillToParent();

            // The profile header is parented to the bar's ProfileHeaderPanel, so hiding the bar's
            // root also hides the header.
            ProfilePanel = _profileUiFactory.Spawn<ProfileHeaderView>(Panel.ProfileHeaderPanel.RectTransform);
            ProfilePanel.Root.RectTransform.FillToParent();
            ProfilePanel.Root.gameObject.SetActive(true);

            // The task queue button is always hidden here, and nothing else in this class shows it
            // again.
            ProfilePanel.TaskQueueButton.gameObject.SetActive(false);

            // Set versioning info
            ProfilePanel.VersionInfoText.Text = "Version: " + BuildVersionHelper.VersionInfo.ToStringWithMicroVersion();

            // Setup tooltips
            Panel.ProjectsButton.SetTooltip("Create Room");
            Panel.InvitesButton.SetTooltip("Join Room");
            Panel.SettingsButton.SetTooltip("Settings");
            Panel.AvatarSettingsButton.SetTooltip("Avatar Settings");

            // The two-button sidebar carries its own Projects and Settings buttons, which need
            // their own tooltips alongside the four-button set above.
            Panel.TwoButtonProjectsButton.SetTooltip("Projects");
            Panel.TwoButtonSettingsButton.SetTooltip("Settings");

            // Starts with nothing selected: every highlight is turned off and every icon gets
            // IconUnselectedColor, except that Invites and AvatarSettings get DisabledIconColor if
            // their buttons are already non-interactable.
            SetSelectedSidebarButton(NavigationBarController.SidebarButton.Projects, false);
            SetSelectedSidebarButton(NavigationBarController.SidebarButton.Invites, false);
            SetSelectedSidebarButton(NavigationBarController.SidebarButton.AvatarSettings, false);
            SetSelectedSidebarButton(NavigationBarController.SidebarButton.Settings, false);

            // Hiding before RegisterView means the controller receives a view that starts hidden
            // and must call Show itself.
            Hide();
            _controller.RegisterView(this);
        }

        /// <summary>
        /// Unregisters first, so the controller stops using the view before the collected
        /// disposables are released.
        /// </summary>
        public override void Dispose()
        {
            _controller.UnregisterView(this);
            base.Dispose();
        }

        /// <summary>
        /// Only activates the bar's root; the dropdown list and click blocker stay as Hide left
        /// them until something else activates them.
        /// </summary>
        public void Show()
        {
            Panel.Root.gameObject.SetActive(true);
        }

        /// <summary>
        /// Also closes the profile options list and the sub-menu click blocker, so the bar never
        /// comes back with a stale dropdown or an invisible blocker open.
        /// </summary>
        public void Hide()
        {
            Panel.Root.gameObject.SetActive(false);
            ProfilePanel.ProfileOptionsList.gameObject.SetActive(false);
            Panel.SubMenuClickBlocker.gameObject.SetActive(false);
        }

        /// <summary>
        /// Greys out and disables only Invites and AvatarSettings; the icons get the plain
        /// IconColor, not the selected or unselected colour, so this overwrites any selection tint
        /// on those two icons.
        /// </summary>
        public void SetMultiplayerState(bool isEnabled)
        {
            var iconColor = isEnabled ? Panel.IconColor : Panel.DisabledIconColor;

            Panel.InvitesIcon.Color = iconColor;
            Panel.AvatarSettingsIcon.Color = iconColor;

            Panel.InvitesButton.interactable = isEnabled;
            Panel.AvatarSettingsButton.interactable = isEnabled;
        }

        /// <summary>
        /// Turns the highlight for one sidebar button on or off and recolours its icon to
        /// IconSelectedColor or IconUnselectedColor; a value not handled by the switch changes
        /// nothing.
        /// </summary>
        public void SetSelectedSidebarButton(NavigationBarController.SidebarButton button, bool state)
        {
            Color iconColor = state ? Panel.IconSelectedColor : Panel.IconUnselectedColor;

            switch (button)
            {
                // Projects and Settings exist in both the four-button and two-button sidebars, so
                // both copies are updated to keep them in step.
                case NavigationBarController.SidebarButton.Projects:
                    Panel.ProjectsButtonHighlight.gameObject.SetActive(state);
                    Panel.TwoButtonProjectsButtonHighlight.gameObject.SetActive(state);

                    Panel.ProjectsIcon.Color = iconColor;
                    Panel.TwoButtonProjectsIcon.Color = iconColor;
                    break;

                // Example: after SetMultiplayerState(false), calling this with state true still
                // shows the highlight, but the icon stays DisabledIconColor because InvitesButton
                // is not interactable.
                case NavigationBarController.SidebarButton.Invites:
                    Panel.InvitesButtonHighlight.gameObject.SetActive(state);

                    // Special conditional for this icon due to the multiplayer state changing it earlier
                    iconColor = Panel.InvitesButton.interactable ? iconColor : Panel.DisabledIconColor;
                    Panel.InvitesIcon.Color = iconColor;
                    break;

                // Same as Projects: both sidebar variants get the highlight and icon colour.
                case NavigationBarController.SidebarButton.Settings:
                    Panel.SettingsButtonHighlight.gameObject.SetActive(state);
                    Panel.TwoButtonSettingsButtonHighlight.gameObject.SetActive(state);

                    Panel.SettingsIcon.Color = iconColor;
                    Panel.TwoButtonSettingsIcon.Color = iconColor;
                    break;

                case NavigationBarController.SidebarButton.AvatarSettings:
                    Panel.AvatarSettingsButtonHighlight.gameObject.SetActive(state);

                    // Special conditional for this icon due to the multiplayer state changing it earlier
                    iconColor = Panel.AvatarSettingsButton.interactable ? iconColor : Panel.DisabledIconColor;
                    Panel.AvatarSettingsIcon.Color = iconColor;
                    break;
            }
        }

        public void ShowProjectScreenProfileDropdownControls(bool offlineAvailable)
        {
            // ProfilePanel is only set by Construct, so this guards calls made before it has run.
            if (ProfilePanel == null)
                return;

            // Unlike the offline-mode builder, this one also makes sure the profile header itself
            // is visible.
            ProfilePanel.Root.gameObject.SetActive(true);

            // Clearing first means repeated calls rebuild the list instead of appending duplicate
            // entries.
            _profileControls.Clear();

            // With offline mode available the dropdown lists Offline Mode then Sign out; without
            // it, only Sign out.
            if (offlineAvailable)
            {
                ProfilePanel.OfflineText.Text = "Offline Mode";
                ProfilePanel.OfflineIcon.Sprite = ProfilePanel.OfflineSprite;

                _profileControls.Add(new ProfileDropdownItem(ProfilePanel.OfflineButton, true));
            }

            ProfilePanel.SignoutText.Text = "Sign out";
            ProfilePanel.SignoutIcon.Sprite = ProfilePanel.SignoutSprite;
            _profileControls.Add(new ProfileDropdownItem(ProfilePanel.SignoutButton, true));

            // The offline button is not in the list when offline mode is unavailable, so
            // PositionDropdownControls never touches it; it is hidden here explicitly instead.
            ProfilePanel.OfflineButton.gameObject.SetActive(offlineAvailable);

            // The list always holds at least the sign-out entry at this point, which
            // PositionDropdownControls needs for its first element.
            PositionDropdownControls();
        }

        /// <summary>
        /// Same layout as the project-screen dropdown, but the offline entry is always present and
        /// reads "Go Online", and the header's active state is left unchanged.
        /// </summary>
        public void ShowOfflineModeScreenDropdownControls()
        {
            if (ProfilePanel == null)
                return;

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
        /// Stacks the entries of _profileControls from the top down and sizes the dropdown
        /// background to the user info block plus the stacked entries plus bottom padding. Requires
        /// at least one entry, because it reads the layout of the first one.
        /// </summary>
        void PositionDropdownControls()
        {
            float yPos = 0f;
            // The first entry's layout is used as a template for every entry, so each row is given
            // that entry's size; the stacking assumes all entries share its height.
            var locals = _profileControls[0].Control.RectTransform.GetLocals();

            foreach (var controlToSpawn in _profileControls)
            {
                bool showControl = controlToSpawn.ShowControl;
                // Entries flagged as hidden are deactivated and skipped, so they take no vertical
                // space.
                controlToSpawn.Control.gameObject.SetActive(showControl);

                if (showControl == false)
                    continue;

                // With a top pivot, a negative y places each entry directly below the previous
                // ones. Example with two visible 40-unit rows: the first goes at y 0, the second
                // at y -40, and yPos ends at 80.
                locals.AnchoredPosition.y = -yPos;
                locals.Pivot.y = 1;
                yPos += locals.SizeDelta.y;

                controlToSpawn.Control.RectTransform.SetLocals(locals);
            }

            // Continuing the example: with a user info block 100 units tall, the height is 100 +
            // 80 + 38 = 218.
            float dropdownHeight = ProfilePanel.UserInfo.RectTransform.rect.height + yPos + ProfileView.ProfileDropdownBottomPadding;
            ProfilePanel.BackgroundImage.RectTransform.SetRect(VertAnchor.Bottom, VertEdge.Top, 0, dropdownHeight);
        }

        /// <summary>
        /// One dropdown row: the control to lay out and whether PositionDropdownControls should
        /// show it and give it space.
        /// </summary>
        public class ProfileDropdownItem
        {
            public IMgControl Control
            {
                get;
                private set;
            }

            public bool ShowControl
            {
                get;
                private set;
            }

            public ProfileDropdownItem(IMgControl control, bool showControl)
            {
                Control = control;
                ShowControl = showControl;
            }
        }

        /// <summary>
        /// Widget map for the bar itself; CreateView fills each property from the element carrying
        /// the matching UiTag name, and colours are read the same way.
        /// </summary>
        public class View
        {
            [UiTagRoot]
            public IMgControl Root
            {
                get;
                private set;
            }

            [UiTag("ErrorTextColor")]
            public Color ErrorTextColor
            {
                get;
                private set;
            }

            [UiTag("DefaultTextColor")]
            public Color DefaultTextColor
            {
                get;
                private set;
            }

            [UiTag("Logo")]
            public IMgImage Logo
            {
                get;
                private set;
            }

            [UiTag("ProfileHeaderPanel")]
            public IMgControl ProfileHeaderPanel
            {
                get;
                private set;
            }

            [UiTag("Sidebar")]
            public IMgControl SidebarRoot
            {
                get;
                private set;
            }

            /// <summary>
            /// Two sidebar layouts live in the same view, which is why Projects and Settings have
            /// both a regular and a TwoButton set of widgets.
            /// </summary>
            [UiTag("TwoButtonSidebar")]
            public IMgControl TwoButtonSidebarRoot
            {
                get;
                private set;
            }

            [UiTag("FourButtonSidebar")]
            public IMgControl FourButtonSidebarRoot
            {
                get;
                private set;
            }

            [UiTag("IconSelectedColor")]
            public Color IconSelectedColor
            {
                get;
                private set;
            }

            [UiTag("IconUnselectedColor")]
            public Color IconUnselectedColor
            {
                get;
                private set;
            }

            [UiTag("ProjectsButton")]
            public IMgButton ProjectsButton
            {
                get;
                private set;
            }

            [UiTag("ProjectsButtonHighlight")]
            public IMgImage ProjectsButtonHighlight
            {
                get;
                private set;
            }

            [UiTag("ProjectsIcon")]
            public IMgImage ProjectsIcon
            {
                get;
                private set;
            }

            [UiTag("InvitesButton")]
            public IMgButton InvitesButton
            {
                get;
                private set;
            }

            [UiTag("InvitesButtonHighlight")]
            public IMgImage InvitesButtonHighlight
            {
                get;
                private set;
            }

            [UiTag("InvitesIcon")]
            public IMgImage InvitesIcon
            {
                get;
                private set;
            }

            [UiTag("InvitesNumberPanel")]
            public IMgControl InvitesNumberPanel
            {
                get;
                private set;
            }

            [UiTag("SettingsButton")]
            public IMgButton SettingsButton
            {
                get;
                private set;
            }

            [UiTag("SettingsButtonHighlight")]
            public IMgImage SettingsButtonHighlight
            {
                get;
                private set;
            }

            [UiTag("SettingsIcon")]
            public IMgImage SettingsIcon
            {
                get;
                private set;
            }

            [UiTag("AvatarSettingsButton")]
            public IMgButton AvatarSettingsButton
            {
                get;
                private set;
            }

            [UiTag("AvatarSettingsButtonHighlight")]
            public IMgImage AvatarSettingsButtonHighlight
            {
                get;
                private set;
            }

            [UiTag("AvatarSettingsIcon")]
            public IMgImage AvatarSettingsIcon
            {
                get;
                private set;
            }

            [UiTag("SubMenuClickBlocker")]
            public IMgControl SubMenuClickBlocker
            {
                get;
                private set;
            }

            [UiTag("ExitButton")]
            public IMgControl ExitButton
            {
                get;
                private set;
            }

            [UiTag("ProjectsButton")]
            public IMgButton TwoButtonProjectsButton
            {
                get;
                private set;
            }

            [UiTag("TwoButtonProjectsButtonHighlight")]
            public IMgImage TwoButtonProjectsButtonHighlight
            {
                get;
                private set;
            }

            [UiTag("TwoButtonProjectsIcon")]
            public IMgImage TwoButtonProjectsIcon
            {
                get;
                private set;
            }

            [UiTag("TwoButtonSettingsButton")]
            public IMgButton TwoButtonSettingsButton
            {
                get;
                private set;
            }

            [UiTag("TwoButtonSettingsButtonHighlight")]
            public IMgImage TwoButtonSettingsButtonHighlight
            {
                get;
                private set;
            }

            [UiTag("TwoButtonSettingsIcon")]
            public IMgImage TwoButtonSettingsIcon
            {
                get;
                private set;
            }

            /// <summary>
            /// IconColor and DisabledIconColor are used for the multiplayer enabled state, while
            /// IconSelectedColor and IconUnselectedColor are used for selection.
            /// </summary>
            [UiTag("IconColor")]
            public Color IconColor
            {
                get;
                private set;
            }

            [UiTag("DisabledIconColor")]
            public Color DisabledIconColor
            {
                get;
                private set;
            }

            [UiTag("VisibleSize")]
            public IMgControl VisibleSizePanel
            {
                get;
                private set;
            }
        }

        /// <summary>
        /// Only its static ProfileDropdownBottomPadding is used in this file; the dropdown itself
        /// works through the ProfileHeaderView instance in ProfilePanel.
        /// </summary>
        public class ProfileView
        {
            /// <summary>
            /// Extra height added below the last dropdown entry when sizing the dropdown background
            /// in PositionDropdownControls; it is a mutable static, so a change affects every
            /// instance.
            /// </summary>
            public static float ProfileDropdownBottomPadding = 38;

            [UiTagRoot]
            public IMgControl Root
            {
                get;
                set;
            }

            public IMgImage ProfileImage
            {
                get;
                private set;
            }

            public IMgText DefaultProfileText
            {
                get;
                private set;
            }

            public IMgButton ProfileOptionsButton
            {
                get;
                private set;
            }

            [UiTagRoot]
            public Transform ProfileOptionsListParent
            {
                get;
                private set;
            }

            public IMgControl ProfileOptionsList
            {
                get;
                private set;
            }

            public IMgButton TaskQueueButton
            {
                get;
                private set;
            }

            public Sprite SignoutSprite
            {
                get;
                private set;
            }

            public Sprite OfflineSprite
            {
                get;
                private set;
            }

            public IMgText UserNameBigText
            {
                get;
                private set;
            }

            public IMgText UserNameText
            {
                get;
                private set;
            }

            public IMgText UserIdText
            {
                get;
                private set;
            }

            public IMgText UserProfileImageText
            {
                get;
                private set;
            }

            public IMgImage UserProfileImage
            {
                get;
                private set;
            }

            public IMgControl UserInfo
            {
                get;
                private set;
            }

            public IMgButton OfflineButton
            {
                get;
                private set;
            }

            public IMgImage OfflineIcon
            {
                get;
                private set;
            }

            public IMgText OfflineText
            {
                get;
                private set;
            }

            public IMgButton SignoutButton
            {
                get;
                private set;
            }

            public IMgImage SignoutIcon
            {
                get;
                private set;
            }

            public IMgText SignoutText
            {
                get;
                private set;
            }

            public IMgButton UpdateButton
            {
                get;
                private set;
            }

            public IMgButton SettingsButton
            {
                get;
                private set;
            }

            public IMgImage BackgroundImage
            {
                get;
                private set;
            }

            public IMgText VersionInfoText
            {
                get;
                private set;
            }
        }

        /// <summary>
        /// Zenject factory; Create is given the root RectTransform that the constructor receives as
        /// rootTransform.
        /// </summary>
        public class Factory : PlaceholderFactory<RectTransform, NavigationBarView>
        {
        }
    }
}
