/*
 * Wraps one cached HttpClient for talking to a remote service at a base URL, with optional proxy
 * and bearer-token settings, and declares the JSON data shapes sent to and read from it. Each
 * setter that changes connection settings calls Dispose, which drops the cached client so the next
 * GetClient call rebuilds it from the current values. The request methods check IsUrlValid, join
 * the base URL with a relative path, optionally wait DebugNetworkDelay, send, then turn failures
 * into PipelineException while letting TaskCanceledException through unchanged. A failed status in
 * Post or Get sets a shared error flag that makes IsUrlValid false, so later calls fail fast until
 * a setter or Dispose clears it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using ModestTree;
using ModestTree.Util;

namespace ModestTree.Pipeline
{
    public class PortalCommunicationClient : IDisposable
    {
        /// <summary>
        /// Built lazily by GetClient and reused for every request; null means it must be rebuilt,
        /// which happens after Dispose or any connection setter.
        /// </summary>
        HttpClient _cachedClient;

        string _baseUrl;
        string _proxyUrl;
        string _proxyUsername;
        string _proxyPassword;
        string _proxyDomain;
        string _authToken;
        /// <summary>
        /// Applied before each request as an awaited delay that honours the cancellation token; it
        /// is not baked into the client, so its setter does not call Dispose.
        /// </summary>
        TimeSpan? _debugNetworkDelay;

        public enum SyncStates
        {
            /// <summary>
            /// Listed first, so it has the underlying value 0 and default(SyncStates) is Invalid.
            /// </summary>
            Invalid,
            OutOfDate,
            UpToDate,
            RemoteOnly,
            LocalOnly
        }

        public class ProjectResult
        {
            public string Name;
            public string LocalProjectKey;
            public string RemoteProjectKey;
            public SyncStates SyncState;
        }

        /// <summary>
        /// Lower-case member names here and in the other response classes match the JSON keys as
        /// serialized, so renaming a member changes the wire format.
        /// </summary>
        public class CommitResponse
        {
            public bool canEdit;
            public CommitResult[] items;
        }

        public class CommitResult
        {
            public string Author;
            public string Id;
            public string Message;
            public string Date;
        }

        public class User
        {
            public string id;
            public string username;
        }

        /// <summary>
        /// Public properties only, so FillPostBodyHttpContent in form mode turns all three into
        /// form keys, with a null value sent as an empty string.
        /// </summary>
        public class LoginCredentials
        {
            public string grant_type { get; set; }
            public string username { get; set; }
            public string password { get; set; }
        }

        public class LoginResponse
        {
            public string access_token { get; set; }
        }

        public class ProjectListingResponse
        {
            public bool canEdit;
            public ProjectListingItem[] items;
        }

        public class ProjectListingItem
        {
            public string id;
            public string shortCode;
            public string name;
            public string description;
            public string gitUrl;
            public string externalId;
            public string headCommit;
            public DateTime lastModified;
            public DateTime fileLastModified;
            public bool canEdit;
            public bool canEditContent;
            public string organization;
            public string organizationName;
        }

        public class ProjectRefSpecs
        {
            /// <summary>
            /// The @ prefix lets the C# keywords ref and object be used as member names, so they
            /// keep the plain names ref and object.
            /// </summary>
            public string       @ref;
            public string       url;
            public ProjectRefSpecsObject    @object;

            public struct ProjectRefSpecsObject
            {
                public string   type;
                public string   sha;
                public string   url;
            }
        }

        public class ProjectContents
        {
            public long size;
            public long lfsSize;
            public string name;
            public string path;
            public string sha;
            public string url;
            public string gitUrl;
        }

        /// <summary>
        /// Shows the path and sha of an item in the debugger instead of the type name.
        /// </summary>
        [DebuggerDisplay("{path} | {sha}")]
        public class PortalItem
        {
            public long size;
            public long lfsSize;
            public string name;
            public string path;
            public string sha;
            public string url;
            public string gitUrl;
            public DateTime? lastModified;       // last modified date of the file
        }

        /// <summary>
        /// Also called by every connection setter, so it serves as a reset: the next request builds
        /// a new client, and clearing _urlError makes IsUrlValid depend only on the base URL again.
        /// </summary>
        public void Dispose()
        {
            _cachedClient?.Dispose();
            _cachedClient = null;
            _urlError = false;
        }

        public string BaseUrl
        {
            get { return _baseUrl; }
            set
            {
                _baseUrl = value;
                // A new base URL also clears the error flag through Dispose, giving a URL that
                // failed before a fresh try.
                Dispose();
            }
        }

        public string AuthToken
        {
            get { return _authToken; }
            set
            {
                // Empty strings are stored as null so IsAuthorized and GetClient treat empty and
                // absent the same; the client is dropped because the token is fixed into its
                // default headers when it is built.
                _authToken = string.IsNullOrEmpty(value) ? null : value;
                Dispose();
            }
        }

        public string ProxyUrl
        {
            get { return _proxyUrl; }
            set
            {
                // Normalised to null like the other proxy settings, so an empty string means no
                // proxy.
                _proxyUrl = string.IsNullOrEmpty(value) ? null : value;
                Dispose();
            }
        }

        public string ProxyUsername
        {
            get { return _proxyUsername; }
            set
            {
                // Any non-null proxy username, password or domain makes GetClient attach explicit
                // proxy credentials, so empty strings are mapped to null to avoid doing that by
                // accident.
                _proxyUsername = string.IsNullOrEmpty(value) ? null : value;
                Dispose();
            }
        }

        public string ProxyPassword
        {
            get { return _proxyPassword; }
            set
            {
                _proxyPassword = string.IsNullOrEmpty(value) ? null : value;
                Dispose();
            }
        }

        public string ProxyDomain
        {
            get { return _proxyDomain; }
            set
            {
                _proxyDomain = string.IsNullOrEmpty(value) ? null : value;
                Dispose();
            }
        }

        public TimeSpan? DebugNetworkDelay
        {
            get { return _debugNetworkDelay; }
            set { _debugNetworkDelay = value; }
        }

        /// <summary>
        /// Set when a request in Post or Get fails; cleared only by Dispose, which every connection
        /// setter calls.
        /// </summary>
        bool _urlError = false;

        public bool IsUrlValid
        {
            // Examples: base URL set and no failure gives true; base URL set but an earlier Get
            // returned 404 gives false until a setter runs.
            get { return !_urlError && !string.IsNullOrEmpty(_baseUrl); }
        }

        public bool IsAuthorized
        {
            get { return !string.IsNullOrEmpty(_authToken); }
        }

        /// <summary>
        /// Returns the cached client if there is one; otherwise builds a handler with the proxy
        /// settings, creates the client and stores it, so proxy and token changes take effect only
        /// after Dispose.
        /// </summary>
        public HttpClient GetClient()
        {
            if (_cachedClient != null)
                return _cachedClient;

            var handler = new HttpClientHandler();
            string proxyScheme, proxyAddress;
            int? proxyPort;
            string proxyPath;
            // The proxy is configured only when the split succeeds; otherwise the handler keeps
            // its default proxy behaviour.
            if (UrlUtil.TrySplitUrl(_proxyUrl, out proxyScheme, out proxyAddress, out proxyPort, out proxyPath))
            {
                proxyScheme = proxyScheme ?? "http://";
                proxyPort = proxyPort ?? (proxyScheme.StartsWith("https", StringComparison.OrdinalIgnoreCase) ? 443 : 80);

                handler.Proxy = new WebProxy()
                                    {
                                        Address = new Uri(UrlUtil.JoinSplitUrl(proxyScheme, proxyAddress, proxyPort)),
                                        BypassProxyOnLocal = true
                                    };
                // Credentials are attached only when at least one part is set; because the setters
                // map empty strings to null, three empty settings leave the proxy without explicit
                // credentials.
                if (_proxyUsername != null ||
                    _proxyPassword != null ||
                    _proxyDomain != null)
                {
                    handler.UseDefaultCredentials = false;
                    handler.Proxy.Credentials = new NetworkCredential(_proxyUsername, _proxyPassword, _proxyDomain);
                }
                handler.UseProxy = true;
            }
            
            _cachedClient = new HttpClient(handler);
            // Sent on every request from this client as "Bearer " followed by the token; no header
            // is added when no token is set.
            if (_authToken != null)
            {
                _cachedClient.DefaultRequestHeaders.Add("Authorization", "Bearer " + _authToken);
            }
            return _cachedClient;
        }

        /// <summary>
        /// Builds a POST body from model: in form mode a url-encoded form made of its public
        /// instance properties and fields, otherwise a UTF-8 JSON body; returns null when model is
        /// null in JSON mode.
        /// </summary>
        public HttpContent FillPostBodyHttpContent(object model, bool formOverParam)
        {
            if (formOverParam)
            {
                // UrlContent in 4.5 only supports string content types
                // We convert the passed object dot net class with primitive fields and properties to
                // an equivlent Dictionary<string, string>.

                var collection = new Dictionary<string, string>();

                // A null model in form mode still yields a body, an empty form, unlike the JSON
                // path below.
                if (model != null)
                {
                    var modelType = model.GetType();

                    // we only support primitive properties which can be converted from a string
                    foreach (var itemProperty in modelType.GetProperties(BindingFlags.Public | BindingFlags.Instance))
                    {
                        // Properties that are not primitive or string fail this assertion before
                        // any value is read.
                        Assert.That(itemProperty.PropertyType.IsPrimitive() || itemProperty.PropertyType == typeof(string));
                        var itemValue = itemProperty.GetValue(model);
                        // Null values become empty strings, so a null string property named
                        // password is sent as "password=" with no value.
                        var asString = (itemValue == null) ? "" : itemValue.ToString();
                        // Keys are the member names unchanged, so they must match the names the
                        // server expects.
                        collection.Add(itemProperty.Name, asString);
                    }

                    // we only support primitive fields which can be converted from a string
                    foreach (var itemField in modelType.GetFields(BindingFlags.Public | BindingFlags.Instance))
                    {
                        Assert.That(itemField.FieldType.IsPrimitive() || itemField.FieldType == typeof(string));
                        var itemValue = itemField.GetValue(model);
                        var asString = (itemValue == null) ? "" : itemValue.ToString();
                        collection.Add(itemField.Name, asString);
                    }
                }

                // Properties are added before fields, and any member that fails the type assertion
                // stops the build.
                return new FormUrlEncodedContent(collection);
            }

            if (model != null)
            {
                var serialized = Encoding.UTF8.GetBytes(JsonSerializerHelper.Serialize(model));
                var content = new ByteArrayContent(serialized);
                // The media type is text/json, and the byte length is given as Content-Length
                // using invariant formatting.
                content.Headers.Add("Content-Type", "text/json");
                content.Headers.Add("Content-Length", serialized.Length.ToInvariantString());
                return content;
            }

            return null;
        }

        /// <summary>
        /// Posts caller-supplied content and discards the response body unless it signals an error;
        /// this overload does not dispose content itself, so the caller keeps ownership.
        /// </summary>
        public async Task Post(PipelineLog log, CancellationToken cancel, string description, string relativeUrl, HttpContent content)
        {
            if (!IsUrlValid)
            {
                throw new PipelineException("base URL not set");
            }

            var url = UrlUtil.Combine(_baseUrl, relativeUrl);
            Log.Info("Posting {0} to \"{1}\"", description, url);
            var startTime = DateTime.Now;

            if (_debugNetworkDelay != null)
            {
                log.Info("waiting for the network delay before requesting \"{0}\"", url);
                // A cancelled token stops the wait with TaskCanceledException before any request
                // is sent.
                await Task.Delay(_debugNetworkDelay.Value, cancel);
            }

            string responseContent;
            // Errors from PostAsync itself are not wrapped here and reach the caller as thrown;
            // only reading the body is wrapped below.
            using (var request = await GetClient().PostAsync(url, content, cancel))
            {
                if (!request.IsSuccessStatusCode)
                {
                    // Marking the URL as failing makes every later call throw "base URL not set"
                    // until a setter or Dispose resets the flag.
                    _urlError = true;
                    Log.Error(request.RequestMessage.Method + " " + request.RequestMessage.RequestUri);
                    // For example a 404 gives "status 404 (NotFound) while posting" followed by
                    // the description.
                    throw new PipelineException(string.Format("status {0} ({1}) while posting {2}", (int)request.StatusCode, request.StatusCode, description));
                }

                try
                {
                    responseContent = await request.Content.ReadAsStringAsync();
                    Log.Info("Request to \"{0}\" complete, took {1} seconds", url, (DateTime.Now - startTime).TotalSeconds);
                }
                catch (TaskCanceledException)
                {
                    // Rethrown unchanged so callers can tell cancellation apart from failures,
                    // which the next catch wraps in PipelineException.
                    throw;
                }
                catch (Exception e)
                {
                    Log.ErrorException(e);
                    throw new PipelineException(string.Format("{0} while posting {1}", e.GetType().Name, description));
                }
            }

            // The server can report a failure with a success status and a body starting with
            // "Error:"; for example "Error: bad token " gives the message "bad token".
            if (responseContent.StartsWith("Error:"))
            {
                var trimmedException = responseContent.Substring("Error:".Length).Trim();
                throw new PipelineException(string.Format("server response '{0}' while posting {1}", trimmedException, description));
            }
        }

        /// <summary>
        /// Same send and error handling as the untyped Post, then deserializes the response body as
        /// TRet; a deserialization failure becomes a PipelineException that keeps the original
        /// exception as inner.
        /// </summary>
        public async Task<TRet> Post<TRet>(PipelineLog log, CancellationToken cancel, string description, string relativeUrl, HttpContent content)
        {
            if (!IsUrlValid)
            {
                throw new PipelineException("base URL not set");
            }

            var url = UrlUtil.Combine(_baseUrl, relativeUrl);
            Log.Info("Posting {0} to \"{1}\"", description, url);
            var startTime = DateTime.Now;

            if (_debugNetworkDelay != null)
            {
                log.Info("waiting for the network delay before requesting \"{0}\"", url);
                await Task.Delay(_debugNetworkDelay.Value, cancel);
            }

            string responseContent;
            using (var request = await GetClient().PostAsync(url, content, cancel))
            {
                if (!request.IsSuccessStatusCode)
                {
                    _urlError = true;
                    Log.Error(request.RequestMessage.Method + " " + request.RequestMessage.RequestUri);
                    throw new PipelineException(string.Format("status {0} ({1}) while posting {2}", (int)request.StatusCode, request.StatusCode, description));
                }

                try
                {
                    responseContent = await request.Content.ReadAsStringAsync();
                    Log.Info("Request to \"{0}\" complete, took {1} seconds", url, (DateTime.Now - startTime).TotalSeconds);
                }
                catch (TaskCanceledException)
                {
                    throw;
                }
                catch (Exception e)
                {
                    Log.ErrorException(e);
                    throw new PipelineException(string.Format("{0} while posting {1}", e.GetType().Name, description));
                }
            }

            if (responseContent.StartsWith("Error:"))
            {
                var trimmedException = responseContent.Substring("Error:".Length).Trim();
                throw new PipelineException(string.Format("server response '{0}' while posting {1}", trimmedException, description));
            }

            try
            {
                // Runs only after the "Error:" check, so an error body is never handed to the
                // deserializer.
                return JsonSerializerHelper.Deserialize<TRet>(responseContent);
            }
            catch (Exception e)
            {
                Log.ErrorException(e);
                throw new PipelineException(string.Format("failed to deserialize {0} from server response wile fetching {1}", typeof(TRet).Name, description), e);
            }
        }

        /// <summary>
        /// Builds the body from body through FillPostBodyHttpContent and disposes it after the
        /// request, so unlike the other overloads this one owns its content; otherwise it behaves
        /// like Post&lt;TRet&gt;.
        /// </summary>
        public async Task<TRet> Post<TRet, TModel>(PipelineLog log, CancellationToken cancel, string description, string relativeUrl, TModel body, bool formOverParam)
        {
            if (!IsUrlValid)
            {
                throw new PipelineException("base URL not set");
            }

            var url = UrlUtil.Combine(_baseUrl, relativeUrl);
            Log.Info("Posting {0} to \"{1}\"", description, url);
            var startTime = DateTime.Now;

            if (_debugNetworkDelay != null)
            {
                log.Info("waiting for the network delay before requesting \"{0}\"", url);
                await Task.Delay(_debugNetworkDelay.Value, cancel);
            }

            string responseContent;

            // In JSON mode with a null body the content is null, so the using block disposes
            // nothing and the POST is sent without a body.
            using (var content = FillPostBodyHttpContent(body, formOverParam))
            {
                using (var request = await GetClient().PostAsync(url, content, cancel))
                {
                    if (!request.IsSuccessStatusCode)
                    {
                        _urlError = true;
                        Log.Error(request.RequestMessage.Method + " " + request.RequestMessage.RequestUri);
                        throw new PipelineException(string.Format("status {0} ({1}) while posting {2}", (int)request.StatusCode, request.StatusCode, description));
                    }

                    try
                    {
                        responseContent = await request.Content.ReadAsStringAsync();
                        Log.Info("Request to \"{0}\" complete, took {1} seconds", url, (DateTime.Now - startTime).TotalSeconds);
                    }
                    catch (TaskCanceledException)
                    {
                        throw;
                    }
                    catch (Exception e)
                    {
                        Log.ErrorException(e);
                        throw new PipelineException(string.Format("{0} while posting {1}", e.GetType().Name, description));
                    }
                }
            }

            if (responseContent.StartsWith("Error:"))
            {
                var trimmedException = responseContent.Substring("Error:".Length).Trim();
                throw new PipelineException(string.Format("server response '{0}' while posting {1}", trimmedException, description));
            }

            try
            {
                return JsonSerializerHelper.Deserialize<TRet>(responseContent);
            }
            catch (Exception e)
            {
                Log.ErrorException(e);
                throw new PipelineException(string.Format("failed to deserialize {0} from server response wile fetching {1}", typeof(TRet).Name, description), e);
            }
        }

        /// <summary>
        /// Unlike the Post methods, the whole send and read is inside one try, so transport errors
        /// are wrapped too; with ignoreErrors set, status, transport, "Error:" and deserialization
        /// failures all return default(T), but cancellation still throws.
        /// </summary>
        public async Task<T> Get<T>(PipelineLog log, CancellationToken cancel, string description, string relativeUrl, bool ignoreErrors = false)
        {
            if (!IsUrlValid)
            {
                throw new PipelineException("base URL not set");
            }

            var url = UrlUtil.Combine(_baseUrl, relativeUrl);
            Log.Info("Requesting {0} from \"{1}\"", description, url);
            var requestStarted = DateTime.Now;

            if (_debugNetworkDelay != null)
            {
                log.Info("waiting for the network delay before requesting \"{0}\"", url);
                await Task.Delay(_debugNetworkDelay.Value, cancel);
            }

            string responseContent;
            try
            {
                using (var request = await GetClient().GetAsync(url, cancel))
                {
                    if (!request.IsSuccessStatusCode)
                    {
                        _urlError = true;
                        // This exception is caught by the catch below, which either returns
                        // default(T) or wraps it again under the exception type name, so the
                        // reason phrase itself is not passed on.
                        throw new PipelineException(request.ReasonPhrase);
                    }

                    responseContent = await request.Content.ReadAsStringAsync();
                }

                Log.Info("Request to \"{0}\" complete, took {1} seconds", url, (DateTime.Now - requestStarted).TotalSeconds);
            }
            catch (TaskCanceledException)
            {
                // Cancellation is rethrown even when ignoreErrors is true.
                throw;
            }
            catch (Exception e)
            {
                // A failed status has already set _urlError before reaching here, so ignoring the
                // error still leaves IsUrlValid false for later calls.
                if (ignoreErrors)
                {
                    return default(T);
                }

                // Transport errors also mark the URL as failing, but only when errors are not
                // ignored.
                _urlError = true;
                throw new PipelineException(string.Format("{0} while fetching {1}", e.GetType().Name, description));
            }

            if (responseContent.StartsWith("Error:"))
            {
                if (ignoreErrors)
                {
                    return default(T);
                }

                var trimmedException = responseContent.Substring("Error:".Length).Trim();
                throw new PipelineException(string.Format("server response '{0}' while fetching {1}", trimmedException, description));
            }

            try
            {
                return JsonSerializerHelper.Deserialize<T>(responseContent);
            }
            catch (Exception e)
            {
                if (ignoreErrors)
                {
                    return default(T);
                }

                throw new PipelineException(string.Format("failed to deserialize {0} from server response wile fetching {1}", typeof(T).Name, description), e);
            }
        }

        /// <summary>
        /// Returns the raw response body as text; a failed status returns null instead of throwing
        /// and does not set _urlError.
        /// </summary>
        public async Task<String> GetText(PipelineLog log, CancellationToken cancel, string description, string relativeUrl)
        {
            if (!IsUrlValid)
            {
                throw new PipelineException("base URL not set");
            }

            var url = UrlUtil.Combine(_baseUrl, relativeUrl);
            Log.Info("Requesting {0} from \"{1}\"", description, url);
            var startTime = DateTime.Now;

            if (_debugNetworkDelay != null)
            {
                log.Info("waiting for the network delay before requesting \"{0}\"", url);
                await Task.Delay(_debugNetworkDelay.Value, cancel);
            }

            using (var request = await GetClient().GetAsync(url, cancel))
            {
                if (!request.IsSuccessStatusCode)
                {
                    // Null here means a failed status, so callers must check for null rather than
                    // catch an exception.
                    return null;
                }

                try
                {
                    var ret = await request.Content.ReadAsStringAsync();
                    Log.Info("Request to \"{0}\" complete, took {1} seconds", url, (DateTime.Now - startTime).TotalSeconds);
                    return ret;
                }
                catch (TaskCanceledException)
                {
                    throw;
                }
                catch (Exception e)
                {
                    Log.ErrorException(e);
                    throw new PipelineException(string.Format("{0} while fetching {1}", e.GetType().Name, description));
                }
            }
        }

        /// <summary>
        /// Returns a stream over the response body, or null on a failed status or any error while
        /// opening it; isFullUrl uses relativeUrl as the complete address, though IsUrlValid is
        /// still checked first.
        /// </summary>
        public async Task<Stream> GetFile(PipelineLog log, CancellationToken cancel, string description, string relativeUrl, bool isFullUrl = false)
        {
            if (!IsUrlValid)
            {
                throw new PipelineException("base URL not set");
            }

            var url = isFullUrl ? relativeUrl : UrlUtil.Combine(_baseUrl, relativeUrl);
            Log.Info("Requesting {0} from \"{1}\"", description, url);
            var requestStarted = DateTime.Now;

            // ResponseHeadersRead returns once headers arrive, so the body is read from the
            // network as the caller consumes the stream rather than buffered here.
            var request = await GetClient().GetAsync(url, HttpCompletionOption.ResponseHeadersRead);
            if (!request.IsSuccessStatusCode)
            {
                // The response is disposed before returning null because no stream is handed out,
                // and this path does not set _urlError.
                request.Dispose();
                return null;
            }

            try
            {
                var contentLength = request.Content.Headers.ContentLength;
                var httpStream = await request.Content.ReadAsStreamAsync();
                // Without a reported Content-Length the raw network stream is returned unwrapped.
                if (contentLength.HasValue)
                {
                    // if we know the expected content length because the server reported it,
                    // then wrap it in a stream that will assert this value before returning
                    // stream data, as a sanity test
                    httpStream = new StreamPositionLengthWrapper(httpStream, 0, contentLength.Value);
                }

                Log.Info(
                    "Request to \"{0}\" now being streamed, took {1} seconds",
                    url, (DateTime.Now - requestStarted).TotalSeconds);

                // CAREFUL! The returned httpStream here is one that requires the HTTP request to be kept open
                return httpStream;
            }
            catch
            {
                // Every error while opening the stream, including cancellation, is reported as
                // null here rather than thrown.
                return null;
            }
        }
    }
}
