/*
 * Wraps a JSON web API for a Unity client. It handles login and registration, users, projects,
 * notifications, multiplayer rooms, publishes, licenses and feature flags, and it converts between
 * short server names and API addresses. The API base address, bearer token and user id are static
 * reactive properties shared by every instance. Nearly every request reads them when it is made,
 * so ApiUrl must be set before any call, and Token and UserId before the authenticated ones.
 * Login, Register and GetServerInfo send failures through ApiCallTaskRunner, which turns them into
 * typed results. The other calls catch every exception, log it and return null or false.
 * Remembered credentials and the chosen API address are stored in PlayerPrefs, and the password
 * goes through the injected encryptor first.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using ChainOfTrust;
using ModestTree;
using ModestTree.Util;
using UniRx;
using UnityEngine;
using ApiHelper = JsonWebServiceProxy;

namespace ModestTree.Mellevo
{
    /// <summary>
    /// Instance state is the injected proxy, the encryptor and the two server maps, all built once
    /// in the constructor. Session values are static, so every PortalHelper reads and writes the
    /// same token, user id and API address.
    /// </summary>
    public class PortalHelper
    {
        /// <summary>
        /// Backing stores for Token, UserId and ApiUrl. Each starts null until assigned, and
        /// assigning through the static properties publishes the value to subscribers of the
        /// matching observable.
        /// </summary>
        static ReactiveProperty<string> _token = new ReactiveProperty<string>();
        static ReactiveProperty<string> _userId = new ReactiveProperty<string>();
        static ReactiveProperty<string> _apiUrl = new ReactiveProperty<string>();

        /// <summary>
        /// PlayerPrefs keys. The username and password keys are written and deleted together; the
        /// API address key has its own save and forget methods.
        /// </summary>
        public const string RememberMeUsernameKey = "RememberMeUserName";
        public const string RememberMePasswordKey = "RememberMePassword";
        public const string RememberApiUrlKey = "RememberApiUrl";

        /// <summary>
        /// Has the same shape as ServerScheme + name + ServerDomain, so ServerAddressToName can
        /// turn it back into a short name even when the configured list does not contain it.
        /// </summary>
        public const string DefaultApiUrl = "https://app.portal.example/api";
        /// <summary>
        /// ServerNameToAddress builds an address from these two parts around a short name, and
        /// ServerAddressToName strips them off again. Both parts are lower case, which matches the
        /// lower-casing those methods apply to their input.
        /// </summary>
        public const string ServerScheme = "https://";
        public const string ServerDomain = ".portal.example/api";
        /// <summary>
        /// _serverNames maps an API address to its display name, and _serverAddresses maps a name
        /// to its address. Both compare keys without regard to case. PopulateKnownServerList fills
        /// them during construction.
        /// </summary>
        Dictionary<string, string> _serverNames = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        Dictionary<string, string> _serverAddresses = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        readonly JsonWebServiceProxy _restService;
        readonly IStringEncryptor _stringEncryptor;
        static bool _helperInitialized = false;

        public static string Token { get { return _token.Value; } set { _token.Value = value; } }
        public static string UserId { get { return _userId.Value; } set { _userId.Value = value; } }
        public static string ApiUrl { get { return _apiUrl.Value; } set { _apiUrl.Value = value; } }
        public static IOptimizedObservable<string> TokenObservable { get { return _token; } }
        public static IOptimizedObservable<string> UserIdObservable { get { return _userId; } }
        public static IOptimizedObservable<string> ApiUrlObservable { get { return _apiUrl; } }
        /// <summary>
        /// Returns the live address-to-name dictionary, not a copy. Anything a caller adds or
        /// removes changes later ServerAddressToName lookups.
        /// </summary>
        public Dictionary<string, string> KnownServers { get { return _serverNames; } }
        public JsonWebServiceProxy RestService { get { return _restService; } }

        /// <summary>
        /// Carries the classification assigned by ApiCallTaskRunner. ErrorType stays Unhandled, the
        /// enum's first member and so the default, unless an object initializer sets it.
        /// ErrorCode400Response is filled only for HTTP 400.
        /// </summary>
        public class PortalHelperApiCallRunnerException : Exception
        {
            public string ErrorCode400Response;
            public ApiCallErrorType ErrorType;

            public PortalHelperApiCallRunnerException(string message) : base(message)
            {
            }

            public PortalHelperApiCallRunnerException(string message, Exception innerException)
                : base(message, innerException)
            {
            }
        }

        /// <summary>
        /// Reply of the token endpoint. Login copies only access_token and license into its
        /// LoginResult; token_type and expires_in are not read by the shown code.
        /// </summary>
        public class OAuthTokenResponse
        {
            public string access_token;
            public string token_type;
            public int expires_in;
            public string license;
        }

        /// <summary>
        /// Empty target type for the info endpoint. GetServerInfo only needs the request to finish
        /// without error, so nothing is read from the reply.
        /// </summary>
        public class Info
        {
            public Info()
            {
            }
        }

        public class Publish
        {
            public string id;
            public int status;
        }

        /// <summary>
        /// Avatar settings are held as five hex color strings and an avatar name string. The
        /// methods below convert those strings to and from Unity colors and AvatarNames, and
        /// SetAvatarSettings posts the result.
        /// </summary>
        public class UserProfile
        {
            public string id;
            public string name;
            public string avatarName; //corresponds to an enum name. Could be parsed if needed.

            public string avatarColor;  // DroidEyesHumanAccessory
            public string avatarColor2; // DroidBodyHumanShirt
            public string avatarColor3; // DroidAccentHumanSuit
            public string avatarColor4; // HumanHair
            public string avatarColor5; // HumanSkin


            /// <summary>
            /// Extract the Avatar colors
            /// </summary>
            public AvatarColors GetAvatarColors()
            {
                // These all-white defaults are what the caller gets whenever any stored color is
                // missing.
                var avatarColors = new AvatarColors();

                // All five strings must be present. A single null leaves every color white, so
                // parsed and default colors are never mixed.
                if (avatarColor == null || avatarColor2 == null || avatarColor3 == null ||
                    avatarColor4 == null || avatarColor5 == null)
                {
                    Log.Error("Failed to extract colors for the user '{0}' - Atleast one of the avatar colors are null or empty", id);
                    return avatarColors;
                }

                avatarColors = new AvatarColors()
                {
                    DroidEyesHumanAccessory = avatarColor.HexToColor(),
                    DroidBodyHumanShirt = avatarColor2.HexToColor(),
                    DroidAccentHumanSuit = avatarColor3.HexToColor(),
                    HumanHair = avatarColor4.HexToColor(),
                    HumanSkin = avatarColor5.HexToColor()
                };

                return avatarColors;
            }

            /// <summary>
            /// Extract the Avatar Name 
            /// </summary>
            public AvatarNames GetAvatarName()
            {
                // Enum.TryParse here is case sensitive and fails on null or unknown text. It also
                // accepts numeric text such as "7", which yields an undefined AvatarNames value
                // with no error and no fallback.
                AvatarNames avatarName = AvatarNames.Droid1;

                if (!Enum.TryParse(this.avatarName, out avatarName))
                {
                    Log.Error("Unable to parse '{0}' as a valid avatar name. Defaulting to droid", this.avatarName);
                    return AvatarNames.Droid1;
                }

                return avatarName;
            }

            /// <summary>
            /// Embed colors (UnityColors) to our class. This will automatically add a '#' to the front of each hex string.
            /// </summary>
            public void SetAvatarColors(AvatarColors colors)
            {

                // Casting to Color32 clamps each channel to 0–1 and rounds it to 0–255, so a color
                // read back through GetAvatarColors can differ slightly from the float color
                // given. For example, a channel of 0.5 gives 127.5, which rounds to 128.
                avatarColor = $"#{((Color32)colors.DroidEyesHumanAccessory).ColorToHex()}";
                avatarColor2 = $"#{((Color32)colors.DroidBodyHumanShirt).ColorToHex()}";
                avatarColor3 = $"#{((Color32)colors.DroidAccentHumanSuit).ColorToHex()}";
                avatarColor4 = $"#{((Color32)colors.HumanHair).ColorToHex()}";
                avatarColor5 = $"#{((Color32)colors.HumanSkin).ColorToHex()}";
            }

            /// <summary>
            /// Embed an avatar name to our class. This will return the string format of the enum.
            /// </summary>
            public void SetAvatarName(AvatarNames name)
            {
                // ToString yields the member name, for example HumanFemale, which GetAvatarName
                // parses back into the same member.
                avatarName = name.ToString();
            }

            /// <summary>
            /// These are the enum names that are used in the SDK to signify a model
            /// </summary>
            public enum AvatarNames { Droid1, Droid2, Droid3, HumanMale, HumanFemale }

            /// <summary>
            /// Each channel defaults to white. GetAvatarColors returns these defaults unchanged
            /// when the profile lacks any color string.
            /// </summary>
            public class AvatarColors
            {
                public Color DroidEyesHumanAccessory = Color.white;
                public Color DroidBodyHumanShirt = Color.white;
                public Color DroidAccentHumanSuit = Color.white;
                public Color HumanHair = Color.white;
                public Color HumanSkin = Color.white;
            }
        }

        /// <summary>
        /// Body that PostPublish sends. PostPublish always sets localBuild to true.
        /// </summary>
        public class ApiRequestPublish
        {
            public int projectId;
            public string platform;
            public bool localBuild;
        }

        /// <summary>
        /// Body that CreateRoom sends. startingLesson holds the lesson Guid as text, and users
        /// lists the invitees without the creator.
        /// </summary>
        public class ApiRequestRoom
        {
            public int projectId;
            public string[] users;
            public string startingLesson;
        }

        /// <summary>
        /// The list endpoints wrap their arrays in an items field. This class and the other
        /// containers below mirror that wrapper so the array can be read from it.
        /// </summary>
        class ApiRoomContainer
        {
            public Room[] items;
        }

        /// <summary>
        /// Reply shape used by CreateRoom, ChangePresenter, AddUserToRoom and RemoveUserFromRoom.
        /// The poll, delete and list calls read rooms into the richer ApiRoom instead.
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

        public class User
        {
            public string id;
            public string username;
        }

        public class ApiProjectContainer
        {
            public Project[] items;
        }

        /// <summary>
        /// Body posted to the token endpoint. Login always sets grant_type to "password" and passes
        /// the license request flag and the machine key through unchanged.
        /// </summary>
        public class LoginCredentials
        {
            public string grant_type { get; set; }
            public string username { get; set; }
            public string password { get; set; }
            public bool requestLicense { get; set; }
            public string machineKey { get; set; }

        }

        /// <summary>
        /// Room details with server and voice endpoints, creator and member list.
        /// PollMultiplayerServer, RemoveSelfFromRoom, DeleteMultiplayerRoom and GetAllRooms read
        /// their replies into this type.
        /// </summary>
        public class ApiRoom
        {
            public string Id { get; set; }
            public string Name { get; set; }
            public string StartingLesson { get; set; }
            public string ProjectId { get; set; }
            public string VoipAddress { get; set; }
            public int VoipPort { get; set; }
            public string ServerAddress { get; set; }
            public int ServerPort { get; set; }
            public DateTime CreationDate { get; set; }
            public string CreatorId { get; set; }
            public List<string> Users { get; set; }
        }

        public class Project
        {
            public string Id;
            public string Name;
            public string Description;
            public string HeadCommit;
            public DateTime LastModifiedDate;
            public string OrganizationName;

            /// <summary>
            /// Write-only property. Assigning the server's text parses it with the invariant
            /// culture into LastModifiedDate; text that DateTime.Parse rejects throws
            /// FormatException at assignment.
            /// </summary>
            public string LastModified
            {
                set
                {
                    LastModifiedDate = DateTime.Parse(
                           value, CultureInfo.InvariantCulture);
                }
            }

            /// <summary>
            /// Compares b to a, the reverse of the usual order, so sorting with this comparison
            /// puts the newest project first. For example, projects modified on day 5 and day 9
            /// sort as 9, then 5.
            /// </summary>
            public static int CompareByLastModified(Project a, Project b)
            {
                return b.LastModifiedDate.CompareTo(a.LastModifiedDate);
            }
        }

        public class ApiNotificationContainer
        {
            public Notification[] items;
        }

        /// <summary>
        /// Two notifications are equal when their ids match, whatever their read flag or other
        /// fields. This lets sets and Distinct treat a re-polled notification as the same one.
        /// </summary>
        public class Notification : IEquatable<Notification>
        {
            public string id;
            public int type;
            public bool read;
            public string userId;
            public string senderId;
            public string creationDate;
            public string subjectId;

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

            /// <summary>
            /// Hashes id alone, consistent with Equals. id must be non-null before hashing, because
            /// id.GetHashCode() throws NullReferenceException on null.
            /// </summary>
            public override int GetHashCode()
            {
                return id.GetHashCode();
            }
        }
        public class Rooms
        {
            public ApiRoom[] items;
        }

        /// <summary>
        /// PollInvitedRooms compares each notification's type against RoomInvite to keep only room
        /// invitations.
        /// </summary>
        public static class NotificationValue
        {
            public static readonly int RoomInvite = 2;
        }

        /// <summary>
        /// One entry of the registration form settings returned by GetRegisterFields. Order,
        /// IsEnabled and IsRequired are passed to the caller as received.
        /// </summary>
        public class ApiProfileField
        {
            public string Name;
            public bool IsEnabled;
            public bool IsRequired;
            public int Order;
        }

        /// <summary>
        /// ValidateAccount puts the email address in Id and the emailed code in Code.
        /// </summary>
        public class ApiConfirmEmailRequest
        {
            public string Id;
            public string Code;
        }

        /// <summary>
        /// Posted as-is by Register. Field-level rejections come back as ApiRegisterErrorResponse,
        /// which has the same member names.
        /// </summary>
        public class ApiRegisterModel
        {
            public string Name;
            public string Email;
            public string Username;
            public string Password;
            public string ConfirmPassword;
            public string Captcha = "string";
            public string ClientId = "YOUR_CLIENT_ID";

            public string CompanyName;
            public string CompanySizeRange;
            public string Country;
            public string Element;
            public string IndustryType;
            public string Rank;
            public string Referral;
            public string School;
            public string Title;
        }

        /// <summary>
        /// Serializable so Unity can load it as configuration. The constructor passes it to
        /// PopulateKnownServerList, so Servers must be non-null and each ServerName unique,
        /// ignoring case.
        /// </summary>
        [Serializable]
        public class Settings
        {
            public List<Server> Servers;
        }

        [Serializable]
        public class Server
        {
            public string ServerName;
            public string ServerUrl;
        }

        /// <summary>
        /// Unhandled is the first member, so any result or exception that never gets an explicit
        /// type reports Unhandled.
        /// </summary>
        public enum ApiCallErrorType
        {
            Unhandled,
            InvalidAddress,
            Code400,
        }

        /// <summary>
        /// Parsed from the body of a 400 reply to Login. Error_description replaces the generic
        /// message.
        /// </summary>
        class LoginErrorResponse
        {
            public string Error;
            public string Error_description;
        }

        /// <summary>
        /// Reply of licenses/grant. LicensesGrant returns only License.
        /// </summary>
        class GrantResponse
        {
            public string License;
        }

        /// <summary>
        /// Each array holds the messages for one rejected registration field. Fields the server
        /// does not mention stay null.
        /// </summary>
        public class ApiRegisterErrorResponse
        {
            public string[] Name;
            public string[] Email;
            public string[] Username;
            public string[] Password;
            public string[] ConfirmPassword;
            public string[] Captcha;

            public string[] CompanyName;
            public string[] CompanySizeRange;
            public string[] Country;
            public string[] Element;
            public string[] IndustryType;
            public string[] Rank;
            public string[] Referral;
            public string[] School;
            public string[] Title;
        }

        /// <summary>
        /// Token and License are set only on success. Login does not store them in the static
        /// properties.
        /// </summary>
        public class LoginResult : PortalHelperResult
        {
            public const string EmailNotConfirmedErrorMessage = "Your Email confirmation is required for this account.";
            /// <summary>
            /// True only when the API's 400 error description equals this text, ignoring case.
            /// Other failures carry messages from ApiCallTaskRunner and never match.
            /// </summary>
            public bool IsErrorFromEmailNotConfirmed { get { return this.ErrorMessage.CaseInsensitiveEquals(EmailNotConfirmedErrorMessage); } }

            public string Token;
            public string License;
        }

        public class RegisterResult : PortalHelperResult
        {
            public ApiRegisterErrorResponse ParsedErrorResponse;
        }

        /// <summary>
        /// Succeeded is false by default, so a result counts as a success only after it is set
        /// explicitly. The error fields start with non-null placeholder values.
        /// </summary>
        public class PortalHelperResult
        {
            public bool Succeeded;
            public string ErrorMessage = "Unhandled error";
            public string ErrorCode400Response = "";
            public ApiCallErrorType ErrorType;

            /// <summary>
            /// Copies the exception's classification into the result. Null message or body fall
            /// back to the same placeholders the fields start with.
            /// </summary>
            public void SetErrorResult(PortalHelperApiCallRunnerException ex)
            {
                Succeeded = false;
                ErrorMessage = ex.Message ?? "Unhandled error";
                ErrorCode400Response = ex.ErrorCode400Response ?? "";
                ErrorType = ex.ErrorType;
            }
        }

        public class ApiRelease
        {
            public string name;
            public string version;
            public string major;
            public string minor;
            public string patch;
            public string buildNumber;
        }

        /// <summary>
        /// The true defaults of both request flags are overwritten by LicensesGrant, which sets
        /// them from the product.
        /// </summary>
        public class GrantLicenseData
        {
            public string UserId;
            public string MachineKey;
            public bool RequestXplorer = true;
            public bool RequestEditor = true;
            public int Quantity = 1;
        }

        public class LicenseData
        {
            public string GrantEntrySignature;
            public TrustChainOrigin GrantOrigin;
            public List<TrustChainItem> Licenses;
        }

        /// <summary>
        /// GetFeature reads items only; canEdit is carried in the reply but not consulted there.
        /// </summary>
        public class Features
        {
            public bool canEdit;
            public FeatureItems[] items;

        }

        public class FeatureItems
        {
            public int id;
            public string name;
            public bool isEnabled;

        }

        /// <summary>
        /// The server maps are built here and nowhere else, so the settings passed in decide every
        /// name known to ServerNameToAddress and ServerAddressToName.
        /// </summary>
        public PortalHelper(JsonWebServiceProxy restService, IStringEncryptor stringEncryptor, Settings settings)
        {
            _restService = restService;
            _stringEncryptor = stringEncryptor;

            PopulateKnownServerList(settings);
        }

        /// <summary>
        /// Only the password goes through the encryptor; the username is stored as plain text.
        /// Either value replaces whatever was remembered before.
        /// </summary>
        public void SaveAccountDetails(string username, string password)
        {
            PlayerPrefs.SetString(RememberMeUsernameKey, username);
            PlayerPrefs.SetString(RememberMePasswordKey, _stringEncryptor.Encrypt(password));
        }


        /// <summary>
        /// Gated on the username key, so a password comes back only while a username is remembered.
        /// SaveAccountDetails writes both keys together and ForgetSavedAccountDetails deletes both
        /// together.
        /// </summary>
        public string GetSavedPassword()
        {
            if (PlayerPrefs.HasKey(RememberMeUsernameKey))
            {
                try
                {
                    // A null from TryDecrypt becomes an empty string. Callers therefore see "" for
                    // a missing value, an undecryptable value and a failed read alike.
                    return _stringEncryptor.TryDecrypt(PlayerPrefs.GetString(RememberMePasswordKey)) ?? "";
                }
                catch (Exception ex)
                {
                    Log.WarnException("Failed to retrieve saved username", ex);
                }
            }

            return "";
        }

        public string GetSavedUsername()
        {
            if (PlayerPrefs.HasKey(RememberMeUsernameKey))
            {
                try
                {
                    return PlayerPrefs.GetString(RememberMeUsernameKey);
                }
                catch (Exception ex)
                {
                    Log.WarnException("Failed to retrieve saved username", ex);
                }
            }

            return "";
        }

        public void ForgetSavedAccountDetails()
        {
            PlayerPrefs.DeleteKey(RememberMeUsernameKey);
            PlayerPrefs.DeleteKey(RememberMePasswordKey);
        }

        public void SaveApiUrl(string apiUrl)
        {
            PlayerPrefs.SetString(RememberApiUrlKey, apiUrl);
        }

        /// <summary>
        /// Returns null rather than "" when nothing is stored. Callers can tell an absent address
        /// apart from a saved empty one; DoesSavedApirUrlExists answers the same question without
        /// reading the value.
        /// </summary>
        public string GetSavedApiUrl()
        {
            if (PlayerPrefs.HasKey(RememberApiUrlKey))
            {
                try
                {
                    return PlayerPrefs.GetString(RememberApiUrlKey);
                }
                catch (Exception ex)
                {
                    Log.WarnException("Failed to retrieve saved API URL", ex);
                }
            }

            return null;
        }

        public bool DoesSavedApirUrlExists()
        {
            return PlayerPrefs.HasKey(RememberApiUrlKey);
        }

        public void ForgetSavedApiUrl()
        {
            PlayerPrefs.DeleteKey(RememberApiUrlKey);
        }

        public async Task<LoginResult> Login(string username, string password, bool requestLiscense, string machineKey)
        {
            // The request is built and started outside the try block below. An exception thrown
            // synchronously while creating it leaves Login as an exception rather than a failed
            // LoginResult.
            var tokenRequest = new LoginCredentials();

            tokenRequest.username = username;
            tokenRequest.password = password;
            tokenRequest.grant_type = "password";
            tokenRequest.requestLicense = requestLiscense;
            tokenRequest.machineKey = machineKey;

            //Send request
            var requestResult = _restService.RemoteGet<OAuthTokenResponse>(
                new ApiHelper.RequestDescriptor()
                {
                    Url = UrlUtil.Combine(ApiUrl, "auth/token"),
                    Method = ApiHelper.RequestMethods.Post,
                    BodyModel = tokenRequest
                }, true);

            var result = new LoginResult();

            try
            {
                //Await & parse results
                var data = await ApiCallTaskRunner<OAuthTokenResponse>(requestResult);
                // On success, the token and license are only returned. The caller must assign
                // PortalHelper.Token, and UserId, before the bearer-authenticated calls work.
                result.Succeeded = true;
                result.Token = data.access_token;
                result.License = data.license;
            }
            catch (PortalHelperApiCallRunnerException ex)
            {
                result.SetErrorResult(ex);

                //if the call fails and it gets as far as the Api with a response then it's an expected error or 
                //we need to dig in futher - we might need to examine the Api individual errors
                if (result.ErrorType == ApiCallErrorType.Code400)
                {
                    // A 400 body is expected to be the token endpoint's error JSON. Its
                    // Error_description replaces the fixed "Invalid credentials" text, and
                    // IsErrorFromEmailNotConfirmed inspects the result. If parsing throws, the
                    // fixed message stays and the raw body is logged.
                    try
                    {
                        var errorResult = JsonSerializerHelper.Deserialize<LoginErrorResponse>(result.ErrorCode400Response);
                        result.ErrorMessage = errorResult.Error_description;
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
        /// Success means only that the call finished without an exception; the reply bytes are
        /// ignored. Failures follow the same mapping as Login.
        /// </summary>
        public async Task<RegisterResult> Register(ApiRegisterModel newUser)
        {
            var requestResult = RestService.RemoteCall(
                new ApiHelper.RequestDescriptor()
                {
                    Url = UrlUtil.Combine(ApiUrl, "auth/register"),
                    Method = ApiHelper.RequestMethods.Post,
                    BodyModel = newUser
                }, false);

            var result = new RegisterResult();

            try
            {
                await ApiCallTaskRunner<byte[]>(requestResult);
                result.Succeeded = true;
            }
            catch (PortalHelperApiCallRunnerException ex)
            {
                result.SetErrorResult(ex);

                //if the call fails and it gets as far as the Api with a response then it's an expected error or 
                //we need to dig in futher - we might need to examine the Api individual errors
                if (result.ErrorType == ApiCallErrorType.Code400)
                {
                    try
                    {
                        // Field-by-field messages from a rejected registration are kept in
                        // ParsedErrorResponse. ErrorMessage still holds the runner's fixed 400
                        // text.
                        var errorResult = JsonSerializerHelper.Deserialize<ApiRegisterErrorResponse>(result.ErrorCode400Response);
                        result.ParsedErrorResponse = errorResult;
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
        /// Uses the apiUrl argument instead of the static ApiUrl, so a candidate address can be
        /// tested before it is stored. Any non-error reply counts as success; ErrorType
        /// InvalidAddress marks a 303, a 404, a name resolution failure or a malformed URL.
        /// </summary>
        public async Task<PortalHelperResult> GetServerInfo(string apiUrl)
        {
            var requestResult = _restService.RemoteGet<Info>(
                new ApiHelper.RequestDescriptor()
                {
                    Url = UrlUtil.Combine(apiUrl, "info"),
                    Method = ApiHelper.RequestMethods.Get,
                }, false); // don't set the api url to the remote call what we are trying to do is test a new link

            var infoResult = new PortalHelperResult();

            try
            {
                //Await & Don't need a result - just need to await. Make sure there are no errors.
                await ApiCallTaskRunner<Info>(requestResult);
                infoResult.Succeeded = true;
            }
            catch (PortalHelperApiCallRunnerException ex)
            {
                infoResult.SetErrorResult(ex);
            }

            return infoResult;
        }

        /// <summary>
        /// Awaits a request the caller has already created and turns known failures into
        /// PortalHelperApiCallRunnerException with a user-facing message and an ErrorType. On
        /// success it returns the request's value unchanged.
        /// </summary>
        async Task<T> ApiCallTaskRunner<T>(Task<T> task)
        {
            // Checked before awaiting. With no network the caller gets this message and ErrorType
            // Unhandled, however the request itself ends.
            if (Application.internetReachability == NetworkReachability.NotReachable)
            {
                throw new PortalHelperApiCallRunnerException("Cannot connect to network. Check connection and try again.");
            }

            // Only the three exception types below are translated. Any other exception, a
            // deserialization error for example, reaches the caller unchanged, and Login and
            // Register catch only the translated type.
            try
            {
                return await task;
            }
            catch (JsonWebServiceException ex)
            {
                // HTTP status mapping. For example, a 404 from a mistyped address yields ErrorType
                // InvalidAddress, so callers can ask for a different URL; 303 is treated the same
                // way.
                switch (ex.ErrorCode)
                {
                    case 303:
                    case 404:
                        throw new PortalHelperApiCallRunnerException("404 : Not a valid address recognized by the server", ex)
                        {
                            ErrorType = ApiCallErrorType.InvalidAddress
                        };

                    // Only a 400 keeps the response body, copied into ErrorCode400Response for
                    // Login and Register to parse. The message is "Invalid credentials" for every
                    // endpoint, registration included.
                    case 400:
                        throw new PortalHelperApiCallRunnerException("Invalid credentials", ex)
                        {
                            ErrorType = ApiCallErrorType.Code400,
                            ErrorCode400Response = ex.Response
                        };

                    // Code 0 is reported as an unreachable server, and ErrorType stays Unhandled.
                    case 0:
                        throw new PortalHelperApiCallRunnerException("Cannot reach the server", ex);

                    // Any other code is folded into the message. For example, a 500 becomes
                    // "Unhandled error code: 500" with ErrorType Unhandled.
                    default:
                        throw new PortalHelperApiCallRunnerException("Unhandled error code: {0}".Fmt(ex.ErrorCode), ex);
                }
            }
            catch (System.Net.Http.HttpRequestException ex) //internal error - see if there are any known sub-errors that we need to send a message for.
            {
                // Lower-level transport failures arrive wrapped in HttpRequestException. The
                // WebException status chooses the message, and only a DNS failure is marked
                // InvalidAddress.
                if (ex.InnerException is WebException)
                {
                    var webException = ex.InnerException as WebException;

                    switch (webException.Status)
                    {
                        case WebExceptionStatus.NameResolutionFailure:
                            throw new PortalHelperApiCallRunnerException("HTTP request failed to connect to a network", ex)
                            {
                                ErrorType = ApiCallErrorType.InvalidAddress
                            };
                        case WebExceptionStatus.ProtocolError:
                        case WebExceptionStatus.ProxyNameResolutionFailure:
                            throw new PortalHelperApiCallRunnerException("Problem validating proxy settings. Correct Proxy Settings and try again.", ex);
                        default:
                            // Unlisted statuses are logged with their value for diagnosis, and the
                            // user gets a generic network message.
                            Log.Error("Network connection failed. Check network settings and try again. Unhandled status code '{0}'", webException.Status);
                            throw new PortalHelperApiCallRunnerException("Network connection failed. Check network settings and try again.", ex);
                    }
                }
                else
                {
                    // Falls back to the outer exception when there is no inner one, so the logged
                    // type and message always come from a real exception.
                    var inner = ex.InnerException ?? ex;
                    Log.Error("Unhandled HttpRequestException error type {0}: {1}", inner.GetType(), inner.Message);
                    throw new PortalHelperApiCallRunnerException("Network error: {0}".Fmt(inner.Message), ex);
                }
            }
            catch (UriFormatException ex)
            {
                // A malformed address, such as one typed by the user, is classed as
                // InvalidAddress, like a 404.
                throw new PortalHelperApiCallRunnerException("The URL address is not properly formatted", ex)
                {
                    ErrorType = ApiCallErrorType.InvalidAddress
                };
            }
        }

        /// <summary>
        /// From here on, calls skip ApiCallTaskRunner. Each catches every exception, logs its
        /// message as a warning and returns null, false or nothing, so null covers every kind of
        /// failure.
        /// </summary>
        public async Task<User[]> ParseUserList()
        {
            try
            {
                var items = await _restService.RemoteGet<ApiUserContainer>(
                    new JsonWebServiceProxy.RequestDescriptor()
                    {
                        AuthHeader = "Bearer " + PortalHelper.Token,
                        Url = UrlUtil.Combine(ApiUrl, "users"),
                        Method = JsonWebServiceProxy.RequestMethods.Get,
                    }, false);

                Log.Trace("ParseUserList Success");
                // Returns the container's array as deserialized. A reply without items gives null
                // even though the call succeeded.
                return items.items;
            }
            catch (Exception ex)
            {
                Log.Warn("ParseUserList Error: {0}", ex.Message);
                return null;
            }
        }

        public async Task<User> GetUser(string userId)
        {
            try
            {
                // The user id is placed in the URL path as given.
                var items = await _restService.RemoteGet<User>(
                    new JsonWebServiceProxy.RequestDescriptor()
                    {
                        AuthHeader = "Bearer " + PortalHelper.Token,
                        Url = UrlUtil.Combine(ApiUrl, "users/{0}".Fmt(userId)),
                        Method = JsonWebServiceProxy.RequestMethods.Get,
                    }, false);

                Log.Trace("GetUser Success");
                return items;
            }
            catch (Exception ex)
            {
                Log.Warn("GetUser Error: {0}", ex.Message);
                return null;
            }
        }

        public async Task<UserProfile> GetUserProfile(string userId)
        {
            try
            {
                // Reads the stored avatar profile of any user. The reply's color and name strings
                // are turned into Unity values through UserProfile's getters.
                var items = await _restService.RemoteGet<UserProfile>(
                    new JsonWebServiceProxy.RequestDescriptor()
                    {
                        AuthHeader = "Bearer " + PortalHelper.Token,
                        Url = UrlUtil.Combine(ApiUrl, "users/{0}/profile".Fmt(userId)),
                        Method = JsonWebServiceProxy.RequestMethods.Get,
                    }, false);

                Log.Trace("GetUserProfile Success");
                return items;
            }
            catch (Exception ex)
            {
                Log.Warn("GetUserProfile Error: {0}", ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Sends no Authorization header, so it only needs ApiUrl to be set.
        /// </summary>
        public async Task<ApiProfileField[]> GetRegisterFields()
        {
            try
            {
                var items = await _restService.RemoteGet<ApiProfileField[]>(
                    new JsonWebServiceProxy.RequestDescriptor()
                    {
                        Url = UrlUtil.Combine(ApiUrl, "settings/profilefields"),
                        Method = JsonWebServiceProxy.RequestMethods.Get,
                    }, false);

                Log.Trace("GetRegisterFields Success");
                return items;
            }
            catch (Exception ex)
            {
                Log.Warn("GetRegisterFields Error: {0}", ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Also unauthenticated. Returns true only when the POST completes without an exception;
        /// the reply is not read.
        /// </summary>
        public async Task<bool> ValidateAccount(string email, string validationCode)
        {
            try
            {
                var data = new ApiConfirmEmailRequest()
                {
                    Id = email,
                    Code = validationCode,
                };

                await _restService.RemoteCall(
                    new JsonWebServiceProxy.RequestDescriptor()
                    {
                        Url = UrlUtil.Combine(ApiUrl, "auth/confirmemail"),
                        Method = JsonWebServiceProxy.RequestMethods.Post,
                        BodyModel = data
                    }, false);

                Log.Trace("ValidateAccount Success");
                return true;
            }
            catch (Exception ex)
            {
                Log.Warn("ValidateAccount Error: {0}", ex.Message);
                return false;
            }
        }

        public async Task<bool> ResendValidationEmail(string email)
        {
            try
            {
                // The email address is placed in the URL path as given, and the POST has no body.
                await _restService.RemoteCall(
                new ApiHelper.RequestDescriptor()
                {
                    Url = UrlUtil.Combine(ApiUrl, "auth/resendconfirmation/{0}".Fmt(email)),
                    Method = ApiHelper.RequestMethods.Post,
                }, false);


                Log.Trace("ResendValidationEmail Success");
                return true;
            }
            catch (Exception ex)
            {
                Log.Warn("ResendValidationEmail Error: {0}", ex.Message);
                return false;
            }
        }

        public async Task<Project> ParseProjectId(string projectId)
        {
            try
            {
                // Same endpoint and reply type as PollOnlineProject; the two differ only in their
                // log text.
                var project = await _restService.RemoteGet<Project>(
                    new JsonWebServiceProxy.RequestDescriptor()
                    {
                        AuthHeader = "Bearer " + PortalHelper.Token,
                        Url = UrlUtil.Combine(ApiUrl, "projects/{0}".Fmt(projectId)),
                        Method = JsonWebServiceProxy.RequestMethods.Get,
                    }, false);

                Log.Trace("ParseProjectId Success");
                return project;
            }
            catch (Exception ex)
            {
                Log.Warn("ParseProjectId Error: {0}", ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Creates a multiplayer room
        /// </summary>
        /// <param name="projectId"></param>
        /// <param name="users">The currently logged in user is automatically 
        /// the room creator. Do not add the room creator to the list of invited users.</param>
        /// <returns></returns>
        public async Task<Room> CreateRoom(int projectId, string[] users, Guid lessonFile)
        {
            // The Guid becomes its 36-character hyphenated form through Guid.ToString().
            try
            {
                var content = new ApiRequestRoom();
                content.projectId = projectId;
                content.users = users;
                content.startingLesson = lessonFile.ToString();

                // RemoteGet is used with the Post method here and in several calls below. It sends
                // BodyModel and returns the reply read as the given type.
                var room = await _restService.RemoteGet<Room>(
                    new JsonWebServiceProxy.RequestDescriptor()
                    {
                        AuthHeader = "Bearer " + PortalHelper.Token,
                        Url = UrlUtil.Combine(ApiUrl, "rooms"),
                        Method = JsonWebServiceProxy.RequestMethods.Post,
                        BodyModel = content,
                    }, false);

                Log.Trace("CreateRoom Success");
                return room;
            }
            catch (Exception ex)
            {
                Log.Warn("CreateRoom Error: {0}", ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Changes the presenter of a multiplayer room
        /// </summary>
        /// <param name="roomId"></param>
        /// <param name="userId"></param>
        /// <returns></returns>
        public async Task<Room> ChangePresenter(string roomId, string userId)
        {
            try
            {
                // Only id is set, so the username field of the posted body stays null.
                var content = new User();
                content.id = userId;

                return await _restService.RemoteGet<Room>(
                    new JsonWebServiceProxy.RequestDescriptor()
                    {
                        AuthHeader = "Bearer " + PortalHelper.Token,
                        Url = UrlUtil.Combine(ApiUrl, "rooms/{0}/presenter".Fmt(roomId)),
                        Method = JsonWebServiceProxy.RequestMethods.Post,
                        BodyModel = content,
                    }, false);
            }
            catch (JsonWebServiceException ex)
            {
                // Proxy failures are logged with their status code and response body; any other
                // exception is logged with its message only. Both return null.
                Log.Warn("CheckIfPresenterCanBeChanged Error: ({0}) {1}", ex.ErrorCode, ex.Response);
                return null;
            }
            catch (Exception ex)
            {
                Log.Warn("CheckIfPresenterCanBeChanged Error: {0}", ex.Message);
                return null;
            }
        }
        /// <summary>
        /// Adds a user to a multiplayer room
        /// </summary>
        /// <param name="roomId"></param>
        /// <param name="userName"></param>
        /// <param name="userId"></param>
        /// <returns></returns>
        public async Task<Room> AddUserToRoom(string roomId, string userName, string userId)
        {
            try
            {
                // Both username and id are sent for the user being added.
                var content = new User();
                content.username = userName;
                content.id = userId;

                var room = await _restService.RemoteGet<Room>(
                    new JsonWebServiceProxy.RequestDescriptor()
                    {
                        AuthHeader = "Bearer " + PortalHelper.Token,
                        Url = UrlUtil.Combine(ApiUrl, "rooms/{0}/users".Fmt(roomId)),
                        Method = JsonWebServiceProxy.RequestMethods.Post,
                        BodyModel = content,
                    }, false);

                Log.Trace("AddUserToRoom Success");
                return room;
            }
            catch (Exception ex)
            {
                Log.Warn("AddUserToRoom Error: {0}", ex.Message);
                return null;
            }

        }

        /// <summary>
        /// Removes a user from a multiplayer room
        /// </summary>
        /// <param name="roomId"></param>
        /// <param name="userId"></param>
        public async Task<Room> RemoveUserFromRoom(string roomId, string userId)
        {
            try
            {
                // Same DELETE as RemoveSelfFromRoom, but the reply is read as Room and logged at
                // trace level.
                var room = await _restService.RemoteGet<Room>(
                    new JsonWebServiceProxy.RequestDescriptor()
                    {
                        AuthHeader = "Bearer " + PortalHelper.Token,
                        Url = UrlUtil.Combine(ApiUrl, "rooms/{0}/users/{1}".Fmt(roomId, userId)),
                        Method = JsonWebServiceProxy.RequestMethods.Delete,
                    }, false);

                Log.Trace("RemoveUserFromRoom Success");
                return room;
            }
            catch (Exception ex)
            {
                Log.Warn("RemoveUserFromRoom Error: {0}", ex.Message);
                return null;
            }
        }

        public async Task<string[]> ParseProjectUsers(string projectId)
        {
            try
            {
                // The reply is a bare string array, not an items container.
                var users = await _restService.RemoteGet<string[]>(
                    new JsonWebServiceProxy.RequestDescriptor()
                    {
                        AuthHeader = "Bearer " + PortalHelper.Token,
                        Url = UrlUtil.Combine(ApiUrl, "projects/{0}/users".Fmt(projectId)),
                        Method = JsonWebServiceProxy.RequestMethods.Get,
                    }, false);


                Log.Trace("ParseProjectUsers Success");
                return users;
            }
            catch (Exception ex)
            {
                Log.Warn("ParseProjectUsers Error: {0}", ex.Message);
                return null;
            }
        }

        public async Task<List<Project>> ParseUsersProjects(string userId)
        {
            try
            {
                var items = await _restService.RemoteGet<ApiProjectContainer>(
                    new JsonWebServiceProxy.RequestDescriptor()
                    {
                        AuthHeader = "Bearer " + PortalHelper.Token,
                        Url = UrlUtil.Combine(ApiUrl, "projects"),
                        Method = JsonWebServiceProxy.RequestMethods.Get,
                    }, false);

                Log.Trace("ParseUsersProjects Success");
                // ToList copies the array into a new list the caller can sort, for example with
                // Project.CompareByLastModified. A missing items array throws here and is reported
                // as null.
                return items.items.ToList();
            }
            catch (Exception ex)
            {
                Log.Warn("ParseUsersProjects Error: {0}", ex.Message);
                return null;
            }
        }

        public async Task<ApiRoom> PollMultiplayerServer(string roomId)
        {
            try
            {
                // Reads the full ApiRoom, including server and voice endpoints, for the given room
                // id.
                var room = await _restService.RemoteGet<ApiRoom>(
                    new JsonWebServiceProxy.RequestDescriptor()
                    {
                        AuthHeader = "Bearer " + PortalHelper.Token,
                        Url = UrlUtil.Combine(ApiUrl, "rooms/{0}".Fmt(roomId)),
                        Method = JsonWebServiceProxy.RequestMethods.Get,
                    }, false);


                Log.Trace("PollMultiplayerServer Success");
                return room;
            }
            catch (Exception ex)
            {
                Log.Warn("PollMultiplayerServer Error: {0}", ex.Message);
                return null;
            }
        }

        public async Task<Project> PollOnlineProject(string projectId)
        {
            try
            {
                var project = await _restService.RemoteGet<Project>(
                    new JsonWebServiceProxy.RequestDescriptor()
                    {
                        AuthHeader = "Bearer " + PortalHelper.Token,
                        Url = UrlUtil.Combine(ApiUrl, "projects/{0}".Fmt(projectId)),
                        Method = JsonWebServiceProxy.RequestMethods.Get,
                    }, false);

                Log.Trace("PollOnlineProject Success");
                return project;
            }
            catch (Exception ex)
            {
                Log.Warn("PollOnlineProject Error: {0}", ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Returns only room invitations addressed to the current UserId. An optional read filter
        /// narrows them further.
        /// </summary>
        public async Task<IEnumerable<Notification>> PollInvitedRooms(bool? isNotificationRead = null)
        {
            try
            {
                var items = await _restService.RemoteGet<ApiNotificationContainer>(
                    new JsonWebServiceProxy.RequestDescriptor()
                    {
                        AuthHeader = "Bearer " + PortalHelper.Token,
                        Url = UrlUtil.Combine(ApiUrl, "notifications"),
                        Method = JsonWebServiceProxy.RequestMethods.Get,
                    }, false);

                Log.Trace("PollInvitedRooms Success");

                // Where is deferred. UserId and the read filter are evaluated when the caller
                // enumerates the result, not inside this try, so a later change to UserId changes
                // what the caller sees.
                var messages = items.items.Where(notif => notif.type == NotificationValue.RoomInvite && notif.userId == PortalHelper.UserId);
                // Null keeps invitations whether read or not. True or false keeps only read or
                // only unread ones.
                if (isNotificationRead != null)
                {
                    messages = messages.Where(notif => notif.read == isNotificationRead.Value);
                }
                return messages;
            }
            catch (Exception ex)
            {
                Log.Warn("PollInvitedRooms Error: {0}", ex.Message);
                return null;
            }
        }

        public async Task PollNotificationRead(string notificationId)
        {
            try
            {
                // PUTs the body true to mark one notification as read. Failures are only logged;
                // the caller cannot tell success from failure.
                await _restService.RemotePut(
                    new JsonWebServiceProxy.RequestDescriptor()
                    {
                        AuthHeader = "Bearer " + PortalHelper.Token,
                        Url = UrlUtil.Combine(ApiUrl, "notifications/{0}/read".Fmt(notificationId)),
                        Method = JsonWebServiceProxy.RequestMethods.Put,
                        BodyModel = true
                    }, false);


                Log.Trace("PollNotificationRead Success");
            }
            catch (Exception ex)
            {
                Log.Warn("PollNotificationRead Error: {0}", ex.Message);
            }
        }
        public async Task<ApiRoom> RemoveSelfFromRoom(string roomId, string userId)
        {
            try
            {
                // Same URL as RemoveUserFromRoom, but the reply is read as ApiRoom and both
                // outcomes are logged at info level.
                var room = await _restService.RemoteGet<ApiRoom>(
                    new JsonWebServiceProxy.RequestDescriptor()
                    {
                        AuthHeader = "Bearer " + PortalHelper.Token,
                        Url = UrlUtil.Combine(ApiUrl, "rooms/{0}/users/{1}".Fmt(roomId, userId)),
                        Method = JsonWebServiceProxy.RequestMethods.Delete,
                    }, false);

                Log.Info("Poll Server Success (DELETE rooms/[roomId]/users/[UserId])");
                return room;
            }
            catch (Exception ex)
            {
                Log.Info("Poll Server Error (DELETE rooms/[roomId]/users/[UserId]) '{0}'", ex.Message);
                return null;
            }
        }

        public async Task<ApiRoom> DeleteMultiplayerRoom(string roomId)
        {
            try
            {
                // The reply to the DELETE is read as ApiRoom and returned, or null on any failure.
                var room = await _restService.RemoteGet<ApiRoom>(
                    new JsonWebServiceProxy.RequestDescriptor()
                    {
                        AuthHeader = "Bearer " + PortalHelper.Token,
                        Url = UrlUtil.Combine(ApiUrl, "rooms/{0}".Fmt(roomId)),
                        Method = JsonWebServiceProxy.RequestMethods.Delete,
                    }, false);

                Log.Trace("DeleteMultiplayerRoom Success");
                return room;
            }
            catch (Exception ex)
            {
                Log.Warn("DeleteMultiplayerRoom Error: {0}", ex.Message);
                return null;
            }
        }

        public async Task<Rooms> GetAllRooms()
        {
            try
            {
                // The log text says PollAllRooms, which is the name to search for in logs from
                // this method.
                var rooms = await _restService.RemoteGet<Rooms>(
                    new ApiHelper.RequestDescriptor()
                    {
                        AuthHeader = "Bearer " + PortalHelper.Token,
                        Url = UrlUtil.Combine(ApiUrl, "rooms"),
                        Method = JsonWebServiceProxy.RequestMethods.Get
                    }, false);

                Log.Trace("PollAllRooms Success");
                return rooms;
            }
            catch (Exception ex)
            {
                Log.Warn("PollAllRooms Error: {0}", ex.Message);
                return null;
            }
        }

        public async Task<IEnumerable<ApiRoom>> GetAllHostedRooms()
        {
            // A failed fetch returns null to the caller instead of an empty sequence.
            var rooms = await GetAllRooms();
            if (rooms == null)
            {
                return null;
            }

            // Deferred filter: rooms whose CreatorId equals UserId at the time the caller
            // enumerates the result.
            return rooms.items.Where(room => room.CreatorId == UserId);
        }

        /// <summary>
        /// Retrieve the current user for the given token
        /// </summary>
        public async Task<User> GetCurrentUser(string token)
        {
            // Uses the token argument instead of the static Token, so it works with a freshly
            // issued token before that token is stored.
            try
            {
                var user = await _restService.RemoteGet<User>(
                    new JsonWebServiceProxy.RequestDescriptor()
                    {
                        AuthHeader = "Bearer " + token,
                        Url = UrlUtil.Combine(ApiUrl, "users/current"),
                        Method = JsonWebServiceProxy.RequestMethods.Get
                    }, false);

                Log.Trace("GetCurrentUser Success");
                return user;
            }
            catch (Exception ex)
            {
                Log.Warn("GetCurrentUser Error: {0}", ex.Message);
                return null;
            }
        }

        public async Task<Publish> PostPublish(int projectId, string platform, CancellationToken token)
        {
            try
            {
                var newPublish = new ApiRequestPublish();
                newPublish.projectId = projectId;
                newPublish.platform = platform;
                newPublish.localBuild = true;   //force Desktop as for now the web page host is the api, and the api as a hosting folder for the files 
                                                //  which may not be accessible without authentication.

                var requestResult = _restService.RemoteGet<Publish>(
                    new JsonWebServiceProxy.RequestDescriptor()
                    {
                        AuthHeader = "Bearer " + PortalHelper.Token,
                        Url = UrlUtil.Combine(ApiUrl, "publishes"),
                        Method = JsonWebServiceProxy.RequestMethods.Post,
                        BodyModel = newPublish
                    }, false);

                // The cancellation token only stops this wait; it is not passed to the request,
                // which keeps running. Cancellation throws OperationCanceledException, the catch
                // below turns it into null, and the caller sees the same result as a failure.
                while (!requestResult.IsCompleted)
                {
                    token.ThrowIfCancellationRequested();
                    await Awaiters.NextFrame;
                }

                Log.Trace("PostPublish Success");
                // The task has completed, so Result does not block. A faulted request throws
                // AggregateException here, which the catch reports as null.
                return requestResult.Result;
            }
            catch (Exception ex)
            {
                Log.Warn("PostPublish Error: {0}", ex.Message);
                return null;
            }
        }

        public async Task<string> GetPublishLog(string publishId, CancellationToken token)
        {
            try
            {
                // Reads the reply as raw text and waits for it with the same cancellable per-frame
                // loop as PostPublish.
                var requestResult = _restService.RemoteGetString(
                    new JsonWebServiceProxy.RequestDescriptor()
                    {
                        AuthHeader = "Bearer " + PortalHelper.Token,
                        Url = UrlUtil.Combine(ApiUrl, "publishes/{0}/log".Fmt(publishId)),
                        Method = JsonWebServiceProxy.RequestMethods.Get,
                    }, false);

                while (!requestResult.IsCompleted)
                {
                    token.ThrowIfCancellationRequested();
                    await Awaiters.NextFrame;
                }

                Log.Trace("GetPublishLog Success");
                return requestResult.Result;
            }
            catch (Exception ex)
            {
                Log.Warn("GetPublishLog Error: {0}", ex.Message);
                return null;
            }
        }

        public async Task<Publish> GetPublish(string publishId, CancellationToken token)
        {
            try
            {
                // Fetches one publish's id and status. Waiting, cancellation and failure work as
                // in PostPublish.
                var requestResult = _restService.RemoteGet<Publish>(
                    new JsonWebServiceProxy.RequestDescriptor()
                    {
                        AuthHeader = "Bearer " + PortalHelper.Token,
                        Url = UrlUtil.Combine(ApiUrl, "publishes/{0}".Fmt(publishId)),
                        Method = JsonWebServiceProxy.RequestMethods.Get
                    }, false);

                while (!requestResult.IsCompleted)
                {
                    token.ThrowIfCancellationRequested();
                    await Awaiters.NextFrame;
                }

                Log.Trace("Get Publish Success");
                return requestResult.Result;
            }
            catch (Exception ex)
            {
                Log.Warn("Get Publish Error: {0}", ex.Message);
                return null;
            }
        }

        public async Task<byte[]> GetPublishFileBytes(string projectId, string filePath)
        {
            try
            {
                // Loads the whole file into memory and has no cancellation. StreamPublishedFile
                // requests the same URL but writes the reply to a path.
                var bytes = await _restService.RemoteGetBytes(
                    new JsonWebServiceProxy.RequestDescriptor()
                    {
                        AuthHeader = "Bearer " + PortalHelper.Token,
                        Url = UrlUtil.Combine(ApiUrl, "publishes/{0}/files/{1}".Fmt(projectId, filePath)),
                        Method = JsonWebServiceProxy.RequestMethods.Get,
                    }, false);


                Log.Trace("GetPublishFileBytes Success");
                return bytes;
            }
            catch (Exception ex)
            {
                Log.Warn("GetPublishFileBytes Error: {0}", ex.Message);
                return null;
            }
        }

        public async Task<string> GetPublishFileManifest(string publishId, CancellationToken token)
        {
            try
            {
                // The manifest is returned as raw text, so the caller parses it. Waiting and
                // cancellation work as in PostPublish.
                var requestResult = _restService.RemoteGetString(
                    new JsonWebServiceProxy.RequestDescriptor()
                    {
                        AuthHeader = "Bearer " + PortalHelper.Token,
                        Url = UrlUtil.Combine(ApiUrl, "publishes/{0}/filemanifest.xml".Fmt(publishId)),
                        Method = JsonWebServiceProxy.RequestMethods.Get,
                    }, false);

                while (!requestResult.IsCompleted)
                {
                    token.ThrowIfCancellationRequested();
                    await Awaiters.NextFrame;
                }

                Log.Trace("GetPublishFileManifest Success");
                return requestResult.Result;
            }
            catch (Exception ex)
            {
                Log.Warn("GetPublishFileManifest Error: {0}", ex.Message);
                return null;
            }
        }

        public async Task<UserProfile> SetAvatarSettings(UserProfile.AvatarColors colors, UserProfile.AvatarNames name)
        {
            try
            {
                // A fresh profile is built, so only the color and name fields are sent; id and
                // name stay null in the body. The target is the current UserId's profile.
                var profile = new UserProfile();
                profile.SetAvatarColors(colors);
                profile.SetAvatarName(name);

                var colorResult = await _restService.RemoteGet<UserProfile>(
                    new JsonWebServiceProxy.RequestDescriptor()
                    {
                        AuthHeader = "Bearer " + PortalHelper.Token,
                        Url = UrlUtil.Combine(ApiUrl, "users/{0}/profile".Fmt(PortalHelper.UserId)),
                        Method = JsonWebServiceProxy.RequestMethods.Post,
                        BodyModel = profile
                    }, false);

                Log.Trace("SetAvatarSettings Success");
                return colorResult;
            }
            catch (Exception ex)
            {
                Log.Warn("SetAvatarSettings Error: {0}", ex.Message);
                return null;
            }
        }

        public async Task<ApiRelease> GetExplorerVersion()
        {
            try
            {
                // Picks the first release whose name is exactly "explorer", comparing
                // case-sensitively. It returns null when none matches or the request fails, and
                // the log text reuses the ParseProjectId wording.
                var releases = await _restService.RemoteGet<ApiRelease[]>(
                    new JsonWebServiceProxy.RequestDescriptor()
                    {
                        AuthHeader = "Bearer " + PortalHelper.Token,
                        Url = UrlUtil.Combine(ApiUrl, "products/latest"),
                        Method = JsonWebServiceProxy.RequestMethods.Get,
                    }, false);

                Log.Trace("ParseProjectId Success");
                foreach (var release in releases)
                {
                    if (release.name == "explorer")
                    {
                        return release;
                    }
                }

                return null;
            }
            catch (Exception ex)
            {
                Log.Warn("ParseProjectId Error: {0}", ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Convenience overload that reads the current static session values at call time.
        /// </summary>
        public Task<string> LicensesGrant(MelleVoProduct product, string machineKey)
        {
            return LicensesGrant(product, machineKey, ApiUrl, UserId, Token);
        }

        /// <summary>
        /// Takes the address, user and token explicitly, so a license can be granted with values
        /// not yet stored in the static properties.
        /// </summary>
        public async Task<string> LicensesGrant(MelleVoProduct product, string machineKey, string apiUrl, string userId, string token)
        {
            try
            {
                var grantLicenseData = new GrantLicenseData();
                grantLicenseData.UserId = userId;
                grantLicenseData.Quantity = 1;
                // Exactly one flag is true for each of the two listed products, and both are false
                // for any other value. This overrides the true defaults of GrantLicenseData.
                grantLicenseData.RequestEditor = product == MelleVoProduct.TalsalioEditor;
                grantLicenseData.RequestXplorer = product == MelleVoProduct.XplorerPlayer;
                grantLicenseData.MachineKey = machineKey;

                var licenseData =
                    await _restService.RemoteGet<GrantResponse>(
                        new JsonWebServiceProxy.RequestDescriptor()
                        {
                            AuthHeader = "Bearer " + token,
                            Url = UrlUtil.Combine(apiUrl, "licenses/grant"),
                            Method = JsonWebServiceProxy.RequestMethods.Post,
                            BodyModel = grantLicenseData
                        }, false);

                Log.Trace("LicensesGrant Success");
                // Returns the license text from the reply; it is null on any failure.
                return licenseData.License;
            }
            catch (Exception ex)
            {
                Log.Warn("LicensesGrant Error: {0}", ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Convenience overload that uses the current ApiUrl.
        /// </summary>
        public Task<bool> LicensesReturn(ApiLicenseReturn apiChainItemContent)
        {
            return LicensesReturn(apiChainItemContent, ApiUrl);
        }

        public async Task<bool> LicensesReturn(ApiLicenseReturn apiChainItemContent, string apiUrl)
        {
            try
            {
                // Sends no Authorization header; the returned license content is the only thing
                // posted.
                await _restService.RemoteCall(
                    new JsonWebServiceProxy.RequestDescriptor()
                    {
                        Url = UrlUtil.Combine(apiUrl, "licenses/return"),
                        Method = JsonWebServiceProxy.RequestMethods.Post,
                        BodyModel = apiChainItemContent
                    }, false);

                Log.Trace("LicensesReturn Success");
                return true;
            }
            catch (Exception ex)
            {
                Log.Warn("LicensesReturn Error: {0}", ex.Message);
                return false;
            }
        }

        public async Task<bool> GetFeature(string featureName)
        {
            try
            {
                // Fetches every feature and uses the first item whose name matches exactly,
                // comparing case-sensitively.
                var features = await _restService.RemoteGet<Features>(
                    new JsonWebServiceProxy.RequestDescriptor()
                    {
                        AuthHeader = "Bearer " + PortalHelper.Token,
                        Url = UrlUtil.Combine(ApiUrl, "features"),
                        Method = JsonWebServiceProxy.RequestMethods.Get,
                    }, false);

                Log.Trace("Features Success");

                foreach (var items in features.items)
                {
                    if (items.name == featureName)
                    {
                        return items.isEnabled;
                    }
                }

                // False means the feature is disabled, not listed, or the request failed; the
                // caller cannot tell these apart.
                return false;
            }
            catch (Exception ex)
            {
                Log.Warn("Features Error: {0}", ex.Message);
                return false;
            }
        }
        /// <summary>
        /// Resolves a short name to an API address. Configured names map to their configured URL,
        /// and any other name is wrapped in ServerScheme and ServerDomain.
        /// </summary>
        public string ServerNameToAddress(string serverName)
        {
            // Lower-casing only affects the built address, since the dictionary lookup already
            // ignores case. A null name throws NullReferenceException here.
            serverName = serverName.ToLower();

            if (_serverAddresses.ContainsKey(serverName))
            {
                return _serverAddresses[serverName];
            }

            // For example, "Demo" not in the configured list becomes ServerScheme + "demo" +
            // ServerDomain.
            return "{0}{1}{2}".Fmt(ServerScheme, serverName, ServerDomain);
        }

        /// <summary>
        /// Inverse of ServerNameToAddress. It returns the configured name for a known address, the
        /// middle part of a scheme-plus-domain address, or "" when neither applies.
        /// </summary>
        public string ServerAddressToName(string serverAddress)
        {
            // Trailing path separators are removed so that an address ending with a separator
            // matches the same key or suffix as one without.
            serverAddress = serverAddress.ToLower().TrimEnd(UrlUtil.PathSeparators);

            var result = "";

            if (_serverNames.ContainsKey(serverAddress))
            {
                result = _serverNames[serverAddress];
            }
            else if (serverAddress.StartsWith(ServerScheme) && serverAddress.EndsWith(ServerDomain))
            {
                // ServerScheme is 8 characters and ServerDomain is 19. A 31-character address
                // built around "demo" gives Substring(8, 31 - 8 - 19 = 4), which is "demo".
                result = serverAddress.Substring(ServerScheme.Length, serverAddress.Length - ServerScheme.Length - ServerDomain.Length);
            }

            if (!string.IsNullOrEmpty(result))
            {
                // Title-casing applies to configured names too. For example, "demo" becomes
                // "Demo", and "staging server" becomes "Staging Server"; words already all in
                // upper case are left unchanged.
                result = CultureInfo.CurrentCulture.TextInfo.ToTitleCase(result);
            }

            return result;
        }

        void PopulateKnownServerList(Settings settings)
        {
            // Settings.Servers must not be null, or the foreach throws NullReferenceException
            // during construction.
            foreach (var server in settings.Servers)
            {
                Assert.That(!_serverNames.ContainsKey(server.ServerName), "Cannot link multiple addresses to a single name");
                // A repeated ServerName, even one that differs only in case, makes Dictionary.Add
                // throw ArgumentException.
                _serverAddresses.Add(server.ServerName, server.ServerUrl);

                //always pull server name at Server URL first, and first one always is live version
                if (!_serverNames.ContainsKey(server.ServerUrl))
                {
                    // Several names may share one URL, but only the first listed name is kept for
                    // the reverse lookup.
                    _serverNames.Add(server.ServerUrl, server.ServerName);
                }
            }
        }

        /// <summary>
        /// Starts a download of a published file to saveToFullPath and returns the proxy's stream
        /// handle at once. Progress, completion and cancellation are handled through that handle
        /// and the token passed to the proxy.
        /// </summary>
        public JsonWebServiceProxy.FileDownloadStream StreamPublishedFile(string projectId, string filePath, string saveToFullPath, CancellationToken token)
        {
            try
            {
                // Only exceptions thrown while starting the download reach the catch below. They
                // are logged without their details, and the method returns null.
                var result = _restService.RemoteCallFileStream(
                    new JsonWebServiceProxy.RequestDescriptor()
                    {
                        AuthHeader = "Bearer " + PortalHelper.Token,
                        Url = UrlUtil.Combine(ApiUrl, "publishes/{0}/files/{1}".Fmt(projectId, filePath)),
                    }, saveToFullPath, token);


                Log.Trace("StreamPublishedFile Success");
                return result;
            }
            catch
            {
                Log.Trace("StreamPublishedFile Error");
                return null;
            }
        }
    }
}
