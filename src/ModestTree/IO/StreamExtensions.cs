/*
 * Extension methods over Stream that read from the current position to the end, or write a whole
 * array or string. None of them flushes or closes the stream.
 */
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace ModestTree.IO
{
    // Whole-stream reads and writes for the pipeline's builders and serializers
    public static class StreamExtensions
    {
        public static async Task<byte[]> ReadAllBytesAsync(this Stream stream, CancellationToken cancel)
        {
            using (var buffer = new MemoryStream())
            {
                // Copies in 81920-byte chunks; ToArray then makes one copy of exactly the right
                // length.
                await stream.CopyToAsync(buffer, 81920, cancel);
                return buffer.ToArray();
            }
        }

        public static Task WriteAllBytesAsync(this Stream stream, byte[] bytes, CancellationToken cancel)
        {
            // A null array throws NullReferenceException before anything is written.
            return stream.WriteAsync(bytes, 0, bytes.Length, cancel);
        }

        // UTF-8 without a byte order mark
        public static Task WriteAllTextAsync(this Stream stream, string text, CancellationToken cancel)
        {
            return stream.WriteAllBytesAsync(new UTF8Encoding(false).GetBytes(text), cancel);
        }
    }
}
