using System;
using System.Threading;
using System.Threading.Tasks;
using ModestTree.Util;

namespace ModestTree.Common
{
    public partial class PortalHelper
    {
        public async Task<ApiUserNotificationContainer> GetUserNotifications(CancellationToken cancellationToken)
        {
            var restRequest = new JsonWebServiceProxy.RequestDescriptor()
            {
                AuthHeader = "Bearer " + AccessToken,
                Url = UrlUtil.Combine(ApiUrl, "notifications"),
                Method = JsonWebServiceProxy.RequestMethods.Get
            };
            return await ApiRemoteGet<ApiUserNotificationContainer>(restRequest, cancellationToken);
        }

        public async Task MarkNotificationRead(string notificationId)
        {
            var cancelToken = new CancellationTokenSource(DefaultWaitTimeMilliseconds);
            // Same request as PollNotificationRead: the body is the bare value true.
            await _restService.RemotePut(new JsonWebServiceProxy.RequestDescriptor
            {
                AuthHeader = "Bearer " + AccessToken,
                Url = UrlUtil.Combine(ApiUrl, "notifications/{0}/read".Fmt(notificationId)),
                Method = JsonWebServiceProxy.RequestMethods.Put,
                BodyModel = true // read parameter
            }, cancelToken.Token);
        }

        public async Task<ApiServerMaintenanceMessage> GetServerMaintenanceMessage(
            string notificationId, string timeZone, bool isDst, CancellationToken cancellationToken)
        {
            var restRequest = new JsonWebServiceProxy.RequestDescriptor()
            {
                AuthHeader = "Bearer " + AccessToken,
                Url = UrlUtil.Combine(ApiUrl, "notifications/{0}/maintenance?timeZone={1}&isDst={2}".Fmt(
                    notificationId, Uri.EscapeDataString(timeZone ?? string.Empty), isDst ? "true" : "false")),
                Method = JsonWebServiceProxy.RequestMethods.Get
            };
            return await ApiRemoteGet<ApiServerMaintenanceMessage>(restRequest, cancellationToken);
        }
    }
}
