/*
 * Exercises visit tracking two ways. Against the live site, a browser views pages and the hits,
 * visitors and transfers are read back over the SignalR trace hub. In-process, a statistics
 * subclass ticks its timer handler by hand over a throwaway data store to see ranges that leave
 * the hour deleted.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using EPiServer.Data.Dynamic;
using EPiServer.LiveMonitor.Services.DataAccess;
using EPiServer.LiveMonitor.Services.Models;
using EPiServer.ServiceLocation;
using Xunit;

namespace EPiServer.LiveMonitor.Tests
{
	public class VisitTrackingTests
	{
		/// <summary>The statistics of hits and clients, with the six-minute timer ticked by the test.</summary>
		private class TickedStatistics : StatisticProcessing
		{
			/// <summary>
			/// Passes the factory instance current at construction, so NewStatisticStore is called
			/// first for it to use the temporary folder.
			/// </summary>
			public TickedStatistics() : base(DynamicDataStoreFactory.Instance) { }

			public void Tick(int times)
			{
				for (var i = 0; i < times; i++)
				{
					// Calls the timer handler directly with a null event argument, so no real time
					// passes between ticks.
					UpdateTimerElapsed(this, null);
				}
			}
		}

		/// <summary>An empty statistics store in a folder of its own, as the site's services see it.</summary>
		private static DynamicDataStore NewStatisticStore()
		{
			// Resets the process-wide locator and points the shared store factory at a new
			// temporary folder, so each test starts with no stored ranges.
			ServiceLocator.SetLocator(new StructureMapServiceLocator(new StructureMap.Container()));
			DynamicDataStoreFactory.Instance = new DynamicDataStoreFactory(Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName);
			return DynamicDataStoreFactory.Instance.GetStore(typeof(StatisticData));
		}

		[Fact]
		public void PagesVisitedInTurnAreCountedAsHitsTransfersAndAVisitor()
		{
			// Counts are compared as differences from before browsing, since the site's counters
			// already hold other visits.
			var before = Site.Trace("GetCurrentStatistics", "en");
			var transfersBefore = Site.Trace("GetSiteTransfers", "en");
			var browser = new Site.Browser();

			// The first view has an outside referrer and the next two take the previous page as
			// referrer, giving the two transfers checked below as node 6 to 8 and 8 to 7.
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

		[Fact]
		public void ARangeLeavingTheHourIsDeletedFromTheStore()
		{
			var store = NewStatisticStore();
			var statistics = new TickedStatistics();
			statistics.ProcessVisit(new MonitoringData { VisitorId = "v", NodeId = "6", LanguageId = "en" });

			statistics.Tick(1);
			// The save after the first tick is awaited by polling every 100 ms, up to 50 times,
			// before the count is checked.
			for (var i = 0; i < 50 && !store.LoadAll<StatisticData>().Any(); i++)
			{
				Thread.Sleep(100);
			}
			Assert.Single(store.LoadAll<StatisticData>());
			// With six-minute ticks, eleven in all span 66 minutes, past the hour, so the range
			// saved at the first tick is expected gone.
			statistics.Tick(10);

			Assert.Empty(store.LoadAll<StatisticData>());
		}

		[Fact]
		public void ARangeReloadedAfterARestartIsDeletedWhenItLeavesTheHour()
		{
			var store = NewStatisticStore();
			// A thirty-minute-old range saved before the processor exists; its hit count of 2
			// showing in the statistics proves the constructor loaded it.
			store.Save(new StatisticData { HitCount = 2, Language = "en", BeginRangeTime = DateTime.Now.AddMinutes(-30), ClientIds = new List<string> { "v" } });
			var statistics = new TickedStatistics();

			Assert.Equal(2, statistics.GetStatistics("en").HitsPerHour);
			// Ten six-minute ticks add 60 minutes, taking this range past the hour.
			statistics.Tick(10);

			Assert.Empty(store.LoadAll<StatisticData>());
		}
	}
}
