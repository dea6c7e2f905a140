// Stand-in of the engine's WebRTC package: peer connections never connect to a remote peer (they
// gather no ICE candidates and open no data channels; the remote tracks that a remote description
// names arrive, and carry nothing); descriptions are kept, and every asynchronous operation is done
// at once. Tracks and streams keep their state.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Unity.Collections;
using UnityEngine;
using UnityEngine.Rendering;

namespace Unity.WebRTC
{
    public enum TrackKind { Audio, Video }
    public enum RTCSdpType { Offer, Pranswer, Answer, Rollback }
    public enum RTCIceCredentialType { Password, OAuth }
    public enum RTCIceTransportPolicy { Relay = 1, All = 3 }
    public enum RTCBundlePolicy { BundlePolicyBalanced, BundlePolicyMaxBundle, BundlePolicyMaxCompat }
    public enum RTCIceConnectionState { New, Checking, Connected, Completed, Failed, Disconnected, Closed, Max }
    public enum RTCIceGatheringState { New, Gathering, Complete }
    public enum RTCDataChannelState { Connecting, Open, Closing, Closed }
    public enum RTCErrorType { None, UnsupportedOperation, InvalidState, InvalidParameter, OperationErrorWithData }

    public delegate void DelegateOnIceCandidate(RTCIceCandidate candidate);
    public delegate void DelegateOnIceConnectionChange(RTCIceConnectionState state);
    public delegate void DelegateOnIceGatheringStateChange(RTCIceGatheringState state);
    public delegate void DelegateOnNegotiationNeeded();
    public delegate void DelegateOnTrack(RTCTrackEvent e);
    public delegate void DelegateOnDataChannel(RTCDataChannel channel);
    public delegate void DelegateOnOpen();
    public delegate void DelegateOnClose();
    public delegate void DelegateOnMessage(byte[] bytes);
    public delegate void DelegateOnAddTrack(MediaStreamTrackEvent e);
    public delegate void DelegateOnRemoveTrack(MediaStreamTrackEvent e);
    public delegate void OnVideoReceived(Texture renderer);

    public static class WebRTC
    {
        public static void UpdateSingle() { }

        /// <summary>
        /// Always BGRA32 here, whatever the device type; the package picks the format according to
        /// the graphics device type.
        /// </summary>
        public static RenderTextureFormat GetSupportedRenderTextureFormat(GraphicsDeviceType type) => RenderTextureFormat.BGRA32;
    }

    public struct RTCError
    {
        public RTCErrorType errorType;
        public string message;
    }

    public class AsyncOperationBase : CustomYieldInstruction
    {
        internal AsyncOperationBase() { CompletionTaskSource.SetResult(true); }

        /// <summary>Done when the operation is: at once here.</summary>
        public TaskCompletionSource<bool> CompletionTaskSource { get; } = new TaskCompletionSource<bool>();
        public bool IsError { get; internal set; }
        public RTCError Error { get; internal set; }
        public bool IsDone { get; internal set; } = true;

        public override bool keepWaiting => !IsDone;
    }

    public class RTCSessionDescriptionAsyncOperation : AsyncOperationBase
    {
        public RTCSessionDescription Desc { get; internal set; }
    }

    public class RTCSetSessionDescriptionAsyncOperation : AsyncOperationBase { }

    public class RTCStatsReportAsyncOperation : AsyncOperationBase
    {
        public RTCStatsReport Value { get; internal set; }
    }

    public struct RTCSessionDescription
    {
        public RTCSdpType type;
        public string sdp;
    }

    public struct RTCOfferAnswerOptions
    {
        public bool iceRestart;
    }

    public struct RTCIceServer
    {
        public string credential;
        public RTCIceCredentialType credentialType;
        public string[] urls;
        public string username;
    }

    public struct RTCConfiguration
    {
        public RTCIceServer[] iceServers;
        public RTCIceTransportPolicy? iceTransportPolicy;
        public RTCBundlePolicy? bundlePolicy;
    }

    public class RTCIceCandidateInit
    {
        public string candidate;
        public string sdpMid;
        public int? sdpMLineIndex;
    }

    public class RTCIceCandidate : IDisposable
    {
        /// <summary>
        /// Keeps the candidate text as given, without parsing it, and drops sdpMid and
        /// sdpMLineIndex; the package parses the string into the candidate's fields.
        /// </summary>
        public RTCIceCandidate(RTCIceCandidateInit candidateInfo)
        {
            Candidate = candidateInfo.candidate;
        }

        public string Candidate { get; }

        public void Dispose() { }
    }

    public class RTCDataChannelInit
    {
        public bool? ordered;
    }

    public class RTCDataChannel : IDisposable
    {
        internal RTCDataChannel(string label) { Label = label; }

        public string Label { get; }
        public RTCDataChannelState ReadyState { get; private set; } = RTCDataChannelState.Connecting;
        public DelegateOnOpen OnOpen { get; set; }
        public DelegateOnClose OnClose { get; set; }
        public DelegateOnMessage OnMessage { get; set; }

        /// <summary>Sending needs an open channel, and no channel opens without a remote peer.</summary>
        public void Send(byte[] msg)
        {
            if (ReadyState != RTCDataChannelState.Open)
                throw new InvalidOperationException("DataChannel is not open");
        }

        public void Send(string msg) => Send(System.Text.Encoding.UTF8.GetBytes(msg ?? ""));

        public void Close()
        {
            if (ReadyState == RTCDataChannelState.Closed) return;
            ReadyState = RTCDataChannelState.Closed;
            OnClose?.Invoke();
        }

        public void Dispose() => Close();
    }

    public abstract class MediaStreamTrack : IDisposable
    {
        internal MediaStreamTrack(TrackKind kind, string id = null)
        {
            Kind = kind;
            Id = id ?? Guid.NewGuid().ToString();
        }

        public string Id { get; }
        public TrackKind Kind { get; }
        public bool Enabled { get; set; } = true;

        /// <summary>
        /// Frees nothing here; in the package, Dispose releases the native track.
        /// </summary>
        public virtual void Dispose() { }
    }

    public class AudioStreamTrack : MediaStreamTrack
    {
        public AudioStreamTrack() : base(TrackKind.Audio) { }

        internal AudioStreamTrack(string id) : base(TrackKind.Audio, id) { }

        /// <summary>Takes the samples; there is no peer to send them to.</summary>
        public void SetData(ref float[] array, int channels, int sampleRate) { }

        public void SetData(ref NativeArray<float> nativeArray, int channels, int sampleRate) { }
    }

    public class VideoStreamTrack : MediaStreamTrack
    {
        public VideoStreamTrack(Texture texture) : base(TrackKind.Video) { Texture = texture; }

        internal VideoStreamTrack(string id) : base(TrackKind.Video, id) { }

        /// <summary>
        /// Nothing raises this event here, not even on tracks built from a remote description,
        /// whose Texture stays null; the package raises it when received video gives the track its
        /// texture.
        /// </summary>
        public event OnVideoReceived OnVideoReceived;

        public Texture Texture { get; }
    }

    public class MediaStreamTrackEvent
    {
        internal MediaStreamTrackEvent(MediaStreamTrack track) { Track = track; }

        public MediaStreamTrack Track { get; }
    }

    public class MediaStream : IDisposable
    {
        readonly List<MediaStreamTrack> m_Tracks = new List<MediaStreamTrack>();

        public string Id { get; } = Guid.NewGuid().ToString();
        public DelegateOnAddTrack OnAddTrack { get; set; }
        public DelegateOnRemoveTrack OnRemoveTrack { get; set; }

        public bool AddTrack(MediaStreamTrack track)
        {
            if (m_Tracks.Contains(track)) return false;
            m_Tracks.Add(track);
            OnAddTrack?.Invoke(new MediaStreamTrackEvent(track));
            return true;
        }

        public void Dispose() => m_Tracks.Clear();
    }

    public class RTCRtpSender : IDisposable
    {
        internal RTCRtpSender(MediaStreamTrack track) { Track = track; }

        public MediaStreamTrack Track { get; private set; }

        /// <summary>
        /// Takes any track, of either kind, and always returns true; the package refuses a track
        /// whose kind differs from the sender's.
        /// </summary>
        public bool ReplaceTrack(MediaStreamTrack track)
        {
            Track = track;
            return true;
        }

        public void Dispose() { }
    }

    public class RTCRtpReceiver : IDisposable
    {
        public MediaStreamTrack Track { get; internal set; }

        public void Dispose() { }
    }

    public class RTCRtpTransceiver : IDisposable
    {
        public string Mid { get; internal set; }
        public RTCRtpSender Sender { get; internal set; }
        public RTCRtpReceiver Receiver { get; internal set; }

        public void Stop() { }
        public void Dispose() { }
    }

    public class RTCTrackEvent
    {
        public MediaStreamTrack Track { get; internal set; }
    }

    public class RTCStats
    {
        public string Id { get; internal set; }
    }

    public class RTCOutboundRTPStreamStats : RTCStats
    {
        public ulong bytesSent { get; internal set; }
        public uint framesSent { get; internal set; }
        public double totalEncodeTime { get; internal set; }
        public uint nackCount { get; internal set; }
        public uint pliCount { get; internal set; }
    }

    public class RTCStatsReport : IDisposable
    {
        public IDictionary<string, RTCStats> Stats { get; } = new Dictionary<string, RTCStats>();

        public void Dispose() { }
    }

    public class RTCPeerConnection : IDisposable
    {
        readonly List<RTCRtpTransceiver> m_Transceivers = new List<RTCRtpTransceiver>();

        public RTCPeerConnection() { }

        public RTCPeerConnection(ref RTCConfiguration configuration) { Configuration = configuration; }

        public RTCConfiguration Configuration { get; }
        public RTCSessionDescription LocalDescription { get; private set; }
        public RTCSessionDescription RemoteDescription { get; private set; }
        public RTCIceConnectionState IceConnectionState { get; private set; } = RTCIceConnectionState.New;

        public DelegateOnIceCandidate OnIceCandidate { get; set; }
        public DelegateOnIceConnectionChange OnIceConnectionChange { get; set; }
        public DelegateOnIceGatheringStateChange OnIceGatheringStateChange { get; set; }
        public DelegateOnNegotiationNeeded OnNegotiationNeeded { get; set; }
        public DelegateOnTrack OnTrack { get; set; }
        public DelegateOnDataChannel OnDataChannel { get; set; }

        public IEnumerable<RTCRtpTransceiver> GetTransceivers() => m_Transceivers.ToArray();

        public RTCRtpSender AddTrack(MediaStreamTrack track, MediaStream stream = null)
        {
            // The stream argument is ignored, and no negotiation-needed callback fires here; the
            // package raises OnNegotiationNeeded after a track is added.
            var sender = new RTCRtpSender(track);
            // Each transceiver gets its mid at once, from the count ("0", "1", and so on), plus a
            // receiver with no track; in the package the mid stays null until a description is
            // applied, and every receiver has a track.
            m_Transceivers.Add(new RTCRtpTransceiver { Mid = m_Transceivers.Count.ToString(), Sender = sender, Receiver = new RTCRtpReceiver() });
            return sender;
        }

        /// <summary>
        /// The options are ignored and the channel stays Connecting, so Send on it always throws;
        /// the package applies options such as ordered.
        /// </summary>
        public RTCDataChannel CreateDataChannel(string label, RTCDataChannelInit options = null) => new RTCDataChannel(label);

        /// <summary>
        /// Drops the candidate; the package hands it to the connection.
        /// </summary>
        public void AddIceCandidate(RTCIceCandidate candidate) { }

        /// <summary>A description with the session's media lines (one per transceiver, all bundled); it carries no address.</summary>
        RTCSessionDescription Describe(RTCSdpType type)
        {
            var sdp = new System.Text.StringBuilder();
            sdp.Append("v=0\r\no=- 0 0 IN IP4 127.0.0.1\r\ns=-\r\nt=0 0\r\n");
            sdp.Append($"a=group:BUNDLE {string.Join(" ", m_Transceivers.Select(t => t.Mid))}\r\n");
            foreach (var transceiver in m_Transceivers)
            {
                var kind = transceiver.Sender?.Track?.Kind == TrackKind.Video ? "video" : "audio";
                sdp.Append($"m={kind} 9 UDP/TLS/RTP/SAVPF 0\r\na=mid:{transceiver.Mid}\r\na=sendrecv\r\n");
            }
            return new RTCSessionDescription { type = type, sdp = sdp.ToString() };
        }

        public RTCSessionDescriptionAsyncOperation CreateOffer(ref RTCOfferAnswerOptions options) =>
            new RTCSessionDescriptionAsyncOperation { Desc = Describe(RTCSdpType.Offer) };

        public RTCSessionDescriptionAsyncOperation CreateAnswer(ref RTCOfferAnswerOptions options)
        {
            if (RemoteDescription.sdp == null)
                return new RTCSessionDescriptionAsyncOperation { IsError = true, Error = new RTCError { errorType = RTCErrorType.InvalidState, message = "no remote description" } };
            return new RTCSessionDescriptionAsyncOperation { Desc = Describe(RTCSdpType.Answer) };
        }

        /// <summary>
        /// Stores the description without checking its text and starts no ICE gathering; the
        /// package reports an unparsable description as an error on the returned operation.
        /// </summary>
        public RTCSetSessionDescriptionAsyncOperation SetLocalDescription(ref RTCSessionDescription desc)
        {
            LocalDescription = desc;
            return new RTCSetSessionDescriptionAsyncOperation();
        }

        /// <summary>Each media line that the remote side sends on, with a track id (its msid), gives a remote track.</summary>
        public RTCSetSessionDescriptionAsyncOperation SetRemoteDescription(ref RTCSessionDescription desc)
        {
            RemoteDescription = desc;
            foreach (var media in (desc.sdp ?? "").Split("\r\nm=").Skip(1))
            {
                var lines = media.Split("\r\n");
                var msid = lines.Select(l => l.StartsWith("a=msid:") ? l.Substring(7) : l.StartsWith("a=ssrc:") && l.Contains(" msid:") ? l.Substring(l.IndexOf(" msid:") + 6) : null).FirstOrDefault(m => m != null);
                if (msid != null && !lines.Contains("a=recvonly") && !lines.Contains("a=inactive"))
                {
                    var trackId = msid.Substring(msid.IndexOf(' ') + 1);
                    // Every call raises OnTrack again for each sending media line, and adds no
                    // transceiver for it, so GetTransceivers lists only local ones; the package
                    // adds a transceiver for each new remote media line and raises OnTrack once
                    // for it.
                    OnTrack?.Invoke(new RTCTrackEvent { Track = media.StartsWith("video") ? new VideoStreamTrack(trackId) : new AudioStreamTrack(trackId) });
                }
            }
            return new RTCSetSessionDescriptionAsyncOperation();
        }

        /// <summary>
        /// Always an empty report, so no RTCOutboundRTPStreamStats ever appears in it; the package
        /// fills the report with the connection's stats.
        /// </summary>
        public RTCStatsReportAsyncOperation GetStats() => new RTCStatsReportAsyncOperation { Value = new RTCStatsReport() };

        public void Close()
        {
            if (IceConnectionState == RTCIceConnectionState.Closed) return;
            IceConnectionState = RTCIceConnectionState.Closed;
            OnIceConnectionChange?.Invoke(IceConnectionState);
        }

        public void Dispose()
        {
            Close();
            m_Transceivers.Clear();
        }
    }

    public static class AudioSourceExtension
    {
        /// <summary>The source would play the remote track; no remote track ever carries sound here.</summary>
        public static void SetTrack(this AudioSource source, AudioStreamTrack track) { }
    }
}
