/*
 * Implements the xAPI client protocol over HTTP against a Learning Record Store. Each public
 * operation first asserts that a configuration is set, asks LrsMessengerHelper for the target URL
 * and the Authorization value, and sends the request through one shared HttpClient with the
 * X-Experience-API-Version header. The response status is mapped to an XapiResponseCodes value,
 * and a thrown HttpRequestException becomes ConnectionError. Statements are encoded and decoded
 * through XapiDataEncoder and XapiDataDecoder, and embedded attachments travel as multipart/mixed
 * bodies in both directions. SetLrsConfiguration must run before any request, and
 * ClearLrsConfiguration or Dispose undoes it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using ModestTree;
using ModestTree.Util;
using ModestTree.Xapi;
using ModestTree.Xapi.Encoding;
using Newtonsoft.Json;

namespace ModestTree.Xapi.Http
{
    /// <summary>
    /// Keeps one helper and one HttpClient per instance and reuses them for every request; the
    /// helper and client are swapped only by SetLrsConfiguration and ClearLrsConfiguration.
    /// </summary>
    public class HttpXapiProtocol : IXapiProtocol, IDisposable
    {
        /// <summary>
        /// Source of every URL and Authorization header value. It is null before the first
        /// SetLrsConfiguration and after ClearLrsConfiguration, and every public request method
        /// asserts that it is set.
        /// </summary>
        LrsMessengerHelper _lrsMessengerHelper;
        /// <summary>
        /// Single client shared by all requests. It is created on the first configuration, kept
        /// across later reconfigurations, and disposed only in ClearLrsConfiguration.
        /// </summary>
        HttpClient _cachedHttpClient;

        /// <summary>
        /// The first call creates the helper. Later calls update the existing helper in place, so
        /// requests built afterwards use the new endpoint and credentials. The method does no I/O
        /// and returns an already completed task.
        /// </summary>
        public Task SetLrsConfiguration(LrsConfigData lrsConfigData, CancellationToken token)
        {
            if (_lrsMessengerHelper == null)
            {
                _lrsMessengerHelper = new LrsMessengerHelper(lrsConfigData);
            }
            else
            {
                _lrsMessengerHelper.SetLrsConfigData(lrsConfigData);
            }

            // The client is created only when absent, so reconfiguring reuses the existing
            // connection pool instead of opening a second client.
            if (_cachedHttpClient == null)
            {
                _cachedHttpClient = new HttpClient();
            }

            return Task.CompletedTask;
        }

        /// <summary>
        /// Disposes the client and nulls both fields, so the next SetLrsConfiguration builds a
        /// fresh client. Until that call, every request method fails its assertion. A second call
        /// finds nothing to dispose and only sets the helper to null again.
        /// </summary>
        public void ClearLrsConfiguration()
        {
            if (_cachedHttpClient != null)
            {
                _cachedHttpClient.Dispose();
                _cachedHttpClient = null;
            }

            _lrsMessengerHelper = null;
        }

        /// <summary>
        /// Disposal is the same as clearing the configuration, so a disposed instance can be
        /// configured and used again.
        /// </summary>
        public void Dispose()
        {
            ClearLrsConfiguration();
        }

        /// <summary>
        /// A query counts as specific when StatementId or VoidedStatementId is set. The private
        /// overload then parses the body as a single StatementDto rather than a
        /// StatementQueryResultDto. For example, a query with only VoidedStatementId set still
        /// yields a one-element Statements list.
        /// </summary>
        public Task<GetStatementsLrsResponse> GetStatements(StatementQueryData query, CancellationToken token)
        {
            Assert.IsNotNull(_lrsMessengerHelper, "Cannot get statements without a valid LRS config setup");
            var url = _lrsMessengerHelper.BuildGetStatementUrl(query);
            var isSpecificStatement = query.StatementId != null || query.VoidedStatementId != null;
            return GetStatements(url, isSpecificStatement, token);
        }

        /// <summary>
        /// Follows a paging link taken from the MoreIrl of an earlier result. The page is always
        /// parsed as a query result with its own MoreIrl, never as a single statement.
        /// </summary>
        public Task<GetStatementsLrsResponse> GetMoreStatements(string moreIrl, CancellationToken token)
        {
            Assert.IsNotNull(_lrsMessengerHelper, "Cannot get more statements without a valid LRS config setup");
            var url = _lrsMessengerHelper.BuildGetMoreStatementsUrl(moreIrl);
            return GetStatements(url, false, token);
        }

        /// <summary>
        /// Encodes the statements and POSTs them as one batch. The request is multipart/mixed when
        /// any statement carries embedded attachment bytes and plain JSON otherwise. Only HTTP 200
        /// counts as success, and the body is then read as the list of stored statement ids.
        /// </summary>
        public async Task<SendStatementsLrsResponse> SendStatements(List<StatementData> statementDataList, CancellationToken token)
        {
            Assert.IsNotNull(_lrsMessengerHelper, "Cannot send statements without a valid LRS config setup");

            // DTOs are built in input order, so the JSON array keeps the caller's statement order.
            List<StatementDto> statementDtos = new List<StatementDto>();
            foreach (var statement in statementDataList)
            {
                var statementDto = XapiDataEncoder.EncodeStatementData(statement);
                statementDtos.Add(statementDto);
            }

            var url = _lrsMessengerHelper.BuildSendStatementUrl();

            using (var request = new HttpRequestMessage(HttpMethod.Post, url))
            {
                // The JSON body is built once. It is either the whole request body or the first
                // part of the multipart body, ahead of any attachment.
                var contextContent = new StringContent(JsonConvert.SerializeObject(statementDtos), System.Text.Encoding.UTF8, "application/json");
                // Attachments are keyed by Sha2, so bytes shared by several statements are sent
                // only once.
                var attachmentDataList = ExtractUniqueEmbeddedAttachments(statementDataList);
                if (attachmentDataList.Count > 0)
                {
                    // Send multipart/mixed request to include embedded attachments
                    var mulitpartMixedContent = new MultipartContent("mixed") { contextContent };
                    // Each unique attachment becomes a part after the JSON. Its
                    // X-Experience-API-Hash header carries the Sha2, which ties the raw bytes to
                    // the statement attachment that has the same hash.
                    foreach (var attachmentData in attachmentDataList.Values)
                    {
                        var attachmentContent = new ByteArrayContent(attachmentData.Data);
                        attachmentContent.Headers.ContentType = new MediaTypeHeaderValue(attachmentData.ContentType);
                        // Marks the part as raw bytes, because ByteArrayContent sends the data
                        // unencoded.
                        attachmentContent.Headers.Add("Content-Transfer-Encoding", "binary");
                        attachmentContent.Headers.Add("X-Experience-API-Hash", attachmentData.Sha2);

                        mulitpartMixedContent.Add(attachmentContent);
                    }
                    request.Content = mulitpartMixedContent;
                }
                else
                {
                    // Send regular application/json request
                    request.Content = contextContent;
                }

                // Authorization and version headers go on the request itself, not on the shared
                // client, so a reconfiguration takes effect on the next request.
                request.Headers.Add("Authorization", _lrsMessengerHelper.GetAuthHeaderValue());
                request.Headers.Add("X-Experience-API-Version", XapiManager.XapiVersion);

                try
                {
                    // Disposing the response releases the connection back to the shared client's
                    // pool.
                    using (var httpResponse = await _cachedHttpClient.SendAsync(request, token))
                    {
                        // Any status other than 200 is treated as failure, including other 2xx
                        // codes. The raw body text is kept as the error message.
                        if (httpResponse.StatusCode != HttpStatusCode.OK)
                        {
                            var responseContent = await httpResponse.Content.ReadAsStringAsync();

                            return new SendStatementsLrsResponse()
                            {
                                Response = XapiHelper.ParseXapiHttpErrorCode((long)httpResponse.StatusCode),
                                ErrorMessage = responseContent,
                            };
                        }

                        var successResponse = new SendStatementsLrsResponse()
                        {
                            Response = XapiResponseCodes.Success,
                        };
                        // A successful body is a JSON array of statement id strings, copied into
                        // StatementIds in the order the server returned them.
                        var stringIds = JsonConvert.DeserializeObject<string[]>(
                            await httpResponse.Content.ReadAsStringAsync());
                        successResponse.StatementIds = new List<string>(stringIds);
                        return successResponse;
                    }
                }
                catch (HttpRequestException e)
                {
                    // Only network-level failures land here. Cancellation and JSON parsing errors
                    // are not caught and surface to the caller through the returned task.
                    return new SendStatementsLrsResponse()
                    {
                        Response = XapiResponseCodes.ConnectionError,
                        ErrorMessage = e.GetFullMessage(),
                    };
                }
            }
        }

        /// <summary>
        /// Builds the state URL from requestData and hands the body to SendResource, which accepts
        /// only Post or Put and counts only 204 as success.
        /// </summary>
        public Task<SendResourceLrsResponse> SendStateResource(byte[] data, string contentType, StateRequestData requestData, XapiHttpMethods method, Dictionary<string, string> customHeaders, CancellationToken token)
        {
            Assert.IsNotNull(_lrsMessengerHelper, "Cannot send states without a valid LRS config setup");
            var url = _lrsMessengerHelper.BuildStateResourceUrl(requestData);
            return SendResource(data, contentType, url, method, null, token);
        }

        /// <summary>
        /// Head or Get on the state URL. With Head, only the hash and content type are filled in
        /// and Data is left unset.
        /// </summary>
        public Task<GetResourceLrsResponse> GetStateResource(StateRequestData requestData, XapiHttpMethods method, CancellationToken token)
        {
            Assert.IsNotNull(_lrsMessengerHelper, "Cannot get states without a valid LRS config setup");
            var url = _lrsMessengerHelper.BuildStateResourceUrl(requestData);
            return GetResource(url, method, token);
        }

        /// <summary>
        /// Sends DELETE to the state URL, and only a 204 reply counts as success.
        /// </summary>
        public Task<DeleteResourceLrsResponse> DeleteStateResource(StateRequestData requestData, Dictionary<string, string> customHeaders, CancellationToken token)
        {
            Assert.IsNotNull(_lrsMessengerHelper, "Cannot delete states without a valid LRS config setup");
            var url = _lrsMessengerHelper.BuildStateResourceUrl(requestData);
            return DeleteResource(url, customHeaders, token);
        }

        /// <summary>
        /// Same flow as the state send, but with the activity profile URL, and the caller's custom
        /// headers are passed through to SendResource.
        /// </summary>
        public Task<SendResourceLrsResponse> SendActivityProfileResource(byte[] data, string contentType, ActivityProfileRequestData requestData, XapiHttpMethods method, Dictionary<string, string> customHeaders, CancellationToken token)
        {
            Assert.IsNotNull(_lrsMessengerHelper, "Cannot send activity profiles without a valid LRS config setup");
            var url = _lrsMessengerHelper.BuildActivityProfileResourceUrl(requestData);
            return SendResource(data, contentType, url, method, customHeaders, token);
        }

        /// <summary>
        /// Reads an activity profile document with Head or Get through the shared GetResource path.
        /// </summary>
        public Task<GetResourceLrsResponse> GetActivityProfileResource(ActivityProfileRequestData requestData, XapiHttpMethods method, CancellationToken token)
        {
            Assert.IsNotNull(_lrsMessengerHelper, "Cannot get activity profiles without a valid LRS config setup");
            var url = _lrsMessengerHelper.BuildActivityProfileResourceUrl(requestData);
            return GetResource(url, method, token);
        }

        /// <summary>
        /// Sends DELETE to the activity profile URL with the caller's custom headers added to the
        /// request.
        /// </summary>
        public Task<DeleteResourceLrsResponse> DeleteActivityProfileResource(ActivityProfileRequestData requestData, Dictionary<string, string> customHeaders, CancellationToken token)
        {
            Assert.IsNotNull(_lrsMessengerHelper, "Cannot delete activity profiles without a valid LRS config setup");
            var url = _lrsMessengerHelper.BuildActivityProfileResourceUrl(requestData);
            return DeleteResource(url, customHeaders, token);
        }

        /// <summary>
        /// Same flow as the activity profile send, but with the agent profile URL built from
        /// requestData.
        /// </summary>
        public Task<SendResourceLrsResponse> SendAgentProfileResource(byte[] data, string contentType, AgentProfileRequestData requestData, XapiHttpMethods method, Dictionary<string, string> customHeaders, CancellationToken token)
        {
            Assert.IsNotNull(_lrsMessengerHelper, "Cannot send agent profiles without a valid LRS config setup");
            var url = _lrsMessengerHelper.BuildAgentProfileResourceUrl(requestData);
            return SendResource(data, contentType, url, method, customHeaders, token);
        }

        /// <summary>
        /// Reads an agent profile document with Head or Get through the shared GetResource path.
        /// </summary>
        public Task<GetResourceLrsResponse> GetAgentProfileResource(AgentProfileRequestData requestData, XapiHttpMethods method, CancellationToken token)
        {
            Assert.IsNotNull(_lrsMessengerHelper, "Cannot get activity profiles without a valid LRS config setup");
            var url = _lrsMessengerHelper.BuildAgentProfileResourceUrl(requestData);
            return GetResource(url, method, token);
        }

        /// <summary>
        /// Sends DELETE to the agent profile URL with the caller's custom headers added to the
        /// request.
        /// </summary>
        public Task<DeleteResourceLrsResponse> DeleteAgentProfileResource(AgentProfileRequestData requestData, Dictionary<string, string> customHeaders, CancellationToken token)
        {
            Assert.IsNotNull(_lrsMessengerHelper, "Cannot delete agent profiles without a valid LRS config setup");
            var url = _lrsMessengerHelper.BuildAgentProfileResourceUrl(requestData);
            return DeleteResource(url, customHeaders, token);
        }

        /// <summary>
        /// GETs the agents resource. On 200, the body is deserialized as one PersonDto and decoded
        /// into PersonData, while any other status returns the mapped error code with the body
        /// text.
        /// </summary>
        public async Task<GetAgentsLrsResponse> GetAgentsResource(AgentsRequestData requestData, CancellationToken token)
        {
            Assert.IsNotNull(_lrsMessengerHelper, "Cannot get agents resource without a valid LRS config setup");
            var url = _lrsMessengerHelper.BuildAgentsResourceUrl(requestData);

            using (var request = new HttpRequestMessage(HttpMethod.Get, url))
            {
                request.Headers.Add("Authorization", _lrsMessengerHelper.GetAuthHeaderValue());
                request.Headers.Add("X-Experience-API-Version", XapiManager.XapiVersion);
                try
                {
                    using (var httpResponse = await _cachedHttpClient.SendAsync(request, token))
                    {
                        if (httpResponse.StatusCode != HttpStatusCode.OK)
                        {
                            // Parse any error responses
                            var responseContent = await httpResponse.Content.ReadAsStringAsync();
                            return new GetAgentsLrsResponse()
                            {
                                Response = XapiHelper.ParseXapiHttpErrorCode((long)httpResponse.StatusCode),
                                ErrorMessage = responseContent,
                            };
                        }

                        var successResponse = new GetAgentsLrsResponse()
                        {
                            Response = XapiResponseCodes.Success,
                        };
                        // Parse any success responses
                        var personDto = JsonConvert.DeserializeObject<PersonDto>(
                            await httpResponse.Content.ReadAsStringAsync());

                        successResponse.PersonData = XapiDataDecoder.DecodePersonDto(personDto);
                        return successResponse;
                    }
                }
                catch (HttpRequestException e)
                {
                    return new GetAgentsLrsResponse()
                    {
                        Response = XapiResponseCodes.ConnectionError,
                        ErrorMessage = e.GetFullMessage(),
                    };
                }
            }
        }

        /// <summary>
        /// GETs the activities resource. On 200, the body is deserialized as one ActivityDto and
        /// decoded into ActivityData.
        /// </summary>
        public async Task<GetActivitiesLrsResponse> GetActivitiesResource(ActivitiesRequestData requestData, CancellationToken token)
        {
            Assert.IsNotNull(_lrsMessengerHelper, "Cannot get activities resource without a valid LRS config setup");
            var url = _lrsMessengerHelper.BuildActivitiesResourceUrl(requestData);

            using (var request = new HttpRequestMessage(HttpMethod.Get, url))
            {
                request.Headers.Add("Authorization", _lrsMessengerHelper.GetAuthHeaderValue());
                request.Headers.Add("X-Experience-API-Version", XapiManager.XapiVersion);
                try
                {
                    using (var httpResponse = await _cachedHttpClient.SendAsync(request, token))
                    {
                        if (httpResponse.StatusCode != HttpStatusCode.OK)
                        {
                            // Parse any error responses
                            var responseContent = await httpResponse.Content.ReadAsStringAsync();
                            return new GetActivitiesLrsResponse()
                            {
                                Response = XapiHelper.ParseXapiHttpErrorCode((long)httpResponse.StatusCode),
                                ErrorMessage = responseContent,
                            };
                        }

                        var successResponse = new GetActivitiesLrsResponse()
                        {
                            Response = XapiResponseCodes.Success,
                        };
                        // Parse any success responses
                        var activityDto = JsonConvert.DeserializeObject<ActivityDto>(
                            await httpResponse.Content.ReadAsStringAsync());

                        successResponse.ActivityData = XapiDataDecoder.DecodeActivityDto(activityDto);
                        return successResponse;
                    }
                }
                catch (HttpRequestException e)
                {
                    return new GetActivitiesLrsResponse()
                    {
                        Response = XapiResponseCodes.ConnectionError,
                        ErrorMessage = e.GetFullMessage(),
                    };
                }
            }
        }

        /// <summary>
        /// GETs the about resource with the same authorization and version headers as every other
        /// call. On 200, the body is decoded through AboutDto into AboutData.
        /// </summary>
        public async Task<GetAboutLrsResponse> GetAboutResource(CancellationToken token)
        {
            Assert.IsNotNull(_lrsMessengerHelper, "Cannot get about resource without a valid LRS config setup");
            var url = _lrsMessengerHelper.BuildAboutResourceUrl();

            using (var request = new HttpRequestMessage (HttpMethod.Get, url))
            {
                request.Headers.Add("Authorization", _lrsMessengerHelper.GetAuthHeaderValue());
                request.Headers.Add("X-Experience-API-Version", XapiManager.XapiVersion);

                try
                {
                    using (var httpResponse = await _cachedHttpClient.SendAsync(request, token))
                    {
                        if (httpResponse.StatusCode != HttpStatusCode.OK)
                        {
                            // Parse any error responses
                            var responseContent = await httpResponse.Content.ReadAsStringAsync();
                            return new GetAboutLrsResponse()
                            {
                                Response = XapiHelper.ParseXapiHttpErrorCode((long)httpResponse.StatusCode),
                                ErrorMessage = responseContent,
                            };
                        }

                        var successResponse = new GetAboutLrsResponse()
                        {
                            Response = XapiResponseCodes.Success,
                        };
                        // Parse any success responses
                        var aboutDto = JsonConvert.DeserializeObject<AboutDto>(
                            await httpResponse.Content.ReadAsStringAsync());

                        successResponse.AboutData = XapiDataDecoder.DecodeAboutDto(aboutDto);
                        return successResponse;
                    }
                }
                catch (HttpRequestException e)
                {
                    return new GetAboutLrsResponse()
                    {
                        Response = XapiResponseCodes.ConnectionError,
                        ErrorMessage = e.GetFullMessage(),
                    };
                }
            }
        }

        /// <summary>
        /// Shared reader for statement queries and paging links. It accepts a plain JSON body or a
        /// multipart/mixed body, and isGettingSpecificStatement decides whether the JSON holds one
        /// statement or a query result.
        /// </summary>
        async Task<GetStatementsLrsResponse> GetStatements(string url, bool isGettingSpecificStatement, CancellationToken token)
        {
            using (var request = new HttpRequestMessage(HttpMethod.Get, url))
            {
                request.Headers.Add("Authorization", _lrsMessengerHelper.GetAuthHeaderValue());
                request.Headers.Add("X-Experience-API-Version", XapiManager.XapiVersion);

                try
                {
                    using (var httpResponse = await _cachedHttpClient.SendAsync(request, token))
                    {
                        if (httpResponse.StatusCode != HttpStatusCode.OK)
                        {
                            // Parse any error responses
                            var errorContent = await httpResponse.Content.ReadAsStringAsync();

                            return new GetStatementsLrsResponse()
                            {
                                Response = XapiHelper.ParseXapiHttpErrorCode((long)httpResponse.StatusCode),
                                ErrorMessage = errorContent,
                            };
                        }

                        var successResponse = new GetStatementsLrsResponse();
                        successResponse.Response = XapiResponseCodes.Success;
                        // Parse any success responses
                        string responseContent;

                        // A specific statement is requested meaning that any attachments will be separated as body parts
                        // inside the response content
                        Dictionary<string, byte[]> attachmentsData = null;
                        // A multipart/mixed reply carries attachment bytes alongside the statement
                        // JSON. Any other media type is read as plain text.
                        if (httpResponse.Content.Headers.ContentType.MediaType == "multipart/mixed")
                        {
                            // ReadAsMultipartAsync buffers all parts in memory before any of them
                            // is read.
                            var provider = await httpResponse.Content.ReadAsMultipartAsync();
                            var httpContentList = provider.Contents;
                            // The statement or query result JSON is taken from the first part.
                            responseContent = await httpContentList[0].ReadAsStringAsync();

                            attachmentsData = new Dictionary<string, byte[]>();
                            // First body part is always the statement
                            for (int i = 1; i < httpContentList.Count; i++)
                            {
                                // The parts after the first are attachment bodies, keyed by their
                                // X-Experience-API-Hash header so the decoder can find each
                                // attachment's bytes by its Sha2.
                                var httpContent = httpContentList[i];
                                var attachmentData = await httpContent.ReadAsByteArrayAsync();
                                // Only the first value of the hash header is used as the key.
                                var attachmentHash = httpContent.Headers.GetValues("X-Experience-API-Hash").First();
                                attachmentsData.Add(attachmentHash, attachmentData);
                            }
                        }
                        else
                        {
                            // Without multipart, attachmentsData stays null, and the decoder
                            // receives null in place of a dictionary.
                            responseContent = await httpResponse.Content.ReadAsStringAsync();
                        }

                        // For a specific statement, the single decoded statement is wrapped in a
                        // one-element list and MoreIrl is left unset.
                        if (isGettingSpecificStatement)
                        {
                            var statementDto = JsonConvert.DeserializeObject<StatementDto>(
                                responseContent,
                                new ObjectDtoConverter());
                            successResponse.Statements = new List<StatementData>
                            {
                                XapiDataDecoder.DecodeStatementDto(statementDto, attachmentsData),
                            };
                        }
                        else
                        {
                            // A query result supplies MoreIrl for the next GetMoreStatements call.
                            // Every statement in it is decoded against the same attachments
                            // dictionary, so any of them can resolve bytes by hash.
                            var statementQueryResultDto = JsonConvert.DeserializeObject<StatementQueryResultDto>(
                                responseContent,
                                new ObjectDtoConverter());
                            successResponse.Statements = new List<StatementData>();
                            successResponse.MoreIrl = statementQueryResultDto.MoreIrl;
                            foreach (var statementDto in statementQueryResultDto.Statements)
                            {
                                successResponse.Statements.Add(XapiDataDecoder.DecodeStatementDto(
                                    statementDto,
                                    attachmentsData));
                            }
                        }
                        return successResponse;
                    }
                }
                catch (HttpRequestException e)
                {
                    return new GetStatementsLrsResponse()
                    {
                        Response = XapiResponseCodes.ConnectionError,
                        ErrorMessage = e.GetFullMessage(),
                    };
                }
            }
        }

        /// <summary>
        /// Maps the method enum to POST or PUT. Any other value throws NotSupportedException before
        /// a request is built. Because the method is async, that exception is delivered through the
        /// returned task rather than at the call site.
        /// </summary>
        async Task<SendResourceLrsResponse> SendResource(byte[] data, string contentType, string url, XapiHttpMethods sendMethod, Dictionary<string, string> customHeaders, CancellationToken token)
        {
            HttpMethod httpMethod = null;
            if (sendMethod == XapiHttpMethods.Post)
            {
                httpMethod = HttpMethod.Post;
            }
            else if (sendMethod == XapiHttpMethods.Put)
            {
                httpMethod = HttpMethod.Put;
            }
            else
            {
                throw new NotSupportedException(string.Format("xAPI method type '{0}' is unsupported for a send request", sendMethod));
            }

            using (var request = new HttpRequestMessage(httpMethod, url))
            {
                // The body is sent as raw bytes. Content-Type has to go on the content headers,
                // because HttpClient rejects it as a request header.
                request.Content = new ByteArrayContent(data);
                request.Content.Headers.Add("Content-Type", contentType);
                request.Headers.Add("Authorization", _lrsMessengerHelper.GetAuthHeaderValue());
                request.Headers.Add("X-Experience-API-Version", XapiManager.XapiVersion);
                // A null dictionary means no extra headers. Otherwise each key and value is added
                // as a request header after the standard ones.
                if (customHeaders != null)
                {
                    foreach (var customHeader in customHeaders)
                    {
                        request.Headers.Add(customHeader.Key, customHeader.Value);
                    }
                }
                try
                {
                    using (var httpResponse = await _cachedHttpClient.SendAsync(request, token))
                    {
                        // Only 204 No Content counts as success here, so even a 200 reply is
                        // reported through the error-code mapping with its body text.
                        if (httpResponse.StatusCode != HttpStatusCode.NoContent)
                        {
                            // Parse any error responses
                            var responseContent = await httpResponse.Content.ReadAsStringAsync();
                            return new SendResourceLrsResponse()
                            {
                                Response = XapiHelper.ParseXapiHttpErrorCode((long)httpResponse.StatusCode),
                                ErrorMessage = responseContent,
                            };
                        }
                        return new SendResourceLrsResponse()
                        {
                            Response = XapiResponseCodes.Success,
                        };
                    }
                }
                catch (HttpRequestException e)
                {
                    return new SendResourceLrsResponse()
                    {
                        Response = XapiResponseCodes.ConnectionError,
                        ErrorMessage = e.GetFullMessage(),
                    };
                }
            }
        }

        /// <summary>
        /// Maps the method enum to HEAD or GET and throws NotSupportedException for anything else.
        /// Only 200 is treated as success.
        /// </summary>
        async Task<GetResourceLrsResponse> GetResource(string fullUrl, XapiHttpMethods getMethod, CancellationToken token)
        {
            HttpMethod httpMethod = null;
            if (getMethod == XapiHttpMethods.Head)
            {
                httpMethod = HttpMethod.Head;
            }
            else if (getMethod == XapiHttpMethods.Get)
            {
                httpMethod = HttpMethod.Get;
            }
            else
            {
                throw new NotSupportedException(string.Format("xAPI method type '{0}' is unsupported for a get request", getMethod));
            }

            using (var request = new HttpRequestMessage(httpMethod, fullUrl))
            {
                request.Headers.Add("Authorization", _lrsMessengerHelper.GetAuthHeaderValue());
                request.Headers.Add("X-Experience-API-Version", XapiManager.XapiVersion);
                try
                {
                    using (var httpResponse = await _cachedHttpClient.SendAsync(request, token))
                    {
                        if (httpResponse.StatusCode != HttpStatusCode.OK)
                        {
                            // Parse any error responses
                            var responseContent = await httpResponse.Content.ReadAsStringAsync();
                            return new GetResourceLrsResponse()
                            {
                                Response = XapiHelper.ParseXapiHttpErrorCode((long)httpResponse.StatusCode),
                                ErrorMessage = responseContent,
                            };
                        }
                        var successResponse = new GetResourceLrsResponse()
                        {
                            Response = XapiResponseCodes.Success,
                        };
                        // Parse any success responses
                        if (getMethod == XapiHttpMethods.Get)
                        {
                            // The body is read only for Get. For Head, Data keeps its default,
                            // while the hash and content type come from headers in both cases.
                            successResponse.Data = await httpResponse.Content.ReadAsByteArrayAsync();
                        }
                        // ResourceHash is the tag string of the response ETag header, as parsed by
                        // HttpClient.
                        successResponse.ResourceHash = httpResponse.Headers.ETag.Tag;
                        // The content type is read from the response content headers and reduced
                        // to its media type.
                        successResponse.ContentType = httpResponse.Content.Headers.ContentType.MediaType;
                        return successResponse;
                    }
                }
                catch (HttpRequestException e)
                {
                    return new GetResourceLrsResponse()
                    {
                        Response = XapiResponseCodes.ConnectionError,
                        ErrorMessage = e.GetFullMessage(),
                    };
                }
            }
        }

        /// <summary>
        /// Sends DELETE with the standard headers plus any custom ones, and only a 204 reply counts
        /// as success.
        /// </summary>
        async Task<DeleteResourceLrsResponse> DeleteResource(string fullUrl, Dictionary<string, string> customHeaders, CancellationToken token)
        {
            using (var request = new HttpRequestMessage(HttpMethod.Delete, fullUrl))
            {
                request.Headers.Add("Authorization", _lrsMessengerHelper.GetAuthHeaderValue());
                request.Headers.Add("X-Experience-API-Version", XapiManager.XapiVersion);
                if (customHeaders != null)
                {
                    foreach (var customHeader in customHeaders)
                    {
                        request.Headers.Add(customHeader.Key, customHeader.Value);
                    }
                }
                try
                {
                    using (var httpResponse = await _cachedHttpClient.SendAsync(request, token))
                    {
                        // Any status other than 204, including 200, goes through the error-code
                        // mapping with the response body text as the message.
                        if (httpResponse.StatusCode != HttpStatusCode.NoContent)
                        {
                            var responseContent = await httpResponse.Content.ReadAsStringAsync();
                            return new DeleteResourceLrsResponse()
                            {
                                Response = XapiHelper.ParseXapiHttpErrorCode((long)httpResponse.StatusCode),
                                ErrorMessage = responseContent,
                            };
                        }
                        return new DeleteResourceLrsResponse()
                        {
                            Response = XapiResponseCodes.Success,
                        };
                    }
                }
                catch (HttpRequestException e)
                {
                    // A network failure is reported as ConnectionError rather than thrown.
                    return new DeleteResourceLrsResponse()
                    {
                        Response = XapiResponseCodes.ConnectionError,
                        ErrorMessage = e.GetFullMessage(),
                    };
                }
            }
        }

        /// <summary>
        /// Collects attachments that carry inline bytes, keyed by Sha2. The first attachment seen
        /// for a hash wins, and attachments whose Data is null are skipped. For example, statement
        /// A with x (hash h1) and y (Data null), plus statement B with z (hash h1), gives one
        /// entry, h1 mapped to x.
        /// </summary>
        Dictionary<string, AttachmentData> ExtractUniqueEmbeddedAttachments(List<StatementData> statements)
        {
            // If one or more attachments across all statements have the same SHA and content, we are only sending one
            // instance of the data and relying on stored links for the rest.
            var hashToAttachmentDict = new Dictionary<string, AttachmentData>();
            foreach(StatementData statement in statements)
            {
                // Statements without an attachments list are skipped, so a batch with no
                // attachments yields an empty dictionary and a plain JSON request.
                if (statement.AttachmentsData != null)
                {
                    foreach (var attachmentData in statement.AttachmentsData)
                    {
                        // The ContainsKey check keeps Add from throwing when a later attachment
                        // repeats an earlier hash.
                        if (attachmentData.Data != null && !hashToAttachmentDict.ContainsKey(attachmentData.Sha2))
                        {
                            hashToAttachmentDict.Add(attachmentData.Sha2, attachmentData);
                        }
                    }
                }
            }
            // The caller uses the entry count to choose between a JSON body and a multipart body.
            return hashToAttachmentDict;
        }
    }
}
