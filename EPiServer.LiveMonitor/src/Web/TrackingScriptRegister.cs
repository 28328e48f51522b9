/*
 * Adds the Live Monitor tracking script and a noscript image fallback to the footer of content
 * pages. It resolves the routed content, lets each registered tracker append to the module's
 * Tracking/Index URL, and emits markup only when some tracker changed that URL. The script text is
 * read once from an embedded resource and stripped of line comments and line breaks. It is then
 * used as a format string whose placeholder receives the tracking URL.
 */
using System;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web;
using System.Web.UI;
using EPiServer.ClientScript;
using EPiServer.Core;
using EPiServer.Editor;
using EPiServer.Framework.Web.Resources;
using EPiServer.LiveMonitor.Helpers;
using EPiServer.LiveMonitor.Services;
using EPiServer.ServiceLocation;
using EPiServer.Web;
using EPiServer.Web.Routing;

namespace EPiServer.LiveMonitor.Web
{
	[ClientResourceRegister]
	public class TrackingScriptRegister : IClientResourceRegister
	{
		public void RegisterResources(IRequiredClientResourceList requiredResources, HttpContextBase context)
		{
			var contentRouteHelper = ServiceLocator.Current.GetInstance<IContentRouteHelper>();
			// Without routed content, no tracking markup is registered.
			if (contentRouteHelper != null && contentRouteHelper.ContentLink != null)
			{
				var contentData = _contentRepository.Get<ContentData> (contentRouteHelper.ContentLink);
				RegisterResources(requiredResources, contentData);
			}
		}

		private readonly IContentRepository _contentRepository = ServiceLocator.Current.GetInstance<IContentRepository>();
		/// <summary>
		/// Built on first use. PublicationOnly lets racing threads each run the factory but
		/// publishes one result. A thrown exception is not cached, so a missing resource fails
		/// again on the next access.
		/// </summary>
		private static readonly Lazy<string> _traceClientScriptBlock = new Lazy<string>(() =>
																					{
																						var resourceStream = typeof(TrackingScriptRegister).Assembly
                                                                                            .GetManifestResourceStream("EPiServer.LiveMonitor.ClientResources.Scripts.trackingscript.js");
                                                                                        if (resourceStream == null)
                                                                                        {
                                                                                            throw new InvalidOperationException("Can't read manifest resource stream for trackingscript.js");
                                                                                        }

                                                                                        string script;
                                                                                        using (var reader = new StreamReader(resourceStream))
                                                                                        {
                                                                                            // Example: "var a = 1; // x" followed by CRLF and "
                                                                                            // var b" loses "// x" in the first pass and the CRLF
                                                                                            // plus indentation in the second, giving "var a = 1;
                                                                                            // var b". Lone LF breaks are not matched by the
                                                                                            // second pattern.
                                                                                            script = reader.ReadToEnd();

                                                                                            // removal of line comments is important because all line breaks are removed
                                                                                            script = Regex.Replace(script, "//[^\\n]*", string.Empty);

                                                                                            // compress script
                                                                                            script = Regex.Replace(script, "\\r\\n\\s*", string.Empty);
                                                                                        }

                                                                                        return script;
                                                                                    },
																						LazyThreadSafetyMode.PublicationOnly);

		private void RegisterResources(IRequiredClientResourceList requiredResources, ContentData contentData)
		{
			// Nothing is tracked for system directory requests or for pages shown in edit mode.
			if (HttpRequestSupport.IsRequestSystemDirectory || PageEditing.PageIsInEditMode)
			{
				return;
			}

            var trackingUrl = UriSupport.ResolveUrlBySettings(ModuleHelper.ToPublicClientResource(ModuleHelper.PublicVirtualPath) + "Tracking/Index");

            var src = trackingUrl;
			// Each tracker receives the previous tracker's output, so their parameters accumulate
			// in service-locator order.
			var trackers = ServiceLocator.Current.GetAllInstances<ITracker>();
			if (trackers != null)
			{
				foreach (var tracker in trackers)
				{
					src = tracker.BuildTrackingUrl(src, contentData);
				}
			}

			// Ordinal comparison with the base URL: if no tracker added anything, neither the
			// script nor the noscript markup is emitted.
			if (src.Equals(trackingUrl, StringComparison.Ordinal))
			{
				return;
			}

			var script = string.Format(_traceClientScriptBlock.Value, ClientScriptUtility.ToScriptSafeString(src));

			requiredResources.RequireScriptInline(script, "EPiServer.LiveMonitor").AtFooter();

			// Fallback for clients without JavaScript: a hidden img inside noscript requests the
			// same URL. The attributes are added before RenderBeginTag(Img) because HtmlTextWriter
			// attaches pending attributes to the next tag it opens.
			var scriptNoscript = new StringBuilder();
			using (var textWriter = new HtmlTextWriter(new StringWriter(scriptNoscript)))
			{
				textWriter.RenderBeginTag(HtmlTextWriterTag.Noscript);
				textWriter.AddAttribute(HtmlTextWriterAttribute.Src, src);
				textWriter.AddAttribute(HtmlTextWriterAttribute.Alt, string.Empty);
				textWriter.AddAttribute(HtmlTextWriterAttribute.Style, "display:none");
				textWriter.RenderBeginTag(HtmlTextWriterTag.Img);
				textWriter.RenderEndTag();
				textWriter.RenderEndTag(); // Noscript
			}

			requiredResources.RequireHtmlInline(scriptNoscript.ToString()).AtFooter();
		}
	}
}
