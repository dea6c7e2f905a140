/*
 * Reads xAPI launch parameters from the query string of a launch URL: LRS endpoint and
 * credentials, actor, activity id, registration and any extra parameters. Every public TryParse
 * method first calls ParseUrlIntoParams, which splits and unescapes the query into a dictionary.
 * That dictionary is kept until a different URL string arrives, so repeated calls with one URL
 * parse it once. The cached URL and dictionary are instance state shared by all methods and
 * guarded by no lock. A URL that is not a well-formed absolute URI leaves the dictionary empty, so
 * each TryParse method then returns false.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using System.Collections.Specialized;

namespace ModestTree.Xapi
{
    public class XapiLaunchUrlHelper
    {
        /// <summary>
        /// URL last passed to ParseUrlIntoParams; an equal string means _parameterValuePairs can be
        /// reused.
        /// </summary>
        String _cachedUrl;
        /// <summary>
        /// Parameter name to unescaped value; the value is null when its pair did not contain
        /// exactly one '='.
        /// </summary>
        Dictionary<string, string> _parameterValuePairs;

        /// <summary>
        /// The auth value is split on spaces and its first word, lowercased, picks the config kind.
        /// 'Basic user:pass' yields two credentials for CreateBasicAuthConfig, while 'Basic abc'
        /// with no colon is passed whole to CreateBasicAuthEncodedConfig as an already-encoded
        /// token.
        /// </summary>
        public Boolean TryParseLrsConfigDataFromUrl (String url, out LrsConfigData result)
        {
            ParseUrlIntoParams(url);
            if (!_parameterValuePairs.ContainsKey ("auth")) {
                result = null;
                return false;
            }

            string[] authParts = _parameterValuePairs ["auth"].Split (' ');

            string authType = authParts [0].ToLower ();

            // Every query parameter outside the known launch keys is handed to the config
            // unchanged; see ParseAdditionalParameters.
            var customParams = ParseAdditionalParameters(url);

            if (authType == "basic") {
                var authCreds = authParts [1].Split (':');
                // A credential with two colons, such as 'user:pa:ss', splits into three parts and
                // so takes the encoded-token branch.
                if (authCreds.Length == 2) {
                    string user = authCreds[0];
                    string pass = authCreds[1];
                    result = LrsConfigData.CreateBasicAuthConfig(_parameterValuePairs["endpoint"], user, pass, customParams);
                } else {
                    string basicAuth = authParts[1];
                    result = LrsConfigData.CreateBasicAuthEncodedConfig(_parameterValuePairs["endpoint"], basicAuth, customParams);
                }
            } else {
                Log.Warn("Unknown Auth token type encountered, setting outgoing auth header to use given auth value");
                // Just set outgoing auth header to given auth token
                result = LrsConfigData.CreateCustomConfig(_parameterValuePairs["endpoint"], _parameterValuePairs["auth"], customParams);
            }

            return true;
        }

        /// <summary>
        /// Returns success and populates actorData with data parsed from actor parameter in the xAPI launch URL as defined by https://github.com/adlnet/xapi-launch/blob/master/10_Draft/xAPI-Launch.md
        /// </summary>
        public bool TryParseActorDataFromUrl(String url, out ActorData result)
        {
            ParseUrlIntoParams(url);
            if (!_parameterValuePairs.ContainsKey ("actor")) {
                result = null;
                return false;
            }

            // The actor parameter must be JSON after unescaping; JObject.Parse throws on anything
            // else instead of returning false.
            var jsonActorData = JObject.Parse(_parameterValuePairs ["actor"]);

            result = new ActorData ();

            JToken objectType;
            if (jsonActorData.TryGetValue("objectType", out objectType)) {
                // objectType is compared case-insensitively; 'Group' sets ActorType and then
                // throws NotImplementedException, so a group never produces a result.
                if (objectType.ToString().ToLower () == "group") {
                    result.ActorType = ActorData.ActorTypes.Group;
                    throw new NotImplementedException (String.Format ("xAPI Launch URL for a group as an Actor is currently unsupported, contact us for support with format '{0}'", _parameterValuePairs ["actor"]));
                }
            }

            // Default to agent if no objectType is given, or if it is not group
            result.ActorType = ActorData.ActorTypes.Agent;

            // name, mbox, mbox_sha1sum, openid and account may each arrive as a plain value or as
            // a JSON array, in which case only the first element is read.
            JToken name;
            if (jsonActorData.TryGetValue("name", out name)) {
                JArray array = name as JArray;
                if (array != null) {
                    result.Name = array[0].ToString ();
                    // Uri.UnescapeDataString decodes percent escapes but leaves '+' alone, so '+'
                    // is turned into a space here: 'Test+User' becomes 'Test User'.
                    result.Name = result.Name.Replace ('+', ' ');
                } else {
                    if (name.Type == JTokenType.String) {
                        result.Name = name.ToObject<String> ();
                        result.Name = result.Name.Replace ('+', ' ');
                    }
                }
            }

            JToken mbox;
            // Only one identifier is taken, tried in the order mbox, account, mbox_sha1sum,
            // openid; an actor carrying both mbox and openid gets IfiType Email and no OpenId.
            if (jsonActorData.TryGetValue("mbox", out mbox)) {
                result.IfiType = ActorData.IfiTypes.Email;

                JArray array = mbox as JArray;
                if (array != null) {
                    result.Email = array[0].ToString ();
                } else {
                    if (mbox.Type == JTokenType.String) {
                        result.Email = mbox.ToObject<String> ();
                    }
                }
            } else {
                JToken account;
                if (jsonActorData.TryGetValue ("account", out account)) {
                    result.IfiType = ActorData.IfiTypes.Account;
                    result.Account = new ActorData.ActorAccountData();

                    var accountArray = account as JArray;

                    var jsonAccount = accountArray != null ? accountArray [0] as JObject : account as JObject;

                    JToken homePage;
                    // Launch-style and statement-style key names are both accepted; since ||
                    // short-circuits, accountServiceHomePage wins over homePage and accountName
                    // over name.
                    if(jsonAccount.TryGetValue("accountServiceHomePage", out homePage) || jsonAccount.TryGetValue("homePage", out homePage)) {
                        result.Account.HomePage = homePage.ToString();
                    }

                    JToken accountName;
                    if(jsonAccount.TryGetValue("accountName", out accountName) || jsonAccount.TryGetValue ("name", out accountName)) {

                        result.Account.Name = accountName.ToString();
                    }
                } else {
                    JToken mboxSha;
                    if (jsonActorData.TryGetValue ("mbox_sha1sum", out mboxSha)) {
                        result.IfiType = ActorData.IfiTypes.EmailSha1;

                        JArray array = mboxSha as JArray;

                        result.EmailSha1 = array != null ? array [0].ToString () : mboxSha.ToString ();
                    } else {
                        JToken openId;
                        if (jsonActorData.TryGetValue ("openid", out openId)) {
                            result.IfiType = ActorData.IfiTypes.OpenId;

                            JArray array = openId as JArray;

                            result.OpenId = array != null ? array [0].ToString () : openId.ToString ();
                        } else {
                            // Returning false here still leaves result holding the partly filled
                            // ActorData, with ActorType and possibly Name set.
                            Log.Warn ("Unable to parse identifying Actor component in launch URL of actor '" + _parameterValuePairs ["actor"] + "'");
                            return false;
                        }
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Returns success and sets activityId if activity_id or activityid specified in launch URL
        /// </summary>
        public Boolean TryParseActivityIdFromUrl(String url, out String activityId)
        {
            ParseUrlIntoParams(url);
            // activity_id is checked first, so when both spellings appear activityid is ignored.
            if (_parameterValuePairs.ContainsKey ("activity_id")) {
                activityId = _parameterValuePairs ["activity_id"];
                return true;
            }
            else if(_parameterValuePairs.ContainsKey ("activityid")) {
                activityId = _parameterValuePairs ["activityid"];
                return true;

            } else {
                activityId = null;
                return false;
            }
        }

        /// <summary>
        /// Returns success and populates registration if registration given in launch URL
        /// </summary>
        public Boolean TryParseRegistrationFromUrl(String url, out String registration)
        {
            ParseUrlIntoParams(url);
            // A bare 'registration' with no '=' is stored with a null value, so this returns true
            // with registration null.
            if (_parameterValuePairs.ContainsKey ("registration")) {
                registration = _parameterValuePairs ["registration"];
                return true;
            } else {
                registration = null;
                return false;
            }
        }

        void ParseUrlIntoParams (String url)
        {
            // String == compares by value, so only an identical URL string reuses the parsed
            // dictionary.
            if (_cachedUrl == url) {
                return;
            }

            // The cache is updated before the well-formedness check, so a malformed URL stays
            // cached with an empty dictionary and later calls with it return at once.
            _cachedUrl = url;
            _parameterValuePairs = new Dictionary<string, string>();

            if (!Uri.IsWellFormedUriString (url, UriKind.Absolute)) {
                return;
            }

            string queryString = url.Substring(url.IndexOf("?") + 1);
            string[] paramSet = queryString.Split ('&');

            foreach(string pair in paramSet) {
                string[] splitPair = pair.Split ('=');
                // Example: 'a=1' stores a → '1', 'flag' stores flag → null, and 'x=1=2' splits
                // into three parts, so x → null.
                var valueString = splitPair.Length == 2 ? splitPair [1] : null;

                String value = null;
                if (valueString != null) {
                    value = Uri.UnescapeDataString(valueString);
                }

                // Dictionary.Add throws ArgumentException on a name it already holds, so each
                // parameter name must appear at most once in the URL.
                _parameterValuePairs.Add (splitPair [0], value);
            }
        }

        NameValueCollection ParseAdditionalParameters(String url)
		{
            ParseUrlIntoParams(url);
            var result = new NameValueCollection();

			// Matching uses List.Contains, which is case-sensitive, so 'Endpoint' or 'AUTH' counts
			// as an additional parameter; null values are copied across as they are.
			var existingConfigParams = new List<string>()
			{
				"endpoint", "auth", "actor", "registration" ,"activity_id", "activityid", "activity_platform", "Accept-Language",
				"grouping", "content_endpoint", "content_token", "top", "left", "width", "height"
			};

			foreach (var pair in _parameterValuePairs)
			{
				if (!existingConfigParams.Contains (pair.Key)) {
					result.Add (pair.Key, pair.Value);
				}
			}

            return result;
		}
    }
}
