/*
 * Translates session descriptions between SDP text and Jingle XML, and rewrites SDP text line by
 * line. Most methods split the SDP into lines with GetSdpLines, make one pass to gather facts per
 * ssrc or per media section, make a second pass to emit the rewritten lines, and then join them
 * with CRLF. JingleToSdp walks a Jingle element through the JingleContent* helpers to build an
 * offer, while SdpToJingle goes the other way through GetSdpXmlByMediaType and its GetSdpContent*
 * helpers. The MergeSource* methods apply source-add and source-remove changes to an existing SDP,
 * and the PlanB/UnifiedPlan methods split or join media sections by ssrc. Session ids pass through
 * two static dictionaries shared by all instances, so a sid keeps the same counterpart for the
 * life of the process.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using ModestTree.Util;

namespace ModestTree.JitsiWebrtcFacade
{
    public class SdpParser
    {
        /// <summary>
        /// Sample SDP in the layout the PlanB methods take as input: one m=audio and one m=video
        /// section under a BUNDLE of "audio video", where the audio section carries a=ssrc lines
        /// for two different ssrc ids.
        /// </summary>
        public const string planbSdpIn = "v=0\r\no=- 7i71kjc8gshfk 2 IN IP4 10.0.9.4\r\ns=-\r\nt=0 0\r\na=group:BUNDLE audio video\r\nm=audio 10000 UDP/TLS/RTP/SAVPF 111 103 104 126\r\nc=IN IP4 10.0.9.4\r\na=rtcp:9 IN IP4 0.0.0.0\r\na=ice-ufrag:32dge1eo4r8f34\r\na=ice-pwd:e36slepg5fp1aruiqm7jd3dhc\r\na=ice-options:trickle\r\na=fingerprint:sha-256 B3:42:C3:72:FF:DD:B9:00:D9:F1:B2:15:14:43:0C:A7:A8:28:65:EA:7B:25:06:25:D4:FB:1A:75:76:EB:76:B4\r\na=setup:actpass\r\na=candidate:1 1 udp 2130706431 10.0.9.4 10000 typ host generation 0 ufrag 32dge1eo4r8f34 network-id 0\r\na=candidate:2 1 udp 1694498815 203.0.113.10 10000 typ srflx raddr 10.0.9.4 rport 10000 generation 0 ufrag 32dge1eo4r8f34 network-id 0\r\na=mid:audio\r\na=extmap:1 urn:ietf:params:rtp-hdrext:ssrc-audio-level\r\na=extmap:5 http://www.ietf.org/id/draft-holmer-rmcat-transport-wide-cc-extensions-01\r\na=sendrecv\r\na=rtcp-mux\r\na=rtpmap:111 opus/48000/2\r\na=rtcp-fb:111 transport-cc\r\na=fmtp:111 minptime=10;useinbandfec=1\r\na=rtpmap:103 ISAC/16000\r\na=rtpmap:104 ISAC/32000\r\na=rtpmap:126 telephone-event/8000\r\na=ssrc:1835179392 cname:mixed\r\na=ssrc:1835179392 label:mixedlabelaudio0\r\na=ssrc:1835179392 msid:mixedmslabel mixedlabelaudio0\r\na=ssrc:1835179392 mslabel:mixedmslabel\r\na=ssrc:2086068796 cname:1sQYB61PjL3HJdDB-1\r\na=ssrc:2086068796 msid:228c1adb-1cb4-4b26-a0d7-3644793fbfa1-1 69160e91-21fd-4556-b830-8d36c82ff7b5-1\r\nm=video 10000 UDP/TLS/RTP/SAVPF 100 107 101\r\nc=IN IP4 10.0.9.4\r\na=rtcp:9 IN IP4 0.0.0.0\r\na=ice-ufrag:32dge1eo4r8f34\r\na=ice-pwd:e36slepg5fp1aruiqm7jd3dhc\r\na=ice-options:trickle\r\na=fingerprint:sha-256 B3:42:C3:72:FF:DD:B9:00:D9:F1:B2:15:14:43:0C:A7:A8:28:65:EA:7B:25:06:25:D4:FB:1A:75:76:EB:76:B4\r\na=setup:actpass\r\na=candidate:1 1 udp 2130706431 10.0.9.4 10000 typ host generation 0 ufrag 32dge1eo4r8f34 network-id 0\r\na=candidate:2 1 udp 1694498815 203.0.113.10 10000 typ srflx raddr 10.0.9.4 rport 10000 generation 0 ufrag 32dge1eo4r8f34 network-id 0\r\na=mid:video\r\na=extmap:3 http://www.webrtc.org/experiments/rtp-hdrext/abs-send-time\r\na=extmap:5 http://www.ietf.org/id/draft-holmer-rmcat-transport-wide-cc-extensions-01\r\na=sendrecv\r\na=rtcp-mux\r\na=rtpmap:100 VP8/90000\r\na=rtcp-fb:100 ccm fir\r\na=rtcp-fb:100 nack\r\na=rtcp-fb:100 nack pli\r\na=rtcp-fb:100 transport-cc\r\na=fmtp:100 x-google-start-bitrate=800\r\na=rtpmap:107 H264/90000\r\na=rtcp-fb:107 ccm fir\r\na=rtcp-fb:107 nack\r\na=rtcp-fb:107 nack pli\r\na=rtcp-fb:107 transport-cc\r\na=fmtp:107 x-google-start-bitrate=800;profile-level-id=42e01f;level-asymmetry-allowed=1;packetization-mode=1;\r\na=rtpmap:101 VP9/90000\r\na=rtcp-fb:101 ccm fir\r\na=rtcp-fb:101 nack\r\na=rtcp-fb:101 nack pli\r\na=rtcp-fb:101 transport-cc\r\na=fmtp:101 x-google-start-bitrate=800\r\na=ssrc:3608968424 cname:mixed\r\na=ssrc:3608968424 label:mixedlabelvideo0\r\na=ssrc:3608968424 msid:mixedmslabel mixedlabelvideo0\r\na=ssrc:3608968424 mslabel:mixedmslabel\r\n";

        /// <summary>
        /// Sample SDP in the layout UnifiedPlanToPlanB takes as input: three m= sections with
        /// numeric mids 0, 1 and 2 (two audio, one video). Each section holds at most one ssrc, and
        /// the BUNDLE line lists those mids.
        /// </summary>
        public const string unifiedPlanSdpIn = "v=0\r\no=- 3854937428428562946 2 IN IP4 127.0.0.1\r\ns=-\r\nt=0 0\r\na=group:BUNDLE 0 1 2\r\na=msid-semantic: WMS 94788b53-6570-4007-86b3-69435886e3c1 97e21283-99bc-4ef4-80ec-47bcae8dd3ce\r\nm=audio 9 UDP/TLS/RTP/SAVPF 111\r\nc=IN IP4 0.0.0.0\r\na=rtcp:9 IN IP4 0.0.0.0\r\na=ice-ufrag:4amB\r\na=ice-pwd:l3MkXOacy9JpqnNW/R9FBPXS\r\na=ice-options:trickle\r\na=fingerprint:sha-256 A3:64:41:69:70:00:76:62:9D:C9:63:53:8D:56:7F:DA:31:68:A1:AC:98:B1:51:B3:89:CE:12:C7:3D:8F:AB:1A\r\na=setup:active\r\na=mid:0\r\na=extmap:1 urn:ietf:params:rtp-hdrext:ssrc-audio-level\r\na=extmap:5 http://www.ietf.org/id/draft-holmer-rmcat-transport-wide-cc-extensions-01\r\na=sendrecv\r\na=rtcp-mux\r\na=rtpmap:111 opus/48000/2\r\na=rtcp-fb:111 transport-cc\r\na=fmtp:111 minptime=10;useinbandfec=1\r\na=ssrc:1985045291 cname:FqCjpd1EK31KyaYx\r\na=ssrc:1985045291 msid:97e21283-99bc-4ef4-80ec-47bcae8dd3ce audio\r\na=ssrc:1985045291 mslabel:97e21283-99bc-4ef4-80ec-47bcae8dd3ce\r\na=ssrc:1985045291 label:audio\r\nm=audio 9 UDP/TLS/RTP/SAVPF 111\r\nc=IN IP4 0.0.0.0\r\na=rtcp:9 IN IP4 0.0.0.0\r\na=ice-ufrag:4amB\r\na=ice-pwd:l3MkXOacy9JpqnNW/R9FBPXS\r\na=ice-options:trickle\r\na=fingerprint:sha-256 A3:64:41:69:70:00:76:62:9D:C9:63:53:8D:56:7F:DA:31:68:A1:AC:98:B1:51:B3:89:CE:12:C7:3D:8F:AB:1A\r\na=setup:active\r\na=mid:1\r\na=extmap:1 urn:ietf:params:rtp-hdrext:ssrc-audio-level\r\na=extmap:5 http://www.ietf.org/id/draft-holmer-rmcat-transport-wide-cc-extensions-01\r\na=recvonly\r\na=rtcp-mux\r\na=rtpmap:111 opus/48000/2\r\na=rtcp-fb:111 transport-cc\r\na=fmtp:111 minptime=10;useinbandfec=1\r\nm=video 9 UDP/TLS/RTP/SAVPF 100 101\r\nc=IN IP4 0.0.0.0\r\na=rtcp:9 IN IP4 0.0.0.0\r\na=ice-ufrag:4amB\r\na=ice-pwd:l3MkXOacy9JpqnNW/R9FBPXS\r\na=ice-options:trickle\r\na=fingerprint:sha-256 A3:64:41:69:70:00:76:62:9D:C9:63:53:8D:56:7F:DA:31:68:A1:AC:98:B1:51:B3:89:CE:12:C7:3D:8F:AB:1A\r\na=setup:active\r\na=mid:2\r\na=extmap:3 http://www.webrtc.org/experiments/rtp-hdrext/abs-send-time\r\na=extmap:5 http://www.ietf.org/id/draft-holmer-rmcat-transport-wide-cc-extensions-01\r\na=sendrecv\r\na=rtcp-mux\r\na=rtpmap:100 VP8/90000\r\na=rtcp-fb:100 transport-cc\r\na=rtcp-fb:100 ccm fir\r\na=rtcp-fb:100 nack\r\na=rtcp-fb:100 nack pli\r\na=rtpmap:101 VP9/90000\r\na=rtcp-fb:101 transport-cc\r\na=rtcp-fb:101 ccm fir\r\na=rtcp-fb:101 nack\r\na=rtcp-fb:101 nack pli\r\na=fmtp:101 profile-id=0\r\na=ssrc:1469348858 cname:FqCjpd1EK31KyaYx\r\na=ssrc:1469348858 msid:94788b53-6570-4007-86b3-69435886e3c1 camera2\r\na=ssrc:1469348858 mslabel:94788b53-6570-4007-86b3-69435886e3c1\r\na=ssrc:1469348858 label:camera2\r\n";

        /// <summary>
        /// Result of JingleToSdp. When the jingle element is empty, only Sdp is set (to "v=0") and
        /// the dictionary stays null, so callers must check it before use.
        /// </summary>
        public class JingleSdpConvertResult
        {
            /// <summary>
            /// Filled by GetDescriptionMsid. The key is the owner attribute of a source's ssrc-info
            /// and the value is the msid strings found for that owner, at most one per description
            /// element because the lookup stops at the first msid parameter. Example: two contents
            /// whose sources both belong to owner "p1" give ["S1 T1", "S2 T2"] under "p1".
            /// </summary>
            public System.Collections.Generic.Dictionary<string, List<string>> JitsiIdToMsidsDictionary;
            public string Sdp;
        }

        /// <summary>
        /// Static, so every SdpParser instance shares the mapping and it lasts for the process.
        /// JingleSidToSdpSid and SdpSidToJingleSid always write both maps together, which keeps
        /// each entry the inverse of the other.
        /// </summary>
        public static Dictionary<String, String> jingleToSdpSids = new Dictionary<String, String>();
        /// <summary>
        /// Inverse of jingleToSdpSids, from SDP session id to Jingle sid. SdpSidToJingleSid also
        /// stores identity pairs here for ids it has not seen before.
        /// </summary>
        public static Dictionary<String, String> sdpToJingleSids = new Dictionary<String, String>();
        /// <summary>
        /// One generator shared by all instances, used by JingleSidToSdpSid to draw new numeric
        /// session ids.
        /// </summary>
        public static System.Random random = new System.Random();

        public Dictionary<String, String> mediaIdsUnifiedToB = new Dictionary<String, String>();

        /// <summary>
        /// Gives ssrc lines that have an empty or "-" stream id a real one. For each a=ssrc line
        /// whose second space-separated token is exactly "msid:", "msid:-", "mslabel:" or
        /// "mslabel:-", the stream part is replaced with a GUID shared by all such lines in one
        /// media section. Example: "a=ssrc:5 msid:- t1" becomes "a=ssrc:5 msid:G t1", where G is
        /// the section's GUID. Lines with a concrete stream id fall into the final else and pass
        /// through untouched.
        /// </summary>
        public string AddMslabels(string content)
        {
            var lines = GetSdpLines(content);
            var newLines = new List<string>();
            // This first GUID covers any matching a=ssrc lines that appear before the first m=
            // line; each m= line below replaces it.
            var mslabelUuid = System.Guid.NewGuid().ToString();
            foreach (var line in lines)
            {
                if (line.StartsWith("m="))
                {
                    // new media section
                    mslabelUuid = System.Guid.NewGuid().ToString();
                }
                // Only a=ssrc lines with a " msid:" or " mslabel:" parameter go on to token
                // inspection; every other line is copied unchanged.
                if (!line.StartsWith("a=ssrc:") ||
                    (!line.Contains(" msid:") && !line.Contains(" mslabel:")))
                {
                    newLines.Add(line);
                    continue;
                }

                // The line is split on single spaces: token 0 is "a=ssrc:<id>", token 1 is the
                // parameter with its value, and token 2 (for msid) is the track id. An msid line
                // with an empty stream id, such as "a=ssrc:5 msid: t1", therefore has token 1
                // equal to "msid:" and token 2 equal to "t1".
                var tokens = line.Split(' ');
                if (tokens[1] == "msid:")
                {
                    // Puts the GUID straight after "msid:" and keeps the track token, giving
                    // "a=ssrc:5 msid:G t1".
                    newLines.Add(tokens[0] + " " + tokens[1] + mslabelUuid + " " + tokens[2]);
                }
                else if (tokens[1] == "msid:-")
                {
                    newLines.Add(tokens[0] + " msid:" + mslabelUuid + " " + tokens[2]);
                }

                else if (tokens[1] == "mslabel:")
                {
                    // mslabel carries only the stream id, so no third token is written: "a=ssrc:5
                    // mslabel:" becomes "a=ssrc:5 mslabel:G".
                    newLines.Add(tokens[0] + " " + tokens[1] + mslabelUuid);
                }
                else if (tokens[1] == "mslabel:-")
                {
                    newLines.Add(tokens[0] + " mslabel:" + mslabelUuid);
                }
                else
                {
                    newLines.Add(line);
                }
            }
            // GetSdpLines leaves a trailing empty element when the input ends with a newline, so
            // joining with CRLF restores that final CRLF; the same holds for the other methods
            // that split and rejoin this way without dropping empty lines.
            return string.Join("\r\n", newLines);
        }

        /// <summary>
        /// Makes sure a session-level a=msid-semantic line exists. If one appears before the first
        /// m= line, the text is copied as is. Otherwise "a=msid-semantic:WMS *" is inserted
        /// immediately before the first m= line. An SDP with neither an m= line nor an
        /// msid-semantic line comes back unchanged.
        /// </summary>
        public string AddMsidSemanticStar(string newSdp)
        {
            var newLines = GetSdpLines(newSdp);
            var outLines = new List<string>();
            var foundMsidSemantic = false;
            foreach (var line in newLines)
            {
                // Once the flag is set, whether by finding a line or by inserting one, every
                // remaining line is copied without inspection, so at most one line is ever
                // inserted.
                if (foundMsidSemantic)
                {
                    outLines.Add(line);
                }
                else if (line.StartsWith("a=msid-semantic:"))
                {
                    outLines.Add(line);
                    foundMsidSemantic = true;
                }
                else if (line.StartsWith("m="))
                {
                    outLines.Add("a=msid-semantic:WMS *");
                    outLines.Add(line);
                    foundMsidSemantic = true;
                }
                else
                {
                    outLines.Add(line);
                }
            }
            return string.Join("\r\n", outLines);
        }

        /// <summary>
        /// Adds "b=AS:&lt;kbps&gt;" directly under each m=video line and leaves other sections as
        /// they are. Example: kbps 500 turns "m=video 9 UDP/TLS/RTP/SAVPF 100" into that line
        /// followed by "b=AS:500". Existing b= lines are not removed, so a section that already had
        /// one ends up with both.
        /// </summary>
        public string RestrictVideoBandwidths(string sdp, int kbps)
        {
            var sdpLines = GetSdpLines(sdp);
            List<string> sdpLinesOut = new List<string>();
            foreach (var line in sdpLines)
            {
                // The trailing space limits the match to m= lines whose media token is exactly
                // "video".
                if (line.StartsWith("m=video "))
                {
                    sdpLinesOut.Add(line);
                    sdpLinesOut.Add("b=AS:" + kbps.ToString());
                    continue;
                }
                sdpLinesOut.Add(line);
            }

            return string.Join("\r\n", sdpLinesOut);
        }

        /// <summary>
        /// Inserts a random cname line for every ssrc that has none. The first pass records, per
        /// ssrc, whether any of its lines is a cname. The second pass emits "a=ssrc:&lt;id&gt;
        /// cname:&lt;guid&gt;" in front of the first line of each ssrc that lacked one, then copies
        /// the lines as they were.
        /// </summary>
        public string AddMissingCnames(string sdpUnified)
        {
            var sdpLines = GetSdpLines(sdpUnified);
            var sdpLinesOut = new List<string>();
            var ssrcHasCname = new Dictionary<string, bool>();
            foreach (var line in sdpLines)
            {
                if (line.StartsWith("a=ssrc:"))
                {
                    // The key is the whole text before the first space, including the "a=ssrc:"
                    // prefix, for example "a=ssrc:123" for "a=ssrc:123 msid:S T". The inserted
                    // line is built by appending to that same key.
                    int spaceIndex = line.IndexOf(" ");
                    string ssrc = line.Substring(0, spaceIndex);
                    string parameter = line.Substring(spaceIndex + 1);
                    if (!ssrcHasCname.ContainsKey(ssrc))
                    {
                        // The entry is seeded to false only on first sight, so a later non-cname
                        // line cannot clear a true value set by an earlier cname line.
                        ssrcHasCname[ssrc] = false;
                    }

                    if (parameter.StartsWith("cname:"))
                    {
                        ssrcHasCname[ssrc] = true;
                    }
                }
            }

            var ssrcAlreadyAdded = new Dictionary<string, bool>();
            foreach (var line in sdpLines)
            {
                if (line.StartsWith("a=ssrc:"))
                {
                    int spaceIndex = line.IndexOf(" ");
                    string ssrc = line.Substring(0, spaceIndex);
                    // ssrcAlreadyAdded limits the insertion to once per ssrc, placed in front of
                    // its first line, even when the ssrc has several lines.
                    if (!ssrcHasCname[ssrc] && !ssrcAlreadyAdded.ContainsKey(ssrc))
                    {
                        sdpLinesOut.Add(ssrc + " cname:" + System.Guid.NewGuid().ToString());
                        ssrcAlreadyAdded[ssrc] = true;
                    }
                    sdpLinesOut.Add(line);
                }
                else
                {
                    sdpLinesOut.Add(line);
                }
            }
            return string.Join("\r\n", sdpLinesOut);
        }

        /// <summary>
        /// Rewrites every direction attribute by its position among all direction lines in the SDP:
        /// the first three found become a=recvonly and every later one becomes a=sendonly. The
        /// count is of direction lines, not of m= sections, so a section without a direction line
        /// does not advance it. Example: five sections with one direction line each give recvonly,
        /// recvonly, recvonly, sendonly, sendonly.
        /// </summary>
        public string MakeRemoteStreamsSendOnly(string newSdp)
        {
            var linesIn = GetSdpLines(newSdp);
            var linesOut = new List<string>();
            int count = 0;
            foreach (var line in linesIn)
            {
                // Matches whole lines only; all four direction values are counted and rewritten,
                // a=inactive included.
                if (line == "a=sendrecv" || line == "a=sendonly" || line == "a=recvonly" || line == "a=inactive")
                {
                    count++;
                    if (count > 3)
                    {
                        linesOut.Add("a=sendonly");
                    }
                    else
                    {
                        linesOut.Add("a=recvonly");
                    }
                }
                else
                {
                    linesOut.Add(line);
                }
            }
            return linesOut.Join("\r\n");
        }

        /// <summary>
        /// Returns the ssrc id from an a=ssrc line, or an empty string for any other line. Example:
        /// "a=ssrc:123 cname:x" gives "123". A bare "a=ssrc:123" also gives "123", since Split
        /// always returns at least one token.
        /// </summary>
        public string GetSsrcId(string ssrcLine)
        {
            if (!ssrcLine.StartsWith("a=ssrc:"))
            {
                return string.Empty;
            }
            string line = ssrcLine.Substring(7);
            string ssrcId = string.Empty;
            string[] tokens = line.Split(' ');
            if (tokens.Length > 0)
            {
                ssrcId = tokens[0];
            }
            return ssrcId;
        }

        /// <summary>
        /// Returns everything after the first "msid:" in an a=ssrc line, that is, the stream id and
        /// track id together. Example: "a=ssrc:1 msid:S T" gives "S T". Lines that do not start
        /// with "a=ssrc:" give an empty string.
        /// </summary>
        public string GetSsrcMsid(string ssrcLine)
        {
            if (!ssrcLine.StartsWith("a=ssrc:"))
            {
                return string.Empty;
            }
            return ssrcLine.Substring(ssrcLine.IndexOf("msid:") + "msid:".Length);
        }

        /// <summary>
        /// Despite the parameter name, expects an a=mid line and returns its value: "a=mid:2" gives
        /// "2". Any other line gives an empty string.
        /// </summary>
        public string GetMid(string ssrcLine)
        {
            if (!ssrcLine.StartsWith("a=mid:"))
            {
                return string.Empty;
            }
            return ssrcLine.Substring("a=mid:".Length);
        }

        /// <summary>
        /// Rewrites ssrc lines so each ssrc's lines sit together and carry label and mslabel lines.
        /// Pass one groups all a=ssrc lines by id in input order and notes which ssrcs already have
        /// a label, an mslabel or an msid line. Pass two appends label and mslabel lines derived
        /// from the msid where they are absent. Pass three copies non-ssrc lines in place and emits
        /// each ssrc's whole group where its first line was. Example: a lone "a=ssrc:7 msid:S T"
        /// comes out as that line followed by "a=ssrc:7 label:T" and "a=ssrc:7 mslabel:S".
        /// </summary>
        public string ExpandMslabelLabels(string newSdp)
        {
            var linesIn = GetSdpLines(newSdp);
            var mslabelsBySsrcId = new Dictionary<string, List<string>>();
            var hasLabelBySsrcId = new Dictionary<string, bool>();
            var hasMslabelBySsrcId = new Dictionary<string, bool>();
            var msidBySsrcId = new Dictionary<string, string>();
            foreach (var line in linesIn)
            {
                if (!line.StartsWith("a=ssrc:"))
                {
                    continue;
                }
                var ssrcId = GetSsrcId(line);
                if (!mslabelsBySsrcId.ContainsKey(ssrcId))
                {
                    mslabelsBySsrcId[ssrcId] = new List<string>();
                }
                mslabelsBySsrcId[ssrcId].Add(line);
                // The leading space matters: " mslabel:" does not contain " label:", because the
                // character before "label:" there is "s". Mslabel lines therefore do not count as
                // labels.
                if (line.Contains(" label:"))
                {
                    hasLabelBySsrcId[ssrcId] = true;
                }
                if (line.Contains(" mslabel:"))
                {
                    hasMslabelBySsrcId[ssrcId] = true;
                }
                if (line.Contains(" msid:"))
                {
                    // If an ssrc has more than one msid line, the last one wins and is the one
                    // used to derive the label and mslabel.
                    msidBySsrcId[ssrcId] = line;
                }
            }

            foreach (var ssrcId in mslabelsBySsrcId.Keys)
            {
                // Ssrcs with no msid line get nothing added; their label and mslabel lines, if
                // any, are kept as they were.
                if (msidBySsrcId.ContainsKey(ssrcId))
                {
                    var msidLine = msidBySsrcId[ssrcId];
                    var msidLabel = GetSsrcMsidLabel(msidLine);
                    var msidMslabel = GetSsrcMsidMslabel(msidLine);
                    if (!hasLabelBySsrcId.ContainsKey(ssrcId))
                    {
                        mslabelsBySsrcId[ssrcId].Add(msidLabel);
                    }
                    if (!hasMslabelBySsrcId.ContainsKey(ssrcId))
                    {
                        mslabelsBySsrcId[ssrcId].Add(msidMslabel);
                    }
                }
            }

            var linesOut = new List<string>();
            var includedLinesBySsrcId = new Dictionary<string, bool>();
            foreach (var line in linesIn)
            {
                if (!line.StartsWith("a=ssrc:"))
                {
                    linesOut.Add(line);
                    continue;
                }
                var ssrcId = GetSsrcId(line);
                // Each ssrc's whole group is emitted on first sight and later lines for the same
                // id are skipped. This moves scattered lines of one ssrc together without
                // duplicating them.
                if (!includedLinesBySsrcId.ContainsKey(ssrcId))
                {
                    includedLinesBySsrcId[ssrcId] = true;
                    linesOut.AddRange(mslabelsBySsrcId[ssrcId]);
                }
            }
            return string.Join("\r\n", linesOut);
        }

        /// <summary>
        /// Copies each section's ssrc msid up to a media-level a=msid line. Pass one records, for
        /// each a=mid line, the msid of the last a=ssrc msid line seen after it. Pass two writes
        /// "a=msid:&lt;stream&gt; &lt;track&gt;" directly after that a=mid line. Example: "a=mid:1"
        /// followed later by "a=ssrc:9 msid:S T" gains "a=msid:S T" right under "a=mid:1". Existing
        /// a=msid lines are kept, so a section may end up with two.
        /// </summary>
        public string InsertMsidsFromSsrcs(string sdp)
        {
            var sdpLines = GetSdpLines(sdp);
            var sdpLinesOut = new List<string>();
            var msidLinesByMid = new Dictionary<string, string>();
            var currentMid = "";
            foreach (var line in sdpLines)
            {
                if (line.StartsWith("a=mid:"))
                {
                    // The whole a=mid line is the key, not just its value. Ssrc msid lines seen
                    // before any a=mid are stored under the empty string, which no a=mid line can
                    // equal, so they are never emitted.
                    currentMid = line;
                }
                if (line.StartsWith("a=ssrc:") && line.Contains(" msid:"))
                {
                    msidLinesByMid[currentMid] = GetMsidLine(line);
                }
            }

            foreach (var line in sdpLines)
            {
                if (line.StartsWith("a=mid:"))
                {
                    sdpLinesOut.Add(line);
                    if (msidLinesByMid.ContainsKey(line))
                    {
                        sdpLinesOut.Add(msidLinesByMid[line]);
                    }
                }
                else
                {
                    sdpLinesOut.Add(line);
                }
            }
            return string.Join("\r\n", sdpLinesOut);
        }

        /// <summary>
        /// Turns "a=ssrc:&lt;id&gt; msid:&lt;params&gt;" into "a=msid:&lt;params&gt;" by cutting a
        /// prefix whose length is built from the line's own id. Example: "a=ssrc:9 msid:S T" gives
        /// "a=msid:S T".
        /// </summary>
        private string GetMsidLine(string ssrcMsid)
        {
            var ssrcId = GetSsrcId(ssrcMsid);
            var prefixLength = "a=ssrc:" + ssrcId + " msid:";
            var msidParams = ssrcMsid.Substring(prefixLength.Length);
            return "a=msid:" + msidParams;
        }

        /// <summary>
        /// Builds a label line from the track id, which is the second token of the msid value.
        /// Example: "a=ssrc:7 msid:S T" gives "a=ssrc:7 label:T". The msid value needs two tokens.
        /// </summary>
        private string GetSsrcMsidLabel(string ssrcMsid)
        {
            var ssrcId = GetSsrcId(ssrcMsid);
            var prefixLength = "a=ssrc:" + ssrcId + " msid:";
            var tokens = ssrcMsid.Substring(prefixLength.Length).Split(' ');
            return "a=ssrc:" + ssrcId + " label:" + tokens[1];
        }

        /// <summary>
        /// Builds an mslabel line from the stream id, which is the first token of the msid value:
        /// "a=ssrc:7 msid:S T" gives "a=ssrc:7 mslabel:S".
        /// </summary>
        private string GetSsrcMsidMslabel(string ssrcMsid)
        {
            var ssrcId = GetSsrcId(ssrcMsid);
            var prefixLength = "a=ssrc:" + ssrcId + " msid:";
            var tokens = ssrcMsid.Substring(prefixLength.Length).Split(' ');
            return "a=ssrc:" + ssrcId + " mslabel:" + tokens[0];
        }

        /// <summary>
        /// The ICE server list that XmppServicesToRtcIceConfiguration builds from an extdisco
        /// services element.
        /// </summary>
        [Serializable]
        public struct RtcIceConfiguration
        {
            public RtcIceServer[] iceServers;
        }

        /// <summary>
        /// One server per extdisco service that has a host. urls holds a single url; username and
        /// credential come from the service's username and password attributes and are empty when
        /// those are absent.
        /// </summary>
        [Serializable]
        public struct RtcIceServer
        {
            public string credential;
            public string username;
            public string[] urls;
        }

        /// <summary>
        /// One fingerprint entry as SdpToFingerprints collects it: the hash name in keyType, the
        /// colon-separated digest in fingerprint, and the a=setup role in setup.
        /// </summary>
        public struct SdpFingerprint
        {
            public string fingerprint;
            public string keyType;
            public string setup;
        }

        public SdpParser() { }

        /// <summary>
        /// Maps a Jingle sid to a numeric SDP session id, creating and recording one on first use
        /// so the same sid always yields the same id. The new value is random.Next() * 536870911 +
        /// random.Next(), computed as a long. Each draw is below 2^31, so the result stays under
        /// about 1.2e18, inside the long range. It is redrawn until the string is a key in neither
        /// map, so it cannot clash with any recorded sid or id. A null jingleSid makes the
        /// dictionary lookup throw ArgumentNullException.
        /// </summary>
        public static string JingleSidToSdpSid(string jingleSid)
        {
            if (SdpParser.jingleToSdpSids.ContainsKey(jingleSid))
            {
                return SdpParser.jingleToSdpSids[jingleSid];
            }
            long rand = random.Next() * 536870911L + random.Next();
            while (SdpParser.jingleToSdpSids.ContainsKey(rand.ToString()) || SdpParser.sdpToJingleSids.ContainsKey(rand.ToString()))
            {
                rand = random.Next() * 536870911L + random.Next();
            }
            var result = rand.ToString();
            // Both directions are written so SdpSidToJingleSid can recover the original sid from
            // the generated id.
            SdpParser.jingleToSdpSids[jingleSid] = result;
            SdpParser.sdpToJingleSids[result] = jingleSid;
            return result;
        }

        /// <summary>
        /// Maps an SDP session id back to its Jingle sid. An id not seen before is treated as its
        /// own Jingle sid and recorded in both maps as an identity pair, so a later
        /// JingleSidToSdpSid on that value returns the same string. Example: an unseen "123"
        /// returns "123", and both maps gain "123" -&gt; "123".
        /// </summary>
        public static string SdpSidToJingleSid(string sdpSid)
        {
            string result = sdpSid;
            if (SdpParser.sdpToJingleSids.ContainsKey(sdpSid))
            {
                result = SdpParser.sdpToJingleSids[sdpSid];
            }
            else
            {
                SdpParser.sdpToJingleSids[sdpSid] = sdpSid;
                SdpParser.jingleToSdpSids[sdpSid] = sdpSid;
            }
            return result;
        }

        /// <summary>
        /// Builds SDP text from the jingle child (urn:xmpp:jingle:1) of elIn. It writes v=, o=
        /// (with the sid mapped by JingleSidToSdpSid and an address from the first candidate), s=
        /// and t=. It then adds one a=group line per group child and one media section per content
        /// child, with all group lines before all sections whatever their XML order. Every appended
        /// piece starts with CRLF, so the text has no trailing line break. The same owner-to-msid
        /// dictionary is passed to every content and returned with the SDP.
        /// </summary>
        public JingleSdpConvertResult JingleToSdp(XElement elIn)
        {
            var jingle = elIn.Element(XNamespace.Get("urn:xmpp:jingle:1") + "jingle");
            string sdp, sessionId, ip, groups, contents;
            sdp = "v=0";
            // XElement.IsEmpty is true only for an element with no content at all, so a bare
            // jingle element returns just "v=0".
            if (jingle.IsEmpty)
            {
                return new JingleSdpConvertResult
                {
                    Sdp = sdp,
                };
            }
            sessionId = JingleSidToSdpSid(jingle.Attribute("sid")?.Value);
            ip = UnityPlatformHelper.IsWebGL ? "0.0.0.0" : GetIpFromJingle(jingle);
            sdp += "\r\no=- " + sessionId + " 2 IN IP4 " + ip;
            sdp += "\r\ns=-";
            sdp += "\r\nt=0 0";
            if (UnityPlatformHelper.IsWebGL)
            {
                sdp += "\r\na=msid-semantic: WMS *";
            }
            groups = "";
            contents = "";
            var jitsiIdToMsidsDictionary = new Dictionary<string, List<string>>();
            foreach (var descendant in jingle.Elements())
            {
                if (descendant != null)
                {
                    if (descendant.Name?.LocalName == "group")
                    {
                        groups += JingleGroupToSdp(descendant);
                    }
                    if (descendant.Name?.LocalName == "content")
                    {
                        contents += JingleContentToSdp(descendant, jitsiIdToMsidsDictionary);
                    }
                }
            }

            // Groups are concatenated before contents so the a=group line sits in the session
            // part, ahead of the first m= line.
            sdp += groups;
            sdp += contents;
            return new JingleSdpConvertResult
            {
                Sdp = sdp,
                JitsiIdToMsidsDictionary = jitsiIdToMsidsDictionary,
            };
        }

        /// <summary>
        /// Reorders media sections so all audio sections come first, then video, then application,
        /// keeping the original order within each type. The session part is rebuilt by
        /// SortSdpMediaBlocksPreamble, which drops empty lines and raises the o= version by one,
        /// and empty lines are removed from the whole result. Example: sections video, audio,
        /// application come out as audio, video, application.
        /// </summary>
        public string SortSdpMediaBlocks(string sdp)
        {
            var mediaBlocks = new Dictionary<string, List<string>>();
            mediaBlocks["audio"] = new List<string>();
            mediaBlocks["video"] = new List<string>();
            mediaBlocks["application"] = new List<string>();
            var result = new List<string>();
            var lines = GetSdpLines(sdp);
            result.AddRange(SortSdpMediaBlocksPreamble(lines));
            // mediaType stays null through the session part, so those lines are not added to any
            // media list and appear only once, through the rebuilt preamble.
            string mediaType = null;
            foreach (var line in lines)
            {
                if (line.StartsWith("m=audio"))
                {
                    mediaType = "audio";
                }
                if (line.StartsWith("m=video"))
                {
                    mediaType = "video";
                }
                if (line.StartsWith("m=application"))
                {
                    mediaType = "application";
                }

                // continue lines from previous block if none is a new block
                if (!string.IsNullOrEmpty(mediaType))
                {
                    // An m= line of any other type, such as m=text, leaves mediaType unchanged, so
                    // that line and its section are filed under the type of the section before it.
                    mediaBlocks[mediaType].Add(line);
                }
            }

            result.AddRange(mediaBlocks["audio"]);
            result.AddRange(mediaBlocks["video"]);
            result.AddRange(mediaBlocks["application"]);
            // Dropping empty lines also removes the trailing empty element, so the result never
            // ends with CRLF.
            var resultClean = new List<string>();
            foreach (var line in result)
            {
                if (!string.IsNullOrEmpty(line))
                {
                    resultClean.Add(line);
                }
            }
            return string.Join("\r\n", resultClean);
        }

        /// <summary>
        /// Merges a source-add SDP into the current one. First, media sections of newSdp that reuse
        /// an ssrc already in oldSdp are dropped. The preamble step then rebuilds the old session
        /// part with a raised version and a group line extended by the new mids, followed by all
        /// old sections. The body step appends the new sections with codecs copied from the old
        /// ones and mids numbered after the old ones. Empty lines are removed before joining.
        /// </summary>
        public string MergeSourceAddSdp(string oldSdp, string newSdp)
        {
            var oldSdpLines = GetSdpLines(oldSdp);
            var newSdpLines = MergeSourceAddSdp_ReduceNewMediaBlocks(GetSdpLines(newSdp), oldSdpLines);
            var mergedLines = new List<string>();
            mergedLines.AddRange(MergeSourceAddSdpPreamble(oldSdpLines, newSdpLines));
            mergedLines.AddRange(MergeSourceAddSdpBody(oldSdpLines, newSdpLines));
            var nonEmptyLines = mergedLines.Where(line => !string.IsNullOrEmpty(line)).ToList();
            return string.Join("\r\n", nonEmptyLines);
        }

        /// <summary>
        /// Keeps newSdp's session part and each of its media sections that shares no ssrc with
        /// oldSdp. Ssrcs are compared by the "a=ssrc:&lt;id&gt;" token, such as "a=ssrc:123".
        /// Example: if old holds ssrc 123 and new has sections with ssrcs 123 and 456, only the 456
        /// section survives.
        /// </summary>
        private List<string> MergeSourceAddSdp_ReduceNewMediaBlocks(List<string> newSdpLines, List<string> oldSdpLines)
        {
            var linesOut = new List<string>();
            var existingSsrcs = new Dictionary<string, bool>();
            foreach (var line in oldSdpLines)
            {
                if (line.StartsWith("a=ssrc:"))
                {
                    var tokens = line.Split(' ');
                    if (tokens.Length > 0)
                    {
                        existingSsrcs[tokens[0]] = true;
                    }
                }
            }

            var inPreamble = true;
            var mediaBlock = new List<string>();
            foreach (var line in newSdpLines)
            {
                if (line.StartsWith("m="))
                {
                    inPreamble = false;
                    // At the first m= line the collected block is still empty, because the session
                    // lines went straight to linesOut, so this check adds nothing. From the second
                    // m= line on, it flushes the section that just ended.
                    if (!MergeSourceAddSdp_BlockHasSsrcs(mediaBlock, existingSsrcs))
                    {
                        linesOut.AddRange(mediaBlock);
                    }
                    mediaBlock = new List<string>();
                }
                if (inPreamble)
                {
                    linesOut.Add(line);
                }
                else
                {
                    mediaBlock.Add(line);
                }
            }
            // Flushes the last section, which no following m= line closed. It is skipped when
            // newSdp has no m= line at all.
            if (!inPreamble && !MergeSourceAddSdp_BlockHasSsrcs(mediaBlock, existingSsrcs))
            {
                linesOut.AddRange(mediaBlock);
            }
            return linesOut;
        }

        /// <summary>
        /// Ensures an a=ice-options:trickle line. If any line already begins with
        /// "a=ice-options:trickle", the lines are returned unchanged. Otherwise every a=ice-options
        /// line is dropped, whatever its value, and a single "a=ice-options:trickle" is added right
        /// after the t= line. Example: sections carrying "a=ice-options:renomination" lose those
        /// lines, and the session part gains the trickle line.
        /// </summary>
        public string AddIceOptionsTrickle(string offerSdp)
        {
            var sdpLines = GetSdpLines(offerSdp);
            var sdpLinesOut = new List<string>();
            var hasTrickle = false;
            foreach (var line in sdpLines)
            {
                if (line.StartsWith("a=ice-options:trickle"))
                {
                    hasTrickle = true;
                }
            }
            if (!hasTrickle)
            {
                foreach (var line in sdpLines)
                {
                    if (line.StartsWith("a=ice-options:"))
                    {
                        continue;
                    }
                    if (line.StartsWith("t="))
                    {
                        sdpLinesOut.Add(line);
                        sdpLinesOut.Add("a=ice-options:trickle");
                    }
                    else
                    {
                        sdpLinesOut.Add(line);
                    }
                }
            }
            else
            {
                // The input list is used as is, so joining yields the input with each line break
                // written as CRLF.
                sdpLinesOut = sdpLines;
            }
            return string.Join("\r\n", sdpLinesOut);
        }

        /// <summary>
        /// Returns true as soon as one a=ssrc line's first token, such as "a=ssrc:123", is a key of
        /// existingSsrcLines. A block without ssrc lines gives false.
        /// </summary>
        private bool MergeSourceAddSdp_BlockHasSsrcs(List<string> mediaBlock, Dictionary<string, bool> existingSsrcLines)
        {
            foreach (var line in mediaBlock)
            {
                if (line.StartsWith("a=ssrc:"))
                {
                    var tokens = line.Split(' ');
                    if (tokens.Length > 0 && existingSsrcLines.ContainsKey(tokens[0]))
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Despite its name, returns the old session part followed by all old media sections. It
        /// writes v=0, the o=, s= and t= lines of oldSdp with the o= version raised by one, and the
        /// first a=group line extended with the new mids. It then adds the first a=ice-ufrag,
        /// a=ice-pwd and a=fingerprint lines found anywhere in oldSdp, which may come from the
        /// first media section, and finally every old line from the first m= to the end. Other old
        /// session attributes, such as a=msid-semantic, are not carried over.
        /// </summary>
        public List<string> MergeSourceAddSdpPreamble(List<string> oldSdpLines, List<string> sourceAddSdpLines)
        {
            var preamble = new List<string>();
            preamble.Add("v=0");
            foreach (var line in oldSdpLines)
            {
                if (line.StartsWith("o="))
                {
                    // The session version is the third token. Example: "o=- 123 2 IN IP4 x"
                    // becomes "o=- 123 3 IN IP4 x". A non-numeric version parses as 0 and becomes
                    // 1.
                    var tokens = line.Split(' ');
                    if (tokens.Length > 2)
                    {
                        int version = 0;
                        int.TryParse(tokens[2], out version);
                        version++;
                        tokens[2] = version.ToString();
                    }
                    preamble.Add(string.Join(" ", tokens));
                }
                if (line.StartsWith("s="))
                {
                    preamble.Add(line);
                }
                if (line.StartsWith("t="))
                {
                    preamble.Add(line);
                }
            }
            foreach (var line in oldSdpLines)
            {
                if (line.StartsWith("a=group:"))
                {
                    // Only the first group line is used; the break stops at it.
                    preamble.Add(MergeSourceAddSdpPreambleGroups(line, oldSdpLines, sourceAddSdpLines));
                    break;
                }
            }
            foreach (var line in oldSdpLines)
            {
                if (line.StartsWith("a=ice-ufrag:"))
                {
                    preamble.Add(line);
                    break;
                }
            }
            foreach (var line in oldSdpLines)
            {
                if (line.StartsWith("a=ice-pwd:"))
                {
                    preamble.Add(line);
                    break;
                }
            }
            foreach (var line in oldSdpLines)
            {
                if (line.StartsWith("a=fingerprint:"))
                {
                    preamble.Add(line);
                    break;
                }
            }
            // Copies all old sections verbatim, including their ssrc and mid lines, so the merged
            // SDP still describes every old source.
            var inMediaBlocks = false;
            foreach (var line in oldSdpLines)
            {
                if (line.StartsWith("m="))
                {
                    inMediaBlocks = true;
                }
                if (inMediaBlocks)
                {
                    preamble.Add(line);
                }
            }
            return preamble;
        }

        /// <summary>
        /// Builds media sections from the reduced source-add lines. mid starts at the number of old
        /// a=mid lines minus one, which is the last old mid when old mids run 0..n-1. Each new m=
        /// line loses its trailing "0" format and gains the payload ids of the first old section of
        /// its type, followed by that old section's description lines. The other new lines are
        /// copied except c= and a=rtcp:, and each a=mid is renumbered. Example: old mids 0, 1 and 2
        /// give new mids 3 and 4, the numbers MergeSourceAddSdpPreambleGroups appends to the group
        /// line.
        /// </summary>
        public List<string> MergeSourceAddSdpBody(List<string> oldSdpLines, List<string> sourceAddSdpLines)
        {
            var body = new List<string>();
            int mid = -1;
            foreach (var line in oldSdpLines)
            {
                if (line.StartsWith("a=mid:"))
                {
                    mid++;
                }
            }
            var inMediaBlocks = false;
            foreach (var line in sourceAddSdpLines)
            {
                if (line.StartsWith("m="))
                {
                    var mediaLine = line;
                    inMediaBlocks = true;
                    // Cutting one character leaves the trailing space, so the first payload id is
                    // appended without adding another. Example: "m=audio 9 UDP/TLS/RTP/SAVPF 0"
                    // with old rtpmaps 111 and 103 becomes "m=audio 9 UDP/TLS/RTP/SAVPF 111 103".
                    if (mediaLine.EndsWith(" 0"))
                    {
                        mediaLine = mediaLine.Substring(0, mediaLine.Length - 1);
                    }
                    var tokens = mediaLine.Split(' ');
                    // The media type is the first token after "m=", such as "audio" from
                    // "m=audio". An m= line with no type text produces neither a section header
                    // nor a description.
                    if (tokens.Length > 0 && tokens[0].Length > 2)
                    {
                        var mediaType = tokens[0].Substring(2);
                        var description = MergeSourceAddSdpBodyDescription(mediaType, oldSdpLines);
                        var newMediaLine = mediaLine;
                        var rtpmapLines = description.Where(l => l.StartsWith("a=rtpmap:")).ToList();
                        var isFirst = true;
                        foreach (var rtpmapLine in rtpmapLines)
                        {
                            // Substring(9) drops "a=rtpmap:", so the first token is the payload
                            // id, such as "111" from "a=rtpmap:111 opus/48000/2".
                            var rtpmapTokens = rtpmapLine.Substring(9).Split(' ');
                            if (rtpmapTokens.Length > 0)
                            {
                                if (!isFirst)
                                {
                                    newMediaLine += " ";
                                }
                                newMediaLine += rtpmapTokens[0];
                            }
                            isFirst = false;
                        }
                        body.Add(newMediaLine);
                        body.AddRange(description);
                    }
                }
                else if (inMediaBlocks && !line.StartsWith("c=") && !line.StartsWith("a=rtcp:"))
                {
                    // c= and a=rtcp: lines from the source-add are skipped because the copied old
                    // description already carries its own c= and a=rtcp: lines, and keeping both
                    // would repeat them.
                    var lineOut = line;
                    if (line.StartsWith("a=mid:"))
                    {
                        // Numbering continues after the old mids in order of appearance, matching
                        // the numbers appended to the group line.
                        mid++;
                        lineOut = "a=mid:" + mid.ToString();
                    }
                    body.Add(lineOut);
                }
            }
            return body;
        }

        /// <summary>
        /// Converts an SDP into serialized Jingle XML keyed by name. "sid" holds the Jingle sid
        /// from the o= line, "group" holds the serialized group element, and each BUNDLE name maps
        /// to a serialized content element. The i-th group name is paired with the i-th m= line's
        /// media type, so names must be listed in m= order and must not outnumber the m= lines.
        /// Example: "a=group:BUNDLE audio video" with m=audio then m=video gives keys "audio" and
        /// "video". Without a group line, only "sid" and "group" are set.
        /// </summary>
        public Dictionary<string, string> SdpToJingle(string theSdp, string creator)
        {
            var jingle = new Dictionary<string, string>();
            var sdpLines = GetSdpLines(theSdp);
            jingle["sid"] = SdpSidToJingleSid(GetSdpSid(sdpLines));
            jingle["group"] = GetSdpGroup(sdpLines);
            var groupNames = GetSdpGroupNames(GetSdpGroupLine(sdpLines));
            var mediaTypes = GetSdpMediaTypes(sdpLines);
            for (int i = 0; i < groupNames.Count; i++)
            {
                var name = groupNames[i];
                var mediaType = mediaTypes[i];
                // GetSdpXmlByMediaType collects lines from every section of that media type, so
                // two audio sections both contribute to each audio content.
                jingle[name] = GetSdpXmlByMediaType(sdpLines, creator, name, mediaType);
            }
            return jingle;
        }

        /// <summary>
        /// Strips every carriage return and splits on line feeds, so both CRLF and LF input work.
        /// Example: "v=0\r\ns=-\r\n" gives ["v=0", "s=-", ""]; the trailing empty element is kept.
        /// </summary>
        public List<string> GetSdpLines(string theSdp)
        {
            return new List<string>(theSdp.Replace("\r", "").Split('\n'));
        }

        /// <summary>
        /// Collects the ssrc attribute of every source element in the ssma namespace at any depth
        /// under the iq, in document order. Empty or missing values are skipped; duplicates are
        /// kept.
        /// </summary>
        public List<string> SourceRemoveSsrcs(XElement iqElement)
        {
            XNamespace ssmaNs = "urn:xmpp:jingle:apps:rtp:ssma:0";
            var ssrcs = new List<string>();
            foreach (var source in iqElement.Descendants(ssmaNs + "source"))
            {
                var ssrc = source.Attribute("ssrc")?.Value;
                if (!string.IsNullOrEmpty(ssrc))
                {
                    ssrcs.Add(ssrc);
                }
            }
            return ssrcs;
        }

        /// <summary>
        /// Applies a source-remove to the current SDP without deleting any lines. The session part
        /// is rebuilt with a raised o= version. Each media section that holds any removed ssrc id,
        /// either in an a=ssrc line or as an a=ssrc-group member, has its direction lines turned
        /// into a=inactive; other sections are copied unchanged. Ids are compared bare, such as
        /// "123", as SourceRemoveSsrcs returns them. An empty removeSsrcIds list leaves every
        /// section as it is.
        /// </summary>
        public string MergeSourceRemoveSdp(string oldSdp, List<string> removeSsrcIds)
        {
            var oldSdpLines = GetSdpLines(oldSdp);
            var sdpLinesOut = new List<string>();
            sdpLinesOut.AddRange(SortSdpMediaBlocksPreamble(oldSdpLines));
            foreach (var mediaBlock in MergeSourceRemoveSdpMediaBlocks(oldSdpLines))
            {
                var removeBlock = false;
                var blockSsrcIds = MergeSourceRemoveSdpMediaBlockSsrcIds(mediaBlock);
                foreach (var ssrcId in removeSsrcIds)
                {
                    if (blockSsrcIds.Contains(ssrcId))
                    {
                        removeBlock = true;
                        break;
                    }
                }
                if (removeBlock)
                {
                    sdpLinesOut.AddRange(MergeSourceRemoveSdpMakeInactive(mediaBlock));
                }
                else
                {
                    sdpLinesOut.AddRange(mediaBlock);
                }
            }
            return string.Join("\r\n", sdpLinesOut);
        }

        /// <summary>
        /// Returns the second token of the first o= line, the session id: "o=- 123 2 IN IP4 x"
        /// gives "123". Without an o= line, Split of "" yields a single empty token and the result
        /// is "".
        /// </summary>
        public string GetSdpSid(List<string> sdpLines)
        {
            var sid = "";
            var tokens = FindSdpOriginLine(sdpLines).Split(' ');
            if (tokens.Length > 1)
            {
                sid = tokens[1];
            }
            return sid;
        }

        /// <summary>
        /// Returns every a=ice-pwd value in document order, duplicates included, so an SDP that
        /// repeats the same password in each section yields one entry per section. Substring(10)
        /// drops "a=ice-pwd:".
        /// </summary>
        public List<string> SdpToPwds(string sdp)
        {
            var pwds = new List<string>();
            sdp = sdp.Replace("\r", "");
            foreach (var line in sdp.Split('\n'))
            {
                if (line.StartsWith("a=ice-pwd:"))
                {
                    pwds.Add(line.Substring(10));
                }
            }
            return pwds;
        }

        /// <summary>
        /// Works like SdpToPwds for a=ice-ufrag values; 12 is the length of "a=ice-ufrag:".
        /// </summary>
        public List<string> SdpToUfrags(string sdp)
        {
            var ufrags = new List<string>();
            sdp = sdp.Replace("\r", "");
            foreach (var line in sdp.Split('\n'))
            {
                if (line.StartsWith("a=ice-ufrag:"))
                {
                    ufrags.Add(line.Substring(12));
                }
            }
            return ufrags;
        }

        /// <summary>
        /// Collects fingerprint and setup pairs per section. current holds the latest fingerprint,
        /// hash and setup seen and is never reset. At each m= line a copy is added if all three
        /// fields are set, and one more copy is added at the end. Example: two sections, each with
        /// its own fingerprint and setup, give two entries, since the second m= adds section one's
        /// values and the end adds section two's. A session-level pair with two sections that have
        /// none of their own gives three identical entries.
        /// </summary>
        public List<SdpFingerprint> SdpToFingerprints(string sdp)
        {
            var fingerprints = new List<SdpFingerprint>();
            var current = default(SdpFingerprint);
            sdp = sdp.Replace("\r", "");
            foreach (var line in sdp.Split('\n'))
            {
                if (line.StartsWith("a=fingerprint:"))
                {
                    // 14 is the length of "a=fingerprint:". Token 0 is the hash name, such as
                    // "sha-256", and token 1 is the digest.
                    var tokens = line.Substring(14).Split(' ');
                    if (tokens.Length > 1)
                    {
                        current.keyType = tokens[0];
                        current.fingerprint = tokens[1];
                    }
                }
                if (line.StartsWith("a=setup:"))
                {
                    current.setup = line.Substring(8);
                }
                if (line.StartsWith("m=") && !string.IsNullOrEmpty(current.fingerprint) && !string.IsNullOrEmpty(current.keyType) && !string.IsNullOrEmpty(current.setup))
                {
                    // SdpFingerprint is a struct, so Add stores a copy, and later changes to
                    // current do not alter entries already added.
                    fingerprints.Add(current);
                }
            }
            // The actpass default applies only to the final entry; entries added at m= lines need
            // an explicit a=setup line.
            if (string.IsNullOrEmpty(current.setup))
            {
                current.setup = "actpass";
            }
            if (!string.IsNullOrEmpty(current.fingerprint) && !string.IsNullOrEmpty(current.keyType) && !string.IsNullOrEmpty(current.setup))
            {
                fingerprints.Add(current);
            }
            return fingerprints;
        }

        /// <summary>
        /// Replaces all a=setup lines, session-level ones included, with a single "a=setup:actpass"
        /// right after each m= line, so every section ends up with exactly one setup line of that
        /// value.
        /// </summary>
        public string AddSetupAttributes(string sdp)
        {
            var sdpLines = GetSdpLines(sdp);
            var sdpLinesOut = new List<string>();
            foreach (var line in sdpLines)
            {
                if (line.StartsWith("a=setup:"))
                {
                    continue;
                }
                if (line.StartsWith("m="))
                {
                    sdpLinesOut.Add(line);
                    sdpLinesOut.Add("a=setup:actpass");
                }
                else
                {
                    sdpLinesOut.Add(line);
                }
            }
            return string.Join("\r\n", sdpLinesOut);
        }

        /// <summary>
        /// Builds an ICE configuration from the extdisco services child of iqElement, with one
        /// server per service child that has a host attribute. Services without a host are skipped,
        /// and an empty services element gives an empty array.
        /// </summary>
        public RtcIceConfiguration XmppServicesToRtcIceConfiguration(XElement iqElement)
        {
            var configuration = default(RtcIceConfiguration);
            XNamespace extdiscoNs = "urn:xmpp:extdisco:1";
            var services = iqElement.Element(extdiscoNs + "services").Elements();
            var iceServers = new List<RtcIceServer>();
            foreach (var service in services)
            {
                RtcIceServer iceServer;
                if (XmppServiceToRtcIceServer(service, out iceServer))
                {
                    iceServers.Add(iceServer);
                }
            }
            configuration.iceServers = iceServers.ToArray();
            return configuration;
        }

        /// <summary>
        /// Wraps the string-out overload into a single struct. The struct is filled even when the
        /// result is false, in which case it holds empty username and credential and an empty urls
        /// array.
        /// </summary>
        public bool XmppServiceToRtcIceServer(XElement serviceElement, out RtcIceServer configuration)
        {
            string credential, username;
            string[] urls;
            var result = XmppServiceToRtcIceServer(serviceElement, out credential, out username, out urls);
            configuration = new RtcIceServer { credential = credential, username = username, urls = urls };
            return result;
        }

        /// <summary>
        /// Rewrites ssrc lines so every ssrc carries an msid of the form "&lt;stream&gt;
        /// &lt;track&gt;" and only cname and msid lines remain. It records each ssrc's own msid,
        /// mslabel and label, and notes media-level a=msid lines per section. It fills absent or
        /// "-" stream and track ids with GUIDs or with the section's a=msid track id, and makes
        /// ssrc-group members copy the first member's ids. Finally it emits, for each ssrc, its
        /// cname lines and one msid line; label lines, mslabel lines and other ssrc parameters are
        /// dropped.
        /// </summary>
        public string AddMissingMslabelsMsids(string sdpPlanB)
        {
            var sdpLines = GetSdpLines(sdpPlanB);
            var sdpLinesOut = new List<string>();
            var missingMsid = new Dictionary<string, bool>();
            var missingMslabel = new Dictionary<string, bool>();
            var missingLabel = new Dictionary<string, bool>();
            var msidBySsrc = new Dictionary<string, string>();
            var mslabelBySsrc = new Dictionary<string, string>();
            var labelBySsrc = new Dictionary<string, string>();

            // Pass one: every ssrc starts with all three flags set to true. A line "a=ssrc:<id>
            // msid:", "mslabel:" or "label:" clears its flag and stores the text after the prefix,
            // such as "S T" from "a=ssrc:5 msid:S T".
            foreach (var line in sdpLines)
            {
                if (line.StartsWith("a=ssrc:"))
                {
                    var ssrcId = GetSsrcId(line);
                    if (!missingMsid.ContainsKey(ssrcId))
                    {
                        missingMsid[ssrcId] = true;
                    }
                    if (!missingMslabel.ContainsKey(ssrcId))
                    {
                        missingMslabel[ssrcId] = true;
                    }
                    if (!missingLabel.ContainsKey(ssrcId))
                    {
                        missingLabel[ssrcId] = true;
                    }
                    var msidPrefix = "a=ssrc:" + ssrcId + " msid:";
                    var mslabelPrefix = "a=ssrc:" + ssrcId + " mslabel:";
                    var labelPrefix = "a=ssrc:" + ssrcId + " label:";
                    if (line.StartsWith(msidPrefix))
                    {
                        missingMsid[ssrcId] = false;
                        msidBySsrc[ssrcId] = line.Substring(msidPrefix.Length);
                    }
                    if (line.StartsWith(mslabelPrefix))
                    {
                        missingMslabel[ssrcId] = false;
                        mslabelBySsrc[ssrcId] = line.Substring(mslabelPrefix.Length);
                    }
                    if (line.StartsWith(labelPrefix))
                    {
                        missingLabel[ssrcId] = false;
                        labelBySsrc[ssrcId] = line.Substring(labelPrefix.Length);
                    }
                }
            }

            // Pass two: mediaIndex 0 is the session part and the first section is 1, so index n is
            // the n-th m= section. Each a=msid line is stored for its section, with a "-" stream
            // id replaced by that section's GUID.
            var mediaIndex = 0;
            var mediaMsids = new Dictionary<int, string>();
            var mediaHasMsid = new Dictionary<int, bool>();
            mediaHasMsid[mediaIndex] = false;
            var mediaMslabel = System.Guid.NewGuid().ToString();
            foreach (var line in sdpLines)
            {
                if (line.StartsWith("m="))
                {
                    mediaIndex++;
                    mediaHasMsid[mediaIndex] = false;
                    mediaMslabel = System.Guid.NewGuid().ToString();
                }
                if (line.StartsWith("a=msid:"))
                {
                    mediaHasMsid[mediaIndex] = true;
                    var msid = line.Substring("a=msid:".Length);
                    var tokens = msid.Split(' ');
                    if (tokens.Length > 0 && tokens[0] == "-")
                    {
                        tokens[0] = mediaMslabel;
                    }
                    msid = string.Join(" ", tokens);
                    mediaMsids[mediaIndex] = msid;
                }
            }

            for (int i = 0; i < mediaIndex; i++)
            {
                if (mediaMsids.ContainsKey(i))
                {
                    var tokens = mediaMsids[i].Split(' ');
                    if (tokens[0] == "-")
                    {
                        tokens[0] = System.Guid.NewGuid().ToString();
                    }
                    mediaMsids[i] = string.Join(" ", tokens);
                }
            }

            // Pass four: composes a provisional msid for each ssrc line. An ssrc without a label
            // draws a new GUID on each of its lines, and one without an mslabel takes its
            // section's GUID; a line carrying its own mslabel or label overrides those.
            var blockMslabel = System.Guid.NewGuid().ToString();
            foreach (var line in sdpLines)
            {
                if (line.StartsWith("m="))
                {
                    blockMslabel = System.Guid.NewGuid().ToString();
                }
                if (line.StartsWith("a=ssrc:"))
                {
                    var ssrcId = GetSsrcId(line);
                    if (missingLabel[ssrcId])
                    {
                        labelBySsrc[ssrcId] = System.Guid.NewGuid().ToString();
                    }
                    if (missingMslabel[ssrcId])
                    {
                        mslabelBySsrc[ssrcId] = blockMslabel;
                    }
                    var mslabelPrefix = "a=ssrc:" + ssrcId + " mslabel:";
                    var labelPrefix = "a=ssrc:" + ssrcId + " label:";
                    if (line.StartsWith(mslabelPrefix))
                    {
                        mslabelBySsrc[ssrcId] = line.Substring(mslabelPrefix.Length);
                    }
                    if (line.StartsWith(labelPrefix))
                    {
                        labelBySsrc[ssrcId] = line.Substring(labelPrefix.Length);
                    }
                    msidBySsrc[ssrcId] = mslabelBySsrc[ssrcId] + " " + labelBySsrc[ssrcId];
                }
            }

            // Pass five: recounts sections so mediaIndex again names the section of the current
            // line. An absent or "-" mslabel is replaced by a new GUID on each line of that ssrc,
            // so the value that remains is the one drawn at its last line. An absent or "-" label
            // becomes a GUID, or the track id of the section's a=msid line when there is one.
            // Example: a section with "a=msid:S T" and an ssrc without a label gives that ssrc the
            // label T.
            mediaIndex = 0;
            foreach (var line in sdpLines)
            {
                if (line.StartsWith("m="))
                {
                    mediaIndex++;
                }
                if (line.StartsWith("a=ssrc:"))
                {
                    var ssrcId = GetSsrcId(line);
                    if (missingMslabel[ssrcId] || mslabelBySsrc[ssrcId] == "-")
                    {
                        mslabelBySsrc[ssrcId] = System.Guid.NewGuid().ToString();
                    }
                    if (missingLabel[ssrcId] || labelBySsrc[ssrcId] == "-")
                    {
                        labelBySsrc[ssrcId] = System.Guid.NewGuid().ToString();
                        // mediaHasMsid has an entry for every section index from 0 to the last, so
                        // this lookup holds for any line; mediaMsids is read only when the flag is
                        // true.
                        if (mediaHasMsid[mediaIndex])
                        {
                            var tokens = mediaMsids[mediaIndex].Split(' ');
                            if (tokens.Length > 1)
                            {
                                labelBySsrc[ssrcId] = tokens[1];
                            }
                        }
                    }
                    msidBySsrc[ssrcId] = mslabelBySsrc[ssrcId] + " " + labelBySsrc[ssrcId];
                }
            }

            // Pass six: in "a=ssrc-group:FID 111 222", token 1 is the first ssrc, and each later
            // token copies its mslabel, label and msid, so all members of a group share one msid.
            // The first ssrc must already be known from an a=ssrc line.
            foreach (var line in sdpLines)
            {
                if (line.StartsWith("a=ssrc-group:"))
                {
                    var tokens = line.Split(' ');
                    for (int i = 2; i < tokens.Length; i++)
                    {
                        var firstSsrcId = tokens[1];
                        var ssrcId = tokens[i];
                        mslabelBySsrc[ssrcId] = mslabelBySsrc[firstSsrcId];
                        labelBySsrc[ssrcId] = labelBySsrc[firstSsrcId];
                        msidBySsrc[ssrcId] = mslabelBySsrc[ssrcId] + " " + labelBySsrc[ssrcId];
                    }
                }
            }

            // Pass seven: non-ssrc lines are copied. Of the ssrc lines, only cname lines are kept
            // as they are, and msid lines are rewritten with the composed value. An ssrc that had
            // no msid line gets one inserted at its first a=ssrc line, placed after that line if
            // it is a cname.
            foreach (var line in sdpLines)
            {
                if (!line.StartsWith("a=ssrc:"))
                {
                    sdpLinesOut.Add(line);
                }
                else
                {
                    var ssrcId = GetSsrcId(line);
                    if (line.StartsWith("a=ssrc:" + ssrcId + " cname:"))
                    {
                        sdpLinesOut.Add(line);
                    }
                    if (line.StartsWith("a=ssrc:" + ssrcId + " msid:"))
                    {
                        sdpLinesOut.Add("a=ssrc:" + ssrcId + " msid:" + msidBySsrc[ssrcId]);
                    }
                    if (missingMsid[ssrcId])
                    {
                        sdpLinesOut.Add("a=ssrc:" + ssrcId + " msid:" + msidBySsrc[ssrcId]);
                        // Clearing the flag limits the inserted msid line to one per ssrc.
                        missingMsid[ssrcId] = false;
                    }
                }
            }
            return string.Join("\r\n", sdpLinesOut);
        }

        /// <summary>
        /// Drops every a=setup line, session-level and media-level alike, and rejoins the rest with
        /// CRLF.
        /// </summary>
        public string RemoveSetupLines(string sdpPlanB)
        {
            return string.Join("\r\n", GetSdpLines(sdpPlanB).Where(line => !line.StartsWith("a=setup:")).ToList());
        }

        /// <summary>
        /// Builds an ICE url as
        /// "&lt;type&gt;:&lt;host&gt;:&lt;port&gt;?transport=&lt;transport&gt;", leaving out each
        /// part whose attribute is absent. Example: type "turn", host "h", port "3478" and
        /// transport "udp" give "turn:h:3478?transport=udp"; with only host "h", the url is "h". A
        /// missing or empty host returns false with empty strings and an empty urls array.
        /// </summary>
        public bool XmppServiceToRtcIceServer(XElement serviceElement, out string credential, out string username, out string[] urls)
        {
            var port = "";
            if (serviceElement.Attribute("port") != null)
            {
                port = ":" + serviceElement.Attribute("port").Value;
            }
            var type = "";
            if (serviceElement.Attribute("type") != null)
            {
                type = serviceElement.Attribute("type").Value + ":";
            }
            var transport = "";
            if (serviceElement.Attribute("transport") != null)
            {
                transport = "?transport=" + serviceElement.Attribute("transport").Value;
            }
            var host = serviceElement.Attribute("host")?.Value ?? "";
            var url = type + host + port + transport;
            if (string.IsNullOrEmpty(host))
            {
                username = string.Empty;
                credential = string.Empty;
                urls = new string[0];
                return false;
            }
            username = serviceElement.Attribute("username")?.Value ?? "";
            credential = serviceElement.Attribute("password")?.Value ?? "";
            urls = new string[] { url };
            return true;
        }

        /// <summary>
        /// Returns every a=candidate line in document order with the "a=" removed, so
        /// "a=candidate:1 1 udp ..." becomes "candidate:1 1 udp ...".
        /// </summary>
        public List<string> GetSdpCandidates(string sdp)
        {
            var candidates = new List<string>();
            foreach (var line in GetSdpLines(sdp))
            {
                if (line.StartsWith("a=candidate:"))
                {
                    candidates.Add("candidate:" + line.Substring(12));
                }
            }
            return candidates;
        }

        /// <summary>
        /// Adds Jingle candidate attributes to candidateOut from an SDP candidate string, with or
        /// without an "a=" prefix. Tokens map in order to foundation, component, transport,
        /// priority, ip and port; token 6 ("typ") is skipped and token 7 is the type. From token 8
        /// on, tokens are read as name/value pairs, and raddr, rport, generation and network-id
        /// become rel-addr, rel-port, generation and network; other names, such as ufrag, are
        /// skipped. A random id and protocol "udp" are always added. Adding an attribute name that
        /// candidateOut already has throws InvalidOperationException.
        /// </summary>
        public void CandidateToXml(XElement candidateOut, string candidateIn)
        {
            // For input with neither prefix, the first ten characters, the length of "candidate:",
            // are dropped.
            var candidate = candidateIn.Substring(10);
            if (candidateIn.StartsWith("a=candidate:"))
            {
                candidate = candidateIn.Substring("a=candidate:".Length);
            }
            if (candidateIn.StartsWith("candidate:"))
            {
                candidate = candidateIn.Substring("candidate:".Length);
            }
            var tokens = candidate.Split(' ');
            if (tokens.Length > 0)
            {
                candidateOut.Add(new XAttribute("foundation", tokens[0]));
            }
            if (tokens.Length > 1)
            {
                candidateOut.Add(new XAttribute("component", tokens[1]));
            }
            if (tokens.Length > 2)
            {
                candidateOut.Add(new XAttribute("transport", tokens[2]));
            }
            if (tokens.Length > 3)
            {
                candidateOut.Add(new XAttribute("priority", tokens[3]));
            }
            if (tokens.Length > 4)
            {
                candidateOut.Add(new XAttribute("ip", tokens[4]));
            }
            if (tokens.Length > 5)
            {
                candidateOut.Add(new XAttribute("port", tokens[5]));
            }
            if (tokens.Length > 7)
            {
                candidateOut.Add(new XAttribute("type", tokens[7]));
            }
            // Stepping by two keeps names and values aligned. Example: "... typ srflx raddr A
            // rport 5000 generation 0" yields rel-addr A, rel-port 5000 and generation 0.
            for (int i = 8; i < tokens.Length; i += 2)
            {
                var hasValue = tokens.Length > i + 1;
                if (tokens[i] == "raddr" && hasValue)
                {
                    candidateOut.Add(new XAttribute("rel-addr", tokens[i + 1]));
                }
                if (tokens[i] == "rport" && hasValue)
                {
                    candidateOut.Add(new XAttribute("rel-port", tokens[i + 1]));
                }
                if (tokens[i] == "generation" && hasValue)
                {
                    candidateOut.Add(new XAttribute("generation", tokens[i + 1]));
                }
                if (tokens[i] == "network-id" && hasValue)
                {
                    candidateOut.Add(new XAttribute("network", tokens[i + 1]));
                }
            }
            candidateOut.Add(new XAttribute("id", System.Guid.NewGuid().ToString()));
            candidateOut.Add(new XAttribute("protocol", "udp"));
        }

        /// <summary>
        /// Splits each media section into one section per stream. The session part is copied with
        /// its a=group line renumbered to "0", "1" and so on. Each m= section becomes as many
        /// copies of its description as it has ssrc streams, each with its own numeric mid and that
        /// stream's ssrc lines.
        /// </summary>
        public string PlanBToUnifiedPlan(string sdp)
        {
            var linesIn = GetSdpLines(sdp);
            var linesOut = new List<string>();
            linesOut.AddRange(PlanBToUnifiedPlanPreamble(linesIn));
            linesOut.AddRange(PlanBToUnifiedPlanMediaBlocks(linesIn));
            return string.Join("\r\n", linesOut.ToArray());
        }

        /// <summary>
        /// Keeps the session part verbatim. For each media section it keeps the description lines
        /// plus only the a=ssrc lines of the first ssrc id met for that media type; a=ssrc-group
        /// lines and the other ssrcs are dropped.
        /// </summary>
        public string PlanBToSsrcReduced(string sdp)
        {
            var linesIn = GetSdpLines(sdp);
            var linesOut = new List<string>();
            linesOut.AddRange(PlanBToSsrcReducedPreamble(linesIn));
            linesOut.AddRange(PlanBToSsrcReducedMediaBlocks(linesIn));
            return string.Join("\r\n", linesOut.ToArray());
        }

        /// <summary>
        /// Computes the mids that PlanBToUnifiedPlanMediaBlocks will assign, so the group line
        /// matches the sections. For each entry of GetSdpMediaTypes, it counts the streams left
        /// after ssrc-group merging, or 1 when there are none, and returns "0" up to the total
        /// minus one. Example: audio with ssrcs A and B, plus video with C, D and E where
        /// "a=ssrc-group:FID C D" joins two, gives 2 + 2 = 4 ids, "0" to "3".
        /// </summary>
        public List<string> PlanBToUnifiedPlanMediaIds(List<string> linesIn)
        {
            var mediaIds = new List<string>();
            var mediaTypes = GetSdpMediaTypes(linesIn);
            var mediaIdCount = 0;
            foreach (var mediaType in mediaTypes)
            {
                var mediaLines = GetSdpMediaLines(linesIn, mediaType);
                var ssrcGroupLines = mediaLines.Where(line => line.StartsWith("a=ssrc-group:")).ToList();
                var ssrcLines = mediaLines.Where(line => line.StartsWith("a=ssrc:")).ToList();
                var streamIndexBySsrcId = new Dictionary<string, int>();
                var linesByStreamIndex = new Dictionary<int, List<string>>();
                var streamIndex = -1;
                // Each distinct ssrc id gets the next stream index in order of first appearance,
                // and its lines are collected under that index.
                foreach (var ssrcLine in ssrcLines)
                {
                    if (ssrcLine.Length > 7)
                    {
                        var ssrcId = ssrcLineToSsrcId(ssrcLine);
                        if (!streamIndexBySsrcId.ContainsKey(ssrcId))
                        {
                            streamIndex++;
                            streamIndexBySsrcId[ssrcId] = streamIndex;
                            linesByStreamIndex[streamIndex] = new List<string>();
                        }
                        linesByStreamIndex[streamIndexBySsrcId[ssrcId]].Add(ssrcLine);
                    }
                }
                // Group members after the first are merged into the first member's stream and
                // their own entries removed, so a group counts as one stream. Every ssrc named in
                // a group must have its own a=ssrc line in that section, since the lookups use the
                // dictionary indexer.
                foreach (var groupLine in ssrcGroupLines)
                {
                    var tokens = groupLine.Split(' ');
                    if (tokens.Length > 1)
                    {
                        var groupIndex = streamIndexBySsrcId[tokens[1]];
                        for (int i = 2; i < tokens.Length; i++)
                        {
                            var ssrcId = tokens[i];
                            var index = streamIndexBySsrcId[ssrcId];
                            streamIndexBySsrcId[ssrcId] = groupIndex;
                            linesByStreamIndex[groupIndex].AddRange(linesByStreamIndex[index]);
                            linesByStreamIndex.Remove(index);
                        }
                        linesByStreamIndex[groupIndex].Add(groupLine);
                    }
                }
                mediaIdCount += linesByStreamIndex.Count;
                // A section with no ssrc lines still becomes one section, so it counts as one mid.
                if (linesByStreamIndex.Count == 0)
                {
                    mediaIdCount++;
                }
            }
            for (int i = 0; i < mediaIdCount; i++)
            {
                mediaIds.Add(i.ToString());
            }
            return mediaIds;
        }

        /// <summary>
        /// Returns the text between "a=ssrc:" and the first space without checking the prefix:
        /// "a=ssrc:123 cname:x" gives "123". The line must be at least seven characters long.
        /// </summary>
        public string ssrcLineToSsrcId(string ssrcLine)
        {
            return ssrcLine.Substring(7).Split(' ')[0];
        }

        /// <summary>
        /// Merges sections of the same media type into one. The session part is copied with its
        /// a=group line replaced by the names "audio", "video" and "data". Each present type gets
        /// one section built from the description of its first section, with a=mid set to that name
        /// and the ssrc lines of all its sections appended.
        /// </summary>
        public string UnifiedPlanToPlanB(string sdp)
        {
            var linesIn = GetSdpLines(sdp);
            var linesOut = new List<string>();
            linesOut.AddRange(UnifiedPlanToPlanBPreamble(linesIn));
            linesOut.AddRange(UnifiedPlanToPlanBMediaBlocks(linesIn));
            return string.Join("\r\n", linesOut.ToArray());
        }

        /// <summary>
        /// Maps track ids to owner resources for every ssma source under iqIn that has both an msid
        /// parameter and an ssrc-info owner. The track is the msid text after its first space, and
        /// the resource is the owner text after its first "/". Example: msid "S T" with owner "a/b"
        /// gives "T" -&gt; "b". Text without a space or slash is used whole, and a later source
        /// with the same track overwrites an earlier one.
        /// </summary>
        public Dictionary<string, string> JingleToOwners(XElement iqIn)
        {
            var owners = new Dictionary<string, string>();
            XNamespace ssmaNs = "urn:xmpp:jingle:apps:rtp:ssma:0";
            foreach (var source in iqIn.Descendants(ssmaNs + "source"))
            {
                var msid = "";
                var owner = "";
                foreach (var child in source.Elements())
                {
                    if (child.Name.LocalName == "parameter")
                    {
                        if (child.Attribute("name")?.Value == "msid")
                        {
                            msid = child.Attribute("value").Value;
                        }
                    }
                    if (child.Name.LocalName == "ssrc-info" && child.Attribute("owner") != null)
                    {
                        owner = child.Attribute("owner")?.Value;
                    }
                }
                if (!string.IsNullOrEmpty(msid) && !string.IsNullOrEmpty(owner))
                {
                    var track = msid.Substring(msid.IndexOf(' ') + 1);
                    var ownerResource = owner.Substring(owner.IndexOf('/') + 1);
                    owners[track] = ownerResource;
                }
            }
            return owners;
        }

        /// <summary>
        /// Returns the ids listed on the first a=group line: "a=group:BUNDLE 0 1" gives ["0", "1"],
        /// and no group line gives an empty list.
        /// </summary>
        public List<string> GetSdpGroups(string sdp)
        {
            return GetSdpGroupNames(GetSdpGroupLine(GetSdpLines(sdp)));
        }

        private string GetIpFromJingle(XElement jingleElement)
        {
            var defaultIp = "127.0.0.1";
            XNamespace jingleNs = "urn:xmpp:jingle:1";
            XNamespace iceUdpNs = "urn:xmpp:jingle:transports:ice-udp:1";
            return jingleElement?.Element(jingleNs + "content")?.Element(iceUdpNs + "transport")?.Element(iceUdpNs + "candidate")?.Attribute("ip").Value ?? defaultIp;
        }

        private string JingleContentToSdp(XElement contentElement, Dictionary<string, List<string>> jitsiToMsids)
        {
            var mediaType = GetJingleContentMediaType(contentElement);
            var port = GetJingleContentPort(contentElement);
            var protocols = GetJingleContentProtocols();
            var format = GetJingleContentFormat(contentElement);
            var sdp = "\r\nm=";
            sdp = sdp + mediaType + " " + port + " " + protocols + " " + format;
            var nettype = GetJingleContentNettype();
            var addrtype = GetJingleContentAddrtype();
            var connectionAddress = UnityPlatformHelper.IsWebGL ? "0.0.0.0" : GetJingleContentConnectionAddress(contentElement);
            sdp = sdp + "\r\nc=" + nettype + " " + addrtype + " " + connectionAddress;
            sdp += "\r\na=rtcp:1 IN IP4 0.0.0.0";
            sdp += "\r\na=ice-options:trickle";
            foreach (var attribute in JingleContentToSdpAttributes(contentElement, mediaType, jitsiToMsids))
            {
                sdp = sdp + "\r\n" + attribute;
            }
            return sdp;
        }

        /// <summary>
        /// Collects transport and description attributes into separate lists so the output order is
        /// fixed, whatever order the children have in the XML: transport lines, then "a=mid:" with
        /// the content name, then description lines. A missing name gives "a=mid:".
        /// </summary>
        private List<string> JingleContentToSdpAttributes(XElement contentElement, string mediaType, Dictionary<string, List<string>> jitsiToMsids)
        {
            var senders = contentElement.Attribute("senders")?.Value ?? "";
            var descriptionAttributes = new List<string>();
            var transportAttributes = new List<string>();
            foreach (var child in contentElement.Elements())
            {
                if (child.Name?.LocalName == "description")
                {
                    descriptionAttributes.AddRange(JingleContentDescriptionToSdpAttributes(child, mediaType, senders, jitsiToMsids));
                }
                if (child.Name?.LocalName == "transport")
                {
                    transportAttributes.AddRange(JingleContentTransportToSdpAttributes(child));
                }
            }
            var attributes = new List<string>();
            attributes.AddRange(transportAttributes);
            var mid = contentElement.Attribute("name")?.Value ?? "";
            attributes.Add("a=mid:" + mid);
            attributes.AddRange(descriptionAttributes);
            return attributes;
        }

        /// <summary>
        /// Emits ufrag and pwd lines when those attributes exist, then a=ice-options:trickle, then
        /// fingerprint, candidate and sctpmap lines in child order. A fingerprint child gives
        /// "a=fingerprint:&lt;hash&gt; &lt;digest text&gt;".
        /// </summary>
        private List<string> JingleContentTransportToSdpAttributes(XElement transportElement)
        {
            var attributes = new List<string>();
            if (transportElement.Attribute("ufrag") != null)
            {
                attributes.Add("a=ice-ufrag:" + transportElement.Attribute("ufrag").Value);
            }
            if (transportElement.Attribute("pwd") != null)
            {
                attributes.Add("a=ice-pwd:" + transportElement.Attribute("pwd").Value);
            }
            attributes.Add("a=ice-options:trickle");
            if (!transportElement.IsEmpty)
            {
                foreach (var child in transportElement.Elements())
                {
                    if (child.Name?.LocalName == "fingerprint")
                    {
                        var hash = child.Attribute("hash")?.Value ?? "";
                        attributes.Add("a=fingerprint:" + hash + " " + child.Value);
                    }
                    if (child.Name?.LocalName == "candidate")
                    {
                        // The transport element is passed along so each candidate line can carry
                        // the transport's ufrag.
                        attributes.AddRange(JingleContentTransportCandidateToSdpAttributes(child, transportElement));
                    }
                    if (child.Name?.LocalName == "sctpmap")
                    {
                        attributes.AddRange(JingleContentTransportSctpmapToSdpAttributes(child));
                    }
                }
            }
            return attributes;
        }

        /// <summary>
        /// Emits "a=sctpmap:&lt;number&gt; &lt;protocol&gt; &lt;streams&gt;" only when all three
        /// attributes are non-empty; otherwise returns an empty list.
        /// </summary>
        private List<string> JingleContentTransportSctpmapToSdpAttributes(XElement childElement)
        {
            var attributes = new List<string>();
            var streams = childElement.Attribute("streams")?.Value;
            var protocol = childElement.Attribute("protocol")?.Value;
            var number = childElement.Attribute("number")?.Value;
            if (string.IsNullOrEmpty(streams) || string.IsNullOrEmpty(protocol) || string.IsNullOrEmpty(number))
            {
                return attributes;
            }
            attributes.Add("a=sctpmap:" + number + " " + protocol + " " + streams);
            return attributes;
        }

        /// <summary>
        /// Rebuilds an SDP candidate line, the reverse of CandidateToXml:
        /// "a=candidate:&lt;foundation&gt; &lt;component&gt; &lt;protocol&gt; &lt;priority&gt;
        /// &lt;ip&gt; &lt;port&gt; typ &lt;type&gt;". After that come raddr/rport when both are
        /// present, then generation, the transport's ufrag, network-id and tcptype when present.
        /// Example: foundation 1, component 1, udp, priority 5, ip A, port 10000, type host and
        /// generation 0 give "a=candidate:1 1 udp 5 A 10000 typ host generation 0".
        /// </summary>
        private List<string> JingleContentTransportCandidateToSdpAttributes(XElement candidateElement, XElement transportElement)
        {
            var foundation = candidateElement.Attribute("foundation")?.Value ?? "";
            var component = candidateElement.Attribute("component")?.Value ?? "";
            var protocol = candidateElement.Attribute("protocol")?.Value ?? "";
            var priority = candidateElement.Attribute("priority")?.Value ?? "";
            var ip = candidateElement.Attribute("ip")?.Value ?? "";
            var port = candidateElement.Attribute("port")?.Value ?? "";
            var type = candidateElement.Attribute("type")?.Value ?? "";
            var relAddr = candidateElement.Attribute("rel-addr")?.Value ?? "";
            var relPort = candidateElement.Attribute("rel-port")?.Value ?? "";
            var tcpType = candidateElement.Attribute("tcptype")?.Value ?? "";
            var candidate = "a=candidate:" + foundation + " " + component + " " + protocol + " " + priority + " " + ip + " " + port + " typ " + type;
            if (!string.IsNullOrEmpty(relAddr) && !string.IsNullOrEmpty(relPort))
            {
                candidate = candidate + " raddr " + relAddr + " rport " + relPort;
            }
            var generation = candidateElement.Attribute("generation")?.Value;
            if (!string.IsNullOrEmpty(generation))
            {
                candidate = candidate + " generation " + generation;
            }
            var ufrag = transportElement.Attribute("ufrag")?.Value;
            if (!string.IsNullOrEmpty(ufrag))
            {
                candidate = candidate + " ufrag " + ufrag;
            }
            var network = candidateElement.Attribute("network")?.Value;
            if (!string.IsNullOrEmpty(network))
            {
                candidate = candidate + " network-id " + network;
            }
            if (!string.IsNullOrEmpty(tcpType))
            {
                candidate = candidate + " tcptype " + tcpType;
            }
            var attributes = new List<string>();
            attributes.Add(candidate);
            return attributes;
        }

        /// <summary>
        /// Builds description lines in a fixed order. First come extmap lines, then one direction
        /// line from senders ("both" gives sendrecv, "initiator" gives sendonly, "responder" gives
        /// recvonly, and any other value adds none). Then come the msid step, a=rtcp-mux if
        /// present, and finally payload-type, ssrc-group and source lines in document order. An
        /// empty description element yields no lines at all, not even a direction.
        /// </summary>
        private List<string> JingleContentDescriptionToSdpAttributes(XElement descriptionElement, string mediaType, string senders, Dictionary<string, List<string>> jitsiToMsids)
        {
            var attributes = new List<string>();
            if (!descriptionElement.IsEmpty)
            {
                foreach (var child in descriptionElement.Elements())
                {
                    if (child.Name?.LocalName == "rtp-hdrext")
                    {
                        attributes.AddRange(JingleContentDescriptionRtphdrextToSdpAttributes(child));
                    }
                }
                if (senders == "both")
                {
                    attributes.Add("a=sendrecv");
                }
                else if (senders == "initiator")
                {
                    attributes.Add("a=sendonly");
                }
                else if (senders == "responder")
                {
                    attributes.Add("a=recvonly");
                }
                attributes.AddRange(JingleContentDescriptionToMsid(descriptionElement, jitsiToMsids));
                foreach (var child in descriptionElement.Elements())
                {
                    if (child.Name?.LocalName == "rtcp-mux")
                    {
                        attributes.AddRange(JingleContentDescriptionRtcpmuxToSdpAttributes());
                    }
                }
                foreach (var child in descriptionElement.Elements())
                {
                    if (child.Name?.LocalName == "payload-type")
                    {
                        attributes.AddRange(JingleContentDescriptionPayloadTypeToSdpAttributes(child));
                    }
                    if (child.Name?.LocalName == "ssrc-group")
                    {
                        attributes.AddRange(JingleContentDescriptionSsrcGroupToSdpAttributes(child));
                    }
                    if (child.Name?.LocalName == "source")
                    {
                        attributes.AddRange(JingleContentDescriptionSourceToSdpAttributes(child));
                    }
                }
            }
            return attributes;
        }

        /// <summary>
        /// Calls GetDescriptionMsid only to fill jitsiToMsids and returns an empty list, so no
        /// a=msid line reaches the SDP from this step.
        /// </summary>
        private List<string> JingleContentDescriptionToMsid(XElement descriptionElement, Dictionary<string, List<string>> jitsiToMsids)
        {
            var attributes = new List<string>();
            GetDescriptionMsid(descriptionElement, jitsiToMsids);
            return attributes;
        }

        /// <summary>
        /// Returns the first msid parameter value found among the description's source children.
        /// When that source has an owner, the value is also appended to the owner's list in
        /// jitsiToMsids, which is created on first use. The search stops at that first msid, so
        /// later sources in the same description are not recorded. Example: owner "p1" with msid "S
        /// T" adds "S T" under "p1". Returns "" when no source has an msid parameter.
        /// </summary>
        private string GetDescriptionMsid(XElement descriptionElement, Dictionary<string, List<string>> jitsiToMsids)
        {
            var msid = "";
            foreach (var source in descriptionElement.Elements())
            {
                if (source.Name?.LocalName == "source")
                {
                    // The owner is taken from the source's ssrc-info, wherever it appears. A
                    // source without an owner is not recorded in the dictionary.
                    string owner = source.Elements().FirstOrDefault(e => e.Name?.LocalName == "ssrc-info")?.Attribute("owner")?.Value;
                    // An ssrc-info child met before the msid parameter replaces the owner read
                    // above; one met after it has no effect, since the method has already
                    // returned.
                    foreach (var child in source.Elements())
                    {
                        if (child.Name?.LocalName == "ssrc-info")
                        {
                            owner = child.Attribute("owner")?.Value;
                        }
                        else if (child.Name?.LocalName == "parameter")
                        {
                            if (child.Attribute("name")?.Value == "msid")
                            {
                                msid = child.Attribute("value")?.Value ?? "";
                                if (owner == null)
                                {
                                    return msid;
                                }
                                List<string> msids;
                                if (!jitsiToMsids.TryGetValue(owner, out msids))
                                {
                                    msids = new List<string>();
                                    jitsiToMsids.Add(owner, msids);
                                }
                                msids.Add(msid);
                                return msid;
                            }
                        }
                    }
                }
            }
            return msid;
        }

        /// <summary>
        /// Produces "a=ssrc-group:&lt;semantics&gt; &lt;ssrc&gt; &lt;ssrc&gt; ..." from the child
        /// elements that have an ssrc attribute. Example: semantics FID with sources 1 and 2 gives
        /// "a=ssrc-group:FID 1 2". A missing semantics attribute appends nothing, since
        /// StringBuilder.Append ignores a null string.
        /// </summary>
        private List<string> JingleContentDescriptionSsrcGroupToSdpAttributes(XElement ssrcGroupElement)
        {
            var sources = ssrcGroupElement.Elements();
            var ssrcs = new List<string>();
            foreach (var source in sources)
            {
                if (source.Attribute("ssrc") != null)
                {
                    ssrcs.Add(source.Attribute("ssrc")?.Value ?? "");
                }
            }
            var semantics = ssrcGroupElement.Attribute("semantics")?.Value;
            var builder = new StringBuilder();
            builder.Append("a=ssrc-group:");
            builder.Append(semantics);
            foreach (var ssrc in ssrcs)
            {
                builder.Append(" ");
                builder.Append(ssrc);
            }
            var attributes = new List<string>();
            attributes.Add(builder.ToString());
            return attributes;
        }

        /// <summary>
        /// Produces "a=extmap:&lt;id&gt; &lt;uri&gt;"; an absent attribute leaves its place empty.
        /// </summary>
        private List<string> JingleContentDescriptionRtphdrextToSdpAttributes(XElement theElement)
        {
            var id = theElement.Attribute("id")?.Value;
            var uri = theElement.Attribute("uri")?.Value;
            var attributes = new List<string>();
            attributes.Add("a=extmap:" + id + " " + uri);
            return attributes;
        }

        private List<string> JingleContentDescriptionRtcpmuxToSdpAttributes()
        {
            var attributes = new List<string>();
            attributes.Add("a=rtcp-mux");
            return attributes;
        }

        /// <summary>
        /// Turns each child that has name and value attributes into "a=ssrc:&lt;ssrc&gt;
        /// &lt;name&gt;:&lt;value&gt;". Children without them are skipped, as are all children when
        /// the source has no ssrc. Example: ssrc 5 with parameter msid "S T" gives "a=ssrc:5 msid:S
        /// T".
        /// </summary>
        private List<string> JingleContentDescriptionSourceToSdpAttributes(XElement sourceElement)
        {
            var attributes = new List<string>();
            var ssrc = sourceElement.Attribute("ssrc")?.Value ?? "";
            foreach (var child in sourceElement.Elements())
            {
                var name = child.Attribute("name")?.Value ?? "";
                var value = child.Attribute("value")?.Value ?? "";
                if (!string.IsNullOrEmpty(ssrc) && !string.IsNullOrEmpty(name) && !string.IsNullOrEmpty(value))
                {
                    attributes.Add("a=ssrc:" + ssrc + " " + name + ":" + value);
                }
            }
            return attributes;
        }

        /// <summary>
        /// Produces an rtpmap line, rtcp-fb lines and at most one fmtp line for a payload-type.
        /// Example: id 111, name opus, clockrate 48000 and channels 2, with parameters minptime=10
        /// and useinbandfec=1, give "a=rtpmap:111 opus/48000/2" and "a=fmtp:111
        /// minptime=10;useinbandfec=1". rtcp-fb lines are emitted as they are met, so they always
        /// precede the fmtp line.
        /// </summary>
        private List<string> JingleContentDescriptionPayloadTypeToSdpAttributes(XElement parameterTypeElement)
        {
            var id = parameterTypeElement.Attribute("id")?.Value ?? "";
            var name = parameterTypeElement.Attribute("name")?.Value ?? "";
            var clockrate = parameterTypeElement.Attribute("clockrate")?.Value ?? "";
            var rtpmap = "a=rtpmap:" + id + " " + name + "/" + clockrate;
            var channels = parameterTypeElement.Attribute("channels")?.Value ?? "";
            if (!string.IsNullOrEmpty(channels))
            {
                rtpmap = rtpmap + "/" + channels;
            }
            var attributes = new List<string>();
            attributes.Add(rtpmap);
            var children = parameterTypeElement.Elements();
            if (!children.Any())
            {
                return attributes;
            }
            // Keyed only by this payload's id, so every parameter is gathered into one list and
            // one fmtp line.
            var parametersById = new Dictionary<string, List<string>>();
            foreach (var child in children)
            {
                if (child.Name?.LocalName == "rtcp-fb")
                {
                    var type = child.Attribute("type")?.Value ?? "";
                    var subtype = child.Attribute("subtype")?.Value ?? "";
                    // A feedback child with a type and no subtype gives "a=rtcp-fb:<id> <type>",
                    // and one with both gives "a=rtcp-fb:<id> <type> <subtype>"; one without a
                    // type gives nothing.
                    if (!string.IsNullOrEmpty(type) && string.IsNullOrEmpty(subtype))
                    {
                        attributes.Add("a=rtcp-fb:" + id + " " + type);
                    }
                    if (!string.IsNullOrEmpty(type) && !string.IsNullOrEmpty(subtype))
                    {
                        attributes.Add("a=rtcp-fb:" + id + " " + type + " " + subtype);
                    }
                }
                if (child.Name?.LocalName == "parameter")
                {
                    var parameterName = child.Attribute("name")?.Value ?? "";
                    var parameterValue = child.Attribute("value")?.Value ?? "";
                    if (!string.IsNullOrEmpty(parameterName) && !string.IsNullOrEmpty(parameterValue))
                    {
                        if (!parametersById.ContainsKey(id))
                        {
                            parametersById[id] = new List<string>();
                        }
                        parametersById[id].Add(parameterName + "=" + parameterValue);
                    }
                }
            }
            foreach (var payloadId in parametersById.Keys)
            {
                var parameters = string.Join(";", parametersById[payloadId].ToArray());
                var fmtp = "a=fmtp:" + payloadId + " " + parameters;
                // Removes one trailing semicolon. It can only come from the last parameter value
                // ending in ";", since the join adds none at the end.
                if (fmtp.EndsWith(";"))
                {
                    fmtp = fmtp.Substring(0, fmtp.Length - 1);
                }
                attributes.Add(fmtp);
            }
            return attributes;
        }

        private string GetJingleContentConnectionAddress(XElement contentElement)
        {
            var address = "0.0.0.0";
            foreach (var child in contentElement.Elements())
            {
                if (child.Name?.LocalName == "transport")
                {
                    foreach (var transportChild in child.Elements())
                    {
                        if (transportChild.Name?.LocalName == "candidate")
                        {
                            if (transportChild.Attribute("ip") != null)
                            {
                                address = transportChild.Attribute("ip").Value;
                            }
                        }
                    }
                }
            }
            return address;
        }

        /// <summary>
        /// Returns the session lines before the first m= with empty lines dropped and the o=
        /// version raised by one, so "o=- 123 2 IN IP4 x" becomes "o=- 123 3 IN IP4 x"; a
        /// non-numeric version becomes 1. SortSdpMediaBlocks and MergeSourceRemoveSdp both use it,
        /// so each of their outputs announces a new session version.
        /// </summary>
        private List<string> SortSdpMediaBlocksPreamble(List<string> sdpLines)
        {
            var preamble = new List<string>();
            foreach (var line in sdpLines)
            {
                if (string.IsNullOrEmpty(line))
                {
                    continue;
                }
                if (line.StartsWith("m="))
                {
                    break;
                }
                if (line.StartsWith("o="))
                {
                    var tokens = line.Split(' ');
                    if (tokens.Length > 2)
                    {
                        int version = 0;
                        int.TryParse(tokens[2], out version);
                        version++;
                        tokens[2] = version.ToString();
                    }
                    preamble.Add(string.Join(" ", tokens));
                }
                else
                {
                    preamble.Add(line);
                }
            }
            return preamble;
        }

        /// <summary>
        /// Appends one mid per a=mid line of the source-add lines, counting on from the old SDP's
        /// last mid. Example: old mids 0, 1 and 2 with two new sections turn "a=group:BUNDLE 0 1 2"
        /// into "a=group:BUNDLE 0 1 2 3 4". It counts exactly as MergeSourceAddSdpBody does, so the
        /// listed ids equal the new a=mid values.
        /// </summary>
        private string MergeSourceAddSdpPreambleGroups(string line, List<string> oldSdpLines, List<string> sourceAddSdpLines)
        {
            int mid = -1;
            foreach (var oldLine in oldSdpLines)
            {
                if (oldLine.StartsWith("a=mid:"))
                {
                    mid++;
                }
            }
            var groupLine = line;
            foreach (var sourceAddLine in sourceAddSdpLines)
            {
                if (sourceAddLine.StartsWith("a=mid:"))
                {
                    mid++;
                    groupLine = groupLine + " " + mid.ToString();
                }
            }
            return groupLine;
        }

        /// <summary>
        /// Returns the lines of the first old section of mediaType, without its m= line and without
        /// a=mid, a=ssrc and a=ssrc-group lines. These become the codec and transport description
        /// reused for each new section. A media type absent from the old SDP gives an empty list.
        /// </summary>
        private List<string> MergeSourceAddSdpBodyDescription(string mediaType, List<string> oldSdpLines)
        {
            var description = new List<string>();
            var inBlock = false;
            var blockLines = new List<string>();
            foreach (var line in oldSdpLines)
            {
                if (line.StartsWith("m="))
                {
                    if (inBlock)
                    {
                        break;
                    }
                    if (line.StartsWith("m=" + mediaType))
                    {
                        inBlock = true;
                        continue;
                    }
                }
                if (inBlock)
                {
                    blockLines.Add(line);
                }
            }
            var filteredLines = blockLines.Where(line => !line.StartsWith("a=mid:") && !line.StartsWith("a=ssrc:") && !line.StartsWith("a=ssrc-group:")).ToList();
            description.AddRange(filteredLines);
            return description;
        }

        private string GetJingleContentAddrtype()
        {
            return "IP4";
        }

        private string GetJingleContentNettype()
        {
            return "IN";
        }

        /// <summary>
        /// Joins the id attributes of every payload-type grandchild of the content, space-separated
        /// in document order. When there are none, "0" is used instead.
        /// </summary>
        private string GetJingleContentFormat(XElement contentElement)
        {
            var format = "";
            foreach (var child in contentElement.Elements())
            {
                foreach (var grandChild in child.Elements())
                {
                    if (grandChild.Name?.LocalName == "payload-type")
                    {
                        var id = grandChild.Attribute("id")?.Value;
                        if (string.IsNullOrEmpty(format))
                        {
                            format += id;
                        }
                        else
                        {
                            format = format + " " + id;
                        }
                    }
                }
            }
            if (format == "")
            {
                format = "0";
            }
            return format;
        }

        private string GetJingleContentProtocols()
        {
            return "UDP/TLS/RTP/SAVPF";
        }

        /// <summary>
        /// Returns the port of the last candidate with a port attribute across all transports,
        /// defaulting to "10000".
        /// </summary>
        private string GetJingleContentPort(XElement contentElement)
        {
            var port = "10000";
            foreach (var child in contentElement.Elements())
            {
                if (child.Name?.LocalName == "transport")
                {
                    foreach (var transportChild in child.Elements())
                    {
                        if (transportChild.Name?.LocalName == "candidate" && transportChild.Attribute("port") != null)
                        {
                            port = transportChild.Attribute("port")?.Value;
                        }
                    }
                }
            }
            return port;
        }

        /// <summary>
        /// Returns the media attribute of the last description child: "" when there is no
        /// description, and null when the description lacks the attribute.
        /// </summary>
        private string GetJingleContentMediaType(XElement contentElement)
        {
            var mediaType = "";
            foreach (var child in contentElement.Elements())
            {
                if (child.Name?.LocalName == "description")
                {
                    mediaType = child.Attribute("media")?.Value;
                }
            }
            return mediaType;
        }

        /// <summary>
        /// Always writes BUNDLE semantics, whatever the group element says, followed by the name of
        /// each content child. Example: contents audio and video give "\r\na=group:BUNDLE audio
        /// video"; the leading CRLF lets JingleToSdp append it directly.
        /// </summary>
        private string JingleGroupToSdp(XElement groupElement)
        {
            string result = "\r\na=group:BUNDLE";
            DotNetExtensions.ForEach(groupElement.Elements().Where(el => el.Name.LocalName == "content"), el =>
            {
                result = result + " " + el.Attribute("name").Value;
            });
            return result;
        }

        /// <summary>
        /// One entry per m= line in order, duplicates kept: two audio sections and a video section
        /// give ["audio", "audio", "video"]. Callers that loop over this list therefore visit a
        /// repeated type once per section.
        /// </summary>
        private List<string> GetSdpMediaTypes(List<string> sdpLines)
        {
            var mediaTypes = new List<string>();
            foreach (var line in sdpLines)
            {
                if (line.StartsWith("m="))
                {
                    var tokens = line.Substring(2).Split(' ');
                    if (tokens.Length > 0)
                    {
                        mediaTypes.Add(tokens[0]);
                    }
                }
            }
            return mediaTypes;
        }

        /// <summary>
        /// Serializes a grouping element with the semantics and one content per name from the first
        /// a=group line. Returns "" when there is no group line or the line lists no names.
        /// Example: "a=group:BUNDLE audio video" gives a group with semantics BUNDLE and contents
        /// audio and video.
        /// </summary>
        private string GetSdpGroup(List<string> sdpLines)
        {
            XNamespace groupingNs = "urn:xmpp:jingle:apps:grouping:0";
            var group = new XElement(groupingNs + "group");
            group.Add(new XAttribute("xmlns", "urn:xmpp:jingle:apps:grouping:0"));
            var groupLine = GetSdpGroupLine(sdpLines);
            if (!groupLine.StartsWith("a=group:"))
            {
                return "";
            }
            var semantics = GetSdpGroupSemantics(groupLine);
            group.Add(new XAttribute("semantics", semantics));
            var names = GetSdpGroupNames(groupLine);
            if (names.Count == 0)
            {
                return "";
            }
            foreach (var name in names)
            {
                var content = new XElement(groupingNs + "content");
                content.Add(new XAttribute("name", name));
                group.Add(content);
            }
            return group.ToString(SaveOptions.DisableFormatting);
        }

        /// <summary>
        /// Sets each section's direction from its ssrc lines. A section whose ssrc lines contain
        /// "mixedlabelvideo0" or "mixedlabelaudio0" becomes a=recvonly, and every other section
        /// becomes a=sendonly. Pass one decides per section index; pass two replaces each sendrecv,
        /// recvonly or sendonly line with the decision for its section, leaving a=inactive lines
        /// alone. A direction line before the first m= becomes a=sendrecv.
        /// </summary>
        public string FixUnifiedSendrecvs(string offerSdp)
        {
            var sdpLines = GetSdpLines(offerSdp);
            var directionByMediaIndex = new Dictionary<int, string>();
            var mediaIndex = -1;
            foreach (var line in sdpLines)
            {
                if (line.StartsWith("m="))
                {
                    mediaIndex++;
                    directionByMediaIndex[mediaIndex] = "a=sendonly";
                }
                if (line.StartsWith("a=ssrc:") && line.Contains("mixedlabelvideo0"))
                {
                    directionByMediaIndex[mediaIndex] = "a=recvonly";
                }
                if (line.StartsWith("a=ssrc:") && line.Contains("mixedlabelaudio0"))
                {
                    directionByMediaIndex[mediaIndex] = "a=recvonly";
                }
            }

            var sdpLinesOut = new List<string>();
            mediaIndex = -1;
            var direction = "a=sendrecv";
            foreach (var line in sdpLines)
            {
                if (line.StartsWith("m="))
                {
                    mediaIndex++;
                    direction = directionByMediaIndex[mediaIndex];
                }
                if (line == "a=sendrecv" || line == "a=recvonly" || line == "a=sendonly")
                {
                    sdpLinesOut.Add(direction);
                }
                else
                {
                    sdpLinesOut.Add(line);
                }
            }
            return string.Join("\r\n", sdpLinesOut);
        }

        /// <summary>
        /// Returns every token after the first: "a=group:BUNDLE 0 1" gives ["0", "1"], and "" gives
        /// an empty list because Split returns a single empty token.
        /// </summary>
        private List<string> GetSdpGroupNames(string groupLine)
        {
            var names = new List<string>();
            var tokens = groupLine.Split(' ');
            for (int i = 1; i < tokens.Length; i++)
            {
                names.Add(tokens[i]);
            }
            return names;
        }

        /// <summary>
        /// Skips the eight characters of "a=group:" and returns the next token, such as "BUNDLE".
        /// The line must be at least eight characters long.
        /// </summary>
        private string GetSdpGroupSemantics(string groupLine)
        {
            var tokens = groupLine.Substring(8).Split(' ');
            if (tokens.Length > 0)
            {
                return tokens[0];
            }
            return "";
        }

        /// <summary>
        /// Returns the first a=group line anywhere in the SDP, or "" when there is none.
        /// </summary>
        private string GetSdpGroupLine(List<string> sdpLines)
        {
            foreach (var line in sdpLines)
            {
                if (line.StartsWith("a=group:"))
                {
                    return line;
                }
            }
            return "";
        }

        /// <summary>
        /// Turns sendrecv, recvonly and sendonly lines into a=inactive and keeps every other line,
        /// ssrc lines included.
        /// </summary>
        private List<string> MergeSourceRemoveSdpMakeInactive(List<string> mediaBlockIn)
        {
            var mediaBlockOut = new List<string>();
            foreach (var line in mediaBlockIn)
            {
                var lineOut = line;
                if (line == "a=sendrecv" || line == "a=recvonly" || line == "a=sendonly")
                {
                    lineOut = "a=inactive";
                }
                mediaBlockOut.Add(lineOut);
            }
            return mediaBlockOut;
        }

        /// <summary>
        /// Returns bare ssrc ids, such as "123", from a=ssrc lines and from every member of
        /// a=ssrc-group lines, skipping the semantics token. Duplicates are kept.
        /// </summary>
        private List<string> MergeSourceRemoveSdpMediaBlockSsrcIds(List<string> mediaBlock)
        {
            var ssrcIds = new List<string>();
            foreach (var line in mediaBlock)
            {
                if (line.StartsWith("a=ssrc:"))
                {
                    var tokens = line.Substring(7).Split(' ');
                    if (tokens.Length > 0)
                    {
                        ssrcIds.Add(tokens[0]);
                    }
                }
                if (line.StartsWith("a=ssrc-group:"))
                {
                    var tokens = line.Substring(13).Split(' ');
                    for (int i = 1; i < tokens.Length; i++)
                    {
                        ssrcIds.Add(tokens[i]);
                    }
                }
            }
            return ssrcIds;
        }

        /// <summary>
        /// Splits the SDP into media sections, each starting at its m= line; session lines before
        /// the first m= are dropped. The last section is added after the loop, so the result always
        /// holds at least one list, which is empty when there is no m= line.
        /// </summary>
        public List<List<string>> MergeSourceRemoveSdpMediaBlocks(List<string> oldSdpLines)
        {
            var mediaBlocks = new List<List<string>>();
            var mediaBlock = new List<string>();
            var inMediaBlocks = false;
            foreach (var line in oldSdpLines)
            {
                if (line.StartsWith("m="))
                {
                    inMediaBlocks = true;
                    // The Count check keeps the first m= line from closing an empty list.
                    if (mediaBlock.Count > 0)
                    {
                        mediaBlocks.Add(mediaBlock);
                        mediaBlock = new List<string>();
                    }
                }
                if (inMediaBlocks)
                {
                    mediaBlock.Add(line);
                }
            }
            mediaBlocks.Add(mediaBlock);
            return mediaBlocks;
        }

        /// <summary>
        /// Serializes one Jingle content with creator, name and senders, an RTP description built
        /// from the lines of all sections of mediaType, and an ice-udp transport. For application
        /// sections the description is left out and only the transport is added.
        /// </summary>
        private string GetSdpXmlByMediaType(List<string> sdpLines, string creator, string name, string mediaType)
        {
            XNamespace jingleNs = "urn:xmpp:jingle:1";
            var content = new XElement(jingleNs + "content");
            content.Add(new XAttribute("creator", creator));
            content.Add(new XAttribute("name", name));
            var mediaLines = GetSdpMediaLines(sdpLines, mediaType);
            var senders = GetSdpContentDirection(mediaLines, creator);
            content.Add(new XAttribute("senders", senders));
            var description = GetSdpContentDescription(mediaLines, mediaType);
            // The transport comes back from GetSdpContentTransport as a string and is parsed into
            // an element here.
            var transport = XElement.Parse(GetSdpContentTransport(mediaLines));
            if (mediaType != "application")
            {
                content.Add(description);
            }
            content.Add(transport);
            return content.ToString(SaveOptions.DisableFormatting);
        }

        /// <summary>
        /// Uses the first direction line among the lines and maps it relative to creator:
        /// a=sendonly gives the creator's own role, a=recvonly gives the other role, sendrecv gives
        /// "both" and inactive gives "none". Example: creator "initiator" with a=recvonly gives
        /// "responder". No direction line gives "both".
        /// </summary>
        private string GetSdpContentDirection(List<string> dataLines, string creator)
        {
            var direction = "both";
            foreach (var line in dataLines)
            {
                if (line == "a=sendonly")
                {
                    return creator == "initiator" ? "initiator" : "responder";
                }
                if (line == "a=recvonly")
                {
                    return creator == "initiator" ? "responder" : "initiator";
                }
                if (line == "a=sendrecv")
                {
                    return "both";
                }
                if (line == "a=inactive")
                {
                    return "none";
                }
            }
            return direction;
        }

        /// <summary>
        /// Builds an ice-udp transport with the first a=ice-pwd and a=ice-ufrag values (empty when
        /// absent) and the fingerprint element.
        /// </summary>
        private string GetSdpContentTransport(List<string> sdpLines)
        {
            XNamespace iceUdpNs = "urn:xmpp:jingle:transports:ice-udp:1";
            var transport = new XElement(iceUdpNs + "transport");
            transport.Add(new XAttribute("xmlns", "urn:xmpp:jingle:transports:ice-udp:1"));
            transport.Add(new XAttribute("pwd", GetSdpContentTransportPwd(sdpLines)));
            transport.Add(new XAttribute("ufrag", GetSdpContentTransportUfrag(sdpLines)));
            foreach (var candidate in GetSdpContentTransportCandidates(sdpLines))
            {
                transport.Add(candidate);
            }
            foreach (var fingerprint in GetSdpContentTransportFingerprints(sdpLines))
            {
                transport.Add(fingerprint);
            }
            return transport.ToString(SaveOptions.DisableFormatting);
        }

        /// <summary>
        /// Returns at most one fingerprint element, from the first a=fingerprint line that has both
        /// hash and digest. Its setup attribute is the first a=setup value in the lines ("" when
        /// there is none), and its text is the digest.
        /// </summary>
        private List<XElement> GetSdpContentTransportFingerprints(List<string> sdpLines)
        {
            var fingerprints = new List<XElement>();
            var setup = GetSdpContentTransportFingerprintsSetup(sdpLines);
            XNamespace dtlsNs = "urn:xmpp:jingle:apps:dtls:0";
            foreach (var line in sdpLines)
            {
                if (line.StartsWith("a=fingerprint:"))
                {
                    var fingerprint = new XElement(dtlsNs + "fingerprint");
                    fingerprint.Add(new XAttribute("setup", setup));
                    fingerprint.Add(new XAttribute("xmlns", "urn:xmpp:jingle:apps:dtls:0"));
                    var tokens = line.Substring(14).Split(' ');
                    if (tokens.Length > 1)
                    {
                        fingerprint.Add(new XAttribute("hash", tokens[0]));
                        fingerprint.Add(tokens[1]);
                        fingerprints.Add(fingerprint);
                        return fingerprints;
                    }
                }
            }
            return fingerprints;
        }

        /// <summary>
        /// Returns the first a=setup value with "a=setup:" (eight characters) removed, such as
        /// "actpass", or "" when there is none.
        /// </summary>
        private string GetSdpContentTransportFingerprintsSetup(List<string> sdpLines)
        {
            foreach (var line in sdpLines)
            {
                if (line.StartsWith("a=setup:"))
                {
                    return line.Substring(8);
                }
            }
            return "";
        }

        private List<XElement> GetSdpContentTransportCandidates(List<string> sdpLines)
        {
            var candidates = new List<XElement>();
            return candidates;
        }

        /// <summary>
        /// Returns the first a=ice-ufrag value, with the 12 characters of its prefix removed, or ""
        /// when there is none.
        /// </summary>
        private string GetSdpContentTransportUfrag(List<string> sdpLines)
        {
            foreach (var line in sdpLines)
            {
                if (line.StartsWith("a=ice-ufrag:"))
                {
                    return line.Substring(12);
                }
            }
            return "";
        }

        /// <summary>
        /// Returns the first a=ice-pwd value, with the 10 characters of its prefix removed, or ""
        /// when there is none.
        /// </summary>
        private string GetSdpContentTransportPwd(List<string> sdpLines)
        {
            foreach (var line in sdpLines)
            {
                if (line.StartsWith("a=ice-pwd:"))
                {
                    return line.Substring(10);
                }
            }
            return "";
        }

        /// <summary>
        /// Adds children in a fixed order: payload types, rtcp-mux, then sources and groups, then
        /// header extensions. The description's own ssrc attribute is copied from the first element
        /// that has one. ssrc-group elements come first in that list but carry no ssrc attribute,
        /// so the first real source is used.
        /// </summary>
        private XElement GetSdpContentDescription(List<string> sdpLines, string mediaType)
        {
            XNamespace rtpNs = "urn:xmpp:jingle:apps:rtp:1";
            var description = new XElement(rtpNs + "description");
            description.Add(new XAttribute("xmlns", "urn:xmpp:jingle:apps:rtp:1"));
            description.Add(new XAttribute("media", mediaType));
            foreach (var payloadType in GetSdpContentDescriptionPayloadtypes(sdpLines))
            {
                description.Add(payloadType);
            }
            foreach (var rtcpMux in GetSdpContentDescriptionRtcpMuxes(sdpLines))
            {
                description.Add(rtcpMux);
            }
            foreach (var encryption in GetSdpContentDescriptionEncryptions(sdpLines))
            {
                description.Add(encryption);
            }
            foreach (var bandwidth in GetSdpContentDescriptionBandwidths(sdpLines))
            {
                description.Add(bandwidth);
            }
            foreach (var source in GetSdpContentDescriptionSsrcs(sdpLines))
            {
                if (description.Attribute("ssrc") == null && source.Attribute("ssrc") != null)
                {
                    description.Add(new XAttribute("ssrc", source.Attribute("ssrc")?.Value));
                }
                description.Add(source);
            }
            foreach (var extmap in GetSdpContentDescriptionExtmaps(sdpLines))
            {
                description.Add(extmap);
            }
            return description;
        }

        /// <summary>
        /// Makes one rtp-hdrext element per a=extmap line that has at least an id and a uri; the
        /// first token after "a=extmap:" is the id and the second is the uri.
        /// </summary>
        private List<XElement> GetSdpContentDescriptionExtmaps(List<string> sdpLines)
        {
            var extmaps = new List<XElement>();
            XNamespace hdrextNs = "urn:xmpp:jingle:apps:rtp:rtp-hdrext:0";
            foreach (var line in sdpLines)
            {
                if (line.StartsWith("a=extmap:"))
                {
                    var tokens = line.Substring(9).Split(' ');
                    if (tokens.Length >= 2)
                    {
                        var id = tokens[0];
                        var uri = tokens[1];
                        for (int i = 2; i < tokens.Length; i++)
                        {
                            uri += tokens[i];
                        }
                        var extmap = new XElement(hdrextNs + "rtp-hdrext");
                        extmap.Add(new XAttribute("xmlns", "urn:xmpp:jingle:apps:rtp:rtp-hdrext:0"));
                        extmap.Add(new XAttribute("id", id));
                        extmap.Add(new XAttribute("uri", uri));
                        extmaps.Add(extmap);
                    }
                }
            }
            return extmaps;
        }

        /// <summary>
        /// Builds ssrc-group elements first, then one source element per ssrc id with a parameter
        /// for each of its a=ssrc lines. A "name:value" parameter is split at the colon, and any
        /// further space-separated tokens are appended to the value, so "a=ssrc:5 msid:S T" gives
        /// name msid and value "S T". A parameter without a colon gives a name-only element.
        /// Example: "a=ssrc:5 cname:c" becomes source ssrc 5 with parameter cname = c.
        /// </summary>
        private List<XElement> GetSdpContentDescriptionSsrcs(List<string> sdpLines)
        {
            var sources = new List<XElement>();
            var parametersBySsrc = new Dictionary<string, List<XElement>>();
            XNamespace ssmaNs = "urn:xmpp:jingle:apps:rtp:ssma:0";
            foreach (var line in sdpLines)
            {
                if (line.StartsWith("a=ssrc-group:"))
                {
                    var tokens = line.Substring(13).Split(' ');
                    if (tokens.Length > 0)
                    {
                        var semantics = tokens[0];
                        var groupSsrcs = new List<string>();
                        for (int i = 1; i < tokens.Length; i++)
                        {
                            groupSsrcs.Add(tokens[i]);
                        }
                        var group = new XElement(ssmaNs + "ssrc-group");
                        group.Add(new XAttribute("xmlns", "urn:xmpp:jingle:apps:rtp:ssma:0"));
                        group.Add(new XAttribute("semantics", semantics));
                        foreach (var ssrc in groupSsrcs)
                        {
                            var source = new XElement(ssmaNs + "source");
                            source.Add(new XAttribute("ssrc", ssrc));
                            group.Add(source);
                        }
                        sources.Add(group);
                    }
                }
            }
            foreach (var line in sdpLines)
            {
                if (line.StartsWith("a=ssrc:"))
                {
                    var tokens = line.Substring(7).Split(' ');
                    if (tokens.Length > 0)
                    {
                        var ssrcId = tokens[0];
                        if (!parametersBySsrc.ContainsKey(ssrcId))
                        {
                            parametersBySsrc[ssrcId] = new List<XElement>();
                        }
                        if (tokens.Length > 1)
                        {
                            var parameterText = tokens[1];
                            if (parameterText.Contains(":"))
                            {
                                var parameter = new XElement(ssmaNs + "parameter");
                                var nameValue = parameterText.Split(':');
                                var name = nameValue[0];
                                var value = nameValue[1];
                                parameter.Add(new XAttribute("name", name));
                                for (int i = 2; i < tokens.Length; i++)
                                {
                                    value = value + " " + tokens[i];
                                }
                                parameter.Add(new XAttribute("value", value));
                                parametersBySsrc[ssrcId].Add(parameter);
                            }
                            else
                            {
                                var parameter = new XElement(ssmaNs + "parameter");
                                parameter.Add(new XAttribute("name", parameterText));
                                parametersBySsrc[ssrcId].Add(parameter);
                            }
                        }
                    }
                }
            }
            foreach (var ssrcId in parametersBySsrc.Keys)
            {
                // A bare "a=ssrc:<id>" line registers the id but adds no parameter, so such an id
                // produces no source element.
                if (parametersBySsrc[ssrcId].Count > 0)
                {
                    var source = new XElement(ssmaNs + "source");
                    source.Add(new XAttribute("ssrc", ssrcId));
                    source.Add(new XAttribute("xmlns", "urn:xmpp:jingle:apps:rtp:ssma:0"));
                    foreach (var parameter in parametersBySsrc[ssrcId])
                    {
                        source.Add(parameter);
                    }
                    sources.Add(source);
                }
            }
            return sources;
        }

        private List<XElement> GetSdpContentDescriptionBandwidths(List<string> sdpLines)
        {
            return new List<XElement>();
        }

        private List<XElement> GetSdpContentDescriptionEncryptions(List<string> sdpLines)
        {
            return new List<XElement>();
        }

        /// <summary>
        /// Returns one rtcp-mux element if any line is exactly "a=rtcp-mux", otherwise an empty
        /// list.
        /// </summary>
        private List<XElement> GetSdpContentDescriptionRtcpMuxes(List<string> sdpLines)
        {
            var rtcpMuxes = new List<XElement>();
            XNamespace rtpNs = "urn:xmpp:jingle:apps:rtp:1";
            foreach (var line in sdpLines)
            {
                if (line == "a=rtcp-mux")
                {
                    rtcpMuxes.Add(new XElement(rtpNs + "rtcp-mux"));
                    return rtcpMuxes;
                }
            }
            return rtcpMuxes;
        }

        /// <summary>
        /// Builds one payload-type element per id from its rtpmap, rtcp-fb and fmtp lines; the
        /// element is created by whichever line for that id comes first. Elements under an empty id
        /// are left out.
        /// </summary>
        private List<XElement> GetSdpContentDescriptionPayloadtypes(List<string> sdpLines)
        {
            var payloadTypes = new Dictionary<string, XElement>();
            foreach (var line in sdpLines)
            {
                if (line.StartsWith("a=rtpmap:"))
                {
                    GetSdpContentDescriptionPayloadtypeRtpmap(payloadTypes, line);
                }
                if (line.StartsWith("a=rtcp-fb:"))
                {
                    GetSdpContentDescriptionPayloadtypeRtcpfb(payloadTypes, line);
                }
                if (line.StartsWith("a=fmtp:"))
                {
                    GetSdpContentDescriptionPayloadtypeFmtp(payloadTypes, line);
                }
            }
            var payloadTypeElements = new List<XElement>();
            foreach (var id in payloadTypes.Keys)
            {
                if (!string.IsNullOrEmpty(id))
                {
                    payloadTypeElements.Add(payloadTypes[id]);
                }
            }
            return payloadTypeElements;
        }

        /// <summary>
        /// Adds a parameter element for each "name=value" piece of the first token after the id,
        /// split on ";". Example: "a=fmtp:111 minptime=10;useinbandfec=1" adds minptime = 10 and
        /// useinbandfec = 1. Pieces without "=" are skipped, and text after a further space is not
        /// read.
        /// </summary>
        private static void GetSdpContentDescriptionPayloadtypeFmtp(Dictionary<string, XElement> payloadTypes, string line)
        {
            XNamespace rtpNs = "urn:xmpp:jingle:apps:rtp:1";
            var tokens = line.Substring(7).Split(' ');
            var id = "";
            if (tokens.Length > 0)
            {
                id = tokens[0];
            }
            if (!payloadTypes.ContainsKey(id))
            {
                payloadTypes[id] = new XElement(rtpNs + "payload-type");
            }
            var payloadType = payloadTypes[id];
            if (tokens.Length > 1)
            {
                foreach (var parameterText in tokens[1].Split(';'))
                {
                    var nameValue = parameterText.Split('=');
                    if (nameValue.Length >= 2)
                    {
                        var parameter = new XElement(rtpNs + "parameter");
                        parameter.Add(new XAttribute("name", nameValue[0]));
                        parameter.Add(new XAttribute("value", nameValue[1]));
                        payloadType.Add(parameter);
                    }
                }
            }
        }

        /// <summary>
        /// Adds an rtcp-fb child with a type and an optional subtype: "a=rtcp-fb:100 nack pli"
        /// gives type nack and subtype pli. A line with only an id adds no child, though the
        /// payload element and its id attribute are still created.
        /// </summary>
        private static void GetSdpContentDescriptionPayloadtypeRtcpfb(Dictionary<string, XElement> payloadTypes, string line)
        {
            XNamespace rtpNs = "urn:xmpp:jingle:apps:rtp:1";
            var tokens = line.Substring(10).Split(' ');
            var id = "";
            if (tokens.Length > 0)
            {
                id = tokens[0];
            }
            if (!payloadTypes.ContainsKey(id))
            {
                payloadTypes[id] = new XElement(rtpNs + "payload-type");
            }
            var payloadType = payloadTypes[id];
            if (payloadType.Attribute("id") == null)
            {
                payloadType.Add(new XAttribute("id", id));
            }
            XNamespace rtcpFbNs = "urn:xmpp:jingle:apps:rtp:rtcp-fb:0";
            var rtcpFb = new XElement(rtcpFbNs + "rtcp-fb");
            rtcpFb.Add(new XAttribute("xmlns", "urn:xmpp:jingle:apps:rtp:rtcp-fb:0"));
            var hasType = false;
            if (tokens.Length > 1)
            {
                rtcpFb.Add(new XAttribute("type", tokens[1]));
                hasType = true;
            }
            if (tokens.Length > 2)
            {
                rtcpFb.Add(new XAttribute("subtype", tokens[2]));
            }
            if (hasType)
            {
                payloadType.Add(rtcpFb);
            }
        }

        /// <summary>
        /// Sets name, clockrate and channels from the codec token split on "/": "opus/48000/2"
        /// gives opus, 48000 and 2. "VP8/90000" gives channels "1", because a missing channel count
        /// defaults to one.
        /// </summary>
        private static void GetSdpContentDescriptionPayloadtypeRtpmap(Dictionary<string, XElement> payloadTypes, string line)
        {
            XNamespace rtpNs = "urn:xmpp:jingle:apps:rtp:1";
            var tokens = line.Substring(9).Split(' ');
            var id = "";
            if (tokens.Length > 0)
            {
                id = tokens[0];
            }
            if (!payloadTypes.ContainsKey(id))
            {
                payloadTypes[id] = new XElement(rtpNs + "payload-type");
            }
            var payloadType = payloadTypes[id];
            if (payloadType.Attribute("id") == null)
            {
                payloadType.Add(new XAttribute("id", id));
            }
            if (tokens.Length > 1)
            {
                var codec = tokens[1].Split('/');
                if (codec.Length > 0)
                {
                    payloadType.Add(new XAttribute("name", codec[0]));
                }
                if (codec.Length > 1)
                {
                    payloadType.Add(new XAttribute("clockrate", codec[1]));
                }
                if (codec.Length > 2)
                {
                    payloadType.Add(new XAttribute("channels", codec[2]));
                }
                else
                {
                    payloadType.Add(new XAttribute("channels", "1"));
                }
            }
        }

        /// <summary>
        /// Returns the lines of every section whose first m= token is exactly "m=" plus mediaType,
        /// with all sections of that type concatenated in order; session lines are never included.
        /// Example: for "audio" with sections audio, video and audio, the lines of the first and
        /// third sections are returned.
        /// </summary>
        private List<string> GetSdpMediaLines(List<string> sdpLines, string mediaType)
        {
            var mediaLines = new List<string>();
            var currentMediaType = "";
            foreach (var line in sdpLines)
            {
                if (line.StartsWith("m="))
                {
                    var tokens = line.Split(' ');
                    if (tokens.Length > 0 && tokens[0] == "m=" + mediaType)
                    {
                        currentMediaType = mediaType;
                    }
                    else
                    {
                        currentMediaType = "";
                    }
                }
                if (currentMediaType == mediaType)
                {
                    mediaLines.Add(line);
                }
            }
            return mediaLines;
        }

        /// <summary>
        /// Returns the first o= line, or "" when there is none.
        /// </summary>
        private string FindSdpOriginLine(List<string> sdpLines)
        {
            foreach (var line in sdpLines)
            {
                if (line.StartsWith("o="))
                {
                    return line;
                }
            }
            return "";
        }

        /// <summary>
        /// Copies lines verbatim, empty ones included, up to the first m= line.
        /// </summary>
        private List<string> PlanBToSsrcReducedPreamble(List<string> linesIn)
        {
            var preamble = new List<string>();
            foreach (var line in linesIn)
            {
                if (line.StartsWith("m="))
                {
                    break;
                }
                preamble.Add(line);
            }
            return preamble;
        }

        /// <summary>
        /// For each m= entry, emits that type's description lines without ssrc, ssrc-group and
        /// empty lines, then only the ssrc lines of the first ssrc id seen for that type. Example:
        /// audio lines for ssrcs A and B keep only A's lines.
        /// </summary>
        private IEnumerable<string> PlanBToSsrcReducedMediaBlocks(List<string> linesIn)
        {
            var linesOut = new List<string>();
            var mediaTypes = GetSdpMediaTypes(linesIn);
            var firstSsrcByMediaType = new Dictionary<string, string>();
            foreach (var mediaType in mediaTypes)
            {
                var mediaLines = GetSdpMediaLines(linesIn, mediaType);
                var descriptionLines = mediaLines.Where(line => !line.StartsWith("a=ssrc-group:") && !line.StartsWith("a=ssrc:") && !string.IsNullOrEmpty(line)).ToList();
                var ssrcLines = mediaLines.Where(line => line.StartsWith("a=ssrc:")).ToList();
                linesOut.AddRange(descriptionLines);
                foreach (var ssrcLine in ssrcLines)
                {
                    var tokens = ssrcLine.Substring(7).Split(' ');
                    var ssrcId = "";
                    if (tokens.Length > 0)
                    {
                        ssrcId = tokens[0];
                    }
                    if (!firstSsrcByMediaType.ContainsKey(mediaType) && !string.IsNullOrEmpty(ssrcId))
                    {
                        firstSsrcByMediaType[mediaType] = ssrcId;
                    }
                    if (firstSsrcByMediaType.ContainsKey(mediaType) && firstSsrcByMediaType[mediaType] == ssrcId)
                    {
                        linesOut.Add(ssrcLine);
                    }
                }
            }
            return linesOut;
        }

        /// <summary>
        /// For each m= entry, groups that type's ssrc lines into streams as
        /// PlanBToUnifiedPlanMediaIds does. For each stream in first-seen order, it emits a copy of
        /// the description lines (without mid, msid, ssrc, ssrc-group and empty lines), a new
        /// "a=mid:&lt;n&gt;", and the stream's ssrc lines with its group line last. Example: an
        /// audio section with ssrcs A and B becomes two audio sections, mid 0 with A's lines and
        /// mid 1 with B's. A section without ssrcs is emitted once.
        /// </summary>
        private List<string> PlanBToUnifiedPlanMediaBlocks(List<string> linesIn)
        {
            var linesOut = new List<string>();
            var mediaTypes = GetSdpMediaTypes(linesIn);
            int mid = -1;
            foreach (var mediaType in mediaTypes)
            {
                var mediaLines = GetSdpMediaLines(linesIn, mediaType);
                var descriptionLines = mediaLines.Where(line => !line.StartsWith("a=mid:") && !line.StartsWith("a=ssrc-group:") && !line.StartsWith("a=ssrc:") && !string.IsNullOrEmpty(line) && !line.StartsWith("a=msid:")).ToList();
                var ssrcGroupLines = mediaLines.Where(line => line.StartsWith("a=ssrc-group:")).ToList();
                var ssrcLines = mediaLines.Where(line => line.StartsWith("a=ssrc:")).ToList();
                var streamIndexBySsrcId = new Dictionary<string, int>();
                var linesByStreamIndex = new Dictionary<int, List<string>>();
                var streamIndex = -1;
                foreach (var ssrcLine in ssrcLines)
                {
                    if (ssrcLine.Length > 7)
                    {
                        var ssrcId = ssrcLineToSsrcId(ssrcLine);
                        if (!streamIndexBySsrcId.ContainsKey(ssrcId))
                        {
                            streamIndex++;
                            streamIndexBySsrcId[ssrcId] = streamIndex;
                            linesByStreamIndex[streamIndex] = new List<string>();
                        }
                        linesByStreamIndex[streamIndexBySsrcId[ssrcId]].Add(ssrcLine);
                    }
                }
                foreach (var groupLine in ssrcGroupLines)
                {
                    var tokens = groupLine.Split(' ');
                    if (tokens.Length > 1)
                    {
                        var groupIndex = streamIndexBySsrcId[tokens[1]];
                        for (int i = 2; i < tokens.Length; i++)
                        {
                            var ssrcId = tokens[i];
                            var index = streamIndexBySsrcId[ssrcId];
                            streamIndexBySsrcId[ssrcId] = groupIndex;
                            linesByStreamIndex[groupIndex].AddRange(linesByStreamIndex[index]);
                            linesByStreamIndex.Remove(index);
                        }
                        linesByStreamIndex[groupIndex].Add(groupLine);
                    }
                }
                if (linesByStreamIndex.Count == 0)
                {
                    linesOut.AddRange(descriptionLines);
                    mid++;
                    linesOut.Add("a=mid:" + mid.ToString());
                }
                else
                {
                    var streamIndices = linesByStreamIndex.Keys.ToList();
                    // Sorting puts the surviving indices back in first-appearance order; merged
                    // group members leave gaps in the numbering.
                    streamIndices.Sort();
                    foreach (var index in streamIndices)
                    {
                        linesOut.AddRange(descriptionLines);
                        mid++;
                        linesOut.Add("a=mid:" + mid.ToString());
                        linesOut.AddRange(linesByStreamIndex[index]);
                    }
                }
            }
            return linesOut;
        }

        /// <summary>
        /// Copies session lines up to the first m=, empty lines included, and replaces the a=group
        /// line with one listing the new numeric mids.
        /// </summary>
        private List<string> PlanBToUnifiedPlanPreamble(List<string> linesIn)
        {
            var preamble = new List<string>();
            foreach (var line in linesIn)
            {
                if (line.StartsWith("m="))
                {
                    break;
                }
                if (line.StartsWith("a=group:"))
                {
                    preamble.Add(PlanBToUnifiedPlanGroupLine(linesIn));
                }
                else
                {
                    preamble.Add(line);
                }
            }
            return preamble;
        }

        /// <summary>
        /// Keeps the original semantics and lists the mids computed by PlanBToUnifiedPlanMediaIds.
        /// Example: "a=group:BUNDLE audio video" with four streams becomes "a=group:BUNDLE 0 1 2
        /// 3".
        /// </summary>
        private string PlanBToUnifiedPlanGroupLine(List<string> linesIn)
        {
            var groupLine = "a=group:";
            groupLine += GetSdpGroupSemantics(GetSdpGroupLine(linesIn));
            foreach (var mediaId in PlanBToUnifiedPlanMediaIds(linesIn))
            {
                groupLine = groupLine + " " + mediaId;
            }
            return groupLine;
        }

        /// <summary>
        /// For each of audio, video and data, in first-seen order, gathers the lines of all
        /// sections of that type. It keeps only the first section's description, sets a=mid to the
        /// type name ("data" for application), and appends the ssrc and ssrc-group lines of all
        /// those sections. Example: two audio sections, one with an ssrc and one without, give one
        /// audio section with "a=mid:audio", the first section's direction and the single ssrc's
        /// lines.
        /// </summary>
        private List<string> UnifiedPlanToPlanBMediaBlocks(List<string> linesIn)
        {
            var linesOut = new List<string>();
            foreach (var mediaId in UnifiedPlanToPlanBMediaIds(linesIn))
            {
                var mediaType = mediaId == "data" ? "application" : mediaId;
                var mediaLines = GetSdpMediaLines(linesIn, mediaType);
                var ssrcLines = mediaLines.Where(line => line.StartsWith("a=ssrc-group:") || line.StartsWith("a=ssrc:")).ToList();
                var descriptionLines = mediaLines.Where(line => !string.IsNullOrEmpty(line) && !line.StartsWith("a=ssrc:") && !line.StartsWith("a=ssrc-group:") && !line.StartsWith("a=mid:")).ToList();
                var firstDescription = GetFirstSdpMediaDescription(descriptionLines);
                linesOut.AddRange(firstDescription);
                linesOut.Add("a=mid:" + mediaId);
                linesOut.AddRange(ssrcLines);
            }
            return linesOut;
        }

        /// <summary>
        /// Returns lines up to, but not including, the second m= line, which is the first section
        /// of the concatenated lines.
        /// </summary>
        private List<string> GetFirstSdpMediaDescription(List<string> descriptionLines)
        {
            var firstDescription = new List<string>();
            int mediaLineCount = 0;
            foreach (var line in descriptionLines)
            {
                if (line.StartsWith("m="))
                {
                    mediaLineCount++;
                }
                if (mediaLineCount > 1)
                {
                    break;
                }
                firstDescription.Add(line);
            }
            return firstDescription;
        }

        /// <summary>
        /// Copies session lines up to the first m= and replaces the a=group line with one listing
        /// the audio, video and data names.
        /// </summary>
        private List<string> UnifiedPlanToPlanBPreamble(List<string> linesIn)
        {
            var preamble = new List<string>();
            foreach (var line in linesIn)
            {
                if (line.StartsWith("m="))
                {
                    break;
                }
                if (line.StartsWith("a=group:"))
                {
                    preamble.Add(UnifiedPlanToPlanBGroupLine(linesIn));
                }
                else
                {
                    preamble.Add(line);
                }
            }
            return preamble;
        }

        /// <summary>
        /// Keeps the original semantics: "a=group:BUNDLE 0 1 2" over two audio sections and one
        /// video section becomes "a=group:BUNDLE audio video".
        /// </summary>
        private string UnifiedPlanToPlanBGroupLine(List<string> linesIn)
        {
            var groupLine = "a=group:";
            groupLine += GetSdpGroupSemantics(GetSdpGroupLine(linesIn));
            foreach (var mediaId in UnifiedPlanToPlanBMediaIds(linesIn))
            {
                groupLine = groupLine + " " + mediaId;
            }
            return groupLine;
        }

        /// <summary>
        /// Lists "audio", "video" and "data" in the order their first m= line appears, each only
        /// once; other media types are left out.
        /// </summary>
        private List<string> UnifiedPlanToPlanBMediaIds(List<string> linesIn)
        {
            var mediaIds = new List<string>();
            foreach (var line in linesIn)
            {
                if (line.StartsWith("m=audio") && !mediaIds.Contains("audio"))
                {
                    mediaIds.Add("audio");
                }
                if (line.StartsWith("m=video") && !mediaIds.Contains("video"))
                {
                    mediaIds.Add("video");
                }
                if (line.StartsWith("m=application") && !mediaIds.Contains("data"))
                {
                    mediaIds.Add("data");
                }
            }
            return mediaIds;
        }
    }
}
