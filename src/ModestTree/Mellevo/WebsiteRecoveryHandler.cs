/*
 * Sends an email as a multipart form POST to /api/recover on a given server and reports the result
 * through an enumerator that a coroutine runner can step. RequestRecovery starts SendInternal on
 * the AsyncProcessor, then yields null on each step until a response is stored, and finally yields
 * that response. A 200 status, any other status, and a caught exception each end in
 * OnSuccessResponse or OnErrorResponse, and either one fills the shared _responseInfo field.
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
    public class WebsiteRecoveryHandler
    {
        private bool _isProcessing = false;

        private RecoveryResponse _responseInfo;

        private AsyncProcessor _asyncProcessor;

        [Inject]
        public WebsiteRecoveryHandler(AsyncProcessor asyncProcessor)
        {
            _asyncProcessor = asyncProcessor;
        }

        public IEnumerator<RecoveryResponse> RequestRecovery(string serverUrl, string email)
        {
            // Only one request may be in flight; a second call before the first enumerator
            // finishes fails this assert.
            Assert.That(!_isProcessing);

            _isProcessing = true;
            // Clearing the field makes the wait loop below block until the new request's result
            // arrives, not return the previous one.
            _responseInfo = null;
            _asyncProcessor.Process(SendInternal(serverUrl, email));

            while (_responseInfo == null)
            {
                yield return null;
            }

            _isProcessing = false;
            // The response is the enumerator's last element, so a caller reads Current after the
            // final MoveNext.
            yield return _responseInfo;
        }

        private async Task SendInternal(string serverUrl, string email)
        {
            var client = new System.Net.Http.HttpClient();

            try
            {
                var form = new MultipartFormDataContent
                {
                    {new StringContent(email), "email"}
                };

                var uri = new System.Uri(new System.Uri(serverUrl), "/api/recover");
                var response = await client.PostAsync(uri, form);

                // Only exactly 200 counts as success; any other status, including other 2xx codes,
                // is reported as an error.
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
                OnErrorResponse("Invalid server url provided: {0}".Fmt(e.Message));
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
                // The client is disposed on every exit path, including after a caught exception.
                client.Dispose();
            }
        }

        private void OnSuccessResponse()
        {
            // The assert checks that only one result is stored per request, since the wait loop
            // stops at the first non-null value.
            Assert.IsNull(_responseInfo);
            _responseInfo = new RecoveryResponse()
            {
                Success = true
            };
        }

        private void OnErrorResponse(string errorMsg)
        {
            Assert.IsNull(_responseInfo);
            _responseInfo = new RecoveryResponse()
            {
                Success = false,
                ErrorMessage = errorMsg
            };
        }

        public class RecoveryResponse
        {
            public bool Success;
            public string ErrorMessage;
        }
    }
}
