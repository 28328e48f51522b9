/*
 * Checks the rendered monitor screen. The full view writes its options as script literals and
 * loads the SignalR hub and monitor scripts. The embedded view, asked for with both buttons off,
 * marks the body embedded, hides both buttons and keeps a quote in the node ids escaped inside the
 * script string.
 */
using Xunit;

namespace EPiServer.LiveMonitor.Tests
{
	public class MonitorScreenTests
	{
		[Fact]
		public void MonitorIndexRendersTheScreenWithItsOptionsAndScripts()
		{
			var html = new Site.Browser().Get("modules/EPiServer.LiveMonitor/Monitor/Index");

			Assert.Contains("monitoringTarget: \"5\"", html);
			Assert.Contains("languages: [{\"val\":\"en\",\"text\":\"English\"},{\"val\":\"sv\",\"text\":\"Svenska\"}]", html);
			Assert.Contains("themes: [{\"val\":\"light\",\"text\":\"Light\"},{\"val\":\"dark\",\"text\":\"Dark\"}]", html);
			Assert.Contains("animations: [\"pulse\",\"flash\"]", html);
			Assert.Contains("<script src=\"/signalr/hubs\">", html);
			Assert.Contains("<script src=\"/modules/EPiServer.LiveMonitor/ClientResources/Scripts/monitor.js\">", html);
			Assert.Contains("<button type=\"button\" id=\"settings-button\" >Settings</button>", html);
		}

		[Fact]
		public void EmbeddedMonitorEscapesTheNodeIdsAndHidesTheButtons()
		{
			// nodeIds decodes to 8"x, so its quote must appear backslash-escaped in the script.
			var html = new Site.Browser().Get("modules/EPiServer.LiveMonitor/Monitor/Embedded?nodeIds=8%22x&isToggleFullScreenButtonVisible=false&isAppSettingsButtonVisible=false");

			Assert.Contains("<body class=\"embedded\">", html);
			Assert.Contains("nodeIds: \"8\\\"x\",", html);
			Assert.Contains("id=\"fullscreen-button\" hidden>", html);
			Assert.Contains("id=\"settings-button\" hidden>", html);
		}
	}
}
