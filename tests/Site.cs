using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading;
using Microsoft.AspNet.SignalR.Client;
using Microsoft.AspNet.SignalR.Client.Transports;
using Newtonsoft.Json.Linq;

namespace EPiServer.LiveMonitor.Tests
{
	/// <summary>The example site that run.sh serves, reached as a browser and a monitor screen would.</summary>
	public static class Site
	{
		public static readonly Uri Url = new Uri(Environment.GetEnvironmentVariable("LIVEMONITOR_URL") ?? "http://127.0.0.1:8085/");

		/// <summary>A browser with its own cookie jar.</summary>
		public class Browser
		{
			public readonly CookieContainer Cookies = new CookieContainer();
			public readonly HttpClient Client;
			public string LastPage;

			public Browser()
			{
				Client = new HttpClient(new HttpClientHandler { CookieContainer = Cookies }) { BaseAddress = Url };
			}

			public string VisitorId
			{
				get { return Cookies.GetCookies(Url)["livemonitorUserId"]?.Value; }
			}

			public string Get(string path)
			{
				return Client.GetStringAsync(path).Result;
			}

			/// <summary>
			/// Opens a page and, as its script does, asks for the tracking image with the referrer
			/// (the page before, unless given); returns the tracking response.
			/// </summary>
			public HttpResponseMessage Open(string path, string referrer = null)
			{
				var html = Get(path);
				var trackingUrl = TrackingUrl(html);
				referrer = referrer ?? (LastPage == null ? string.Empty : new Uri(Url, LastPage).ToString());
				var response = Client.GetAsync(trackingUrl + "&referrer=" + Uri.EscapeDataString(referrer)).Result;
				LastPage = path;
				// The monitor takes the hit in on its next push (every half second).
				Thread.Sleep(1200);
				return response;
			}
		}

		/// <summary>The tracking URL in a page's script, or null when the page carries none.</summary>
		public static string TrackingUrl(string html)
		{
			var match = Regex.Match(html, "image\\.src = \"([^\"]*)\"");
			return match.Success ? Regex.Unescape(match.Groups[1].Value) : null;
		}

		/// <summary>Calls a hub method with query parameters and parses the JSON it answers.</summary>
		public static JToken Call(string hub, string method, object queryParameters)
		{
			using (var connection = new HubConnection(Url.ToString()))
			{
				var proxy = connection.CreateHubProxy(hub);
				connection.Start(new LongPollingTransport()).Wait();
				return JToken.Parse(proxy.Invoke<string>(method, queryParameters).Result);
			}
		}

		public static JToken Trace(string method, string languageId, object extra = null)
		{
			var parameters = JObject.FromObject(new { LanguageId = languageId, ContentId = "5", PreloadedLevel = 3 });
			if (extra != null)
			{
				parameters.Merge(JObject.FromObject(extra));
			}
			return Call("traceHub", method, parameters);
		}
	}
}
