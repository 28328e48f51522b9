/*
 * Handles anonymous tracking requests. Every registered tracker in turn fills one MonitoringData
 * from the HTTP context, and a valid result is registered as a hit before a transparent GIF is
 * returned.
 */
using EPiServer.LiveMonitor.Services;
using EPiServer.LiveMonitor.Services.Models;
using EPiServer.ServiceLocation;
using System.Collections.Generic;
using System.Web.Mvc;

namespace EPiServer.LiveMonitor.Controllers
{
    public class TrackingController : TrackingControllerBase
    {
        /// <summary>
        /// Handle a tracking request sent from client
        /// </summary>
        /// <returns>A transparent gif image</returns>
        [AllowAnonymous]
        [OutputCache(Duration = 0, NoStore = true, VaryByParam = "*")]
        public ActionResult Index()
        {
            IEnumerable<ITracker> trackers = ServiceLocator.Current.GetAllInstances<ITracker>();
            if (trackers != null)
            {
                MonitoringData data = new MonitoringData();
                foreach (ITracker tracker in trackers)
                {
                    // Passed by ref, so any tracker may replace or null the object, and later
                    // trackers see that change.
                    tracker.ProcessTrackingRequest(ref data, this.HttpContext);
                }
                // The null check is needed because a tracker may have set data to null.
                if (data != null && data.IsValid())
                {
                    ActivityTracker.Instance.RegisterHit(data);
                }
            }

            // The image is returned whether or not a hit was recorded.
            return ReturnTransparentGifImage();
        }
    }
}
