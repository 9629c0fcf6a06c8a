/*
 * Pushes lists to every SignalR client connected to the hub. The client method is named after the
 * action, such as ImportList, and the application id is sent with the list so receivers can tell
 * which application it belongs to.
 */
using GALREVAN.Framework.SignalRUtils.Enums;
using Microsoft.AspNetCore.SignalR;

namespace GALREVAN.Framework.SignalRUtils.Enums
{
    public enum SignalActionEnum
    {
        ImportList
    }
}

namespace GALREVAN.Framework.SignalRUtils
{
    public class SignalRHub : Hub
    {
    }

    public interface IBroadcaster<T>
    {
        Task BroadcastToEveryone(Guid applicationId, SignalActionEnum action, List<T> list);
    }

    public class Broadcaster<T> : IBroadcaster<T>
    {
        private readonly IHubContext<SignalRHub> _hubContext;

        public Broadcaster(IHubContext<SignalRHub> hubContext)
        {
            _hubContext = hubContext;
        }

        public Task BroadcastToEveryone(Guid applicationId, SignalActionEnum action, List<T> list)
        {
            return _hubContext.Clients.All.SendAsync(action.ToString(), applicationId, list);
        }
    }
}
