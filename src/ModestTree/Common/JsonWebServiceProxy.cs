/*
 * Sends HTTP requests described by a RequestDescriptor and returns the reply as raw bytes, text or
 * a deserialized JSON object. It also streams file downloads to disk and reports their progress.
 * The abstract base holds the public entry points, which time and log every call and hand the
 * transport work to two abstract Impl methods. JsonWebServiceProxyHttp implements those with one
 * cached System.Net.Http.HttpClient, which it rebuilds whenever the scene proxy settings change.
 * Server certificates are checked by a process-wide ServicePointManager callback, or by a Unity
 * CertificateHandler, against public-key strings in PinnedCerts. Downloads run through
 * AsyncProcessor and publish their state through FileDownloadInfo, whose SetFinished call ends
 * them.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using ModestTree.Util;
using UniRx;
using UnityEngine.Networking;
using Zenject;

namespace ModestTree.Common
{
    /// <summary>
    /// Subclasses supply the transport; every public request method here ends in RemoteCall or
    /// RemoteCallFileStream, so each request is timed and logged in one place.
    /// </summary>
    public abstract class JsonWebServiceProxy
    {
        /// <summary>
        /// Holds public-key strings in the form returned by X509Certificate.GetPublicKeyString().
        /// CertificateValidationCheck reads it for pinned hosts. Because it is static, every proxy
        /// instance shares it, and while it is empty every pinned host fails the check unless
        /// pinning is disabled.
        /// </summary>
        public static List<string> PinnedCerts = new List<string>();

        /// <summary>
        /// Each value maps to one HttpMethod in RemoteCallImpl. Get and Delete assert that there is
        /// no body and that formOverParam is false.
        /// </summary>
        public enum RequestMethods
        {
            Get,
            Post,
            Put,
            Delete,
        }

        /// <summary>
        /// Describes one request. FillPostBodyHttpContent picks the body encoding from it:
        /// multipart when there are files or form fields, url-encoded when formOverParam is set,
        /// otherwise JSON from BodyModel.
        /// </summary>
        public class RequestDescriptor
        {
            /// <summary>
            /// Must be non-null. When QueryModel is set it must also contain no '?', because the
            /// query string is appended directly to it.
            /// </summary>
            public string Url;
            /// <summary>
            /// Sent as-is in the Authorization header when it is non-null.
            /// </summary>
            public string AuthHeader;
            public RequestMethods Method;
            /// <summary>
            /// When true, a 404 response yields null bytes instead of a JsonWebServiceException,
            /// and RemoteGetString turns that into an empty string.
            /// </summary>
            public bool Allow404;

            // For url parameters (i.e. in url query string)
            public object QueryModel;

            /// <summary>
            /// Its public instance fields and properties become multipart parts or url-encoded
            /// pairs. Without either, the whole object is serialized as JSON.
            /// </summary>
            public object BodyModel;

            /// <summary>
            /// Any entry forces a multipart body, whatever formOverParam says.
            /// </summary>
            public List<FileInfo> Files = new List<FileInfo>();
            public List<KeyValuePair<string, string>> FormFieldPairs = new List<KeyValuePair<string, string>>();

            public RequestDescriptor()
            {
            }

            /// <summary>
            /// The contentType is only set on the part when it is non-empty.
            /// </summary>
            public void AddFile(string fieldName, byte[] data, string fileName = null, string contentType = null)
            {
                var fileInfo = new FileInfo
                {
                    FieldName = fieldName, FileName = fileName, ContentType = contentType,
                    UploadType = FileUploadType.Bytes, Data = data
                };
                Files.Add(fileInfo);
            }

            /// <summary>
            /// The stream is read only when the request is sent, so it has to stay readable until
            /// then.
            /// </summary>
            public void AddFile(string fieldName, Stream stream, string fileName, string contentType)
            {
                var fileInfo = new FileInfo
                {
                    FieldName = fieldName, FileName = fileName, ContentType = contentType,
                    UploadType = FileUploadType.Stream, Stream = stream
                };
                Files.Add(fileInfo);
            }

            /// <summary>
            /// Pairs are kept in a list, so repeated keys are sent as separate parts. Adding any
            /// pair forces a multipart body.
            /// </summary>
            public void AddKeyValue(string key, string value)
            {
                var keyValuePair = new KeyValuePair<string, string>(key, value);
                FormFieldPairs.Add(keyValuePair);
            }

            /// <summary>
            /// Picks which field of FileInfo, Data or Stream, becomes the part content.
            /// </summary>
            public enum FileUploadType
            {
                Bytes,
                Stream
            }

            public class FileInfo
            {
                public string FieldName;
                public string FileName;
                public string ContentType;
                public FileUploadType UploadType;
                public byte[] Data;
                public Stream Stream;
            }
        }

        /// <summary>
        /// Observable state of one download. Each setter changes one property and then pushes this
        /// same instance on UpdateStream, so subscribers read the new values from it. SetFinished
        /// is the last call.
        /// </summary>
        public class FileDownloadInfo : DisposableCollectorBase
        {
            public UniRx.Subject<FileDownloadInfo> UpdateStream = new UniRx.Subject<FileDownloadInfo>();
            /// <summary>
            /// Fired by SetFinished after the final UpdateStream emission and before Dispose.
            /// </summary>
            public UniRx.Subject FinishedStream = new UniRx.Subject();
            /// <summary>
            /// A value above zero sends a Range header starting at this byte and opens the target
            /// file without truncating it.
            /// </summary>
            public long DownloadOffset { get; private set; }
            /// <summary>
            /// Set on every ending, including failures. Downloaded tells success apart.
            /// </summary>
            public bool Finished { get; private set; }
            /// <summary>
            /// Set only after the received byte count matched FileSize.
            /// </summary>
            public bool Downloaded { get; private set; }
            /// <summary>
            /// Taken from the response Content-Length. For a ranged request that is the length of
            /// the remaining part, not of the whole file.
            /// </summary>
            public long FileSize { get; private set; }
            /// <summary>
            /// Last value from the copy callback. After copying, it is compared with FileSize to
            /// decide success.
            /// </summary>
            public long Progress { get; private set; }
            public string Url { get; private set; }
            public string FullPath { get; private set; }
            public string StatusMessage { get; private set; }
            public Exception Exception { get; private set; }
            /// <summary>
            /// Set only for a success status in the Http subclass. Error statuses appear only
            /// inside StatusMessage.
            /// </summary>
            public HttpStatusCode? Status { get; private set; }

            public FileDownloadInfo(string fullPath, string url, long offset)
            {
                FullPath = fullPath;
                Url = url;
                DownloadOffset = offset;
                StatusMessage = "Initializing";
            }

            public void SetStatusMessage(string message)
            {
                StatusMessage = message;
                UpdateStream.OnNext(this);
            }

            public void SetStatusCode(HttpStatusCode? statusCode)
            {
                Status = statusCode;
                UpdateStream.OnNext(this);
            }

            public void SetException(Exception exception)
            {
                Exception = exception;
                UpdateStream.OnNext(this);
            }

            public void SetFileSize(long fileSize)
            {
                FileSize = fileSize;
                UpdateStream.OnNext(this);
            }

            public void SetProgress(long bytesDownloaded)
            {
                Progress = bytesDownloaded;
                UpdateStream.OnNext(this);
            }

            public void SetDownloadComplete()
            {
                Downloaded = true;
                UpdateStream.OnNext(this);
            }

            /// <summary>
            /// Order matters: the final update and FinishedStream go out before Dispose, so
            /// subscribers get both notifications.
            /// </summary>
            public void SetFinished()
            {
                Finished = true;
                UpdateStream.OnNext(this);
                FinishedStream.OnNext(Unit.Default);
                Dispose();
            }
        }
        
        /// <summary>
        /// Unity CertificateHandler whose accept decision depends only on whether the server
        /// certificate's public-key string is in the given list.
        /// </summary>
        public class DownloadCertificateHandler : CertificateHandler
        {
            /// <summary>
            /// Kept by reference, so later changes to the caller's list affect validation.
            /// </summary>
            readonly List<string> _pinnedPublicKeys;

            public DownloadCertificateHandler(List<string> pinnedPublicKeys)
            {
                _pinnedPublicKeys = pinnedPublicKeys;
            }

            protected override bool ValidateCertificate(byte[] certificateData)
            {
                // Parses the raw certificate bytes that Unity passes in, so the public key can be
                // read.
                var certificate = new X509Certificate2(certificateData);
                return _pinnedPublicKeys.Contains(certificate.GetPublicKeyString());
            }
        }

        /// <summary>
        /// Encrypts the proxy password before it is saved and decrypts it when it is read back.
        /// </summary>
        private readonly IStringEncryptor _stringEncryptor;
        private readonly SavedSettingsHelper _savedSettingsHelper;

        /// <summary>
        /// In the Http subclass this returns the response body, or null for an allowed 404. It
        /// throws JsonWebServiceException for other non-success statuses.
        /// </summary>
        protected abstract Task<byte[]> RemoteCallImpl(
            RequestDescriptor requestDesc, CancellationToken token, bool formOverParam);

        /// <summary>
        /// Must return at once with a FileDownloadInfo. The transfer continues in the background
        /// and reports through that object.
        /// </summary>
        protected abstract FileDownloadInfo RemoteCallFileStreamImpl(
            RequestDescriptor requestDesc, string fullPath, long offset, CancellationToken token);

        public JsonWebServiceProxy(
            IStringEncryptor stringEncryptor, SavedSettingsHelper savedSettingsHelper)
        {
            _stringEncryptor = stringEncryptor;
            _savedSettingsHelper = savedSettingsHelper;
        }

        public Task<byte[]> RemoteGetBytes(RequestDescriptor requestDesc, CancellationToken token, bool formOverParam = false)
        {
            return RemoteCall(requestDesc, token, formOverParam);
        }

        /// <summary>
        /// Null bytes, from an allowed 404, become an empty string.
        /// </summary>
        public async Task<string> RemoteGetString(
            RequestDescriptor requestDesc, CancellationToken token, bool formOverParam = false)
        {
            var responseData = await RemoteGetBytes(requestDesc, token, formOverParam);
            return ConvertResponseDataToText(responseData);
        }

        public async Task<TResponse> RemoteGet<TResponse>(
            RequestDescriptor requestDesc, CancellationToken token, bool formOverParam = false) where TResponse : class
        {
            return JsonSerializerHelper.Deserialize<TResponse>(
                await RemoteGetString(requestDesc, token, formOverParam));
        }

        /// <summary>
        /// Awaits the same call as RemoteGetBytes and drops the returned bytes.
        /// </summary>
        public Task RemotePut(RequestDescriptor requestDesc, CancellationToken token, bool formOverParam = false)
        {
            return RemoteCall(requestDesc, token, formOverParam);
        }

        /// <summary>
        /// formOverParam defaults to true here. A body without files or form fields is therefore
        /// sent url-encoded unless the caller passes false.
        /// </summary>
        public async Task<TResponse> RemotePost<TResponse>(
            RequestDescriptor requestDesc, CancellationToken token, bool formOverParam = true) where TResponse : class
        {
            Assert.That(requestDesc.Method == RequestMethods.Post);

            return JsonSerializerHelper.Deserialize<TResponse>(
                await RemoteGetString(requestDesc, token, formOverParam));
        }

        /// <summary>
        /// Wraps RemoteCallImpl with one log line per call. The status logged is the quoted
        /// placeholder "200?" on success, the exception's ErrorCode for HTTP errors, or NETFAIL for
        /// any other exception, including cancellation. Exceptions are rethrown unchanged.
        /// </summary>
        public async Task<byte[]> RemoteCall(
            RequestDescriptor requestDesc, CancellationToken token, bool formOverParam = false)
        {
            // Starts as a timestamp and is turned into a duration inside LogApiCall, e.g. start
            // 1000, end 1250 gives "250ms". This works because each path calls LogApiCall exactly
            // once.
            var elapsedMs = DateTimeOffset.Now.ToUnixTimeMilliseconds();
            try
            {
                var result = await RemoteCallImpl(requestDesc, token, formOverParam);
                LogApiCall("\"200?\"");
                return result;
            }
            catch (JsonWebServiceException e)
            {
                LogApiCall(e.ErrorCode, e);
                // A bare throw keeps the original stack trace.
                throw;
            }
            catch (Exception e)
            {
                LogApiCall("NETFAIL", e);
                throw;
            }

            // Local function that captures requestDesc and elapsedMs from the enclosing call.
            void LogApiCall(object status, Exception exception = null)
            {
                elapsedMs = DateTimeOffset.Now.ToUnixTimeMilliseconds() - elapsedMs;
                var fields = new List<(string, object)>
                {
                    ("method", requestDesc.Method),
                    ("url", requestDesc.Url.Quote()),
                    ("status", status),
                    ("duration", $"{elapsedMs}ms")
                };
                if (exception != null)
                {
                    fields.Add(("exception", exception.Message));
                }
                Log.InfoKvp("API CALL", fields.ToArray());
            }
        }

        /// <summary>
        /// The logged duration covers only starting the download, not the transfer. The async
        /// download runs synchronously up to its first pending await before Impl returns, so the
        /// logged message is already past "Initializing".
        /// </summary>
        public FileDownloadInfo RemoteCallFileStream(
            RequestDescriptor requestDesc, string fullPath, long offset, CancellationToken token)
        {
            var elapsedMs = DateTimeOffset.Now.ToUnixTimeMilliseconds();
            var requestInfo = RemoteCallFileStreamImpl(requestDesc, fullPath, offset, token);
            elapsedMs = DateTimeOffset.Now.ToUnixTimeMilliseconds() - elapsedMs;
            Log.InfoKvp("API CALL FS",
            ("method", requestDesc.Method),
            ("url", requestDesc.Url.Quote()),
            ("status", requestInfo.Status),
            ("duration", $"{elapsedMs}ms"),
            ("message", requestInfo.StatusMessage)
            );
            
            return requestInfo;
        }

        /// <summary>
        /// An empty or null password is stored as "" without encryption, which
        /// GetSavedProxyPassword uses to mean that no password is set. The changes are persisted by
        /// SaveSettings.
        /// </summary>
        public void SaveProxyDetails(string proxyUrl, string proxyUsername, string proxyPassword, bool disableCertPinning)
        {
            var settings = _savedSettingsHelper.GetSettings();

            settings.Proxy.Url = proxyUrl;
            settings.Proxy.Username = proxyUsername;
            settings.Proxy.Password = string.IsNullOrEmpty(proxyPassword) ? "" : _stringEncryptor.Encrypt(proxyPassword);
            settings.Proxy.DisableCertPinning = disableCertPinning;

            _savedSettingsHelper.SaveSettings();
        }

        /// <summary>
        /// Returns "" when no password was stored. Otherwise it returns whatever TryDecrypt gives
        /// back.
        /// </summary>
        public string GetSavedProxyPassword()
        {
            var settings = _savedSettingsHelper.GetSettings();

            return string.IsNullOrEmpty(settings.Proxy.Password)
                ? ""
                : _stringEncryptor.TryDecrypt(settings.Proxy.Password);
        }

        public string GetSavedProxyUsername()
        {
            var settings = _savedSettingsHelper.GetSettings();

            return settings.Proxy.Username;
        }

        public string GetSavedProxyUrl()
        {
            var settings = _savedSettingsHelper.GetSettings();

            return settings.Proxy.Url;
        }

        /// <summary>
        /// Leaves the url unchanged when QueryModel is null.
        /// </summary>
        protected string GetFullUrl(RequestDescriptor requestDesc)
        {
            return requestDesc.QueryModel == null ? requestDesc.Url : AddQueryParametersToUrl(requestDesc.Url, requestDesc.QueryModel);
        }

        /// <summary>
        /// The serialized parameters are concatenated directly onto the url, so a url that already
        /// has a query string is rejected by the assertion.
        /// </summary>
        string AddQueryParametersToUrl(string url, object uriModel)
        {
            Assert.IsNotNull(uriModel);
            Assert.That(!url.Contains("?"));
            url += UrlUtil.SerializeToQueryParameterString(uriModel);
            return url;
        }

        /// <summary>
        /// StreamReader detects a byte-order mark and otherwise decodes as UTF-8. A null array,
        /// from an allowed 404, gives an empty string.
        /// </summary>
        string ConvertResponseDataToText(byte[] responseData)
        {
            if (responseData == null)
            {
                return String.Empty;
            }

            using (var readMemory = new MemoryStream(responseData))
            {
                using (var reader = new StreamReader(readMemory))
                {
                    return reader.ReadToEnd();
                }
            }
        }
    }

    /// <summary>
    /// In the Http subclass, ErrorCode is the numeric HTTP status and Response is the response body
    /// text.
    /// </summary>
    public class JsonWebServiceException : Exception
    {
        public int ErrorCode;
        public string Response;

        public JsonWebServiceException(string message, Exception innerException, int errorCode, string response)
            : base(message, innerException)
        {
            this.ErrorCode = errorCode;
            this.Response = response;
        }

        /// <summary>
        /// If decoding throws, for example ArgumentNullException for a null array, the error is
        /// logged and Response stays null.
        /// </summary>
        public JsonWebServiceException(string message, Exception innerException, int errorCode, byte[] response)
            : base(message, innerException)
        {
            this.ErrorCode = errorCode;
            try
            {
                this.Response = Encoding.UTF8.GetString(response);
            }
            catch (Exception ex)
            {
                Log.Error("Json response error, failed converting bytes to string: '{0}'", ex);
            }
        }
    }

    /// <summary>
    /// HttpClient-based transport. It keeps one client, recreated when the scene proxy settings
    /// change, and sends the version and product headers on every request.
    /// </summary>
    public class JsonWebServiceProxyHttp : JsonWebServiceProxy
    {
        private const int FileStreamBufferSize = 512 * 1000;
        /// <summary>
        /// These two fill in the protocol and port when TrySplitUrl leaves them null.
        /// </summary>
        private const int DefaultProxyHttpPort = 80;
        private const string DefaultProxyHttpProtocol = "http://";
        private readonly string _productName;
        private readonly AsyncProcessor _asyncProcessor;
        private readonly ProductSceneSettings _sceneSettings;
        /// <summary>
        /// Set only while GetClientHandler builds a client. That method asserts it is false on
        /// entry.
        /// </summary>
        private bool _initializing = false;
        /// <summary>
        /// The four cached proxy values are null when unset. CheckProxySettings compares them with
        /// the scene settings.
        /// </summary>
        private string _proxyUrl;
        private string _proxyUsername;
        private string _proxyPassword;
        private string _proxyDomain;
        private System.Net.Http.HttpClient _httpClient;

        /// <summary>
        /// The ServicePointManager settings are process-wide, so constructing this class changes
        /// them for every connection in the process. Each instance also adds another validation
        /// callback.
        /// </summary>
        [Inject]
        public JsonWebServiceProxyHttp(
            [Inject(Id = "ProductName")]
            string productName,
            AsyncProcessor asyncProcessor,
            IStringEncryptor stringEncryptor, 
            SavedSettingsHelper savedSettingsHelper,
            ProductSceneSettings sceneSettings)
            : base(stringEncryptor, savedSettingsHelper)
        {
            _productName = productName;
            _asyncProcessor = asyncProcessor;
            _sceneSettings = sceneSettings;

#pragma warning disable 0618
            //https://stackoverflow.com/a/33290573
            // disable Nagle's algorithm for performance reasons because everything we send and receieve are small packets
            ServicePointManager.UseNagleAlgorithm = false;
            ServicePointManager.Expect100Continue = false;
            // Increase the available number of concurrent requests
            ServicePointManager.DefaultConnectionLimit = Int32.MaxValue;
            // Turns on TCP keep-alive with a 250 ms idle time and a 250 ms probe interval.
            ServicePointManager.SetTcpKeepAlive(true, 250, 250);
#pragma warning restore 0618
            
            ServicePointManager.ServerCertificateValidationCallback += CertificateValidationCheck;
        }
        
        protected override async Task<byte[]> RemoteCallImpl(
            RequestDescriptor requestDesc, CancellationToken token, bool formOverParam = false)
        {
            Assert.IsNotNull(requestDesc.Url);

            // This can dispose and rebuild the client first if the proxy settings changed.
            var client = GetClientHandler();

            var url = new Uri(GetFullUrl(requestDesc));

            System.Net.Http.HttpResponseMessage response;
            using (var requestMessage = new System.Net.Http.HttpRequestMessage())
            {
                requestMessage.RequestUri = url;
#pragma warning disable 618
                requestMessage.Headers.Add("X-MtVersion", BuildVersionHelper.VersionInfo.ToStringSemVer());
                requestMessage.Headers.Add("X-MtProduct", _productName);
#pragma warning restore 618
                if (requestDesc.AuthHeader != null)
                {
                    requestMessage.Headers.Add("Authorization", requestDesc.AuthHeader);
                }

                // For Post and Put, FillPostBodyHttpContent may return null, and the request is
                // then sent without a body.
                switch (requestDesc.Method)
                {
                    case RequestMethods.Get:
                    {
                        Assert.That(requestDesc.BodyModel == null && !formOverParam);
                        requestMessage.Method = System.Net.Http.HttpMethod.Get;
                        break;
                    }
                    case RequestMethods.Post:
                    {
                        requestMessage.Method = System.Net.Http.HttpMethod.Post;
                        requestMessage.Content = FillPostBodyHttpContent(requestDesc, formOverParam);
                        break;
                    }
                    case RequestMethods.Put:
                    {
                        requestMessage.Method = System.Net.Http.HttpMethod.Put;
                        requestMessage.Content = FillPostBodyHttpContent(requestDesc, formOverParam);
                        break;
                    }
                    case RequestMethods.Delete:
                    {
                        Assert.That(requestDesc.BodyModel == null && !formOverParam);
                        requestMessage.Method = System.Net.Http.HttpMethod.Delete;
                        break;
                    }
                }

                // With the default completion option, SendAsync buffers the whole response body
                // before returning. The token check afterwards catches a cancellation that arrives
                // once the send has already finished.
                response = await client.SendAsync(requestMessage, token);
                token.ThrowIfCancellationRequested();
            }

            return await GetResponseRawDataFromHttp(url, response, requestDesc.Allow404);
        }

        protected override FileDownloadInfo RemoteCallFileStreamImpl(
            RequestDescriptor requestDesc, string fullPath, long offset, CancellationToken token)
        {
            Assert.IsNotNull(requestDesc.Url);

            // The stored Url already includes the query string, because
            // RunRemoteCallFileStreamInternal rebuilds the request from it.
            var requestInfo = new FileDownloadInfo(fullPath, GetFullUrl(requestDesc), offset);

            // Calling the async method runs it up to its first pending await. AsyncProcessor then
            // takes the returned task, while the caller watches requestInfo.
            _asyncProcessor.Process(RunRemoteCallFileStreamInternal(requestDesc, requestInfo, token));

            return requestInfo;
        }

        private void CheckProxySettings()
        {
            var newProxyUrl = string.IsNullOrEmpty(_sceneSettings.Proxy.Url) ? null : _sceneSettings.Proxy.Url;
            var newUsername = string.IsNullOrEmpty(_sceneSettings.Proxy.Username) ? null : _sceneSettings.Proxy.Username;
            var newPassword = string.IsNullOrEmpty(_sceneSettings.Proxy.Password) ? null : _sceneSettings.Proxy.Password;
            var newDomain = string.IsNullOrEmpty(_sceneSettings.Proxy.Domain) ? null : _sceneSettings.Proxy.Domain;
            
            if (_proxyUrl != newProxyUrl
                || _proxyUsername != newUsername
                || _proxyPassword != newPassword
                || _proxyDomain != newDomain)
            {
                // if any proxy settings differ from the previous http client do a full rebuild of the client
                _proxyUrl = newProxyUrl;
                _proxyUsername =  newUsername;
                _proxyPassword = newPassword;
                _proxyDomain = newDomain;
                _httpClient?.Dispose();
                _httpClient = null;
            }
        }

        /// <summary>
        /// Builds the client lazily. Without a proxy url that splits successfully, the handler
        /// keeps its default proxy behaviour.
        /// </summary>
        private System.Net.Http.HttpClient GetClientHandler()
        {
            CheckProxySettings();
            
            Assert.That(!_initializing, "Trying to access http client while another thread is modifying it");

            if (_httpClient != null)
            {
                return _httpClient;
            }

            _initializing = true;
            var handler = new System.Net.Http.HttpClientHandler();

            if (ModestTree.Util.UrlUtil.TrySplitUrl(_proxyUrl, out string protocol, out string domain, out int? port, out string path))
            {
                protocol = protocol ?? DefaultProxyHttpProtocol;
                port = port ?? DefaultProxyHttpPort;
                
                // BypassProxyOnLocal sends local addresses directly instead of through the proxy.
                handler.Proxy = new WebProxy
                {
                    Address = new Uri(ModestTree.Util.UrlUtil.JoinSplitUrl(protocol, domain, port, null)),
                    BypassProxyOnLocal = true
                };

                // Leave default credentials unless we need to override it for logging on to intruiging web proxies
                if (_proxyUsername != null || _proxyPassword != null || _proxyDomain != null)
                {
                    // Explicit credentials replace default credentials whenever any of username,
                    // password or domain is set.
                    handler.UseDefaultCredentials = false;
                    handler.Proxy.Credentials = new NetworkCredential(_proxyUsername, _proxyPassword, _proxyDomain);
                }
                handler.UseProxy = true;
            }
            
            // Passing true makes the client own and dispose the handler. With an infinite timeout,
            // a request ends only through its CancellationToken or a network error.
            _httpClient = new System.Net.Http.HttpClient(handler, true) {Timeout = System.Threading.Timeout.InfiniteTimeSpan};

            _initializing = false;
            return _httpClient;
        }

        bool CertificateValidationCheck(
            Object sender, System.Security.Cryptography.X509Certificates.X509Certificate certificate,
            System.Security.Cryptography.X509Certificates.X509Chain chain, SslPolicyErrors sslPolicyErrors)
        {
            // Any standard validation error rejects the certificate, even when DisableCertPinning
            // is set.
            if (sslPolicyErrors != SslPolicyErrors.None)
            {
                Log.Error("Certificate error: '{0}'", sslPolicyErrors);
                return false;
            }


            string host = null;
            // ServicePointManager can pass either a host string or a WebRequest as the sender. Any
            // other sender type throws.
            switch (sender)
            {
                case string s:
                    host = s;
                    break;
                case WebRequest webRequest:
                    host = webRequest.RequestUri.Host;
                    break;
                default:
                    throw Assert.CreateException($"HttpRequest sender of type '{sender.GetType()}' is not supported");
            }
                
            // Only hosts that ApiHelper reports as pinned are checked against PinnedCerts, and none
            // when the proxy settings disable pinning. Other hosts pass whenever the standard
            // validation reported no errors.
            return _sceneSettings.Proxy.DisableCertPinning || !ApiHelper.IsDomainPinned(host) 
                   || JsonWebServiceProxy.PinnedCerts.Contains(certificate.GetPublicKeyString());
        }
        
        /// <summary>
        /// Priority order: multipart when there are files or form fields, with formOverParam
        /// ignored; otherwise url-encoded when formOverParam is set; otherwise JSON when there is a
        /// body; otherwise null.
        /// </summary>
        System.Net.Http.HttpContent FillPostBodyHttpContent(RequestDescriptor desc, bool formOverParam)
        {
            if (desc.Files.Count > 0 || desc.FormFieldPairs.Count > 0)
            {
                var form = new System.Net.Http.MultipartFormDataContent();

                if (desc.BodyModel != null)
                {
                    foreach (var memberInfo in desc.BodyModel.GetType().GetFieldsAndProperties(BindingFlags.Instance | BindingFlags.Public))
                    {
                        var value = memberInfo.GetValue(desc.BodyModel);
                        // Primitive and string members become plain text parts, with null sent as
                        // "". Every other member becomes a JSON part.
                        if (TypeExtensions.IsPrimitive(memberInfo.MemberType)
                            || memberInfo.MemberType == typeof(string))
                        {
                            var stringContent = new System.Net.Http.StringContent(value != null ? value.ToString() : String.Empty);
                            form.Add(stringContent, memberInfo.MemberName);
                        }
                        else
                        {
                            var jsonStr = JsonSerializerHelper.Serialize(value);
                            var bytes = Encoding.UTF8.GetBytes(jsonStr);
                            var byteArrayContent = new System.Net.Http.ByteArrayContent(bytes);

                            byteArrayContent.Headers.Add("Content-Type", "text/json");
                            // The length is the UTF-8 byte count, not the string length; "é" gives
                            // 2.
                            byteArrayContent.Headers.Add("Content-Length", bytes.Length.ToInvariantString());
                            form.Add(byteArrayContent, memberInfo.MemberName);
                        }
                    }
                }

                foreach (var fileInfo in desc.Files)
                {
                    System.Net.Http.HttpContent content;
                    switch (fileInfo.UploadType)
                    {
                        case RequestDescriptor.FileUploadType.Bytes:
                        {
                            content = new System.Net.Http.ByteArrayContent(fileInfo.Data);
                            break;
                        }
                        case RequestDescriptor.FileUploadType.Stream:
                        {
                            content = new System.Net.Http.StreamContent(fileInfo.Stream);
                            break;
                        }
                        default:
                        {
                            throw Assert.CreateException($"Unhandled file upload data type: {fileInfo.UploadType}");
                        }
                    }
                 
                    if (!String.IsNullOrEmpty(fileInfo.ContentType))
                    {
                        content.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue(fileInfo.ContentType);
                    }
                    // The part is named after FieldName and carries FileName as its file name.
                    form.Add(content, fileInfo.FieldName, fileInfo.FileName);
                }

                foreach (var formField in desc.FormFieldPairs)
                {
                    // Form fields are added after the body members and files.
                    form.Add(new System.Net.Http.StringContent(formField.Value, Encoding.UTF8), formField.Key);
                }

                return form;
            }

            if (formOverParam)
            {
                var nameValueCollection = new Dictionary<string, string>();

                if (desc.BodyModel != null)
                {
                    foreach (var memberInfo in desc.BodyModel.GetType().GetFieldsAndProperties(BindingFlags.Instance | BindingFlags.Public))
                    {
                        // A url-encoded body cannot hold nested objects, so only primitive and
                        // string members pass this assertion.
                        Assert.That(TypeExtensions.IsPrimitive(memberInfo.MemberType)
                            || memberInfo.MemberType == typeof(string));
                        object value = memberInfo.GetValue(desc.BodyModel);
                        string dataStr = value != null ? value.ToString() : String.Empty;
                        nameValueCollection.Add(memberInfo.MemberName, dataStr);
                    }
                }

                return new System.Net.Http.FormUrlEncodedContent(nameValueCollection);
            }

            // Just a plain json string post
            if (desc.BodyModel != null)
            {
                // The whole BodyModel goes out as one UTF-8 JSON body typed text/json.
                var jsonStr = JsonSerializerHelper.Serialize(desc.BodyModel);
                var bytes = Encoding.UTF8.GetBytes(jsonStr);
                var content = new System.Net.Http.ByteArrayContent(bytes);

                content.Headers.Add("Content-Type", "text/json");
                content.Headers.Add("Content-Length", bytes.Length.ToInvariantString());
                return content;
            }
            
            // Reached only when there are no files, no form fields, formOverParam is false and
            // BodyModel is null.
            return null;
        }

        /// <summary>
        /// An allowed 404 returns null. Any other non-success status throws with the status and
        /// body, e.g. a 500 with body "oops" gives ErrorCode 500 and Response "oops". A success
        /// returns the buffered body bytes.
        /// </summary>
        async Task<byte[]> GetResponseRawDataFromHttp(Uri url, System.Net.Http.HttpResponseMessage response, bool allow404)
        {
            if (response.StatusCode == HttpStatusCode.NotFound && allow404)
            {
                return null;
            }

            if (!response.IsSuccessStatusCode)
            {
                string responseString = await response.Content.ReadAsStringAsync();
                var status = (int)response.StatusCode;
                
                throw new JsonWebServiceException(
                    $"JsonWebServiceProxyHttp request to Url '{url}' failed with status {status}."
                    + "\nReason: " + response.ReasonPhrase
                    + (!string.IsNullOrEmpty(responseString) ? "Details: " + responseString : string.Empty)
                    , null, status, responseString);
            }

            return await response.Content.ReadAsByteArrayAsync();
        }
        
        /// <summary>
        /// Every path ends in the finally block's SetFinished. An error status sets only
        /// StatusMessage, with no exception, and Downloaded stays false.
        /// </summary>
        private async Task RunRemoteCallFileStreamInternal(
            RequestDescriptor requestDesc, FileDownloadInfo requestInfo, CancellationToken token)
        {
            var client = GetClientHandler();
            requestInfo.SetStatusMessage("Processing");
            try
            {
                using (var requestMessage = new System.Net.Http.HttpRequestMessage())
                {
                    requestMessage.RequestUri = new Uri(requestInfo.Url);
                    requestMessage.Method = System.Net.Http.HttpMethod.Get;
#pragma warning disable 618
                    requestMessage.Headers.Add("x-mtversion", BuildVersionHelper.VersionInfo.ToStringSemVer());
                    requestMessage.Headers.Add("x-mtproduct", _productName);
#pragma warning restore 618

                    if (requestInfo.DownloadOffset > 0)
                    {
                        // Asks for bytes from DownloadOffset to the end of the file.
                        requestMessage.Headers.Range = new System.Net.Http.Headers.RangeHeaderValue(requestInfo.DownloadOffset, null);
                    }

                    if (requestDesc.AuthHeader != null)
                    {
                        requestMessage.Headers.Add("authorization", requestDesc.AuthHeader);
                    }

                    // ResponseHeadersRead returns once the headers arrive, so the body is streamed
                    // instead of buffered. Because of ConfigureAwait(false), later
                    // FileDownloadInfo updates and subscriber callbacks can run on a thread-pool
                    // thread.
                    var result = await client.SendAsync(requestMessage, 
                        System.Net.Http.HttpCompletionOption.ResponseHeadersRead, 
                        token).ConfigureAwait(false);

                    if (!result.IsSuccessStatusCode)
                    {
                        var responseString = await result.Content.ReadAsStringAsync().ConfigureAwait(false);
                        var message = $"Request finished Successfully, but the server sent an error. Status Code: {result.StatusCode}-{result.ReasonPhrase} Message: {responseString}";
                        requestInfo.SetStatusMessage(message);
                        return;
                    }

                    requestInfo.SetStatusCode(result.StatusCode);
                    // Value throws InvalidOperationException when the response has no
                    // Content-Length. The catch below then reports that as a failure.
                    requestInfo.SetFileSize(result.Content.Headers.ContentLength.Value);

                    using (var contentStream = await result.Content.ReadAsStreamAsync().ConfigureAwait(false))
                    using (var fileStream = new FileStream(requestInfo.FullPath,
                        requestInfo.DownloadOffset > 0 ? FileMode.OpenOrCreate : FileMode.Create))
                    {
                        // Resuming writes from DownloadOffset into the existing file. A zero offset
                        // truncates the file first; OpenOrCreate for a resume never truncates.
                        fileStream.Seek(requestInfo.DownloadOffset, SeekOrigin.Begin);
                        // Each progress callback updates requestInfo and pushes an UpdateStream
                        // notification.
                        await contentStream.CopyToAsync(fileStream,
                            (progress, length) =>
                            {
                                UpdateProgress(requestInfo, progress);
                            }, token);

                        // A stream that ends early, or sends more bytes than announced, is turned
                        // into a failure here.
                        if (requestInfo.Progress != requestInfo.FileSize)
                        {
                            requestInfo.SetStatusMessage("Download Failed");
                            throw Assert.CreateException("Download Failed: Received incorrect number of bytes");
                        }
                    }

                    requestInfo.SetStatusMessage("Streaming finished!");
                    requestInfo.SetDownloadComplete();
                }
            }
            catch (Exception e)
            {
                string message;
                switch (e)
                {
                    // HttpRequestException messages are used as they are. All other errors get a
                    // prefix.
                    case System.Net.Http.HttpRequestException httpRequestException:
                        message = e.Message;
                        break;
                    default:
                        message = "Request Finished with Error: " + e.Message;
                        break;
                }

                requestInfo.SetStatusMessage(message);
                requestInfo.SetException(e);
            }
            finally
            {
                // Runs after success, an error status and exceptions alike, so FinishedStream
                // always fires and requestInfo is disposed.
                requestInfo.SetFinished();
            }
        }

        /// <summary>
        /// A null progress value is recorded as 0.
        /// </summary>
        void UpdateProgress(FileDownloadInfo requestInfo, long? progress)
        {
            requestInfo.SetProgress(progress ?? 0);
        }
    }
}
