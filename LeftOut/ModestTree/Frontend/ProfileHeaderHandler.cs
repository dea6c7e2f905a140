/*
 * Builds and drives a profile header made of a dropdown of action buttons, user name and email
 * lines, a letter avatar and a notification list panel. CreateView must run first: it builds both
 * views from their factories under one root, starts with the header hidden and both panels closed,
 * and routes button presses into the handlers. ShowDropdownControls then picks the visible
 * buttons, sets their labels and icons, and stacks them through PositionDropdownControls, which
 * also sizes the background. Each press closes panels as needed and emits on one of the public
 * streams for outside subscribers. Dispose tears down the subscriptions and both view roots.
 */
using System;
using System.Collections.Generic;
using ModestTree.Dalrelor;
using ModestTree.Util;
using UnityEngine;
using Zenject;
using ModestTree.UnityUtil;
using UniRx;
using ModestTree;
using ModestTree.Common;
using ModestTree.Frontend.Util;

namespace ModestTree.Frontend
{
    public class ProfileHeaderHandler : IDisposable
    {
        /// <summary>
        /// Zenject picks between the two factories by injection id: this one builds the header
        /// view, the other builds the sprite holder.
        /// </summary>
        readonly IUiFactory _uiFactory;
        readonly IUiFactory _spritesUiFactory;
        readonly ProductSceneSettings _sceneSettings;
        View _view;
        SpritesView _spritesView;

        /// <summary>
        /// Each button press pushes a value into one of these subjects, and they are exposed as
        /// read-only streams below.
        /// </summary>
        readonly Subject _signoutStream = new Subject();
        readonly Subject _viewProfileStream = new Subject();
        readonly Subject _notificationsClickedStream = new Subject();
        readonly Subject _offlineModeStream = new Subject();
        readonly Subject<bool> _profileClickedStream = new Subject<bool>();
        /// <summary>
        /// Set to true once CreateView has finished wiring the view.
        /// </summary>
        readonly ReactiveProperty<bool> _uiInitializedStream = new ReactiveProperty<bool>();

        /// <summary>
        /// Collects every button subscription made in CreateView so that Dispose detaches them
        /// together.
        /// </summary>
        readonly CompositeDisposable _disposables = new CompositeDisposable();

        /// <summary>
        /// Controls that PositionDropdownControls stacks, in top-to-bottom order; it is replaced on
        /// each ShowDropdownControls call and must not be empty when positioned.
        /// </summary>
        List<ProfileDropdownItem> _controls = new List<ProfileDropdownItem>();

        /// <summary>
        /// Extra height added below the stacked buttons when the background is sized.
        /// </summary>
        float _profileDropdownBottomPadding = 38;

        /// <summary>
        /// Only stores the dependencies; no UI exists until CreateView is called.
        /// </summary>
        public ProfileHeaderHandler(
            [Inject(Id = "ProfileHeader")]
            IUiFactory uiFactory,
            [Inject(Id = "ProfileDropdownSprites")]
            IUiFactory spritesUiFactory,
            ProductSceneSettings sceneSettings)
        {
            _uiFactory = uiFactory;
            _spritesUiFactory = spritesUiFactory;
            _sceneSettings = sceneSettings;
        }        

        /// <summary>
        /// Pairs a dropdown control with whether it is shown; a hidden one is deactivated and takes
        /// no vertical space in the stack.
        /// </summary>
        public class ProfileDropdownItem
        {
            public IMgControl Control { get; private set; }
            public bool ShowControl { get; private set; }

            public ProfileDropdownItem(IMgControl control, bool showControl)
            {
                Control = control;
                ShowControl = showControl;
            }
        }

        /// <summary>
        /// Selects which buttons, labels and icons ShowDropdownControls sets up.
        /// </summary>
        public enum ProfileDropDownControls
        {           
            ProjectsScreenControls,
            ProjectsScreenControlsNoOfflineButton,
            OfflineModeScreenControls,            
            LoginLaterScreenControls
        }

        public IObservableRx<Unit> ViewProfileStream
        {
            get { return _viewProfileStream; }
        }

        public IObservableRx<Unit> OfflineModeStream
        {
            get{ return _offlineModeStream; }
        }

        public IObservableRx<Unit> SignoutStream
        {
            get { return _signoutStream; }
        }

        public IObservableRx<bool> ProfileClickedStream
        {
            get { return _profileClickedStream; }
        }

        public IObservableRx<Unit> NotificationsClickedStream
        {
            get { return _notificationsClickedStream; }
        }

        /// <summary>
        /// Uses activeInHierarchy, so this reads false whenever any parent is inactive, even if the
        /// list object itself is active.
        /// </summary>
        public bool ProfilePanelVisible
        {
            get { return _view.ProfileOptionsList.gameObject.activeInHierarchy; }
            set {_view.ProfileOptionsList.gameObject.SetActive(value); }
        }

        public bool NotificationPanelVisible
        {
            get { return _view.NotificationListPanel.gameObject.activeInHierarchy;}
        }

        /// <summary>
        /// Expects CreateView to have run, since both view roots are read here.
        /// </summary>
        public void Dispose()
        {
            _disposables.Dispose();
            UnityEngine.Object.Destroy((UnityEngine.Object)_view.RootPanel);
            UnityEngine.Object.Destroy((UnityEngine.Object)_spritesView.RootPanel);
        }
#region view
        /// <summary>
        /// Both registries are created under the same root; the header root is stretched to fill
        /// it.
        /// </summary>
        public void CreateView(RectTransform root)
        {
            var viewUiRegistry = _uiFactory.Create(root);
            var spritesUiRegistry = _spritesUiFactory.Create(root);

            _view = viewUiRegistry.CreateView<View>();
            _spritesView = spritesUiRegistry.CreateView<SpritesView>();

            _view.RootPanel.RectTransform.FillToParent();
            // The header stays hidden until ShowDropdownControls activates it.
            _view.RootPanel.gameObject.SetActive(false);

            // Starts with both the profile list and the notification panel closed.
            CloseOpenPanels();

            _view.NotificationList.ListLayout = MgListLayout.GridVertical;
            // The notification list lays out as a vertical grid with a fixed row count of 3.
            _view.NotificationList.FixedRowCount = 3;

            _view.Button1.Events.ControlPress.Subscribe(
                _ => OnViewProfileButtonPressed()).AddTo(_disposables);

            _view.Button2.Events.ControlPress.Subscribe(
                _ => OnOfflineButtonPressed()).AddTo(_disposables);

            _view.Button3.Events.ControlPress.Subscribe(
                _ => OnSignoutButtonPressed()).AddTo(_disposables);   

            _view.ProfileOptionsButton.Events.ControlPress.Subscribe(
                _ => OnProfileOptionClicked()).AddTo(_disposables); 

            _view.NotificationsButton.Events.ControlPress.Subscribe(
                _ => OnNotificationsButtonPressed()).AddTo(_disposables);

            // The notifications button starts hidden; nothing shown here turns it back on.
            _view.NotificationsButton.gameObject.SetActive(false);                      

            _uiInitializedStream.Value = true;

        }

        /// <summary>
        /// Does nothing before CreateView. A value not handled in the switch only makes the header
        /// visible.
        /// </summary>
        public void ShowDropdownControls(ProfileDropDownControls profileDropdownControls)
        {
            if (_view == null)
            {
                return;
            }
            _view.RootPanel.gameObject.SetActive(true);

            switch (profileDropdownControls)
            {
                case ProfileDropDownControls.ProjectsScreenControls:
                    {
                        // Button2 acts as the offline mode button, since its press goes to
                        // OnOfflineButtonPressed.
                        _view.Button2Text.Text = "Offline Mode";
                        _view.Button2Icon.Sprite = _spritesView.OfflineModeSprite;
                        _view.Button3Text.Text = "Sign out";
                        _view.Button3Icon.Sprite = _spritesView.SignoutSprite;

                        _controls = new List<ProfileDropdownItem>
                        {
                            new ProfileDropdownItem(_view.Button2, true),
                            new ProfileDropdownItem(_view.Button3, true)
                        };
                        // Positioning comes before hiding the other buttons; it only activates and
                        // places the controls in the list.
                        PositionDropdownControls();

                        _view.Button1.gameObject.SetActive(false);
                        _view.Button4.gameObject.SetActive(false);
                        return;
                    }
                case ProfileDropDownControls.ProjectsScreenControlsNoOfflineButton:
                    {
                        _view.Button3Text.Text = "Sign Out";
                        _view.Button3Icon.Sprite = _spritesView.SignoutSprite;

                        _controls = new List<ProfileDropdownItem>
                        {
                            new ProfileDropdownItem(_view.Button3, true)
                        };
                        PositionDropdownControls();

                        _view.Button1.gameObject.SetActive(false);
                        // Button2 must be hidden here as well, because with only Button3 in the
                        // list it would otherwise keep its state from an earlier call.
                        _view.Button2.gameObject.SetActive(false);
                        _view.Button4.gameObject.SetActive(false);
                        return;
                    }
                case ProfileDropDownControls.OfflineModeScreenControls:
                    {
                        // The label follows the current server setting, so the same button reads
                        // "Go Online" when already offline.
                        _view.Button2Text.Text = _sceneSettings.Server.OfflineMode ? "Go Online" : "Offline Mode"; 
                        _view.Button2Icon.Sprite = _spritesView.OfflineModeSprite;
                        _view.Button3Text.Text = "Sign out";
                        _view.Button3Icon.Sprite = _spritesView.SignoutSprite;

                        _controls = new List<ProfileDropdownItem>
                        {
                            new ProfileDropdownItem(_view.Button2, true),
                            new ProfileDropdownItem(_view.Button3, true)
                        };
                        PositionDropdownControls();

                        _view.Button1.gameObject.SetActive(false);                        
                        _view.Button4.gameObject.SetActive(false);
                        return;
                    }
                case ProfileDropDownControls.LoginLaterScreenControls:
                    {
                        // Same sign-out button and icon, only relabeled; pressing it still emits
                        // on the sign-out stream.
                        _view.Button3Text.Text = "Return to Login";
                        _view.Button3Icon.Sprite = _spritesView.SignoutSprite;

                        _controls = new List<ProfileDropdownItem>
                        {
                            new ProfileDropdownItem(_view.Button3, true)
                        };
                        PositionDropdownControls();

                        _view.Button1.gameObject.SetActive(false);
                        _view.Button2.gameObject.SetActive(false);
                        _view.Button4.gameObject.SetActive(false);
                        return;
                    }
            }            
        }

        /// <summary>
        /// Stacks the shown controls downward from the top, then sizes the background to fit them.
        /// </summary>
        void PositionDropdownControls()
        {
            float y = 0;
            // Takes the layout values of the first control once and reuses them for every control,
            // so all shown controls share its size and anchoring and differ only in vertical
            // offset.
            var controlLocals = _controls[0].Control.RectTransform.GetLocals();
            foreach (var profileDropdownControl in _controls)
            {
                var showControl = profileDropdownControl.ShowControl;
                profileDropdownControl.Control.gameObject.SetActive(showControl);
                if (showControl)
                {
                    controlLocals.AnchoredPosition.y = -y;
                    controlLocals.Pivot.y = 1;
                    // Example: with two shown controls 40 high, the first lands at 0 and the
                    // second at -40, and y ends at 80.
                    y += controlLocals.SizeDelta.y;
                    profileDropdownControl.Control.RectTransform.SetLocals(controlLocals);
                }
            }

            // Continuing the example with a UserInfo height of 60, the background height is 60 +
            // 80 + 38 = 178, anchored to the top.
            var finalHeight = _view.UserInfo.RectTransform.rect.height + y + _profileDropdownBottomPadding;
            _view.BackgroundImage.RectTransform.SetRect(VertAnchor.Top, VertEdge.Height, 0, finalHeight);

        }        

        /// <summary>
        /// A null argument flips the current state; true or false sets it directly.
        /// </summary>
        public void ToggleNotificationsPanel(bool ? show = null)
        {
            // Because visibility is read with activeInHierarchy, a toggle while a parent is
            // inactive always activates the panel.
            _view.NotificationListPanel.gameObject.SetActive(show ?? !NotificationPanelVisible);
        }

        public void ToggleProfilePanel(bool? show = null)
        {
            _view.ProfileOptionsList.gameObject.SetActive(show ?? !ProfilePanelVisible);
        }

        /// <summary>
        /// A null or empty email shows only the large name line; otherwise the smaller name and
        /// email lines are shown.
        /// </summary>
        public void InitializeAvatar(string username, string email)
        {
            if (string.IsNullOrEmpty(email))
            {
                _view.UserNameBigText.SetTextWithEllipsis(username);
                SetUserInfoWithEmailActive(false);
            }
            else
            {
                _view.UserNameText.SetTextWithEllipsis(username);
                _view.UserIdText.SetTextWithEllipsis(email);
                SetUserInfoWithEmailActive(true);
            }

            // The avatar letter is the first character of the username, so the username must not
            // be empty.
            SetProfilePicture(username[0]);     
        }

        /// <summary>
        /// Only a char argument has any effect; other values are ignored. Example: 'm' writes "M"
        /// to both the default and the user image letter texts.
        /// </summary>
        public void SetProfilePicture(object data)
        {
            if (data is char && _view.RootPanel != null)
            {
                var letter = ((char) data);
                var textLetter = Char.ToUpper(letter).ToString();
                _view.DefaultProfileText.Text = textLetter;
                _view.UserProfileImageText.Text = textLetter;
            }                      
        }

        /// <summary>
        /// Keeps the single large name line and the name-plus-email pair mutually exclusive.
        /// </summary>
        void SetUserInfoWithEmailActive(bool show)
        {
            _view.UserNameBigText.gameObject.SetActive(!show);
            _view.UserNameText.gameObject.SetActive(show);
            _view.UserIdText.gameObject.SetActive(show);      
        }

        public void CloseOpenPanels()
        {  
            ToggleProfilePanel(false);
            ToggleNotificationsPanel(false);
        }        

        /// <summary>
        /// Closes only the profile list; opening the notifications is left to subscribers of the
        /// stream.
        /// </summary>
        void OnNotificationsButtonPressed()
        {
            ToggleProfilePanel(false);
            _notificationsClickedStream.OnNext(Unit.Default);
        }

        /// <summary>
        /// Each dropdown action closes both panels before emitting, so the dropdown is gone when
        /// subscribers react.
        /// </summary>
        void OnViewProfileButtonPressed()
        {
            CloseOpenPanels();
            _viewProfileStream.OnNext(Unit.Default);
        }

        void OnOfflineButtonPressed()
        {
            CloseOpenPanels();
            _offlineModeStream.OnNext(Unit.Default);
        }

        void OnSignoutButtonPressed()
        {
            CloseOpenPanels();
            _signoutStream.OnNext(Unit.Default);
        }

        /// <summary>
        /// The notification panel is closed first, then the profile list flips, and its new
        /// visibility is emitted so subscribers receive the state after the toggle.
        /// </summary>
        void OnProfileOptionClicked()
        {
            ToggleNotificationsPanel(false);
            ToggleProfilePanel();
            _profileClickedStream.OnNext(_view.ProfileOptionsList.gameObject.activeInHierarchy);
        }

        /// <summary>
        /// Each property is bound to the UI element carrying the matching UiTag name when the
        /// registry creates this view.
        /// </summary>
        public class View
        {
            [UiTagRoot]
            public IMgControl RootPanel { get; set; }
            [UiTag("ProfileImage")]
            public IMgImage ProfileImage { get; private set; }
            [UiTag("DefaultProfileText")]
            public IMgText DefaultProfileText { get; private set; }
            [UiTag("ProfileOptionsButton")]
            public IMgButton ProfileOptionsButton { get; private set; }
            [UiTag("ProfileOptionsList")]
            public IMgControl ProfileOptionsList { get; private set; }

            [UiTag("NotificationButton")]
            public IMgButton NotificationsButton { get; private set; }
            [UiTag("NotificationCountPanel")]
            public IMgControl NotificationCountPanel { get; private set; }
            [UiTag("NotificationCountText")]
            public IMgText NotificationCountText { get; private set; }

            [UiTag("UserNameBig")]
            public IMgText UserNameBigText { get; private set; }
            [UiTag("UserName")]
            public IMgText UserNameText { get; private set; }
            [UiTag("UserId")]
            public IMgText UserIdText { get; private set; }
            [UiTag("UserImageLetter")]
            public IMgText  UserProfileImageText { get; private set; }
            [UiTag("UserImage")]
            public IMgImage UserProfileImage { get; private set; }
            [UiTag("UserInfo")]
            public IMgControl UserInfo { get; private set; }

            [UiTag("FullProfileOptions")]
            public IMgControl FullProfileOptions { get; private set; }

            #region options
            /// <summary>
            /// Button1 to Button4 are bound by the tag names shown here, whatever labels
            /// ShowDropdownControls later gives them.
            /// </summary>
            [UiTag("BackToLobbyButton")]
            public IMgButton Button1 { get; private set; }
            [UiTag("BackToLobbyIcon")]
            public IMgImage Button1Icon { get; private set; }
            [UiTag("BackToLobbyText")]
            public IMgText Button1Text { get; private set; }
            [UiTag("RefreshButton")]
            public IMgButton Button2 { get; private set; }
            [UiTag("RefreshTasksIcon")]
            public IMgImage Button2Icon { get; private set; }
            [UiTag("RefreshTasksText")]
            public IMgText Button2Text { get; private set; }
            [UiTag("SignOutButton")] 
            public IMgButton Button3 { get; private set; }
            [UiTag("SignoutIcon")]
            public IMgImage Button3Icon { get; private set; }
            [UiTag("SignoutText")]
            public IMgText Button3Text { get; private set; }            
            [UiTag("WebrtcSettingsButton")]
            public IMgButton Button4 { get; private set; }
            [UiTag("SettingsIcon")]
            public IMgImage Button4Icon { get; private set; }
            [UiTag("SettingsText")]
            public IMgText Button4Text { get; private set; }            
            #endregion

            [UiTag("Background")]
            public IMgImage BackgroundImage { get; private set; }

            [UiTag("NotificiationListPanel")]
            public IMgControl NotificationListPanel { get; private set; }
            [UiTag("NotificationList")]
            public IMgList NotificationList { get; private set; }
        }

        /// <summary>
        /// Holds the icon sprites that ShowDropdownControls assigns to the button icons, bound by
        /// tag name like the view.
        /// </summary>
        public class SpritesView
        {
            [UiTagRoot]
            public IMgControl RootPanel { get; set; }

            [UiTag("BackToLobbySprite")]
            public Sprite BackToLobbySprite { get; private set; }
            [UiTag("RefreshTasksSprite")]
            public Sprite RefreshTasksSprite { get; private set; }
            [UiTag("SignoutSprite")]
            public Sprite SignoutSprite{ get; private set; }
            [UiTag("SettingsSprite")]
            public Sprite SettingsSprite { get; private set; }
            [UiTag("ViewProfileSprite")]
            public Sprite ViewProfileSprite { get; private set; }
            [UiTag("OfflineModeSprite")]
            public Sprite OfflineModeSprite { get; private set; }
        }
    }
    #endregion

}
