/*
 * Implements IXapiProtocol over UnityWebRequest. Every public call asserts that a configuration is
 * set, asks LrsMessengerHelper for the URL, sends through Send, and passes the finished request to
 * Failed; only on success is the body decoded into the response data. SetLrsConfiguration must run
 * before any request, and ClearLrsConfiguration undoes it. Statement writes and reads also carry
 * attachments as multipart/mixed parts, matched by their hash header.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using ModestTree.Xapi.Encoding;
using Newtonsoft.Json;
using UnityEngine.Networking;

namespace ModestTree.Xapi.Unity
{
    /// <summary>
    /// Talks to a learning record store through the engine's UnityWebRequest, the one way out on a
    /// WebGL build. Requests, headers and result codes are the same as HttpXapiProtocol's: a
    /// failed connection gives ConnectionError, any other status than the expected one is mapped
    /// through XapiHelper.ParseXapiHttpErrorCode with the body as the message. A request completes
    /// on the engine's player loop; cancelling the token aborts it.
    /// </summary>
    public class UnityXapiProtocol : IXapiProtocol
    {
        /// <summary>
        /// The status a read or a statement POST must return. Any other status, even another 2xx,
        /// is reported as a failure.
        /// </summary>
        const long Ok = 200;
        /// <summary>
        /// The status a resource send or delete must return; a 200 there is reported as a failure
        /// too.
        /// </summary>
        const long NoContent = 204;

        /// <summary>
        /// Null until SetLrsConfiguration and after ClearLrsConfiguration. It builds every URL and
        /// gives the Authorization header value.
        /// </summary>
        LrsMessengerHelper _lrsMessengerHelper;

        public Task SetLrsConfiguration(LrsConfigData lrsConfigData, CancellationToken token)
        {
            // The first call creates the helper and later calls update the same one. Since Send
            // reads the auth value on every request, a change applies from the next request.
            if (_lrsMessengerHelper == null)
            {
                _lrsMessengerHelper = new LrsMessengerHelper(lrsConfigData);
            }
            else
            {
                _lrsMessengerHelper.SetLrsConfigData(lrsConfigData);
            }
            return Task.CompletedTask;
        }

        public void ClearLrsConfiguration()
        {
            // Every request method asserts this is set, so none can run until the next
            // SetLrsConfiguration.
            _lrsMessengerHelper = null;
        }

        public async Task<SendStatementsLrsResponse> SendStatements(List<StatementData> statementDataList, CancellationToken token)
        {
            Assert.IsNotNull(_lrsMessengerHelper, "Cannot send statements without a valid LRS config setup");

            // Each statement is encoded to its DTO and the list goes as one JSON array, which is
            // the whole body when there are no attachments.
            var statementDtos = statementDataList.Select(XapiDataEncoder.EncodeStatementData).ToList();
            HttpContent content = new StringContent(JsonConvert.SerializeObject(statementDtos), System.Text.Encoding.UTF8, "application/json");

            // Embedded attachments go as the following parts of a multipart/mixed body, one part
            // per unique hash.
            var attachments = statementDataList
                .Where(x => x.AttachmentsData != null)
                .SelectMany(x => x.AttachmentsData)
                .Where(x => x.Data != null)
                .GroupBy(x => x.Sha2)
                .Select(x => x.First())
                .ToList();
            // Attachments with null Data are left out. Of several with the same Sha2, only the
            // first is sent, so the body holds each file once.
            if (attachments.Count > 0)
            {
                // The statement JSON stays the first part.
                var multipart = new MultipartContent("mixed") { content };
                foreach (var attachment in attachments)
                {
                    var part = new ByteArrayContent(attachment.Data);
                    part.Headers.ContentType = new MediaTypeHeaderValue(attachment.ContentType);
                    part.Headers.Add("Content-Transfer-Encoding", "binary");
                    part.Headers.Add("X-Experience-API-Hash", attachment.Sha2);
                    multipart.Add(part);
                }
                content = multipart;
            }

            // The body is read to bytes for UploadHandlerRaw. The content type, boundary included,
            // is taken from the same content so header and body agree.
            var body = await content.ReadAsByteArrayAsync();
            // Statements go by POST to the statement URL, with no custom headers.
            using (var request = await Send(UnityWebRequest.kHttpVerbPOST, _lrsMessengerHelper.BuildSendStatementUrl(),
                body, content.Headers.ContentType.ToString(), null, token))
            {
                var response = new SendStatementsLrsResponse();
                if (Failed(request, Ok, out response.Response, out response.ErrorMessage))
                {
                    return response;
                }
                // On success the body is a JSON array of statement id strings; on failure
                // StatementIds is not set.
                response.StatementIds = new List<string>(JsonConvert.DeserializeObject<string[]>(request.downloadHandler.text));
                return response;
            }
        }

        public Task<GetStatementsLrsResponse> GetStatements(StatementQueryData query, CancellationToken token)
        {
            Assert.IsNotNull(_lrsMessengerHelper, "Cannot get statements without a valid LRS config setup");
            // A query by statement id or voided statement id returns one statement rather than a
            // result with a more link, and this decides how the body is parsed.
            var isSpecificStatement = query.StatementId != null || query.VoidedStatementId != null;
            return GetStatements(_lrsMessengerHelper.BuildGetStatementUrl(query), isSpecificStatement, token);
        }

        public Task<GetStatementsLrsResponse> GetMoreStatements(string moreIrl, CancellationToken token)
        {
            Assert.IsNotNull(_lrsMessengerHelper, "Cannot get more statements without a valid LRS config setup");
            // The more link from an earlier result always answers with a result, never a single
            // statement.
            return GetStatements(_lrsMessengerHelper.BuildGetMoreStatementsUrl(moreIrl), false, token);
        }

        public Task<SendResourceLrsResponse> SendStateResource(byte[] data, string contentType, StateRequestData requestData, XapiHttpMethods method, Dictionary<string, string> customHeaders, CancellationToken token)
        {
            Assert.IsNotNull(_lrsMessengerHelper, "Cannot send states without a valid LRS config setup");
            return SendResource(data, contentType, _lrsMessengerHelper.BuildStateResourceUrl(requestData), method, null, token);
        }

        public Task<GetResourceLrsResponse> GetStateResource(StateRequestData requestData, XapiHttpMethods method, CancellationToken token)
        {
            Assert.IsNotNull(_lrsMessengerHelper, "Cannot get states without a valid LRS config setup");
            return GetResource(_lrsMessengerHelper.BuildStateResourceUrl(requestData), method, token);
        }

        public Task<DeleteResourceLrsResponse> DeleteStateResource(StateRequestData requestData, Dictionary<string, string> customHeaders, CancellationToken token)
        {
            Assert.IsNotNull(_lrsMessengerHelper, "Cannot delete states without a valid LRS config setup");
            return DeleteResource(_lrsMessengerHelper.BuildStateResourceUrl(requestData), customHeaders, token);
        }

        public Task<SendResourceLrsResponse> SendActivityProfileResource(byte[] data, string contentType, ActivityProfileRequestData requestData, XapiHttpMethods method, Dictionary<string, string> customHeaders, CancellationToken token)
        {
            Assert.IsNotNull(_lrsMessengerHelper, "Cannot send activity profiles without a valid LRS config setup");
            return SendResource(data, contentType, _lrsMessengerHelper.BuildActivityProfileResourceUrl(requestData), method, customHeaders, token);
        }

        public Task<GetResourceLrsResponse> GetActivityProfileResource(ActivityProfileRequestData requestData, XapiHttpMethods method, CancellationToken token)
        {
            Assert.IsNotNull(_lrsMessengerHelper, "Cannot get activity profiles without a valid LRS config setup");
            return GetResource(_lrsMessengerHelper.BuildActivityProfileResourceUrl(requestData), method, token);
        }

        public Task<DeleteResourceLrsResponse> DeleteActivityProfileResource(ActivityProfileRequestData requestData, Dictionary<string, string> customHeaders, CancellationToken token)
        {
            Assert.IsNotNull(_lrsMessengerHelper, "Cannot delete activity profiles without a valid LRS config setup");
            return DeleteResource(_lrsMessengerHelper.BuildActivityProfileResourceUrl(requestData), customHeaders, token);
        }

        public Task<SendResourceLrsResponse> SendAgentProfileResource(byte[] data, string contentType, AgentProfileRequestData requestData, XapiHttpMethods method, Dictionary<string, string> customHeaders, CancellationToken token)
        {
            Assert.IsNotNull(_lrsMessengerHelper, "Cannot send agent profiles without a valid LRS config setup");
            return SendResource(data, contentType, _lrsMessengerHelper.BuildAgentProfileResourceUrl(requestData), method, customHeaders, token);
        }

        public Task<GetResourceLrsResponse> GetAgentProfileResource(AgentProfileRequestData requestData, XapiHttpMethods method, CancellationToken token)
        {
            Assert.IsNotNull(_lrsMessengerHelper, "Cannot get agent profiles without a valid LRS config setup");
            return GetResource(_lrsMessengerHelper.BuildAgentProfileResourceUrl(requestData), method, token);
        }

        public Task<DeleteResourceLrsResponse> DeleteAgentProfileResource(AgentProfileRequestData requestData, Dictionary<string, string> customHeaders, CancellationToken token)
        {
            Assert.IsNotNull(_lrsMessengerHelper, "Cannot delete agent profiles without a valid LRS config setup");
            return DeleteResource(_lrsMessengerHelper.BuildAgentProfileResourceUrl(requestData), customHeaders, token);
        }

        public async Task<GetAgentsLrsResponse> GetAgentsResource(AgentsRequestData requestData, CancellationToken token)
        {
            Assert.IsNotNull(_lrsMessengerHelper, "Cannot get agents resource without a valid LRS config setup");
            using (var request = await Send(UnityWebRequest.kHttpVerbGET, _lrsMessengerHelper.BuildAgentsResourceUrl(requestData), null, null, null, token))
            {
                var response = new GetAgentsLrsResponse();
                if (!Failed(request, Ok, out response.Response, out response.ErrorMessage))
                {
                    // Data is decoded only when the status is 200; otherwise only the code and
                    // error message are set. The activities and about reads below work the same
                    // way.
                    response.PersonData = XapiDataDecoder.DecodePersonDto(JsonConvert.DeserializeObject<PersonDto>(request.downloadHandler.text));
                }
                return response;
            }
        }

        public async Task<GetActivitiesLrsResponse> GetActivitiesResource(ActivitiesRequestData requestData, CancellationToken token)
        {
            Assert.IsNotNull(_lrsMessengerHelper, "Cannot get activities resource without a valid LRS config setup");
            using (var request = await Send(UnityWebRequest.kHttpVerbGET, _lrsMessengerHelper.BuildActivitiesResourceUrl(requestData), null, null, null, token))
            {
                var response = new GetActivitiesLrsResponse();
                if (!Failed(request, Ok, out response.Response, out response.ErrorMessage))
                {
                    response.ActivityData = XapiDataDecoder.DecodeActivityDto(JsonConvert.DeserializeObject<ActivityDto>(request.downloadHandler.text));
                }
                return response;
            }
        }

        public async Task<GetAboutLrsResponse> GetAboutResource(CancellationToken token)
        {
            Assert.IsNotNull(_lrsMessengerHelper, "Cannot get about resource without a valid LRS config setup");
            using (var request = await Send(UnityWebRequest.kHttpVerbGET, _lrsMessengerHelper.BuildAboutResourceUrl(), null, null, null, token))
            {
                var response = new GetAboutLrsResponse();
                if (!Failed(request, Ok, out response.Response, out response.ErrorMessage))
                {
                    response.AboutData = XapiDataDecoder.DecodeAboutDto(JsonConvert.DeserializeObject<AboutDto>(request.downloadHandler.text));
                }
                return response;
            }
        }

        /// <summary>
        /// Shared by both statement reads. It sends a GET and returns only the code and message on
        /// failure; otherwise it splits off attachments before decoding the JSON.
        /// </summary>
        async Task<GetStatementsLrsResponse> GetStatements(string url, bool isGettingSpecificStatement, CancellationToken token)
        {
            using (var request = await Send(UnityWebRequest.kHttpVerbGET, url, null, null, null, token))
            {
                var response = new GetStatementsLrsResponse();
                if (Failed(request, Ok, out response.Response, out response.ErrorMessage))
                {
                    return response;
                }

                // A statement fetched by id carries its attachments as the following parts of a
                // multipart/mixed body.
                var responseContent = request.downloadHandler.text;
                // Stays null when the response is plain JSON; the decoder receives it either way.
                Dictionary<string, byte[]> attachmentsData = null;
                var contentType = request.GetResponseHeader("Content-Type");
                // Matched by prefix because the header also carries the boundary parameter.
                if (contentType != null && contentType.StartsWith("multipart/mixed"))
                {
                    var content = new ByteArrayContent(request.downloadHandler.data);
                    // The content type is copied unvalidated, with its boundary, which
                    // ReadAsMultipartAsync needs to find the parts.
                    content.Headers.TryAddWithoutValidation("Content-Type", contentType);
                    var parts = (await content.ReadAsMultipartAsync()).Contents;
                    responseContent = await parts[0].ReadAsStringAsync();
                    attachmentsData = new Dictionary<string, byte[]>();
                    // Starts at 1 because part 0 was the statement JSON.
                    for (int i = 1; i < parts.Count; i++)
                    {
                        // Each part after the first is keyed by its hash header. A part without
                        // one makes GetValues throw, and a repeated hash makes Add throw.
                        attachmentsData.Add(parts[i].Headers.GetValues("X-Experience-API-Hash").First(), await parts[i].ReadAsByteArrayAsync());
                    }
                }

                // The list is created even when the result has no statements, so a successful read
                // never leaves it null.
                response.Statements = new List<StatementData>();
                if (isGettingSpecificStatement)
                {
                    var statementDto = JsonConvert.DeserializeObject<StatementDto>(responseContent, new ObjectDtoConverter());
                    // A single statement becomes a one-item list, so both kinds of read share one
                    // response shape.
                    response.Statements.Add(XapiDataDecoder.DecodeStatementDto(statementDto, attachmentsData));
                }
                else
                {
                    var result = JsonConvert.DeserializeObject<StatementQueryResultDto>(responseContent, new ObjectDtoConverter());
                    // Set when the store has more results; pass it to GetMoreStatements for the
                    // next page.
                    response.MoreIrl = result.MoreIrl;
                    foreach (var statementDto in result.Statements)
                    {
                        response.Statements.Add(XapiDataDecoder.DecodeStatementDto(statementDto, attachmentsData));
                    }
                }
                return response;
            }
        }

        async Task<SendResourceLrsResponse> SendResource(byte[] data, string contentType, string url, XapiHttpMethods sendMethod, Dictionary<string, string> customHeaders, CancellationToken token)
        {
            string method;
            // Only Post and Put are sends; any other method throws before a request is made.
            if (sendMethod == XapiHttpMethods.Post)
            {
                method = UnityWebRequest.kHttpVerbPOST;
            }
            else if (sendMethod == XapiHttpMethods.Put)
            {
                method = UnityWebRequest.kHttpVerbPUT;
            }
            else
            {
                throw new NotSupportedException(string.Format("xAPI method type '{0}' is unsupported for a send request", sendMethod));
            }

            using (var request = await Send(method, url, data, contentType, customHeaders, token))
            {
                var response = new SendResourceLrsResponse();
                // The return value is not needed because both outcomes fill the response, and no
                // body is read on success.
                Failed(request, NoContent, out response.Response, out response.ErrorMessage);
                return response;
            }
        }

        async Task<GetResourceLrsResponse> GetResource(string url, XapiHttpMethods getMethod, CancellationToken token)
        {
            string method;
            // Head and Get are the only reads. Head returns no Data but still fills ResourceHash
            // and ContentType from the headers.
            if (getMethod == XapiHttpMethods.Head)
            {
                method = UnityWebRequest.kHttpVerbHEAD;
            }
            else if (getMethod == XapiHttpMethods.Get)
            {
                method = UnityWebRequest.kHttpVerbGET;
            }
            else
            {
                throw new NotSupportedException(string.Format("xAPI method type '{0}' is unsupported for a get request", getMethod));
            }

            // Reads carry no body and no custom headers.
            using (var request = await Send(method, url, null, null, null, token))
            {
                var response = new GetResourceLrsResponse();
                if (Failed(request, Ok, out response.Response, out response.ErrorMessage))
                {
                    return response;
                }
                if (getMethod == XapiHttpMethods.Get)
                {
                    // The raw bytes are kept, not text, so binary documents come back unchanged.
                    response.Data = request.downloadHandler.data;
                }
                response.ResourceHash = request.GetResponseHeader("ETag");
                // Parameters are dropped, so "application/json; charset=utf-8" becomes
                // "application/json". A missing header gives null.
                response.ContentType = request.GetResponseHeader("Content-Type")?.Split(';')[0].Trim();
                return response;
            }
        }

        async Task<DeleteResourceLrsResponse> DeleteResource(string url, Dictionary<string, string> customHeaders, CancellationToken token)
        {
            using (var request = await Send(UnityWebRequest.kHttpVerbDELETE, url, null, null, customHeaders, token))
            {
                var response = new DeleteResourceLrsResponse();
                // Like a send, a delete expects 204.
                Failed(request, NoContent, out response.Response, out response.ErrorMessage);
                return response;
            }
        }

        /// <summary>
        /// Sends with the auth and version headers every request carries, and completes when the
        /// engine has finished the request.
        /// </summary>
        async Task<UnityWebRequest> Send(string method, string url, byte[] body, string contentType, Dictionary<string, string> customHeaders, CancellationToken token)
        {
            // A download buffer is always attached so Failed can read the body as the error
            // message. An upload handler is set only when there is a body.
            var request = new UnityWebRequest(url, method, new DownloadHandlerBuffer(), body == null ? null : new UploadHandlerRaw(body));
            if (contentType != null)
            {
                request.SetRequestHeader("Content-Type", contentType);
            }
            request.SetRequestHeader("Authorization", _lrsMessengerHelper.GetAuthHeaderValue());
            request.SetRequestHeader("X-Experience-API-Version", XapiManager.XapiVersion);
            if (customHeaders != null)
            {
                foreach (var customHeader in customHeaders)
                {
                    request.SetRequestHeader(customHeader.Key, customHeader.Value);
                }
            }

            var done = new TaskCompletionSource<bool>();
            // Cancelling aborts the request, which then completes and lets the await return. The
            // registration ends with this block, so a later cancel cannot touch the request.
            using (token.Register(request.Abort))
            {
                request.SendWebRequest().completed += _ => done.TrySetResult(true);
                await done.Task;
            }
            // A cancelled request surfaces as OperationCanceledException here instead of being
            // returned.
            token.ThrowIfCancellationRequested();
            // The caller owns the returned request and disposes it, as every caller here does with
            // using.
            return request;
        }

        /// <summary>
        /// True when the request did not end with the expected status; code and message then say
        /// why.
        /// </summary>
        static bool Failed(UnityWebRequest request, long expectedStatus, out XapiResponseCodes code, out string errorMessage)
        {
            // A connection error is checked first because it carries no server status. Every other
            // result, protocol errors included, is judged only by the status code.
            if (request.result == UnityWebRequest.Result.ConnectionError)
            {
                code = XapiResponseCodes.ConnectionError;
                errorMessage = request.error;
                return true;
            }
            if (request.responseCode != expectedStatus)
            {
                // For example, a 404 is mapped by ParseXapiHttpErrorCode, and the store's body
                // text becomes the message.
                code = XapiHelper.ParseXapiHttpErrorCode(request.responseCode);
                errorMessage = request.downloadHandler.text;
                return true;
            }
            code = XapiResponseCodes.Success;
            errorMessage = null;
            return false;
        }
    }
}
