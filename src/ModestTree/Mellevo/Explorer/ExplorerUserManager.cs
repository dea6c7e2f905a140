/*
 * Keeps one ExplorerUser per user id in a reactive dictionary that others can observe. Users are
 * created lazily the first time any message names them. Full state messages update the pose of
 * every listed player, user messages update the anon and connection flags, and invite, kick and
 * mute commands are applied and then acknowledged. Initialize must run before messages can arrive,
 * and a client disconnect empties the dictionary.
 */
using BestHTTP.WebSocket;
using ModestTree.Util;
using System.Collections.Generic;
using UniRx;
using UnityEngine;
using Zenject;

namespace ModestTree.Mellevo.Explorer
{
    public class ExplorerUserManager : DisposableCollectorBase, IInitializable
    {
        private readonly ExplorerUser.Factory _explorerUserFactory;
        private readonly ExplorerClient _explorerClient;
        private readonly ReactiveDictionary<string, ExplorerUser> _userDictionary =
            new ReactiveDictionary<string, ExplorerUser>();
        public IReadOnlyReactiveDictionary<string, ExplorerUser> UserDictionary { get { return _userDictionary; } }
        public IEnumerable<string> UserIds { get { return _userDictionary.Keys; } }
        public ExplorerUserManager(
            ExplorerUser.Factory explorerUserFactory,
            ExplorerClient explorerClient)
        {
            _explorerUserFactory = explorerUserFactory;
            _explorerClient = explorerClient;
        }
        /// <summary>
        /// Sets up every subscription; until it runs, no messages or commands reach the users.
        /// </summary>
        public void Initialize()
        {
            _explorerClient.OnFullStateMessageReceivedStream
                .Subscribe(OnFullStateReceived)
                .AddTo(this);
            _explorerClient.OnUserMessageReceivedStream
                .Subscribe(OnUserMessageReceived)
                .AddTo(this);
            _explorerClient.IsConnected
                .Subscribe(OnConnected)
                .AddTo(this);
            // Dispose removes these same method groups, which match because they are bound to this
            // instance.
            _explorerClient.SubscribeToCommand(CommandTypes.InviteUser, OnUserInvited);
            _explorerClient.SubscribeToCommand(CommandTypes.KickUser, OnUserKicked);
            _explorerClient.SubscribeToCommand(CommandTypes.MuteUser, OnUserMuted);
        }
        public override void Dispose()
        {
            _explorerClient.UnsubscribeFromCommand(CommandTypes.InviteUser, OnUserInvited);
            _explorerClient.UnsubscribeFromCommand(CommandTypes.KickUser, OnUserKicked);
            _explorerClient.UnsubscribeFromCommand(CommandTypes.MuteUser, OnUserMuted);
            base.Dispose();
        }
        private void OnConnected(bool connected)
        {
            // On disconnect all users are dropped; after reconnecting, they are rebuilt from new
            // messages.
            if (!connected)
            {
                _userDictionary.Clear();
            }
        }
        private void OnFullStateReceived(FullStateMessage message)
        {
            // Users missing from the message are left unchanged, not removed.
            foreach (var playerState in message.Players)
            {
                GetOrCreateUser(playerState.UserId).UpdatePlayerState(playerState);
            }
        }
        private void OnUserMessageReceived(UserMessage message)
        {
            var user = GetOrCreateUser(message.UserId);
            // Each nullable field is applied only when present. For example, IsAnon null and
            // IsConnected false only marks the user disconnected.
            if (message.IsAnon.HasValue)
            {
                user.IsAnon = message.IsAnon.Value;
            }
            if (message.IsConnected.HasValue)
            {
                if (message.IsConnected.Value)
                {
                    user.UserConnected();
                }
                else
                {
                    user.UserDisconnected();
                }
            }
        }
        private void OnUserInvited(CommandMessage message)
        {
            // The command's Name carries the user id. CommandComplete acknowledges each command
            // after it has been applied.
            GetOrCreateUser(message.Name).UserInvited();
            _explorerClient.CommandComplete();
        }
        private void OnUserKicked(CommandMessage message)
        {
            GetOrCreateUser(message.Name).UserKicked();
            _explorerClient.CommandComplete();
        }
        private void OnUserMuted(CommandMessage message)
        {
            GetOrCreateUser(message.Name).SetMute(message.BooleanValue);
            _explorerClient.CommandComplete();
        }
        /// <summary>
        /// Looks the id up first, so a repeated id reuses the same user and no duplicate key is
        /// ever added. Adding a new entry notifies dictionary observers.
        /// </summary>
        private ExplorerUser GetOrCreateUser(string userId)
        {
            ExplorerUser user;
            if (!_userDictionary.TryGetValue(userId, out user))
            {
                user = _explorerUserFactory.Create(userId);
                _userDictionary.Add(userId, user);
            }
            return user;
        }
    }
}
