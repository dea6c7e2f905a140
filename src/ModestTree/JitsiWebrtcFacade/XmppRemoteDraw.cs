/*
 * Listens for IQ stanzas raised by a JitsiFacade and posts each one to the Unity synchronization
 * context for handling. When a stanza's first child is an annotation element, it raises
 * AnnotationMessage with the sender, the action and the element. The three Send methods build
 * jabber:client IQs of type set carrying an annotation element whose action is accept, reject or
 * start. They serialize it on one line and pass it to the facade's XMPP client. The constructor
 * subscribes to the facade and Dispose unsubscribes, so each instance should be disposed to stop
 * callbacks.
 */
using System;
using System.Linq;
using UnityAsyncAwaitUtil;
using Debug=UnityEngine.Debug;
using System.Xml.Linq;

namespace ModestTree.JitsiWebrtcFacade
{
    public class XmppRemoteDraw : IDisposable
    {
        /// <summary>
        /// Called on the Unity context with the IQ's from attribute and the annotation's action
        /// attribute, either of which may be null, plus the annotation element itself.
        /// </summary>
        public Action<string,string,XElement> AnnotationMessage;

        readonly JitsiFacade _jitsiFacade;

        /// <summary>
        /// Subscription happens here, so the facade keeps calling this instance until Dispose runs.
        /// </summary>
        public XmppRemoteDraw (JitsiFacade jitsiFacade)
        {
            _jitsiFacade = jitsiFacade;
            _jitsiFacade.IqReceived += IqReceived;
        }

        void IqReceived (XElement doc)
        {
            // Posting moves the work onto the thread the Unity context runs, so subscribers run
            // there rather than on whichever thread raised IqReceived.
            SyncContextUtil.UnitySynchronizationContext.Post(HandleIqReceived,doc);
        }
        void HandleIqReceived (object state)
        {
            var doc=(XElement)state;
            // Only the first node is inspected, so an annotation that is not the first child is
            // ignored.
            var child=(XElement)doc?.FirstNode;
            // The match ignores case, so "Annotation" also passes, and comparing to true turns a
            // null from the chain into false.
            if (child?.Name.LocalName?.CaseInsensitiveEquals("annotation")==true)
            {
                var from=doc?.Attribute("from")?.Value;
                var action=child?.Attribute("action")?.Value;
                AnnotationMessage?.Invoke(from,action,child);
            }
        }

        public void Dispose()
        {
            if (_jitsiFacade != null)
            {
                _jitsiFacade.IqReceived -= IqReceived;
            }
        }

        public void SendAccept(string senderJid,string anchorUrl,string orientation,string depth)
        {
            // Each stanza gets a fresh GUID id and names this client's own JID as sender.
            XElement iq=
                new XElement((XNamespace)"jabber:client"+"iq",
                    new XAttribute("id",Guid.NewGuid().ToString()),
                    new XAttribute("from",_jitsiFacade?.XmppClient?.MyJID),
                    new XAttribute("to",senderJid),
                    new XAttribute("type","set"),
                    new XAttribute("xmlns","jabber:client"));
            var annotation=new XElement((XNamespace)"http://jitsi.org/jitmeet/annotation"+"annotation");
            iq.Add(annotation);
            // This matches the element's own namespace, so the serialized tag carries a single
            // default xmlns.
            annotation.Add(new XAttribute("xmlns","http://jitsi.org/jitmeet/annotation"));
            annotation.Add(new XAttribute("action","accept"));
            annotation.Add(new XAttribute("orientation",orientation));
            annotation.Add(new XAttribute("url",anchorUrl));
            annotation.Add(new XAttribute("depth",depth));
            // DisableFormatting keeps the stanza on one line with no indentation whitespace.
            _jitsiFacade?.XmppClient?.Send(iq.ToString(SaveOptions.DisableFormatting));
        }
        public void SendReject(string senderJid)
        {
            XElement iq=
                new XElement((XNamespace)"jabber:client"+"iq",
                    new XAttribute("id",Guid.NewGuid().ToString()),
                    new XAttribute("from",_jitsiFacade?.XmppClient?.MyJID),
                    new XAttribute("to",senderJid),
                    new XAttribute("type","set"),
                    new XAttribute("xmlns","jabber:client"));
            var annotation=new XElement((XNamespace)"http://jitsi.org/jitmeet/annotation"+"annotation");
            iq.Add(annotation);
            annotation.Add(new XAttribute("xmlns","http://jitsi.org/jitmeet/annotation"));
            // A reject carries only the action, with no anchor, orientation or depth.
            annotation.Add(new XAttribute("action","reject"));
            _jitsiFacade?.XmppClient?.Send(iq.ToString(SaveOptions.DisableFormatting));
        }
        public void SendStart(string senderJid,string foregroundUrl,string backgroundUrl,string depthInfo)
        {
            XElement iq=
                new XElement((XNamespace)"jabber:client"+"iq",
                    new XAttribute("id",Guid.NewGuid().ToString()),
                    new XAttribute("from",_jitsiFacade?.XmppClient?.MyJID),
                    new XAttribute("to",senderJid),
                    new XAttribute("type","set"),
                    new XAttribute("xmlns","jabber:client"));
            var annotation=new XElement((XNamespace)"http://jitsi.org/jitmeet/annotation"+"annotation");
            iq.Add(annotation);
            annotation.Add(new XAttribute("xmlns","http://jitsi.org/jitmeet/annotation"));
            annotation.Add(new XAttribute("action","start"));
            annotation.Add(new XAttribute("depth",depthInfo));
            // A null URL becomes an empty attribute rather than being left out.
            annotation.Add(new XAttribute("foreground",foregroundUrl??""));
            annotation.Add(new XAttribute("background",backgroundUrl??""));
            _jitsiFacade?.XmppClient?.Send(iq.ToString(SaveOptions.DisableFormatting));
        }
    }
}
