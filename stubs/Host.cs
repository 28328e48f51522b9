// Stand-in for the CMS host: the site start-up (Global), the host's own initialization module
// (services, module routes and views, content pages) and the example site's data: content,
// languages, display channels and a geolocation table read from App_Data/site.json. Not the real
// host.
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using System.Web.Compilation;
using System.Web.Hosting;
using System.Web.Mvc;
using System.Web.Routing;
using System.Xml.Linq;
using EPiServer.Commerce.Catalog.ContentTypes;
using EPiServer.Core;
using EPiServer.DataAbstraction;
using EPiServer.Data.Dynamic;
using EPiServer.Framework;
using EPiServer.Framework.Initialization;
using EPiServer.Framework.Localization;
using EPiServer.Framework.Serialization;
using EPiServer.Framework.Web.Resources;
using EPiServer.Personalization;
using EPiServer.ServiceLocation;
using EPiServer.StandIn;
using EPiServer.Web;
using EPiServer.Web.Routing;
using Microsoft.Owin;
using Newtonsoft.Json;
using Owin;

namespace EPiServer
{
	/// <summary>The site's application class: starts the initialization engine on the add-ons in bin.</summary>
	public class Global : HttpApplication
	{
		private static InitializationEngine _engine;

		protected void Application_Start(object sender, EventArgs e)
		{
			_engine = new InitializationEngine(BuildManager.GetReferencedAssemblies().Cast<Assembly>()
				.Where(a => a.GetName().Name == "EPiServer" || a.GetReferencedAssemblies().Any(r => r.Name == "EPiServer")));
			_engine.Initialize();
		}

		protected void Application_End(object sender, EventArgs e)
		{
			_engine.Uninitialize();
		}
	}
}

namespace EPiServer.Web
{
	/// <summary>The host's own module: its services, the module routes and views, and the content pages.</summary>
	[InitializableModule]
	public class InitializationModule : IConfigurableModule
	{
		public void ConfigureContainer(ServiceConfigurationContext context)
		{
			var site = SiteData.Load(HostingEnvironment.MapPath("~/App_Data/site.json"));
			SiteDefinition.Current = new SiteDefinition
			{
				SiteUrl = new Uri(ConfigurationManager.AppSettings["episerver:SiteUrl"]),
				RootPage = new ContentReference(1)
			};
			DynamicDataStoreFactory.Instance = new DynamicDataStoreFactory(HostingEnvironment.MapPath("~/App_Data/DynamicDataStore"));
			var hostTexts = XDocument.Load(typeof(InitializationModule).Assembly.GetManifestResourceStream("EPiServer.lang.host.xml"));
			var moduleTexts = ModuleNames().SelectMany(m => LocalizationService.LoadFiles(HostingEnvironment.MapPath("~/modules/" + m + "/lang")));
			var localization = new LocalizationService(new[] { hostTexts }.Concat(moduleTexts), CultureInfo.GetCultureInfo(site.Languages[0].Id));
			context.Container.Configure(c =>
			{
				c.For<SiteData>().Use(site);
				c.For<IContentRepository>().Use(new ExampleContentRepository(site));
				c.For<ILanguageBranchRepository>().Use(new LanguageBranchRepository(site));
				c.For<LocalizationService>().Use(localization);
				c.For<IDisplayChannelService>().Use(new DisplayChannelService(site));
				c.For<IClientIPAddressResolver>().Use(new ClientIPAddressResolver());
				c.For<GeolocationProviderBase>().Use(new TableGeolocationProvider(site));
				c.For<IContentRouteHelper>().Use(new ContentRouteHelper());
				c.For<IObjectSerializerFactory>().Use(new JsonObjectSerializerFactory());
				c.For<DynamicDataStoreFactory>().Use(DynamicDataStoreFactory.Instance);
			});
		}

		public void Initialize(InitializationEngine context)
		{
			var modules = ModuleNames().ToList();
			foreach (var module in modules)
			{
				var route = RouteTable.Routes.MapRoute(module, "modules/" + module + "/{controller}/{action}", new { action = "Index" }, new[] { module + ".*" });
				route.DataTokens["UseNamespaceFallback"] = false;
			}
			var locations = modules.Select(m => "~/modules/" + m + "/Views/{1}/{0}.cshtml").ToArray();
			ViewEngines.Engines.Clear();
			ViewEngines.Engines.Add(new RazorViewEngine { ViewLocationFormats = locations, PartialViewLocationFormats = locations, MasterLocationFormats = locations });
			var registers = context.Types
				.Where(t => t.IsDefined(typeof(ClientResourceRegisterAttribute), false) && typeof(IClientResourceRegister).IsAssignableFrom(t)).ToList();
			RouteTable.Routes.Add(new ContentRoute(ServiceLocator.Current.GetInstance<SiteData>(), registers));
			RouteTable.Routes.Add(new Route("dashboard", new Dashboard(context.Types)));
			ScheduledJob.Start(context.Types);
		}

		public void Uninitialize(InitializationEngine context)
		{
		}

		public void Preload(string[] parameters)
		{
		}

		/// <summary>The add-on modules are the folders under ~/modules.</summary>
		public static IEnumerable<string> ModuleNames()
		{
			var folder = HostingEnvironment.MapPath("~/modules");
			return Directory.Exists(folder) ? Directory.GetDirectories(folder).Select(Path.GetFileName).OrderBy(n => n, StringComparer.Ordinal) : Enumerable.Empty<string>();
		}
	}
}

namespace EPiServer.StandIn
{
	/// <summary>The example site's data file.</summary>
	public class SiteData
	{
		public int StartPage { get; set; }
		public List<LanguageData> Languages { get; set; }
		public List<ContentItem> Content { get; set; }
		public List<ChannelData> Channels { get; set; }
		public Dictionary<string, GeolocationData> Geolocation { get; set; }

		public static SiteData Load(string file)
		{
			return JsonConvert.DeserializeObject<SiteData>(File.ReadAllText(file));
		}

		public class LanguageData
		{
			public string Id { get; set; }
			public string Name { get; set; }
		}

		public class ContentItem
		{
			public int Id { get; set; }
			public int Parent { get; set; }
			public string Type { get; set; }
			/// <summary>The name of content that has no language, such as the root.</summary>
			public string Name { get; set; }
			/// <summary>The name in each language the content exists in, the master language first.</summary>
			public Dictionary<string, string> Names { get; set; }
			public string Segment { get; set; }
			public VersionStatus Status { get; set; } = VersionStatus.Published;
		}

		public class ChannelData
		{
			public string Name { get; set; }
			/// <summary>The channel is active when the browser's user agent holds this text; empty means always.</summary>
			public string UserAgent { get; set; }
		}

		public class GeolocationData : IGeolocationResult
		{
			public string CountryCode { get; set; }
			public string Region { get; set; }
		}
	}

	/// <summary>The example's content, one shared instance per content and language, as a cache would give.</summary>
	public class ExampleContentRepository : IContentRepository
	{
		private readonly Dictionary<int, SiteData.ContentItem> _items;
		private readonly Dictionary<int, List<BasicContent>> _versions = new Dictionary<int, List<BasicContent>>();

		public ExampleContentRepository(SiteData site)
		{
			_items = site.Content.ToDictionary(i => i.Id);
			foreach (var item in site.Content)
			{
				_versions[item.Id] = item.Names == null
					? new List<BasicContent> { Create(item, item.Name, null) }
					: item.Names.Select(n => Create(item, n.Value, CultureInfo.GetCultureInfo(n.Key))).ToList();
			}
		}

		public T Get<T>(ContentReference contentLink) where T : class
		{
			return Get<T>(contentLink, LanguageSelector.Fallback(null, true));
		}

		public T Get<T>(ContentReference contentLink, ILanguageSelector selector) where T : class
		{
			var content = Find(contentLink, selector);
			if (content == null)
			{
				throw new ContentNotFoundException("Content " + contentLink + " was not found" + (selector.Language != null ? " in " + selector.Language.Name : string.Empty));
			}
			// A version that is not a T gives null here, where the host's repository throws a
			// TypeMismatchException.
			return content as T;
		}

		public T Get<T>(Guid contentGuid, CultureInfo language) where T : class
		{
			// An unknown GUID or language gives null here, where the host's repository throws
			// ContentNotFoundException.
			return _versions.Values.SelectMany(v => v).FirstOrDefault(c => c.ContentGuid == contentGuid && Equals(c.Language, language)) as T;
		}

		public bool TryGet<T>(ContentReference contentLink, out T content) where T : class
		{
			content = Find(contentLink, LanguageSelector.Fallback(null, true)) as T;
			return content != null;
		}

		public IEnumerable<T> GetChildren<T>(ContentReference contentLink, ILanguageSelector selector) where T : class
		{
			return _items.Values.Where(i => contentLink != null && i.Parent == contentLink.ID && i.Id != i.Parent)
				.Select(i => Find(new ContentReference(i.Id), selector)).OfType<T>().ToList();
		}

		public IEnumerable<IContent> GetAncestors(ContentReference contentLink)
		{
			var ancestors = new List<IContent>();
			SiteData.ContentItem item;
			for (var id = contentLink.ID; _items.TryGetValue(id, out item) && item.Parent != 0;)
			{
				id = item.Parent;
				ancestors.Add(Get<IContent>(new ContentReference(id)));
			}
			return ancestors;
		}

		/// <summary>The version in the selector's language (the current UI language when it has none); else the master when allowed.</summary>
		private BasicContent Find(ContentReference contentLink, ILanguageSelector selector)
		{
			List<BasicContent> versions;
			if (contentLink == null || !_versions.TryGetValue(contentLink.ID, out versions))
			{
				return null;
			}
			var language = selector.Language ?? CultureInfo.CurrentUICulture;
			// A version matches its own language or the parent of the selector's language, so a
			// request in sv-SE finds a version stored as sv. The host instead follows the site's
			// configured fallback and replacement languages.
			return versions.FirstOrDefault(c => c.Language == null || c.Language.Name == language.Name || c.Language.Name == language.Parent.Name)
				?? (selector.FallbackToMaster || selector.Language == null ? versions[0] : null);
		}

		private static BasicContent Create(SiteData.ContentItem item, string name, CultureInfo language)
		{
			BasicContent content;
			switch (item.Type)
			{
				case "node": content = new NodeContent(); break;
				case "product": content = new ProductContent(); break;
				case "variation": content = new VariationContent(); break;
				default: content = new PageData(); break;
			}
			content.ContentLink = new ContentReference(item.Id);
			content.ParentLink = new ContentReference(item.Parent);
			content.ContentGuid = new Guid(item.Id, 0, 0, new byte[8]);
			content.Name = name;
			content.Language = language;
			content.Status = item.Status;
			content.UrlSegment = item.Segment;
			return content;
		}
	}

	public class LanguageBranchRepository : ILanguageBranchRepository
	{
		private readonly IList<LanguageBranch> _languages;

		public LanguageBranchRepository(SiteData site)
		{
			_languages = site.Languages.Select(l => new LanguageBranch(l.Id, l.Name)).ToList();
		}

		/// <summary>
		/// The stub has no notion of disabled languages, so each language listed in site.json
		/// counts as enabled, and the first listed is the first enabled.
		/// </summary>
		public LanguageBranch LoadFirstEnabledBranch()
		{
			return _languages.First();
		}

		public IList<LanguageBranch> ListEnabled()
		{
			return _languages;
		}
	}

	public class DisplayChannelService : IDisplayChannelService
	{
		private readonly IList<DisplayChannel> _channels;

		public DisplayChannelService(SiteData site)
		{
			_channels = site.Channels.Select(c => (DisplayChannel)new UserAgentDisplayChannel(c.Name, c.UserAgent)).ToList();
		}

		public IEnumerable<DisplayChannel> GetActiveChannels(HttpContextBase context)
		{
			return _channels.Where(c => c.IsActive(context));
		}

		private class UserAgentDisplayChannel : DisplayChannel
		{
			private readonly string _name;
			private readonly string _userAgent;

			public UserAgentDisplayChannel(string name, string userAgent)
			{
				_name = name;
				_userAgent = userAgent ?? string.Empty;
			}

			public override string ChannelName
			{
				get { return _name; }
			}

			public override bool IsActive(HttpContextBase context)
			{
				return (context.Request.UserAgent ?? string.Empty).IndexOf(_userAgent, StringComparison.OrdinalIgnoreCase) >= 0;
			}
		}
	}

	public class ClientIPAddressResolver : IClientIPAddressResolver
	{
		public IPAddress ResolveAddress(HttpContextBase context)
		{
			IPAddress address;
			return IPAddress.TryParse(context.Request.UserHostAddress, out address) ? address : IPAddress.None;
		}
	}

	/// <summary>Looks an address up in the example's geolocation table.</summary>
	public class TableGeolocationProvider : GeolocationProviderBase
	{
		private readonly Dictionary<string, SiteData.GeolocationData> _table;

		public TableGeolocationProvider(SiteData site)
		{
			_table = site.Geolocation;
		}

		public override IGeolocationResult Lookup(IPAddress address)
		{
			SiteData.GeolocationData result;
			return _table.TryGetValue(address.ToString(), out result) ? result : null;
		}
	}

	public class ContentRouteHelper : IContentRouteHelper
	{
		public const string ItemKey = "EPiServer:ContentLink";

		public ContentReference ContentLink
		{
			get { return HttpContext.Current == null ? null : HttpContext.Current.Items[ItemKey] as ContentReference; }
		}
	}

	/// <summary>Serves each content version at /{language}/{segments below the start page}/.</summary>
	public class ContentRoute : RouteBase, IRouteHandler
	{
		private readonly Dictionary<string, BasicContent> _urls = new Dictionary<string, BasicContent>(StringComparer.OrdinalIgnoreCase);
		private readonly IList<Type> _registers;

		/// <summary>
		/// URLs are built once, from the content present at start-up, so content added later has no
		/// route, while the host resolves content URLs per request.
		/// </summary>
		public ContentRoute(SiteData site, IList<Type> registers)
		{
			_registers = registers;
			var repository = ServiceLocator.Current.GetInstance<IContentRepository>();
			foreach (var language in site.Languages)
			{
				Add(repository, new ContentReference(site.StartPage), "/" + language.Id + "/", language.Id);
			}
			_urls["/"] = _urls["/" + site.Languages[0].Id + "/"];
		}

		public override RouteData GetRouteData(HttpContextBase httpContext)
		{
			BasicContent content;
			var path = httpContext.Request.AppRelativeCurrentExecutionFilePath.Substring(1);
			if (!_urls.TryGetValue(path.EndsWith("/") ? path : path + "/", out content))
			{
				return null;
			}
			var data = new RouteData(this, this);
			data.DataTokens["content"] = content;
			return data;
		}

		public override VirtualPathData GetVirtualPath(RequestContext requestContext, RouteValueDictionary values)
		{
			// Gives no outgoing URL, so URL generation through this route finds nothing, whereas
			// the host's content route builds URLs for content.
			return null;
		}

		public IHttpHandler GetHttpHandler(RequestContext requestContext)
		{
			return new ContentPageHandler((BasicContent)requestContext.RouteData.DataTokens["content"], this);
		}

		public string FindUrl(BasicContent content)
		{
			return _urls.Where(u => u.Value == content).Select(u => u.Key).FirstOrDefault();
		}

		private void Add(IContentRepository repository, ContentReference link, string url, string language)
		{
			var content = repository.Get<BasicContent>(link, LanguageSelector.Fallback(language, false));
			_urls[url] = content;
			foreach (var child in repository.GetChildren<BasicContent>(link, LanguageSelector.Fallback(language, false)))
			{
				Add(repository, child.ContentLink, url + child.UrlSegment + "/", language);
			}
		}

		/// <summary>Renders a page with the content's name, links to its children and the client resources that the registers require.</summary>
		private class ContentPageHandler : IHttpHandler
		{
			private readonly BasicContent _content;
			private readonly ContentRoute _route;

			public ContentPageHandler(BasicContent content, ContentRoute route)
			{
				_content = content;
				_route = route;
			}

			public bool IsReusable
			{
				get { return false; }
			}

			public void ProcessRequest(HttpContext context)
			{
				if (_content.Status != VersionStatus.Published)
				{
					throw new HttpException(404, "Not published");
				}
				Thread.CurrentThread.CurrentUICulture = _content.Language ?? Thread.CurrentThread.CurrentUICulture;
				context.Items[ContentRouteHelper.ItemKey] = _content.ContentLink;
				var resources = new RequiredClientResourceList();
				foreach (var register in _route._registers)
				{
					((IClientResourceRegister)Activator.CreateInstance(register)).RegisterResources(resources, new HttpContextWrapper(context));
				}
				var html = new StringBuilder();
				html.AppendFormat("<!DOCTYPE html><html lang=\"{0}\"><head><meta charset=\"utf-8\"><title>{1}</title>{2}</head><body><h1>{1}</h1><ul>",
					_content.Language == null ? string.Empty : _content.Language.Name, HttpUtility.HtmlEncode(_content.Name), resources.Render(false));
				var repository = ServiceLocator.Current.GetInstance<IContentRepository>();
				foreach (var child in repository.GetChildren<BasicContent>(_content.ContentLink, LanguageSelector.Fallback(_content.Language.Name, false)).Where(c => c.Status == VersionStatus.Published))
				{
					html.AppendFormat("<li><a href=\"{0}\">{1}</a></li>", HttpUtility.HtmlAttributeEncode(_route.FindUrl(child)), HttpUtility.HtmlEncode(child.Name));
				}
				html.Append("</ul>").Append(resources.Render(true)).Append("</body></html>");
				context.Response.ContentType = "text/html; charset=utf-8";
				context.Response.Write(html.ToString());
			}
		}
	}

	/// <summary>
	/// The site's OWIN start-up: on Mono it first makes response flushes synchronous (Mono's
	/// HttpResponse cannot flush asynchronously, which SignalR needs), then runs the start-up named
	/// by the episerver:owinStartup setting.
	/// </summary>
	public class OwinStartup
	{
		public void Configuration(IAppBuilder app)
		{
			if (Type.GetType("Mono.Runtime") != null)
			{
				app.Use((context, next) =>
				{
					context.Response.Body = new SynchronousFlushStream(context.Response.Body);
					return next();
				});
			}
			var startup = Type.GetType(ConfigurationManager.AppSettings["episerver:owinStartup"], true);
			startup.GetMethod("Configuration").Invoke(Activator.CreateInstance(startup), new object[] { app });
		}

		private class SynchronousFlushStream : Stream
		{
			private readonly Stream _inner;

			public SynchronousFlushStream(Stream inner)
			{
				_inner = inner;
			}

			public override bool CanRead { get { return _inner.CanRead; } }
			public override bool CanSeek { get { return _inner.CanSeek; } }
			public override bool CanWrite { get { return _inner.CanWrite; } }
			public override long Length { get { return _inner.Length; } }
			public override long Position { get { return _inner.Position; } set { _inner.Position = value; } }
			public override void Flush() { _inner.Flush(); }
			public override int Read(byte[] buffer, int offset, int count) { return _inner.Read(buffer, offset, count); }
			public override long Seek(long offset, SeekOrigin origin) { return _inner.Seek(offset, origin); }
			public override void SetLength(long value) { _inner.SetLength(value); }
			public override void Write(byte[] buffer, int offset, int count) { _inner.Write(buffer, offset, count); }

			public override Task FlushAsync(CancellationToken cancellationToken)
			{
				_inner.Flush();
				return Task.CompletedTask;
			}
		}
	}
}
