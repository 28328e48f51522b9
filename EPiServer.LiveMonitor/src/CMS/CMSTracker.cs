/*
 * Tracks visits to CMS content in two steps. When a tracking URL is built for a piece of content,
 * the content's id without its version and its language name are appended as query parameters.
 * When the tracking request comes back, IsValidRequest checks those parameters are present, and
 * AddData copies them into the monitoring data together with a visitor id kept in a cookie. The
 * three overrides share only the parameter name constants, so the names written into the URL must
 * match the names read back.
 */
using System;
using System.Web;
using EPiServer.Core;
using EPiServer.Framework;
using EPiServer.LiveMonitor.Helpers;
using EPiServer.LiveMonitor.Services;
using EPiServer.LiveMonitor.Services.Models;
using EPiServer.Logging;
using EPiServer.Web;

namespace EPiServer.LiveMonitor.CMS
{
    public class CMSTracker : ModuleTrackerBase
    {

        private const string ContentIdParameterName = "contentId";
        private const string LanguageIdParameterName = "languageId";
        /// <summary>
        /// Holds a GUID visitor id that lives across requests; its expiry is pushed forward on
        /// every tracked request.
        /// </summary>
        private const string UserIdCookieName = "livemonitorUserId";

        private readonly CMSTypeFilter _typeFilter;
        private static readonly ILogger _logger = LogManager.GetLogger();

        protected override ITypeFilter TypeFilter
        {
            get { return _typeFilter; }
        }

        public CMSTracker(CMSTypeFilter typeFilter)
        {
            Validator.ThrowIfNull("typeFilter", typeFilter);

            _typeFilter = typeFilter;
        }

        protected override string AddParamsToTrackingUrl(string trackingUrl,
            ContentData contentData)
        {
            // Both casts must succeed, because the id comes from IContent and the language from
            // ILocalizable; otherwise the URL is returned unchanged.
            var content = contentData as IContent;
            var localizable = contentData as ILocalizable;

            if (content == null || localizable == null)
            {
                _logger.Debug("The content does not have contentlink or language");
                return trackingUrl;
            }

            // Dropping the version makes every version of the same content report one id, so a
            // link such as 12_345 is sent as 12.
            trackingUrl = trackingUrl.AddQueryString(ContentIdParameterName,
                content.ContentLink.ToReferenceWithoutVersion().ToString());

            trackingUrl = trackingUrl.AddQueryString(LanguageIdParameterName,
                localizable.Language.Name);

            return trackingUrl;
        }

        protected override void AddData(ref MonitoringData monitoringData, HttpContextBase context)
        {
            // Values are read back under the same names AddParamsToTrackingUrl wrote.
            var contentId = context.Request.QueryString[ContentIdParameterName];
            var languageId = context.Request.QueryString[LanguageIdParameterName];
            // The visitor cookie is fetched, and its expiry refreshed, before the check below, so
            // this happens even when the data is then left alone.
            var trackingId = GetOrCreateTrackingId(context);

            // All three values are set together or none are; one missing value leaves the
            // monitoring data exactly as it came in.
            if (string.IsNullOrEmpty(contentId) ||
                string.IsNullOrEmpty(trackingId) ||
                string.IsNullOrEmpty(languageId))
            {
                _logger.Debug("The monitoring data has not been modified");
                return;
            }

            monitoringData.VisitorId = trackingId;
            monitoringData.NodeId = contentId;
            monitoringData.LanguageId = languageId;

        }

        protected override bool IsValidRequest(HttpContextBase context)
        {
            // Only presence is checked here: a request with contentId= passes, because an empty
            // value is not null, and AddData then skips it.
            var queryParams = new[] { ContentIdParameterName, LanguageIdParameterName };

            foreach (var queryParamName in queryParams)
            {
                if (context.Request.QueryString[queryParamName] == null)
                {
                    _logger.Debug("Invalid request, missing query param: {0}",
                                  queryParamName);

                    return false;
                }
            }

            return true;
        }


        /// <summary>
        /// Reuses the visitor's cookie or starts one with a new GUID, then always resets its expiry
        /// to now plus the session timeout in minutes and writes it to the response. With a
        /// 20-minute timeout, a visitor idle for more than 20 minutes gets a new id on the next
        /// request.
        /// </summary>
        private static string GetOrCreateTrackingId(HttpContextBase context)
        {
            var cookie = context.Request.Cookies[UserIdCookieName];

            if (cookie == null)
            {
                _logger.Debug("New tracking id created");

                cookie = new HttpCookie(UserIdCookieName, Guid.NewGuid().ToString());
            }

            cookie.Expires = DateTime.Now.AddMinutes(HttpContext.Current.Session.Timeout);

            context.Response.SetCookie(cookie);

            return cookie.Value;
        }

    }
}
