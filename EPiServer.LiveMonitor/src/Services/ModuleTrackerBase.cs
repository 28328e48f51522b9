/*
 * Template for module trackers. Tracking URL parameters are added only for content whose type the
 * subclass filter allows, and request data is added only when the subclass accepts the request and
 * data is present.
 */
using EPiServer.Core;
using EPiServer.LiveMonitor.Services.Models;
using System.Web;

namespace EPiServer.LiveMonitor.Services
{
    public abstract class ModuleTrackerBase : ITracker
    {
        protected abstract ITypeFilter TypeFilter { get; }
        public virtual string BuildTrackingUrl(string trackingUrl, ContentData contentData)
        {
            if (contentData == null || !TypeFilter.IsAllowedType(contentData.GetType()))
            {
                return trackingUrl;
            }

            return AddParamsToTrackingUrl(trackingUrl, contentData);
        }

        protected abstract string AddParamsToTrackingUrl(string trackingUrl, ContentData contentData);

        public void ProcessTrackingRequest(ref MonitoringData monitoringData, HttpContextBase context)
        {
            // IsValidRequest runs before the null check, so subclasses see every request,
            // including one that has no data.
            if (!IsValidRequest(context) || monitoringData == null)
            {
                return;
            }

            AddData(ref monitoringData, context);
        }

        protected abstract void AddData(ref MonitoringData monitoringData, HttpContextBase context);

        protected abstract bool IsValidRequest(HttpContextBase context);
    }
}
