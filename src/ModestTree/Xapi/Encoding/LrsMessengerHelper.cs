using System;
using System.Linq;
using System.Collections.Generic;
using System.Text;
using System.Collections.Specialized;
using ModestTree.Util;

namespace ModestTree.Xapi.Encoding
{
    /// <summary>
    /// Builds request URLs and auth headers from the current config; every builder reads whatever
    /// config was last set.
    /// </summary>
    public class LrsMessengerHelper
    {
        LrsConfigData _cachedLrsConfig;

        public LrsMessengerHelper(LrsConfigData data)
        {
            _cachedLrsConfig = data;
        }

        /// <summary>
        /// Replaces the config used by all later calls; earlier built URLs are unaffected.
        /// </summary>
        public void SetLrsConfigData(LrsConfigData data)
        {
            _cachedLrsConfig = data;
        }

        /// <summary>
        /// Throws for any config type other than the three handled here.
        /// </summary>
        public string GetAuthHeaderValue()
        {
            if (_cachedLrsConfig.ConfigType == ConfigType.Basic)
            {
                var concatKeySecret = string.Format("{0}:{1}",
                    _cachedLrsConfig.Key,
                    _cachedLrsConfig.Secret);

                // ASCII encoding turns non-ASCII characters in the key or secret into '?' before
                // encoding.
                var keySecretEnc = Convert.ToBase64String(System.Text.Encoding.ASCII.GetBytes(concatKeySecret));

                return string.Format("Basic {0}", keySecretEnc);
            }
            else if (_cachedLrsConfig.ConfigType == ConfigType.BasicEncoded)
            {
                // AuthEncoded is expected to be already Base64 encoded; only the scheme is
                // prefixed.
                return string.Format("Basic {0}", _cachedLrsConfig.AuthEncoded);
            }
            else if (_cachedLrsConfig.ConfigType == ConfigType.Custom)
            {
                // Returned as is, so the configured value must hold the full header including its
                // scheme.
                return _cachedLrsConfig.CustomAuthFull;
            }

            throw new NotImplementedException(string.Format(
                "Parsing config type '{0}' into an auth header not implemented",
                _cachedLrsConfig.ConfigType));
        }

        public string BuildGetStatementUrl(StatementQueryData queryData)
        {
            var result = UrlUtil.Combine(_cachedLrsConfig.EndPoint, "statements");

            var queryArgs = XapiQueryArgsHelper.BuildStatementQueryArgs(queryData);

            // Additional config parameters are anything like custom authentication params or
            // anything else not defined in the standards
            if (_cachedLrsConfig.AdditionalConfigParameters != null)
            {
                // Appended after the standard query args, so a key present in both gets both
                // values.
                queryArgs.Add(_cachedLrsConfig.AdditionalConfigParameters);
            }

            return result + XapiQueryArgsHelper.ToQueryString(queryArgs);
        }

        public string BuildGetMoreStatementsUrl(string moreIrl)
        {
            var commonUrl = FindLargestCommonUrlOverlap(
                _cachedLrsConfig.EndPoint, moreIrl);

            // With no overlap the whole endpoint is kept and the link is simply appended.
            var abridgedUrl = _cachedLrsConfig.EndPoint.RemoveFromEnd(commonUrl);

            var linkedUrl = UrlUtil.Combine(abridgedUrl, moreIrl);

            if (_cachedLrsConfig.AdditionalConfigParameters == null
                || _cachedLrsConfig.AdditionalConfigParameters.Count == 0)
            {
                return linkedUrl;
            }

            // Additional config parameters are anything like custom authentication stuff or
            // anything else not defined in the standards
            var combinedAdditionalParams = new NameValueCollection();
            var cachedParams = _cachedLrsConfig.AdditionalConfigParameters;

            // Values already in the link are not added again, so repeated paging does not stack
            // duplicate parameters.
            var linkedParams = XapiQueryArgsHelper.GetQueryParams(linkedUrl);

            for (int i = 0; i < cachedParams.Count; i++)
            {
                var key = cachedParams.AllKeys[i];
                // Builds a list so matched values can be removed without touching the config
                // collection.
                var values = cachedParams.GetValues(key).ToList();

                // Remove any duplicate entries so that our cached params take priority over
                // what is in the more url
                if (linkedParams[key] != null)
                {
                    foreach (string linkedValue in linkedParams.GetValues(key))
                    {
                        if (values.Contains(linkedValue))
                        {
                            // Removes only the first matching occurrence.
                            values.Remove(linkedValue);
                        }
                    }
                }

                foreach (string val in values)
                {
                    combinedAdditionalParams.Add(key, val);
                }
            }

            return XapiQueryArgsHelper.AppendQueryParams(
                linkedUrl, combinedAdditionalParams);
        }

        public string BuildSendStatementUrl()
        {
            var url = UrlUtil.Combine(_cachedLrsConfig.EndPoint, "statements");
            // Unlike the other builders there are no standard args here, only the config
            // parameters.
            return url + XapiQueryArgsHelper.ToQueryString(_cachedLrsConfig.AdditionalConfigParameters);
        }

        public string BuildStateResourceUrl(StateRequestData requestData)
        {
            var result = UrlUtil.Combine(_cachedLrsConfig.EndPoint, "activities/state");

            var queryArgs = XapiQueryArgsHelper.BuildStateRequestQueryArgs(requestData);

            // Additional config parameters are anything like custom authentication stuff or
            // anything else not defined in the standards
            if (_cachedLrsConfig.AdditionalConfigParameters != null)
            {
                queryArgs.Add(_cachedLrsConfig.AdditionalConfigParameters);
            }

            return result + XapiQueryArgsHelper.ToQueryString(queryArgs);
        }

        public string BuildActivityProfileResourceUrl(
            ActivityProfileRequestData requestData)
        {
            var result = UrlUtil.Combine(_cachedLrsConfig.EndPoint, "activities/profile");

            var queryArgs = XapiQueryArgsHelper.BuildActivityProfileRequestQueryArgs(requestData);

            // Additional config parameters are anything like custom authentication stuff or
            // anything else not defined in the standards
            if (_cachedLrsConfig.AdditionalConfigParameters != null)
            {
                queryArgs.Add(_cachedLrsConfig.AdditionalConfigParameters);
            }

            return result + XapiQueryArgsHelper.ToQueryString(queryArgs);
        }

        public string BuildAgentProfileResourceUrl(AgentProfileRequestData requestData)
        {
            var result = UrlUtil.Combine(_cachedLrsConfig.EndPoint, "agents/profile");

            var queryArgs = XapiQueryArgsHelper.BuildAgentProfileRequestQueryArgs(requestData);

            // Additional config parameters are anything like custom authentication stuff or
            // anything else not defined in the standards
            if (_cachedLrsConfig.AdditionalConfigParameters != null)
            {
                queryArgs.Add(_cachedLrsConfig.AdditionalConfigParameters);
            }

            return result + XapiQueryArgsHelper.ToQueryString(queryArgs);
        }

        public string BuildAgentsResourceUrl(AgentsRequestData requestData)
        {
            var result = UrlUtil.Combine(_cachedLrsConfig.EndPoint, "agents");

            var queryArgs = XapiQueryArgsHelper.BuildAgentsRequestQueryArgs(requestData);

            // Additional config parameters are anything like custom authentication stuff or
            // anything else not defined in the standards
            if (_cachedLrsConfig.AdditionalConfigParameters != null)
            {
                queryArgs.Add(_cachedLrsConfig.AdditionalConfigParameters);
            }

            return result + XapiQueryArgsHelper.ToQueryString(queryArgs);
        }

        public string BuildActivitiesResourceUrl(ActivitiesRequestData requestData)
        {
            var result = UrlUtil.Combine(_cachedLrsConfig.EndPoint, "activities");

            var queryArgs = XapiQueryArgsHelper.BuildActivitiesRequestQueryArgs(requestData);
            // Additional config parameters are anything like custom authentication stuff or
            // anything else not defined in the standards
            if (_cachedLrsConfig.AdditionalConfigParameters != null)
            {
                queryArgs.Add(_cachedLrsConfig.AdditionalConfigParameters);
            }

            return result + XapiQueryArgsHelper.ToQueryString(queryArgs);
        }

        public string BuildAboutResourceUrl()
        {
            var result = UrlUtil.Combine(_cachedLrsConfig.EndPoint, "about");
            // Has no standard args; the collection exists so the config parameters share the same
            // formatting path.
            var queryArgs = new NameValueCollection();

            // Additional config parameters are anything like custom authentication stuff or
            // anything else not defined in the standards
            if (_cachedLrsConfig.AdditionalConfigParameters != null)
            {
                queryArgs.Add(_cachedLrsConfig.AdditionalConfigParameters);
            }

            return result + XapiQueryArgsHelper.ToQueryString(queryArgs);
        }

        // We use the neat trick to find longest partial match from the end of url1
        // to the start of url2 from https://stackoverflow.com/questions/274861/how-do-i-calculate-the-longest-overlapping-piece-of-two-strings
        // Thanks!
        private string FindLargestCommonUrlOverlap(string url1, string url2)
        {
            // Tries the longest length first, so the first match is the largest overlap; returns
            // an empty string when no suffix of url1 equals a prefix of url2.
            for (int i = Math.Min(url1.Length, url2.Length); i > 0; i--)
            {
                var sub1 = url1.Substring(url1.Length - i, i);
                var sub2 = url2.Substring(0, i);

                if (sub1 == sub2)
                    return sub1;
            }

            return "";
        }
    }
}
