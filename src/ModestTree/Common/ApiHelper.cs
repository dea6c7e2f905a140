/*
 * Wraps remote calls made through a JSON web service proxy so that failures reach callers as one
 * exception type, and holds session state shared across the process. The protected request
 * methods, except the file-stream one, hand the proxy's task to ApiCallTaskRunner. It checks
 * network reachability first and then maps HTTP codes, network statuses and format or proxy errors
 * onto ApiException with an ApiErrorTypes value. ApiResult turns such an exception into fields a
 * caller can show. Tokens, user id, API URL and session id live in static reactive properties, so
 * every instance and every stream subscriber sees the same values, while static server and
 * pinned-domain lists filled by the Populate methods drive the name and address conversions and
 * IsDomainPinned.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using ModestTree;
using ModestTree.Util;
using UniRx;
using UnityEngine;
using StringExtensions = ModestTree.StringExtensions;

namespace ModestTree.Common
{
    
    public class ApiHelper
    {

        public const string DefaultApiUrl = "https://app.platform.example/api/v1";

        public const string SubmissionApiUrl = "https://submission.platform.example/api/v1";

        public const string DefaultProtocol = "https://";

        public const int DefaultPort = 443;

        public const string DefaultApiVersion = "api/v1";

        public const string ServerScheme = "https://";

        /// <summary>
        /// Suffix that ServerNameToAddress appends to a bare server name and ServerAddressToName
        /// strips off. It is lowercase, which matters because ServerAddressToName lowercases its
        /// input before the EndsWith test.
        /// </summary>
        public const string ServerDomain = ".platform.example/api/v1";

        /// <summary>
        /// 10000 ms is ten seconds.
        /// </summary>
        public const int DefaultWaitTimeMilliseconds = 10000;

        protected readonly SavedSettingsHelper _savedSettingsHelper;

        protected readonly JsonWebServiceProxy _restService;

        protected readonly IStringEncryptor _stringEncryptor;

        /// <summary>
        /// An instance property backed by the static _matrixToken, so every ApiHelper instance
        /// reads and writes the same value, and each set is seen through MatrixTokenStream.
        /// </summary>
        public string MatrixToken
        {
            get
            {
                return _matrixToken.Value;
            }
            set
            {
                _matrixToken.Value = value;
            }
        }

        /// <summary>
        /// Lets the log-in screen log in with the held credentials without a press.
        /// </summary>
        public static bool AllowAutoLogin { get; set; }

        public static string AccessToken
        {
            get
            {
                return _accessToken.Value;
            }
            set
            {
                _accessToken.Value = value;
            }
        }

        /// <summary>
        /// RefreshToken and RevokableSessionId have no public stream, so code outside the class can
        /// read them but not observe their changes.
        /// </summary>
        public static string RefreshToken
        {
            get
            {
                return _refreshToken.Value;
            }
            set
            {
                _refreshToken.Value = value;
            }
        }

        public static string UserId
        {
            get
            {
                return _userId.Value;
            }
            set
            {
                _userId.Value = value;
            }
        }

        public static string ApiUrl
        {
            get
            {
                return _apiUrl.Value;
            }
            set
            {
                _apiUrl.Value = value;
            }
        }

        public static string RevokableSessionId
        {
            get
            {
                return _revokableSessionId.Value;
            }
            set
            {
                _revokableSessionId.Value = value;
            }
        }

        /// <summary>
        /// Returns the same ReactiveProperty that backs MatrixToken, typed only as an observable.
        /// </summary>
        public static IOptimizedObservable<string> MatrixTokenStream
        {
            get
            {
                return ApiHelper._matrixToken;
            }
        }

        public static IOptimizedObservable<string> AccessTokenStream
        {
            get
            {
                return ApiHelper._accessToken;
            }
        }

        public static IOptimizedObservable<string> UserIdStream
        {
            get
            {
                return ApiHelper._userId;
            }
        }

        public static IOptimizedObservable<string> ApiUrlStream
        {
            get
            {
                return ApiHelper._apiUrl;
            }
        }

        public ApiHelper(SavedSettingsHelper savedSettingsHelper, JsonWebServiceProxy restService, IStringEncryptor stringEncryptor)
        {
            this._savedSettingsHelper = savedSettingsHelper;
            this._restService = restService;
            this._stringEncryptor = stringEncryptor;
        }

        public static string ServerAddressToName(string serverAddress)
        {
            // Normalizing first lets an address with upper-case letters or trailing separators
            // still match a stored URL or the ServerDomain suffix.
            serverAddress = serverAddress.ToLower().TrimEnd(UrlUtil.PathSeparators);
            foreach (ApiHelper.Server server in ApiHelper._servers)
            {
                // The comparer ignores case, but stored ServerUrl values are compared as given, so
                // they match only if stored without trailing separators.
                if (ApiHelper._serverComparer.Equals(server.ServerUrl, serverAddress))
                    return server.ServerName;
            }
            if (serverAddress.StartsWith("https://") && serverAddress.EndsWith(ServerDomain))
            {
                // For the scheme followed by "demo" and ServerDomain, the substring starts after
                // the 8 scheme characters and drops ServerDomain's length, leaving "demo", which
                // title-casing turns into "Demo".
                string str = serverAddress.Substring("https://".Length, serverAddress.Length - "https://".Length - ServerDomain.Length);
                if (!string.IsNullOrEmpty(str))
                    return System.Globalization.CultureInfo.CurrentCulture.TextInfo.ToTitleCase(str);
                // Reached only when the scheme and suffix have nothing between them.
                return string.Empty;
            }
            // Any other shape, such as an http address or a different host suffix, has no name.
            return string.Empty;
        }

        /// <summary>
        /// Inverse of ServerAddressToName: a known ServerName maps to its ServerUrl, and any other
        /// name is trimmed, lowercased and wrapped in the scheme and ServerDomain. An empty name
        /// therefore yields scheme plus ServerDomain, which ServerAddressToName maps back to an
        /// empty string.
        /// </summary>
        public static string ServerNameToAddress(string serverName)
        {
            serverName = serverName.Trim().ToLower();
            foreach (ApiHelper.Server server in ApiHelper._servers)
            {
                if (ApiHelper._serverComparer.Equals(server.ServerName, serverName))
                    return server.ServerUrl;
            }
            return "https://" + serverName + ServerDomain;
        }

        /// <summary>
        /// Merges rather than replaces: existing entries stay, and calling again with overlapping
        /// data adds nothing twice.
        /// </summary>
        public static void PopulateKnownServerList(List<ApiHelper.Server> newServers)
        {
            foreach (ApiHelper.Server newServer in newServers)
            {
                // Entries are matched here by exact, case-sensitive ServerName, unlike the
                // case-insensitive lookups.
                ApiHelper.Server s = ApiHelper._servers.FirstOrDefault(x => x.ServerName == newServer.ServerName);
                if (s == null)
                {
                    // The stored entry gets its own alias list, so later merges never change the
                    // caller's list.
                    s = new ApiHelper.Server()
                    {
                        ServerName = newServer.ServerName,
                        ServerUrl = newServer.ServerUrl,
                        NamedAliases = new List<string>()
                    };
                    ApiHelper._servers.Add(s);
                }
                // A known name arriving with a different URL fails this assertion, and the stored
                // URL is not overwritten.
                Assert.That(newServer.ServerUrl == s.ServerUrl, "When adding servers and aliases, found server with the same name but different urls!");
                // Each incoming NamedAliases must be non-null, because it is enumerated
                // unconditionally. Each alias is added once, in incoming order.
                using (List<string>.Enumerator enumerator = newServer.NamedAliases.GetEnumerator())
                {
                    while (enumerator.MoveNext())
                    {
                        string current = enumerator.Current;
                        if (!s.NamedAliases.Contains(current))
                            s.NamedAliases.Add(current);
                    }
                }
            }
        }

        /// <summary>
        /// True when the host name ends with any pinned entry, ignoring case, so a pinned parent
        /// domain also matches its subdomains. An empty list gives false.
        /// </summary>
        public static bool IsDomainPinned(string hostname)
        {
            return ApiHelper._pinnedDomains.Any<string>(domain => hostname.CaseInsensitiveEndsWith(domain));
        }

        /// <summary>
        /// Replaces the whole list, so passing an empty list unpins everything.
        /// </summary>
        public static void PopulatePinnedDomains(List<string> domains)
        {
            ApiHelper._pinnedDomains.Clear();
            ApiHelper._pinnedDomains.AddRange(domains);
        }

        /// <summary>
        /// Each of these wrappers routes the proxy's task through ApiCallTaskRunner, so failures
        /// surface as ApiException, apart from a rethrown NotSupportedException.
        /// </summary>
        protected Task<string> ApiRemoteGetString(JsonWebServiceProxy.RequestDescriptor requestDesc, CancellationToken token, bool formOverParam = false)
        {
            return this.ApiCallTaskRunner<string>(this._restService.RemoteGetString(requestDesc, token, formOverParam));
        }

        protected Task<byte[]> ApiRemoteCall(JsonWebServiceProxy.RequestDescriptor requestDesc, CancellationToken token, bool formOverParam = false)
        {
            return this.ApiCallTaskRunner<byte[]>(this._restService.RemoteCall(requestDesc, token, formOverParam));
        }

        protected Task<T> ApiRemoteGet<T>(JsonWebServiceProxy.RequestDescriptor requestDesc, CancellationToken token, bool formOverParam = false) where T : class
        {
            return this.ApiCallTaskRunner<T>(this._restService.RemoteGet<T>(requestDesc, token, formOverParam));
        }

        protected Task<T> ApiRemotePost<T>(JsonWebServiceProxy.RequestDescriptor requestDesc, CancellationToken token, bool formOverParam = false) where T : class
        {
            return this.ApiCallTaskRunner<T>(this._restService.RemotePost<T>(requestDesc, token, formOverParam));
        }

        /// <summary>
        /// Returns the proxy's result directly, with no reachability check and no exception
        /// translation.
        /// </summary>
        protected JsonWebServiceProxy.FileDownloadInfo ApiRemoteCallFileStream(JsonWebServiceProxy.RequestDescriptor requestDesc, string fullPath, long offset, CancellationToken token)
        {
            return this._restService.RemoteCallFileStream(requestDesc, fullPath, offset, token);
        }

        /// <summary>
        /// The reachability check sits before the try, so its ApiException passes out as it is
        /// instead of being wrapped by the final catch-all.
        /// </summary>
        protected async Task<T> ApiCallTaskRunner<T>(Task<T> task)
        {
            if (Application.internetReachability == NetworkReachability.NotReachable)
            {
                throw new ApiHelper.ApiException("Cannot connect to network. Check connection and try again.")
                {
                    ErrorType = ApiHelper.ApiErrorTypes.ServerConnectionError
                };
            }
            try
            {
                return await task;
            }
            catch (JsonWebServiceException ex)
            {
                // Cases that set no ErrorType (0 and the default) leave it at None, the enum's
                // first value.
                switch (ex.ErrorCode)
                {
                    case 0:
                        throw new ApiHelper.ApiException("Cannot reach the server", ex);
                    case 303:
                    case 404:
                        throw new ApiHelper.ApiException("404 : Not a valid address recognized by the server", ex)
                        {
                            ErrorType = ApiHelper.ApiErrorTypes.InvalidAddress
                        };
                    case 400:
                        throw new ApiHelper.ApiException("Invalid credentials", ex)
                        {
                            ErrorType = ApiHelper.ApiErrorTypes.Code400,
                            ErrorCode400Response = ex.Response
                        };
                    case 403:
                        // A 403 also carries the response body, in the field named for 400
                        // responses.
                        throw new ApiHelper.ApiException("Invalid credentials", ex)
                        {
                            ErrorType = ApiHelper.ApiErrorTypes.NotAuthorized,
                            ErrorCode400Response = ex.Response
                        };
                    case 500:
                        // For 500 the body goes into the message rather than into
                        // ErrorCode400Response.
                        throw new ApiHelper.ApiException("Server Error: " + ex.Response, ex)
                        {
                            ErrorType = ApiHelper.ApiErrorTypes.Code500
                        };
                    default:
                        // For example, a 401 gives "Unhandled error code: 401" with ErrorType
                        // None.
                        throw new ApiHelper.ApiException(StringExtensions.Fmt("Unhandled error code: {0}", ex.ErrorCode), ex);
                }
            }
            catch (HttpRequestException ex1)
            {
                // Only a WebException inner exception is mapped by its status; any other inner
                // exception, or none, is logged and wrapped below.
                if (ex1.InnerException is WebException)
                {
                    switch ((ex1.InnerException as WebException).Status)
                    {
                        case WebExceptionStatus.NameResolutionFailure:
                            throw new ApiHelper.ApiException("HTTP request failed to connect to a network", ex1)
                            {
                                ErrorType = ApiHelper.ApiErrorTypes.InvalidAddress
                            };
                        // ProtocolError is grouped with the proxy name failure and gets the
                        // proxy-settings message.
                        case WebExceptionStatus.ProtocolError:
                        case WebExceptionStatus.ProxyNameResolutionFailure:
                            throw new ApiHelper.ApiException("Problem validating proxy settings. Correct Proxy Settings and try again.", ex1)
                            {
                                ErrorType = ApiHelper.ApiErrorTypes.ServerConnectionError
                            };
                        default:
                            throw new ApiHelper.ApiException("Network connection failed. Check network settings and try again.", ex1)
                            {
                                ErrorType = ApiHelper.ApiErrorTypes.ServerConnectionError
                            };
                    }
                }
                else
                {
                    // This branch falls back to the request exception itself when there is no inner exception.
                    Exception inner = ex1.InnerException ?? ex1;
                    Log.Error(StringExtensions.Fmt("Unhandled HttpRequestException error type {0}: {1}", inner.GetType(), inner.Message));
                    throw new ApiHelper.ApiException(StringExtensions.Fmt("Network error: {0}", inner.Message), ex1);
                }
            }
            catch (UriFormatException ex)
            {
                throw new ApiHelper.ApiException("The URL address is not properly formatted", ex)
                {
                    ErrorType = ApiHelper.ApiErrorTypes.InvalidAddress
                };
            }
            catch (NotSupportedException ex)
            {
                // Only this exact message text is translated; any other NotSupportedException goes
                // to the bare rethrow.
                if (ex.Message == "Proxy scheme not supported.")
                {
                    // The scheme of the saved proxy URL decides which hint the user sees.
                    if (this._restService.GetSavedProxyUrl().StartsWith("https://"))
                        throw new ApiHelper.ApiException("Problem validating proxy settings. Use 'http' instead of 'https'", ex);
                    throw new ApiHelper.ApiException("Problem validating proxy settings. Verify your Proxy Settings and try again.", ex);
                }
                // An exception thrown inside a catch block is not caught by the later catch
                // clauses of the same try, so the catch-all below does not wrap this rethrow.
                throw;
            }
            catch (Exception ex)
            {
                // Everything else lands here, including an OperationCanceledException from a
                // cancelled token; ApiException.ThrowIfCancelled lets callers recover it.
                throw new ApiHelper.ApiException("Unknown exception when making a remote call.", ex);
            }
        }

        /// <summary>
        /// These static fields back the static properties and MatrixToken, so the values outlive
        /// any single ApiHelper instance.
        /// </summary>
        private static readonly ReactiveProperty<string> _matrixToken = new ReactiveProperty<string>();

        private static readonly ReactiveProperty<string> _accessToken = new ReactiveProperty<string>();

        private static readonly ReactiveProperty<string> _refreshToken = new ReactiveProperty<string>();

        private static readonly ReactiveProperty<string> _userId = new ReactiveProperty<string>();

        private static readonly ReactiveProperty<string> _apiUrl = new ReactiveProperty<string>();

        private static readonly ReactiveProperty<string> _revokableSessionId = new ReactiveProperty<string>();

        /// <summary>
        /// Filled only by PopulateKnownServerList and read by both name and address conversions.
        /// </summary>
        private static readonly List<ApiHelper.Server> _servers = new List<ApiHelper.Server>();

        private static readonly List<string> _pinnedDomains = new List<string>();

        /// <summary>
        /// Ordinal comparison, so case is ignored without culture-specific rules.
        /// </summary>
        private static readonly StringComparer _serverComparer = StringComparer.OrdinalIgnoreCase;

        /// <summary>
        /// Outcome of a call in a form a caller can display. A new result counts as failed with
        /// type None until Succeeded is set to true.
        /// </summary>
        public class ApiResult
        {
            private Exception _exception;

            public bool Succeeded { get; set; }

            public string ErrorMessage { get; private set; }

            public string ErrorCode400Response { get; private set; }

            public ApiHelper.ApiErrorTypes ErrorType { get; private set; }

            public Exception Exception
            {
                get
                {
                    return this._exception;
                }
            }

            public ApiResult()
            {
                this.Succeeded = false;
                this.ErrorType = ApiHelper.ApiErrorTypes.None;
                this.ErrorMessage = this.GetErrorMessage(this.ErrorType);
                this.ErrorCode400Response = string.Empty;
            }

            public virtual void SetErrorResult(ApiHelper.ApiException exception)
            {
                this._exception = exception;
                this.Succeeded = false;
                // Falls back to the generic text for the ErrorType when the message is null. A
                // null 400 response becomes an empty string so readers need no null check.
                this.ErrorMessage = exception.Message ?? this.GetErrorMessage(exception.ErrorType);
                this.ErrorCode400Response = exception.ErrorCode400Response ?? string.Empty;
                this.ErrorType = exception.ErrorType;
            }

            /// <summary>
            /// Same as the other overload, but the caller's message replaces the exception's.
            /// </summary>
            public virtual void SetErrorResult(ApiHelper.ApiException exception, string message)
            {
                this._exception = exception;
                this.Succeeded = false;
                this.ErrorMessage = message;
                this.ErrorCode400Response = exception.ErrorCode400Response ?? string.Empty;
                this.ErrorType = exception.ErrorType;
            }

            /// <summary>
            /// NotAuthorized, ServerConnectionError and Unhandled all fall to "Unhandled Error".
            /// </summary>
            protected virtual string GetErrorMessage(ApiHelper.ApiErrorTypes errorType)
            {
                switch (errorType)
                {
                    case ApiHelper.ApiErrorTypes.None:
                        return "None";
                    case ApiHelper.ApiErrorTypes.InvalidAddress:
                        return "Invalid Address";
                    case ApiHelper.ApiErrorTypes.Code400:
                        return "Client Request Error";
                    case ApiHelper.ApiErrorTypes.Code500:
                        return "Server Response Error";
                    default:
                        return "Unhandled Error";
                }
            }
        }

        public class ApiException : Exception
        {
            /// <summary>
            /// ApiCallTaskRunner sets this only for 400 and 403 responses and leaves it null on its
            /// other throws.
            /// </summary>
            public string ErrorCode400Response;
            public ApiHelper.ApiErrorTypes ErrorType;

            public ApiException(string message) : base(message)
            {
            }

            public ApiException(string message, Exception innerException) : base(message, innerException)
            {
            }

            /// <summary>
            /// Rethrows the inner exception when it is an OperationCanceledException, so
            /// cancellation can propagate as such instead of being reported as an error. Otherwise
            /// it does nothing.
            /// </summary>
            public void ThrowIfCancelled()
            {
                if (base.InnerException is OperationCanceledException)
                    throw base.InnerException;
            }
        }

        [Serializable]
        public class Server
        {
            public string ServerName;
            public string ServerUrl;
            [SerializeField]
            public List<string> NamedAliases;
        }

        public enum ApiErrorTypes
        {
            /// <summary>
            /// None is the enum's default value, so an ApiException whose ErrorType was never set
            /// reports None.
            /// </summary>
            None,
            Unhandled,
            InvalidAddress,
            NotAuthorized,
            Code400,
            Code500,
            ServerConnectionError,
            /// <summary>
            /// UnknownError has the same value as Unhandled, so a switch cannot tell them apart.
            /// </summary>
            UnknownError = Unhandled,
        }
    }
}
