// Stand-in of the HTTP/WebSocket asset's BufferSegment (namespace BestHTTP.PlatformSupport.Memory):
// a slice of a byte array, as handed to the WebSocket's binary callback.
namespace BestHTTP.PlatformSupport.Memory
{
    public struct BufferSegment
    {
        public readonly byte[] Data;
        public readonly int Offset;
        public readonly int Count;

        public BufferSegment(byte[] data, int offset, int count)
        {
            Data = data;
            Offset = offset;
            Count = count;
        }
    }
}
