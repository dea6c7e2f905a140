/*
    Uploads files through the XMPP HTTP File Upload service of the chat server.
    Reference: https://xmpp.org/extensions/xep-0363.html#request
        <iq type='get' to='upload.server' from='user@server' id='req0'>
         <request xmlns='urn:xmpp:http:upload'
            filename='icon.png'
            size='3030'
            content-type='image/jpg' />
        </iq>

    Response will be
    <iq type='result' id='req0'>
         <slot xmlns='urn:xmpp:http:upload'>
            <put url='https://upload-service.example/upload/41a8692f-eff9-412c-8885-6a26eb182cd1'>
              <header name='x-amz-acl'>public-read</header>
             </put>
                 <get url='https://download-service.example/download/41a8692f-eff9-412c-8885-6a26eb182cd1'>
            </get>
          </slot>
        </iq>

*/

using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using System.Xml.Linq;
using ModestTree;
using ModestTree.Util;


namespace ModestTree.JitsiWebrtcFacade
{
    public class XmppFileUpload:IDisposable
    {
        /// <summary>
        /// Holds the JID of the upload service. It stays null until ReceiveIqQuery sees a
        /// disco#info reply that advertises both a "file" identity and the upload:0 feature.
        /// RequestSlot puts it in the "to" attribute, so discovery must finish before any upload.
        /// </summary>
        public string FileUploadJid;
        /// <summary>
        /// Set by SendServiceDiscoveryItemsRequest from the bound client JID, then used as the
        /// "from" attribute of later requests.
        /// </summary>
        public string MyJid;
        private readonly JitsiFacade _jitsiFacade;
        /// <summary>
        /// One-shot handlers keyed by iq id. ReceiveIq removes an entry before invoking it, so each
        /// handler runs at most once.
        /// </summary>
        private readonly Dictionary<string, Action<XElement>> _iqIdCallbacks;
        /// <summary>
        /// Pending awaiters keyed by iq id. AwaitIqId creates entries and ReceiveIq completes and
        /// removes them. An id whose reply never arrives stays here with no timeout.
        /// </summary>
        private readonly Dictionary<string, TaskCompletionSource<XElement>> _iqIdAwaiters;

        /// <summary>
        /// Subscribes to incoming iq stanzas and to the bind event, so discovery starts on its own
        /// once the client is bound. Dispose undoes both subscriptions.
        /// </summary>
        public XmppFileUpload(JitsiFacade jitsiFacade) {
            _iqIdCallbacks = new Dictionary<string, Action<XElement>>();
            _iqIdAwaiters = new Dictionary<string, TaskCompletionSource<XElement>>();
            _jitsiFacade = jitsiFacade;
            _jitsiFacade.IqReceived += ReceiveIq;
            _jitsiFacade.ReceiveXmppBind += OnXmppBinded;
        }
        /// <summary>
        /// After binding, the client's own JID is known. Discovery starts by asking the configured
        /// server domain for its items.
        /// </summary>
        void OnXmppBinded(object obj)
        {
            SendServiceDiscoveryItemsRequest(_jitsiFacade.XmppClient.MyJID,
                _jitsiFacade.JitsiSettings.Server);
        }
        public void Dispose()
        {
            _jitsiFacade.IqReceived -= ReceiveIq;
            _jitsiFacade.ReceiveXmppBind -= OnXmppBinded;
        }
        [System.Diagnostics.Conditional("WEBRTCDEBUG")]
        void XmppLog(string log, LogLevel level=LogLevel.Debug)
        {
            LogUtil.WriteLogOnUnityThread("XmppFileUpload",log,level);
        }

        /// <summary>
        /// If an entry already exists for the id, the existing source is reused, so concurrent
        /// callers share one result. Otherwise a new source is registered. The task finishes only
        /// when ReceiveIq later sees a stanza with this id.
        /// </summary>
        public async Task<XElement> AwaitIqId(string iqid) {
            TaskCompletionSource<XElement> source;
            if (_iqIdAwaiters.ContainsKey(iqid))
                source = _iqIdAwaiters[iqid];
            else {
                source = new TaskCompletionSource<XElement>();
                _iqIdAwaiters[iqid] = source;
            }
            return await source.Task;
        }


        /// <summary>
        /// Each stanza is checked against the callback table, then the awaiter table, then
        /// inspected for a query payload. A reply whose id matches no entry is only inspected and
        /// is not delivered to any waiter.
        /// </summary>
        public void ReceiveIq(XElement doc)
        {
            var id = doc.Attribute("id")?.Value;
            if (_iqIdCallbacks.ContainsKey(id)) {
                var cb = _iqIdCallbacks[id];
                _iqIdCallbacks.Remove(id);
                cb?.Invoke(doc);
            }
            if (_iqIdAwaiters.ContainsKey(id)) {
                var cs = _iqIdAwaiters[id];
                _iqIdAwaiters.Remove(id);
                cs.SetResult(doc);
            }
            
            // Only the first child node is tested. For example, a disco#info or disco#items result
            // whose first child is <query> passes here. ReceiveIqQuery then ignores it unless it
            // contains disco#info identities.
            if (doc.HasElements && ((XElement)doc.FirstNode).Name.LocalName == "query") {
                ReceiveIqQuery(doc);
            }
        }

        /// <summary>
        /// Sets FileUploadJid only when two checks pass in order: some identity has type "file",
        /// then some feature equals "urn:xmpp:http:upload:0". A "file" identity without that
        /// feature leaves FileUploadJid unchanged. Because each matching reply overwrites it, the
        /// last matching service wins.
        /// </summary>
        void ReceiveIqQuery(XElement iq) {
            var from = iq.Attribute("from")?.Value;
            XNamespace ns = "http://jabber.org/protocol/disco#info";
            var list = iq.Descendants(ns + "identity").ToList();
            var found = false;
            if (list.Count == 0) {
                return;
            }
            foreach (var e in list) {
                var itype = e.Attribute("type")?.Value;
                if (itype == "file") {
                    found = true;
                    break;
                }
            }
            if (!found) {
                return;
            }
            var features = iq.Descendants(ns + "feature").ToList();
            foreach (var e in features) {
                var v = e.Attribute("var")?.Value;
                if (v == "urn:xmpp:http:upload:0") {
                    FileUploadJid = from;
                    return;
                }
            }
        }

        /// <summary>
        /// Builds an iq get with a fresh GUID as its id and resolves with the raw reply stanza,
        /// whether it is a result or an error. AwaitIqId is called before sending; its code up to
        /// the await runs at once and registers the id. Registering first matters because ReceiveIq
        /// does not deliver replies with unknown ids.
        /// </summary>
        public async Task<XElement> RequestSlot(string filename,
            int size,
            string contentType = "application/octet-stream") {
            var uuid = Guid.NewGuid().ToString();

            XNamespace ns = "jabber:client";
            var doc = new XElement(ns + "iq");
            doc.Add(new XAttribute("from", MyJid));
            doc.Add(new XAttribute("to", FileUploadJid));
            doc.Add(new XAttribute("id", uuid));
            doc.Add(new XAttribute("type", "get"));
            doc.Add(new XAttribute("xmlns", "jabber:client"));

            var ns2 = XNamespace.Get("urn:xmpp:http:upload:0");
            var request = new XElement(ns2 + "request");
            request.Add(new XAttribute("xmlns", "urn:xmpp:http:upload:0"));
            request.Add(new XAttribute("filename", filename));
            // Size is the byte count of the payload; PerformUpload passes bytes.Length.
            request.Add(new XAttribute("size", size.ToString()));
            request.Add(new XAttribute("content-type", contentType));
            doc.Add(request);
            var str = doc.ToString(SaveOptions.DisableFormatting);
            var awaiter = AwaitIqId(uuid);
            SendXmppRequest(str);
            return await awaiter;
        }


        public async Task<string> PerformUpload(string filename, byte[] bytes,
            string contentType = "application/octet-stream") {
            // Failure is judged only by the reply's type attribute. A reply of type "error"
            // throws; anything else is parsed for put and get elements.
            var slot = await RequestSlot(filename, bytes.Length, contentType);
            if (slot.Attribute("type")?.Value == "error") {
                throw new System.Exception("PerformUpload - error returned from server.");
            }

            XNamespace ns2 = "urn:xmpp:http:upload:0";
            var put = slot.Descendants(ns2 + "put").ToList();
            // PerformPut blocks until the HTTP PUT returns or throws, so a returned URL means the
            // upload finished. If the slot has no put element, no upload happens, but a get URL is
            // still returned.
            if (put.Count > 0)
                PerformPut(put[0], contentType, bytes);
            var get = slot.Descendants(ns2 + "get").ToList();
            if (get.Count > 0) {
                return get[0].Attribute("url")?.Value;
            }

            // Null means the slot reply carried no get element.
            return null;
        }

        public void PerformPut(XElement putParameters, string contentType, byte[] data) {
            var url = putParameters.Attribute("url")?.Value;

            // Content-Type is added first, so a header of the same name supplied by the server
            // overwrites it through the dictionary indexer.
            var http_headers = new Dictionary<string, string>();
            http_headers["Content-Type"] = contentType;
            if (putParameters.HasElements) {
                foreach (var el in putParameters.Elements()) {
                    // Only child elements named "header" become HTTP headers. Their text content
                    // becomes the header value.
                    if (el?.Name.LocalName == "header") {
                        var name = el.Attribute("name")?.Value;
                        var value = el.Value;
                        http_headers[name] = value;
                    }
                }
            }

            PutRequest(url, http_headers, data);
        }
        /// <summary>
        /// A new WebClient is created per call and disposed afterwards. UploadData sends the whole
        /// array as the PUT body and blocks the caller until the server responds.
        /// </summary>
        public void PutRequest(string address, Dictionary<string, string> httpHeaders, byte[] data) {
            using (var client = new WebClient()) {
                foreach (var key in httpHeaders.Keys) {
                    client.Headers.Add(key, httpHeaders[key]);
                }
                client.UploadData(address, "PUT", data);
            }
        }

        /// <summary>
        /// Downloads the entire response body into memory, with headers copied the same way as in
        /// PutRequest.
        /// </summary>
        public byte[] GetRequest(string address, Dictionary<string, string> httpHeaders) {
            byte[] result;
            using (var client = new WebClient()) {
                foreach (var key in httpHeaders.Keys) {
                    client.Headers.Add(key, httpHeaders[key]);
                }
                result = client.DownloadData(address);
            }
            return result;
        }

        /// <summary>
        /// Stores myjid as MyJid for later requests and returns the generated iq id. The items
        /// reply is routed through ReceiveIq to HandleServiceDiscoveryItemsResponse.
        /// </summary>
        public string SendServiceDiscoveryItemsRequest(string myjid,
            string tojid) {
            MyJid = myjid;
            var uuid = Guid.NewGuid().ToString();
            XNamespace ns = "jabber:client";
            var doc = new XElement(ns + "iq");
            doc.Add(new XAttribute("from", myjid));
            doc.Add(new XAttribute("id", uuid));
            doc.Add(new XAttribute("to", tojid));
            doc.Add(new XAttribute("type", "get"));
            doc.Add(new XAttribute("xmlns", "jabber:client"));
            var ns2 = XNamespace.Get("http://jabber.org/protocol/disco#items");
            var request = new XElement(ns2 + "query");
            request.Add(new XAttribute("xmlns", "http://jabber.org/protocol/disco#items"));
            doc.Add(request);
            _iqIdCallbacks.Add(uuid, HandleServiceDiscoveryItemsResponse);
            SendXmppRequest(doc.ToString(SaveOptions.DisableFormatting));
            return (uuid);
        }

        /// <summary>
        /// Fans out one disco#info request per listed item. For example, a server listing
        /// conference and upload components gets two info queries, and each reply is checked by
        /// ReceiveIqQuery.
        /// </summary>
        void HandleServiceDiscoveryItemsResponse(XElement element) {
            XNamespace ns = "http://jabber.org/protocol/disco#items";
            foreach (var e in element.Descendants(ns + "item").ToList()) {
                var jid = e?.Attribute("jid")?.Value;
                SendServiceDiscoveryInfoRequest(MyJid, jid);
            }
        }

        /// <summary>
        /// Mirrors the items request but uses the disco#info namespace and registers
        /// HandleServiceDiscoveryInfoResponse for the reply.
        /// </summary>
        string SendServiceDiscoveryInfoRequest(string myJid, string jid) {
            var uuid = Guid.NewGuid().ToString();
            XNamespace ns = "jabber:client";
            var doc = new XElement(ns + "iq");
            doc.Add(new XAttribute("from", myJid));
            doc.Add(new XAttribute("id", uuid));
            doc.Add(new XAttribute("to", jid));
            doc.Add(new XAttribute("type", "get"));
            doc.Add(new XAttribute("xmlns", "jabber:client"));
            var ns2 = XNamespace.Get("http://jabber.org/protocol/disco#info");
            var request = new XElement(ns2 + "query");
            request.Add(new XAttribute("xmlns", "http://jabber.org/protocol/disco#info"));
            doc.Add(request);
            _iqIdCallbacks.Add(uuid, HandleServiceDiscoveryInfoResponse);
            SendXmppRequest(doc.ToString(SaveOptions.DisableFormatting));
            return uuid;
        }

        void HandleServiceDiscoveryInfoResponse(XElement element) {
            ReceiveIqQuery(element);
        }

        /// <summary>
        /// Does nothing when the facade or its XMPP client is null, so a request may never be sent
        /// and its awaiter never completes.
        /// </summary>
        void SendXmppRequest(string xml) {
            _jitsiFacade?.XmppClient?.Send(xml);
        }
    
}
}
