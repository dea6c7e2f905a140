/*
 * Builds an error report from the message, the cached log and the product, platform and version
 * info, then posts it as JSON through the web service proxy. The request is pumped one step per
 * frame. The last value the coroutine yields is a bool telling whether the request finished
 * without a JsonWebServiceException, and ErrorPopupHandler reads that as the coroutine's return
 * value.
 */
using System.Collections;
using ModestTree.Util;
using Zenject;
using System;

namespace ModestTree.Mellevo
{
    public class AssertPopupErrorSender
    {
        private readonly JsonWebServiceProxy _restService;

        [Inject]
        public AssertPopupErrorSender(JsonWebServiceProxy restService)
        {
            _restService = restService;
        }

        public IEnumerator SendReportAsync(String message, MtStackTrace stackTrace)
        {
            var settings = ProductSceneSettings.GetSceneSettings();

            var report = new UnityErrorReport()
            {
                Message = message,
                FullLog = GetFullLog(),
                Product = settings.ProductInfo.Product.ToString(),
                Platform = UnityPlatformHelper.CurrentPlatform.ToString(),
                Version = BuildVersionHelper.VersionInfo.ToString(),
            };

            var serverUrl = PortalHelper.ApiUrl;

            // An empty or missing portal API address falls back to a fixed default endpoint, to
            // which "errors/unity" is appended.
            if (String.IsNullOrEmpty(serverUrl))
            {
                serverUrl = "https://errors.example/api";
            }

            var descriptor = new JsonWebServiceProxy.RequestDescriptor()
            {
                Url = UrlUtil.Combine(serverUrl, "errors/unity"),
                Method = JsonWebServiceProxy.RequestMethods.POST,
                BodyModel = report,
            };

            // The bearer header is sent only when a portal token exists; otherwise the request
            // carries no auth header.
            if (!String.IsNullOrEmpty(PortalHelper.Token))
            {
                descriptor.AuthHeader = "Bearer " + PortalHelper.Token;
            }

            var runner = _restService.RemoteCall(descriptor, false).AsIEnumerator();

            bool succeeded;

            while (true)
            {
                try
                {
                    if (!runner.Pump())
                    {
                        succeeded = true;
                        break;
                    }
                }
                catch (JsonWebServiceException e)
                {
                    // Only JsonWebServiceException counts as a failed send; any other exception
                    // from Pump propagates out of this coroutine.
                    Log.ErrorException("Failed to send error report", e);
                    succeeded = false;
                    break;
                }

                yield return null;
            }

            yield return succeeded;
        }

        public string GetFullLog()
        {
            // Returns an empty string when no LogStreamCache stream is registered with Log.
            var logCache = Log.GetStream<LogStreamCache>();
            return logCache == null ? "" : logCache.GetFullLog();
        }
    }
}
