using System;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine.Networking;

namespace ModestTree.Util
{
    /// <summary>
    /// Reads a file's text through the engine's web request, so the same call serves a web
    /// address, a file:// path, and on WebGL a file next to the page.
    /// </summary>
    public class FileDownloadHelper
    {
        /// <summary>
        /// Throws when the request fails or the token is cancelled; progress, when given, hears
        /// the download progress from 0 to 1.
        /// </summary>
        public async Task<string> LoadTextFromFile(
            string url, IProgress<float> progress = null, CancellationToken token = default)
        {
            using var request = UnityWebRequest.Get(url);
            var done = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);

            using (token.Register(request.Abort))
            {
                request.SendWebRequest().completed += _ => done.TrySetResult(true);

                while (!done.Task.IsCompleted)
                {
                    progress?.Report(request.downloadProgress);
                    await Task.WhenAny(done.Task, Task.Delay(100));
                }
            }

            token.ThrowIfCancellationRequested();

            if (request.result != UnityWebRequest.Result.Success)
            {
                throw new Exception("Download of '{0}' failed: {1}".Fmt(url, request.error));
            }

            progress?.Report(1f);
            return request.downloadHandler.text;
        }
    }
}
