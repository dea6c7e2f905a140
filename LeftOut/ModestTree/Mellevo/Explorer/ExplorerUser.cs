/*
 * Tracks one remote participant of the explorer session as a set of reactive properties that views
 * can observe. Connection state and avatar pose arrive through UpdatePlayerState. Kick and mute
 * commands arrive through the client's UserKicked and UserMuted events, which every instance hears
 * and filters by its own user id. Each change of the connected flag starts an asynchronous profile
 * fetch that fills in the display name and avatar colours and cancels any earlier fetch. The
 * presenter flag is derived from the client's presenter stream, and Dispose unhooks the events and
 * cancels the pending fetch.
 */
using System;
using System.Threading.Tasks;
using ModestTree.Mellevo;
using ModestTree.Util;
using UniRx;
using UnityEngine;
using Zenject;

namespace ModestTree.Mellevo.Explorer
{
    public class ExplorerUser : DisposableCollectorBase
    {
        private readonly AsyncProcessor _asyncProcessor;

        private readonly ExplorerClient _explorerClient;

        private readonly PortalHelper _portalHelper;

        /// <summary>
        /// Compared against the target of incoming commands and against the presenter stream, and
        /// used as the display name until a profile arrives.
        /// </summary>
        private readonly string _userId;

        private readonly AvatarData _avatar;

        /// <summary>
        /// True while the latest value of the client's presenter stream equals this user's id.
        /// </summary>
        private readonly ReadOnlyReactiveProperty<bool> _isPresenter;

        private readonly ReactiveProperty<string> _username
            = new ReactiveProperty<string>();

        private readonly ReactiveProperty<bool> _isConnected
            = new ReactiveProperty<bool>();

        private readonly ReactiveProperty<bool> _isKicked
            = new ReactiveProperty<bool>();

        private readonly ReactiveProperty<bool> _isSelfMuted
            = new ReactiveProperty<bool>();

        private readonly ReactiveProperty<bool> _isForceMuted
            = new ReactiveProperty<bool>();

        private readonly ReactiveProperty<bool> _isLocallyMuted
            = new ReactiveProperty<bool>();

        /// <summary>
        /// Belongs to the profile fetch most recently started; it is replaced on each connection
        /// change so that only the newest fetch may write its result.
        /// </summary>
        private System.Threading.CancellationTokenSource _updateUserProfileToken;

        public string UserId => _userId;

        public AvatarData Avatar => _avatar;

        public IReadOnlyReactiveProperty<string> Username => _username;

        public IReadOnlyReactiveProperty<bool> IsConnected
            => _isConnected;

        public IReadOnlyReactiveProperty<bool> IsPresenter
            => _isPresenter;

        public IReadOnlyReactiveProperty<bool> IsKicked
            => _isKicked;

        public IReadOnlyReactiveProperty<bool> IsSelfMuted
            => _isSelfMuted;

        public IReadOnlyReactiveProperty<bool> IsForceMuted
            => _isForceMuted;

        public IReadOnlyReactiveProperty<bool> IsLocallyMuted
            => _isLocallyMuted;

        public ExplorerUser(
            AsyncProcessor asyncProcessor, ExplorerClient explorerClient, PortalHelper portalHelper, string userId)
        {
            _asyncProcessor = asyncProcessor;
            _explorerClient = explorerClient;
            _portalHelper = portalHelper;

            _userId = userId;
            // The raw id is the name until a profile fetch succeeds, and it stays the name if
            // every fetch fails.
            _username.Value = _userId;

            _avatar = new AvatarData();

            // Each change of the connected flag runs OnIsConnectedChanged, which refreshes the
            // profile.
            _isConnected
                .Subscribe(OnIsConnectedChanged)
                .AddTo(this);

            // All ExplorerUser instances subscribe to the same client events, so each kick or mute
            // command reaches every instance, and each handler checks the id itself.
            _explorerClient.UserKicked += OnUserKicked;
            _explorerClient.UserMuted += OnUserMuted;

            // Maps each presenter id to a bool for this user: if the stream yields "alice", only
            // the instance whose id is "alice" reports true.
            _isPresenter = _explorerClient
                .PresenterStream
                .Select(cur => cur == _userId)
                .ToReadOnlyReactiveProperty();
        }

        public override void Dispose()
        {
            // Unhooks the handlers first so the client stops calling into this instance once it is
            // disposed.
            _explorerClient.UserKicked -= OnUserKicked;
            _explorerClient.UserMuted -= OnUserMuted;

            // A fetch still in flight is not aborted, but its result is dropped at the
            // cancellation check in UpdateUserProfile.
            _updateUserProfileToken?.Cancel();

            base.Dispose();
        }

        /// <summary>
        /// Sets the connected flag before the pose, so a connection change can start a profile
        /// fetch before the avatar state is applied.
        /// </summary>
        public void UpdatePlayerState(PlayerState playerState)
        {
            _isConnected.Value = playerState.IsConnected;
            _avatar.ApplyState(playerState);
        }

        /// <summary>
        /// Only changes the local flag; nothing is sent to the client.
        /// </summary>
        public void LocallyMute(bool mute)
        {
            _isLocallyMuted.Value = mute;
        }

        public void SelfMute(bool mute)
        {
            _isSelfMuted.Value = mute;
        }

        public void ForceMute(bool mute)
        {
            _isForceMuted.Value = mute;
        }

        /// <summary>
        /// Marks this user kicked only when the command names this user's id. CommandComplete is
        /// still called on every invocation, whether the id matches or not.
        /// </summary>
        private void OnUserKicked(ExCommandMessage message)
        {
            if (message.Name == _userId)
            {
                _isKicked.Value = true;
            }

            _explorerClient.CommandComplete();
        }

        /// <summary>
        /// Name is the muted user and User is the one who issued the command. If they match, the
        /// user muted themselves, otherwise it is a forced mute. For example, User "bob" with Name
        /// "alice" and BooleanValue true sets alice's force-muted flag to true and leaves her
        /// self-muted flag alone.
        /// </summary>
        private void OnUserMuted(ExCommandMessage message)
        {
            if (message.Name == _userId)
            {
                if (message.User == _userId)
                {
                    _isSelfMuted.Value = message.BooleanValue;
                }
                else
                {
                    _isForceMuted.Value = message.BooleanValue;
                }
            }

            _explorerClient.CommandComplete();
        }

        /// <summary>
        /// Cancels the previous fetch before starting a new one, so quick connect and disconnect
        /// toggles cannot let an older, slower response overwrite a newer one.
        /// </summary>
        private void OnIsConnectedChanged()
        {
            _updateUserProfileToken?.Cancel();
            _updateUserProfileToken = new System.Threading.CancellationTokenSource();

            _asyncProcessor.Process(UpdateUserProfile(_updateUserProfileToken.Token));
        }

        /// <summary>
        /// The profile request itself is not given the token. After it returns, the token check
        /// decides whether the result is applied, so a fetch superseded by a newer one or cut off
        /// by Dispose writes nothing. A null profile is turned into an exception that the general
        /// handler logs, which leaves the name and avatar as they were. Cancellation is logged only
        /// at trace level.
        /// </summary>
        private async Task UpdateUserProfile(System.Threading.CancellationToken token)
        {
            try
            {
                var profile = await _portalHelper.GetUserProfile(_userId);

                token.ThrowIfCancellationRequested();

                if (profile != null)
                {
                    _username.Value = profile.name;

                    // The five profile colours fill AvatarColor1 to AvatarColor5 in the order they
                    // are passed here.
                    var colors = profile.GetAvatarColors();
                    _avatar.ApplyApiData(
                        profile.avatarName, colors.DroidEyesHumanAccessory, colors.DroidBodyHumanShirt,
                        colors.DroidAccentHumanSuit, colors.HumanHair, colors.HumanSkin);
                }
                else
                {
                    throw Assert.CreateException("GetUserProfile failed.");
                }
            }
            catch (OperationCanceledException ex)
            {
                Log.Trace("UpdateUserProfile cancelled: '{0}'", ex.Message);
            }
            catch (Exception ex)
            {
                Log.Error("UpdateUserProfile: '{0}'", ex.Message);
            }
        }

        /// <summary>
        /// Holds an avatar's pose, readable as plain values plus one merged change stream, and its
        /// appearance (type and five colours) as observable properties.
        /// </summary>
        public class AvatarData : DisposableCollectorBase
        {
            private readonly Subject<AvatarData> _positionChangedStream
                = new Subject<AvatarData>();

            private readonly ReactiveProperty<Vector3> _basePosition
                = new ReactiveProperty<Vector3>();

            private readonly ReactiveProperty<Quaternion> _baseRotation
                = new ReactiveProperty<Quaternion>();

            private readonly ReactiveProperty<Vector3> _leftHandPosition
                = new ReactiveProperty<Vector3>();

            private readonly ReactiveProperty<Quaternion> _leftHandRotation
                = new ReactiveProperty<Quaternion>();

            private readonly ReactiveProperty<Vector3> _rightHandPosition
                = new ReactiveProperty<Vector3>();

            private readonly ReactiveProperty<Quaternion> _rightHandRotation
                = new ReactiveProperty<Quaternion>();

            private readonly ReactiveProperty<bool> _leftHandEnabled
                = new ReactiveProperty<bool>();

            private readonly ReactiveProperty<bool> _rightHandEnabled
                = new ReactiveProperty<bool>();

            private readonly ReactiveProperty<string> _avatarType
                = new ReactiveProperty<string>();

            private readonly ReactiveProperty<Color> _avatarColor1
                = new ReactiveProperty<Color>();

            private readonly ReactiveProperty<Color> _avatarColor2
                = new ReactiveProperty<Color>();

            private readonly ReactiveProperty<Color> _avatarColor3
                = new ReactiveProperty<Color>();

            private readonly ReactiveProperty<Color> _avatarColor4
                = new ReactiveProperty<Color>();

            private readonly ReactiveProperty<Color> _avatarColor5
                = new ReactiveProperty<Color>();

            public Vector3 BasePosition => _basePosition.Value;

            public Quaternion BaseRotation => _baseRotation.Value;

            public Vector3 LeftHandPosition => _leftHandPosition.Value;

            public Quaternion LeftHandRotation => _leftHandRotation.Value;

            public Vector3 RightHandPosition => _rightHandPosition.Value;

            public Quaternion RightHandRotation => _rightHandRotation.Value;

            public bool LeftHandEnabled => _leftHandEnabled.Value;

            public bool RightHandEnabled => _rightHandEnabled.Value;

            public IReadOnlyReactiveProperty<Color> AvatarColor1 => _avatarColor1;

            public IReadOnlyReactiveProperty<Color> AvatarColor2 => _avatarColor2;

            public IReadOnlyReactiveProperty<Color> AvatarColor3 => _avatarColor3;

            public IReadOnlyReactiveProperty<Color> AvatarColor4 => _avatarColor4;

            public IReadOnlyReactiveProperty<Color> AvatarColor5 => _avatarColor5;

            public IReadOnlyReactiveProperty<string> AvatarType => _avatarType;

            public IObservableRx<AvatarData> PositionChangedStream => _positionChangedStream;

            public AvatarData()
            {
                // Merges the change streams of the six pose properties so that any change emits
                // this AvatarData. The two hand-enabled flags are not part of the merge, so
                // toggling only a hand emits nothing. One ApplyState call can emit several times,
                // once for each pose field whose change is reported.
                _basePosition
                    .ChangedStream
                    .ParameterlessMerge(
                        _baseRotation.ChangedStream,
                        _leftHandPosition.ChangedStream,
                        _leftHandRotation.ChangedStream,
                        _rightHandPosition.ChangedStream,
                        _rightHandRotation.ChangedStream)
                    .Subscribe(_ => _positionChangedStream.OnNext(this));
            }

            public override void Dispose()
            {
                // Disposes the subject before the base class disposes whatever it has collected.
                _positionChangedStream.Dispose();

                base.Dispose();
            }

            /// <summary>
            /// Copies every pose field and both hand flags from the snapshot. The connection flag
            /// and ids are left to the caller.
            /// </summary>
            public void ApplyState(PlayerState playerState)
            {
                _basePosition.Value = playerState.BasePosition;
                _baseRotation.Value = playerState.BaseRotation;
                _leftHandPosition.Value = playerState.LeftHandPosition;
                _leftHandRotation.Value = playerState.LeftHandRotation;
                _rightHandPosition.Value = playerState.RightHandPosition;
                _rightHandRotation.Value = playerState.RightHandRotation;
                _leftHandEnabled.Value = playerState.LeftHandEnabled;
                _rightHandEnabled.Value = playerState.RightHandEnabled;
            }

            /// <summary>
            /// The colour parameters are stored positionally, so callers must pass them in the slot
            /// order that views expect.
            /// </summary>
            public void ApplyApiData(
                string avatarType, Color color1, Color color2, Color color3, Color color4, Color color5)
            {
                _avatarType.Value = avatarType;
                _avatarColor1.Value = color1;
                _avatarColor2.Value = color2;
                _avatarColor3.Value = color3;
                _avatarColor4.Value = color4;
                _avatarColor5.Value = color5;
            }
        }

        /// <summary>
        /// Zenject placeholder factory: the string given to Create becomes the userId argument, and
        /// the container supplies the other constructor arguments.
        /// </summary>
        public class Factory : PlaceholderFactory<string, ExplorerUser>
        {
        }
    }
}
