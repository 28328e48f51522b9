/*
 * Builds the URLs and iframe markup through which the Live Monitor view is reached, and is
 * registered as the add-on end point service. Each link starts from a route inside the module,
 * ResolveUrlFromRoute makes it absolute to the site, and the embedded variants add query flags
 * that hide the full-screen and settings buttons.
 */
using EPiServer.LiveMonitor.Helpers;
using EPiServer.ServiceLocation;
using EPiServer.Web;

namespace EPiServer.LiveMonitor
{
	[ServiceConfiguration(ServiceType = typeof(IAddOnEndPoint))]
	public class LiveMonitorEndPoint : IAddOnEndPoint
	{
		public string GetDefaultLink()
		{
			return ResolveUrlFromRoute("Monitor/Index");
		}

		public string GetEmbeddedLink()
		{
			return ResolveUrlFromRoute("Monitor/Embedded")
				.AddQueryString("isToggleFullScreenButtonVisible", "false")
				.AddQueryString("isAppSettingsButtonVisible", "false");
		}

		public string GetEmbeddedMarkup(System.Collections.Generic.IDictionary<string, string> parameters)
		{
			var markup = "<iframe class=\"livemonitor-embedded-container\" src=\"{0}\" style=\"border:none;height:100%;width:100%;\"></iframe>";

			var embedded = GetEmbeddedLink();
			// Caller parameters are appended after the two fixed flags. An empty link falls back
			// to "#", so the iframe src is not left blank.
			if (!string.IsNullOrEmpty(embedded) && parameters.Count > 0)
			{
				foreach (var parameter in parameters)
				{
					embedded = embedded.AddQueryString(parameter.Key, parameter.Value);
				}
			}

			markup = string.Format(markup, !string.IsNullOrEmpty(embedded) ? embedded : "#");
			return markup;
		}

		private string ResolveUrlFromRoute(string route)
		{
			// Avoid hard code path same like: /modules/EPiServer.LiveMonitor/
			route = ModuleHelper.ToResource(route);

			// Cut absolute path of site to get correct route.
			var applicationPath = SiteDefinition.Current.SiteUrl.AbsolutePath;
			// When the site URL has a non-root path such as /site/, that prefix is removed from
			// the module route so that Combine does not add it a second time.
			if (!string.IsNullOrEmpty(applicationPath.TrimStart('/')))
			{
				route = route.Replace(applicationPath, string.Empty);
			}

			return UriUtil.Combine(SiteDefinition.Current.SiteUrl.ToString(), route);
		}
	}
}
