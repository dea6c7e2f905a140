/*
 * Three calls to the portal's notification API. The two reads each build a GET request that
 * carries the bearer access token and a URL joined to ApiUrl, then hand it to ApiRemoteGet for the
 * typed reply. Marking a notification read goes through PollNotificationRead.
 */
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

        // The same request as PollNotificationRead, whose failures are logged, not thrown.
        public Task MarkNotificationRead(string notificationId)
        {
            return PollNotificationRead(notificationId);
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
