using System;
using System.Threading;
using System.Threading.Tasks;
using ModestTree.Util;

namespace ModestTree.Common
{
    /// <summary>
    /// Sends an error report (the message, the log so far, product, platform and version) to the
    /// portal's error endpoint, as the error popup's "send report" button and the settings screen
    /// ask for it.
    /// </summary>
    public class AssertPopupErrorSender
    {
        readonly JsonWebServiceProxy _restService;
        readonly ProductSceneSettings _sceneSettings;

        public AssertPopupErrorSender(JsonWebServiceProxy restService, ProductSceneSettings sceneSettings)
        {
            _restService = restService;
            _sceneSettings = sceneSettings;
        }

        /// <summary>
        /// True when the report was taken; false when the call failed (the failure is logged).
        /// The stack trace, when given, follows the message; additionalLog follows the log.
        /// </summary>
        public async Task<bool> SendReportAsync(string message, MtStackTrace stackTrace = null, string additionalLog = null)
        {
            var report = new UnityErrorReport()
            {
                Message = stackTrace == null ? message : message + Environment.NewLine + stackTrace,
                FullLog = GetFullLog() + (additionalLog ?? ""),
                Product = _sceneSettings.ProductInfo.Product.ToString(),
                Platform = UnityPlatformHelper.CurrentPlatform.ToString(),
                Version = BuildVersionHelper.VersionInfo.ToString(),
            };

            var descriptor = new JsonWebServiceProxy.RequestDescriptor()
            {
                Url = UrlUtil.Combine(ApiHelper.ApiUrl, "errors/unity"),
                Method = JsonWebServiceProxy.RequestMethods.Post,
                BodyModel = report,
            };

            // Without a token the report goes out unauthenticated.
            if (!string.IsNullOrEmpty(ApiHelper.AccessToken))
            {
                descriptor.AuthHeader = "Bearer " + ApiHelper.AccessToken;
            }

            try
            {
                await _restService.RemoteCall(descriptor, CancellationToken.None);
                return true;
            }
            catch (JsonWebServiceException e)
            {
                Log.ErrorException("Failed to send error report", e);
                return false;
            }
        }

        /// <summary>
        /// The log kept in memory so far; empty when no such log stream is registered.
        /// </summary>
        public string GetFullLog()
        {
            var logCache = Log.GetStream<LogStreamStringBuilder>();
            return logCache == null ? "" : logCache.GetFullLog();
        }
    }
}
