using Microsoft.AspNet.SignalR;

namespace InstaVibe.Hubs
{
    // Clients.User(id) and ChatHub address a connection by the user signed in on the page session it was opened from.
    public class SessionUserIdProvider : IUserIdProvider
    {
        public string GetUserId(IRequest request)
        {
            return request.GetHttpContext()?.Session?["UserId"]?.ToString();
        }
    }
}
