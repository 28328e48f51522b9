/*
 * Checks the per-language content tree from GetPreloadedContent. Ids flattens each node before its
 * Children, so the expected arrays are in tree order.
 */
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace EPiServer.LiveMonitor.Tests
{
	public class ContentTreeTests
	{
		private static IEnumerable<string> Ids(JToken node)
		{
			return new[] { (string)node["ContentId"] }.Concat((node["Children"] as JArray ?? new JArray()).SelectMany(Ids));
		}

		[Fact]
		public void TheTreeHoldsThePublishedContentOfTheLanguageOnly()
		{
			Assert.Equal(new[] { "5", "6", "8", "7", "10", "11", "12", "13" }, Ids(Site.Trace("GetPreloadedContent", "en")));
			// The sv tree differs from the en tree only by lacking 10.
			Assert.Equal(new[] { "5", "6", "8", "7", "11", "12", "13" }, Ids(Site.Trace("GetPreloadedContent", "sv")));
		}

		[Fact]
		public void GivenNodesLimitTheTreeToThemAndTheirAncestors()
		{
			var tree = Site.Trace("GetPreloadedContent", "en", new { PreloadedLevel = 1, SpecificChildContentIdList = new[] { "8", "13" } });

			// 7, 10 and 12 drop out, and 12 is a sibling of 13 under 11, not its ancestor.
			Assert.Equal(new[] { "5", "6", "8", "11", "13" }, Ids(tree));
		}
	}
}
