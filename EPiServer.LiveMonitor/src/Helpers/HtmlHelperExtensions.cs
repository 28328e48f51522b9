/*
 * Lets views translate a resource key by forwarding to the string Translate extension, with the
 * key as its own fallback.
 */
using EPiServer.LiveMonitor.Helpers;
using System.Web.Mvc;

namespace EPiServer.LiveMonitor.Helpers
{
    public static class HtmlHelperExtensions
    {
        public static string Translate(this HtmlHelper<dynamic> htmlHelper, string resourceKey, params object[] args)
        {
            return resourceKey.Translate(args);
        }
    }
}
