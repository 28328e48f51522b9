/*
 * Builds tracking URLs for content and handles the requests made to them.
 */
using EPiServer.Core;
using EPiServer.LiveMonitor.Services.Models;
using System.Web;

namespace EPiServer.LiveMonitor.Services
{
    public interface ITracker
    {
        string BuildTrackingUrl(string trackingUrl, ContentData contentData);

        /// <summary>
        /// The data is passed by ref, so changes an implementation makes reach the caller even if
        /// MonitoringData is a value type.
        /// </summary>
        void ProcessTrackingRequest(ref MonitoringData monitoringData, HttpContextBase context);
    }
}
