// Stand-in for the CMS host: its shell API (module paths, menu items, dashboard components, MVC
// helpers). Not the real host.
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Web;
using System.Web.Mvc;
using EPiServer.Framework.Localization;

namespace EPiServer.Shell
{
	/// <summary>Each add-on assembly is a module under /modules/{assembly name}/.</summary>
	public static class Paths
	{
		public const string ProtectedRootPath = "/modules/";

		public static string ToResource(Type moduleType, string moduleRelativeResourcePath)
		{
			return ProtectedRootPath + moduleType.Assembly.GetName().Name + "/" + moduleRelativeResourcePath;
		}

		/// <summary>A path starting with "~/" is resolved from the site root instead of the module.</summary>
		public static string ToClientResource(Type moduleType, string moduleRelativeResourcePath)
		{
			if (moduleRelativeResourcePath.StartsWith("~/", StringComparison.Ordinal))
			{
				return VirtualPathUtility.ToAbsolute("~/" + moduleRelativeResourcePath.Substring(2).TrimStart('/'));
			}
			return ToResource(moduleType, moduleRelativeResourcePath);
		}
	}
}

namespace EPiServer.Shell.Navigation
{
	[AttributeUsage(AttributeTargets.Method | AttributeTargets.Class, AllowMultiple = true)]
	public class MenuItemAttribute : Attribute
	{
		public MenuItemAttribute(string menuPath)
		{
			MenuPath = menuPath;
		}

		public string MenuPath { get; private set; }
		public string Text { get; set; }
	}
}

namespace EPiServer.Shell.ViewComposition
{
	[AttributeUsage(AttributeTargets.Class)]
	public class ComponentAttribute : Attribute
	{
	}

	public class Setting
	{
		public Setting(string name, object value)
		{
			Name = name;
			Value = value;
		}

		public string Name { get; private set; }
		public object Value { get; private set; }
	}

	public abstract class ComponentDefinitionBase
	{
		protected ComponentDefinitionBase(string widgetType)
		{
			WidgetType = widgetType;
			Settings = new List<Setting>();
			AllowedRoles = new List<string>();
		}

		public string WidgetType { get; private set; }
		public string LanguagePath { get; set; }
		public string[] Categories { get; set; }
		public IList<Setting> Settings { get; private set; }
		public IList<string> AllowedRoles { get; private set; }
		public virtual string Title { get; set; }
		public virtual string Description { get; set; }

		public LocalizationService LocalizationService
		{
			get { return LocalizationService.Current; }
		}
	}
}

namespace EPiServer.Shell.Web.Mvc
{
	/// <summary>Compresses the response with gzip when the browser accepts it.</summary>
	public class CompressFilterAttribute : ActionFilterAttribute
	{
		public override void OnActionExecuting(ActionExecutingContext filterContext)
		{
			var acceptEncoding = filterContext.HttpContext.Request.Headers["Accept-Encoding"] ?? string.Empty;
			if (acceptEncoding.IndexOf("gzip", StringComparison.OrdinalIgnoreCase) >= 0)
			{
				var response = filterContext.HttpContext.Response;
				response.Filter = new GZipStream(response.Filter, CompressionMode.Compress);
				response.AppendHeader("Content-Encoding", "gzip");
			}
		}
	}

	public class JsonDataResult : JsonResult
	{
	}
}
