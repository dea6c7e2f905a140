/*
 * Turns request data for the xAPI state, activity profile, agent profile, agents, activities and
 * statements endpoints into name/value query arguments, and converts such collections to and from
 * URL query text. Each Build method adds a parameter only when its source value is non-null.
 * Agents are first encoded with XapiDataEncoder.EncodeActorData and serialized to JSON with
 * Json.NET, then sent as that parameter's text. ToQueryString later escapes the collections,
 * AppendQueryParams uses it to extend a URL, and GetQueryParams reads parameters back out of a
 * URL. No state is kept between calls.
 */
using System;
using System.Text;
using ModestTree.Xapi.Encoding;
using ModestTree;
using ModestTree.Util.Debugging;
using Newtonsoft.Json;
using System.Collections.Specialized;

namespace ModestTree.Xapi.Encoding
{
    // Utility for building URL query args (set of name/value pairs) to send in an HTTP request
    // for the different xAPI endpoints
    public class XapiQueryArgsHelper
    {
        /// <summary>
        /// Adds state endpoint args in the order activityId, registration, agent, stateId. The
        /// agent goes out as raw JSON text, which ToQueryString later percent-escapes.
        /// </summary>
        public static NameValueCollection BuildStateRequestQueryArgs(StateRequestData requestData)
        {
            NameValueCollection arguments = new NameValueCollection();

            if (requestData.ActivityId != null)
            {
                arguments.Add("activityId", requestData.ActivityId);
            }

            if (requestData.Registration != null)
            {
                arguments.Add("registration", requestData.Registration);
            }

            if (requestData.Agent != null)
            {
                var agentDto = XapiDataEncoder.EncodeActorData(requestData.Agent);
                var agentJson = JsonConvert.SerializeObject(agentDto);
                arguments.Add("agent", agentJson);
            }

            if (requestData.StateId != null)
            {
                arguments.Add("stateId", requestData.StateId);
            }

            return arguments;
        }

        /// <summary>
        /// Only activityId and profileId are sent, each omitted when null. An empty request
        /// therefore yields an empty collection, which ToQueryString turns into an empty string.
        /// </summary>
        public static NameValueCollection BuildActivityProfileRequestQueryArgs(ActivityProfileRequestData requestData)
        {
            NameValueCollection arguments = new NameValueCollection();

            if (requestData.ActivityId != null)
            {
                arguments.Add("activityId", requestData.ActivityId);
            }

            if (requestData.ProfileId != null)
            {
                arguments.Add("profileId", requestData.ProfileId);
            }

            return arguments;
        }

        /// <summary>
        /// Sends the agent as JSON plus the optional profileId.
        /// </summary>
        public static NameValueCollection BuildAgentProfileRequestQueryArgs(AgentProfileRequestData requestData)
        {
            NameValueCollection arguments = new NameValueCollection();

            // The URL query params is an Actor object which specifies the Agent (or Group) whose particular aspect is being requested
            if (requestData.Agent != null)
            {
                var agentDto = XapiDataEncoder.EncodeActorData(requestData.Agent);
                var agentJson = JsonConvert.SerializeObject(agentDto);
                arguments.Add("agent", agentJson);
            }

            if (requestData.ProfileId != null)
            {
                arguments.Add("profileId", requestData.ProfileId);
            }

            return arguments;
        }

        /// <summary>
        /// Uses the same agent JSON encoding as above, with no other parameters.
        /// </summary>
        public static NameValueCollection BuildAgentsRequestQueryArgs(AgentsRequestData requestData)
        {
            NameValueCollection arguments = new NameValueCollection();

            // The URL query params is an Actor object which specifies the Agent (or Group) whose particular aspect is being requested
            if (requestData.Agent != null)
            {
                var agentDto = XapiDataEncoder.EncodeActorData(requestData.Agent);
                var agentJson = JsonConvert.SerializeObject(agentDto);
                arguments.Add("agent", agentJson);
            }

            return arguments;
        }

        /// <summary>
        /// Sends only activityId, and only when it is set.
        /// </summary>
        public static NameValueCollection BuildActivitiesRequestQueryArgs(ActivitiesRequestData requestData)
        {
            NameValueCollection arguments = new NameValueCollection();

            if (requestData.ActivityId != null)
            {
                arguments.Add("activityId", requestData.ActivityId);
            }

            return arguments;
        }

        /// <summary>
        /// Maps statement query fields to xAPI parameter names that differ from the property names
        /// in places: VerbId goes out as verb, ActivityId as activity, QueryResponseLimit as limit,
        /// IncludeAttachments as attachments and SortAscending as ascending.
        /// </summary>
        public static NameValueCollection BuildStatementQueryArgs(StatementQueryData queryData)
        {
            NameValueCollection arguments = new NameValueCollection();

            if (queryData.StatementId != null)
            {
                arguments.Add("statementId", queryData.StatementId);
            }
            if (queryData.VoidedStatementId != null)
            {
                arguments.Add("voidedStatementId", queryData.VoidedStatementId);
            }
            if (queryData.AgentData != null)
            {
                var agentDto = XapiDataEncoder.EncodeActorData(queryData.AgentData);
                var agentJson = JsonConvert.SerializeObject(agentDto);

                arguments.Add("agent", agentJson);
            }
            if (queryData.VerbId != null)
            {
                arguments.Add("verb", queryData.VerbId);
            }
            if (queryData.ActivityId != null)
            {
                arguments.Add("activity", queryData.ActivityId);
            }
            if (queryData.Registration != null)
            {
                arguments.Add("registration", queryData.Registration);
            }
            if (queryData.RelatedActivities != null)
            {
                // Booleans are sent lowercase, as "true" or "false"; the same applies to
                // attachments and ascending below.
                arguments.Add("related_activities", queryData.RelatedActivities.Value ? "true" : "false");
            }
            if (queryData.RelatedAgents != null)
            {
                arguments.Add("related_agents", queryData.RelatedAgents.Value ? "true" : "false");
            }
            // The round-trip "o" format writes the date as ISO 8601 text with fractional seconds,
            // plus the offset for UTC or local values.
            if (queryData.SinceDate != null)
            {
                arguments.Add("since", queryData.SinceDate.Value.ToString("o"));
            }
            if (queryData.UntilDate != null)
            {
                arguments.Add("until", queryData.UntilDate.Value.ToString("o"));
            }
            if (queryData.QueryResponseLimit != null)
            {
                arguments.Add("limit", queryData.QueryResponseLimit.Value.ToString());
            }
            if (queryData.Format != null)
            {
                arguments.Add("format", queryData.Format);
            }
            if (queryData.IncludeAttachments != null)
            {
                arguments.Add("attachments", queryData.IncludeAttachments.Value ? "true" : "false");
            }
            if (queryData.SortAscending != null)
            {
                arguments.Add("ascending", queryData.SortAscending.Value ? "true" : "false");
            }

            return arguments;
        }

        // Convert set of name/value pairs into url query
        public static string ToQueryString(NameValueCollection arguments)
        {
            // Null or empty input gives an empty string, not a lone '?'.
            if (arguments == null || arguments.Count == 0)
            {
                return "";
            }

            // Output starts with '?' and gets '&' before every pair except the first, with keys
            // and values escaped by Uri.EscapeDataString. Example: activityId="a b" and
            // stateId="s" give "?activityId=a%20b&stateId=s".
            StringBuilder result = new StringBuilder("?");
            bool firstParam = true;
            for (int i = 0; i < arguments.Count; ++i)
            {
                // A key holding several values is written once per value, e.g. a=1 and a=2 give
                // "a=1&a=2". When GetValues returns null, as for a key added only with null
                // values, the fallback writes the bare key with no '='.
                string key = arguments.AllKeys[i];

                // Each key has an array of values so we should iterate them as well
                foreach (string value in arguments.GetValues(key) ?? new string[] { null })
                {
                    if (!firstParam)
                    {
                        result.Append("&");
                    }

                    if (value != null)
                    {
                        result.Append(Uri.EscapeDataString(key) + "=" + Uri.EscapeDataString(value));
                    }
                    else
                    {
                        result.Append(Uri.EscapeDataString(key));
                    }

                    firstParam = false;
                }
            }

            return result.ToString();
        }

        // Append query params on to an existing URL
        public static string AppendQueryParams(string url, NameValueCollection additionalParams)
        {
            // Without params the URL is returned unchanged; url itself must not be null, since
            // IndexOf is called on it.
            if (additionalParams == null || additionalParams.Count == 0)
            {
                return url;
            }

            var newQueryString = new StringBuilder(ToQueryString(additionalParams));

            // If the URL already has a query, the leading '?' is replaced with '&'. Example:
            // "/p?a=1" plus b=2 gives "/p?a=1&b=2".
            if (url.IndexOf('?') >= 0)
            {
                // Turn first '?' char back to '&'
                newQueryString[0] = '&';
            }

            return url + newQueryString.ToString();
        }

        // Extract query params from given url
        public static NameValueCollection GetQueryParams(string url)
        {
            var result = new NameValueCollection();

            // A null url gives an empty collection.
            if (url == null)
            {
                return result;
            }

            // Everything after the first '?' is parsed. With no '?', IndexOf gives -1, so the
            // whole string is parsed as the query.
            var queryString = url.Substring(url.IndexOf("?") + 1);

            foreach (string param in queryString.Split('&'))
            {
                // Each '&' part is split on '=', and only a part with exactly one '=' keeps a
                // value, which is unescaped; the key stays as written. A bare key such as "flag"
                // is added with a null value, which ToQueryString writes back as just the key.
                var values = param.Split('=');
                string value = values.Length == 2 ? values[1] : null;
                string finalValue = null;

                if (value != null)
                {
                    finalValue = Uri.UnescapeDataString(value);
                }

                result.Add(values[0], finalValue);
            }

            return result;
        }
    }
}
