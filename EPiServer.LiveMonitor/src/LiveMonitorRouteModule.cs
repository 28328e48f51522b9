using EPiServer.Framework;
using EPiServer.Framework.Initialization;
using EPiServer.LiveMonitor.Configuration;
using EPiServer.LiveMonitor.Controllers;
using EPiServer.LiveMonitor.Helpers;
using System;
using System.Threading;
using System.Web;
using System.Web.Mvc;
using System.Web.Routing;
using EPiServer.Logging;
using EPiServer.Web;

namespace EPiServer.LiveMonitor
{
	[InitializableModule]
	[ModuleDependency(typeof(EPiServer.Web.InitializationModule))]
	public class InitializationModule : IInitializableModule
	{
		private static readonly ILogger _logger = LogManager.GetLogger();

		public void Initialize(InitializationEngine context)
		{
			_logger.Information("Initialize Live Monitor");
			_logger.Information("Live Monitor works with SignalRUrl = {0}", LiveMonitorSection.Instance.RealtimeTransport.SignalRUrl);
			RemapToController();
		}

		public void Uninitialize(InitializationEngine context)
		{
			// There is nothing to do...
		}

		public void Preload(string[] parameters)
		{
			// There is nothing to do...
		}

		private static void RemapToController()
		{
			var url = ModuleHelper.PublicVirtualPath.Substring(1) + "{controller}/{action}";
			var route = new IncomingOnlyRoute(url, new LiveMonitorMvcRouteHandler(new DefaultControllerFactory()));
			RouteTable.Routes.Add(route);
		}
	}

	public class LiveMonitorMvcRouteHandler : MvcRouteHandler
	{
		private IControllerFactory _controllerFactory;

		public LiveMonitorMvcRouteHandler(IControllerFactory controllerFactory)
		{
			_controllerFactory = controllerFactory;
		}

		protected override IHttpHandler GetHttpHandler(RequestContext requestContext)
		{
			return new LiveMonitorMvcHandler(requestContext, _controllerFactory);
		}
	}

	public class LiveMonitorMvcHandler : MvcHandler
	{
		private readonly IControllerFactory _controllerFactory;

		public LiveMonitorMvcHandler(RequestContext request, IControllerFactory controllerFactory)
			: base(request)
		{
			_controllerFactory = controllerFactory;
		}

		protected override void ProcessRequest(HttpContextBase httpContext)
		{
			var controller = this.ProcessRequestInit(httpContext);
			this.ProcessController(controller);
		}

		protected override IAsyncResult BeginProcessRequest(HttpContextBase httpContext, AsyncCallback callback, object state)
		{
			var controller = this.ProcessRequestInit(httpContext);
			this.ProcessController(controller);

			var result = new AsyncResult
				   {
					   AsyncWaitHandle = new AutoResetEvent(false),
					   CompletedSynchronously = true,
					   IsCompleted = true
				   };

			// The caller waits for the callback even when the work completed synchronously.
			if (callback != null)
			{
				callback(result);
			}

			return result;
		}

		protected override void EndProcessRequest(IAsyncResult asyncResult)
		{
			if (!asyncResult.CompletedSynchronously)
			{
				base.EndProcessRequest(asyncResult);
			}
			else
			{
				asyncResult.AsyncWaitHandle.Dispose();
			}
		}

		private IController ProcessRequestInit(HttpContextBase httpContext)
		{
			this.AddVersionHeader(httpContext);
			return new TrackingController();
		}

		private void ProcessController(IController controller)
		{
			try
			{
				controller.Execute(base.RequestContext);
			}
			finally
			{
				_controllerFactory.ReleaseController(controller);
			}
		}

		/// <summary>Represents an asynchronous operation.</summary>
		private class AsyncResult : IAsyncResult
		{
			/// <summary>Gets the asynchronous state.</summary>
			/// <returns>Returns null.</returns>
			public object AsyncState
			{
				get { return null; }
			}

			/// <summary>Gets the async wait handle.</summary>
			/// <returns>Returns <see cref="T:System.Threading.WaitHandle"/>.</returns>
			public WaitHandle AsyncWaitHandle { get; set; }

			/// <summary>Gets a value indicating whether the asynchronous operation completed synchronously.</summary>
			/// <returns>true if the asynchronous operation completed synchronously; otherwise, false.</returns>
			public bool CompletedSynchronously { get; set; }

			/// <summary>Gets a value indicating whether the asynchronous operation has completed.</summary>
			/// <returns>true if the asynchronous operation has completed; otherwise, false.</returns>
			public bool IsCompleted { get; set; }
		}
	}

	public class IncomingOnlyRoute : RouteBase
	{
		// handles incoming urls
		private Route _internalRoute;

		public IncomingOnlyRoute(string url, IRouteHandler routeHandler)
		{
			_internalRoute = new Route(url, routeHandler);
		}

		public override RouteData GetRouteData(HttpContextBase httpContext)
		{
			return _internalRoute.GetRouteData(httpContext);
		}

		public override VirtualPathData GetVirtualPath(RequestContext requestContext, RouteValueDictionary values)
		{
			// returning null here means this route isn't used
			// for generating urls
			return null;
		}
	}
}
