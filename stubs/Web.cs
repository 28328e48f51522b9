// Stand-in for the CMS host: its content repository and web APIs that the add-on calls. Not the
// real host.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Security.Principal;
using System.Text;
using System.Web;
using System.Web.Hosting;
using EPiServer.Core;

namespace EPiServer
{
	public class EPiServerException : Exception
	{
		public EPiServerException(string message) : base(message) { }
	}

	public class ContentNotFoundException : EPiServerException
	{
		public ContentNotFoundException(string message) : base(message) { }
	}

	public interface ILanguageSelector
	{
		/// <summary>The wanted language; null means the current one.</summary>
		CultureInfo Language { get; }
		bool FallbackToMaster { get; }
	}

	public class LanguageSelector : ILanguageSelector
	{
		public CultureInfo Language { get; private set; }
		public bool FallbackToMaster { get; private set; }

		public static LanguageSelector Fallback(string languageBranch, bool fallbackToMaster)
		{
			return new LanguageSelector
			{
				Language = string.IsNullOrEmpty(languageBranch) ? null : CultureInfo.GetCultureInfo(languageBranch),
				FallbackToMaster = fallbackToMaster
			};
		}
	}

	public interface IContentRepository
	{
		T Get<T>(ContentReference contentLink) where T : class;
		T Get<T>(ContentReference contentLink, ILanguageSelector selector) where T : class;
		T Get<T>(Guid contentGuid, CultureInfo language) where T : class;
		bool TryGet<T>(ContentReference contentLink, out T content) where T : class;
		IEnumerable<T> GetChildren<T>(ContentReference contentLink, ILanguageSelector selector) where T : class;
		/// <summary>The parent first, the root last.</summary>
		IEnumerable<IContent> GetAncestors(ContentReference contentLink);
	}

	/// <summary>Raises the host's content events; the example's content never changes, so none fire.</summary>
	public class DataFactory
	{
		public static readonly DataFactory Instance = new DataFactory();

		public event EventHandler<PageEventArgs> DeletedPage;
		public event EventHandler<PageEventArgs> MovedPage;
		public event EventHandler<DeleteContentEventArgs> DeletedContent;
		public event EventHandler<ContentEventArgs> MovedContent;
	}

	public static class UriSupport
	{
		/// <summary>Resolves an app-relative "~/" URL to the site's path.</summary>
		public static string ResolveUrlBySettings(string url)
		{
			return url.StartsWith("~/", StringComparison.Ordinal) ? VirtualPathUtility.ToAbsolute(url) : url;
		}
	}
}

namespace EPiServer.Web
{
	public static class UriUtil
	{
		public static string AddQueryString(string url, string name, string value)
		{
			return url + (url.Contains("?") ? "&" : "?") + HttpUtility.UrlEncode(name) + "=" + HttpUtility.UrlEncode(value);
		}

		public static string Combine(string first, string second)
		{
			return first.TrimEnd('/') + "/" + second.TrimStart('/');
		}
	}

	public class SiteDefinition
	{
		public static SiteDefinition Current { get; set; }

		public Uri SiteUrl { get; set; }
		public ContentReference RootPage { get; set; }
	}

	public abstract class DisplayChannel
	{
		public abstract string ChannelName { get; }
		public abstract bool IsActive(HttpContextBase context);
	}

	public interface IDisplayChannelService
	{
		IEnumerable<DisplayChannel> GetActiveChannels(HttpContextBase context);
	}

	public interface IClientIPAddressResolver
	{
		IPAddress ResolveAddress(HttpContextBase context);
	}

	public static class HttpRequestSupport
	{
		/// <summary>True for requests to the module and utility folders rather than to content.</summary>
		public static bool IsRequestSystemDirectory
		{
			get
			{
				var path = HttpContext.Current.Request.AppRelativeCurrentExecutionFilePath ?? string.Empty;
				return path.StartsWith("~/modules/", StringComparison.OrdinalIgnoreCase) || path.StartsWith("~/util/", StringComparison.OrdinalIgnoreCase);
			}
		}
	}
}

namespace EPiServer.Web.Hosting
{
	/// <summary>A virtual file that knows its path on disk.</summary>
	public abstract class VirtualFileEx : VirtualFile
	{
		protected VirtualFileEx(string virtualPath) : base(virtualPath) { }

		public abstract string LocalPath { get; }
	}
}

namespace EPiServer.Web.Routing
{
	public interface IContentRouteHelper
	{
		ContentReference ContentLink { get; }
	}
}

namespace EPiServer.Editor
{
	public static class PageEditing
	{
		public static bool PageIsInEditMode
		{
			get { return string.Equals(HttpContext.Current.Request.QueryString["epieditmode"], "true", StringComparison.OrdinalIgnoreCase); }
		}
	}
}

namespace EPiServer.ClientScript
{
	public static class ClientScriptUtility
	{
		/// <summary>The text as a quoted JavaScript string literal.</summary>
		public static string ToScriptSafeString(string value)
		{
			return HttpUtility.JavaScriptStringEncode(value, true);
		}
	}
}

namespace EPiServer.Security
{
	public class PrincipalInfo
	{
		private readonly IPrincipal _principal;

		public PrincipalInfo(IPrincipal principal)
		{
			_principal = principal;
		}

		public static PrincipalInfo Current
		{
			// This stub reads only the request's user, so it throws when there is no current
			// request; the CMS falls back to the thread's current principal there.
			get { return new PrincipalInfo(HttpContext.Current.User); }
		}

		public bool HasPathAccess(string path)
		{
			return System.Web.Security.UrlAuthorizationModule.CheckUrlAccessForPrincipal(path, _principal, "GET");
		}
	}
}

namespace EPiServer.Personalization
{
	public interface IGeolocationResult
	{
		string CountryCode { get; }
		string Region { get; }
	}

	public abstract class GeolocationProviderBase
	{
		public abstract IGeolocationResult Lookup(IPAddress address);
	}
}

namespace EPiServer.Framework.Web.Resources
{
	[AttributeUsage(AttributeTargets.Class)]
	public class ClientResourceRegisterAttribute : Attribute
	{
	}

	public interface IClientResourceSettings
	{
		void AtFooter();
	}

	public interface IRequiredClientResourceList
	{
		IClientResourceSettings RequireScriptInline(string script, string name);
		IClientResourceSettings RequireHtmlInline(string html);
	}

	public interface IClientResourceRegister
	{
		void RegisterResources(IRequiredClientResourceList requiredResources, HttpContextBase context);
	}

	/// <summary>The inline resources required for one page, written into its header or footer.</summary>
	public class RequiredClientResourceList : IRequiredClientResourceList
	{
		private readonly List<Resource> _resources = new List<Resource>();

		public IClientResourceSettings RequireScriptInline(string script, string name)
		{
			// The name is ignored here, so requiring the same script twice writes it twice; the
			// CMS uses the name to include a named script only once per page.
			return Add("<script>" + script + "</script>");
		}

		public IClientResourceSettings RequireHtmlInline(string html)
		{
			return Add(html);
		}

		public string Render(bool footer)
		{
			return string.Concat(_resources.Where(r => r.Footer == footer).Select(r => r.Html));
		}

		private Resource Add(string html)
		{
			var resource = new Resource { Html = html };
			_resources.Add(resource);
			return resource;
		}

		private class Resource : IClientResourceSettings
		{
			public string Html;
			public bool Footer;

			public void AtFooter()
			{
				Footer = true;
			}
		}
	}
}
