/*
 * Publishes one boolean stream per session feature, driven by whether the local user is the
 * presenter of a connected session. Initialize creates the permission data and subscribes to the
 * client's presenter stream. If not connected, it sets offline defaults with everything on except
 * inviting, then pushes all flags out. While connected, each presenter emission grants every flag
 * to the presenter and revokes every flag from everyone else. A role change after the first
 * emission also fires a toast notification, and the flags are republished. UpdatePermissions is
 * the only place the streams receive values.
 */
using System;
using ModestTree.Common;
using ModestTree.DorriZa;
using ModestTree.Xapi;
using UniRx;
using UnityEngine;
using Zenject;

namespace ModestTree.Mellevo.Explorer
{
    public class PermissionsManager : DisposableCollectorBase, IInitializable
    {
        private readonly ExplorerClient _client;
        private readonly SignalBus _signalBus;

        /// <summary>
        /// Each stream starts true, so subscribers see features enabled until Initialize publishes;
        /// a BehaviorSubject hands its latest value to every new subscriber at once.
        /// </summary>
        private readonly BehaviorSubject<bool> _drawingEnabledStream = new BehaviorSubject<bool>(true);
        private readonly BehaviorSubject<bool> _changeStatesEnabledStream = new BehaviorSubject<bool>(true);
        private readonly BehaviorSubject<bool> _showStateContentEnabledStream = new BehaviorSubject<bool>(true);
        private readonly BehaviorSubject<bool> _playAnimationsEnabledStream = new BehaviorSubject<bool>(true);
        private readonly BehaviorSubject<bool> _changePresenterEnabledStream = new BehaviorSubject<bool>(true);
        private readonly BehaviorSubject<bool> _kickUserEnabledStream = new BehaviorSubject<bool>(true);
        private readonly BehaviorSubject<bool> _muteUserEnabledStream = new BehaviorSubject<bool>(true);
        private readonly BehaviorSubject<bool> _inviteCancelInviteEnabledStream = new BehaviorSubject<bool>(true);
        private readonly BehaviorSubject<bool> _changeLessonEnabledStream = new BehaviorSubject<bool>(true);
        private readonly BehaviorSubject<bool> _sceneObjectInteractionEnabledStream = new BehaviorSubject<bool>(true);

        /// <summary>
        /// Stays null until Initialize; CurrentPermissions returns this same object, so a reader
        /// sees later writes to it.
        /// </summary>
        private PermissionData _currentPermissions;
        /// <summary>
        /// Null until the first connected presenter emission, which lets that first emission set a
        /// baseline without a toast.
        /// </summary>
        private bool? _wasPresenter;

        public PermissionData CurrentPermissions => _currentPermissions;

        public BehaviorSubject<bool> DrawingEnabledStream => _drawingEnabledStream;

        public BehaviorSubject<bool> ChangeStatesEnabledStream => _changeStatesEnabledStream;

        public BehaviorSubject<bool> ShowStateContentEnabledStream => _showStateContentEnabledStream;

        public BehaviorSubject<bool> PlayAnimationsEnabledStream => _playAnimationsEnabledStream;

        public BehaviorSubject<bool> ChangePresenterEnabledStream => _changePresenterEnabledStream;

        public BehaviorSubject<bool> KickUserEnabledStream => _kickUserEnabledStream;

        public BehaviorSubject<bool> MuteUserEnabledStream => _muteUserEnabledStream;

        public BehaviorSubject<bool> InviteCancelInviteEnabledStream => _inviteCancelInviteEnabledStream;

        public BehaviorSubject<bool> ChangeLessonEnabledStream => _changeLessonEnabledStream;

        public BehaviorSubject<bool> SceneObjectInteractionEnabledStream => _sceneObjectInteractionEnabledStream;

        public PermissionsManager(ExplorerClient client, SignalBus signalBus)
        {
            _client = client;
            _signalBus = signalBus;
        }

        public void Initialize()
        {
            _currentPermissions = new PermissionData();
            // Presenter emissions are ignored while offline, so this subscription cannot overwrite
            // the offline defaults set below.
            _client.Presenter.Subscribe(OnPresenterChanged).AddTo(this);
            if (!_client.IsConnected.Value)
            {
                //no multiplayer: everything on except inviting.
                _currentPermissions.DrawingEnabled = true;
                _currentPermissions.ChangeStatesEnabled = true;
                _currentPermissions.ShowStateContentEnabled = true;
                _currentPermissions.PlayAnimationsEnabled = true;
                _currentPermissions.ChangePresenterEnabled = true;
                _currentPermissions.KickUserEnabled = true;
                _currentPermissions.MuteUserEnabled = true;
                _currentPermissions.InviteCancelInviteEnabled = false;
                _currentPermissions.ChangeLessonEnabled = true;
                _currentPermissions.SceneObjectInteractionEnabled = true;
            }
            UpdatePermissions();
        }

        void OnPresenterChanged(string presenter)
        {
            if (!_client.IsConnected.Value)
                return;
            // A presenter string that does not equal UserId, including null, revokes all ten
            // flags.
            var isPresenter = presenter == _client.UserId;
            if (isPresenter)
            {
                _currentPermissions.DrawingEnabled = true;
                _currentPermissions.ChangeStatesEnabled = true;
                _currentPermissions.ShowStateContentEnabled = true;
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
                _currentPermissions.ChangeStatesEnabled = false;
                _currentPermissions.ShowStateContentEnabled = false;
                _currentPermissions.PlayAnimationsEnabled = false;
                _currentPermissions.ChangePresenterEnabled = false;
                _currentPermissions.KickUserEnabled = false;
                _currentPermissions.MuteUserEnabled = false;
                _currentPermissions.InviteCancelInviteEnabled = false;
                _currentPermissions.ChangeLessonEnabled = false;
                _currentPermissions.SceneObjectInteractionEnabled = false;
            }
            // Example: the first emission sets _wasPresenter to true silently; a later emission
            // naming another user finds true != false and shows "You are no longer the presenter".
            if (_wasPresenter.HasValue && _wasPresenter.Value != isPresenter)
            {
                // has changed presenters
                // send notification
                if (presenter == _client.UserId)
                {
                    PlayerNotificationSignal signal = new PlayerNotificationSignal(ToastHandler.Types.Success ,  "You are now the presenter", null);
                    // The cast selects the non-generic Fire overload, which dispatches by the
                    // signal's runtime type.
                    _signalBus.Fire((object)signal);
                }
                else 
                {
                    PlayerNotificationSignal signal = new PlayerNotificationSignal(ToastHandler.Types.Success, "You are no longer the presenter", null);
                    _signalBus.Fire((object)signal);
                }
            }
            // Recorded only after the comparison above, so the next emission compares against this
            // one.
            _wasPresenter = presenter == _client.UserId;
            UpdatePermissions();
        }

        /// <summary>
        /// Subjects emit on every OnNext even when the value is unchanged, so subscribers receive
        /// repeated values after each presenter emission.
        /// </summary>
        void UpdatePermissions()
        {
            _drawingEnabledStream.OnNext(_currentPermissions.DrawingEnabled);
            _changePresenterEnabledStream.OnNext(_currentPermissions.ChangePresenterEnabled);
            _changeStatesEnabledStream.OnNext(_currentPermissions.ChangeStatesEnabled);
            _showStateContentEnabledStream.OnNext(_currentPermissions.ShowStateContentEnabled);
            _playAnimationsEnabledStream.OnNext(_currentPermissions.PlayAnimationsEnabled);
            _kickUserEnabledStream.OnNext(_currentPermissions.KickUserEnabled);
            _muteUserEnabledStream.OnNext(_currentPermissions.MuteUserEnabled);
            _inviteCancelInviteEnabledStream.OnNext(_currentPermissions.InviteCancelInviteEnabled);
            _changeLessonEnabledStream.OnNext(_currentPermissions.ChangeLessonEnabled);
            _sceneObjectInteractionEnabledStream.OnNext(_currentPermissions.SceneObjectInteractionEnabled);
        }

    }
}
