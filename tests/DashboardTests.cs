/*
 * Checks against the running example site that the dashboard carries the gadget's text, maps the
 * module's client-resource path for the script loader and starts its widget with both module
 * paths.
 */
using Xunit;

namespace EPiServer.LiveMonitor.Tests
{
	public class DashboardTests
	{
		[Fact]
		public void DashboardShowsTheGadgetWithItsWidgetMappedToTheModule()
		{
			var browser = new Site.Browser();
			var html = browser.Get("/dashboard");

			Assert.Contains("<h2>Live Monitor</h2><p>Shows where the visitors are on the site, as they move.</p>", html);
			Assert.Contains("paths: {\"epi-livemonitor\":\"/modules/EPiServer.LiveMonitor/ClientResources\"}", html);
			Assert.Contains("require([\"epi-livemonitor/component/livemonitor\"], function (Widget) { new Widget({\"modulePath\":\"/modules/EPiServer.LiveMonitor/\",\"moduleClientResourcesPath\":\"/modules/EPiServer.LiveMonitor/ClientResources\"}", html);
			// The embedded-monitor link is looked for in the widget script itself, fetched as a
			// second request, not in the dashboard page.
			Assert.Contains("\"Monitor/Embedded?isToggleFullScreenButtonVisible=false&isAppSettingsButtonVisible=false\"", browser.Get("/modules/EPiServer.LiveMonitor/ClientResources/component/livemonitor.js"));
		}
	}
}
