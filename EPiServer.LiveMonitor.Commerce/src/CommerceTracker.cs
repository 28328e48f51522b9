/*
 * Adds catalog content and language ids to tracking URLs for allowed commerce content. When such a
 * tracking request arrives, it copies those query values into monitoring data, along with a
 * visitor id and the client host address. The visitor id comes from a cookie that is reused or
 * created, and its expiry is renewed on each processed request.
 */
using EPiServer.Core;
using EPiServer.Framework;
using EPiServer.LiveMonitor.Helpers;
using EPiServer.LiveMonitor.Services;
using EPiServer.LiveMonitor.Services.Models;
using System.Collections.Generic;
using System;
using System.Web;
using EPiServer.LiveMonitor.Commerce;

namespace EPiServer.LiveMonitor.Commerce
{
    public class CommerceTracker : ITracker
    {
        private const string ProductIdParameterName = "productId";
        private const string LanguageIdParameterName = "languageId";
        private const string UserIdCookieName = "livemonitorUserId";

        private readonly CommerceTypeFilter _typeFilter;

        public CommerceTracker(CommerceTypeFilter typeFilter)
        {
            Validator.ThrowIfNull("typeFilter", typeFilter);
            _typeFilter = typeFilter;
        }

        public string BuildTrackingUrl(string trackingUrl, ContentData contentData)
        {
            var content = contentData as IContent;
            var localizable = contentData as ILocalizable;
            // Content must be both IContent and ILocalizable and pass the type filter; otherwise
            // the URL is returned unchanged.
            if (content == null || localizable == null || !_typeFilter.IsAllowedType(contentData.GetType()))
            {
                return trackingUrl;
            }

            // The version is stripped from the reference, so different versions of one item give
            // the same productId value.
            return trackingUrl
                .AddQueryString(ProductIdParameterName, content.ContentLink.ToReferenceWithoutVersion().ToString())
                .AddQueryString(LanguageIdParameterName, localizable.Language.Name);
        }

        /// <summary>
        /// existingData is passed by ref so that a null input can be replaced with a new instance;
        /// an invalid request leaves it untouched, even when null.
        /// </summary>
        public void ProcessTrackingRequest(ref MonitoringData existingData, HttpContextBase context)
        {
            if (!this.IsValidRequest(context))
            {
                return;
            }

            var data = existingData ?? new MonitoringData();
            data.NodeId = context.Request.QueryString[ProductIdParameterName];
            data.VisitorId = GetOrCreateTrackingId(context);
            // Only productId is required, so LanguageId can end up null when the query lacks
            // languageId.
            data.LanguageId = context.Request.QueryString[LanguageIdParameterName];
            data.VisitorHostAddress = context.Request.UserHostAddress;

            existingData = data;
        }

        public bool IsValidRequest(HttpContextBase context)
        {
            var requiredParams = new List<string>() { ProductIdParameterName };
            foreach (var p in requiredParams)
            {
                if (context.Request.QueryString[p] == null)
                {
                    return false;
                }
            }

            return true;
        }

        private static string GetOrCreateTrackingId(HttpContextBase context)
        {
            HttpCookie userCookie = context.Request.Cookies[UserIdCookieName];
            if (userCookie == null)
            {
                userCookie = new HttpCookie(UserIdCookieName, Guid.NewGuid().ToString());
            }

            // Each call moves expiry forward by the session timeout in minutes, for example 20
            // gives now plus 20 minutes, so an active visitor keeps the same id.
            userCookie.Expires = DateTime.Now.AddMinutes(HttpContext.Current.Session.Timeout);
            context.Response.SetCookie(userCookie);
            return userCookie.Value;
        }
    }
}
