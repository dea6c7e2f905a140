// Stand-in of the game engine's UnityWebRequest and its handlers: the transfer is real (HttpClient);
// the request completes (isDone, the operation's completed event) on the player loop.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine.Networking
{
    public class UnityWebRequest : IDisposable
    {
        public enum Result
        {
            InProgress,
            Success,
            ConnectionError,
            ProtocolError,
            DataProcessingError
        }

        public const string kHttpVerbGET = "GET";
        public const string kHttpVerbHEAD = "HEAD";
        public const string kHttpVerbPOST = "POST";
        public const string kHttpVerbPUT = "PUT";
        public const string kHttpVerbDELETE = "DELETE";

        readonly Dictionary<string, string> _requestHeaders = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        readonly object _lock = new object();
        Dictionary<string, string> _responseHeaders;
        CancellationTokenSource _cancel;
        Task _transfer;
        UnityWebRequestAsyncOperation _operation;
        long _downloadedBytes;
        long _expectedBytes = -1;
        bool _aborted;
        string _pendingError;
        Result _pendingResult;
        long _pendingCode;

        public UnityWebRequest() { }
        public UnityWebRequest(string url) => this.url = url;
        public UnityWebRequest(Uri uri) => url = uri.AbsoluteUri;
        public UnityWebRequest(string url, string method) : this(url) => this.method = method;
        public UnityWebRequest(Uri uri, string method) : this(uri) => this.method = method;
        public UnityWebRequest(string url, string method, DownloadHandler downloadHandler, UploadHandler uploadHandler) : this(url, method)
        {
            this.downloadHandler = downloadHandler;
            this.uploadHandler = uploadHandler;
        }
        public UnityWebRequest(Uri uri, string method, DownloadHandler downloadHandler, UploadHandler uploadHandler)
            : this(uri.AbsoluteUri, method, downloadHandler, uploadHandler) { }

        public string url { get; set; }
        public Uri uri { get => new Uri(url); set => url = value.AbsoluteUri; }
        public string method { get; set; } = kHttpVerbGET;
        public int timeout { get; set; }
        /// <summary>
        /// A negative limit turns redirects off in this stub, while in Unity -1 removes the limit;
        /// any positive value becomes HttpClientHandler's redirection cap.
        /// </summary>
        public int redirectLimit { get; set; } = 32;
        public UploadHandler uploadHandler { get; set; }
        public DownloadHandler downloadHandler { get; set; }
        public CertificateHandler certificateHandler { get; set; }
        public bool disposeDownloadHandlerOnDispose { get; set; } = true;
        public bool disposeUploadHandlerOnDispose { get; set; } = true;
        public bool disposeCertificateHandlerOnDispose { get; set; } = true;

        public bool isDone { get; private set; }
        public Result result { get; private set; }
        public string error { get; private set; }
        public long responseCode { get; private set; }
        public bool isNetworkError => result == Result.ConnectionError || result == Result.DataProcessingError;
        public bool isHttpError => result == Result.ProtocolError;
        public ulong downloadedBytes => (ulong)Interlocked.Read(ref _downloadedBytes);
        public float downloadProgress
        {
            get
            {
                if (isDone) return 1f;
                var expected = Interlocked.Read(ref _expectedBytes);
                return expected > 0 ? Math.Min(1f, (float)Interlocked.Read(ref _downloadedBytes) / expected) : _transfer == null ? -1f : 0f;
            }
        }

        // ---- the common requests ----

        public static UnityWebRequest Get(string uri) => new UnityWebRequest(uri, kHttpVerbGET, new DownloadHandlerBuffer(), null);
        public static UnityWebRequest Get(Uri uri) => Get(uri.AbsoluteUri);
        public static UnityWebRequest Delete(string uri) => new UnityWebRequest(uri, kHttpVerbDELETE);
        public static UnityWebRequest Delete(Uri uri) => Delete(uri.AbsoluteUri);
        public static UnityWebRequest Head(string uri) => new UnityWebRequest(uri, kHttpVerbHEAD);
        public static UnityWebRequest Head(Uri uri) => Head(uri.AbsoluteUri);

        public static UnityWebRequest Put(string uri, byte[] bodyData)
            => new UnityWebRequest(uri, kHttpVerbPUT, new DownloadHandlerBuffer(), new UploadHandlerRaw(bodyData));
        public static UnityWebRequest Put(Uri uri, byte[] bodyData) => Put(uri.AbsoluteUri, bodyData);
        public static UnityWebRequest Put(string uri, string bodyData) => Put(uri, System.Text.Encoding.UTF8.GetBytes(bodyData));
        public static UnityWebRequest Put(Uri uri, string bodyData) => Put(uri.AbsoluteUri, bodyData);

        public static UnityWebRequest Post(string uri, WWWForm formData)
        {
            var request = new UnityWebRequest(uri, kHttpVerbPOST, new DownloadHandlerBuffer(), null);
            if (formData != null)
            {
                var data = formData.data;
                request.uploadHandler = new UploadHandlerRaw(data.Length == 0 ? null : data) { contentType = formData.headers["Content-Type"] };
            }
            return request;
        }
        public static UnityWebRequest Post(Uri uri, WWWForm formData) => Post(uri.AbsoluteUri, formData);

        public static string EscapeURL(string s) => s == null ? null : Uri.EscapeDataString(s).Replace("%20", "+");

        // ---- headers ----

        public void SetRequestHeader(string name, string value)
        {
            if (string.IsNullOrEmpty(name)) throw new ArgumentException("Cannot set a Request Header with a null or empty name");
            // This stub accepts headers at any time, while Unity throws InvalidOperationException
            // once the request has been sent.
            _requestHeaders[name] = value;
        }

        public string GetRequestHeader(string name) => _requestHeaders.TryGetValue(name, out var value) ? value : null;

        public string GetResponseHeader(string name)
        {
            lock (_lock) return _responseHeaders != null && _responseHeaders.TryGetValue(name, out var value) ? value : null;
        }

        public Dictionary<string, string> GetResponseHeaders()
        {
            lock (_lock) return _responseHeaders == null ? null : new Dictionary<string, string>(_responseHeaders, StringComparer.OrdinalIgnoreCase);
        }

        // ---- sending ----

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            if (_operation != null) throw new InvalidOperationException("UnityWebRequest has already been sent; cannot begin sending the request again");
            _operation = new UnityWebRequestAsyncOperation { webRequest = this };
            _cancel = new CancellationTokenSource();
            if (timeout > 0) _cancel.CancelAfter(TimeSpan.FromSeconds(timeout));
            _transfer = Task.Run(() => Transfer(_cancel.Token));
            PlayerLoop.AddPending(Poll);
            return _operation;
        }

        public void Abort()
        {
            if (isDone || _cancel == null) return;
            _aborted = true;
            try
            {
                _cancel.Cancel();
            }
            catch (ObjectDisposedException)
            {
            }
        }

        bool Poll()
        {
            if (_operation == null) return true;
            _operation.progress = downloadProgress < 0f ? 0f : downloadProgress;
            if (!_transfer.IsCompleted) return false;
            result = _pendingResult;
            error = _pendingError;
            responseCode = _pendingCode;
            isDone = true;
            _operation.Complete();
            return true;
        }

        async Task Transfer(CancellationToken token)
        {
            try
            {
                // A file:// URL (a downloaded project's file) is read from the disk, as the engine reads it.
                if (url.StartsWith("file://"))
                {
                    var bytes = await File.ReadAllBytesAsync(new Uri(url).LocalPath, token);
                    _pendingCode = 200;
                    downloadHandler?.Begin(bytes.Length);
                    downloadHandler?.Receive(bytes, bytes.Length);
                    Interlocked.Add(ref _downloadedBytes, bytes.Length);
                    downloadHandler?.End(true);
                    _pendingResult = Result.Success;
                    return;
                }
                using var handler = new HttpClientHandler { AllowAutoRedirect = redirectLimit > 0, MaxAutomaticRedirections = Math.Max(1, redirectLimit) };
                if (certificateHandler != null)
                    handler.ServerCertificateCustomValidationCallback = (message, certificate, chain, errors)
                        => certificate != null && certificateHandler.Validate(certificate.GetRawCertData());
                using var client = new HttpClient(handler) { Timeout = System.Threading.Timeout.InfiniteTimeSpan };
                using var message = new HttpRequestMessage(new HttpMethod(method), url);
                var body = uploadHandler?.data;
                if (body != null)
                {
                    message.Content = new ByteArrayContent(body);
                    var contentType = GetRequestHeader("Content-Type") ?? uploadHandler.contentType;
                    if (!string.IsNullOrEmpty(contentType)) message.Content.Headers.TryAddWithoutValidation("Content-Type", contentType);
                }
                foreach (var header in _requestHeaders)
                {
                    if (string.Equals(header.Key, "Content-Type", StringComparison.OrdinalIgnoreCase)) continue;
                    if (!message.Headers.TryAddWithoutValidation(header.Key, header.Value))
                        message.Content?.Headers.TryAddWithoutValidation(header.Key, header.Value);
                }
                using var response = await client.SendAsync(message, HttpCompletionOption.ResponseHeadersRead, token);
                var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                foreach (var h in response.Headers.Concat(response.Content.Headers))
                    headers[h.Key] = string.Join(", ", h.Value);
                lock (_lock) _responseHeaders = headers;
                Interlocked.Exchange(ref _expectedBytes, response.Content.Headers.ContentLength ?? -1);
                _pendingCode = (long)response.StatusCode;
                downloadHandler?.Begin(response.Content.Headers.ContentLength ?? -1);
                using (var stream = await response.Content.ReadAsStreamAsync(token))
                {
                    var buffer = new byte[81920];
                    int read;
                    while ((read = await stream.ReadAsync(buffer, 0, buffer.Length, token)) > 0)
                    {
                        downloadHandler?.Receive(buffer, read);
                        Interlocked.Add(ref _downloadedBytes, read);
                    }
                }
                downloadHandler?.End(true);
                if ((int)response.StatusCode >= 400)
                {
                    _pendingResult = Result.ProtocolError;
                    _pendingError = $"HTTP/1.1 {(int)response.StatusCode} {response.ReasonPhrase}";
                }
                else _pendingResult = Result.Success;
            }
            catch (Exception e)
            {
                downloadHandler?.End(false);
                _pendingResult = Result.ConnectionError;
                _pendingError = _aborted ? "Request aborted" : e is OperationCanceledException ? "Request timeout" : e.InnerException?.Message ?? e.Message;
            }
        }

        public void Dispose()
        {
            Abort();
            if (disposeDownloadHandlerOnDispose) downloadHandler?.Dispose();
            if (disposeUploadHandlerOnDispose) uploadHandler?.Dispose();
            if (disposeCertificateHandlerOnDispose) certificateHandler?.Dispose();
        }
    }

    public class UnityWebRequestAsyncOperation : AsyncOperation
    {
        public UnityWebRequest webRequest { get; internal set; }
    }

    public class DownloadHandler : IDisposable
    {
        protected MemoryStream Buffer;

        public bool isDone { get; private set; }
        public byte[] data => GetData();
        public string text => GetText();
        public string error { get; protected set; }

        protected virtual byte[] GetData() => Buffer?.ToArray();
        protected virtual string GetText()
        {
            var bytes = GetData();
            return bytes == null ? null : System.Text.Encoding.UTF8.GetString(bytes);
        }

        internal virtual void Begin(long contentLength)
        {
            lock (this) Buffer = new MemoryStream();
        }

        internal virtual void Receive(byte[] bytes, int length)
        {
            lock (this) Buffer.Write(bytes, 0, length);
        }

        internal virtual void End(bool success) => isDone = true;

        public virtual void Dispose() { }
    }

    public sealed class DownloadHandlerBuffer : DownloadHandler
    {
        public static string GetContent(UnityWebRequest www) => www.downloadHandler?.text;
    }

    // Writes the response straight to a file.
    public sealed class DownloadHandlerFile : DownloadHandler
    {
        readonly string _path;
        readonly bool _append;
        FileStream _file;

        public DownloadHandlerFile(string path) => _path = path;
        public DownloadHandlerFile(string path, bool append) : this(path) => _append = append;

        public bool removeFileOnAbort { get; set; }

        protected override byte[] GetData() => throw new NotSupportedException("Raw data access is not supported");
        protected override string GetText() => throw new NotSupportedException("String access is not supported");

        internal override void Begin(long contentLength)
        {
            var directory = Path.GetDirectoryName(_path);
            if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);
            _file = new FileStream(_path, _append ? FileMode.Append : FileMode.Create, FileAccess.Write);
        }

        internal override void Receive(byte[] bytes, int length) => _file.Write(bytes, 0, length);

        internal override void End(bool success)
        {
            _file?.Dispose();
            _file = null;
            if (!success && removeFileOnAbort && File.Exists(_path)) File.Delete(_path);
            base.End(success);
        }
    }

    // No asset bundles can be read here: the bundle received is an empty placeholder.
    public sealed class DownloadHandlerAssetBundle : DownloadHandler
    {
        /// <summary>
        /// Both arguments are ignored in this stub, so a nonzero crc is never checked; Unity fails
        /// the request when the crc does not match the bundle.
        /// </summary>
        public DownloadHandlerAssetBundle(string url, uint crc) { }

        public AssetBundle assetBundle { get; private set; }

        internal override void End(bool success)
        {
            if (success) assetBundle = AssetBundle.LoadFromMemory(GetData());
            base.End(success);
        }
    }

    // The clip received keeps no samples: no audio is decoded here.
    public sealed class DownloadHandlerAudioClip : DownloadHandler
    {
        readonly string _url;

        /// <summary>
        /// The audio type is ignored in this stub, so no format is checked or decoded, while Unity
        /// uses it to decode the clip.
        /// </summary>
        public DownloadHandlerAudioClip(string url, AudioType audioType) => _url = url;

        public AudioClip audioClip { get; private set; }

        internal override void End(bool success)
        {
            if (success) audioClip = AudioClip.Create(Path.GetFileNameWithoutExtension(_url), 0, 1, 44100, false);
            base.End(success);
        }

        public static AudioClip GetContent(UnityWebRequest www) => (www.downloadHandler as DownloadHandlerAudioClip)?.audioClip;
    }

    public static class UnityWebRequestMultimedia
    {
        public static UnityWebRequest GetAudioClip(string uri, AudioType audioType)
            => new UnityWebRequest(uri, UnityWebRequest.kHttpVerbGET, new DownloadHandlerAudioClip(uri, audioType), null);
    }

    public static class UnityWebRequestAssetBundle
    {
        public static UnityWebRequest GetAssetBundle(string uri)
            => new UnityWebRequest(uri, UnityWebRequest.kHttpVerbGET, new DownloadHandlerAssetBundle(uri, 0), null);
    }

    public class UploadHandler : IDisposable
    {
        public byte[] data { get; protected set; }
        public string contentType { get; set; }
        /// <summary>
        /// Always 0 in this stub, while Unity reports how much of the body has been sent.
        /// </summary>
        public float progress => 0f;

        public virtual void Dispose() { }
    }

    public sealed class UploadHandlerRaw : UploadHandler
    {
        public UploadHandlerRaw(byte[] data)
        {
            this.data = data;
            contentType = "application/octet-stream";
        }
    }

    public class CertificateHandler : IDisposable
    {
        protected virtual bool ValidateCertificate(byte[] certificateData) => false;

        internal bool Validate(byte[] certificateData) => ValidateCertificate(certificateData);

        public void Dispose() { }
    }
}
