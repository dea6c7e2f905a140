/*
 * Holds the local user's permission flags and publishes each one through a BehaviorSubject<bool>.
 * Subscribers get the current value at once and every later value. Initialize creates the flags,
 * subscribes to the client's presenter stream (released on disposal through AddTo), grants offline
 * users everything except invite/cancel-invite, and publishes. While online, each presenter change
 * turns all flags on for the presenter and off for everyone else. It also posts a notice when the
 * local user's presenter status flips, then republishes every flag.
 */
using System;
using Zenject;
using UnityEngine;
using ModestTree.Util;
using ModestTree;
using IPlayer = Galmelia.Frontend.IPlayer;
using PlayerBase = Galmelia.ExplorerPlayer.PlayerBase;
using UniRx;
using UniRx.Triggers;

namespace ModestTree.Mellevo.Explorer
{
    public class PermissionsManager : DisposableCollectorBase, IInitializable
    {
        private readonly PlayerNotificationSignal _playerNotificationSignal;

        private readonly ExplorerClient _client;

        /// <summary>
        /// Every stream starts as true, so subscribers see true until the first publish.
        /// </summary>
        private readonly BehaviorSubject<bool> _drawingEnabledStream = new BehaviorSubject<bool>(true);
        private readonly BehaviorSubject<bool> _changeSlidesEnabledStream = new BehaviorSubject<bool>(true);
        private readonly BehaviorSubject<bool> _showSlideContentEnabledStream = new BehaviorSubject<bool>(true);
        private readonly BehaviorSubject<bool> _playAnimationsEnabledStream = new BehaviorSubject<bool>(true);
        private readonly BehaviorSubject<bool> _changePresenterEnabledStream = new BehaviorSubject<bool>(true);
        private readonly BehaviorSubject<bool> _kickUserEnabledStream = new BehaviorSubject<bool>(true);
        private readonly BehaviorSubject<bool> _muteUserEnabledStream = new BehaviorSubject<bool>(true);
        private readonly BehaviorSubject<bool> _inviteCancelInviteEnabledStream = new BehaviorSubject<bool>(true);
        private readonly BehaviorSubject<bool> _changeLessonEnabledStream = new BehaviorSubject<bool>(true);
        private readonly BehaviorSubject<bool> _sceneObjectInteractionEnabledStream = new BehaviorSubject<bool>(true);

        /// <summary>
        /// Created in Initialize. Its flags are written only in Initialize and OnPresenterChanged,
        /// and any outside change reaches the streams only on the next publish.
        /// </summary>
        private PermissionData _currentPermissions;
        /// <summary>
        /// Stays null until the first online presenter event, so that first event sets the state
        /// without posting a notice.
        /// </summary>
        private bool? _wasPresenter;

        public PermissionsManager(        
            PlayerNotificationSignal playerNotificationSignal,
            ExplorerClient client)
        {
            _playerNotificationSignal = playerNotificationSignal;
            _client = client;
        }

        public PermissionData CurrentPermissions
        {
            get
            {
                return _currentPermissions;
            }
        }

        public BehaviorSubject<bool> DrawingEnabledStream
        {
            get
            {
                return _drawingEnabledStream;
            }
        }
        public BehaviorSubject<bool> ChangeSlidesEnabledStream
        {
            get
            {
                return _changeSlidesEnabledStream;
            }
        }
        public BehaviorSubject<bool> ShowSlideContentEnabledStream
        {
            get
            {
                return _showSlideContentEnabledStream;
            }
        }
        public BehaviorSubject<bool> PlayAnimationsEnabledStream
        {
            get
            {
                return _playAnimationsEnabledStream;
            }
        }
        public BehaviorSubject<bool> ChangePresenterEnabledStream
        {
            get
            {
                return _changePresenterEnabledStream;
            }
        }
        public BehaviorSubject<bool> KickUserEnabledStream
        {
            get
            {
                return _kickUserEnabledStream;
            }
        }
        public BehaviorSubject<bool> MuteUserEnabledStream
        {
            get
            {
                return _muteUserEnabledStream;
            }
        }
        public BehaviorSubject<bool> InviteCancelInviteEnabledStream
        {
            get
            {
                return _inviteCancelInviteEnabledStream;
            }
        }
        public BehaviorSubject<bool> ChangeLessonEnabledStream
        {
            get
            {
                return _changeLessonEnabledStream;
            }
        }
        public BehaviorSubject<bool> SceneObjectInteractionEnabledStream
        {
            get
            {
                return _sceneObjectInteractionEnabledStream;
            }
        }

        public void Initialize()
        {
            _currentPermissions = new PermissionData();

            // While online, Initialize leaves the flags at PermissionData's defaults;
            // OnPresenterChanged sets them.
            _client.PresenterStream.Subscribe(OnPresenterChanged).AddTo(this);

            if (!_client.IsOnline)
            {
                _currentPermissions.DrawingEnabled = true;
                _currentPermissions.ChangeSlidesEnabled = true;
                _currentPermissions.ShowSlideContentEnabled = true;
                _currentPermissions.PlayAnimationsEnabled = true;
                _currentPermissions.ChangePresenterEnabled = true;
                _currentPermissions.KickUserEnabled = true;
                _currentPermissions.MuteUserEnabled = true;
                // Offline, invite/cancel-invite is the only permission left off.
                _currentPermissions.InviteCancelInviteEnabled = false;
                _currentPermissions.ChangeLessonEnabled = true;
                _currentPermissions.SceneObjectInteractionEnabled = true;
            }

            // Publishes in both cases, so every stream carries a value taken from the permission
            // object right after Initialize.
            UpdatePermisions();
        }

        void OnPresenterChanged(string presenter)
        {
            // Offline presenter events are ignored, so the offline grants from Initialize stay as
            // they are.
            if (!_client.IsOnline)
            {
                return;
            }

            bool isPresenter = presenter == _client.UserId;

            if (isPresenter)
            {
                _currentPermissions.DrawingEnabled = true;
                _currentPermissions.ChangeSlidesEnabled = true;
                _currentPermissions.ShowSlideContentEnabled = true;
                _currentPermissions.PlayAnimationsEnabled = true;
                _currentPermissions.ChangePresenterEnabled = true;
                _currentPermissions.KickUserEnabled = true;
                _currentPermissions.MuteUserEnabled = true;
                _currentPermissions.InviteCancelInviteEnabled = true;
                _currentPermissions.ChangeLessonEnabled = true;
                _currentPermissions.SceneObjectInteractionEnabled = true;
            }
            else
            {
                _currentPermissions.DrawingEnabled = false;
                _currentPermissions.ChangeSlidesEnabled = false;
                _currentPermissions.ShowSlideContentEnabled = false;
                _currentPermissions.PlayAnimationsEnabled = false;
                _currentPermissions.ChangePresenterEnabled = false;
                _currentPermissions.KickUserEnabled = false;
                _currentPermissions.MuteUserEnabled = false;
                _currentPermissions.InviteCancelInviteEnabled = false;
                _currentPermissions.ChangeLessonEnabled = false;
                _currentPermissions.SceneObjectInteractionEnabled = false;
            }

            // Example: a first event reporting not-presenter posts nothing. A later event making
            // the user presenter posts "You are now the presenter", and a repeat of the same
            // status posts nothing.
            if (_wasPresenter.HasValue && _wasPresenter.Value != isPresenter)
            {
                if (presenter == _client.UserId)
                {
                    _playerNotificationSignal.Fire("You are now the presenter");
                }
                else
                {
                    _playerNotificationSignal.Fire("You are no longer the presenter");
                }
            }

            _wasPresenter = presenter == _client.UserId;

            UpdatePermisions();
        }

        /// <summary>
        /// Every stream emits on each call, even when its value has not changed. Streams update one
        /// after another in this order, so a subscriber to one stream may read another that has not
        /// been updated yet.
        /// </summary>
        void UpdatePermisions()
        {
            _drawingEnabledStream.OnNext(_currentPermissions.DrawingEnabled);
            _changeSlidesEnabledStream.OnNext(_currentPermissions.ChangeSlidesEnabled);
            _changePresenterEnabledStream.OnNext(_currentPermissions.ChangePresenterEnabled);
            _showSlideContentEnabledStream.OnNext(_currentPermissions.ShowSlideContentEnabled);
            _playAnimationsEnabledStream.OnNext(_currentPermissions.PlayAnimationsEnabled);
            _kickUserEnabledStream.OnNext(_currentPermissions.KickUserEnabled);
            _muteUserEnabledStream.OnNext(_currentPermissions.MuteUserEnabled);
            _inviteCancelInviteEnabledStream.OnNext(_currentPermissions.InviteCancelInviteEnabled);
            _changeLessonEnabledStream.OnNext(_currentPermissions.ChangeLessonEnabled);
            _sceneObjectInteractionEnabledStream.OnNext(_currentPermissions.SceneObjectInteractionEnabled);
        }
    }
}
