using System;
using System.Collections.Generic;
using ModestTree.Common;
using ModestTree.JitsiWebrtcFacade;
using ModestTree.Mellevo;
using ModestTree.Util;
using UnityEngine;

namespace ModestTree.VoipClient
{
    /// <summary>
    /// Voice chat through a Jitsi room: the room is the channel, the user name the nickname and the
    /// password the room's. The microphone goes out only while talking (PushToTalkPressed, which
    /// the settings set for always-on too) and not muted; the room sees that as the audio mute in
    /// the presence. The handler sends the bound microphone's stream and plays each other user's
    /// audio on its own source; muting a user or deafening silences those sources here.
    /// </summary>
    public class UnityWebrtcVoipClient : IVoipClient, IDisposable
    {
        readonly JitsiFacade _jitsiFacade;
        readonly WebrtcHandlerBase _webrtcHandler;
        readonly IMicrophoneProvider _microphoneProvider;
        readonly AsyncProcessor _asyncProcessor;
        readonly Dictionary<string, AudioSource> _userAudioSources = new Dictionary<string, AudioSource>();
        readonly HashSet<string> _mutedUsers = new HashSet<string>();

        bool _pushToTalkPressed;
        bool _isMuted;
        bool _isDeafened;
        Action _reconnect;

        public UnityWebrtcVoipClient(JitsiFacade jitsiFacade, WebrtcHandlerBase webrtcHandler, IMicrophoneProvider microphoneProvider, AsyncProcessor asyncProcessor)
        {
            _jitsiFacade = jitsiFacade;
            _webrtcHandler = webrtcHandler;
            _microphoneProvider = microphoneProvider;
            _asyncProcessor = asyncProcessor;
            _jitsiFacade.Joined += () => Connected?.Invoke();
            _jitsiFacade.Left += () => Disconnected?.Invoke();
            webrtcHandler.DoEndpointAudioSourceAdded += OnUserAudioSourceAdded;
            webrtcHandler.DoEndpointAudioEnd += endpointId => _userAudioSources.Remove(UserOf(endpointId));
            ApplyMicrophoneMute();
        }

        public event Action Connected;
        public event Action Disconnected;
        public event Action<string> ConnectionError;

        public bool PushToTalkPressed
        {
            get { return _pushToTalkPressed; }
            set
            {
                _pushToTalkPressed = value;
                ApplyMicrophoneMute();
            }
        }

        public bool IsMuted
        {
            get { return _isMuted; }
        }

        public void Mute(bool mute)
        {
            _isMuted = mute;
            ApplyMicrophoneMute();
        }

        public void MuteUser(string username, bool mute)
        {
            if (mute)
            {
                _mutedUsers.Add(username);
            }
            else
            {
                _mutedUsers.Remove(username);
            }
            ApplySpeakerMute();
        }

        public void Deafen()
        {
            _isDeafened = true;
            ApplySpeakerMute();
        }

        public void Undeafen()
        {
            _isDeafened = false;
            ApplySpeakerMute();
        }

        public void Connect(string host, int port, string username, string password, string channel)
        {
            _reconnect = () => Connect(host, port, username, password, channel);
            var settings = JitsiSettings.Create(host, port);
            _webrtcHandler.SetupAudioSource(_microphoneProvider.Create(null, true, 1, 48000));
            _webrtcHandler.SetupReceiverStream();
            _asyncProcessor.Process(_jitsiFacade.Join(settings, channel, username, password),
                exceptionHandler: e => ConnectionError?.Invoke(e.Message));
        }

        public void Reconnect()
        {
            _reconnect?.Invoke();
        }

        public void Disconnect()
        {
            _jitsiFacade.Leave();
            _webrtcHandler.TearDownWebrtc();
            _userAudioSources.Clear();
        }

        public void Dispose()
        {
            Disconnect();
        }

        void ApplyMicrophoneMute()
        {
            _jitsiFacade.SetAudioMuted(_isMuted || !_pushToTalkPressed);
        }

        void OnUserAudioSourceAdded(string endpointId, AudioSource audioSource)
        {
            _userAudioSources[UserOf(endpointId)] = audioSource;
            ApplySpeakerMute();
        }

        /// <summary>
        /// The user name is the nickname that the user joined the room with.
        /// </summary>
        string UserOf(string endpointId)
        {
            return _jitsiFacade.Nicknames.TryGetValue(endpointId, out var nickname) ? nickname : endpointId;
        }

        void ApplySpeakerMute()
        {
            foreach (var userAudioSource in _userAudioSources)
            {
                userAudioSource.Value.mute = _isDeafened || _mutedUsers.Contains(userAudioSource.Key);
            }
        }
    }
}
