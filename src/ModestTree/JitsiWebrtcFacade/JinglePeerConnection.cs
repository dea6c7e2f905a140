/*
 * Wraps one RTCPeerConnection, passing its event delegates and its offer, answer, track and ICE
 * calls straight through while keeping public session fields for callers. Each local or remote
 * description with SDP text is parsed before it is applied. As a result, the ICE ufrags,
 * passwords, fingerprints and media ids reflect the most recent description set from either side.
 * Transceivers can be shut down selectively by media id, and Close disposes the underlying
 * connection.
 */
using System;
using System.Collections.Generic;
using Unity.WebRTC;
using UnityEngine;
using Zenject;


namespace ModestTree.JitsiWebrtcFacade
{
    public class JinglePeerConnection
    {
        /// <summary>
        /// These ids are only stored here; nothing in this class reads or writes them.
        /// </summary>
        public string LocalJingleId = null;
        public string RemoteJingleId = null;
        
        public string SessionId = "";
        
        /// <summary>
        /// Each description with SDP text replaces these lists outright rather than appending to
        /// them; they stay empty until such a description is set.
        /// </summary>
        public List<string> IceUfrags = new List<string>();
        public List<string> IcePwds = new List<string>();
        public List<SdpParser.SdpFingerprint> Fingerprints = new List<SdpParser.SdpFingerprint>();
        public List<string> MediaIds = new List<string>();

        private SdpParser _parser = new SdpParser();
        
        /// <summary>
        /// Created in the constructor and owned by this wrapper; Close disposes it, so the
        /// forwarding members must not be used after Close.
        /// </summary>
        public readonly RTCPeerConnection Connection;

        public JinglePeerConnection(ref RTCConfiguration config)
        {
            Connection = new RTCPeerConnection(ref config);
        }

        public DelegateOnDataChannel OnDataChannel
        {
            get => Connection.OnDataChannel;
            set => Connection.OnDataChannel = value;
        }

        public DelegateOnIceCandidate OnIceCandidate
        {
            get => Connection.OnIceCandidate;
            set => Connection.OnIceCandidate = value;
        }

        public DelegateOnIceConnectionChange OnIceConnectionChange
        {
            get => Connection.OnIceConnectionChange;
            set => Connection.OnIceConnectionChange = value;
        }

        public DelegateOnNegotiationNeeded OnNegotiationNeeded
        {
            get => Connection.OnNegotiationNeeded;
            set => Connection.OnNegotiationNeeded = value;
        }

        public DelegateOnTrack OnTrack
        {
            get => Connection.OnTrack;
            set => Connection.OnTrack = value;
        }

        public void AddIceCandidate(RTCIceCandidate candidate)
        {
            Connection.AddIceCandidate(candidate);
        }

        public void Close()
        {
            Connection.Dispose();
        }

        public RTCRtpSender AddTrack(MediaStreamTrack track)
        {
            return Connection.AddTrack(track);
        }

        public RTCRtpSender AddTrack(MediaStreamTrack track, MediaStream stream)
        {
            return Connection.AddTrack(track, stream);
        }

        public RTCSetSessionDescriptionAsyncOperation SetLocalDescription(ref RTCSessionDescription desc)
        {
            // Parsing runs before the native call, so the cached fields change even if the
            // returned operation later reports an error; a null or empty SDP keeps the previous
            // values.
            if (!string.IsNullOrEmpty(desc.sdp))
            {
                _parser.GetSdpLines(desc.sdp);
                IceUfrags = _parser.SdpToUfrags(desc.sdp);
                IcePwds = _parser.SdpToPwds(desc.sdp);
                Fingerprints = _parser.SdpToFingerprints(desc.sdp);
                MediaIds = _parser.GetSdpGroups(desc.sdp);
            }
            return Connection.SetLocalDescription(ref desc);
        }

        public RTCSetSessionDescriptionAsyncOperation SetRemoteDescription(ref RTCSessionDescription desc)
        {
            // Writes the same fields as SetLocalDescription, so after an offer/answer exchange
            // they hold whichever side was set last.
            if (!string.IsNullOrEmpty(desc.sdp))
            {
                _parser.GetSdpLines(desc.sdp);
                IceUfrags = _parser.SdpToUfrags(desc.sdp);
                IcePwds = _parser.SdpToPwds(desc.sdp);
                Fingerprints = _parser.SdpToFingerprints(desc.sdp);
                MediaIds = _parser.GetSdpGroups(desc.sdp);
            }
            return Connection.SetRemoteDescription(ref desc);
        }

        public RTCSessionDescriptionAsyncOperation CreateOffer(ref RTCOfferAnswerOptions options)
        {
            return Connection.CreateOffer(ref options);
        }

        public RTCSessionDescriptionAsyncOperation CreateAnswer(ref RTCOfferAnswerOptions answerOptions)
        {
            return Connection.CreateAnswer(ref answerOptions);
        }

        public void CloseMids(string[] mids)
        {
            // The set makes repeated mids harmless; transceivers whose mid is not listed keep
            // running.
            var closeMids = new HashSet<string>(mids);
            foreach (var transceiver in Connection.GetTransceivers())
            {
                if (closeMids.Contains(transceiver.Mid))
                {
                    // Stop comes first so media halts before the objects are released, and the
                    // receiver's track is disposed before the receiver; a null receiver, sender or
                    // track is skipped.
                    transceiver.Stop();
                    transceiver.Receiver?.Track?.Dispose();
                    transceiver.Receiver?.Dispose();
                    transceiver.Sender?.Dispose();
                    transceiver.Dispose();
                }
            }
        }
    }
}
