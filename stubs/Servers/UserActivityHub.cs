// Stand-in of the portal's user-activity SignalR hub (/hubs/useractivity): a signed-in client
// connects with its access token; when its session is revoked the hub sends it "SessionRevoked".
using System.Threading.Tasks;
using Microsoft.AspNetCore.SignalR;

namespace Servers
{
    public class UserActivityHub : Hub
    {
        public const string Path = "/hubs/useractivity";

        readonly Data _data;

        public UserActivityHub(Data data)
        {
            _data = data;
        }

        public static string SessionGroup(string sessionId)
        {
            return "session:" + sessionId;
        }

        public override async Task OnConnectedAsync()
        {
            var request = Context.GetHttpContext()?.Request;
            var token = request?.Query["access_token"].ToString();
            if (string.IsNullOrEmpty(token))
            {
                var header = request?.Headers.Authorization.ToString() ?? "";
                token = header.StartsWith("Bearer ") ? header.Substring(7).Trim() : null;
            }
            var session = _data.SessionOf(token);
            if (session == null)
            {
                Context.Abort();
                return;
            }
            await Groups.AddToGroupAsync(Context.ConnectionId, SessionGroup(session.Id));
            await base.OnConnectedAsync();
        }
    }
}
