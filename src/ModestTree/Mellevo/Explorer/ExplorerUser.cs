/*
 * Tracks one remote user as a set of reactive values for UI and avatar code to observe. Incoming
 * player states, connection events and moderation commands update these values. Each connection
 * change starts a profile fetch, cancelling any earlier one, and resets the avatar pose. When the
 * fetch finishes it fills in the display name, avatar type and colors. AvatarData keeps the pose
 * and appearance, and it publishes itself on one stream whenever any pose value changes.
 */
using System;
using BestHTTP.WebSocket;
using ModestTree.Util;
using ModestTree.Common;
using UniRx;
using UnityEngine;

namespace ModestTree.Mellevo.Explorer
{
    /// <summary>
    /// Subscriptions added with AddTo(this) are released by the base Dispose.
    /// </summary>
    public class ExplorerUser : DisposableCollectorBase
    {
        private readonly ExplorerClient _explorerClient;
        private readonly AsyncProcessor _asyncProcessor;
        private readonly PortalHelper _portalHelper;
        private readonly string _userId;
        private readonly AvatarData _avatar;
        /// <summary>
        /// Holds the user id until a profile fetch replaces it with the profile name.
        /// </summary>
        private readonly ReactiveProperty<string> _username = new ReactiveProperty<string>();
        private readonly ReactiveProperty<bool> _isConnected = new ReactiveProperty<bool>();
        /// <summary>
        /// Starts true; only UserKicked sets it false and UserInvited sets it back.
        /// </summary>
        private readonly ReactiveProperty<bool> _isInvited = new ReactiveProperty<bool>(true);
        private readonly ReactiveProperty<bool> _isMuted = new ReactiveProperty<bool>();
        private readonly ReadOnlyReactiveProperty<bool> _isPresenter;
        /// <summary>
        /// Token of the latest profile fetch; it is replaced on each connection change so only the
        /// newest fetch may write its result.
        /// </summary>
        private System.Threading.CancellationTokenSource _updateUserProfileToken = null;
        private bool _isAnon = false;
        public string UserId { get { return _userId; } }
        public AvatarData Avatar { get { return _avatar; } }
        public IReadOnlyReactiveProperty<string> Username { get { return _username; } }
        public IReadOnlyReactiveProperty<bool> IsConnected { get { return _isConnected; } }
        public IReadOnlyReactiveProperty<bool> IsPresenter { get { return _isPresenter; } }
        public IReadOnlyReactiveProperty<bool> IsInvited { get { return _isInvited; } }
        public IReadOnlyReactiveProperty<bool> IsMuted { get { return _isMuted; } }
        public bool IsAnon { get { return _isAnon; } set { _isAnon = value; } }
        public ExplorerUser(
            ExplorerClient explorerClient,
            AsyncProcessor asyncProcessor,
            PortalHelper portalHelper,
            string userId)
        {
            _explorerClient = explorerClient;
            _asyncProcessor = asyncProcessor;
            _portalHelper = portalHelper;
            _userId = userId;
            _username.Value = _userId;
            _avatar = new AvatarData();
            // Every connection change reaches OnIsConnectedChanged, which restarts the profile
            // fetch and resets the avatar pose.
            _isConnected.Subscribe(OnIsConnectedChanged).AddTo(this);
            // True while the client's current presenter id equals this user's id, for example
            // presenter "a" and user "a"; it recomputes whenever Presenter changes.
            _isPresenter = _explorerClient.Presenter
                .Select(cur => cur == _userId)
                .ToReadOnlyReactiveProperty();
        }
        public override void Dispose()
        {
            // Cancelling makes a fetch still in flight drop its result at the
            // ThrowIfCancellationRequested check instead of writing to this disposed user.
            _updateUserProfileToken?.Cancel();
            base.Dispose();
        }
        public void UpdatePlayerState(PlayerState playerState)
        {
            // Connection is set before the pose. If the change triggers OnIsConnectedChanged, its
            // Reset runs first and the pose applied next is kept.
            _isConnected.Value = playerState.IsConnected;
            _avatar.ApplyState(playerState);
        }
        public void UserConnected()
        {
            _isConnected.Value = true;
        }
        public void UserDisconnected()
        {
            _isConnected.Value = false;
        }
        public void SetMute(bool mute)
        {
            _isMuted.Value = mute;
        }
        public void UserInvited()
        {
            _isInvited.Value = true;
        }
        /// <summary>
        /// A kick also clears the mute flag, so a kicked user is never left muted.
        /// </summary>
        public void UserKicked()
        {
            _isInvited.Value = false;
            _isMuted.Value = false;
        }
        private void OnIsConnectedChanged()
        {
            // Cancels the previous fetch before starting a new one, so an older, slower reply
            // cannot overwrite a newer profile.
            _updateUserProfileToken?.Cancel();
            _updateUserProfileToken = new System.Threading.CancellationTokenSource();
            _asyncProcessor.Process(UpdateUserProfile(_updateUserProfileToken.Token));
            // Returns the pose to neutral; the next player state will fill it again.
            _avatar.Reset();
        }
        /// <summary>
        /// Awaits the portal profile, then applies the name and five avatar colors. A null profile
        /// is turned into an exception and logged as an error, and a cancelled fetch is only
        /// traced. No exception leaves this method, and on failure the previous name and colors
        /// stay.
        /// </summary>
        private async System.Threading.Tasks.Task UpdateUserProfile(System.Threading.CancellationToken token)
        {
            try
            {
                // The token is not passed to GetUserProfile, so the request itself always runs to
                // completion; cancellation only decides whether its result is used.
                var profile = await _portalHelper.GetUserProfile(_userId);
                // Checked after the await, because the user may have reconnected or been disposed
                // while the request was pending.
                token.ThrowIfCancellationRequested();
                if (profile != null)
                {
                    _username.Value = profile.name;
                    var colors = profile.GetAvatarColors();
                    _avatar.ApplyApiData(profile.avatarName, colors.DroidEyesHumanAccessory, colors.DroidBodyHumanShirt, colors.DroidAccentHumanSuit, colors.HumanHair, colors.HumanSkin);
                }
                else
                {
                    // Caught by the general handler below and logged as "UpdateUserProfile:
                    // 'GetUserProfile failed.'".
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
        /// Holds pose values that are read directly and appearance values that are observed
        /// reactively. Pose consumers listen on PositionChangedStream rather than on each separate
        /// value.
        /// </summary>
        public class AvatarData : DisposableCollectorBase
        {
            private readonly ReactiveProperty<Vector3> _basePosition = new ReactiveProperty<Vector3>();
            private readonly ReactiveProperty<Quaternion> _baseRotation = new ReactiveProperty<Quaternion>();
            private readonly ReactiveProperty<Vector3> _leftHandPosition = new ReactiveProperty<Vector3>();
            private readonly ReactiveProperty<Quaternion> _leftHandRotation = new ReactiveProperty<Quaternion>();
            private readonly ReactiveProperty<Vector3> _rightHandPosition = new ReactiveProperty<Vector3>();
            private readonly ReactiveProperty<Quaternion> _rightHandRotation = new ReactiveProperty<Quaternion>();
            private readonly ReactiveProperty<bool> _leftHandEnabled = new ReactiveProperty<bool>();
            private readonly ReactiveProperty<bool> _rightHandEnabled = new ReactiveProperty<bool>();
            private readonly ReactiveProperty<Vector3> _baseScale = new ReactiveProperty<Vector3>();
            private readonly ReactiveProperty<string> _avatarType = new ReactiveProperty<string>();
            private readonly ReactiveProperty<Color> _avatarColor1 = new ReactiveProperty<Color>();
            private readonly ReactiveProperty<Color> _avatarColor2 = new ReactiveProperty<Color>();
            private readonly ReactiveProperty<Color> _avatarColor3 = new ReactiveProperty<Color>();
            private readonly ReactiveProperty<Color> _avatarColor4 = new ReactiveProperty<Color>();
            private readonly ReactiveProperty<Color> _avatarColor5 = new ReactiveProperty<Color>();
            /// <summary>
            /// Emits this AvatarData itself, so subscribers read the whole current pose at once.
            /// </summary>
            private readonly Subject<AvatarData> _positionChangedStream = new Subject<AvatarData>();
            public Vector3 BasePosition { get { return _basePosition.Value; } }
            public Quaternion BaseRotation { get { return _baseRotation.Value; } }
            public Vector3 LeftHandPosition { get { return _leftHandPosition.Value; } }
            public Quaternion LeftHandRotation { get { return _leftHandRotation.Value; } }
            public Vector3 RightHandPosition { get { return _rightHandPosition.Value; } }
            public Quaternion RightHandRotation { get { return _rightHandRotation.Value; } }
            public bool LeftHandEnabled { get { return _leftHandEnabled.Value; } }
            public bool RightHandEnabled { get { return _rightHandEnabled.Value; } }
            public Vector3 BaseScale { get { return _baseScale.Value; } }
            public IReadOnlyReactiveProperty<Color> AvatarColor1 { get { return _avatarColor1; } }
            public IReadOnlyReactiveProperty<Color> AvatarColor2 { get { return _avatarColor2; } }
            public IReadOnlyReactiveProperty<Color> AvatarColor3 { get { return _avatarColor3; } }
            public IReadOnlyReactiveProperty<Color> AvatarColor4 { get { return _avatarColor4; } }
            public IReadOnlyReactiveProperty<Color> AvatarColor5 { get { return _avatarColor5; } }
            public IReadOnlyReactiveProperty<string> AvatarType { get { return _avatarType; } }
            public IObservableRx<AvatarData> PositionChangedStream { get { return _positionChangedStream; } }
            public AvatarData()
            {
                // Merges only the seven position, rotation and scale streams. Changes to the
                // hand-enabled flags or to appearance do not fire PositionChangedStream, and one
                // ApplyState that changes several values can fire it several times.
                ObservableEx
                    .ParameterlessMerge(
                        _basePosition.ChangedStream,
                        _baseRotation.ChangedStream,
                        _leftHandPosition.ChangedStream,
                        _leftHandRotation.ChangedStream,
                        _rightHandPosition.ChangedStream,
                        _rightHandRotation.ChangedStream,
                        _baseScale.ChangedStream)
                    .Subscribe(_ => { _positionChangedStream.OnNext(this); });
            }
            public override void Dispose()
            {
                // Completes the outgoing stream before the base class releases the collected
                // disposables.
                _positionChangedStream.Dispose();
                base.Dispose();
            }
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
                // The hand-enabled flags are set here but are not part of the merged change
                // stream.
                _baseScale.Value = playerState.BaseScale;
            }
            public void Reset()
            {
                // Neutral pose: zero positions, identity rotations and hands disabled.
                _basePosition.Value = Vector3.zero;
                _baseRotation.Value = Quaternion.identity;
                _leftHandPosition.Value = Vector3.zero;
                _leftHandRotation.Value = Quaternion.identity;
                _rightHandPosition.Value = Vector3.zero;
                _rightHandRotation.Value = Quaternion.identity;
                _leftHandEnabled.Value = false;
                _rightHandEnabled.Value = false;
                // Scale resets to one, not zero, so a reset avatar keeps its normal size.
                _baseScale.Value = Vector3.one;
            }
            /// <summary>
            /// The five colors arrive in the order given by the profile's color set in
            /// UpdateUserProfile.
            /// </summary>
            public void ApplyApiData(string avatarType, Color color1, Color color2, Color color3, Color color4, Color color5)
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
        /// Create(userId) makes a user; the other constructor arguments are injected by the
        /// container.
        /// </summary>
        public class Factory : Zenject.PlaceholderFactory<string, ExplorerUser> { }
    }
}
