/*
 * Wraps an IXapiProtocol in a convenience layer for an xAPI client: it keeps the actor, activity
 * id and registration read from a launch URL or set by the caller, and turns high-level calls into
 * protocol requests. Statement sends stamp the cached actor and the current UTC time, and
 * statement queries can follow MoreIrl links until every page is merged. For state, activity
 * profile and agent profile documents it picks the HTTP method and concurrency headers:
 * If-None-Match "*" on create, If-Match with the caller's hash on update or delete, POST for a
 * JSON merge and PUT for an overwrite. The JSON variants convert between strings and UTF-8 bytes
 * around the byte-array calls.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;
// ReSharper disable InconsistentNaming

namespace ModestTree.Xapi
{
    public class XapiManager
    {
        /// <summary>
        /// Fixed version string exposed to callers; no method in this class reads it.
        /// </summary>
        public static string XapiVersion
        {
            get { return "1.0.3"; }
        }

        /// <summary>
        /// Content type sent by every JSON helper; the byte-array variants pass the caller's
        /// content type instead.
        /// </summary>
        const string _jsonContentType = "application/json";

        /// <summary>
        /// Every network call goes through this; the manager itself only chooses headers and
        /// methods and encodes payloads.
        /// </summary>
        readonly IXapiProtocol _xapiProtocol;
        /// <summary>
        /// Used only by SetConfigurationFromLaunchUrl, to pull the LRS config, actor, activity id
        /// and registration out of a URL.
        /// </summary>
        readonly XapiLaunchUrlHelper _xapiLaunchUrlHelper;

        /// <summary>
        /// Stamped onto statements by SendStatement and used as the agent filter when GetStatements
        /// runs with matchAgent; null until SetCommonActor or a launch URL supplies one.
        /// </summary>
        ActorData _cachedActorData;
        /// <summary>
        /// Only stored and exposed through its property; no other method here reads it, and the
        /// same holds for _registration.
        /// </summary>
        string _applicationActivityId;
        string _registration;

        public ActorData CachedActorData
        {
            get { return _cachedActorData; }
        }

        public string ApplicationActivityId
        {
            get { return _applicationActivityId; }
        }

        public string Registration
        {
            get { return _registration; }
        }

        /// <summary>
        /// Stores both collaborators as given; neither is checked for null, so a null one fails
        /// only when first used.
        /// </summary>
        public XapiManager(
            XapiLaunchUrlHelper xapiLaunchUrlHelper,
            IXapiProtocol xapiProtocol)
        {
            _xapiLaunchUrlHelper = xapiLaunchUrlHelper;
            _xapiProtocol = xapiProtocol;
        }

        /// <summary>
        /// Reads Application.absoluteURL, the page URL Unity reports for a web build, and applies
        /// the same per-part switches as SetConfigurationFromLaunchUrl.
        /// </summary>
        public Task SetConfigurationFromWebLaunchUrl(
            bool configureLrsFromUrl = true,
            bool configureActorFromUrl = true,
            bool configureActivityIdFromUrl = true,
            bool configureRegistrationIdFromUrl = true,
            CancellationToken token = default(CancellationToken))
        {
            return SetConfigurationFromLaunchUrl(
                Application.absoluteURL,
                configureLrsFromUrl,
                configureActorFromUrl,
                configureActivityIdFromUrl,
                configureRegistrationIdFromUrl,
                token);
        }

        /// <summary>
        /// Each enabled part is parsed on its own; a part missing from the URL only logs a warning
        /// and leaves the previously stored value untouched, so one URL can fill some fields while
        /// the others keep earlier settings.
        /// </summary>
        public Task SetConfigurationFromLaunchUrl(
            string launchUrl,
            bool configureLrsFromUrl = true,
            bool configureActorFromUrl = true,
            bool configureActivityIdFromUrl = true,
            bool configureRegistrationIdFromUrl = true,
            CancellationToken token = default(CancellationToken))
        {
            // Stays null unless LRS configuration is both requested and found in the URL, which
            // decides the return value below.
            Task setLrsConfigTask = null;

            if (configureLrsFromUrl)
            {
                LrsConfigData lrsConfigData;
                if (_xapiLaunchUrlHelper.TryParseLrsConfigDataFromUrl(launchUrl, out lrsConfigData))
                {
                    // Started but not awaited here, so the actor, activity id and registration are
                    // applied synchronously before the LRS configuration finishes.
                    setLrsConfigTask = SetLrsConfiguration(lrsConfigData, token);
                }
                else
                {
                    Log.Warn("Skipping LRS configuration, LRS config data not found in launch url '"+ launchUrl + "'");
                }
            }

            if (configureActorFromUrl)
            {
                ActorData actor;
                if (_xapiLaunchUrlHelper.TryParseActorDataFromUrl(launchUrl, out actor))
                {
                    SetCommonActor(actor);
                }
                else
                {
                    Log.Warn("Skipping Actor configuration, Actor data not found in launch url '" + launchUrl + "'");
                }
            }

            if (configureActivityIdFromUrl)
            {
                string activityId;

                if (_xapiLaunchUrlHelper.TryParseActivityIdFromUrl(launchUrl, out activityId))
                {
                    SetApplicationActivityId(activityId);
                }
                else
                {
                    Log.Warn("Skipping ActivityId configuration, ActivityId not found in launch url '" + launchUrl + "'");
                }
            }

            if (configureRegistrationIdFromUrl)
            {
                string registration;

                if (_xapiLaunchUrlHelper.TryParseRegistrationFromUrl(launchUrl, out registration))
                {
                    SetRegistration(registration);
                }
                else
                {
                    Log.Warn("Skipping Registration configuration, Registration not found in launch url '" + launchUrl + "'");
                }
            }

            // Awaiting the result waits only for the LRS step; for example, with
            // configureLrsFromUrl false an already completed task comes back while the other three
            // fields are already set.
            return setLrsConfigTask ?? Task.CompletedTask;
        }

        /// <summary>
        /// Passes straight through; any validation or connection setup happens in the protocol.
        /// </summary>
        public Task SetLrsConfiguration(LrsConfigData lrsConfigData, CancellationToken token = default(CancellationToken))
        {
            return _xapiProtocol.SetLrsConfiguration(lrsConfigData, token);
        }

        /// <summary>
        /// Clears only the protocol's connection settings; the cached actor, activity id and
        /// registration remain.
        /// </summary>
        public void ClearLrsConfiguration()
        {
            _xapiProtocol.ClearLrsConfiguration();
        }

        /// <summary>
        /// Replaces the actor used by later statement sends and agent-matched queries.
        /// </summary>
        public void SetCommonActor(ActorData actorData)
        {
            _cachedActorData = actorData;
        }

        /// <summary>
        /// Only stored for the Registration property; SendStatement does not attach it to
        /// statements.
        /// </summary>
        public void SetRegistration(string registration)
        {
            _registration = registration;
        }

        public void SetApplicationActivityId(string applicationActivityId)
        {
            _applicationActivityId = applicationActivityId;
        }

        /// <summary>
        /// Builds one statement from the cached actor, so SetCommonActor or a launch URL with actor
        /// data should come first; otherwise whatever is cached, possibly null, goes to
        /// StatementData.Create.
        /// </summary>
        public Task<SendStatementsLrsResponse> SendStatement(
            VerbData verbData,
            ObjectData objectData,
            ResultData resultData = null,
            ContextData contextData = null,
            List<AttachmentData> attachmentsData = null,
            CancellationToken token = default(CancellationToken))
        {
            var statementData = StatementData.Create(_cachedActorData, verbData, objectData, false);
            // Uses the client's UTC clock at build time, not the time the LRS receives the
            // statement.
            statementData.Timestamp = DateTime.UtcNow;

            // Optional parts are assigned only when supplied, so null arguments leave whatever
            // StatementData.Create set.
            if (resultData != null)
            {
                statementData.ResultData = resultData;
            }

            if (contextData != null)
            {
                statementData.ContextData = contextData;
            }

            if (attachmentsData != null)
            {
                statementData.AttachmentsData = attachmentsData;
            }

            // A one-element list lets single and batch sends share the same protocol call.
            var statementDataList = new List<StatementData> {statementData};

            return SendStatements(statementDataList, token);
        }

        public Task<SendStatementsLrsResponse> SendStatements(
            List<StatementData> statementDataList,
            CancellationToken token = default(CancellationToken))
        {
            return _xapiProtocol.SendStatements(statementDataList, token);
        }

        /// <summary>
        /// A null query becomes an empty StatementQueryData; with matchAgent the cached actor is
        /// written into the query object itself, so a query the caller reuses keeps that agent
        /// filter afterwards.
        /// </summary>
        public async Task<GetStatementsLrsResponse> GetStatements(
            StatementQueryData query = null,
            bool matchAgent = false,
            bool getAllStatements = true,
            CancellationToken token = default(CancellationToken))
        {
            if (query == null)
            {
                query = new StatementQueryData();
            }

            if (matchAgent)
            {
                query.AgentData = _cachedActorData;
            }

            // First page; with getAllStatements false it is returned as is, MoreIrl included, so
            // the caller can page on with GetMoreStatements.
            var queryResponse = await _xapiProtocol.GetStatements(query, token);

            if (getAllStatements == false)
            {
                return queryResponse;
            }

            // Current query is the root of the aggregated result
            var aggregatedQueryResult = queryResponse;
            // Tracks only the latest page, to read its MoreIrl; statements pile up in the first
            // response's list.
            var queryMoreResult = queryResponse;

            // Examine result for the High Watermark more URL
            // Some LRS may send back blank URLs instead of null
            while (queryMoreResult.Response == XapiResponseCodes.Success && !string.IsNullOrEmpty(queryMoreResult.MoreIrl))
            {
                queryMoreResult = await _xapiProtocol.GetMoreStatements(queryMoreResult.MoreIrl, token);

                // Handle failed queries
                if (queryMoreResult.Response != XapiResponseCodes.Success)
                {
                    // A failed follow-up page is returned in place of the aggregate, so the
                    // statements gathered so far are not returned.
                    return queryMoreResult;
                }

                // Example: a first page of 2 statements with a MoreIrl and a second page of 3 with
                // an empty one end the loop with the first response holding 5 statements.
                aggregatedQueryResult.Statements.AddRange(queryMoreResult.Statements);
            }

            // Reached when the last page had no MoreIrl, or when the first query itself failed;
            // the loop then never ran and that failed response comes back.
            return aggregatedQueryResult;
        }

        /// <summary>
        /// Fetches one follow-up page, for callers paging by hand after GetStatements with
        /// getAllStatements false.
        /// </summary>
        public Task<GetStatementsLrsResponse> GetMoreStatements(
            string moreIrl,
            CancellationToken token = default(CancellationToken))
        {
            return _xapiProtocol.GetMoreStatements(moreIrl, token);
        }

        public Task<SendResourceLrsResponse> CreateStateResource(
            byte[] data,
            string contentType,
            StateRequestData requestData,
            CancellationToken token = default(CancellationToken))
        {
            // If-None-Match "*" makes the PUT conditional on no document existing yet, so an
            // existing state is not overwritten and the LRS answers PreconditionFailed instead.
            var customHeaders = new Dictionary<string, string> { { "If-None-Match", "*" } };
            return _xapiProtocol.SendStateResource(data, contentType, requestData, XapiHttpMethods.Put, customHeaders, token);
        }

        public Task<SendResourceLrsResponse> CreateStateJsonResource(
            string jsonPayload,
            StateRequestData requestData,
            CancellationToken token = default(CancellationToken))
        {
            // Encodes the payload as UTF-8 and labels it application/json through the byte-array
            // create; a null jsonPayload throws from GetBytes.
            byte[] jsonData = System.Text.Encoding.UTF8.GetBytes(jsonPayload);
            return CreateStateResource(jsonData, _jsonContentType, requestData, token);
        }

        /// <summary>
        /// State updates treat the hash as optional: without one no header is sent and the PUT
        /// overwrites unconditionally, unlike the profile updates below, which assert a hash.
        /// </summary>
        public Task<SendResourceLrsResponse> UpdateStateResource(
            byte[] data,
            string contentType,
            StateRequestData requestData,
            string remoteResourceHash = null,
            CancellationToken token = default(CancellationToken))
        {
            Dictionary<string, string> customHeaders = null;

            // With no hash, customHeaders stays null rather than becoming an empty dictionary.
            if (remoteResourceHash != null)
            {
                customHeaders = new Dictionary<string, string>();
                customHeaders.Add("If-Match", remoteResourceHash);
            }

            return _xapiProtocol.SendStateResource(data, contentType, requestData, XapiHttpMethods.Put, customHeaders, token);
        }

        /// <summary>
        /// Merge maps to POST and Overwrite to PUT through ParseJsonOperation; the optional
        /// If-Match works as in UpdateStateResource.
        /// </summary>
        public Task<SendResourceLrsResponse> UpdateStateJsonResource(
            string jsonPayload,
            StateRequestData requestData,
            XapiJsonResourceOperations operation,
            string remoteResourceHash = null,
            CancellationToken token = default(CancellationToken))
        {
            // Resolved before any encoding, so an unsupported operation value throws
            // NotSupportedException before anything is sent.
            var httpOperation = ParseJsonOperation(operation);

            Dictionary<string, string> customHeaders = null;

            if (remoteResourceHash != null)
            {
                customHeaders = new Dictionary<string, string>();
                customHeaders.Add("If-Match", remoteResourceHash);
            }

            var jsonData = System.Text.Encoding.UTF8.GetBytes(jsonPayload);

            return _xapiProtocol.SendStateResource(jsonData, _jsonContentType, requestData, httpOperation, customHeaders, token);
        }

        /// <summary>
        /// getMetaInfoOnly switches the request from GET to HEAD through ParseGetMetadataOnly.
        /// </summary>
        public Task<GetResourceLrsResponse> GetStateResource(
            StateRequestData requestData,
            bool getMetaInfoOnly = false,
            CancellationToken token = default(CancellationToken))
        {
            var method = ParseGetMetadataOnly(getMetaInfoOnly);

            return _xapiProtocol.GetStateResource(requestData, method, token);
        }

        /// <summary>
        /// Wraps GetStateResource and turns its bytes into a string; the status, hash and error
        /// message are copied across unchanged.
        /// </summary>
        public async Task<GetJsonResourceLrsResponse> GetStateJsonResource(
            StateRequestData requestData,
            bool getMetaInfoOnly = false,
            CancellationToken token = default(CancellationToken))
        {
            var oneshotGetResourceResult = await GetStateResource(requestData, getMetaInfoOnly, token);

            string jsonPayload = null;

            // Null Data leaves JsonData null, since GetString would throw on a null array.
            if (oneshotGetResourceResult.Data != null)
            {
                jsonPayload = System.Text.Encoding.UTF8.GetString(oneshotGetResourceResult.Data);
            }

            // ResourceHash is kept so the caller can pass it back as remoteResourceHash on a later
            // update or delete.
            return new GetJsonResourceLrsResponse()
            {
                Response = oneshotGetResourceResult.Response,
                ResourceHash = oneshotGetResourceResult.ResourceHash,
                JsonData = jsonPayload,
                ErrorMessage = oneshotGetResourceResult.ErrorMessage,
            };
        }

        /// <summary>
        /// As with state updates, the delete is conditional only when a hash is given; a null hash
        /// deletes unconditionally.
        /// </summary>
        public Task<DeleteResourceLrsResponse> DeleteStateResource(
            StateRequestData requestData,
            string remoteResourceHash = null,
            CancellationToken token = default(CancellationToken))
        {
            Dictionary<string, string> customHeaders = null;

            if (remoteResourceHash != null)
            {
                customHeaders = new Dictionary<string, string>();
                customHeaders.Add("If-Match", remoteResourceHash);
            }

            return _xapiProtocol.DeleteStateResource(requestData, customHeaders, token);
        }

        /// <summary>
        /// Same create-only-if-absent rule as CreateStateResource, applied to activity profile
        /// documents.
        /// </summary>
        public Task<SendResourceLrsResponse> CreateActivityProfileResource(
            byte[] data,
            string contentType,
            ActivityProfileRequestData requestData,
            CancellationToken token = default(CancellationToken))
        {
            var customHeaders = new Dictionary<string, string> { { "If-None-Match", "*" } };
            return _xapiProtocol.SendActivityProfileResource(data, contentType, requestData, XapiHttpMethods.Put, customHeaders, token);
        }

        public Task<SendResourceLrsResponse> CreateActivityProfileJsonResource(
            string jsonPayload,
            ActivityProfileRequestData requestData,
            CancellationToken token = default(CancellationToken))
        {
            byte[] jsonData = System.Text.Encoding.UTF8.GetBytes(jsonPayload);
            return CreateActivityProfileResource(jsonData, _jsonContentType, requestData, token);
        }

        /// <summary>
        /// Activity profile updates require a hash: "*" matches any existing document, while a
        /// specific hash makes the LRS reject the write if the document changed since it was read.
        /// </summary>
        public Task<SendResourceLrsResponse>  UpdateActivityProfileResource(
            byte[] data,
            string contentType,
            ActivityProfileRequestData requestData,
            string remoteResourceHash,
            CancellationToken token = default(CancellationToken))
        {
            Assert.IsNotNull(remoteResourceHash, "Requires a remote resource hash if updating shared resource, use value \"*\" if forcing overwrite");

            var customHeaders = new Dictionary<string, string> { { "If-Match", remoteResourceHash } };
            return _xapiProtocol.SendActivityProfileResource(data, contentType, requestData, XapiHttpMethods.Put, customHeaders, token);
        }

        /// <summary>
        /// JSON counterpart of UpdateActivityProfileResource that also lets the caller choose a
        /// merge (POST) or an overwrite (PUT).
        /// </summary>
        public Task<SendResourceLrsResponse> UpdateActivityProfileJsonResource(
            string jsonPayload,
            ActivityProfileRequestData requestData,
            XapiJsonResourceOperations operation,
            string remoteResourceHash,
            CancellationToken token = default(CancellationToken))
        {
            var httpOperation = ParseJsonOperation(operation);

            Assert.IsNotNull(remoteResourceHash, "Requires a remote resource hash if updating shared resource, use value \"*\" if forcing overwrite");

            // Here "*" is forwarded as If-Match, like the byte-array update, so it matches any
            // existing document.
            var customHeaders = new Dictionary<string, string>();

            // With a null hash the dictionary is sent empty, not null, so no If-Match is added.
            if (remoteResourceHash != null)
            {
                customHeaders.Add("If-Match", remoteResourceHash);
            }

            var jsonData = System.Text.Encoding.UTF8.GetBytes(jsonPayload);

            return _xapiProtocol.SendActivityProfileResource(jsonData, _jsonContentType, requestData, httpOperation, customHeaders, token);
        }

        /// <summary>
        /// HEAD when getMetaInfoOnly is true, otherwise GET.
        /// </summary>
        public Task<GetResourceLrsResponse> GetActivityProfileResource(
            ActivityProfileRequestData requestData,
            bool getMetaInfoOnly = false,
            CancellationToken token = default(CancellationToken))
        {
            var method = ParseGetMetadataOnly(getMetaInfoOnly);
            return _xapiProtocol.GetActivityProfileResource(requestData, method, token);
        }

        /// <summary>
        /// Same byte-to-string wrapping as GetStateJsonResource, for activity profiles.
        /// </summary>
        public async Task<GetJsonResourceLrsResponse> GetActivityProfileJsonResource(
            ActivityProfileRequestData requestData,
            bool getMetaInfoOnly = false,
            CancellationToken token = default(CancellationToken))
        {
            var oneshotGetResourceResult = await GetActivityProfileResource(requestData, getMetaInfoOnly, token);

            string jsonPayload = null;

            if (oneshotGetResourceResult.Data != null)
            {
                jsonPayload = System.Text.Encoding.UTF8.GetString(oneshotGetResourceResult.Data);
            }

            return new GetJsonResourceLrsResponse()
            {
                Response = oneshotGetResourceResult.Response,
                ResourceHash = oneshotGetResourceResult.ResourceHash,
                JsonData = jsonPayload,
                ErrorMessage = oneshotGetResourceResult.ErrorMessage,
            };
        }

        /// <summary>
        /// Profile deletes always send If-Match; pass "*" to delete whatever version exists.
        /// </summary>
        public Task<DeleteResourceLrsResponse> DeleteActivityProfileResource(
            ActivityProfileRequestData requestData,
            string remoteResourceHash,
            CancellationToken token = default(CancellationToken))
        {
            Assert.IsNotNull(remoteResourceHash, "Requires a remote resource hash if deleting shared resource, use value \"*\" if forcing overwrite");

            var customHeaders = new Dictionary<string, string> { { "If-Match", remoteResourceHash } };
            return _xapiProtocol.DeleteActivityProfileResource(requestData, customHeaders, token);
        }

        /// <summary>
        /// Agent profile create, guarded by If-None-Match "*" as for state and activity profiles.
        /// </summary>
        public Task<SendResourceLrsResponse> CreateAgentProfileResource(
            byte[] data,
            string contentType,
            AgentProfileRequestData requestData,
            CancellationToken token = default(CancellationToken))
        {
            var customHeaders = new Dictionary<string, string> { { "If-None-Match", "*" } };
            return _xapiProtocol.SendAgentProfileResource(data, contentType, requestData, XapiHttpMethods.Put, customHeaders, token);
        }

        public Task<SendResourceLrsResponse> CreateAgentProfileJsonResource(
            string jsonPayload,
            AgentProfileRequestData requestData,
            CancellationToken token = default(CancellationToken))
        {
            byte[] jsonData = System.Text.Encoding.UTF8.GetBytes(jsonPayload);
            return CreateAgentProfileResource(jsonData, _jsonContentType, requestData, token);
        }

        /// <summary>
        /// Mirrors UpdateActivityProfileResource for agent profile documents, including the
        /// required hash.
        /// </summary>
        public Task<SendResourceLrsResponse>  UpdateAgentProfileResource(
            byte[] data,
            string contentType,
            AgentProfileRequestData requestData,
            string remoteResourceHash,
            CancellationToken token = default(CancellationToken))
        {
            Assert.IsNotNull(remoteResourceHash, "Requires a remote resource hash if updating shared resource, use value \"*\" if forcing overwrite");

            var customHeaders = new Dictionary<string, string> { { "If-Match", remoteResourceHash } };
            return _xapiProtocol.SendAgentProfileResource(data, contentType, requestData, XapiHttpMethods.Put, customHeaders, token);
        }

        /// <summary>
        /// Agent profile JSON update: the operation picks POST or PUT, and the hash always goes
        /// into If-Match.
        /// </summary>
        public Task<SendResourceLrsResponse> UpdateAgentProfileJsonResource(
            string jsonPayload,
            AgentProfileRequestData requestData,
            XapiJsonResourceOperations operation,
            string remoteResourceHash,
            CancellationToken token = default(CancellationToken))
        {
            var httpOperation = ParseJsonOperation(operation);

            Assert.IsNotNull(remoteResourceHash, "Requires a remote resource hash if updating shared resource, use value \"*\" if forcing overwrite");

            // As in the activity profile JSON update, "*" is sent as If-Match.
            var customHeaders = new Dictionary<string, string> {{ "If-Match", remoteResourceHash }};

            var jsonData = System.Text.Encoding.UTF8.GetBytes(jsonPayload);

            return _xapiProtocol.SendAgentProfileResource(jsonData, _jsonContentType, requestData, httpOperation, customHeaders, token);
        }

        /// <summary>
        /// Agent profile read; getMetaInfoOnly selects HEAD instead of GET.
        /// </summary>
        public Task<GetResourceLrsResponse> GetAgentProfileResource(
            AgentProfileRequestData requestData,
            bool getMetaInfoOnly = false,
            CancellationToken token = default(CancellationToken))
        {
            var method = ParseGetMetadataOnly(getMetaInfoOnly);
            return _xapiProtocol.GetAgentProfileResource(requestData, method, token);
        }

        /// <summary>
        /// Decodes the agent profile bytes as UTF-8 and copies the status, hash and error
        /// unchanged.
        /// </summary>
        public async Task<GetJsonResourceLrsResponse> GetAgentProfileJsonResource(
            AgentProfileRequestData requestData,
            bool getMetaInfoOnly = false,
            CancellationToken token = default(CancellationToken))
        {
            var oneshotGetResourceResult = await GetAgentProfileResource(requestData, getMetaInfoOnly, token);

            string jsonPayload = null;

            if (oneshotGetResourceResult.Data != null)
            {
                jsonPayload = System.Text.Encoding.UTF8.GetString(oneshotGetResourceResult.Data);
            }

            return new GetJsonResourceLrsResponse()
            {
                Response = oneshotGetResourceResult.Response,
                ResourceHash = oneshotGetResourceResult.ResourceHash,
                JsonData = jsonPayload,
                ErrorMessage = oneshotGetResourceResult.ErrorMessage,
            };
        }

        /// <summary>
        /// Same required If-Match rule as DeleteActivityProfileResource.
        /// </summary>
        public Task<DeleteResourceLrsResponse> DeleteAgentProfileResource(
            AgentProfileRequestData requestData,
            string remoteResourceHash,
            CancellationToken token = default(CancellationToken))
        {
            Assert.IsNotNull(remoteResourceHash, "Requires a remote resource hash if deleting shared resource, use value \"*\" if forcing overwrite");

            var customHeaders = new Dictionary<string, string> { { "If-Match", remoteResourceHash } };
            return _xapiProtocol.DeleteAgentProfileResource(requestData, customHeaders, token);
        }

        /// <summary>
        /// Passes straight through, as do the activities and about lookups below; the manager adds
        /// no headers or cached state to them.
        /// </summary>
        public Task<GetAgentsLrsResponse> GetAgentsResource(AgentsRequestData requestData, CancellationToken token = default(CancellationToken))
        {
            return _xapiProtocol.GetAgentsResource(requestData, token);
        }

        public Task<GetActivitiesLrsResponse> GetActivitiesResource(ActivitiesRequestData requestData, CancellationToken token = default(CancellationToken))
        {
            return _xapiProtocol.GetActivitiesResource(requestData, token);
        }

        public Task<GetAboutLrsResponse> GetAboutResource(CancellationToken token = default(CancellationToken))
        {
            return _xapiProtocol.GetAboutResource(token);
        }

        /// <summary>
        /// Maps the JSON operation to an HTTP method; any value other than Merge or Overwrite, such
        /// as an out-of-range cast, throws.
        /// </summary>
        XapiHttpMethods ParseJsonOperation(XapiJsonResourceOperations operation)
        {
            if (operation == XapiJsonResourceOperations.Merge)
            {
                return XapiHttpMethods.Post; // Post merges payload with existing body if media type is application/json
            }

            if (operation == XapiJsonResourceOperations.Overwrite)
            {
                return XapiHttpMethods.Put;
            }

            throw new NotSupportedException($"xAPI JsonResourceOperation '{operation}' unsupported");
        }

        /// <summary>
        /// HEAD asks for headers only, so a caller can read a document's hash without downloading
        /// its body.
        /// </summary>
        XapiHttpMethods ParseGetMetadataOnly(bool getMetaInfoOnly)
        {
            if (getMetaInfoOnly)
            {
                return XapiHttpMethods.Head;
            }

            return XapiHttpMethods.Get;
        }
    }
}
