/*
 * Sends JSON and form requests to web services and streams large downloads to disk, with a cached
 * HttpClient on the managed path and UnityWebRequest on the mobile path. The RemoteGet and
 * RemotePut helpers go through RemoteCall, which routes to RemoteCallPc. The caller's
 * RequestDescriptor supplies the URL, query and body models, files, auth header and 404 handling.
 * The body is built as multipart, URL-encoded form or JSON, in that order of precedence. The
 * HttpClient is rebuilt whenever the scene's proxy settings change, server certificates are
 * checked against pinned public key strings, and failed responses become JsonWebServiceException
 * with a fixed message prefix that ExtractStatusCodeFromException parses back.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Security;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using ModestTree;
using ModestTree.Util;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.Networking;
using Zenject;

namespace ModestTree.Mellevo
{
    /// <summary>
    /// One instance holds the cached client and the proxy state. Its constructor changes static
    /// ServicePointManager settings, so each new instance applies them again and adds one more
    /// validation handler to the shared callback.
    /// </summary>
    public class JsonWebServiceProxy
    {
        /// <summary>
        /// PlayerPrefs keys used by SaveProxyDetails and the GetSaved readers; the password entry
        /// holds encrypted text, not the plain password.
        /// </summary>
        public const string ProxyUrlPrefKey = "ProxyUrlPrefKey";
        public const string ProxyUsernamePrefKey = "ProxyUsernamePrefKey";
        public const string ProxyPasswordPrefKey = "ProxyPasswordPrefKey";

        /// <summary>
        /// Every exception message thrown for a failed response starts with this prefix, and
        /// ExtractStatusCodeFromException expects the three-digit status code to follow it
        /// directly.
        /// </summary>
        const string ExceptionWithStatusCodeHead = "JsonWebServiceProxy Request failed with status ";
        /// <summary>
        /// Read buffer for file downloads, 512000 bytes, so a download is copied to disk in chunks
        /// of at most that size and never held in memory whole.
        /// </summary>
        const int FileStreamBufferSize = 512000;

        readonly AsyncProcessor _asyncProcessor;
        readonly IStringEncryptor _stringEncryptor;

        /// <summary>
        /// Client shared by all managed requests; it is null until first use and reset to null by
        /// CheckProxySettings when the proxy settings change.
        /// </summary>
        HttpClient _httpClient;

        /// <summary>
        /// Last proxy settings seen, with empty strings stored as null; they are compared on each
        /// request to detect a change.
        /// </summary>
        string _proxyUrl;
        string _proxyUsername;
        string _proxyPassword;
        string _proxyDomain;

        //These need to be lowercase so that they zenject knows how to wire it
        [Inject]
        public JsonWebServiceProxy(
            AsyncProcessor asyncProcessor,
            IStringEncryptor stringEncryptor)
        {
            _asyncProcessor = asyncProcessor;
            _stringEncryptor = stringEncryptor;
            // these two param seem to be important to the way HTTP POST is handled
            ServicePointManager.UseNagleAlgorithm = false;
            ServicePointManager.Expect100Continue = false;
            // ServicePointManager values are static, so they apply to everything in the process
            // that uses it, not only to this instance; keep-alive probes start after 250 ms idle
            // and repeat every 250 ms.
            ServicePointManager.DefaultConnectionLimit = int.MaxValue;
            ServicePointManager.SetTcpKeepAlive(true, 250, 250);
            // Install custom callback for certificate pinning
            ServicePointManager.ServerCertificateValidationCallback += CertificateValidationCheck;
        }

        /// <summary>
        /// Reads the proxy settings from the scene settings on every client lookup, and drops the
        /// cached client if any of the four values differ from the ones it was built with.
        /// </summary>
        void CheckProxySettings()
        {
            var sceneSettings = ProductSceneSettings.GetSceneSettings();
            // Mapping empty to null makes "" and null compare equal, so an unset proxy field does
            // not look like a change and force a rebuild on every call.
            var url = string.IsNullOrEmpty(sceneSettings.Proxy.Url) ? null : sceneSettings.Proxy.Url;
            var username = string.IsNullOrEmpty(sceneSettings.Proxy.Username) ? null : sceneSettings.Proxy.Username;
            var password = string.IsNullOrEmpty(sceneSettings.Proxy.Password) ? null : sceneSettings.Proxy.Password;
            var domain = string.IsNullOrEmpty(sceneSettings.Proxy.Domain) ? null : sceneSettings.Proxy.Domain;
            if (_proxyUrl != url || _proxyUsername != username || _proxyPassword != password || _proxyDomain != domain)
            {
                // Proxy settings have changed --> dispose old client to create new client with correct settings
                _proxyUrl = url;
                _proxyUsername = username;
                _proxyPassword = password;
                _proxyDomain = domain;
                // The client is only disposed here; the next GetClientHandler call builds a
                // replacement with the new values.
                _httpClient?.Dispose();
                _httpClient = null;
            }
        }

        /// <summary>
        /// Returns the cached client after checking the proxy settings, or builds a new one whose
        /// handler is set up from the stored proxy fields.
        /// </summary>
        HttpClient GetClientHandler()
        {
            CheckProxySettings();
            if (_httpClient != null)
            {
                return _httpClient;
            }

            HttpClientHandler httpClientHandler = new HttpClientHandler();
            // When TrySplitUrl returns false, no proxy is configured and the handler keeps its
            // defaults.
            if (UrlUtil.TrySplitUrl(_proxyUrl, out var proxyScheme, out var proxyHost, out var proxyPort, out var proxyPath))
            {
                proxyScheme = proxyScheme ?? "http://";
                proxyPort = proxyPort ?? 443;
                httpClientHandler.Proxy = new WebProxy
                {
                    Address = new Uri(UrlUtil.JoinSplitUrl(proxyScheme, proxyHost, proxyPort, null)),
                    BypassProxyOnLocal = true
                };
                // Credentials are attached only if at least one of username, password or domain is
                // set; the others may still be null inside the NetworkCredential.
                if (_proxyUsername != null || _proxyPassword != null || _proxyDomain != null)
                {
                    httpClientHandler.UseDefaultCredentials = false;
                    httpClientHandler.Proxy.Credentials = new NetworkCredential(_proxyUsername, _proxyPassword, _proxyDomain);
                }
                httpClientHandler.UseProxy = true;
            }


            // Passing true makes the client own the handler, so disposing _httpClient in
            // CheckProxySettings frees the handler too.
            _httpClient = new HttpClient(httpClientHandler, true);
            // The client has no timeout of its own; each call supplies a cancellation token
            // instead: 30 seconds in RemoteCallPc, and the caller's token for file downloads.
            _httpClient.Timeout = System.Threading.Timeout.InfiniteTimeSpan;
            return _httpClient;
        }

        // Part of certificate pinning, this should be in its own class
        bool CertificateValidationCheck(object sender, System.Security.Cryptography.X509Certificates.X509Certificate cert, System.Security.Cryptography.X509Certificates.X509Chain chain, SslPolicyErrors sslPolicyErrors)
        {
            //Check for normal SSL Policy errors
            if (sslPolicyErrors != SslPolicyErrors.None)
            {
                Log.Error("Certificate error: '{0}'", sslPolicyErrors);
                return false;
            }

            return PinnedCerts.Contains(cert.GetPublicKeyString()); //They call it a public key, but they really mean ASN, and includes the modulus
        }

        // Public Helpers
        public Task<byte[]> RemoteGetBytes(RequestDescriptor requestDesc, bool formOverParam = false)
        {
            return RemoteCall(requestDesc, formOverParam);
        }

        /// <summary>
        /// Decodes the body as text; a null body, as after an allowed 404, becomes an empty string.
        /// </summary>
        public async Task<string> RemoteGetString(RequestDescriptor requestDesc, bool formOverParam = false)
        {
            var responseData = await this.RemoteGetBytes(requestDesc, formOverParam);

            return ConvertResponseDataToText(responseData);
        }

        /// <summary>
        /// Chains the byte and string calls, then deserializes the JSON text into the requested
        /// type.
        /// </summary>
        public async Task<TResponse> RemoteGet<TResponse>(RequestDescriptor requestDesc, bool formOverParam = false)
            where TResponse : class
        {
            var responseText = await RemoteGetString(requestDesc, formOverParam);

            return JsonSerializerHelper.Deserialize<TResponse>(responseText);
        }

        /// <summary>
        /// Sends the request with whatever Method the descriptor holds and discards the response
        /// body.
        /// </summary>
        public Task RemotePut(RequestDescriptor requestDesc, bool formOverParam = false)
        {
            return this.RemoteCall(requestDesc, formOverParam);
        }

        /// <summary>
        /// Asserts that the model is set and that the URL has no query yet, then appends the
        /// serializer's output directly to the URL with nothing inserted between them.
        /// </summary>
        public string AddQueryParametersToUrl(string url, object uriModel)
        {
            Assert.IsNotNull(uriModel);
            Assert.That(!url.Contains("?"));
            url += UrlUtil.SerializeToQueryParameterString(uriModel);
            return url;
        }

        /// <summary>
        /// StreamReader uses UTF-8 by default and honours a byte order mark, so the bytes are read
        /// as UTF-8 unless a BOM says otherwise.
        /// </summary>
        string ConvertResponseDataToText(byte[] responseData)
        {
            if (responseData == null)
            {
                return string.Empty;
            }

            using (var responseMem = new MemoryStream(responseData))
            using (var responseText = new StreamReader(responseMem))
            {
                return responseText.ReadToEnd();
            }
        }

        /// <summary>
        /// The query model is only serialized when present, so a descriptor without one sends its
        /// Url unchanged.
        /// </summary>
        public string GetFullUrl(RequestDescriptor requestDesc)
        {
            return requestDesc.QueryModel == null ? requestDesc.Url : AddQueryParametersToUrl(requestDesc.Url, requestDesc.QueryModel);
        }

        // Central Wrapper.  Proxies all calls
        public Task<byte[]> RemoteCall(RequestDescriptor requestDesc, bool formOverParam = false)
        {
            return RemoteCallPc(requestDesc, formOverParam);
        }

        /// <summary>
        /// Builds a UnityWebRequest for the descriptor's method, attaches the body, pinning
        /// handler, auth and version headers, then waits for it to finish and returns the buffered
        /// body or throws.
        /// </summary>
        public async Task<byte[]> RemoteCallMobile(RequestDescriptor requestDesc, bool formOverParam = false)
        {
            UnityWebRequest unityWebRequest = null;

            var url = new Uri(GetFullUrl(requestDesc));

            if (requestDesc.Method == RequestMethods.Get)
            {
                Assert.That(requestDesc.BodyModel == null && !formOverParam);
                unityWebRequest = UnityWebRequest.Get(url);
            }
            else if (requestDesc.Method == RequestMethods.Delete)
            {
                Assert.That(requestDesc.BodyModel == null && !formOverParam);
                unityWebRequest = UnityWebRequest.Delete(url);
            }
            else if (requestDesc.Method == RequestMethods.Post)
            {
                var wwwForm = FillPostBodyWwwForm(requestDesc, formOverParam);
                unityWebRequest = UnityWebRequest.Post(url, wwwForm);

                //WWW seems to not set this for some reason when its json and have other params
                if (requestDesc.Files.Count == 0 && !formOverParam)
                {
                    UploadHandler uploadHandler = new UploadHandlerRaw(Encoding.UTF8.GetBytes(JsonSerializerHelper.Serialize(requestDesc.BodyModel)));
                    unityWebRequest.uploadHandler = uploadHandler;
                    unityWebRequest.SetRequestHeader("Content-Type", "text/json");
                }
            }
            else if (requestDesc.Method == RequestMethods.Put)
            {
                var wwwForm = FillPostBodyWwwForm(requestDesc, formOverParam);
                // wwwForm is null when there is no body, and the null-conditional then passes null
                // data to Put.
                unityWebRequest = UnityWebRequest.Put(url, wwwForm?.data);

                // As with POST, when there are no files and no form flag, the raw UTF-8 JSON
                // replaces the form data given to Put.
                if (requestDesc.Files.Count == 0 && !formOverParam)
                {
                    UploadHandler uploadHandler = new UploadHandlerRaw(Encoding.UTF8.GetBytes(JsonSerializerHelper.Serialize(requestDesc.BodyModel)));
                    unityWebRequest.uploadHandler = uploadHandler;
                    unityWebRequest.SetRequestHeader("Content-Type", "text/json");
                }
            }
            else
            {
                // Reached only for values of RequestMethods outside the four named ones.
                throw Assert.CreateException(
                    "Unhandled web request method '{0}'", requestDesc.Method.ToString());
            }

            // The buffer handler keeps the whole response in memory, and the certificate handler
            // applies the public key pinning for this platform.
            DownloadHandler downloadHandler = new DownloadHandlerBuffer();
            unityWebRequest.downloadHandler = downloadHandler;
            DownloadCertificateHandler certHandler = new DownloadCertificateHandler();
            unityWebRequest.certificateHandler = certHandler;

            if (requestDesc.AuthHeader != null)
            {
                unityWebRequest.SetRequestHeader("Authorization", requestDesc.AuthHeader);
            }

            // Every request carries the build's semantic version header, the same as on the
            // managed path.
            unityWebRequest.SetRequestHeader("x-mtversion", BuildVersionHelper.VersionInfo.ToStringSemVer());

            var webOp = unityWebRequest.SendWebRequest();

            return await GetResponseRawDataFromUnityWebRequest(url, webOp);
        }
        
        //Managed
        public async Task<byte[]> RemoteCallPc(RequestDescriptor requestDesc, bool formOverParam = false)
        {
            Assert.IsNotNull(requestDesc.Url);
            HttpClient httpClient = GetClientHandler();

            var url = new Uri(GetFullUrl(requestDesc));

            HttpResponseMessage response;
            using (var requestMessage = new HttpRequestMessage())
            {
                requestMessage.RequestUri = url;
                requestMessage.Headers.Add("x-mtversion", BuildVersionHelper.VersionInfo.ToStringSemVer());
                if (requestDesc.AuthHeader != null)
                {
                    requestMessage.Headers.Add("authorization", requestDesc.AuthHeader);
                }
                switch (requestDesc.Method)
                {
                    case RequestMethods.Get:
                        // GET and DELETE must have no body model and no form flag; POST and PUT
                        // get their content from FillPostBodyHttpContent.
                        Assert.That(requestDesc.BodyModel == null && !formOverParam);
                        requestMessage.Method = HttpMethod.Get;
                        break;
                    case RequestMethods.Post:
                        requestMessage.Method = HttpMethod.Post;
                        requestMessage.Content = FillPostBodyHttpContent(requestDesc, formOverParam);
                        break;
                    case RequestMethods.Put:
                        requestMessage.Method = HttpMethod.Put;
                        requestMessage.Content = FillPostBodyHttpContent(requestDesc, formOverParam);
                        break;
                    case RequestMethods.Delete:
                        Assert.That(requestDesc.BodyModel == null && !formOverParam);
                        requestMessage.Method = HttpMethod.Delete;
                        break;
                }

                // The token cancels after 30000 ms, 30 seconds, so a stalled request ends with a
                // cancellation exception; without it the client's infinite timeout would let it
                // wait indefinitely.
                CancellationTokenSource tokenSource = new CancellationTokenSource(30000);
                response = await httpClient.SendAsync(requestMessage, tokenSource.Token);

            }

            // Allow404 lets a 404 come back as a null body instead of an exception.
            return await GetResponseRawDataFromHttp(url, response, requestDesc.Allow404);
        }

        /// <summary>
        /// Chooses the body format: any files give multipart form data, otherwise the form flag
        /// gives URL-encoded fields, otherwise a non-null model is sent as JSON. With none of these
        /// it returns null and the request goes out with no content.
        /// </summary>
        HttpContent FillPostBodyHttpContent(RequestDescriptor desc, bool formOverParam)
        {
            if (desc.Files.Count > 0)
            {
                var requestContent = new MultipartFormDataContent();
                if (desc.BodyModel != null)
                {
                    foreach (var field in ReflectionUtilEx.GetFieldsAndProperties(desc.BodyModel.GetType(), BindingFlags.Public | BindingFlags.Instance))
                    {
                        // Only flat models work: every public field and property must be primitive
                        // or string, and null values are sent as empty strings. For example, a
                        // model with Name = "a" and Count = 3 becomes the parts Name = "a" and
                        // Count = "3".
                        Assert.That(field.MemberType.IsPrimitive() || field.MemberType == typeof(string));
                        var val = field.GetValue(desc.BodyModel);
                        string strVal = val == null ? "" : val.ToString();

                        requestContent.Add(new StringContent(strVal), field.MemberName);
                    }
                }

                foreach (var file in desc.Files)
                {
                    // Each file becomes its own part under its field name; FileName may be null
                    // when AddFile was called without one.
                    requestContent.Add(new ByteArrayContent(file.Data), file.FieldName, file.FileName);
                }
                return requestContent;
            }
            if (formOverParam)
            {
                Dictionary<string, string> keyValues = new Dictionary<string, string>();
                if (desc.BodyModel != null)
                {
                    foreach (var field in ReflectionUtilEx.GetFieldsAndProperties(desc.BodyModel.GetType(), BindingFlags.Public | BindingFlags.Instance))
                    {
                        Assert.That(field.MemberType.IsPrimitive() || field.MemberType == typeof(string));
                        var val = field.GetValue(desc.BodyModel);
                        string strVal = val == null ? "" : val.ToString();
                        // Dictionary.Add throws if two members map to the same name.
                        keyValues.Add(field.MemberName, strVal);
                    }
                }

                return new FormUrlEncodedContent(keyValues);
            }
            if (desc.BodyModel != null)
            {
                // The JSON is serialized to UTF-8 bytes once, so Content-Length matches the exact
                // byte count sent, and the content type is set to text/json.
                var serMessage = Encoding.UTF8.GetBytes(JsonSerializerHelper.Serialize(desc.BodyModel));
                var requestContent = new ByteArrayContent(serMessage);
                requestContent.Headers.Add("Content-Type", "text/json");
                requestContent.Headers.Add("Content-Length", serMessage.Length.ToInvariantString());
                return requestContent;
            }

            return null;
        }

        /// <summary>
        /// WWWForm version of the same three-way choice, used by the mobile path: files first, then
        /// the form flag, then JSON.
        /// </summary>
        WWWForm FillPostBodyWwwForm(RequestDescriptor desc, bool formOverParam)
        {
            if (desc.Files.Count > 0)
            {
                var requestForm = new WWWForm();
                if (desc.BodyModel != null)
                {
                    foreach (var field in ReflectionUtilEx.GetFieldsAndProperties(desc.BodyModel.GetType(), BindingFlags.Public | BindingFlags.Instance))
                    {
                        Assert.That(field.MemberType.IsPrimitive() || field.MemberType == typeof(string));
                        var val = field.GetValue(desc.BodyModel);
                        string strVal = val == null ? "" : val.ToString();
                        requestForm.AddField(field.MemberName, strVal);
                    }
                }

                foreach (var file in desc.Files)
                {
                    requestForm.AddBinaryData(file.FieldName, file.Data, file.FileName);
                }
                return requestForm;
            }
            if (formOverParam)
            {
                var requestForm = new WWWForm();
                if (desc.BodyModel != null)
                {
                    foreach (var field in ReflectionUtilEx.GetFieldsAndProperties(desc.BodyModel.GetType(), BindingFlags.Public | BindingFlags.Instance))
                    {
                        Assert.That(field.MemberType.IsPrimitive() || field.MemberType == typeof(string));
                        var val = field.GetValue(desc.BodyModel);
                        string strVal = val == null ? "" : val.ToString();
                        requestForm.AddField(field.MemberName, strVal);
                    }
                }

                return requestForm;
            }
            if (desc.BodyModel != null)
            {
                // In the JSON case the form holds only a field named Content-Length with the JSON
                // byte count, not the JSON itself; RemoteCallMobile supplies the JSON through its
                // own upload handler for this case.
                var requestForm = new WWWForm();

                var serMessage = Encoding.UTF8.GetBytes(JsonSerializerHelper.Serialize(desc.BodyModel));
                requestForm.AddField("Content-Length", serMessage.Length.ToInvariantString());

                return requestForm;
            }
            return null;
        }

        /// <summary>
        /// Turns an HttpResponseMessage into bytes: an allowed 404 gives null, any other
        /// non-success status throws, and success returns the whole body.
        /// </summary>
        async Task<byte[]> GetResponseRawDataFromHttp(Uri url, HttpResponseMessage response, bool allow404)
        {
            if (response.StatusCode == HttpStatusCode.NotFound && allow404)
            {
                return null;
            }

            if (!response.IsSuccessStatusCode)
            {
                var errorBody = await response.Content.ReadAsStringAsync();
                // The message reads, for example, "...status 500 for request wth url '...'.
                // Reason: Internal Server Error Details: {body}", where the Details part is added
                // only when the error body is not empty.
                throw new JsonWebServiceException((ExceptionWithStatusCodeHead + "{0} for request wth url '{1}'.  Reason: {2}{3}").Fmt(
                    (int)response.StatusCode, url, response.ReasonPhrase, 
                    string.IsNullOrEmpty(errorBody) ? "" : " Details: " + errorBody), null, (int)response.StatusCode, errorBody);
            }

            return await response.Content.ReadAsByteArrayAsync();
        }

        /// <summary>
        /// Mobile counterpart of GetResponseRawDataFromHttp; here no status is excused, so a 404
        /// throws as well.
        /// </summary>
        async Task<byte[]> GetResponseRawDataFromUnityWebRequest(Uri url, UnityWebRequestAsyncOperation webOp)
        {
            // Waits by letting the async processor poll isDone until the operation completes.
            await _asyncProcessor.ProcessAsync(() => webOp.isDone);

            // Network failures and HTTP error statuses both throw, and the raw downloaded bytes go
            // into the exception along with the response code.
            if (webOp.webRequest.isNetworkError || webOp.webRequest.isHttpError)
            {
                throw new JsonWebServiceException((ExceptionWithStatusCodeHead + "{0} for request wth url '{1}'.  Reason: {2}").Fmt(
                    (int)webOp.webRequest.responseCode,
                    url, webOp.webRequest.error), null, (int)webOp.webRequest.responseCode,
                    webOp.webRequest.downloadHandler.data);
            }

            return webOp.webRequest.downloadHandler.data;
        }

        // Download large file from web while managing memory usage and background execution
        public FileDownloadStream RemoteCallFileStream(RequestDescriptor requestDesc, string fullPath, CancellationToken token)
        {
            Assert.IsNotNull(requestDesc.Url);
            var requestInfo = new FileDownloadStream();
            requestInfo.FullPath = fullPath;
            requestInfo.Url = GetFullUrl(requestDesc);
            requestInfo.StatusMessage = "Initializing";

            var task = RunRemoteCallFileStreamPc(requestDesc, requestInfo, token);

            // The task is handed to the async processor rather than awaited here, which is why the
            // shared FileDownloadStream is the only channel for results.
            _asyncProcessor.Process(task);

            return requestInfo;
        }

        /// <summary>
        /// Downloads straight to disk through DownloadHandlerFile, updating size and progress once
        /// per frame until the request is done.
        /// </summary>
        async Task RunRemoteCallFileStreamMobile(RequestDescriptor requestDesc, FileDownloadStream requestInfo, CancellationToken token)
        {
            requestInfo.StatusMessage = "Processing";

            var webRequest = UnityWebRequest.Get(requestInfo.Url);
            webRequest.certificateHandler = new DownloadCertificateHandler();

            if (requestDesc.AuthHeader != null)
            {
                webRequest.SetRequestHeader("authorization", requestDesc.AuthHeader);
            }

            webRequest.downloadHandler = new DownloadHandlerFile(requestInfo.FullPath) { removeFileOnAbort = true };

            var webOp = webRequest.SendWebRequest();
         
            // Cancelling the token aborts the request, and removeFileOnAbort then deletes the
            // partial file.
            CancellationTokenRegistration cancelRegistration = token.Register(() => webOp.webRequest.Abort());

            try
            {
                while (!webOp.isDone)
                {
                    await Awaiters.NextFrame;

                    // Content-Length may be missing until the headers arrive, so it is checked
                    // again every frame; it is parsed with invariant culture.
                    var contentLengthString = webOp.webRequest.GetResponseHeader("Content-Length");
                    if (contentLengthString != null)
                    {
                        requestInfo.FileSize = long.Parse(contentLengthString, NumberStyles.Float, CultureInfo.InvariantCulture);
                    }

                    requestInfo.CurrentProgress = (long)webOp.webRequest.downloadedBytes;
                    // After an abort this throws; the finally block still marks the download
                    // finished and unregisters the callback.
                    token.ThrowIfCancellationRequested();
                }

                requestInfo.Status = (HttpStatusCode) webOp.webRequest.responseCode;
                // Progress is set to FileSize once the request is done, so if no Content-Length
                // was ever seen both are 0.
                requestInfo.CurrentProgress = requestInfo.FileSize;

                if (webOp.webRequest.isNetworkError || webOp.webRequest.isHttpError)
                {
                    requestInfo.StatusMessage =
                        $"Request finished Successfully, but the server sent an error. Status Code: '{webOp.webRequest.responseCode}' Error: '{webOp.webRequest.error}'";
                }
                else
                {
                    requestInfo.StatusMessage = "Streaming finished!";
                    requestInfo.Downloaded = true;
                }
            }
            finally
            {
                requestInfo.Finished = true;
                cancelRegistration.Dispose();
            }
        }

        /// <summary>
        /// Streams the response body to the file in buffer-sized chunks, counting bytes into
        /// CurrentProgress, and checks the total against Content-Length at the end.
        /// </summary>
        async Task RunRemoteCallFileStreamPc(RequestDescriptor requestDesc, FileDownloadStream requestInfo, CancellationToken token)
        {
            var httpClient = GetClientHandler();

            try
            {
                using (var requestMessage = new HttpRequestMessage())
                {
                    requestMessage.RequestUri = new Uri(requestInfo.Url);
                    requestMessage.Method = HttpMethod.Get;
                    requestMessage.Headers.Add("x-mtversion", BuildVersionHelper.VersionInfo.ToStringSemVer());
                    if (requestDesc.AuthHeader != null)
                    {
                        requestMessage.Headers.Add("authorization", requestDesc.AuthHeader);
                    }

                    // ResponseHeadersRead returns as soon as the headers arrive, so the body is
                    // not buffered in memory. ConfigureAwait(false) lets the continuations run on
                    // pool threads, so requestInfo is written off Unity's main thread while
                    // callers read it.
                    HttpResponseMessage result = await httpClient.SendAsync(requestMessage,
                        HttpCompletionOption.ResponseHeadersRead, token).ConfigureAwait(false);

                    // On an error status the method returns early; finally still sets Finished,
                    // while Downloaded stays false and Status is never set.
                    if (!result.IsSuccessStatusCode)
                    {
                        var errorBody = await result.Content.ReadAsStringAsync().ConfigureAwait(false);
                        requestInfo.StatusMessage =
                            $"Request finished Successfully, but the server sent an error. Status Code: {result.StatusCode}-{result.ReasonPhrase} Message: {errorBody}";
                        return;
                    }

                    requestInfo.StatusMessage = "Processing";
                    requestInfo.Status = result.StatusCode;
                    // Value throws InvalidOperationException when the response has no
                    // Content-Length header; the general catch below turns that into an error
                    // message.
                    requestInfo.FileSize = result.Content.Headers.ContentLength.Value;

                    using (Stream contentStream = await result.Content.ReadAsStreamAsync().ConfigureAwait(false))
                    {
                        using (FileStream fileStream =
                            new FileStream(requestInfo.FullPath, FileMode.Create))
                        {
                            byte[] readBuffer = new byte[FileStreamBufferSize];
                            while (true)
                            {
                                // ReadAsync may return fewer bytes than requested, and it returns
                                // 0 only at the end of the stream.
                                int writeCount = await contentStream.ReadAsync(readBuffer, 0, FileStreamBufferSize, token).ConfigureAwait(false);

                                if (writeCount == 0)
                                {
                                    //We have reached the end of the content stream
                                    break;
                                }

                                //write to file
                                await fileStream.WriteAsync(readBuffer, 0, writeCount, token).ConfigureAwait(false);

                                // For example, a 1,200,000-byte file read in full buffers gives
                                // progress of 512000, then 1024000, then 1200000.
                                requestInfo.CurrentProgress += writeCount;
                            }

                            // A byte count that differs from Content-Length throws; the general
                            // catch then replaces the status message set here with its own text.
                            if (requestInfo.CurrentProgress != requestInfo.FileSize)
                            {
                                requestInfo.StatusMessage = "Download Failed";
                                throw Assert.CreateException("Download Failed: Recieved incorrect number of bytes");
                            }
                        }
                    }

                    requestInfo.StatusMessage = "Streaming finished!";
                    requestInfo.Downloaded = true;
                }
            }
            catch (HttpRequestException e)
            {
                requestInfo.StatusMessage = e.Message;
            }
            catch (Exception e)
            {
                requestInfo.StatusMessage = "Request Finished with Error! " + e.Message;
            }
            finally
            {
                //If we reach here then the download has failed, been cancelled or been successful
                requestInfo.Finished = true;
            }
        }

        /// <summary>
        /// Only the inner exception is checked. When its message starts with the failure prefix,
        /// the three characters after it are returned, for example "404"; otherwise the result is
        /// null.
        /// </summary>
        public string ExtractStatusCodeFromException(Exception e)
        {
            if (e.InnerException != null && e.InnerException.Message.StartsWith(ExceptionWithStatusCodeHead))
            {
                return e.InnerException.Message.Substring(ExceptionWithStatusCodeHead.Length, 3);
            }

            return null;
        }

        /// <summary>
        /// Stores the proxy details in PlayerPrefs with the password encrypted; the client itself
        /// reads its proxy from the scene settings, not from these keys.
        /// </summary>
        public void SaveProxyDetails(string proxyUrl, string proxyUsername, string proxyPassword)
        {
            PlayerPrefs.SetString(ProxyUrlPrefKey, proxyUrl);
            PlayerPrefs.SetString(ProxyUsernamePrefKey, proxyUsername);
            PlayerPrefs.SetString(ProxyPasswordPrefKey, _stringEncryptor.Encrypt(proxyPassword));
        }

        /// <summary>
        /// Returns "" when no password is stored, when decryption throws (the error is logged as a
        /// warning), or when TryDecrypt returns null.
        /// </summary>
        public string GetSavedProxyPassword()
        {
            var result = "";

            if (PlayerPrefs.HasKey(ProxyPasswordPrefKey))
            {
                try
                {
                    result = _stringEncryptor.TryDecrypt(PlayerPrefs.GetString(ProxyPasswordPrefKey)) ?? "";
                }
                catch (Exception e)
                {
                    Log.WarnException("Failed to retrieve saved proxy password", e);
                }
            }

            return result;
        }

        /// <summary>
        /// Returns the stored username, or "" when the key is missing or reading it throws.
        /// </summary>
        public string GetSavedProxyUsername()
        {
            var result = "";

            if (PlayerPrefs.HasKey(ProxyUsernamePrefKey))
            {
                try
                {
                    result = PlayerPrefs.GetString(ProxyUsernamePrefKey);
                }
                catch (Exception e)
                {
                    Log.WarnException("Failed to retrieve saved proxy username", e);
                }
            }

            return result;
        }

        /// <summary>
        /// Returns the stored proxy URL, or "" when the key is missing or reading it throws.
        /// </summary>
        public string GetSavedProxyUrl()
        {
            var result = "";

            if (PlayerPrefs.HasKey(ProxyUrlPrefKey))
            {
                try
                {
                    result = PlayerPrefs.GetString(ProxyUrlPrefKey);
                }
                catch (Exception e)
                {
                    Log.WarnException("Failed to retrieve saved proxy url", e);
                }
            }

            return result;
        }

        /// <summary>
        /// Describes one request: target URL, optional auth header, method, whether a 404 may
        /// return null, a model for the query string, a model for the body, and files for multipart
        /// upload.
        /// </summary>
        public class RequestDescriptor
        {
            public string Url;
            public string AuthHeader;
            public RequestMethods Method;
            public bool Allow404;

            public object QueryModel;
            public object BodyModel;

            /// <summary>
            /// Starts as an empty list, so the Files.Count checks in the body builders never see
            /// null.
            /// </summary>
            public List<FileInfo> Files = new List<FileInfo>();

            /// <summary>
            /// Any file added makes POST and PUT bodies multipart, whatever the form flag says.
            /// </summary>
            public void AddFile(
                string fieldName, byte[] data, string fileName = null)
            {
                var fileInfo = new FileInfo
                {
                    FieldName = fieldName,
                    FileName = fileName,
                    Data = data
                };

                Files.Add(fileInfo);
            }

            public class FileInfo
            {
                public string FieldName;
                public string FileName;
                public byte[] Data;
            }
        }

        /// <summary>
        /// Progress and outcome of one background download, written by the download task and polled
        /// by the caller; Downloaded is true only after a complete, successful transfer.
        /// </summary>
        public class FileDownloadStream
        {
            public string Url;
            /// <summary>
            /// Stays null until a response with a usable status is received.
            /// </summary>
            public HttpStatusCode? Status;
            public string StatusMessage;
            public long FileSize;
            public long CurrentProgress;
            public string FullPath;
            public bool Finished;
            public bool Downloaded;
        }

        public enum RequestMethods
        {
            Get,
            Post,
            Put,
            Delete,
        }

        private class ErrorMessageBody
        {
            public string error_description;
        }

        /// <summary>
        /// Pins certificates for UnityWebRequest: a certificate is accepted only when its public
        /// key hex string appears in the scene settings' PinnedPublicKeys, which are read again for
        /// each validation.
        /// </summary>
        private class DownloadCertificateHandler : CertificateHandler
        {
            protected override bool ValidateCertificate(byte[] certificateData)
            {
                //This needs to be implemented in order to pin public keys in Mobile Platforms
                ProductSceneSettings settings = ProductSceneSettings.GetSceneSettings();
                X509Certificate2 c = new X509Certificate2(certificateData);

                return settings.Server.PinnedPublicKeys.Contains(c.GetPublicKeyString());
            }
        }

        private class DownloadWorkerData
        {
            public RequestDescriptor RequestDesc;
            public FileDownloadStream Info;
            public CancellationToken Token;
        }

        /// <summary>
        /// Static, so it is shared by every instance; the managed path accepts a certificate only
        /// when its key string is in this list.
        /// </summary>
        public static List<string> PinnedCerts = new List<string>();
    }
}
