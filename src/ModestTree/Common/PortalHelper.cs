/*
 * Wraps the portal server's REST endpoints for login, accounts, rooms, projects, publishes,
 * licences, QR sessions and comments, and keeps login state in saved settings. Requests are built
 * from ApiUrl plus a relative path, mostly with a "Bearer " header from AccessToken. They are sent
 * either through the ApiRemoteGet family, whose ApiException failures become an ApiResult
 * subclass, or straight through _restService, where exceptions are logged and become null or
 * false. Most calls time out after DefaultWaitTimeMilliseconds, while several publish and
 * streaming calls use only the caller's token. Login methods return tokens without storing them,
 * so callers must set AccessToken and UserId first.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using ModestTree.Util;
using ChainOfTrust;
using UnityEngine;
using Debug=UnityEngine.Debug;
using Zenject;

namespace ModestTree.Common
{
    public partial class PortalHelper : ApiHelper
    {
        /// <summary>
        /// The three services go to ApiHelper. The settings argument itself is read only here, for
        /// its Servers list.
        /// </summary>
        public PortalHelper(
            SavedSettingsHelper savedSettingsHelper, JsonWebServiceProxy restService, IStringEncryptor stringEncryptor, PortalHelper.Settings settings)
            : base(savedSettingsHelper, restService, stringEncryptor)
        {
            // The known server list comes from the injected settings and is loaded once, at
            // construction.
            PopulateKnownServerList(settings.Servers);
        }

        /// <summary>
        /// The flag is set on the object GetSettings returns, then SaveSettings is called with no
        /// argument, so the write relies on both calls reaching the same settings object. Calling
        /// SaveSettings before the assignment would persist the old value.
        /// </summary>
        public void SaveOfflineMode(bool offlineMode)
        {
            var globalSettings = _savedSettingsHelper.GetSettings();
            globalSettings.Login.OfflineMode = offlineMode;
            _savedSettingsHelper.SaveSettings();
        }

        /// <summary>
        /// Reads the persisted flag only. None of the request methods below read it before sending,
        /// so what offline mode means is left to the caller.
        /// </summary>
        public bool GetOfflineMode()
        {
            return _savedSettingsHelper.GetSettings().Login.OfflineMode;
        }

        /// <summary>
        /// Persists the current UserId, refresh token and session id together. Call it after a
        /// login updates them, or the saved values get out of step.
        /// </summary>
        public void SaveAccountDetails()
        {
            var globalSettings = _savedSettingsHelper.GetSettings();

            // The Username setting receives UserId, and that is the value GetSavedUsername hands
            // back later. A saved "username" is whatever UserId held when this ran, and null if
            // UserId was unset.
            globalSettings.Login.Username = UserId;
            globalSettings.Login.RefreshToken = RefreshToken;
            globalSettings.Login.RevokableSessionId = RevokableSessionId;
            _savedSettingsHelper.SaveSettings();
        }

        /// <summary>
        /// Reads only the saved settings, not the RefreshToken property. After
        /// ForgetSavedAccountDetails it returns null until the next SaveAccountDetails.
        /// </summary>
        public string GetSavedRefeshToken()
        {
            var loginSettings = _savedSettingsHelper.GetSettings().Login;

            // An empty saved token is reported as null, so callers only need a null check.
            if (string.IsNullOrEmpty(loginSettings.RefreshToken))
            {
                return null;
            }

            return loginSettings.RefreshToken;
        }

        /// <summary>
        /// Same pattern as the refresh token getter: it returns the persisted value, with empty
        /// mapped to null, and ignores the in-memory RevokableSessionId.
        /// </summary>
        public string GetSavedRevokableSessionId()
        {
            var loginSettings = _savedSettingsHelper.GetSettings().Login;

            // An empty saved session id is reported as null, as with the refresh token.
            if (string.IsNullOrEmpty(loginSettings.RevokableSessionId))
            {
                return null;
            }

            return loginSettings.RevokableSessionId;
        }

        /// <summary>
        /// Unlike the two token getters, an empty saved name comes back as an empty string rather
        /// than null, so callers should test with string.IsNullOrEmpty.
        /// </summary>
        public string GetSavedUsername()
        {
            var globalSettings = _savedSettingsHelper.GetSettings();
            return globalSettings.Login.Username;
        }

        // Could be used if refresh token stops working, server rebooted etc.
        public void ForgetSavedAccountDetails()
        {
            // Clears exactly the three values SaveAccountDetails writes and saves at once. ApiUrl
            // and OfflineMode are left as they were.
            var globalSettings = _savedSettingsHelper.GetSettings();
            globalSettings.Login.Username = null;
            globalSettings.Login.RefreshToken = null;
            globalSettings.Login.RevokableSessionId = null;
            _savedSettingsHelper.SaveSettings();
        }

        /// <summary>
        /// The URL is stored exactly as passed, with no trimming or format check, and written to
        /// storage immediately.
        /// </summary>
        public void SaveApiUrl(string apiUrl)
        {
            var settings = _savedSettingsHelper.GetSettings();
            settings.Login.ApiUrl = apiUrl;
            _savedSettingsHelper.SaveSettings();
        }

        /// <summary>
        /// May return null or an empty string. DoesSavedApiUrlExists treats both as "no saved URL".
        /// </summary>
        public string GetSavedApiUrl()
        {
            var settings = _savedSettingsHelper.GetSettings();
            return settings.Login.ApiUrl;
        }

        public bool DoesSavedApiUrlExists()
        {
            var settings = _savedSettingsHelper.GetSettings();
            // Both null and empty count as no saved URL.
            return !string.IsNullOrEmpty(settings.Login.ApiUrl);
        }

        /// <summary>
        /// Only the URL is cleared. The saved account details stay, so a later login against
        /// another server can still find the old refresh token and session id.
        /// </summary>
        public void ForgetSavedApiUrl()
        {
            var settings = _savedSettingsHelper.GetSettings();
            settings.Login.ApiUrl = null;
            _savedSettingsHelper.SaveSettings();
        }

        /// <summary>
        /// Forwards with string.Empty as the shared link code, which the overload below sends as an
        /// empty field rather than omitting it.
        /// </summary>
        public async Task<LoginResult> LoginWithToken(string username, string refreshToken, bool requireMatrix = false)
        {
            return await LoginWithToken(username, refreshToken, string.Empty, requireMatrix);
        }

        /// <summary>
        /// Exchanges a refresh token for new tokens by POSTing grant_type refresh_token to
        /// auth/token with no auth header. An ApiException becomes an unsucceeded LoginResult. Any
        /// other exception type from ApiRemoteGet is not caught here and reaches the caller. The
        /// helper's own AccessToken and RefreshToken are not changed.
        /// </summary>
        public async Task<LoginResult> LoginWithToken(string username, string refreshToken, string sharedLinkCode, bool requireMatrix = false)
        {
            var result = new LoginResult();
            // Every request gets its own timeout source of DefaultWaitTimeMilliseconds, and an
            // expiry surfaces through the same error path as other failures.
            var cancelToken = new CancellationTokenSource(DefaultWaitTimeMilliseconds);

            // A null sharedLinkCode is sent as an empty string, so the request body carries the
            // same fields whichever overload was used.
            var loginCredentials = new LoginCredentials()
            {
                username = username,
                refresh_token = refreshToken,
                grant_type = "refresh_token",
                sharedLinkCode = sharedLinkCode ?? string.Empty
            };

            // Only a matrix request asks the server for the matrix scope. Otherwise the
            // MatrixToken in the result is left unset.
            if (requireMatrix)
            {
                loginCredentials.scope = "matrix";
            }

            // ApiUrl must already be set, because UrlUtil.Combine builds the token URL from it.
            var restRequest = new JsonWebServiceProxy.RequestDescriptor()
            {
                Url = UrlUtil.Combine(ApiUrl, "auth/token"),
                Method = JsonWebServiceProxy.RequestMethods.Post,
                BodyModel = loginCredentials
            };

            try
            {
                var response = await ApiRemoteGet<OAuthTokenResponse>(restRequest, cancelToken.Token, true);

                // Succeeded and the token fields are set only after the await returns without
                // throwing. A thrown ApiException skips all of them, so they keep their defaults
                // on failure.
                result.Succeeded = true;
                result.AccessToken = response.access_token;
                result.RefreshToken = response.refresh_token;
                if(requireMatrix)
                {
                    result.MatrixToken = response.matrix_token;
                }
                result.License = response.license;
            }
            catch (ApiException e)
            {
                // SetErrorResult(e) is what fills ErrorType and ErrorCode400Response on this fresh
                // result, so it has to run before the Code400 check below reads them.
                result.SetErrorResult(e);

                // Only 400 replies carry a JSON error body. The description from it replaces the
                // generic error message, which IsErrorFromEmailNotConfirmed compares against.
                if (result.ErrorType == ApiErrorTypes.Code400)
                {
                    try
                    {
                        var errorResponse = JsonSerializerHelper.Deserialize<LoginErrorResponse>(result.ErrorCode400Response);
                        result.SetErrorResult(e, errorResponse.Error_description);
                    }
                    catch
                    {
                        // A 400 body that is not the expected JSON is only logged. The result
                        // keeps the error the first SetErrorResult call gave it and is still
                        // returned normally.
                        Log.Error("Cannot deserialize the response from a failed login attempt. Response: '{0}'", result.ErrorCode400Response);
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Forwards with string.Empty as the shared link code.
        /// </summary>
        public async Task<LoginResult> Login(string username, string password, bool matrixLogin = false)
        {
            return await Login(username, password, string.Empty, matrixLogin);
        }

        /// <summary>
        /// Password login: POSTs grant_type password to auth/token, asking for offline_access and
        /// also matrix when matrixLogin is true. As with LoginWithToken, the tokens come back in
        /// the result only and are not stored on the helper.
        /// </summary>
        public async Task<LoginResult> Login(string username, string password, string sharedLinkCode, bool matrixLogin = false)
        {
            var result = new LoginResult();
            var cancelToken = new CancellationTokenSource(DefaultWaitTimeMilliseconds);

            var restRequest = new JsonWebServiceProxy.RequestDescriptor()
            {
                Url = UrlUtil.Combine(ApiUrl, "auth/token"),
                Method = JsonWebServiceProxy.RequestMethods.Post,
                BodyModel = new LoginCredentials()
                {
                    username = username,
                    password = password,
                    grant_type = "password",
                    scope = matrixLogin ? "offline_access matrix" : "offline_access",
                    sharedLinkCode = sharedLinkCode ?? string.Empty
                }
            };

            try
            {
                var response = await ApiRemoteGet<OAuthTokenResponse>(restRequest, cancelToken.Token, true);

                result.Succeeded = true;
                result.AccessToken = response.access_token;
                result.RefreshToken = response.refresh_token;
                // Unlike LoginWithToken, MatrixToken is copied whatever matrixLogin was. It holds
                // whatever matrix_token the reply carried, which is null when the reply omits it.
                result.MatrixToken = response.matrix_token;
                result.License = response.license;
            }
            catch (ApiException e)
            {
                result.SetErrorResult(e);

                // The 400 branch parses the OAuth error body the same way as LoginWithToken and
                // swaps in its error_description as the message.
                if (e.ErrorType == ApiErrorTypes.Code400)
                {
                    try
                    {
                        var errorResponse = JsonSerializerHelper.Deserialize<LoginErrorResponse>(result.ErrorCode400Response);
                        result.SetErrorResult(e, errorResponse.Error_description);
                    }
                    catch
                    {
                        Log.Error("Cannot deserialize the response from a failed login attempt. Response: '{0}'", result.ErrorCode400Response);
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Posts the registration model to auth/register without an auth header. ApiRemoteCall
        /// reads no reply body, so a success carries nothing but Succeeded.
        /// </summary>
        public async Task<RegisterResult> Register(ApiRegisterModel newUser)
        {
            var result = new RegisterResult();

            var cancelToken = new CancellationTokenSource(DefaultWaitTimeMilliseconds);

            var restRequest = new JsonWebServiceProxy.RequestDescriptor()
            {
                Url = UrlUtil.Combine(ApiUrl, "auth/register"),
                Method = JsonWebServiceProxy.RequestMethods.Post,
                BodyModel = newUser
            };

            try
            {
                await ApiRemoteCall(restRequest, cancelToken.Token);
                result.Succeeded = true;
            }
            catch (ApiException e)
            {
                result.SetErrorResult(e);

                if (result.ErrorType == ApiErrorTypes.Code400)
                {
                    try
                    {
                        // On a 400 reply the per-field validation messages go into
                        // ParsedErrorResponse. ErrorMessage is left as the first SetErrorResult
                        // made it, unlike the login methods, which replace it.
                        var errorResponse = JsonSerializerHelper.Deserialize<ApiRegisterErrorResponse>(result.ErrorCode400Response);
                        result.ParsedErrorResponse = errorResponse;
                    }
                    catch
                    {
                        Log.Error("Cannot deserialize the response from a failed register attempt. Response: '{0}'", result.ErrorCode400Response);
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Uses its own apiUrl argument instead of ApiUrl, so a server can be queried before it is
        /// chosen. The request has no auth header.
        /// </summary>
        public async Task<InfoResult> GetServerInfo(string apiUrl, CancellationToken token = default)
        {
            var result = new InfoResult();
            // The linked source ends the request when the caller's token fires or when
            // DefaultWaitTimeMilliseconds passes, whichever comes first.
            var cancelToken = CancellationTokenSource.CreateLinkedTokenSource(token); cancelToken.CancelAfter(DefaultWaitTimeMilliseconds);
            var restRequest = new JsonWebServiceProxy.RequestDescriptor()
            {
                Url = UrlUtil.Combine(apiUrl, "info"),
                Method = JsonWebServiceProxy.RequestMethods.Get
            };

            try
            {
                var serverInfo = await ApiRemoteGet<Info>(restRequest, cancelToken.Token);

                result.Succeeded = true;
                result.Info = serverInfo;
            }
            catch (ApiException e)
            {
                // Only ApiException becomes a failed result. Any other exception type leaves this
                // method and reaches the caller.
                result.SetErrorResult(e);
            }
            return result;
        }

        /// <summary>
        /// Lists users with the current AccessToken. The reply's items array is stored as is, so
        /// Users can be null on a successful result if the reply had no items.
        /// </summary>
        public async Task<UsersResult> ParseUserList()
        {
            var result = new UsersResult();
            var cancelToken = new CancellationTokenSource(DefaultWaitTimeMilliseconds);

            var restRequest = new JsonWebServiceProxy.RequestDescriptor()
            {
                AuthHeader = "Bearer " + AccessToken,
                Url = UrlUtil.Combine(ApiUrl, "users"),
                Method = JsonWebServiceProxy.RequestMethods.Get
            };

            try
            {
                var apiResult = await ApiRemoteGet<ApiUserContainer>(restRequest, cancelToken.Token);

                // Succeeded is set here when users are returned, as with the other result calls.
                result.Succeeded = true;
                result.Users = apiResult.items;
            }
            catch (ApiException e)
            {
                result.SetErrorResult(e);
            }
            return result;
        }

        /// <summary>
        /// Gets user from the xprogo user id
        /// </summary>
        public async Task<User> GetUser(string userId)
        {
            // Calls _restService directly rather than ApiRemoteGet, so any exception, a timeout
            // included, ends as a warning and null. Callers cannot tell a missing user from a
            // failed request.
            var cancelToken = new CancellationTokenSource(DefaultWaitTimeMilliseconds);
            try
            {
                var result = await _restService.RemoteGet<User>(new JsonWebServiceProxy.RequestDescriptor
                {
                    AuthHeader = "Bearer " + AccessToken,
                    Url = UrlUtil.Combine(ApiUrl, "users/{0}".Fmt(userId)),
                    Method = JsonWebServiceProxy.RequestMethods.Get
                }, cancelToken.Token);

                Log.Trace("GetUser Success");

                return result;
            }
            catch (Exception e)
            {
                Log.Warn("GetUser Error: {0}", e.Message);
                return null;
            }
        }

        /// <summary>
        /// Same shape as GetUser against users/{id}/profile. It returns the profile reply, or null
        /// on any exception.
        /// </summary>
        public async Task<UserProfile> GetUserProfile(string userId)
        {
            var cancelToken = new CancellationTokenSource(DefaultWaitTimeMilliseconds);

            try
            {
                var result = await _restService.RemoteGet<UserProfile>(new JsonWebServiceProxy.RequestDescriptor
                {
                    AuthHeader = "Bearer " + AccessToken,
                    Url = UrlUtil.Combine(ApiUrl, "users/{0}/profile".Fmt(userId)),
                    Method = JsonWebServiceProxy.RequestMethods.Get
                }, cancelToken.Token);

                Log.Trace("GetUserProfile Success");

                return result;
            }
            catch (Exception e)
            {
                Log.Warn("GetUserProfile Error: {0}", e.Message);
                return null;
            }
        }

        /// <summary>
        /// Fetches the registration form's field settings. Unlike most calls here, the request
        /// carries no auth header.
        /// </summary>
        public async Task<ApiProfileFieldsResult> GetRegisterFields()
        {
            var result = new ApiProfileFieldsResult();
            var cancelToken = new CancellationTokenSource(DefaultWaitTimeMilliseconds);

            try
            {
                var restRequest = new JsonWebServiceProxy.RequestDescriptor()
                {
                    Url = UrlUtil.Combine(ApiUrl, "settings/profilefields"),
                    Method = JsonWebServiceProxy.RequestMethods.Get
                };

                // The reply is a bare JSON array, read straight into ApiProfileField[] with no
                // wrapper object.
                var fields = await ApiRemoteGet<ApiProfileField[]>(restRequest, cancelToken.Token);

                result.Succeeded = true;
                result.Fields = fields;
            }
            catch (ApiException e)
            {
                result.SetErrorResult(e);
            }
            return result;
        }

        /// <summary>
        /// Validates an account with the given validation code
        /// Returns 'true' if it was successful
        /// </summary>
        public async Task<bool> ValidateAccount(string email, string validationCode)
        {
            // The email travels in the Id field of the body. True means only that RemoteCall did
            // not throw. Every exception returns false after a warning.
            var cancelToken = new CancellationTokenSource(DefaultWaitTimeMilliseconds);
            try
            {
                var updateBody = new ApiConfirmEmailRequest()
                {
                    Id = email, Code = validationCode
                };

                await _restService.RemoteCall(new JsonWebServiceProxy.RequestDescriptor
                     {
                         Url = UrlUtil.Combine(ApiUrl, "auth/confirmemail"),
                         Method = JsonWebServiceProxy.RequestMethods.Post,
                         BodyModel = updateBody
                     },
                    cancelToken.Token);

                Log.Trace("ValidateAccount Success");

                return true;
            }
            catch (Exception e)
            {
                Log.Warn("ValidateAccount Error: {0}", e.Message);
                return false;
            }
        }

        /// <summary>
        /// The email is formatted into the URL path rather than sent in a body, and the POST
        /// carries no auth header.
        /// </summary>
        public async Task<bool> ResendValidationEmail(string email)
        {
            var cancelToken = new CancellationTokenSource(DefaultWaitTimeMilliseconds);
            try
            {
                await _restService.RemoteCall(new JsonWebServiceProxy.RequestDescriptor
                     {
                         Url = UrlUtil.Combine(ApiUrl, "auth/resendconfirmation/{0}".Fmt(email)),
                         Method = JsonWebServiceProxy.RequestMethods.Post
                     },
                    cancelToken.Token);

                Log.Trace("ResendValidationEmail Success");

                return true;
            }
            catch (Exception e)
            {
                Log.Warn("ResendValidationEmail Error: {0}", e.Message);
                return false;
            }
        }
        
        public async Task<Project> ParseProjectId(string projectId, CancellationToken cancellationToken = default)
        {
            // The caller's token is linked so that either the caller or the default timeout can
            // cancel the request.
            var cancelToken = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            cancelToken.CancelAfter(DefaultWaitTimeMilliseconds);
            // The OperationCanceledException handler below has to stay above the general Exception
            // handler. C# rejects a catch clause placed after one for a base type, and that
            // handler is what lets caller cancellation escape.
            try
            {
                var result = await _restService.RemoteGet<Project>(new JsonWebServiceProxy.RequestDescriptor
                {
                    AuthHeader = "Bearer " + AccessToken,
                    Url = UrlUtil.Combine(ApiUrl, "projects/{0}".Fmt(projectId)),
                    Method = JsonWebServiceProxy.RequestMethods.Get
                }, cancelToken.Token);
                
                Log.Trace("ParseProjectId Success");

                return result;
            }
            catch (OperationCanceledException)
            {
                // Throw the cancellation if it was cancelled by the outside token, otherwise return null
                if (cancellationToken.IsCancellationRequested)
                {
                    throw;
                }
                else
                {
                    // Reached when only the internal CancelAfter fired. The timeout is logged and
                    // reported as null, like any other failure.
                    Log.Warn("ParseProjectId was cancelled");
                    return null;
                }
            }
            catch (Exception e)
            {
                Log.Warn("ParseProjectId Error: {0}", e.Message);
                return null;
            }
        }

        /// <summary>
        /// POSTs an ApiRequestRoom to rooms and returns the created room as a Room, the lowercase
        /// shape, not ApiRoom. Any exception gives null.
        /// </summary>
        public async Task<Room> CreateRoom(int projectId, string[] users, string lessonName)
        {
            var cancelToken = new CancellationTokenSource(DefaultWaitTimeMilliseconds);

            try
            {
                var bodyModel = new ApiRequestRoom()
                {
                    projectId = projectId, users = users, startingLesson = lessonName
                };

                var result = await _restService.RemoteGet<Room>(new JsonWebServiceProxy.RequestDescriptor
                {
                    AuthHeader = "Bearer " + AccessToken,
                    Url = UrlUtil.Combine(ApiUrl, "rooms"),
                    Method = JsonWebServiceProxy.RequestMethods.Post,
                    BodyModel = bodyModel
                }, cancelToken.Token);

                Log.Trace("CreateRoom Success");

                return result;
            }
            catch (Exception e)
            {
                Log.Warn("CreateRoom Error: {0}", e.Message);
                return null;
            }
        }

        /// <summary>
        /// Sends a User body with only id set. The updated room comes back as Room.
        /// </summary>
        public async Task<Room> ChangePresenter(string roomId, string userId)
        {
            var cancelToken = new CancellationTokenSource(DefaultWaitTimeMilliseconds);

            try
            {
                var bodyModel = new User()
                {
                    id = userId
                };

                var request = new JsonWebServiceProxy.RequestDescriptor()
                {
                    AuthHeader = "Bearer " + AccessToken,
                    Url = UrlUtil.Combine(ApiUrl, "rooms/{0}/presenter".Fmt(roomId)),
                    Method = JsonWebServiceProxy.RequestMethods.Post,
                    BodyModel = bodyModel
                };

                var result = await _restService.RemoteGet<PortalHelper.Room>(request, cancelToken.Token);

                return result;
            }
            catch (JsonWebServiceException e)
            {
                // A JsonWebServiceException is logged with its status code and response body, and
                // anything else with its message only. Both return null. The log lines carry the
                // label CheckIfPresenterCanBeChanged, so that is the name to search for.
                Log.Warn("CheckIfPresenterCanBeChanged Error: ({0}) {1}", e.ErrorCode, e.Response);
                return null;
            }
            catch (Exception e)
            {
                Log.Warn("CheckIfPresenterCanBeChanged Error: {0}", e.Message);
                return null;
            }
        }

        /// <summary>
        /// The body carries both the user name and the id. The path is joined by plain
        /// concatenation into the same rooms/{id}/users shape the other room calls format.
        /// </summary>
        public async Task<Room> AddUserToRoom(string roomId, string userName, string userId)
        {
            var cancelToken = new CancellationTokenSource(DefaultWaitTimeMilliseconds);

            try
            {
                var bodyModel = new User()
                {
                    username = userName, id = userId
                };

                var result = await _restService.RemoteGet<Room>(new JsonWebServiceProxy.RequestDescriptor
                {
                    AuthHeader = "Bearer " + AccessToken,
                    Url = UrlUtil.Combine(ApiUrl, "rooms/" + roomId + "/users"),
                    Method = JsonWebServiceProxy.RequestMethods.Post,
                    BodyModel = bodyModel
                }, cancelToken.Token);

                Log.Trace("AddUserToRoom Success");

                return result;
            }
            catch (Exception e)
            {
                Log.Warn("AddUserToRoom Error: {0}", e.Message);
                return null;
            }
        }

        /// <summary>
        /// DELETE rooms/{roomId}/users/{userId}, whose reply is read back as the updated Room. Null
        /// on any exception.
        /// </summary>
        public async Task<Room> RemoveUserFromRoom(string roomId, string userId)
        {
            var cancelToken = new CancellationTokenSource(DefaultWaitTimeMilliseconds);

            try
            {
                var result = await _restService.RemoteGet<Room>(new JsonWebServiceProxy.RequestDescriptor
                {
                    AuthHeader = "Bearer " + AccessToken,
                    Url = UrlUtil.Combine(ApiUrl, "rooms/{0}/users/{1}".Fmt(roomId, userId)),
                    Method = JsonWebServiceProxy.RequestMethods.Delete
                }, cancelToken.Token);

                Log.Trace("RemoveUserFromRoom Success");

                return result;
            }
            catch (Exception e)
            {
                Log.Warn("RemoveUserFromRoom Error: {0}", e.Message);
                return null;
            }
        }

        /// <summary>
        /// Reads projects/{id}/users as a bare string array. Null on any exception.
        /// </summary>
        public async Task<string[]> ParseProjectUsers(string projectId)
        {
            var cancelToken = new CancellationTokenSource(DefaultWaitTimeMilliseconds);

            try
            {
                var result = await _restService.RemoteGet<string[]>(new JsonWebServiceProxy.RequestDescriptor
                {
                    AuthHeader = "Bearer " + AccessToken,
                    Url = UrlUtil.Combine(ApiUrl, "projects/{0}/users".Fmt(projectId)),
                    Method = JsonWebServiceProxy.RequestMethods.Get
                }, cancelToken.Token);

                Log.Trace("ParseProjectUsers Success");

                return result;
            }
            catch (Exception e)
            {
                Log.Warn("ParseProjectUsers Error: {0}", e.Message);
                return null;
            }
        }

        /// <summary>
        /// Lists the projects visible to the current AccessToken, taken from the items wrapper of
        /// the reply.
        /// </summary>
        public async Task<List<Project>> ParseUsersProjects()
        {
            var cancelToken = new CancellationTokenSource(DefaultWaitTimeMilliseconds);

            try
            {
                var result = await _restService.RemoteGet<ApiProjectContainer>(new JsonWebServiceProxy.RequestDescriptor
                {
                    AuthHeader = "Bearer " + AccessToken,
                    Url = UrlUtil.Combine(ApiUrl, "projects"),
                    Method = JsonWebServiceProxy.RequestMethods.Get
                }, cancelToken.Token);

                Log.Trace("ParseUsersProjects Success");

                // ToList gives callers their own list. An error, including a missing items array,
                // returns null.
                return result.items.ToList();
            }
            catch (Exception e)
            {
                Log.Warn("ParseUsersProjects Error: {0}", e.Message);
                return null;
            }
        }

        /// <summary>
        /// jobType is interpolated by its enum name, so JobType.Custom requests
        /// projects/publishes/Custom/latest. The CanEdit flag of the reply is dropped.
        /// </summary>
        public async Task<ProjectAndPublish[]> GetUserProjectsAndPublishes(JobType jobType)
        {
            var cancelToken = new CancellationTokenSource(DefaultWaitTimeMilliseconds);

            try
            {
                var result = await _restService.RemoteGet<ApiProjectsAndPublishes>(new JsonWebServiceProxy.RequestDescriptor
                {
                    AuthHeader = "Bearer " + AccessToken,
                    Url = UrlUtil.Combine(ApiUrl, $"projects/publishes/{jobType}/latest"),
                    Method = JsonWebServiceProxy.RequestMethods.Get
                }, cancelToken.Token);

                Log.Trace("GetUserProjectsAndPublishes Success");
                // Null when the reply has no body or no Items.
                return result?.Items;
            }
            catch (Exception e)
            {
                Log.Warn($"GetUserProjectsAndPublishes Error: {e.Message}");
                return null;
            }
        }

        /// <summary>
        /// One GET of rooms/{roomId} per call, with any repetition left to the caller. The ApiRoom
        /// reply carries the game and voice server addresses and ports.
        /// </summary>
        public async Task<ApiRoom> PollMultiplayerServer(string roomId)
        {
            var cancelToken = new CancellationTokenSource(DefaultWaitTimeMilliseconds);

            try
            {
                var result = await _restService.RemoteGet<ApiRoom>(new JsonWebServiceProxy.RequestDescriptor
                {
                    AuthHeader = "Bearer " + AccessToken,
                    Url = UrlUtil.Combine(ApiUrl, "rooms/{0}".Fmt(roomId)),
                    Method = JsonWebServiceProxy.RequestMethods.Get
                }, cancelToken.Token);

                Log.Trace("PollMultiplayerServer Success");

                return result;
            }
            catch (Exception e)
            {
                Log.Warn("PollMultiplayerServer Error: {0}", e.Message);
                return null;
            }
        }
        
        /// <summary>
        /// Links the caller's token with a timeout source, so the request ends on whichever fires
        /// first. Both cases are caught below and return null, unlike ParseProjectId, which
        /// rethrows caller cancellation.
        /// </summary>
        public async Task<Project> PollOnlineProject(string projectId, CancellationToken cancelToken = default)
        {
            var tokenSource = new CancellationTokenSource(DefaultWaitTimeMilliseconds);
            var cancelTokenSource = CancellationTokenSource.CreateLinkedTokenSource(cancelToken, tokenSource.Token);

            try
            {
                // Same endpoint and reply type as ParseProjectId. Only the cancellation handling
                // differs.
                var result = await _restService.RemoteGet<Project>(new JsonWebServiceProxy.RequestDescriptor
                {
                    AuthHeader = "Bearer " + AccessToken,
                    Url = UrlUtil.Combine(ApiUrl, "projects/{0}".Fmt(projectId)),
                    Method = JsonWebServiceProxy.RequestMethods.Get
                }, cancelTokenSource.Token);

                Log.Trace("PollOnlineProject Success");

                return result;
            }
            catch (Exception e)
            {
                Log.Warn("PollOnlineProject Error: {0}", e.Message);
                return null;
            }
        }

        /// <summary>
        /// Returns no result and swallows every exception after a warning. Callers can only tell
        /// whether the upgrade happened by reading AccessToken afterwards.
        /// </summary>
        public async Task UpdateTokenWithSharedLink(string[] sharedLinks)
        {
            var cancelToken = new CancellationTokenSource(DefaultWaitTimeMilliseconds);

            try
            {
                var restRequest = new JsonWebServiceProxy.RequestDescriptor
                {
                    AuthHeader = "Bearer " + AccessToken,
                    Url = UrlUtil.Combine(ApiUrl, "auth/token/upgrade"),
                    Method = JsonWebServiceProxy.RequestMethods.Post,
                    BodyModel = new TokenUpgradeRequest
                    {
                        taskSharedLinkCodes = sharedLinks
                    }
                };

                // ApiRemoteGet is called here without the extra true argument that the login token
                // requests pass.
                var response = await ApiRemoteGet<OAuthTokenResponse>(restRequest, cancelToken.Token);

                Log.Trace("UpdateTokenWithSharedLink Success");

                // Tokens are replaced and persisted only when the server issued different ones.
                // This avoids rewriting saved settings on every call.
                if (AccessToken != response.access_token || RefreshToken != response.refresh_token)
                {
                    Log.Info("Tokens updated with new shared links");
                    AccessToken = response.access_token;
                    RefreshToken = response.refresh_token;
                    // Saving here writes UserId, RefreshToken and RevokableSessionId together, so
                    // those must already be current before this call.
                    SaveAccountDetails();
                }
            }
            catch (Exception e)
            {
                Log.Warn("UpdateTokenWithSharedLink Error: {0}", e.Message);
            }
        }

        /// <summary>
        /// Uploads one file as a multipart POST to projects/{repoId}/files, with folderName carried
        /// in the ProjectAddFileModel body next to the file.
        /// </summary>
        public async Task<ProjectFile> AddFileToProject(string repoId, string folderName, string fileName, byte[] fileContents)
        {
            var cancelToken = new CancellationTokenSource(DefaultWaitTimeMilliseconds);

            try
            {
                var restRequest = new JsonWebServiceProxy.RequestDescriptor
                {
                    AuthHeader = "Bearer " + AccessToken,
                    Url = UrlUtil.Combine(ApiUrl, "projects/{0}/files".Fmt(repoId)),
                    Method = JsonWebServiceProxy.RequestMethods.Post,
                    BodyModel = new ProjectAddFileModel
                    {
                        ProjectDirectory = folderName
                    }
                };

                // The file goes as multipart field "File" next to the ProjectDirectory model. Only
                // the first returned entry is passed back, and null when the server returns none.
                restRequest.AddFile("File", fileContents, fileName, null);

                // The reply is read as an array of ProjectFile entries, one per stored asset.
                var result = await _restService.RemoteGet<ProjectFile[]>(restRequest, cancelToken.Token);

                Log.Trace($"AddFileToProject Success");

                if (result != null && result.Length > 0)
                {
                    return result[0];
                }

                return null;
            }
            catch (Exception e)
            {
                Log.Error("AddFileToProject Error: {0}", e.Message, e);
                return null;
            }
        }

        /// <summary>
        /// Commits one file through projects/{repoId}/commits. The bytes go as multipart field
        /// "files", and the path, branch and message as key values. Its log lines reuse the
        /// AddFileToProject label.
        /// </summary>
        public async Task<bool> AddFileToProjectWithContentsApi(string repoId, string branch, string commitMessage, string folderName, string fileName, byte[] fileContents)
        {
            var cancelToken = new CancellationTokenSource(DefaultWaitTimeMilliseconds);

            try
            {
                var restRequest = new JsonWebServiceProxy.RequestDescriptor
                {
                    AuthHeader = "Bearer " + AccessToken,
                    Url = UrlUtil.Combine(ApiUrl, "projects/{0}/commits".Fmt(repoId)),
                    Method = JsonWebServiceProxy.RequestMethods.Post,
                    BodyModel = new ProjectAddFileModel
                    {
                        ProjectDirectory = folderName
                    }
                };

                restRequest.AddFile("files", fileContents, fileName, null);
                // The commit path is the folder and file name joined and forced to forward
                // slashes. "Assets\Sub" and "a.txt" give "Assets/Sub/a.txt" whatever the local
                // separator is.
                restRequest.AddKeyValue("filePaths", PathUtil.NormalizeDirectorySeparators(PathUtil.Combine(folderName, fileName), '/'));
                restRequest.AddKeyValue("branch", branch);
                restRequest.AddKeyValue("message", commitMessage);

                var result = await _restService.RemoteGet<GitShaId>(restRequest, cancelToken.Token);

                Log.Trace($"AddFileToProject Success");

                // Success is judged only by the presence of a commit reply. Any exception,
                // including a timeout, returns false.
                return result != null;
            }
            catch (Exception e)
            {
                Log.Error("AddFileToProject Error: {0}", e.Message, e);
                return false;
            }
        }
        
        /// <summary>
        /// Returns the full metadata entries from projects/{repoId}/contents, not just names. Null
        /// on any exception.
        /// </summary>
        public async Task<ProjectFileMeta[]> GetProjectFileNames(string repoId)
        {
            var cancelToken = new CancellationTokenSource(DefaultWaitTimeMilliseconds);

            try
            {
                var restRequest = new JsonWebServiceProxy.RequestDescriptor
                {
                    AuthHeader = "Bearer " + AccessToken,
                    Url = UrlUtil.Combine(ApiUrl, "projects/{0}/contents".Fmt(repoId)),
                    Method = JsonWebServiceProxy.RequestMethods.Get
                };

                var result = await _restService.RemoteGet<ProjectFileMeta[]>(restRequest, cancelToken.Token);

                Log.Trace($"GetProjectFileNames Success");
                return result;
            }
            catch (Exception e)
            {
                Log.Error("GetProjectFileNames Error: {0}", e.Message, e);
                return null;
            }
        }

        // Get a list of room invitation 
        public async Task<List<Notification>> PollInvitedRooms(bool? isNotificationRead = null)
        {
            // One request fetches every notification, and the filtering happens on the client.
            // Each call costs a full list download whatever isNotificationRead is.
            var cancelToken = new CancellationTokenSource(DefaultWaitTimeMilliseconds);
            try
            {
                // All includes read and unread notifications
                var notifications = await _restService.RemoteGet<ApiNotificationContainer>(new JsonWebServiceProxy.RequestDescriptor
                {
                    AuthHeader = "Bearer " + AccessToken,
                    Url = UrlUtil.Combine(ApiUrl, "notifications"),
                    Method = JsonWebServiceProxy.RequestMethods.Get
                }, cancelToken.Token);
                Log.Trace("PollInvitedRooms Success");
                
                // Filter to only include room Invites
                var roomInvites = new List<Notification>();
                // Notifications of every type and read state come back. Only room invites
                // addressed to the current UserId are kept.
                foreach (var notification in notifications.items)
                {
                    if (notification.type == NotificationValue.RoomInvite)
                    {
                        if (notification.userId == UserId)
                        {
                            // Null means both read and unread invites are kept. True or false
                            // keeps only invites whose read flag equals the value.
                            if (isNotificationRead.HasValue)
                            {
                                if (notification.read == isNotificationRead.Value) 
                                {
                                    roomInvites.Add(notification);
                                }
                            }
                            else //just include all room invitations
                            {
                                roomInvites.Add(notification);
                            }
                        }
                    };
                }
                
                // An empty list means the request worked but no invite matched, and null means the
                // request failed. A reply with no items array also gives null, because the foreach
                // throws and the catch takes over.
                return roomInvites;
            }
            catch (Exception e)
            {
                Log.Warn("PollInvitedRooms Error: {0}", e.Message);
                return null;
            }
        }

        // set notification as read
        public async Task PollNotificationRead(string notificationId)
        {
            // Failures are only logged. The returned Task completes normally either way, so the
            // caller gets no sign that the flag was not set.
            var cancelToken = new CancellationTokenSource(DefaultWaitTimeMilliseconds);
            try
            {
                // The body is the bare value true, which the server reads as the new read flag.
                await _restService.RemotePut(new JsonWebServiceProxy.RequestDescriptor
                {
                    AuthHeader = "Bearer " + AccessToken,
                    Url = UrlUtil.Combine(ApiUrl, "notifications/{0}/read".Fmt(notificationId)),
                    Method = JsonWebServiceProxy.RequestMethods.Put,
                    BodyModel = true // read parameter
                }, cancelToken.Token);
                Log.Trace("PollNotificationRead Success");
            }
            catch (Exception e)
            {
                Log.Warn("PollNotificationRead Error: {0}", e.Message);
            }
        }

        /// <summary>
        /// Sent without an auth header, with the email wrapped in an ApiForgotPasswordModel body.
        /// </summary>
        public async Task SendForgotPasswordEmail(string email)
        {
            var forgotPasswordModel = new ApiForgotPasswordModel()
            {
                Email = email
            };
            var cancelToken = new CancellationTokenSource(DefaultWaitTimeMilliseconds);
            // Not wrapped in try/catch, so network errors and timeouts reach the caller as
            // exceptions.
            await _restService.RemotePut(new JsonWebServiceProxy.RequestDescriptor
            {
                Url = UrlUtil.Combine(ApiUrl, "auth/forgotpassword"),
                Method = JsonWebServiceProxy.RequestMethods.Post,
                BodyModel = forgotPasswordModel
            }, cancelToken.Token);
        }

        /// <summary>
        /// Same DELETE path as RemoveUserFromRoom, but the reply is read as ApiRoom and both
        /// outcomes are logged at Info level rather than Trace or Warn.
        /// </summary>
        public async Task<ApiRoom> RemoveSelfFromRoom(string roomId, string userId)
        {
            var cancelToken = new CancellationTokenSource(DefaultWaitTimeMilliseconds);
            try
            {
                var result = await _restService.RemoteGet<ApiRoom>(new JsonWebServiceProxy.RequestDescriptor
                {
                    AuthHeader = "Bearer " + AccessToken,
                    Url = UrlUtil.Combine(ApiUrl, $"rooms/{roomId}/users/{userId}"),
                    Method = JsonWebServiceProxy.RequestMethods.Delete,
                }, cancelToken.Token);
                Log.Info("Poll Server Success (DELETE rooms/[roomId]/users/[UserId])");
                return result;
            }
            catch (Exception e)
            {
                Log.Info("Poll Server Error (DELETE rooms/[roomId]/users/[UserId]) '{0}'", e.Message);
                return null;
            }
        }
        /// <summary>
        /// DELETE rooms/{roomId}, with the reply read as the deleted ApiRoom. Null on any
        /// exception.
        /// </summary>
        public async Task<ApiRoom> DeleteMultiplayerRoom(string roomId)
        {
            var cancelToken = new CancellationTokenSource(DefaultWaitTimeMilliseconds);
            try
            {
                var result = await _restService.RemoteGet<ApiRoom>(new JsonWebServiceProxy.RequestDescriptor
                {
                    AuthHeader = "Bearer " + AccessToken,
                    Url = UrlUtil.Combine(ApiUrl, "rooms/{0}".Fmt(roomId)),
                    Method = JsonWebServiceProxy.RequestMethods.Delete,
                }, cancelToken.Token);
                Log.Trace("DeleteMultiplayerRoom Success");

                return result;
            }
            catch (Exception e)
            {
                Log.Warn("DeleteMultiplayerRoom Error: {0}", e.Message);
                return null;
            }
        }

        /// <summary>
        /// Its log lines use the PollAllRooms label. Null on any exception.
        /// </summary>
        public async Task<Rooms> GetAllRooms()
        {
            var cancelToken = new CancellationTokenSource(DefaultWaitTimeMilliseconds);
            try
            {
                var rooms = await _restService.RemoteGet<Rooms>(new JsonWebServiceProxy.RequestDescriptor
                {
                    AuthHeader = "Bearer " + AccessToken,
                    Url = UrlUtil.Combine(ApiUrl, "rooms"),
                    Method = JsonWebServiceProxy.RequestMethods.Get
                }, cancelToken.Token);
                Log.Trace("PollAllRooms Success");

                return rooms;
            }
            catch (Exception e)
            {
                Log.Warn("PollAllRooms Error: {0}", e.Message);
                return null;
            }
        }
        
        /// <summary>
        /// Keeps only rooms whose creator is the current user. Null passes through when the room
        /// list could not be fetched.
        /// </summary>
        public async Task<IEnumerable<ApiRoom>> GetAllHostedRooms()
        {
            // If the fetch succeeded but items is null, Where throws ArgumentNullException
            // immediately. That happens outside any try, so the exception reaches the caller.
            var rooms = await GetAllRooms();

            if (rooms == null)
            {
                return null;
            }

            // The filter is deferred, so UserId is read when the sequence is enumerated, not when
            // this method returns.
            return rooms.items.Where((room) =>
            {
                return room.CreatorId == UserId;
            });
        }

        /// <summary>
        /// Null on any exception, so an unknown link code and a network failure look the same to
        /// the caller.
        /// </summary>
        public async Task<SharedLinkInformation> GetSharedLinkInformation(string linkCode, string token)
        {
            var cancelToken = new CancellationTokenSource(DefaultWaitTimeMilliseconds);

            try
            {
                // Uses the token passed in rather than AccessToken, so this works before a login
                // has stored one.
                var restRequest = new JsonWebServiceProxy.RequestDescriptor
                {
                    AuthHeader = "Bearer " + token,
                    Url = UrlUtil.Combine(ApiUrl, $"sharedlinks/{linkCode}"),
                    Method = JsonWebServiceProxy.RequestMethods.Get,
                    BodyModel = null,
                    QueryModel = null
                };

                var result = await _restService.RemoteGet<SharedLinkInformation>(restRequest, cancelToken.Token);

                Log.Trace("GetSharedLinkInformation Success");

                return result;
            }
            catch (Exception e)
            {
                Log.Warn("GetSharedLinkInformation Error: {0}", e.Message);
                return null;
            }
        }

        /// <summary>
        /// The credentials go as QueryModel rather than as a body, with grant_type password and
        /// only the link code set. The returned tokens are handed back without being stored on the
        /// helper, or null on any exception.
        /// </summary>
        public async Task<OAuthTokenResponse> GetAuthTokenFromSharedLink(string linkCode)
        {
            var cancelToken = new CancellationTokenSource(DefaultWaitTimeMilliseconds);

            try
            {
                var credentials = new LoginCredentials()
                {
                    sharedLinkCode = linkCode,
                    grant_type = "password"
                };

                var restRequest = new JsonWebServiceProxy.RequestDescriptor()
                {
                    Url = UrlUtil.Combine(ApiUrl, "auth/token"),
                    Method = JsonWebServiceProxy.RequestMethods.Post,
                    QueryModel = credentials
                };

                // Passes the same extra flag as the login token requests, so this reply is treated
                // the same way as a login response.
                var result = await _restService.RemoteGet<OAuthTokenResponse>(restRequest, cancelToken.Token, true);

                Log.Trace("GetSharedLinkToken Success");

                return result;
            }
            catch (Exception e)
            {
                Log.Warn("GetSharedLinkToken Error: {0}", e.Message);
                return null;
            }
        }

        /// <summary>
        /// The token is passed in so the user can be looked up with a token that is not yet the
        /// helper's own, for example one from a shared link.
        /// </summary>
        public async Task<User> GetCurrentUser(string token, CancellationToken cancellationToken = default)
        {
            // The caller's token is linked with the timeout. Here caller cancellation is caught
            // with every other exception and returns null, unlike ParseProjectId, which rethrows
            // it.
            var cancelToken = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken); cancelToken.CancelAfter(DefaultWaitTimeMilliseconds);
            try
            {
                var request = new JsonWebServiceProxy.RequestDescriptor()
                {
                    AuthHeader = "Bearer " + token,
                    Url = UrlUtil.Combine(ApiUrl, "users/current"),
                    Method = JsonWebServiceProxy.RequestMethods.Get
                };

                var result = await _restService.RemoteGet<User>(request, cancelToken.Token);

                Log.Trace("GetCurrentUser Success");

                return result;
            }
            catch (Exception e)
            {
                Log.Warn("GetCurrentUser Error: {0}", e.Message);
                return null;
            }
        }

        public Task<PublishResult> PostPublish(string projectId, CancellationToken token)
        {
            // int.Parse throws for a non-numeric project id before any request is made. That
            // exception is not turned into a failed result.
            return PostPublish(int.Parse(projectId), token);
        }

        /// <summary>
        /// Starts an XplorerPublish job with empty file and output lists. Failures come back as an
        /// unsucceeded result rather than an exception, except for non-API errors.
        /// </summary>
        public async Task<PublishResult> PostPublish(int projectId, CancellationToken token)
        {
            // The caller's token is the only cancellation. No DefaultWaitTimeMilliseconds source
            // is created for this overload.
            var result = new PublishResult();

            var restRequest = new JsonWebServiceProxy.RequestDescriptor
            {
                AuthHeader = "Bearer " + AccessToken,
                Url = UrlUtil.Combine(ApiUrl, "publishes"),
                Method = JsonWebServiceProxy.RequestMethods.Post,
                BodyModel = new ApiRequestPublish
                {
                    projectId = projectId,
                    jobType = nameof(JobType.XplorerPublish),
                    includedFiles = new string[] { },
                    includedOutputs = new string[] { }
                }
            };

            try
            {
                // Publish is assigned before Succeeded, so a thrown ApiException leaves both
                // unset.
                result.Publish = await ApiRemoteGet<Publish>(restRequest, token);
                result.Succeeded = true;
            }
            catch (ApiException e)
            {
                result.SetErrorResult(e);
            }

            return result;
        }

        /// <summary>
        /// Starts a Custom job restricted to the given files and outputs. Any error returns null.
        /// </summary>
        public async Task<Publish> PostPublish(
            int projectId, string[] includedFiles, string[] includedOutputs, CancellationToken token)
        {
            // Only the caller's token bounds this request. Unlike the int-only overload, failures
            // become null rather than an unsucceeded PublishResult, and PublishProject checks for
            // that null.
            try
            {
                return await _restService.RemoteGet<Publish>(new JsonWebServiceProxy.RequestDescriptor
                {
                    AuthHeader = "Bearer " + AccessToken,
                    Url = UrlUtil.Combine(ApiUrl, "publishes"),
                    Method = JsonWebServiceProxy.RequestMethods.Post,
                    BodyModel = new ApiRequestPublish
                    {
                        projectId = projectId,
                        jobType = nameof(JobType.Custom),
                        includedFiles = includedFiles,
                        includedOutputs = includedOutputs
                    }
                }, token);
            }
            catch (Exception e)
            {
                Log.Warn("PostPublish Error: {0}", e.Message);
                return null;
            }
        }

        /// <summary>
        /// The log comes back as raw text. Only the caller's token can end the request, and any
        /// exception gives null.
        /// </summary>
        public async Task<string> GetPublishLog(string publishId, CancellationToken token)
        {
            try
            {
                return await _restService.RemoteGetString(new JsonWebServiceProxy.RequestDescriptor
                {
                    AuthHeader = "Bearer " + AccessToken,
                    Url = UrlUtil.Combine(ApiUrl, "publishes/{0}/log".Fmt(publishId)),
                    Method = JsonWebServiceProxy.RequestMethods.Get
                }, token);
            }
            catch (Exception e)
            {
                Log.Warn("GetPublishLog Error: {0}", e.Message);
                return null;
            }
        }

        /// <summary>
        /// string.Replace swaps every occurrence of the letters "api" in ApiUrl, not just the last
        /// segment. An ApiUrl ending in "/api" with publishId "42" gives the same base ending in
        /// "/publish/pipelinelog?publishId=42". No request is made.
        /// </summary>
        public string GetPublishLogLink(string publishId)
        {
            return ApiUrl.Replace("api", "publish/pipelinelog?publishId=" + publishId);
        }

        /// <summary>
        /// PublishProject calls this once per status poll. Only the caller's token ends the
        /// request.
        /// </summary>
        public async Task<PublishResult> GetPublish(string publishId, CancellationToken token)
        {
            var result = new PublishResult();

            var restRequest = new JsonWebServiceProxy.RequestDescriptor
            {
                AuthHeader = "Bearer " + AccessToken,
                Url = UrlUtil.Combine(ApiUrl, "publishes/{0}".Fmt(publishId)),
                Method = JsonWebServiceProxy.RequestMethods.Get
            };

            try
            {
                result.Publish = await ApiRemoteGet<Publish>(restRequest, token);
                result.Succeeded = true;
            }
            catch (ApiException e)
            {
                result.SetErrorResult(e);
            }

            return result;
        }

        /// <summary>
        /// The first argument fills the publishes/{0} segment of the URL. The whole file comes back
        /// as one byte array in memory, whereas StreamPublishedFile writes to disk.
        /// </summary>
        public async Task<byte[]> GetPublishFileBytes(string projectId, string filePath)
        {
            var cancelToken = new CancellationTokenSource(DefaultWaitTimeMilliseconds);

            try
            {
                var result = await _restService.RemoteGetBytes(new JsonWebServiceProxy.RequestDescriptor
                {
                    AuthHeader = "Bearer " + AccessToken,
                    Url = UrlUtil.Combine(ApiUrl, "publishes/{0}/files/{1}".Fmt(projectId, filePath)),
                    Method = JsonWebServiceProxy.RequestMethods.Get
                }, cancelToken.Token);

                return result;
            }
            catch (Exception e)
            {
                Log.Warn("GetPublishFileBytes Error: {0}", e.Message);
                return null;
            }
        }

        /// <summary>
        /// The path is joined by concatenation as
        /// publishes/{publishId}/{platform}/{language}/manifest. Only the caller's token bounds the
        /// request, and only ApiException is turned into a failed result.
        /// </summary>
        public async Task<FileManifestResult> GetPublishFileManifest(
            string publishId, string platform, string language, CancellationToken token)
        {
            var result = new FileManifestResult();

            var restRequest = new JsonWebServiceProxy.RequestDescriptor
            {
                AuthHeader = "Bearer " + AccessToken,
                Url = UrlUtil.Combine(ApiUrl, "publishes/" + publishId + "/" + platform + "/" + language + "/manifest"),
                Method = JsonWebServiceProxy.RequestMethods.Get
            };

            try
            {
                // The manifest is returned as raw XML text. Parsing is left to the caller.
                string xmlResult = await _restService.RemoteGetString(restRequest, token);
                result.FileManifest = xmlResult;
                result.Succeeded = true;
            }
            catch (ApiException e)
            {
                result.SetErrorResult(e);
            }

            return result;
        }

        /// <summary>
        /// Same path scheme as the manifest but ending in productionhashes.xml. The XML text is
        /// stored unparsed in PathHashLookupString.
        /// </summary>
        public async Task<ProductionHashesResult> GetProductionHashes(
        string publishId, string platform, string language, CancellationToken token)
        {
            var result = new ProductionHashesResult();

            var restRequest = new JsonWebServiceProxy.RequestDescriptor
            {
                AuthHeader = "Bearer " + AccessToken,
                Url = UrlUtil.Combine(ApiUrl, "publishes/" + publishId + "/" + platform + "/" + language + "/productionhashes.xml"),
                Method = JsonWebServiceProxy.RequestMethods.Get
            };

            try
            {
                string xmlResult = await _restService.RemoteGetString(restRequest, token);
                result.PathHashLookupString = xmlResult;
                result.Succeeded = true;
            }
            catch (ApiException e)
            {
                result.SetErrorResult(e);
            }

            return result;
        }

        /// <summary>
        /// Reads lessonmanifest.xml from the project's own files, not from a publish. The text is
        /// stored unparsed.
        /// </summary>
        public async Task<LessonsManifestResult> GetProjectLessonsManifest(int projectId, CancellationToken token)
        {
            var result = new LessonsManifestResult();

            var restRequest = new JsonWebServiceProxy.RequestDescriptor
            {
                AuthHeader = "Bearer " + AccessToken,
                Url = UrlUtil.Combine(ApiUrl, "projects/{0}/files/lessonmanifest.xml".Fmt(projectId)),
                Method = JsonWebServiceProxy.RequestMethods.Get
            };

            try
            {
                string xmlResult = await _restService.RemoteGetString(restRequest, token);
                result.FileManifest = xmlResult;
                result.Succeeded = true;
            }
            catch (ApiException e)
            {
                result.SetErrorResult(e);
            }

            return result;
        }

        /// <summary>
        /// POSTs a profile whose only set field is name to users/{UserId}/profile, so UserId must
        /// already hold the current user. Returns the updated profile, or null on any exception.
        /// </summary>
        public async Task<UserProfile> SetUsername(string name)
        {
            var cancelToken = new CancellationTokenSource(DefaultWaitTimeMilliseconds);
            try
            {
                var result = await _restService.RemoteGet<UserProfile>(new JsonWebServiceProxy.RequestDescriptor
                {
                    AuthHeader = "Bearer " + AccessToken,
                    Url = UrlUtil.Combine(ApiUrl, "users/{0}/profile".Fmt(UserId)),
                    Method = JsonWebServiceProxy.RequestMethods.Post,
                    BodyModel = new UserProfile
                    {
                        name = name,
                    },
                }, cancelToken.Token);

                Log.Trace("SetUsername Success");

                return result;
            }
            catch (Exception e)
            {
                Log.Warn("SetUsername Error: {0}", e.Message);
                return null;
            }
        }

        public async Task<UserProfile> SetAvatarSettings(UserProfile.AvatarColors colors, UserProfile.AvatarNames name)
        {
            var cancelToken = new CancellationTokenSource(DefaultWaitTimeMilliseconds);
            try
            {
                // The body gets the five colour strings and the avatar name from the two calls
                // below. Its id and name stay null.
                var profile = new UserProfile();
                profile.SetAvatarColors(colors);
                profile.SetAvatarName(name);

                var result = await _restService.RemoteGet<UserProfile>(new JsonWebServiceProxy.RequestDescriptor
                {
                    AuthHeader = "Bearer " + AccessToken,
                    Url = UrlUtil.Combine(ApiUrl, "users/{0}/profile".Fmt(UserId)),
                    Method = JsonWebServiceProxy.RequestMethods.Post,
                    BodyModel = profile,
                }, cancelToken.Token);

                Log.Trace("SetAvatarSettings Success");

                return result;
            }
            catch (Exception e)
            {
                Log.Warn("SetAvatarSettings Error: {0}", e.Message);
                return null;
            }
        }

        /// <summary>
        /// No body is sent. True means only that the request did not throw.
        /// </summary>
        public async Task<bool> RequestAccountDeletion()
        {
            var cancelToken = new CancellationTokenSource(DefaultWaitTimeMilliseconds);
            try
            {
                await _restService.RemoteCall(new JsonWebServiceProxy.RequestDescriptor
                {
                    AuthHeader = "Bearer " + AccessToken,
                    Url = UrlUtil.Combine(ApiUrl, "users/requestdelete"),
                    Method = JsonWebServiceProxy.RequestMethods.Post,
                }, cancelToken.Token);
                Log.Trace("RequestAccountDeletion Success");

                return true;
            }
            catch (Exception e)
            {
                Log.Warn("RequestAccountDeletion Error: {0}", e.Message);
                return false;
            }
        }

        /// <summary>
        /// Uses the helper's ApiUrl.
        /// </summary>
        public async Task<VersionResult> GetProductVersion(string productName)
        {
            return await GetProductVersion(ApiUrl, productName);
        }

        /// <summary>
        /// Fetches release/latest from the given apiUrl but still with the helper's AccessToken.
        /// Only ApiException is caught, so a reply whose products array is null throws a
        /// NullReferenceException in the loop that reaches the caller.
        /// </summary>
        public async Task<VersionResult> GetProductVersion(string apiUrl, string productName)
        {
            var result = new VersionResult();
            var cancelToken = new CancellationTokenSource(DefaultWaitTimeMilliseconds);

            var restRequest = new JsonWebServiceProxy.RequestDescriptor()
            {
                AuthHeader = "Bearer " + AccessToken,
                Url = UrlUtil.Combine(apiUrl, "release/latest"),
                Method = JsonWebServiceProxy.RequestMethods.Get
            };

            try
            {
                var apiProducts = await ApiRemoteGetString(restRequest, cancelToken.Token);
                // The release endpoint answers with a bare JSON array, so it is wrapped as the
                // "products" member for deserialization into ApiProducts. A reply "[{...},{...}]"
                // becomes "{products:[{...},{...}]}".
                apiProducts = "{products:" + apiProducts + "}";

                var versions = JsonSerializerHelper.Deserialize<ApiProducts>(apiProducts);

                // If no product has a matching name, the call still counts as succeeded but
                // Release and Url stay unset, so callers must check Release rather than Succeeded
                // alone.
                for (int i = 0; i < versions.products.Length; ++i)
                {
                    if (versions.products[i].name == productName)
                    {
                        var apiProduct = versions.products[i];
                        // The version parts arrive as strings and are parsed with int.Parse. A
                        // non-numeric part throws a FormatException, which the ApiException
                        // handler below does not catch. For example, major "2", minor "5", patch
                        // "0" and buildNumber "117" give a release of 2.5.0 build 117.
                        result.Release = new BuildVersionInfo(apiProduct.name, int.Parse(apiProduct.major), int.Parse(apiProduct.minor), int.Parse(apiProduct.patch), int.Parse(apiProduct.buildNumber), "", "");
                        result.Url = apiProduct.url;
                        break;
                    }
                }

                result.Succeeded = true;
            }
            catch (ApiException e)
            {
                result.SetErrorResult(e);
            }
            return result;
        }

        /// <summary>
        /// Uses the given apiUrl and token instead of the helper's own, so a licence can be granted
        /// against another server or session.
        /// </summary>
        public async Task<GrantResponse> LicensesGrant(
            MelleVoProduct product, string machineKeyId, string apiUrl, 
            string userId, string token, string projectId, bool offline, DateTime licenseExpiration)
        {
            var cancelToken = new CancellationTokenSource(DefaultWaitTimeMilliseconds);

            try
            {
                string productName;
                // Both listed product values are sent as the same product name. Any other value is
                // sent as "Unknown", so a new product must be added here to be granted under its
                // own name.
                switch(product)
                {
                    case MelleVoProduct.Xplorer360:
                    case MelleVoProduct.XplorerPlayer360:
                        productName = "Xplorer";
                        break;
                    default:
                        productName = "Unknown";
                        break;
                }

                // The request uses the apiUrl and token arguments rather than the helper's and
                // asks for one licence. timestampUtc is the current UTC time in the sortable "s"
                // pattern. expiresUtc is empty for default(DateTime), and otherwise the given
                // value in that pattern with no time-zone conversion.
                var result = await _restService.RemoteGet<GrantResponse>(new JsonWebServiceProxy.RequestDescriptor
                {
                    AuthHeader = "Bearer " + token,
                    Url = UrlUtil.Combine(apiUrl, "licenses/grant"),
                    Method = JsonWebServiceProxy.RequestMethods.Post,
                    BodyModel = new
                    {
                        numberOfLicenses = 1,
                        machineId = machineKeyId,
                        oneUsePerProject = false,
                        requireUserForProject = false,
                        useOfflineMode = offline,
                        sharedLinkType = string.Empty,
                        timestampUtc = DateTime.UtcNow.ToString("s"),
                        expiresUtc = licenseExpiration == default(DateTime) ? string.Empty : licenseExpiration.ToString("s"),
                        grantSignature = string.Empty,
                        userId = userId,
                        activationString = "{0} {1}".Fmt(UnityPlatformHelper.CurrentPlatform.ToString(), UnityEngine.SystemInfo.deviceName),
                        projectId = projectId,
                        productName = productName,
                        sharedLinkCode = string.Empty,
                    },
                }, cancelToken.Token);

                Log.Trace("LicensesGrant Success");

                return result;
            }
            catch (JsonWebServiceException e)
            {
                // 4xx errors from web requests mean the server could not attach a license because they are all taken
                // This is not a connection error so the return result needs to reflect this
                Log.Warn("LicensesGrant Error: {0}", e.Message);
                // A 4xx reply is reported as a GrantResponse with an empty License rather than
                // null. Callers can then tell "no licence available" (empty string) apart from
                // "could not reach the server" (null).
                if (e.ErrorCode >= 400 && e.ErrorCode < 500)
                {
                    // An empty License string is the marker for a refused grant, so a real licence
                    // string must never be empty for this distinction to hold.
                    return new GrantResponse()
                    {
                        License = string.Empty
                    };
                }
                // Any other status code, such as a 5xx, returns null just like a connection
                // failure.
                return null;
            }
            catch (Exception e)
            {
                Log.Warn("LicensesGrant Error: {0}", e.Message);
                return null;
            }
        }

        public async Task<bool> LicensesReturn(ApiLicenseReturn apiChainItemContent)
        {
            // Uses the helper's ApiUrl.
            return await LicensesReturn(apiChainItemContent, ApiUrl);
        }

        public async Task<bool> LicensesReturn(ApiLicenseReturn apiChainItemContent, string apiUrl)
        {
            var cancelToken = new CancellationTokenSource(DefaultWaitTimeMilliseconds);

            try
            {
                // No auth header is sent. The returned chain item content itself is the only thing
                // identifying the licence.
                await _restService.RemoteCall(new JsonWebServiceProxy.RequestDescriptor
                {
                    Url = UrlUtil.Combine(apiUrl, "licenses/return"),
                    Method = JsonWebServiceProxy.RequestMethods.Post,
                    BodyModel = apiChainItemContent
                }, cancelToken.Token);

                Log.Trace("LicensesReturn Success");

                return true;
            }
            catch (Exception e)
            {
                Log.Warn("LicensesReturn Error: {0}", e.Message);
                return false;
            }
        }

        /// <summary>
        /// Downloads the whole feature list on each call, with no caching. A reply with no items
        /// array throws inside the try and returns false.
        /// </summary>
        public async Task<bool> GetFeature(string featureName)
        {
            var cancelToken = new CancellationTokenSource(DefaultWaitTimeMilliseconds);

            try
            {
                var features = await _restService.RemoteGet<Features>(new JsonWebServiceProxy.RequestDescriptor
                {
                    AuthHeader = "Bearer " + AccessToken,
                    Url = UrlUtil.Combine(ApiUrl, "features"),
                    Method = JsonWebServiceProxy.RequestMethods.Get
                }, cancelToken.Token);

                Log.Trace("Features Success");
                // An unknown feature name returns false, the same as a disabled feature or a
                // failed request.
                foreach (var feature in features.items)
                {
                    if (feature.name == featureName)
                    {
                        return feature.isEnabled;
                    }
                }
                return false;
            }
            catch (Exception e)
            {
                Log.Warn("Features Error: {0}", e.Message);
                return false;
            }
        }

        /// <summary>
        /// Returns the FileDownloadInfo straight from RemoteCallFileStream. No Method is set and no
        /// timeout source is created, so the caller's token alone can stop the transfer.
        /// </summary>
        public JsonWebServiceProxy.FileDownloadInfo StreamPublishedFile(
            int projectId, string serverFilePath, string saveToFullPath, long offset, CancellationToken token)
        {
            var restRequest = new JsonWebServiceProxy.RequestDescriptor
            {
                AuthHeader = "Bearer " + AccessToken,
                Url = UrlUtil.Combine(ApiUrl, "publishes/{0}/files/{1}".Fmt(projectId, serverFilePath))
            };

            // Download starts at the given byte offset into saveToFullPath, which allows resuming
            // a partial file. The path segment is put into the URL as given.
            return _restService.RemoteCallFileStream(restRequest, saveToFullPath, offset, token);
        }

        /// <summary>
        /// Builds the same URL as the int overload, by concatenation instead of Fmt.
        /// </summary>
        public JsonWebServiceProxy.FileDownloadInfo StreamPublishedFile(
            string projectId, string serverFilePath, string saveToFullPath, long offset, CancellationToken token)
        {
            var restRequest = new JsonWebServiceProxy.RequestDescriptor
            {
                AuthHeader = "Bearer " + AccessToken,
                Url = UrlUtil.Combine(ApiUrl, "publishes/" + projectId + "/files/" + serverFilePath)
            };

            return _restService.RemoteCallFileStream(restRequest, saveToFullPath, offset, token);
        }

        /// <summary>
        /// Starts a Custom publish and waits for it to finish. Returns the publish id on Success or
        /// Unstable, and null if the start, any status poll, or the build fails. Throws
        /// OperationCanceledException when the token is cancelled.
        /// </summary>
        public async Task<string> PublishProject(
            int projectId, string[] inputFileTypes, string[] outputFileTypes, CancellationToken token, Action<Publish.PublishStatus> publishStatusChanged = null)
        {
            // The POST is sent with CancellationToken.None, so the caller's token cannot abort
            // starting the publish. It is only checked between polls.
            var publishResult = await PostPublish(projectId, inputFileTypes, outputFileTypes, CancellationToken.None);
            // PostPublish has already logged its own error; this adds the project id.
            if (publishResult == null)
            {
                Log.Error("Failed the POST Publish command for projectId '{0}'", projectId);
                return null;
            }

            // The id from the POST reply is the one used for every status poll and for the log
            // link.
            var publishId = publishResult.id;
            // An unknown status code in the first reply throws from GetPublishStatus before any
            // callback runs.
            var publishStatus = publishResult.GetPublishStatus();
            // The callback runs once for the first status, whatever it is, before any polling. A
            // job that comes back as Success straight away reports just that one status.
            publishStatusChanged?.Invoke(publishStatus);

            // The loop polls while the job is Queued or Building. Fail, Success and Unstable all
            // end it. An unknown status code throws from GetPublishStatus and leaves this method
            // with that exception.
            while (publishStatus == Publish.PublishStatus.Queued || publishStatus == Publish.PublishStatus.Building)
            {
                if (publishStatus == Publish.PublishStatus.Queued)
                {
                    Log.Info("Waiting on the server to start building the project...");
                }
                else if (publishStatus == Publish.PublishStatus.Building)
                {
                    Log.Info("Waiting on the server to finish building the project...");
                }

                // Polls once every three seconds, so a job that builds for one minute costs about
                // twenty GET requests.
                await Awaiters.Seconds(3);
                // Cancellation is checked after the delay and before the next request, so a cancel
                // can take up to one polling interval to be noticed.
                token.ThrowIfCancellationRequested();

                // Each poll uses CancellationToken.None. An in-flight status request always runs
                // to completion or failure, even after cancellation was requested.
                var publish = await GetPublish(publishId, CancellationToken.None);

                // A single failed status poll abandons the whole publish wait and returns null,
                // although the server job may still be running.
                if (!publish.Succeeded || publish.Publish == null)
                {
                    Log.Error("Failed the POST Publish command for projectId '{0}'", projectId);
                    return null;
                }

                publishResult = publish.Publish;
                var previousPublishStatus = publishStatus;
                publishStatus = publishResult.GetPublishStatus();
                // The callback fires only on a status change. A long Building phase reports once,
                // not on every poll.
                if (previousPublishStatus != publishStatus)
                {
                    publishStatusChanged?.Invoke(publishStatus);
                }
            }

            // Checked again after the loop so a cancel requested during the last poll is not
            // masked by a finished result.
            token.ThrowIfCancellationRequested();

            // Link to view publish log
            var log = GetPublishLogLink(publishId);
            // This line is written for every finished publish, failed or not, once the loop has
            // ended and no cancel was requested.
            Log.Info($"Publish log after publish with id '{publishId}' finished. Log can be found here:" + log);

            if (publishStatus == Publish.PublishStatus.Fail)
            {
                Log.Info("Server failed to publish the project");
                return null;
            }
            // Unstable still returns the publish id, so callers get a usable id for a build that
            // finished with errors. Only Fail returns null.
            if (publishStatus == Publish.PublishStatus.Unstable)
            {
                Log.Info("Server finished building the project but with errors");
                return publishId;
            }

            // Reached only for Success. Fail and Unstable returned above, and the loop cannot exit
            // while the status is Queued or Building.
            Log.Info("Server successfully finished building the project");
            return publishId;
        }

        /// <summary>
        /// POSTs the scanned code with the product and device names to auth/qr. The
        /// SessionIdReference reply holds the id that CheckQrCode and RevokeQrSession take.
        /// </summary>
        public async Task<SessionIdReference> PostQrCode(string result, string productName, string deviceName)
        {
            var cancelToken = new CancellationTokenSource(DefaultWaitTimeMilliseconds);

            try
            {
                var restRequest = new JsonWebServiceProxy.RequestDescriptor
                {
                    AuthHeader = "Bearer " + AccessToken,
                    Url = UrlUtil.Combine(ApiUrl, "/auth/qr"),
                    Method = JsonWebServiceProxy.RequestMethods.Post,
                    BodyModel = new QrCodeRequest()
                    {
                        qrCode = result,
                        productName = productName,
                        deviceOrOsName = deviceName
                    }
                };
                return await _restService.RemoteGet<SessionIdReference>(restRequest, cancelToken.Token);
            }
            catch (Exception e)
            {
                Log.Error("PortalHelper - PostQrCode - error: " + e.Message);
                return null;
            }
        }

        /// <summary>
        /// Request body for linking a scanned QR code to this product and device.
        /// </summary>
        [Serializable]
        public class QrCodeRequest
        {
            public string qrCode;
            public string productName;
            public string deviceOrOsName;

        }

        /// <summary>
        /// Revokes by session id. The reply is read as raw text, not JSON, and any exception gives
        /// false.
        /// </summary>
        public async Task<bool> RevokeQrSession(string sessionId)
        {
            var cancelToken = new CancellationTokenSource(DefaultWaitTimeMilliseconds);

            try
            {
                var restRequest = new JsonWebServiceProxy.RequestDescriptor
                {
                    AuthHeader = "Bearer " + AccessToken,
                    Url = UrlUtil.Combine(ApiUrl, "/auth/qr/revoke"),
                    Method = JsonWebServiceProxy.RequestMethods.Post,
                    BodyModel = new SessionIdReference()
                    {
                        SessionId = sessionId
                    }
                };
                var response = await _restService.RemoteGetString(restRequest, cancelToken.Token);
                // Only the exact reply text "true" counts as revoked. Any other body, including
                // "True" or quoted JSON, returns false.
                return response == "true";
            }
            catch (Exception e)
            {
                Log.Error("PortalHelper - RevokeQrSession - error: " + e.Message);
                return false;
            }
        }

        /// <summary>
        /// SessionId is a property, not a field like the classes around it. The same type is the
        /// reply of PostQrCode and the body of the check and revoke requests.
        /// </summary>
        [Serializable]
        public class SessionIdReference
        {
            public string SessionId { get; set;}
        }

        /// <summary>
        /// Waiting stays true until the session is approved. Username and RefreshToken are only
        /// meaningful once it is false.
        /// </summary>
        [Serializable]
        public class QrCheckResponse
        {
            public bool Waiting;
            public string Username;
            public string RefreshToken;

        }

        /// <summary>
        /// Logs in with the session that the scanned QR code opened, once the portal has approved
        /// it; null while it is not approved.
        /// </summary>
        public async Task<LoginResult> LoginQr(string qrCode, string sessionId)
        {
            // The qrCode argument appears only in the warning. The session is found by sessionId
            // alone.
            var check = await CheckQrCode(sessionId);
            if (check == null || string.IsNullOrEmpty(check.RefreshToken))
            {
                Log.Warn("LoginQr: the session of QR code '{0}' is not approved", qrCode);
                return null;
            }

            // The matrix scope is not requested, and the returned tokens are not stored on the
            // helper.
            return await LoginWithToken(check.Username, check.RefreshToken);
        }

        /// <summary>
        /// Any exception gives null, which LoginQr treats the same as a session that is not yet
        /// approved.
        /// </summary>
        public async Task<QrCheckResponse> CheckQrCode(string sessionId)
        {
            var cancelToken = new CancellationTokenSource(DefaultWaitTimeMilliseconds);

            try
            {
                var restRequest = new JsonWebServiceProxy.RequestDescriptor
                {
                    AuthHeader = "Bearer " + AccessToken,
                    Url = UrlUtil.Combine(ApiUrl, "/auth/qr/check"),
                    BodyModel = new SessionIdReference()
                    {
                        SessionId = sessionId
                    },
                    Method = JsonWebServiceProxy.RequestMethods.Post,
                    Allow404 = true
                };

                // Allow404 is set so a 404 reply does not count as a failure during polling.
                return await _restService.RemoteGet<QrCheckResponse>(restRequest, cancelToken.Token);
            }
            catch (Exception e)
            {
                Log.Error("PortalHelper - CheckQrCode - error: " + e.Message);
                return null;
            }
        }

        /// <summary>
        /// commentData is sent as the body. screenshotName and screenshotType reach AddFile only
        /// when bytes are given, and are ignored otherwise.
        /// </summary>
        public async Task<PostCommentResponse> PostReviewComment(string sharedLinkId, PostCommentData commentData, byte[] screenshotBytes = null, string screenshotName = null, string screenshotType = null)
        {
            var cancelToken = new CancellationTokenSource(DefaultWaitTimeMilliseconds);

            try
            {
                var restRequest = new JsonWebServiceProxy.RequestDescriptor
                {
                    AuthHeader = "Bearer " + AccessToken,
                    Url = UrlUtil.Combine(ApiUrl, "sharedlinks/" + sharedLinkId + "/comments"),
                    BodyModel = commentData
                };

                // With a screenshot the comment goes as a multipart POST with field "Screenshot".
                // Without one it is sent as a PUT, so the two paths use different server routes.
                if (screenshotBytes != null)
                {
                    restRequest.Method = JsonWebServiceProxy.RequestMethods.Post;
                    restRequest.AddFile("Screenshot", screenshotBytes, screenshotName, screenshotType);
                }
                else
                {
                    restRequest.Method = JsonWebServiceProxy.RequestMethods.Put;
                }
                
                return await _restService.RemoteGet<PostCommentResponse>(restRequest, cancelToken.Token);
            }
            catch (Exception e)
            {
                Log.Error("PortalHelper - PostReviewComment - error: " + e.Message);
                return null;
            }
        }

        /// <summary>
        /// Priority, Status and LessonStateGuid are typed here as enums and a Guid, while
        /// PostCommentData sends them as int and string. The metadata member is spelled MetaData
        /// here and Metadata there.
        /// </summary>
        [Serializable]
        public class PostCommentResponse
        {
            public string Id;
            public string SharedLinkId;
            public string Comment;
            public string AddedByUserName;
            public string AddedByUserId;
            public string UpdatedByUserId;
            public string UpdatedByUserName;
            public string LessonName;
            public string LessonState;
            public DateTime DateAdded;
            public DateTime? DateUpdated;
            public CommentPriority Priority;
            public CommentStatus Status;
            public Guid LessonStateGuid;
            public CommentMetaData MetaData;
            public string CommentDetails;
        }

        /// <summary>
        /// The body PostReviewComment sends. Priority and Status are plain ints here, unlike the
        /// enum-typed reply.
        /// </summary>
        [Serializable]
        public class PostCommentData
        {
            public string Comment;
            public string CommentDetails;
            public string LessonState;
            public int Priority;
            public int Status;
            public string LessonStateGuid;
            public CommentMetaData Metadata;
            
            /// <summary>
            /// Copies field references. Metadata is shared with the source afterwards, not
            /// duplicated.
            /// </summary>
            public void CopyFrom(PostCommentData other)
            {
                this.Comment = other.Comment;
                this.CommentDetails = other.CommentDetails;
                this.LessonState = other.LessonState;
                this.Priority = other.Priority;
                this.Status = other.Status;
                this.LessonStateGuid = other.LessonStateGuid;
                this.Metadata = other.Metadata;
            }
        }

        /// <summary>
        /// Camera pose kept as text so it passes through JSON unchanged. Each value is null until
        /// its setter runs.
        /// </summary>
        [Serializable]
        public class CommentMetaData
        {
            public string CameraPosition;

            public string CameraRotation;
            
            public void SetCameraPosition(Vector3 cameraPosition)
            {
                CameraPosition = SimpleUnitySerializer.SerializeVector3(cameraPosition);
            }

            public Vector3? GetCameraPosition()
            {
                // A missing camera position yields null instead of a zero vector, so "not
                // recorded" stays distinguishable from the origin.
                return CameraPosition == null ? new Vector3?() : SimpleUnitySerializer.DeserializeVector3(CameraPosition);
            }
            
            public void SetCameraRotation(Quaternion cameraRotation)
            {
                CameraRotation = SimpleUnitySerializer.SerializeQuaternion(cameraRotation);
            }

            public Quaternion? GetCameraRotation()
            {
                // A missing rotation yields null rather than a default quaternion.
                return CameraRotation == null ? new Quaternion?() : SimpleUnitySerializer.DeserializeQuaternion(CameraRotation);
            }
        }

        /// <summary>
        /// No explicit values, so RequiredChanges is 0, NeedsDiscussion 1, ReadyForReview 2 and
        /// Resolved 3.
        /// </summary>
        public enum CommentStatus
        {
            RequiredChanges,
            NeedsDiscussion,
            ReadyForReview,
            Resolved
        }

        /// <summary>
        /// Implicit values: Low is 0, Normal 1 and High 2.
        /// </summary>
        public enum CommentPriority
        {
            Low,
            Normal,
            High
        }
        
        /// <summary>
        /// Reply of GetServerInfo. Every member is a string, version and lastUpdated included.
        /// </summary>
        public class Info
        {
            public string serverType;
            public string publishType;
            public string version;
            public string lastUpdated;
            public string suiteVersion;
        }

        /// <summary>
        /// Field names follow the JSON keys of the token reply. token_type and expires_in are not
        /// read by the methods here.
        /// </summary>
        public class OAuthTokenResponse
        {
            public string access_token;
            public string matrix_token;
            public string refresh_token;
            public string token_type;
            public int expires_in;
            public string license;
        }

        /// <summary>
        /// RoomInvite is static readonly rather than const, so it cannot serve as a case label in a
        /// switch.
        /// </summary>
        public static class NotificationValue
        {
            /// <summary>
            /// The notification type number used to recognise room invites in PollInvitedRooms.
            /// </summary>
            public static readonly int RoomInvite = 2;
        }

        /// <summary>
        /// Members are sent by name, through nameof in PostPublish and interpolation in
        /// GetUserProjectsAndPublishes, so renaming one changes the requests.
        /// </summary>
        public enum JobType
        {
            XplorerPublish,
            TechCompanionPublish,
            TechCompanionJsonRegen,
            XplorerCompatability,
            Custom,
            Full
        }

        /// <summary>
        /// Publish job reply: an id plus the numeric status that GetPublishStatus maps.
        /// </summary>
        public class Publish
        {
            /// <summary>
            /// The numeric values match the server's status codes and must stay aligned with the
            /// switch below.
            /// </summary>
            public enum PublishStatus
            {
                /// <summary>
                /// Because the aliases share these values, Pending == Queued is true, and ToString
                /// on such a value may give either name.
                /// </summary>
                Queued = 0,
                Building = 1,
                Fail = 2,
                Success = 3,
                Unstable = 4,

                // The names the download screen gives the same states.
                Pending = Queued,
                InProgress = Building,
                Failure = Fail,
                FinishedWithErrors = Unstable
            }

            public string id;
            public int status;

            /// <summary>
            /// Maps the stored status field and throws on an unknown code, just as the overload
            /// below does.
            /// </summary>
            public PublishStatus GetPublishStatus()
            {
                return GetPublishStatus(status);
            }

            public PublishStatus GetPublishStatus(int statusCode)
            {
                switch(statusCode)
                {
                    case 0: return PublishStatus.Queued;
                    case 1: return PublishStatus.Building;
                    case 2: return PublishStatus.Fail;
                    case 3: return PublishStatus.Success;
                    case 4: return PublishStatus.Unstable;
                    // Codes outside 0 to 4 throw instead of mapping to a default, so a new server
                    // status must be added here and to the enum.
                    default: throw new Exception("Unhandled Publish status code '{0}'".Fmt(statusCode));
                }
            }
        }

        /// <summary>
        /// Profile reply and update body. The five avatar colours are hex strings and avatarName
        /// holds an enum member name.
        /// </summary>
        public class UserProfile
        {
            public string id;
            public string name;

            public string avatarName;

            public string avatarColor;
            public string avatarColor2;
            public string avatarColor3;
            public string avatarColor4;
            public string avatarColor5;

            public class AvatarColors
            {
                /// <summary>
                /// Each colour defaults to white, which is also what GetAvatarColors returns when a
                /// stored colour is missing.
                /// </summary>
                public Color DroidEyesHumanAccessory = Color.white;
                public Color DroidBodyHumanShirt = Color.white;
                public Color DroidAccentHumanSuit = Color.white;
                public Color HumanHair = Color.white;
                public Color HumanSkin = Color.white;
            }

            /// <summary>
            /// The aliases share values, so Enum.TryParse in GetAvatarName reads "Male" as
            /// HumanMale (3). It also accepts a number as text, so "4" gives HumanFemale.
            /// </summary>
            public enum AvatarNames
            {
                Droid1 = 0,
                Droid2 = 1,
                Droid3 = 2,
                HumanMale = 3,
                HumanFemale = 4,

                // The names the avatar screens give the same models.
                Male = HumanMale,
                Female = HumanFemale,
                DefaultDroid = Droid1,
                ZooperDroid = Droid2,
                MechDroid = Droid3,
                DefaultHuman = HumanMale,
                BijouMallFemale = HumanFemale,
            }

			public AvatarColors GetAvatarColors()
			{
				// Only null counts as missing here. An empty string passes the check and goes on
				// to HexToColor.
				AvatarColors newColor = new AvatarColors();
				// If any one of the five colours is missing, all five fall back to white rather
				// than mixing parsed and default colours.
				if (avatarColor == null || avatarColor2 == null || avatarColor3 == null || avatarColor4 == null || avatarColor5 == null)
				{
					Log.Error("Failed to extract colors for the user '{0}' - Atleast one of the avatar colors are null or empty", id);
					return newColor;
				}
				newColor = new AvatarColors
				{
					DroidEyesHumanAccessory = UnityHelper.HexToColor(avatarColor),
					DroidBodyHumanShirt = UnityHelper.HexToColor(avatarColor2),
					DroidAccentHumanSuit = UnityHelper.HexToColor(avatarColor3),
					HumanHair = UnityHelper.HexToColor(avatarColor4),
					HumanSkin = UnityHelper.HexToColor(avatarColor5),
				};
				return newColor;
			}

			public AvatarNames GetAvatarName()
			{
				// On failure TryParse sets name to 0, which is also Droid1. The parse is
				// case-sensitive, so "droid1" and a null avatarName both take the fallback.
				AvatarNames name = AvatarNames.Droid1;
				// An unknown or missing avatar name falls back to Droid1 and is logged instead of
				// throwing.
				if (!Enum.TryParse(avatarName, out name))
				{
					Log.Error("Unable to parse '{0}' as a valid avatar name. Defaulting to droid", avatarName);
					return AvatarNames.Droid1;
				}
				return name;
			}

            public void SetAvatarColors(AvatarColors colors)
            {
                // Colours are stored as "#" plus the hex from ColorToHex on the Color32 value, so
                // each channel is reduced to 0–255 first.
                avatarColor = "#{0}".Fmt(UnityHelper.ColorToHex((Color32)colors.DroidEyesHumanAccessory));
                avatarColor2 = "#{0}".Fmt(UnityHelper.ColorToHex((Color32)colors.DroidBodyHumanShirt));
                avatarColor3 = "#{0}".Fmt(UnityHelper.ColorToHex((Color32)colors.DroidAccentHumanSuit));
                avatarColor4 = "#{0}".Fmt(UnityHelper.ColorToHex((Color32)colors.HumanHair));
                avatarColor5 = "#{0}".Fmt(UnityHelper.ColorToHex((Color32)colors.HumanSkin));
            }

            /// <summary>
            /// With an alias value, ToString may give any name sharing that number. GetAvatarName
            /// parses every one of them back to the same value.
            /// </summary>
            public void SetAvatarName(AvatarNames name)
            {
                // The enum member name is stored, not its number, so renaming a member breaks
                // GetAvatarName for profiles saved earlier.
                avatarName = name.ToString();
            }
        }

        /// <summary>
        /// Body of both PostPublish requests. jobType is a JobType member name as a string, such as
        /// "Custom".
        /// </summary>
        public class ApiRequestPublish
        {
            public int projectId;
            public string jobType;
            /// <summary>
            /// Never set by the requests in this class, so it is sent with its default value false.
            /// </summary>
            public bool localBuild;

            public string[] includedFiles;
            public string[] includedOutputs;
        }

        /// <summary>
        /// Body of CreateRoom. projectId is an int here, while the Room reply carries it as a
        /// string.
        /// </summary>
        public class ApiRequestRoom
        {
            public int projectId;
            public string[] users;
            public string startingLesson;
        }

        /// <summary>
        /// Lowercase room shape returned by CreateRoom, ChangePresenter and the user add and remove
        /// calls.
        /// </summary>
        public class Room
        {
            public string creatorId;
            public string id;
            public string projectId;
            public string[] users;
        }

        public class ApiUserContainer
        {
            public User[] items;
        }

        /// <summary>
        /// Serves both as a reply and, in ChangePresenter and AddUserToRoom, as a request body with
        /// only some fields set.
        /// </summary>
        public class User
        {
            public string id;
            public string username;
            public string email;

            /// <summary>
            /// JsonIgnore keeps these read-only mirrors out of the JSON, so Newtonsoft.Json writes
            /// only the lowercase fields.
            /// </summary>
            [Newtonsoft.Json.JsonIgnore]
            public string Id => id;
            [Newtonsoft.Json.JsonIgnore]
            public string Username => username;
            [Newtonsoft.Json.JsonIgnore]
            public string Email => email;
        }

        public class ApiProjectContainer
        {
            public Project[] items;
        }

        /// <summary>
        /// Each grant sets only some of these properties: password login sets no refresh_token, the
        /// refresh grant sets no password, and the shared link request sets only two.
        /// </summary>
        public class LoginCredentials
        {
            public string grant_type { get; set; }
            public string username { get; set; }
            public string password { get; set; }
            public string sharedLinkCode { get; set; }
            public string scope { get; set; }
            public string refresh_token { get; set; }
        }

        /// <summary>
        /// PascalCase room shape. CreatorId is what GetAllHostedRooms compares with UserId.
        /// </summary>
        public class ApiRoom
        {
            public string Id { get; set; }
            public string Name { get; set; }
            public string StartingLesson { get; set; }
            public string ProjectId { get; set; }
            public string ProjectName { get; set; }
            public string ServerAddress { get; set; }
            public int ServerPort { get; set; }
            public string VoipAddress { get; set; }
            public int VoipPort { get; set; }
            public string VoipPassword { get; set; }
            public DateTime CreationDate { get; set; }
            public string CreatorId { get; set; }
            public List<string> Users { get; set; }
        }

        public class ProjectPathModel
        {
            public string Path;
        }

        /// <summary>
        /// Body model that travels next to the uploaded bytes in both file upload calls.
        /// </summary>
        public class ProjectAddFileModel
        {
            public string ProjectDirectory;
        }
        
        /// <summary>
        /// AddFileToProject returns the first element of a reply array of these.
        /// </summary>
        public class ProjectFile
        {
            public string assetKey;
            public string projectPath;
            public string fileHash;
            public string[] subAssets;
        }

        /// <summary>
        /// AddFileToProjectWithContentsApi checks only that this reply is non-null. headCommit
        /// itself is not read.
        /// </summary>
        public class GitShaId
        {
            public string headCommit;
        }
        
        /// <summary>
        /// Body for auth/token/upgrade, listing the shared link codes the token should cover.
        /// </summary>
        public class TokenUpgradeRequest
        {
            public string[] taskSharedLinkCodes;
        }
        
        /// <summary>
        /// Entries returned by GetProjectFileNames, one per item in the project's contents listing.
        /// </summary>
        public class ProjectFileMeta
        {
            public int size;
            public int lfsSize;
            public string name;
            public string path;
            public string sha;
            public string url;
            public string gitUrl;
        }

        public class Project
        {
            public string Id;
            public string Name;
            public string Description;
            public string HeadCommit;
            public string OrganizationName;
            public DateTime LastModifiedDate;
            public string ExternalId;
            public string ShortCode;
            public string[] AllPlatforms;
            public string[] CommonLanguages;
            public string[] AllLanguages;

            /// <summary>
            /// A download of the project asks which of its languages to take.
            /// </summary>
            public bool HasMoreThanOneLanguage => AllLanguages != null && AllLanguages.Length > 1;

            /// <summary>
            /// There is no getter, so serializing a Project writes LastModifiedDate but never
            /// LastModified.
            /// </summary>
            public string LastModified
            {
                set
                {
                    // Receiving a LastModified string fills LastModifiedDate using invariant
                    // culture, so parsing does not depend on the device locale. An unparsable
                    // value throws during deserialization.
                    LastModifiedDate = DateTime.Parse(value, CultureInfo.InvariantCulture);
                }
            }

            /// <summary>
            /// If a was modified on a later day than b, b.CompareTo(a) is negative, so a sorts
            /// ahead of b.
            /// </summary>
            public static int CompareByLastModified(Project a, Project b)
            {
                // Arguments are swapped on purpose, so sorting with this comparison puts the most
                // recently modified project first.
                return b.LastModifiedDate.CompareTo(a.LastModifiedDate);
            }
        }

        /// <summary>
        /// Reply of GetUserProjectsAndPublishes. Only Items is passed on to the caller.
        /// </summary>
        public class ApiProjectsAndPublishes
        {
            public bool CanEdit;
            public ProjectAndPublish[] Items;
        }

        /// <summary>
        /// Pairs a project with the publish the latest-publish query returned for it.
        /// </summary>
        public class ProjectAndPublish
        {
            public Project Project;
            public Publish Publish;
        }

        public class ApiNotificationContainer
        {
            public Notification[] items;
        }

        /// <summary>
        /// Deserialized from the notifications reply. PollInvitedRooms compares type with
        /// NotificationValue.RoomInvite and userId with the helper's UserId.
        /// </summary>
        public class Notification: IEquatable<Notification>
        {
            public string id;
            public int type;
            public bool read;
            public string userId;
            public string senderId;
            public string creationDate;
            public string subjectId;

            /// <summary>
            /// Equality and hashing use only id, so two notifications with the same id count as one
            /// in sets and dictionaries whatever their read state. GetHashCode throws if id is
            /// null.
            /// </summary>
            public bool Equals(Notification other)
            {
                if (other == null)
                {
                    return false;
                }

                return id == other.id;
            }

            public override bool Equals(object obj)
            {
                return Equals(obj as Notification);
            }

            public override int GetHashCode()
            {
                return id.GetHashCode();
            }
        }

        /// <summary>
        /// Items wrapper for the room list reply.
        /// </summary>
        public class Rooms
        {
            public ApiRoom[] items;
        }

        /// <summary>
        /// Entries from GetRegisterFields. Order is a number supplied by the server, and none of
        /// the methods here sort by it.
        /// </summary>
        public class ApiProfileField
        {
            public string Name;
            public bool IsEnabled;
            public bool IsRequired;
            public int Order;
        }

        /// <summary>
        /// Id carries the email address in ValidateAccount.
        /// </summary>
        public class ApiConfirmEmailRequest
        {
            public string Id;
            public string Code;
        }
        
        /// <summary>
        /// Posted as is by Register. Every string the caller leaves unset goes as null, except the
        /// two with defaults below.
        /// </summary>
        public class ApiRegisterModel
        {
            public string Name;
            public string Email;
            public string Username;
            public string Password;
            public string ConfirmPassword;
            public string CompanyName;
            public string CompanySizeRange;
            public string Country;
            public string Element;
            public string IndustryType;
            public string Rank;
            public string Referral;
            public string School;
            public string Title;
            /// <summary>
            /// Default values sent whenever the caller leaves these fields unset.
            /// </summary>
            public string Captcha = "string";
            public string ClientId = "YOUR-CLIENT-ID";
        }

        /// <summary>
        /// Injected into the constructor, which hands Servers to PopulateKnownServerList once.
        /// </summary>
        [Serializable]
        public class Settings
        {
            public List<Server> Servers;
        }
        
        /// <summary>
        /// Property names match the OAuth error JSON fields error and error_description when
        /// deserialized.
        /// </summary>
        class LoginErrorResponse
        {
            /// <summary>
            /// LoginErrorResponse has no access modifier, so it is private to PortalHelper. Only
            /// the two login methods read it, and only Error_description.
            /// </summary>
            public string Error;
            public string Error_description;
        }

        /// <summary>
        /// Reply of LicensesGrant. An empty License marks a grant the server refused.
        /// </summary>
        public class GrantResponse
        {
            public string License;
        }

        /// <summary>
        /// Parsed from a 400 reply to Register and exposed through
        /// RegisterResult.ParsedErrorResponse.
        /// </summary>
        public class ApiRegisterErrorResponse
        {
            public RegistrationErrors Errors;
            public string Title;
        }

        /// <summary>
        /// Each array holds the messages for one form field. A field stays null when the reply has
        /// no entry for it.
        /// </summary>
        public class RegistrationErrors
        {
            public string[] Name;
            public string[] Email;
            public string[] Username;
            public string[] Password;
            public string[] ConfirmPassword;
        }

        /// <summary>
        /// Carries the tokens and licence from a login. On failure they stay null and the ApiResult
        /// error members are set instead.
        /// </summary>
        public class LoginResult : ApiResult
        {
            public string AccessToken;
            public string MatrixToken;
            public string RefreshToken;
            public string License;

            public bool IsErrorFromEmailNotConfirmed
            {
                get
                {
                    // Matching is case-insensitive against the fixed server text, so a change of
                    // wording on the server turns this check false.
                    return ErrorMessage.CaseInsensitiveEquals(EmailNotConfirmedErrorMessage);
                }
            }

            /// <summary>
            /// Must match the error_description the server returns for an unconfirmed email.
            /// </summary>
            public const string EmailNotConfirmedErrorMessage = "Your Email confirmation is required for this account.";
        }

        /// <summary>
        /// Result of GetRegisterFields. Fields is set only on success.
        /// </summary>
        public class ApiProfileFieldsResult : ApiResult
        {
            public ApiProfileField[] Fields;
        }

        /// <summary>
        /// ParsedErrorResponse is filled only for a 400 reply whose body parsed.
        /// </summary>
        public class RegisterResult : ApiResult
        {
            public ApiRegisterErrorResponse ParsedErrorResponse;
        }

        /// <summary>
        /// Result of ParseUserList.
        /// </summary>
        public class UsersResult : ApiResult
        {
            public User[] Users;
        }

        public class UserResult : ApiResult
        {
            public User User;
        }

        /// <summary>
        /// Release stays null when no product name matched, even though Succeeded is true.
        /// </summary>
        public class VersionResult : ApiResult
        {
            public BuildVersionInfo Release;
            public string Url;
        }

        /// <summary>
        /// Raw lessonmanifest.xml text from GetProjectLessonsManifest.
        /// </summary>
        public class LessonsManifestResult : ApiResult
        {
            public string FileManifest;
        }

        /// <summary>
        /// Result of GetServerInfo.
        /// </summary>
        public class InfoResult : ApiResult
        {
            public Info Info;
        }

        /// <summary>
        /// Raw manifest XML from GetPublishFileManifest.
        /// </summary>
        public class FileManifestResult : ApiResult
        {
            public string FileManifest;
        }

        /// <summary>
        /// Raw productionhashes.xml text from GetProductionHashes.
        /// </summary>
        public class ProductionHashesResult : ApiResult
        {
            public string PathHashLookupString;
        }

        /// <summary>
        /// Result shape shared by PostPublish and GetPublish.
        /// </summary>
        public class PublishResult : ApiResult
        {
            public Publish Publish;
        }

        /// <summary>
        /// The wrapper GetProductVersion builds around the bare array reply. The version parts are
        /// strings that get parsed with int.Parse.
        /// </summary>
        public class ApiProducts
        {
            public class Product
            {
                public string name;
                public string version;
                public string major;
                public string minor;
                public string patch;
                public string buildNumber;
                public string url;
            }

            public Product[] products;
        }

        /// <summary>
        /// Groups a grant signature with its trust-chain origin and licence items, using the
        /// ChainOfTrust types.
        /// </summary>
        public class LicenseData
        {
            public string GrantEntrySignature;
            public TrustChainOrigin GrantOrigin;
            public List<TrustChainItem> Licenses;
        }
        
        /// <summary>
        /// Reply of the features endpoint. GetFeature reads only items.
        /// </summary>
        public class Features
        {
            public bool canEdit;
            public FeatureItems[] items;
        }
        
        /// <summary>
        /// GetFeature matches a feature by its exact, case-sensitive name.
        /// </summary>
        public class FeatureItems
        {
            public int id;
            public string name;
            public bool isEnabled;
        }
        
        // For email registration
        public class ApiForgotPasswordModel
        {
            public string Email;
        }
        
        /// <summary>
        /// Reply of GetSharedLinkInformation. ProjectId is an int here, while Project.Id is a
        /// string.
        /// </summary>
        public class SharedLinkInformation
        {
            public int ProjectId;
            public string RoomId;
            public bool HasMultiplayerRoom;
            public string Commit;
            public string LessonName;
            public string StartDate;
            /// <summary>
            /// Number of times the link has been used.
            /// </summary>
            public int Usages;
            public bool ReserveLicenses;
            public bool ReviewUi;
            public bool PresenterTools;
        }
    }
}
