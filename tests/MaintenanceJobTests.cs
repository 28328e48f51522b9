/*
 * Checks the maintenance scheduled job against the site's file-backed stores. It writes an old and
 * a new row straight into the statistics and transfer JSON files, starts the job by posting its
 * name to the scheduled-jobs admin page, then reads the files back to see that only the new rows
 * remain.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using Newtonsoft.Json.Linq;
using Xunit;

namespace EPiServer.LiveMonitor.Tests
{
	public class MaintenanceJobTests
	{
		/// <summary>
		/// The store folder sits under the site root, taken from LIVEMONITOR_SITE or, when unset,
		/// out/site relative to the working directory.
		/// </summary>
		private static readonly string Stores = Path.Combine(Environment.GetEnvironmentVariable("LIVEMONITOR_SITE") ?? "out/site", "App_Data", "DynamicDataStore");

		[Fact]
		public void RunningTheJobByHandDeletesOnlyStoredDataOlderThanItsWindow()
		{
			var statistics = Seed("EPiServer.LiveMonitor.Services.Models.StatisticData", "BeginRangeTime", DateTime.Now.AddHours(-2));
			var transfers = Seed("EPiServer.LiveMonitor.Services.DataAccess.TransferMatrix", "ProcessedTime", DateTime.Now.AddHours(-25));

			var page = new Site.Browser().Client.PostAsync("admin/scheduledjobs",
				new FormUrlEncodedContent(new Dictionary<string, string> { { "job", "EPiServer.LiveMonitor.LiveMonitorMaintenanceJob" } })).Result.Content.ReadAsStringAsync().Result;

			Assert.Contains("<p class=\"succeeded\">Live Monitor maintenance: Live Monitor cleanup completed. Old statistics and transfers were deleted.</p>", page);
			// Filtering from the old row's id ignores rows already in the file, so the result must
			// hold just the new row's id, one above it.
			Assert.Equal(new[] { statistics + 1 }, StoreIds("EPiServer.LiveMonitor.Services.Models.StatisticData").Where(id => id >= statistics));
			Assert.Equal(new[] { transfers + 1 }, StoreIds("EPiServer.LiveMonitor.Services.DataAccess.TransferMatrix").Where(id => id >= transfers));
		}

		/// <summary>Adds an old row and a new row to the store's file; returns the old row's id (the new row's is one more).</summary>
		private static long Seed(string store, string timeProperty, DateTime oldTime)
		{
			var file = Path.Combine(Stores, store + ".json");
			var rows = File.Exists(file) ? JArray.Parse(File.ReadAllText(file)) : new JArray();
			// Ids continue above the highest present, or start at 1 for a missing or empty file;
			// existing ids 3 and 9 give seeded rows 10 and 11.
			var id = StoreIds(store).DefaultIfEmpty(0).Max() + 1;
			rows.Add(new JObject { ["Id"] = new JObject { ["StoreId"] = id }, [timeProperty] = oldTime, ["Language"] = "en", ["languageId"] = "en" });
			rows.Add(new JObject { ["Id"] = new JObject { ["StoreId"] = id + 1 }, [timeProperty] = DateTime.Now, ["Language"] = "en", ["languageId"] = "en" });
			Directory.CreateDirectory(Stores);
			File.WriteAllText(file, rows.ToString());
			return id;
		}

		private static IEnumerable<long> StoreIds(string store)
		{
			var file = Path.Combine(Stores, store + ".json");
			return File.Exists(file) ? JArray.Parse(File.ReadAllText(file)).Select(r => (long)r["Id"]["StoreId"]).ToList() : new List<long>();
		}
	}
}
