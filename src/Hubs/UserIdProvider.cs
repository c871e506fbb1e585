using Microsoft.AspNet.SignalR;

namespace InstaVibe.Hubs
{
    // Clients.User(id) addresses the connections opened with ?userId=id (the value ChatHub.OnConnected reads).
    public class QueryStringUserIdProvider : IUserIdProvider
    {
        public string GetUserId(IRequest request)
        {
            return request.QueryString["userId"];
        }
    }
}
