/*
 * Sends first name, last name and email as a multipart form POST to /api/register on a given
 * server and exposes the result through an enumerator that a coroutine runner can step.
 * RequestRegister starts SendInternal on the AsyncProcessor, yields null until a response is
 * stored, then yields that response as its last element. A 200 status, any other status, and each
 * caught exception type end in OnSuccessResponse or OnErrorResponse, which fill the shared
 * _responseInfo field.
 */
using System.Collections.Generic;
using ModestTree.Util;
using UnityEngine;
using Zenject;
using ModestTree;
using System.Threading.Tasks;

using System.Net.Http;

namespace ModestTree.Mellevo
{
    public class WebsiteRegisterHandler
    {
        private bool _isProcessing = false;

        private RegisterResponse _responseInfo;

        private AsyncProcessor _asyncProcessor;

        [Inject]
        public WebsiteRegisterHandler(AsyncProcessor asyncProcessor)
        {
            _asyncProcessor = asyncProcessor;
        }

        public IEnumerator<RegisterResponse> RequestRegister(string serverUrl, string firstName, string lastName, string email)
        {
            // A second call while an earlier enumerator is still waiting fails this assert,
            // because both would share _responseInfo.
            Assert.That(!_isProcessing);

            _isProcessing = true;
            // The previous result is cleared so the loop below waits for this request's answer.
            _responseInfo = null;
            _asyncProcessor.Process(SendInternal(serverUrl, firstName, lastName, email));

            while (_responseInfo == null)
            {
                yield return null;
            }

            _isProcessing = false;
            // Callers read the RegisterResponse from Current after the final MoveNext.
            yield return _responseInfo;
        }

        private async Task SendInternal(string serverUrl, string firstName, string lastName, string email)
        {
            var client = new System.Net.Http.HttpClient();

            try
            {
                var uri = new System.Uri(new System.Uri(serverUrl), "/api/register");
                // The part names firstname, lastname and email are the form field names the server
                // receives.
                var form = new MultipartFormDataContent
                {
                    {new StringContent(firstName), "firstname"},
                    {new StringContent(lastName), "lastname"},
                    {new StringContent(email), "email"},
                };

                var response = await client.PostAsync(uri, form);

                // Success means exactly status 200; anything else yields an error response
                // carrying the status and reason phrase.
                if ((int)response.StatusCode == 200)
                {
                    OnSuccessResponse();
                }
                else
                {
                    OnErrorResponse(
                        "Login failed with status {0}: {1}".Fmt(response.StatusCode, response.ReasonPhrase));
                }
            }
            catch (System.UriFormatException e)
            {
                // Unlike the matching case in WebsiteRecoveryHandler, this path also logs the
                // exception.
                OnErrorResponse("Invalid server url provided: {0}".Fmt(e.Message));
                Log.WarnException(e);
            }
            catch (System.Net.Http.HttpRequestException e)
            {
                OnErrorResponse("Error: " + e.Message);
                Log.WarnException(e);
            }
            catch (System.Exception e)
            {
                OnErrorResponse("Error: An unknown error occurred");
                Log.WarnException(e);
            }
            finally
            {
                // The finally block disposes the client whether the request succeeded, failed or
                // threw.
                client.Dispose();
            }
        }

        private void OnSuccessResponse()
        {
            // Guards against a second result for the same request, which the wait loop would never
            // read.
            Assert.IsNull(_responseInfo);
            _responseInfo = new RegisterResponse()
            {
                Success = true
            };
        }

        private void OnErrorResponse(string errorMsg)
        {
            Assert.IsNull(_responseInfo);
            _responseInfo = new RegisterResponse()
            {
                Success = false,
                ErrorMessage = errorMsg
            };
        }

        public class RegisterResponse
        {
            public bool Success;
            public string ErrorMessage;
        }
    }
}
