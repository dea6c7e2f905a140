/*
 * Sends raw bytes, either untargeted or to a named resource, and reports received bytes with their
 * resource id.
 */
namespace ModestTree.JitsiWebrtcFacade
{
    public delegate void ReceiveEventDelegate(string resourceId, byte[] bytes);

    public interface IDataTransfer
    {
        void Send(byte[] bytes);
        void Send(string resourceId, byte[] bytes);
        event ReceiveEventDelegate OnReceive;
    }
}
