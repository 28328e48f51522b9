/*
 * Checks that the end-point page lists the monitor's default and embedded links, built from the
 * site's base URL, and frames the embedded monitor with the requested node ids appended.
 */
using System;
using System.Net;
using Xunit;

namespace EPiServer.LiveMonitor.Tests
{
	public class EndPointTests
	{
		[Fact]
		public void EndPointGivesTheMonitorLinksAndTheMarkupWithTheParameters()
		{
			var html = WebUtility.HtmlDecode(new Site.Browser().Get("/EndPoint.aspx?nodeIds=6,7"));
			var monitor = new Uri(Site.Url, "modules/EPiServer.LiveMonitor/Monitor/").ToString();
			var embedded = monitor + "Embedded?isToggleFullScreenButtonVisible=false&isAppSettingsButtonVisible=false";

			Assert.Contains("<dd id=\"default\"><a href=\"" + monitor + "Index\">", html);
			Assert.Contains("<dd id=\"embedded\">" + embedded + "</dd>", html);
			// The ids 6,7 come back in the iframe source with the comma URL-encoded as %2c.
			Assert.Contains("<iframe class=\"livemonitor-embedded-container\" src=\"" + embedded + "&nodeIds=6%2c7\"", html);
		}
	}
}
