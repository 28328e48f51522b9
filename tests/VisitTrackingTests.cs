using System.Linq;
using Xunit;

namespace EPiServer.LiveMonitor.Tests
{
	public class VisitTrackingTests
	{
		[Fact]
		public void PagesVisitedInTurnAreCountedAsHitsTransfersAndAVisitor()
		{
			var before = Site.Trace("GetCurrentStatistics", "en");
			var transfersBefore = Site.Trace("GetSiteTransfers", "en");
			var browser = new Site.Browser();

			var gif = browser.Open("/en/about/", "http://localhost/search?q=team");
			browser.Open("/en/about/team/");
			browser.Open("/en/news/");

			Assert.Equal("image/gif", gif.Content.Headers.ContentType.MediaType);
			Assert.Equal(43, gif.Content.ReadAsByteArrayAsync().Result.Length);
			Assert.NotNull(browser.VisitorId);
			var after = Site.Trace("GetCurrentStatistics", "en");
			Assert.Equal((int)before["HitsPerHour"] + 3, (int)after["HitsPerHour"]);
			Assert.Equal((int)before["ClientsPerHour"] + 1, (int)after["ClientsPerHour"]);
			var transfers = Site.Trace("GetSiteTransfers", "en");
			System.Func<Newtonsoft.Json.Linq.JToken, string, string, int> count = (list, from, to) =>
				list.Where(t => (string)t["SourceId"] == from && (string)t["TargetId"] == to).Select(t => (int)t["Count"]).FirstOrDefault();
			Assert.Equal(count(transfersBefore, "6", "8") + 1, count(transfers, "6", "8"));
			Assert.Equal(count(transfersBefore, "8", "7") + 1, count(transfers, "8", "7"));
			Site.Trace("GetPreloadedContent", "en");
			var visitor = Site.Trace("GetVisitorsData", "en")["OnlineVisitors"].Single(v => (string)v["Id"] == browser.VisitorId);
			Assert.Equal("7", (string)visitor["Visit"]["CurrentContent"]["ContentId"]);
			Assert.Equal("Stockholm - Sweden", (string)visitor["PropertyBag"]["location"]);
			Assert.Equal("web", (string)visitor["PropertyBag"]["channel"]);
			Assert.Equal("http://localhost/search?q=team", (string)visitor["Visit"]["Referrer"]);
		}

		[Fact]
		public void ARequestWithoutContentIdCountsNothingButAnswersTheImage()
		{
			var before = Site.Trace("GetCurrentStatistics", "en");

			var response = new Site.Browser().Client.GetAsync("/util/LiveMonitor/Tracking/Index?languageId=en").Result;

			Assert.Equal("image/gif", response.Content.Headers.ContentType.MediaType);
			Assert.Equal((int)before["HitsPerHour"], (int)Site.Trace("GetCurrentStatistics", "en")["HitsPerHour"]);
		}
	}
}
