/*
 * Checks that subtracting one bucket of transfers from a running total removes only that bucket's
 * transfers and leaves the subtracted bucket itself intact.
 */
using System.Linq;
using EPiServer.LiveMonitor.Services.DataAccess;
using EPiServer.LiveMonitor.Services.Models;
using Xunit;

namespace EPiServer.LiveMonitor.Tests
{
	public class TransferRulesTests
	{
		/// <summary>
		/// Builds a bucket holding a single English transfer by one visitor, from node from to node
		/// to.
		/// </summary>
		private static AccumulatedTransfers Bucket(string from, string to)
		{
			var bucket = new AccumulatedTransfers();
			bucket.AddTransfer(new MonitoringData { VisitorId = "v", PreviousNodeId = from, NodeId = to, LanguageId = "en" });
			return bucket;
		}

		[Fact]
		public void ABucketLeavingTheWindowTakesOnlyItsOwnTransfersFromTheTotal()
		{
			var total = new AccumulatedTransfers();
			var first = Bucket("6", "8");
			total.Add(first);
			total.Add(Bucket("8", "7"));

			total.Subtract(first);

			Assert.Equal(new[] { "8>7" }, total.GetAllTransfers("en").Matrix.Keys.Select(k => k.Item1 + ">" + k.Item2));
			Assert.Single(first.GetAllTransfers("en").Matrix);
		}
	}
}
