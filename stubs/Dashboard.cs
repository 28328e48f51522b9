// Stand-in for the CMS host: its dashboard at /dashboard, listing the [Component] gadgets the
// current user may see, each with its title, description and client widget, and the menu items
// of the modules' controllers. Not the real host.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Web;
using System.Web.Hosting;
using System.Web.Mvc;
using System.Web.Routing;
using System.Xml.Linq;
using EPiServer.Shell;
using EPiServer.Shell.Navigation;
using EPiServer.Shell.ViewComposition;
using Newtonsoft.Json;

namespace EPiServer.StandIn
{
	public class Dashboard : IRouteHandler, IHttpHandler
	{
		private readonly IList<Type> _types;

		public Dashboard(IList<Type> types)
		{
			_types = types;
		}

		public bool IsReusable
		{
			get { return true; }
		}

		public IHttpHandler GetHttpHandler(RequestContext requestContext)
		{
			return this;
		}

		public void ProcessRequest(HttpContext context)
		{
			// Each module's module.config maps its Dojo names to folders of the module.
			var paths = Web.InitializationModule.ModuleNames()
				.Select(m => new { Module = m, File = HostingEnvironment.MapPath("~/modules/" + m + "/module.config") })
				.Where(m => File.Exists(m.File))
				.SelectMany(m => XDocument.Load(m.File).Root.Elements("dojo").Elements("paths").Elements("add")
					.Select(a => new { Name = (string)a.Attribute("name"), Path = Paths.ProtectedRootPath + m.Module + "/" + (string)a.Attribute("path") }))
				.ToDictionary(p => p.Name, p => p.Path);
			// Each gadget that the user's roles allow is built anew and shown on one page on every
			// request, whereas the host's dashboard shows only the gadgets a user has added to a
			// tab.
			var components = _types
				.Where(t => !t.IsAbstract && t.IsDefined(typeof(ComponentAttribute), false) && typeof(ComponentDefinitionBase).IsAssignableFrom(t))
				.Select(t => (ComponentDefinitionBase)Activator.CreateInstance(t))
				.Where(c => c.AllowedRoles.Count == 0 || c.AllowedRoles.Any(context.User.IsInRole));
			var html = new StringBuilder();
			html.AppendFormat("<!DOCTYPE html><html><head><meta charset=\"utf-8\"><title>Dashboard</title><script>var dojoConfig = {{ async: true, paths: {0} }};</script>", JsonConvert.SerializeObject(paths));
			html.AppendFormat("<script src=\"{0}\"></script></head><body><h1>Dashboard</h1><ul>", VirtualPathUtility.ToAbsolute("~/ClientResources/dojo/dojo.js"));
			foreach (var method in _types.Where(t => typeof(Controller).IsAssignableFrom(t)).SelectMany(t => t.GetMethods()))
			{
				foreach (MenuItemAttribute item in method.GetCustomAttributes(typeof(MenuItemAttribute), false))
				{
					html.AppendFormat("<li><a href=\"{0}\">{1}</a></li>", Paths.ToResource(method.DeclaringType, method.DeclaringType.Name.Replace("Controller", string.Empty) + "/" + method.Name), HttpUtility.HtmlEncode(item.Text));
				}
			}
			html.Append("</ul>");
			var index = 0;
			foreach (var component in components)
			{
				var id = "gadget" + index++;
				html.AppendFormat("<section><h2>{0}</h2><p>{1}</p><div id=\"{2}\"></div></section>", HttpUtility.HtmlEncode(component.Title), HttpUtility.HtmlEncode(component.Description), id);
				html.AppendFormat("<script>require([{0}], function (Widget) {{ new Widget({1}, document.getElementById(\"{2}\")); }});</script>",
					JsonConvert.SerializeObject(component.WidgetType.Replace('.', '/')), JsonConvert.SerializeObject(component.Settings.ToDictionary(s => s.Name, s => s.Value)), id);
			}
			html.Append("</body></html>");
			context.Response.ContentType = "text/html; charset=utf-8";
			context.Response.Write(html.ToString());
		}
	}
}
