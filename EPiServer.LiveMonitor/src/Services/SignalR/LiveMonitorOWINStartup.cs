using EPiServer.Logging;
using Microsoft.AspNet.SignalR;
using Owin;

namespace EPiServer.LiveMonitor.Services.SignalR
{
    /// <summary>
    /// Setup for OWIN.
    /// </summary>
    public class LiveMonitorOWINStartup
    {
        private static readonly ILogger _logger = LogManager.GetLogger();

        /// <summary>
        /// The configuration.
        /// </summary>
        /// <param name="app">The app.</param>
        public void Configuration(IAppBuilder app)
        {
            // Map the routes so the browser can connect to the /signalr route.
            _logger.Information("OWIN Startup");
            app.MapSignalR();
        }
    }
}
