/*
 * Sends the JSON service proxy's requests through UnityWebRequest. RemoteCallImpl builds a GET,
 * DELETE, POST or PUT request, attaches a body from FillPostBodyWwwForm or raw JSON, adds the
 * auth, version and product headers and any pinning handler, then awaits
 * GetResponseRawDataFromUnityWebRequest, which returns the response bytes or throws.
 * RemoteCallFileStreamImpl instead returns a FileDownloadInfo at once and streams the response to
 * a file in a background task that _asyncProcessor runs, reporting size, progress, status and
 * completion through that object. Both paths apply pinning only when
 * IsUrlHostnameCertificatePinned agrees, using _sceneSettings for the keys and the disable switch.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using ModestTree;
using ModestTree.Util;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.Scripting;
using Zenject;
using Object = UnityEngine.Object;

namespace ModestTree.Common
{
    /// <summary>
    /// Unity transport for the JSON service proxy. Every request gets the version and product
    /// headers, and gets certificate pinning when the URL's host is on the pinned list and the proxy
    /// settings do not disable pinning.
    /// </summary>
    public class JsonWebServiceProxyUnity : JsonWebServiceProxy
    {
        /// <summary>
        /// Sent on every RemoteCallImpl request as the x-mtproduct header.
        /// </summary>
        private readonly string _productName;
        /// <summary>
        /// Runs the background download task and polls operations until they finish; every await on
        /// a web operation here goes through it.
        /// </summary>
        private readonly AsyncProcessor _asyncProcessor;
        /// <summary>
        /// Supplies the pinned public keys (Server) and the pinning switch (Proxy).
        /// </summary>
        private readonly ProductSceneSettings _sceneSettings;

        [Inject]
        public JsonWebServiceProxyUnity(
            [Inject(Id = "ProductName")] string productName,
            AsyncProcessor asyncProcessor,
            IStringEncryptor stringEncryptor,
            SavedSettingsHelper savedSettingsHelper,
            ProductSceneSettings sceneSettings)
            : base(stringEncryptor, savedSettingsHelper)
        {
            _productName = productName;
            _asyncProcessor = asyncProcessor;
            _sceneSettings = sceneSettings;
        }

        /// <summary>
        /// Body rules by method: GET and DELETE must have no body model and no formOverParam; POST
        /// and PUT send a form when there are files or formOverParam is set, and the serialized
        /// body model as UTF-8 JSON otherwise. Any other method throws. Failures surface as a
        /// JsonWebServiceException from GetResponseRawDataFromUnityWebRequest.
        /// </summary>
        protected override async Task<byte[]> RemoteCallImpl(
            RequestDescriptor requestDesc, CancellationToken cancelToken, bool formOverParam = false)
        {
            UnityWebRequest webRequest = null;
            var url = new Uri(GetFullUrl(requestDesc));

            if (requestDesc.Method == RequestMethods.Get)
            {
                Assert.That(requestDesc.BodyModel == null && !formOverParam);
                webRequest = UnityWebRequest.Get(url);
            }
            else if (requestDesc.Method == RequestMethods.Delete)
            {
                Assert.That(requestDesc.BodyModel == null && !formOverParam);
                webRequest = UnityWebRequest.Delete(url);
            }
            else if (requestDesc.Method == RequestMethods.Post)
            {
                // For POST the form decides the content when it has files or form fields; in the
                // plain JSON case the upload handler is replaced just below, so the form's content
                // is not what gets sent.
                var postBody = FillPostBodyWwwForm(requestDesc, formOverParam, cancelToken);

                webRequest = UnityWebRequest.Post(url, postBody);
                // Replacing the upload handler after UnityWebRequest.Post discards the
                // form-encoded body and sends the JSON bytes instead, with Content-Type text/json.
                if (requestDesc.Files.Count == 0 && !formOverParam)
                {
                    UploadHandler uploadHandler = new UploadHandlerRaw(Encoding.UTF8.GetBytes(JsonSerializerHelper.Serialize(requestDesc.BodyModel)));
                    webRequest.uploadHandler = uploadHandler;

                    webRequest.SetRequestHeader("Content-Type", "text/json");
                }
            }
            else if (requestDesc.Method == RequestMethods.Put)
            {
                var putBody = FillPostBodyWwwForm(requestDesc, formOverParam, cancelToken);

                // Put takes raw bytes, not a form, so the form's encoded data is passed. The
                // value FillPostBodyWwwForm returned is null when there is no body, files or
                // formOverParam, and then no data is passed.
                webRequest = UnityWebRequest.Put(url, putBody?.data);
                // Same JSON override as for POST: with no files and no formOverParam, the raw JSON
                // bytes replace whatever the form data supplied.
                if (requestDesc.Files.Count == 0 && !formOverParam)
                {
                    UploadHandler uploadHandler = new UploadHandlerRaw(Encoding.UTF8.GetBytes(JsonSerializerHelper.Serialize(requestDesc.BodyModel)));
                    webRequest.uploadHandler = uploadHandler;

                    webRequest.SetRequestHeader("Content-Type", "text/json");
                }
            }
            else
            {
                throw Assert.CreateException("Unhandled web request method '{0}'", requestDesc.Method.ToString());
            }

            // Cancelling the token aborts the request. The wait in
            // GetResponseRawDataFromUnityWebRequest then ends, and the error check there reports
            // the failure.
            cancelToken.Register(() => {
                webRequest.Abort();
            });
            // A buffer handler keeps the whole response in memory, so downloadHandler.data can be
            // returned or attached to the exception.
            webRequest.downloadHandler = new DownloadHandlerBuffer();

            // The check takes requestDesc.Url as given, not the full URL built above. A value that
            // does not parse as an absolute URI is therefore treated as not pinned.
            if (IsUrlHostnameCertificatePinned(requestDesc.Url))
            {
                webRequest.certificateHandler = new DownloadCertificateHandler(_sceneSettings.Server.PinnedPublicKeys);
            }

            if (requestDesc.AuthHeader != null)
            {
                webRequest.SetRequestHeader("Authorization", requestDesc.AuthHeader);
            }

            // The version and product headers go on every request, after the optional
            // Authorization header.
            webRequest.SetRequestHeader("x-mtversion", BuildVersionHelper.VersionInfo.ToStringSemVer());
            webRequest.SetRequestHeader("x-mtproduct", _productName);

            var webOperation = webRequest.SendWebRequest();

            return await GetResponseRawDataFromUnityWebRequest(url, webOperation);
        }

        /// <summary>
        /// Returns without waiting. The caller watches the returned FileDownloadInfo, whose
        /// progress, status, exception and finished flag are set by RunRemoteCallFileStreamInternal
        /// as the task runs under _asyncProcessor.
        /// </summary>
        protected override FileDownloadInfo RemoteCallFileStreamImpl(RequestDescriptor requestDesc, string fullPath, long offset, CancellationToken token)
        {
            Assert.IsNotNull(requestDesc.Url);

            var requestInfo = new FileDownloadInfo(fullPath, GetFullUrl(requestDesc), offset);
            var task = RunRemoteCallFileStreamInternal(requestDesc, requestInfo, token);
            _asyncProcessor.Process(task);

            return requestInfo;
        }

        /// <summary>
        /// Streams a GET response straight to requestInfo.FullPath. It records the Content-Length
        /// as the file size when the header appears and updates progress from downloadedBytes on
        /// each poll. At the end it records the status code and marks the download complete or sets
        /// an IOException.
        /// </summary>
        private async Task RunRemoteCallFileStreamInternal(RequestDescriptor requestDesc, FileDownloadInfo requestInfo, CancellationToken token)
        {
            requestInfo.SetStatusMessage("Processing");

            var webRequest = UnityWebRequest.Get(requestInfo.Url);

            if (IsUrlHostnameCertificatePinned(requestDesc.Url))
            {
                webRequest.certificateHandler = new DownloadCertificateHandler(_sceneSettings.Server.PinnedPublicKeys);
            }

            if (requestDesc.AuthHeader != null)
            {
                webRequest.SetRequestHeader("authorization", requestDesc.AuthHeader);
            }

            // removeFileOnAbort makes an aborted download, for example one cancelled through the
            // token, delete the partial file.
            var downloadHandler = new DownloadHandlerFile(requestInfo.FullPath)
            {
                removeFileOnAbort = true,
            };

            webRequest.downloadHandler = downloadHandler;

            var webOperation = webRequest.SendWebRequest();

            // Cancellation aborts the request. The registration is disposed in the finally block,
            // so the callback does not outlive this download.
            var cancelRegistration = token.Register(webOperation.webRequest.Abort);

            try
            {
                // The header is read only until it is first found, so the file size is set once.
                // Example: "Content-Length: 1048576" sets a file size of 1048576.
                var lengthFound = false;

                await _asyncProcessor.ProcessAsync(
                    () =>
                    {
                        if (!lengthFound)
                        {
                            var lenStr = webOperation.webRequest.GetResponseHeader("Content-Length");

                            if (lenStr != null)
                            {
                                requestInfo.SetFileSize(long.Parse(lenStr, NumberStyles.Float, CultureInfo.InvariantCulture));
                                lengthFound = true;
                            }
                        }

                        requestInfo.SetProgress((long)webOperation.webRequest.downloadedBytes);
                        // Throwing here ends the wait with an OperationCanceledException. The
                        // finally block below still marks the download finished.
                        token.ThrowIfCancellationRequested();

                        return webOperation.isDone;
                    });

                requestInfo.SetStatusCode((System.Net.HttpStatusCode)webOperation.webRequest.responseCode);
                // Progress is forced to the file size even when the request failed, so progress
                // shows the end once the request is over.
                requestInfo.SetProgress(requestInfo.FileSize);

                // Network errors and HTTP error statuses are both reported here, with the status
                // code recorded above.
                if (webOperation.webRequest.isNetworkError || webOperation.webRequest.isHttpError)
                {
                    var message = string.Format("Request finished Successfully, but the server sent an error. Status Code: '{0}' Error: '{1}'",
                        webOperation.webRequest.responseCode, webOperation.webRequest.error);

                    requestInfo.SetStatusMessage(message);
                    requestInfo.SetException(new IOException(message));
                }
                else
                {
                    requestInfo.SetStatusMessage("Streaming finished!");
                    requestInfo.SetDownloadComplete();
                }
            }
            finally
            {
                // Runs on success, error and cancellation alike, so callers polling the finished
                // flag always see the download end.
                requestInfo.SetFinished();
                cancelRegistration.Dispose();
            }
        }

        /// <summary>
        /// Waits until the operation reports done. A network error or an HTTP error status becomes
        /// a JsonWebServiceException carrying the URL, the status code, Unity's error text and the
        /// raw response body. Example: a 404 gives status 404 in the message and in the exception.
        /// </summary>
        private async Task<byte[]> GetResponseRawDataFromUnityWebRequest(Uri url, UnityWebRequestAsyncOperation webOperation)
        {
            await _asyncProcessor.ProcessAsync(() => webOperation.isDone);

            if (webOperation.webRequest.isNetworkError || webOperation.webRequest.isHttpError)
            {
                var statusCode = (int)webOperation.webRequest.responseCode;
                var request = webOperation.webRequest;

                throw new JsonWebServiceException(
                    string.Format("JsonWebServiceProxyUnity request to Url '{0}' failed with status {1}.", url, statusCode)
                            + "\nReason: " + request.error,
                    null, statusCode, request.downloadHandler.data);
            }

            return webOperation.webRequest.downloadHandler.data;
        }

        /// <summary>
        /// Chooses the body by priority: files first, then formOverParam, then a non-null body
        /// model, else null. With files, each public field and property of the body model becomes a
        /// text field: primitives and strings via ToString, with null as an empty string, and any
        /// other type as JSON. Each file is added as binary data after those fields.
        /// </summary>
        private WWWForm FillPostBodyWwwForm(
            RequestDescriptor desc, bool formOverParam, CancellationToken cancelToken)
        {
            if (desc.Files.Count > 0)
            {
                WWWForm form = new WWWForm();

                if (desc.BodyModel != null)
                {
                    foreach (var memberInfo in ReflectionUtilEx.GetFieldsAndProperties(desc.BodyModel.GetType(),
                        System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance))
                    {
                        var propertyValue = memberInfo.GetValue(desc.BodyModel);

                        if (memberInfo.MemberType.IsPrimitive() || memberInfo.MemberType == typeof(string))
                        {
                            var value = propertyValue != null ? propertyValue.ToString() : string.Empty;
                            form.AddField(memberInfo.MemberName, value);
                        }
                        else
                        {
                            var value = JsonSerializerHelper.Serialize(propertyValue);
                            form.AddField(memberInfo.MemberName, value);
                        }
                    }
                }

                foreach (RequestDescriptor.FileInfo file in desc.Files)
                {
                    byte[] fileData;

                    if (file.UploadType == RequestDescriptor.FileUploadType.Bytes)
                    {
                        fileData = file.Data;
                    }
                    else
                    {
                        // Stream uploads are copied in full into memory from the stream's current
                        // position. The stream itself is not disposed here.
                        using (var memoryStream = new MemoryStream())
                        {
                            file.Stream.CopyTo(memoryStream);
                            fileData = memoryStream.ToArray();
                        }
                    }

                    form.AddBinaryData(file.FieldName, fileData, file.FileName);
                }

                return form;
            }
            else if (formOverParam)
            {
                WWWForm form = new WWWForm();

                if (desc.BodyModel != null)
                {
                    foreach (var memberInfo in ReflectionUtilEx.GetFieldsAndProperties(desc.BodyModel.GetType(),
                        System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance))
                    {
                        // A url-encoded form can only carry flat values, so every public member
                        // must be a primitive or a string.
                        Assert.That(
                            memberInfo.MemberType.IsPrimitive() || memberInfo.MemberType == typeof(string));

                        var propertyValue = memberInfo.GetValue(desc.BodyModel);
                        var value = propertyValue != null ? propertyValue.ToString() : string.Empty;
                        form.AddField(memberInfo.MemberName, value);
                    }
                }

                return form;
            }
            else if (desc.BodyModel != null)
            {
                WWWForm form = new WWWForm();

                var bytes = Encoding.UTF8.GetBytes(JsonSerializerHelper.Serialize(desc.BodyModel));
                // The form holds only the JSON byte count, for example "27" for a 27-byte body.
                // RemoteCallImpl then swaps in the raw JSON upload handler, which carries the
                // actual body.
                form.AddField("Content-Length", bytes.Length.ToInvariantString());

                return form;
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Any malformed or relative URL counts as not pinned instead of throwing, and every URL
        /// while the proxy settings disable pinning.
        /// </summary>
        private bool IsUrlHostnameCertificatePinned(string url)
        {
            try
            {
                // new Uri throws for relative or malformed strings. The catch below turns that
                // into false.
                string hostname = new Uri(url).Host;
                var isDomainPinned = ApiHelper.IsDomainPinned(hostname);
                return isDomainPinned && !_sceneSettings.Proxy.DisableCertPinning;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
