/*
 * SignalR hub exposed to clients as visitorTrackerHub. Its constructor resolves VisitorTracker and
 * discards it, so that resolution happens each time a hub is constructed.
 */
using EPiServer.LiveMonitor.Services;
using EPiServer.ServiceLocation;
using Microsoft.AspNet.SignalR;
using Microsoft.AspNet.SignalR.Hubs;

namespace EPiServer.LiveMonitor.CMS.Services.SignalR
{
    [HubName("visitorTrackerHub")]
    public class VisitorTrackerHub : Hub
    {
        public VisitorTrackerHub()
        {
            ServiceLocator.Current.GetInstance<VisitorTracker>();
        }
    }
}
