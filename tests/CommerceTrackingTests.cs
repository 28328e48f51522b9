/*
 * Checks that visits to catalog entries are tracked like page visits. The tracking URL carries
 * productId for a product and contentId for a page, and opening entries 12 and then 13 is counted,
 * recorded as a transfer and shown in the tree and on the visitor.
 */
using System.Linq;
using Xunit;

namespace EPiServer.LiveMonitor.Tests
{
	public class CommerceTrackingTests
	{
		[Fact]
		public void ProductThenVariationIsCountedAndShownLikePages()
		{
			var browser = new Site.Browser();
			Assert.Equal("/util/LiveMonitor/Tracking/Index?productId=12&languageId=en", Site.TrackingUrl(browser.Get("/en/shoes/runner/")));
			Assert.Equal("/util/LiveMonitor/Tracking/Index?contentId=6&languageId=en", Site.TrackingUrl(browser.Get("/en/about/")));
			var before = Site.Trace("GetCurrentStatistics", "en");

			browser.Open("/en/shoes/runner/");
			browser.Open("/en/shoes/runner-42/");

			// Comparing with the count read before the visits makes only these two visits matter,
			// whatever was counted earlier.
			Assert.Equal((int)before["HitsPerHour"] + 2, (int)Site.Trace("GetCurrentStatistics", "en")["HitsPerHour"]);
			Assert.Contains(Site.Trace("GetSiteTransfers", "en"), t => (string)t["SourceId"] == "12" && (string)t["TargetId"] == "13");
			var shoes = Site.Trace("GetChildContents", "en", new { ParentId = "11" });
			Assert.Equal(new[] { "Runner", "Runner, size 42" }, shoes.Select(c => (string)c["Name"]));
			var visitor = Site.Trace("GetVisitorsData", "en")["OnlineVisitors"].Single(v => (string)v["Id"] == browser.VisitorId);
			Assert.Equal("13", (string)visitor["Visit"]["CurrentContent"]["ContentId"]);
		}
	}
}
