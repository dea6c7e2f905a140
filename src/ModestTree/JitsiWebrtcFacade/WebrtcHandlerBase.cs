/*
 * Abstract base for a WebRTC handler: it declares the payload classes passed through its signaling
 * callbacks, the delegate fields a host wires up, and the operations a subclass must implement.
 * Its only shared logic guards secondary peer setup. SecondaryPeerSetupCoroutine raises a flag
 * while the subclass's implementation runs, and AwaitPendingPeerSetup hands a predicate on that
 * flag to the injected AsyncProcessor. Injection must therefore run before AwaitPendingPeerSetup
 * is called, or _asyncProcessor is still null.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using ModestTree.Util;
using Zenject;

namespace ModestTree.JitsiWebrtcFacade
{
    public abstract class WebrtcHandlerBase
    {
        /// <summary>
        /// Payload of JingleSessionAcceptEvent, pairing both Jingle ids with the session ids and
        /// the SDP.
        /// </summary>
        public class JingleSessionAcceptParameters
        {
            public string RemoteJingleId;
            public string LocalJingleId;
            public string SessionId;
            public string sdp;
            public string bridgeSessionId;
        }

        /// <summary>
        /// Payload of SignalOutgoingDataPeerEvent and SignalIncomingDataPeer, keying an SDP by
        /// resource id.
        /// </summary>
        public class SignalDataPeerSdp
        {
            public string resourceId;
            public string sdp;
        }
        /// <summary>
        /// Payload of SendOutgoingDataPeerIceCandidate and IncomingDataPeerIceCandidateReceived,
        /// keying one candidate string by resource id.
        /// </summary>
        public class SignalDataPeerIceCandidate
        {
            public string resourceId;
            public string IceCandidateString;
        }

        /// <summary>
        /// Payload of JingleTransportInfoEvent, carrying ICE credentials, the DTLS fingerprint and
        /// candidate SDP for one session.
        /// </summary>
        public class JingleTransportInfo
        {
            public string SessionId;
            public string Ufrag;
            public string Pwd;
            public SdpParser.SdpFingerprint Fingerprint;
            public string LocalJingleId;
            public string RemoteJingleId;
            public string CandidateSdp;
        }

        /// <summary>
        /// These are plain delegate fields, so each stays null until assigned, and assigning with =
        /// replaces any earlier subscriber.
        /// </summary>
        public Action<string, byte[]> DataChannelMessage;
        public Action<string, UnityEngine.Texture> DoEndpointVideoStart;
        public Action<string> DoEndpointVideoEnd;
        public Action<string> DoEndpointAudioStart;
        public Action<string, UnityEngine.AudioSource> DoEndpointAudioSourceAdded;
        public Action<string> DoEndpointAudioEnd;
        public Action<string, bool> DoEndpointDataChannelStateChanged;
        public Action<JingleSessionAcceptParameters> JingleSessionAcceptEvent;

        public Action<string> RequestDataChannelRestart;
        public Action<SignalDataPeerSdp> SignalOutgoingDataPeerEvent;
        public Action<JingleTransportInfo> JingleTransportInfoEvent;
        public Action<SignalDataPeerIceCandidate> SendOutgoingDataPeerIceCandidate;
        public Action<SignalDataPeerIceCandidate> IncomingDataPeerIceCandidateReceived;
        public Action<SignalDataPeerSdp> SignalIncomingDataPeer;
        public string JidFirstPart;
        public abstract bool HasCameraStream { get; }
        public abstract bool HasAudioStream { get; }
        public abstract string SenderSessionId { get; }
        /// <summary>
        /// True only while SecondaryPeerSetupCoroutine is awaiting the subclass implementation;
        /// AwaitPendingPeerSetup polls it.
        /// </summary>
        protected bool _secondaryPeerSetupInProgress;
        public bool ColibriWebsocketClientReady = false;
        public string OfferSdp;
        public float PreferBatteryLife;
        public Dictionary<string, bool> PotentialDataPeers = new Dictionary<string, bool>();
        public readonly Dictionary<string, string> TrackIdToEndpointId = new Dictionary<string, string>();

        public IntVector2? DebugFixedSize;

        /// <summary>
        /// Set by Injection; AwaitPendingPeerSetup depends on it.
        /// </summary>
        AsyncProcessor _asyncProcessor;

        [Inject]
        public void Injection(AsyncProcessor asyncProcessor)
        {
            _asyncProcessor = asyncProcessor;
        }

        public abstract UnityEngine.RenderTextureFormat GetSupportedRenderTextureFormat(UnityEngine.Rendering.GraphicsDeviceType deviceType);
        public abstract bool TryReplaceAudioTrack(ModestTree.Common.IMicrophoneStreamSource audioSource);
        public abstract bool TryReplaceVideoTrack(UnityEngine.Texture texture);
        public abstract void SendRtcData(byte[] data);
        public abstract void SendRtcData(string resourceId, byte[] data);
        public abstract void SetupReceiverStream();
        public abstract void TearDownReceiverStream();
        public abstract void SetupAudioSource(ModestTree.Common.IMicrophoneStreamSource audioSource);
        public abstract void SetupCameraTexture(UnityEngine.Texture texture);
        public bool DisableDataChannels { get; set; }
        public abstract void TearDownWebrtc();
        public abstract void SetRtcIceConfiguration(SdpParser.RtcIceConfiguration configurationIn);
        public abstract void ClosePeerConnection();
        /// <summary>
        /// The assert rejects overlapping calls instead of letting two setups run at once. The flag
        /// is set before the first await, so a caller checking AwaitPendingPeerSetup immediately
        /// afterwards already sees setup pending. The finally block clears it even when the
        /// implementation throws, so waiters are not stuck.
        /// </summary>
        public async Task SecondaryPeerSetupCoroutine(string newSdp)
        {
            Assert.That(!_secondaryPeerSetupInProgress);

            try
            {
                _secondaryPeerSetupInProgress = true;
                await SecondaryPeerSetupCoroutineImpl(newSdp);
            }
            finally
            {
                _secondaryPeerSetupInProgress = false;
            }
        }
        public abstract void SetupDataPeers();
        public abstract void HandleColibriEndpointRequestDataChannelRestart(string resourceId);
        public abstract void HandleColibriEndpointLocalDataSdp(string resourceId, string sdp);
        public abstract void HandleColibriEndpointRemoteDataSdp(string resourceId, string sdp);
        public abstract void HandleColibriEndpointLocalIceCandidate(string resourceId, string candidate);
        public abstract void HandleColibriEndpointRemoteIceCandidate(string resourceId, string candidate);

        /// <summary>
        /// The predicate becomes true once no secondary setup is running, for example after
        /// SecondaryPeerSetupCoroutine's finally block has run.
        /// </summary>
        public Task AwaitPendingPeerSetup() => _asyncProcessor.ProcessAsync(() => !_secondaryPeerSetupInProgress);
        /// <summary>
        /// Called only through SecondaryPeerSetupCoroutine, so the in-progress flag is already set
        /// when this runs.
        /// </summary>
        protected abstract System.Threading.Tasks.Task SecondaryPeerSetupCoroutineImpl(string newSdp);

        public abstract void HandleXmppJingleTransportInfo(List<string> candidates);
        public abstract void HandleXmppJingleSessionInitiate(string sdp, string remoteJid, string localJid, string SessionId, string bridgeSessionId);
        public abstract bool TrySetVideoStreamTrackEnabled(string endpointId, bool enabled);
        public abstract void CloseTransceiversForIds(string[] ids);
    }

}
