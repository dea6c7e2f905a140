/*
 * Runs one Jingle media call and a set of per-endpoint data peer connections on Unity WebRTC. A
 * session-initiate builds a JinglePeerConnection and attaches a local video track and a microphone
 * track. The video track is fed by a command-buffer blit from the camera texture into an
 * even-sized RenderTexture. The Plan B offer is converted to Unified Plan and answered, and the
 * answer goes back out as a Plan B session-accept; remote tracks reach per-endpoint AudioSources
 * and video events through a receiver MediaStream. Data peers are separate RTCPeerConnections per
 * endpoint: outgoing ones offer, incoming ones answer, and both are kept in dictionaries keyed by
 * resource id. Each LateTick re-blits changed camera frames, and every 100 frames it samples
 * outbound RTP stats, which grow or shrink the sent video and swap in a new track.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ModestTree.Common;
using ModestTree.Util;
using UnityAsyncAwaitUtil;
using UnityEngine;
using UnityEngine.Rendering;
using Unity.WebRTC;
using Zenject;

namespace ModestTree.JitsiWebrtcFacade
{
    /// <summary>
    /// Zenject calls LateTick once per frame after the regular updates; the blit and the stats
    /// sampling both run there.
    /// </summary>
    public class UnityWebrtcHandler : WebrtcHandlerBase, ILateTickable, IInitializable
    {
        private readonly SdpParser _parser;
        private readonly AsyncProcessor _asyncProcessor;
        private readonly IInstantiator _instantiator;
        private readonly MicrophoneFilter _microphoneFilter;


        private const bool DebugJitsiBugFix = false;

        // This channel is specifically for Modesttree SteamVr builds to signal between one another the avatar hand methodology. This is
        // different than the ColibriApi channels, which are only available if using Jitsi as the sfu server.
        private const string ModestTreeDataChannelName = "ModestTree";

        /// <summary>
        /// Microphone shared by the setup and replacement paths; its StreamCallback points at
        /// whichever AudioStreamTrack is current, and teardown clears it.
        /// </summary>
        private IMicrophoneStreamSource _audioStreamSource;
        /// <summary>
        /// Built by SetRtcIceConfiguration and passed by ref to every peer connection created here,
        /// media and data alike, so it needs to be set before a session or data peer starts.
        /// </summary>
        private RTCConfiguration _rtcConfiguration;

        /// <summary>
        /// Camera texture whose frames are copied into _videoStreamDestination; when it is null a
        /// destination is still created, but nothing is blitted into it.
        /// </summary>
        private Texture _videoStreamSource;
        /// <summary>
        /// Each SetupBlitter records a single blit into this buffer; LateTick executes it whenever
        /// the source texture has changed.
        /// </summary>
        private CommandBuffer _blitter;
        /// <summary>
        /// The texture the outgoing VideoStreamTrack actually encodes; it is recreated, and the
        /// track replaced, every time the send size changes.
        /// </summary>
        private RenderTexture _videoStreamDestination;
        private VideoStreamTrack _videoStreamTrack;
        private AudioStreamTrack _audioStreamTrack;
        private MediaStream _receiverStream;
        private RTCRtpSender _audioSender;
        private RTCRtpSender _videoSender;
        /// <summary>
        /// The Jingle media connection for the current call; it is null outside a session.
        /// </summary>
        private JinglePeerConnection _theSender;

        /// <summary>
        /// A pending GetStats request; while it is non-null, no new request is started until
        /// LateTick consumes the result.
        /// </summary>
        private RTCStatsReportAsyncOperation _currentStats;
        /// <summary>
        /// Reference width that caps growth in MakeBlitterBigger's battery-life blend.
        /// </summary>
        private readonly IntVector2 _defaultIncomingVideoSize = new IntVector2(720, 400);
        /// <summary>
        /// Target send size: it is set from the camera texture, scaled by the adaptive logic, and
        /// turned into even destination dimensions by SetupBlitter.
        /// </summary>
        private IntVector2 _preferredIncomingVideoSize = new IntVector2(720, 400);

        private MediaStream _videoMediaStream;
        private MediaStream _audioMediaStream;
        /// <summary>
        /// Tracks mapped to these endpoint ids raise no audio or video events.
        /// </summary>
        private readonly string[] _ignoredEndpoints = { "jvb", "focus" };
        /// <summary>
        /// Data peers this side offered, keyed by resource id.
        /// </summary>
        private readonly Dictionary<string, WebrtcDataChannel> _outgoingDataChannels = new Dictionary<string, WebrtcDataChannel>();
        /// <summary>
        /// Data peers the remote side offered, which this side answers.
        /// </summary>
        private readonly Dictionary<string, WebrtcDataChannel> _incomingDataChannels = new Dictionary<string, WebrtcDataChannel>();

        /// <summary>
        /// GameObjects that each host one playing AudioSource per remote endpoint; TearDownWebrtc
        /// destroys them.
        /// </summary>
        private readonly Dictionary<string, GameObject> _audioSources = new Dictionary<string, GameObject>();

        /// <summary>
        /// Remote video tracks by endpoint, kept so TrySetVideoStreamTrackEnabled can toggle them.
        /// </summary>
        private readonly Dictionary<string, VideoStreamTrack> _endpointIdToVideoStreamTracks = new Dictionary<string, VideoStreamTrack>();

        /// <summary>
        /// Running statistics of the per-sample encode-time deltas; they are cleared on each
        /// resize, so the confidence bound restarts at the new size.
        /// </summary>
        private readonly StatisticsDescriber _encodeBandwidthStats = new StatisticsDescriber();

        private readonly WebrtcPerformanceCounters _performanceCounters = new WebrtcPerformanceCounters();
        /// <summary>
        /// Wall-clock time of the previous stats sample; used to get the seconds elapsed between
        /// samples.
        /// </summary>
        private DateTime _lastTime = DateTime.Now;

        public UnityWebrtcHandler(SdpParser parser, AsyncProcessor asyncProcessor, IInstantiator instantiator)
        {
            _parser = parser;
            _asyncProcessor = asyncProcessor;
            _instantiator = instantiator;
        }

        /// <summary>
        /// True once a session-initiate or a track replacement has created a local video track;
        /// DisposeSenderStreams clears it.
        /// </summary>
        public override bool HasCameraStream => _videoStreamTrack != null;
        public override bool HasAudioStream => _audioStreamTrack != null;
        public override string SenderSessionId => _theSender?.SessionId;

        public void Initialize()
        {
        }

        public override RenderTextureFormat GetSupportedRenderTextureFormat(GraphicsDeviceType deviceType)
        {
            return WebRTC.GetSupportedRenderTextureFormat(deviceType);
        }

        /// <summary>
        /// Points the microphone at a fresh AudioStreamTrack and swaps that track into the existing
        /// audio sender; returns false when no session has created an audio sender.
        /// </summary>
        public override bool TryReplaceAudioTrack(IMicrophoneStreamSource audioSource)
        {
            _audioStreamSource = audioSource;

            var newTrack = new AudioStreamTrack();

            SetupMicrophoneFilter();

            // Microphone samples start feeding the new track here, before the sender is switched
            // over.
            _audioStreamSource.StreamCallback = (floats, channels, sampleRate) =>
            {
                newTrack.SetData(ref floats, channels, sampleRate);
            };
            return ReplaceAudioTrack(newTrack);
        }

        /// <summary>
        /// Resizes the send target to the new texture, rebuilds the blitter and swaps a track over
        /// the new destination into the video sender; the new track is disposed when no sender
        /// takes it.
        /// </summary>
        public override bool TryReplaceVideoTrack(Texture texture)
        {
            _videoStreamSource = texture;

            if (_videoStreamSource != null)
            {
                _preferredIncomingVideoSize.x = _videoStreamSource.width;
                _preferredIncomingVideoSize.y = _videoStreamSource.height;
            }

            // Resetting the update count makes LateTick blit on the next frame whose source
            // updateCount is non-zero, instead of waiting for the next change.
            _performanceCounters.PreviousUpdateCount = 0;

            SetupBlitter();

            Assert.That(_videoStreamDestination != null);
            Assert.That(_videoStreamDestination.width > 0 && _videoStreamDestination.height > 0);

            var newTrack = new VideoStreamTrack(_videoStreamDestination);

            if (!ReplaceVideoTrack(newTrack))
            {
                newTrack.Dispose();
                return false;
            }

            return true;
        }

        /// <summary>
        /// Rebuilds the blit command and the destination texture from _preferredIncomingVideoSize.
        /// Callers that are already streaming then create a new VideoStreamTrack over the new
        /// texture, because the previous track was built over the texture destroyed here.
        /// </summary>
        private void SetupBlitter()
        {
            _blitter?.Dispose();
            _blitter = new CommandBuffer();

            UnityEngine.Object.Destroy(_videoStreamDestination);
            _videoStreamDestination = null;

            var renderTextureMode = GetSupportedRenderTextureFormat(SystemInfo.graphicsDeviceType);

            if (_videoStreamSource != null)
            {
                var width = IncrementToEven(_preferredIncomingVideoSize.x);
                // With a source, the height follows the source's aspect ratio from the preferred
                // width, so the preferred height is ignored. Example: a preferred width of 721
                // with a 1280x720 source gives 722 wide and (int)(721*720/1280) = 405, rounded up
                // to 406 high.
                var height = IncrementToEven((int) ((float) _preferredIncomingVideoSize.x * _videoStreamSource.height / _videoStreamSource.width));

                _videoStreamDestination = new RenderTexture(width, height, 32, renderTextureMode);
                // This only records the copy; the copy itself happens when LateTick executes the
                // buffer.
                _blitter.Blit(_videoStreamSource, _videoStreamDestination);
            }
            else
            {
                // Without a source, the preferred size is used directly: the default 720x400 stays
                // 720x400.
                var width = IncrementToEven(_preferredIncomingVideoSize.x);
                var height = IncrementToEven(_preferredIncomingVideoSize.y);

                _videoStreamDestination = new RenderTexture(width, height, 32, renderTextureMode);
            }
        }

        /// <summary>
        /// Rounds odd values up, so 721 becomes 722 and 720 stays 720; 4:2:0 video encoders halve
        /// chroma resolution in each direction and work with even sizes.
        /// </summary>
        private int IncrementToEven(int value)
        {
            return value % 2 == 0 ? value : value + 1;
        }

        /// <summary>
        /// Broadcasts to every outgoing data peer; endpoints known only as incoming peers are not
        /// reached by this overload.
        /// </summary>
        public override void SendRtcData(byte[] data)
        {
            if (DisableDataChannels)
            {
                return;
            }

            foreach (var resourceId in _outgoingDataChannels.Keys)
            {
                SendRtcDataInternal(resourceId, data);
            }
        }

        /// <summary>
        /// Sends to one endpoint; SendRtcDataInternal looks in the outgoing peers first, then in
        /// the incoming ones.
        /// </summary>
        public override void SendRtcData(string resourceId, byte[] data)
        {
            SendRtcDataInternal(resourceId, data);
        }

        /// <summary>
        /// Replaces the stream that collects remote tracks. ReceiveRtcTrackEvent adds tracks to it,
        /// and the add and remove handlers map each track to an endpoint through
        /// TrackIdToEndpointId.
        /// </summary>
        public override void SetupReceiverStream()
        {
            _receiverStream?.Dispose();

            _receiverStream = new MediaStream();
            _receiverStream.OnAddTrack = HandleTrackAdded;
            _receiverStream.OnRemoveTrack = HandleTrackRemoved;
        }

        /// <summary>
        /// Raises the end event matching the removed track's kind for a non-ignored endpoint; a
        /// track id with no endpoint mapping is skipped.
        /// </summary>
        private void HandleTrackRemoved(MediaStreamTrackEvent e)
        {
            var track = e.Track;

            if (TrackIdToEndpointId.TryGetValue(track.Id, out var endpointId))
            {
                if (_ignoredEndpoints.Contains(endpointId))
                {
                    return;
                }

                if (track.Kind == TrackKind.Audio)
                {
                    DoEndpointAudioEnd?.Invoke(endpointId);
                }

                if (track.Kind == TrackKind.Video)
                {
                    DoEndpointVideoEnd?.Invoke(endpointId);
                }
            }
        }

        /// <summary>
        /// Turns a newly added remote track into per-endpoint output: an audio track gets its own
        /// looping AudioSource, and a video track gets a frame callback.
        /// </summary>
        private void HandleTrackAdded(MediaStreamTrackEvent e)
        {
            var track = e.Track;

            if (!TrackIdToEndpointId.TryGetValue(track.Id, out var endpointId))
            {
                return;
            }

            if (_ignoredEndpoints.Contains(endpointId))
            {
                return;
            }

            if (track.Kind == TrackKind.Audio)
            {
                var audioTrack = (AudioStreamTrack) track;

                // Created through the Zenject instantiator, so the new GameObject's components
                // receive injection.
                var newAudioSource = _instantiator.InstantiateComponentOnNewGameObject<AudioSource>();

                var audioSourceGo = newAudioSource.gameObject;

                newAudioSource.SetTrack(audioTrack);
                newAudioSource.loop = true;
                newAudioSource.Play();

                // Stored so TearDownWebrtc can destroy the GameObject later.
                _audioSources[endpointId] = audioSourceGo;

                DoEndpointAudioSourceAdded?.Invoke(endpointId, newAudioSource);

                DoEndpointAudioStart?.Invoke(endpointId);
            }

            if (track.Kind == TrackKind.Video)
            {
                var videoTrack = (VideoStreamTrack) track;

                _endpointIdToVideoStreamTracks[endpointId] = videoTrack;

                // DoEndpointVideoStart is raised from the track's OnVideoReceived, with the
                // received texture, rather than at the moment the track is added.
                videoTrack.OnVideoReceived += texture => { DoEndpointVideoStart?.Invoke(endpointId, texture); };
            }
        }

        /// <summary>
        /// Handlers are detached before disposal so no add or remove callback reaches this handler
        /// afterwards.
        /// </summary>
        public override void TearDownReceiverStream()
        {
            _endpointIdToVideoStreamTracks.Clear();
            
            if (_receiverStream != null)
            {
                _receiverStream.OnAddTrack = null;
                _receiverStream.OnRemoveTrack = null;
                _receiverStream.Dispose();
                _receiverStream = null;
            }
        }

        /// <summary>
        /// Only stores the microphone for the next session-initiate, which creates the
        /// AudioStreamTrack and the sender; no track is created here.
        /// </summary>
        public override void SetupAudioSource(IMicrophoneStreamSource audioSource)
        {
            _audioStreamSource = audioSource;

            SetupMicrophoneFilter();
        }

        private void SetupMicrophoneFilter()
        {
        }

        /// <summary>
        /// Stores the camera texture and rebuilds the destination at its size without touching any
        /// sender, unlike TryReplaceVideoTrack, which also swaps the track.
        /// </summary>
        public override void SetupCameraTexture(Texture texture)
        {
            _videoStreamSource = texture;

            if (_videoStreamSource != null)
            {
                _preferredIncomingVideoSize.x = _videoStreamSource.width;
                _preferredIncomingVideoSize.y = _videoStreamSource.height;
            }

            _performanceCounters.PreviousUpdateCount = 0;

            SetupBlitter();
        }

        /// <summary>
        /// Releases everything a session built, in this order: data peers, the microphone callback,
        /// the blitter, remote audio objects, the receiver stream, the sender tracks and finally
        /// the Jingle connection.
        /// </summary>
        public override void TearDownWebrtc()
        {
            foreach (var resourceId in _outgoingDataChannels.Keys)
            {
                // Each WebrtcDataChannel.Dispose fires its close handler first, so listeners see
                // that endpoint's channel as closed.
                _outgoingDataChannels[resourceId].Dispose();
            }

            _outgoingDataChannels.Clear();

            foreach (var resourceId in _incomingDataChannels.Keys)
            {
                _incomingDataChannels[resourceId].Dispose();
            }

            _incomingDataChannels.Clear();

            if (_audioStreamSource != null)
            {
                // Cleared before the source reference is dropped, so the microphone stops writing
                // into a track that is about to be disposed.
                _audioStreamSource.StreamCallback = null;
            }

            _audioStreamSource = null;
            _videoStreamSource = null;

            _performanceCounters.PreviousUpdateCount = 0;

            _blitter?.Dispose();
            _blitter = null;

            foreach (var key in _audioSources.Keys)
            {
                UnityEngine.Object.Destroy(_audioSources[key]);
            }

            _audioSources.Clear();

            if (_microphoneFilter != null)
            {
                _microphoneFilter.StreamTrack = null;
            }

            TearDownReceiverStream();
            DisposeSenderStreams();

            if (_theSender != null)
            {
                // Handlers are detached before Close so no late event calls back into this object.
                _theSender.OnDataChannel = null;
                _theSender.OnIceCandidate = null;
                _theSender.OnIceConnectionChange = null;
                _theSender.OnNegotiationNeeded = null;
                _theSender.OnTrack = null;

                _theSender.Close();

                _theSender = null;
            }
        }

        /// <summary>
        /// Disposes the local send tracks, their media streams and the tracks held by the RTP
        /// senders, but keeps the peer connection open; ClosePeerConnection uses only this.
        /// </summary>
        private void DisposeSenderStreams()
        {
            WebrtcLogNoConditional($"Disposing sender streams, either call hangup or session-disconnect");

            if (_audioStreamSource != null)
            {
                _audioStreamSource.StreamCallback = null;
            }

            DisposeStreamTrack(ref _audioStreamTrack);
            DisposeStreamTrack(ref _videoStreamTrack);

            DisposeMediaStream(ref _audioMediaStream);
            DisposeMediaStream(ref _videoMediaStream);

            if (_audioSender != null)
            {
                _audioSender.Track?.Dispose();
                _audioSender = null;
            }

            if (_videoSender != null)
            {
                _videoSender.Track?.Dispose();
                _videoSender = null;
            }
        }

        /// <summary>
        /// Takes the field by ref so the caller's field is set to null, which makes repeat calls do
        /// nothing.
        /// </summary>
        private void DisposeStreamTrack<T>(ref T track) where T : MediaStreamTrack
        {
            if (track != null)
            {
                track.Dispose();
                track = null;
            }
        }

        private void DisposeMediaStream(ref MediaStream mediaStream)
        {
            if (mediaStream != null)
            {
                mediaStream.Dispose();
                mediaStream = null;
            }
        }

        public override void SetRtcIceConfiguration(SdpParser.RtcIceConfiguration configurationIn)
        {
            _rtcConfiguration = XmppServicesToRtcIceConfiguration(configurationIn);
        }

        public override void ClosePeerConnection()
        {
            DisposeSenderStreams();
        }

        /// <summary>
        /// For each potential data peer: one with an outgoing channel but no incoming one gets a
        /// restart request; one with neither gets a new outgoing connection, whose offer is sent
        /// asynchronously. Peers with both are left alone.
        /// </summary>
        public override void SetupDataPeers()
        {
            if (DisableDataChannels)
            {
                return;
            }

            foreach (var endpointId in PotentialDataPeers.Keys)
            {
                if (_outgoingDataChannels.ContainsKey(endpointId))
                {
                    if (!_incomingDataChannels.ContainsKey(endpointId))
                    {
                        RequestDataChannelRestart?.Invoke(endpointId);
                    }
                    continue;
                }

                var dataChannel = CreateNewDataPeer(endpointId);
                _outgoingDataChannels[endpointId] = dataChannel;

                _asyncProcessor.ProcessAsync(OutgoingDataPeerSendOffer(endpointId, dataChannel));
            }
        }

        /// <summary>
        /// Re-sends an offer on an existing outgoing peer; unknown ids are ignored.
        /// </summary>
        public override void HandleColibriEndpointRequestDataChannelRestart(string resourceId)
        {
            if (DisableDataChannels)
            {
                return;
            }

            if (_outgoingDataChannels.TryGetValue(resourceId, out var dataChannel))
            {
                _asyncProcessor.ProcessAsync(OutgoingDataPeerSendOffer(resourceId, dataChannel));
            }
        }

        /// <summary>
        /// The answer to an outgoing offer arrives as the local data SDP for that resource and is
        /// applied as the remote description.
        /// </summary>
        public override void HandleColibriEndpointLocalDataSdp(string resourceId, string sdp)
        {
            if (DisableDataChannels)
            {
                return;
            }

            if (_outgoingDataChannels.TryGetValue(resourceId, out var dataChannel))
            {
                _asyncProcessor.ProcessAsync(OutgoingDataPeerReceiveAnswer(dataChannel, sdp));
            }
        }

        /// <summary>
        /// An offer from the other side. The incoming peer is created the first time its id is seen
        /// and wired by ReceiveDataPeer before being stored; later offers for the same id reuse it.
        /// </summary>
        public override void HandleColibriEndpointRemoteDataSdp(string resourceId, string sdp)
        {
            if (DisableDataChannels)
            {
                return;
            }

            if (!_incomingDataChannels.TryGetValue(resourceId, out var dataChannel))
            {
                dataChannel = new WebrtcDataChannel() {Peer = new RTCPeerConnection(ref _rtcConfiguration),};
                ReceiveDataPeer(resourceId, dataChannel);

                _incomingDataChannels[resourceId] = dataChannel;
            }

            _asyncProcessor.ProcessAsync(IncomingDataPeerCreateAnswer(resourceId, dataChannel, sdp));
        }

        /// <summary>
        /// Candidates for outgoing peers; every data candidate here is added on mid "0", the first
        /// media section.
        /// </summary>
        public override void HandleColibriEndpointLocalIceCandidate(string resourceId, string candidate)
        {
            if (DisableDataChannels)
            {
                return;
            }

            if (_outgoingDataChannels.TryGetValue(resourceId, out var dataChannel))
            {
                var rtcCandidate = new RTCIceCandidate(
                    new RTCIceCandidateInit {sdpMid = "0", candidate = candidate});
                dataChannel.Peer.AddIceCandidate(rtcCandidate);
            }
        }

        public override void HandleColibriEndpointRemoteIceCandidate(string resourceId, string candidate)
        {
            if (DisableDataChannels)
            {
                return;
            }

            if (_incomingDataChannels.TryGetValue(resourceId, out var dataChannel))
            {
                var rtcCandidate = new RTCIceCandidate(
                    new RTCIceCandidateInit {sdpMid = "0", candidate = candidate});
                dataChannel.Peer.AddIceCandidate(rtcCandidate);
            }
        }

        /// <summary>
        /// Renegotiates the existing Jingle connection with a new offer: set remote, create an
        /// answer with ICE restart, then set local. An error stops the chain, and nothing is
        /// signalled from here.
        /// </summary>
        protected override async Task SecondaryPeerSetupCoroutineImpl(string newSdp)
        {
            var remoteOp = new RTCSessionDescription
            {
                type = RTCSdpType.Offer,
                sdp = _parser.FixUnifiedSendrecvs(newSdp) + "\r\n",
            };

            var op0 = _theSender.SetRemoteDescription(ref remoteOp);

            // The offer is kept in OfferSdp before the parser's sendrecv fix is applied;
            // CloseTransceiversForIds later searches it for msid-to-mid mappings.
            OfferSdp = newSdp;

            await _asyncProcessor.ProcessAsync(() => op0.IsDone);

            if (op0.IsError)
            {
                return;
            }

            var offerAnswerOptions = new RTCOfferAnswerOptions();
            offerAnswerOptions.iceRestart = true;

            var op1 = _theSender.CreateAnswer(ref offerAnswerOptions);

            await _asyncProcessor.ProcessAsync(() => op1.IsDone);

            if (op1.IsError)
            {
                return;
            }

            var desc = op1.Desc;
            var op2 = _theSender.SetLocalDescription(ref desc);

            await _asyncProcessor.ProcessAsync(() => op2.IsDone);
        }

        /// <summary>
        /// Remote candidates from Jingle transport-info are all added on mid "0", index 0; with
        /// max-bundle every media section shares that one transport.
        /// </summary>
        public override void HandleXmppJingleTransportInfo(List<string> candidates)
        {
            foreach (var candidate in candidates)
            {
                var ice = new RTCIceCandidate(
                    new RTCIceCandidateInit
                    {
                        candidate = candidate, sdpMid = "0", sdpMLineIndex = 0
                    });

                _theSender.AddIceCandidate(ice);
            }
        }

        /// <summary>
        /// Starts a call: creates the Jingle connection, attaches the local video and audio tracks,
        /// converts the offer, and hands the answer-and-accept steps to OutsidePeerSetupCoroutine.
        /// </summary>
        public override void HandleXmppJingleSessionInitiate(string sdp, string remoteJid, string localJid, string SessionId, string bridgeSessionId)
        {
            var peerConnection = new JinglePeerConnection(ref _rtcConfiguration);
            _theSender = peerConnection;
            peerConnection.LocalJingleId = localJid;
            peerConnection.RemoteJingleId = remoteJid;
            peerConnection.SessionId = SessionId;
            // The lambdas capture the local peerConnection, so each callback names the connection
            // that raised it.
            peerConnection.OnIceCandidate = candidate => { SendSenderIceCandidate(peerConnection, candidate); };
            peerConnection.OnTrack = trackEvent => { ReceiveRtcTrackEvent(peerConnection, trackEvent); };
            peerConnection.OnIceConnectionChange = state => { };

            // SetupBlitter creates a destination texture in both of its branches, so a video
            // sender is added even without a camera texture; that texture then receives no blits.
            SetupBlitter();

            if (_videoStreamDestination != null)
            {
                var videoTrack = new VideoStreamTrack(_videoStreamDestination);

                DisposeStreamTrack(ref _videoStreamTrack);
                _videoStreamTrack = videoTrack;

                _videoSender = peerConnection.AddTrack(videoTrack);
            }

            if (_audioStreamSource != null)
            {
                var audioTrack = new AudioStreamTrack();

                DisposeStreamTrack(ref _audioStreamTrack);
                _audioStreamTrack = audioTrack;

                _audioSender = peerConnection.AddTrack(audioTrack);

                // Microphone samples are pushed into the new track from the source's callback.
                _audioStreamSource.StreamCallback = (floats, channels, sampleRate) => { audioTrack.SetData(ref floats, channels, sampleRate); };
            }

            // The Jingle offer is in Plan B; it is converted to Unified Plan for Unity WebRTC, and
            // the answer is converted back in OutsidePeerSetupCoroutine.
            OfferSdp = _parser.PlanBToUnifiedPlan(sdp);
            OfferSdp = _parser.FixUnifiedSendrecvs(OfferSdp);

            // The setup is handed to _asyncProcessor rather than awaited, so this method returns
            // before the answer exists.
            _asyncProcessor.Process(OutsidePeerSetupCoroutine(peerConnection, sdp, bridgeSessionId));
        }

        /// <summary>
        /// Only tracks seen by HandleTrackAdded since the last TearDownReceiverStream can be
        /// toggled; any other id returns false.
        /// </summary>
        public override bool TrySetVideoStreamTrackEnabled(string endpointId, bool enabled)
        {
            if (_endpointIdToVideoStreamTracks.TryGetValue(endpointId, out var track))
            {
                track.Enabled = enabled;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Copies each XMPP ICE server as a password-credential RTCIceServer, and sets max-bundle
        /// together with the All transport policy, which allows every candidate type.
        /// </summary>
        private RTCConfiguration XmppServicesToRtcIceConfiguration(SdpParser.RtcIceConfiguration configurationIn)
        {
            var iceServers = new List<RTCIceServer>();

            foreach (var iceServerBasicInfo in configurationIn.iceServers)
            {
                var iceServerInfo = new RTCIceServer
                {
                    credential = iceServerBasicInfo.credential,
                    credentialType = RTCIceCredentialType.Password,
                    username = iceServerBasicInfo.username,
                    urls = iceServerBasicInfo.urls
                };

                iceServers.Add(iceServerInfo);
            }

            var rtcConfiguration = new RTCConfiguration
            {
                bundlePolicy = RTCBundlePolicy.BundlePolicyMaxBundle,
                iceTransportPolicy = RTCIceTransportPolicy.All,
                iceServers = iceServers.ToArray(),
            };

            return rtcConfiguration;
        }

        /// <summary>
        /// Swaps the audio sender's track. There is no sender before a session-initiate, so it
        /// returns false then. The new track is stored and set on the sender before the old one is
        /// disposed, so the sender never holds a disposed track.
        /// </summary>
        private bool ReplaceAudioTrack(AudioStreamTrack track)
        {
            var result = false;
            var sender = _audioSender;

            if (sender == null)
            {
                return result;
            }

            var oldTrack = _audioStreamTrack;
            _audioStreamTrack = track;

            result = sender.ReplaceTrack(track);

            Assert.That(result);

            DisposeStreamTrack(ref oldTrack);

            return result;
        }

        /// <summary>
        /// Same swap for video; TryReplaceVideoTrack and both adaptive resize paths share it.
        /// </summary>
        private bool ReplaceVideoTrack(VideoStreamTrack track)
        {
            var result = false;
            var sender = _videoSender;

            if (sender == null)
            {
                return result;
            }

            var oldTrack = _videoStreamTrack;
            _videoStreamTrack = track;

            result = sender.ReplaceTrack(track);

            Assert.That(result);

            DisposeStreamTrack(ref oldTrack);

            return result;
        }

        private void OutgoingDataPeerIceConnectionChanged(string resourceId, RTCPeerConnection conn, RTCIceConnectionState state)
        {
            // Maybe one day we'll need this
        }

        private void OutgoingDataPeerIceGatheringStateChanged(string resourceId, RTCPeerConnection conn, RTCIceGatheringState state)
        {
            // Maybe one day we'll need this
        }

        /// <summary>
        /// Builds an outgoing data peer. It creates a fresh peer connection and an ordered channel
        /// named ModestTreeDataChannelName. Its handlers forward ICE candidates and channel open,
        /// close and message events, tagged with resourceId. Returns null when data channels are
        /// disabled.
        /// </summary>
        private WebrtcDataChannel CreateNewDataPeer(string resourceId)
        {
            if (DisableDataChannels)
            {
                return null;
            }

            var rtcConnection = new RTCPeerConnection(ref _rtcConfiguration);



            rtcConnection.OnIceCandidate = candidate =>
            {
                var signal = new SignalDataPeerIceCandidate()
                {
                    resourceId = resourceId,
                    IceCandidateString = candidate.Candidate,
                };

                SendOutgoingDataPeerIceCandidate?.Invoke(signal);
            };

            rtcConnection.OnIceConnectionChange = state =>
            {
                OutgoingDataPeerIceConnectionChanged(resourceId, rtcConnection, state);
            };

            rtcConnection.OnIceGatheringStateChange = state =>
            {
                OutgoingDataPeerIceGatheringStateChanged(resourceId, rtcConnection, state);
            };

            var dataChannel = rtcConnection.CreateDataChannel(ModestTreeDataChannelName, new RTCDataChannelInit
            {
                ordered = true,
            });

            dataChannel.OnOpen = () =>
            {
                DoEndpointDataChannelStateChanged?.Invoke(resourceId, true);
                Log.Warn($"An outgoing data connection to {resourceId} was opened.");
            };

            dataChannel.OnClose = () =>
            {
                DoEndpointDataChannelStateChanged?.Invoke(resourceId, false);
                Log.Warn($"An outgoing data connection to {resourceId} was closed.");
            };

            dataChannel.OnMessage = message =>
            {
                DoOnDataChannelMessage(resourceId, message);
            };


            return new WebrtcDataChannel
            {
                Peer = rtcConnection,
                DataChannel = dataChannel,
            };
        }

        private void SignalOutgoingDataPeer(string resourceId, RTCSessionDescription desc)
        {
            var signal = new SignalDataPeerSdp
            {
                resourceId = resourceId,
                sdp = desc.sdp,
            };

            SignalOutgoingDataPeerEvent?.Invoke(signal);
        }

        /// <summary>
        /// Creates and signals an offer for one outgoing data peer. The per-channel semaphore
        /// serializes overlapping requests from SetupDataPeers and restarts. The five-second wait
        /// before release spaces successive offers on the same channel at least that far apart,
        /// including after a failure.
        /// </summary>
        private async Task OutgoingDataPeerSendOffer(string resourceId, WebrtcDataChannel dataChannel)
        {
            if (DisableDataChannels)
            {
                return;
            }

            await dataChannel.DataSetupSemaphore.WaitAsync();

            try
            {
                // No offer is created until ColibriWebsocketClientReady holds.
                await _asyncProcessor.ProcessAsync(() => ColibriWebsocketClientReady);

                var offerAnswerOptions = new RTCOfferAnswerOptions
                {
                    iceRestart = true
                };

                var createOperation = dataChannel.Peer.CreateOffer(ref offerAnswerOptions);

                if (await WaitWhileAsyncOperationOrError(createOperation, "OutgoingDataPeerCreateOffer"))
                {
                    var localSessionDescription = createOperation.Desc;

                    var op = dataChannel.Peer.SetLocalDescription(ref localSessionDescription);

                    if (await WaitWhileAsyncOperationOrError(op, "OutgoingDataPeerSetLocalDescription"))
                    {
                        // The SDP is signalled only after both the offer and the local description
                        // succeed.
                        SignalOutgoingDataPeer(resourceId, localSessionDescription);
                    }
                }
            }
            finally
            {
                await Awaiters.Seconds(5f);
                dataChannel.DataSetupSemaphore.Release();
            }
        }

        /// <summary>
        /// Applies the answer to an outgoing offer as the remote description; a failure ends the
        /// method with nothing further done.
        /// </summary>
        private async Task OutgoingDataPeerReceiveAnswer(WebrtcDataChannel dataChannel, string sdpString)
        {
            if (DisableDataChannels)
            {
                return;
            }

            var descriptionInit = new RTCSessionDescription
            {
                type = RTCSdpType.Answer,
                sdp = sdpString
            };
            var operation = dataChannel.Peer.SetRemoteDescription(ref descriptionInit);

            await WaitWhileAsyncOperationOrError(operation, "OutgoingDataPeerSetRemoteDescription");
        }

        /// <summary>
        /// Awaits the operation's completion task and reports false if the operation ended in
        /// error.
        /// </summary>
        private async Task<bool> WaitWhileAsyncOperationOrError(AsyncOperationBase operation, string errorTag)
        {
            await operation.CompletionTaskSource.Task;

            if (operation.IsError)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Messages arrive on a WebRTC callback; posting to the Unity synchronization context runs
        /// the DataChannelMessage handlers on the main thread.
        /// </summary>
        private void DoOnDataChannelMessage(string resourceId, byte[] message)
        {
            if (DisableDataChannels)
            {
                return;
            }

            SyncContextUtil.PostToUnity(_ => { DataChannelMessage?.Invoke(resourceId, message); }, null);
        }

        /// <summary>
        /// Calls to this method are dropped from builds that do not define WEBRTCDEBUG;
        /// WebrtcLogNoConditional below always logs.
        /// </summary>
        [Conditional("WEBRTCDEBUG")]
        private void WebrtcLog(string log, LogLevel level = LogLevel.Debug)
        {
            LogUtil.WriteLogOnUnityThread("Webrtc", log, level);
        }

        private void WebrtcLogNoConditional(string log, LogLevel level = LogLevel.Debug)
        {
            LogUtil.WriteLogOnUnityThread("Webrtc", log, level);
        }

        /// <summary>
        /// The outgoing peer wins when both directions exist for an id; an unknown id logs an error
        /// and sends nothing.
        /// </summary>
        private void SendRtcDataInternal(string resourceId, byte[] data)
        {
            if (DisableDataChannels)
            {
                return;
            }

            if (_outgoingDataChannels.TryGetValue(resourceId, out var dataChannel) || _incomingDataChannels.TryGetValue(resourceId, out dataChannel))
            {
                Assert.That(dataChannel.CanSend);

                dataChannel.Send(data);
            }
            else
            {
                Log.Error("Cannot find webrtc data channel for id " + resourceId);
            }
        }

        private void IncomingDataPeerIceConnectionChanged(string resourceId, RTCPeerConnection conn, RTCIceConnectionState state)
        {
            // May be useful in the future
        }

        private void IncomingDataPeerIceGatheringStateChanged(string resourceId, RTCPeerConnection conn, RTCIceGatheringState state)
        {
            // May be useful in the future
        }

        /// <summary>
        /// Wires an incoming data peer. When the remote side's channel arrives, the dictionary
        /// entry is replaced by one holding that channel, so sends and teardown use it.
        /// </summary>
        private void ReceiveDataPeer(string resourceId, WebrtcDataChannel dataChannel)
        {
            if (DisableDataChannels)
            {
                return;
            }

            var rtcPeerConnection = dataChannel.Peer;

            rtcPeerConnection.OnDataChannel = channel =>
            {
                _incomingDataChannels[resourceId] = new WebrtcDataChannel
                {
                    Peer = rtcPeerConnection,
                    DataChannel = channel,
                };

                channel.OnOpen = () =>
                {
                    Log.Warn($"An incoming connection from {resourceId} was opened.");
                    DoEndpointDataChannelStateChanged?.Invoke(resourceId, true);
                };

                channel.OnClose = () =>
                {
                    Log.Warn($"An incoming connection from {resourceId} was closed.");
                    DoEndpointDataChannelStateChanged?.Invoke(resourceId, false);
                };

                channel.OnMessage = message =>
                {
                    DoOnDataChannelMessage(resourceId, message);
                };
            };

            rtcPeerConnection.OnIceCandidate = candidate =>
            {
                var signal = new SignalDataPeerIceCandidate()
                {
                    resourceId = resourceId,
                    IceCandidateString = candidate.Candidate,
                };

                // Candidates of incoming peers go out through
                // IncomingDataPeerIceCandidateReceived, a different event from the one outgoing
                // peers use.
                IncomingDataPeerIceCandidateReceived?.Invoke(signal);
            };

            rtcPeerConnection.OnIceConnectionChange = state =>
            {
                IncomingDataPeerIceConnectionChanged(resourceId, rtcPeerConnection, state);
            };

            rtcPeerConnection.OnIceGatheringStateChange = state =>
            {
                IncomingDataPeerIceGatheringStateChanged(resourceId, rtcPeerConnection, state);
            };
        }

        /// <summary>
        /// Answers a remote data offer: set the remote offer, create an answer with ICE restart,
        /// set local, then signal the answer SDP; a failing step returns without signalling.
        /// </summary>
        private async Task IncomingDataPeerCreateAnswer(string resourceId, WebrtcDataChannel dataChannel, string sdp)
        {
            if (DisableDataChannels)
            {
                return;
            }

            var peerConnection = dataChannel.Peer;
            {
                var descriptionInit = new RTCSessionDescription
                {
                    type = RTCSdpType.Offer,
                    sdp = sdp
                };
                var operation = peerConnection.SetRemoteDescription(ref descriptionInit);

                if (!await WaitWhileAsyncOperationOrError(operation, "IncomingDataPeerSetRemoteDescription"))
                {
                    return;
                }
            }

            {
                var offerAnswerOptions = new RTCOfferAnswerOptions
                {
                    iceRestart = true
                };
                var createAnswerOperation = peerConnection.CreateAnswer(ref offerAnswerOptions);

                if (!await WaitWhileAsyncOperationOrError(createAnswerOperation, "IncomingDataPeerCreateAnswer"))
                {
                    return;
                }

                var localSessionDescription = createAnswerOperation.Desc;
                peerConnection.SetLocalDescription(ref localSessionDescription);

                if (!await WaitWhileAsyncOperationOrError(createAnswerOperation, "IncomingDataPeerSetLocalDescription"))
                {
                    return;
                }

                SignalIncomingDataPeer?.Invoke(new SignalDataPeerSdp
                {
                    resourceId = resourceId,
                    sdp = localSessionDescription.sdp,
                });
            }
        }

        /// <summary>
        /// Forwards a local candidate of the Jingle connection as transport-info. Candidates that
        /// arrive before the connection has a ufrag, a password and a fingerprint are dropped, and
        /// only the first of each is used.
        /// </summary>
        private void SendSenderIceCandidate(JinglePeerConnection sender, RTCIceCandidate candidate)
        {
            var sid = sender.SessionId;

            var ufrags = sender.IceUfrags;
            var icePwds = sender.IcePwds;
            var fingerprints = sender.Fingerprints;

            if (ufrags.Count == 0 || icePwds.Count == 0 || fingerprints.Count == 0)
            {
                return;
            }

            var localJingleId = sender.LocalJingleId;
            var remoteJingleId = sender.RemoteJingleId;
            var sdpString = candidate.Candidate;
            var iceUfrag = ufrags[0];
            var icePwd = icePwds[0];
            var fingerPrint = fingerprints[0];

            var info = new JingleTransportInfo
            {
                SessionId = sid,
                Ufrag = iceUfrag,
                Pwd = icePwd,
                Fingerprint = fingerPrint,
                LocalJingleId = localJingleId,
                RemoteJingleId = remoteJingleId,
                CandidateSdp = sdpString,
            };

            JingleTransportInfoEvent?.Invoke(info);
        }

        /// <summary>
        /// Routes each remote media track into _receiverStream, which carries the handlers from
        /// SetupReceiverStream; with no receiver stream, the track is not routed anywhere.
        /// </summary>
        private void ReceiveRtcTrackEvent(JinglePeerConnection sender, RTCTrackEvent e)
        {
            var track = e.Track;

            if (track == null)
            {
                return;
            }

            if (track.Kind == TrackKind.Video)
            {
                var videoTrack = (VideoStreamTrack) e.Track;

                var id = videoTrack.Id;

                // Just sent associated videoStreamTrack here; caller can make AudioSources for
                // each GALMELIA track which matches the new videoStreamTrack's stream id.
                _receiverStream?.AddTrack(videoTrack);
            }

            if (track.Kind == TrackKind.Audio)
            {
                var audioTrack = (AudioStreamTrack) e.Track;

                var id = audioTrack.Id;

                _receiverStream?.AddTrack(audioTrack);
            }
        }

        /// <summary>
        /// Answers the initial Jingle offer and emits the session-accept. SessionId is re-applied
        /// after each description call, so the accept carries the id given at session-initiate.
        /// </summary>
        private async Task OutsidePeerSetupCoroutine(JinglePeerConnection outsidePeer, string sdp, string bridgeSessionId)
        {
            var oldsid = outsidePeer.SessionId;

            var offer = new RTCSessionDescription
            {
                type = RTCSdpType.Offer,
                sdp = OfferSdp + "\r\n",
            };

            var op0 = outsidePeer.SetRemoteDescription(ref offer);
            outsidePeer.SessionId = oldsid;

            await _asyncProcessor.ProcessAsync(() => op0.IsDone);

            var offerAnswerOptions = new RTCOfferAnswerOptions
            {
                iceRestart = true
            };

            var op1 = outsidePeer.CreateAnswer(ref offerAnswerOptions);

            await _asyncProcessor.ProcessAsync(() => op1.IsDone);

            var answer = op1.Desc;
            var op2 = outsidePeer.SetLocalDescription(ref answer);
            outsidePeer.SessionId = oldsid;

            await _asyncProcessor.ProcessAsync(() => op2.IsDone);

            var localSdp = answer.sdp;
            // The Unified Plan answer is converted back to Plan B for the Jingle session-accept.
            var planBSdp = _parser.UnifiedPlanToPlanB(localSdp);
            outsidePeer.SessionId = oldsid;

            var info = new JingleSessionAcceptParameters
            {
                RemoteJingleId = outsidePeer.RemoteJingleId,
                LocalJingleId = outsidePeer.LocalJingleId,
                SessionId = outsidePeer.SessionId,
                sdp = planBSdp,
                bridgeSessionId = bridgeSessionId,
            };

            JingleSessionAcceptEvent?.Invoke(info);
        }

        /// <summary>
        /// Copies the camera texture when it has changed. On every 100th frame with a live
        /// connection and no pending request, it starts a stats request, which a later LateTick
        /// hands to CheckStreamStats.
        /// </summary>
        public void LateTick()
        {
            // if the video texture has been lost, do nothing.
            if (_videoStreamSource != null)
            {
                if (_videoStreamDestination != null && _blitter != null)
                {
                    // Texture.updateCount changes when the texture's content is updated, so an
                    // unchanged camera frame is not copied again.
                    if (_videoStreamSource.updateCount != _performanceCounters.PreviousUpdateCount)
                    {
                        Graphics.ExecuteCommandBuffer(_blitter);
                        _performanceCounters.PreviousUpdateCount = _videoStreamSource.updateCount;
                    }

                    _performanceCounters.FrameCounter++;

                    // At 60 frames per second this samples about every 1.7 seconds, and never
                    // while a previous request is still pending.
                    if (_performanceCounters.FrameCounter % 100 == 0 && _theSender != null && _theSender.Connection != null && _currentStats == null)
                    {
                        _currentStats = _theSender.Connection.GetStats();
                    }

                    if (_currentStats != null && _currentStats.IsDone)
                    {
                        CheckStreamStats(_currentStats.Value);
                        _currentStats = null;
                    }
                }
            }
        }

        /// <summary>
        /// Uses outbound RTP stats to classify each sample as high CPU, high bandwidth or normal,
        /// and resizes the sent video once one class has enough samples.
        /// </summary>
        private void CheckStreamStats(RTCStatsReport statsReport)
        {
            IDictionary<string, RTCStats> stats = statsReport.Stats;

            foreach (var key in stats.Keys)
            {
                var report = stats[key];

                var outboundRtp = report as RTCOutboundRTPStreamStats;

                if (outboundRtp != null && outboundRtp.framesSent != 0)
                {
                    // The stats counters are cumulative, so each sample works on deltas from the
                    // values stored last time.
                    var totalEncodeTimeThisPass = outboundRtp.totalEncodeTime - _performanceCounters.LastTotalEncodeTime;

                    var now = DateTime.Now;
                    var seconds = (now - _lastTime).TotalSeconds;

                    var nackThisPass = (int) outboundRtp.nackCount - _performanceCounters.LastNackCount;
                    var pliThisPass = (int) outboundRtp.pliCount - _performanceCounters.LastPliCount;

                    _performanceCounters.NackAccumulator += nackThisPass;
                    _performanceCounters.PliCountAccumulator += pliThisPass;

                    _lastTime = now;
                    _performanceCounters.LastBytesSent = outboundRtp.bytesSent;
                    _performanceCounters.LastFramesSent = outboundRtp.framesSent;
                    _performanceCounters.LastTotalEncodeTime = outboundRtp.totalEncodeTime;
                    _performanceCounters.LastNackCount = (int) outboundRtp.nackCount;
                    _performanceCounters.LastPliCount = (int) outboundRtp.pliCount;

                    _encodeBandwidthStats.RecordValue(totalEncodeTimeThisPass);

                    double n = _encodeBandwidthStats.Count;
                    var mean = _encodeBandwidthStats.Average;
                    var standardDeviation = _encodeBandwidthStats.StandardDeviation;
                    // The bound is the mean plus 1.96 standard errors, a 95% confidence limit: a
                    // mean of 0.5, a standard deviation of 0.2 and n = 4 give 0.5 + 0.2*1.96/2 =
                    // 0.696.
                    var z = 1.96;

                    var max = mean + standardDeviation * z / Math.Sqrt(n);

                    // A sample counts as high CPU when the wall-clock seconds since the previous
                    // sample fall below that bound; with the numbers above, 0.6 s elapsed would
                    // count.
                    var isBadCpu = seconds < max;

                    // The classes are exclusive and checked in this order. A PLI sample weighs
                    // double, and each bandwidth branch clears only its own accumulator.
                    if (isBadCpu)
                    {
                        _performanceCounters.HighCpuCount++;
                    }
                    else if (_performanceCounters.PliCountAccumulator > 0)
                    {
                        Log.Info("UnityWebrtcHandler - CheckStreamStats - pliCountAccumulator {0}", _performanceCounters.PliCountAccumulator);
                        _performanceCounters.HighBandwidthCount += 2;
                        _performanceCounters.PliCountAccumulator = 0;
                    }
                    else if (_performanceCounters.NackAccumulator > 0)
                    {
                        _performanceCounters.HighBandwidthCount++;
                        _performanceCounters.NackAccumulator = 0;
                    }
                    else
                    {
                        _performanceCounters.NormalCount++;
                    }

                    // Six normal samples grow the video. Four high-CPU samples shrink it, as does
                    // a high-bandwidth count over 3, which two PLI samples reach with 4. Either
                    // change resets all counts and the encode statistics.
                    if (_performanceCounters.NormalCount > 5)
                    {
                        MakeBlitterBigger();
                        _encodeBandwidthStats.Clear();

                        _performanceCounters.HighCpuCount = 0;
                        _performanceCounters.HighBandwidthCount = 0;
                        _performanceCounters.NormalCount = 0;
                    }
                    else if (_performanceCounters.HighCpuCount > 3 || _performanceCounters.HighBandwidthCount > 3)
                    {
                        MakeBlitterSmaller();
                        _encodeBandwidthStats.Clear();

                        _performanceCounters.HighCpuCount = 0;
                        _performanceCounters.HighBandwidthCount = 0;
                        _performanceCounters.NormalCount = 0;
                    }
                }
            }
        }

        /// <summary>
        /// Scales the target by 1.25, so 720x400 becomes 900x500. It then caps the result at a
        /// blend, weighted by PreferBatteryLife, between the camera size and a default-width cap.
        /// With a 1280x720 camera the cap is 720x405: PreferBatteryLife 0 allows up to 1280x720,
        /// and 1 clamps 900x500 to 720x405. DebugFixedSize, when it has a value, replaces the cap.
        /// </summary>
        private void MakeBlitterBigger()
        {
            _preferredIncomingVideoSize = new IntVector2((int) (_preferredIncomingVideoSize.x * 1.25), (int) (_preferredIncomingVideoSize.y * 1.25));

            if (_videoStreamSource != null)
            {
                float maximumWidth = Math.Min(_defaultIncomingVideoSize.x, _videoStreamSource.width);

                float maximumHeight = maximumWidth * _videoStreamSource.height / _videoStreamSource.width;

                var width = DebugFixedSize?.x ?? (int) (_videoStreamSource.width * (1 - PreferBatteryLife) + maximumWidth * PreferBatteryLife);
                var height = DebugFixedSize?.y ?? (int) (_videoStreamSource.height * (1 - PreferBatteryLife) + maximumHeight * PreferBatteryLife);

                if (_preferredIncomingVideoSize.x > width || _preferredIncomingVideoSize.y > height)
                {
                    _preferredIncomingVideoSize = new IntVector2(width, height);
                }
            }

            SetupBlitter();
            Assert.That(_videoStreamDestination != null);
            Assert.That(_videoStreamDestination.width > 0 && _videoStreamDestination.height > 0);

            var newTrack = new VideoStreamTrack(_videoStreamDestination);

            if (!ReplaceVideoTrack(newTrack))
            {
                newTrack.Dispose();
            }
        }

        private void MakeBlitterSmaller()
        {
            // Divides by 1.5 and refuses any size under 200 in either dimension: 720x400 becomes
            // 480x266, which is accepted, while the next step to 320x177 is refused and the size
            // stays as it was.
            var size = new IntVector2((int) (_preferredIncomingVideoSize.x / 1.5), (int) (_preferredIncomingVideoSize.y / 1.5));

            if (size.x < 200 || size.y < 200)
            {
                return;
            }

            _preferredIncomingVideoSize = size;

            SetupBlitter();
            Assert.That(_videoStreamDestination != null);
            Assert.That(_videoStreamDestination.width > 0 && _videoStreamDestination.height > 0);

            var newTrack = new VideoStreamTrack(_videoStreamDestination);

            if (!ReplaceVideoTrack(newTrack))
            {
                newTrack.Dispose();
            }
        }

        /// <summary>
        /// For each msid, finds the mids of its media section in OfferSdp and closes them on the
        /// Jingle connection; an msid missing from the offer gives an empty list.
        /// </summary>
        public override void CloseTransceiversForIds(string[] ids)
        {
            foreach (var id in ids)
            {
                var mids = GetMidFromMsid(OfferSdp, id);

                Log.Info($"Stopping tracks for msid: {id} and corresponding mid(s): {string.Join(",", mids)}");

                _theSender.CloseMids(mids);
            }
        }

        /// <summary>
        /// Returns the mids of the first merged media block that has an ssrc line whose msid equals
        /// msid, or an empty array when no block matches.
        /// </summary>
        private string[] GetMidFromMsid(string sdp, string msid)
        {
            var parser = new SdpParser();
            var lines = parser.GetSdpLines(sdp);
            var mediaBlocks = parser.MergeSourceRemoveSdpMediaBlocks(lines);

            foreach (var mediaBlock in mediaBlocks)
            {
                var msidLines = mediaBlock.Where(x => parser.GetSsrcMsid(x) == msid);

                if (msidLines.Any())
                {
                    var tracks =  mediaBlock
                        .Select(x => parser.GetMid(x))
                        .Where(x => !string.IsNullOrEmpty(x))
                        .ToArray();

                    return tracks;
                }
            }

            return new string[] { };
        }

        /// <summary>
        /// Pairs one data peer connection with its channel; the semaphore admits one offer setup at
        /// a time.
        /// </summary>
        public class WebrtcDataChannel : IDisposable
        {
            public readonly SemaphoreSlim DataSetupSemaphore = new SemaphoreSlim(1, 1);

            public RTCPeerConnection Peer;
            public RTCDataChannel DataChannel;

            /// <summary>
            /// False until the channel exists and reports Open; SendRtcDataInternal asserts this
            /// before sending.
            /// </summary>
            public bool CanSend => DataChannel?.ReadyState == RTCDataChannelState.Open;


            public void Send(byte[] message)
            {
                DataChannel.Send(message);
            }

            /// <summary>
            /// Invokes the channel's close handler first so listeners receive the closed state,
            /// then disposes the channel and the peer.
            /// </summary>
            public void Dispose()
            {
                DataChannel?.OnClose();

                DataChannel?.Dispose();
                Peer.Dispose();
            }
        }

        /// <summary>
        /// Mutable state for skipping unchanged blits and for adaptive sizing; the Last* fields
        /// hold the previous cumulative stats values.
        /// </summary>
        private class WebrtcPerformanceCounters
        {
            public long FrameCounter;
            public ulong LastBytesSent;

            public uint LastFramesSent;
            public double LastTotalEncodeTime;
            public int LastNackCount;
            public int NackAccumulator;
            public int LastPliCount;
            public int PliCountAccumulator;

            public uint NormalCount;
            public uint HighCpuCount;
            public uint HighBandwidthCount;
            /// <summary>
            /// The source updateCount at the last blit; it is reset to 0 whenever the source or the
            /// session changes.
            /// </summary>
            public uint PreviousUpdateCount;
        }
    }
}
