/*
 * Tests the module's JSON text resources two ways. Over HTTP, texts come back nested by key in the
 * Accept-Language culture, with English filling keys the Swedish set lacks. In-process, a
 * controller over a hand-built localization service refuses a key that is both a text and a group.
 */
using System;
using System.Globalization;
using System.Net.Http;
using System.Xml.Linq;
using EPiServer.Framework.Localization;
using EPiServer.LiveMonitor.Controllers;
using EPiServer.ServiceLocation;
using Newtonsoft.Json.Linq;
using StructureMap;
using Xunit;

namespace EPiServer.LiveMonitor.Tests
{
	public class LocalizedTextsTests
	{
		/// <summary>
		/// Builds the request by hand so the Accept-Language header can be set per call, and uses a
		/// fresh browser so no cookies carry between languages.
		/// </summary>
		private static JToken GetTexts(string language)
		{
			var request = new HttpRequestMessage(HttpMethod.Get, "/modules/EPiServer.LiveMonitor/Resources/GetJsonResources");
			request.Headers.AcceptLanguage.ParseAdd(language);
			return JToken.Parse(new Site.Browser().Client.SendAsync(request).Result.Content.ReadAsStringAsync().Result);
		}

		[Fact]
		public void TextsAreNestedByKeyInTheUiLanguageWithEnglishForMissingOnes()
		{
			var english = GetTexts("en");
			var swedish = GetTexts("sv-SE");

			Assert.Equal("Live Monitor", (string)english["gadget"]["title"]);
			Assert.Equal("Okänd", (string)swedish["text"]["unknown"]);
			Assert.Equal((string)english["plugin"]["maintenancejob"]["description"], (string)swedish["plugin"]["maintenancejob"]["description"]);
		}

		[Fact]
		public void AKeyThatIsBothATextAndAGroupIsRefused()
		{
			var leaf = XDocument.Parse("<languages><language id='en'><livemonitor><gadget>Text</gadget></livemonitor></language></languages>");
			var parent = XDocument.Parse("<languages><language id='en'><livemonitor><gadget><title>Title</title></gadget></livemonitor></language></languages>");
			// The two documents make gadget a text in one and a group holding title in the other;
			// SetLocator swaps the process-wide locator, which stays in place for later code in
			// the run.
			var container = new Container(c => c.For<LocalizationService>().Use(new LocalizationService(new[] { leaf, parent }, CultureInfo.GetCultureInfo("en"))));
			ServiceLocator.SetLocator(new StructureMapServiceLocator(container));

			var error = Assert.Throws<ApplicationException>(() => new ResourcesController().GetJsonResources());
			// The error message is expected to name the path of the clashing group key.
			Assert.Contains("/livemonitor/gadget/title", error.Message);
		}
	}
}
