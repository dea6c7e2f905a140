using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace ModestTree
{
    public static class StreamTextExtensions
    {
        /// <summary>
        /// Reads the rest of the stream as text: UTF-8 unless a byte order mark tells otherwise.
        /// </summary>
        public static async Task<string> ReadAllTextAsync(this Stream stream, CancellationToken cancel)
        {
            using (var reader = new StreamReader(stream))
            {
                cancel.ThrowIfCancellationRequested();
                return await reader.ReadToEndAsync(cancel);
            }
        }
    }
}
