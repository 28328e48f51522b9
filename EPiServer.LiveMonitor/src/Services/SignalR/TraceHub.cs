/*
 * Exposes trace queries to browsers as the SignalR hub traceHub. Each public method forwards its
 * QueryParameters to ITraceService, may log at debug level, and returns the result passed through
 * GetJsonString. The public constructor resolves the service from the ServiceLocator, and the
 * TraceService property repeats that lookup only while the field is still null.
 */
using EPiServer.LiveMonitor.Helpers;
using EPiServer.LiveMonitor.Services.Models;
using EPiServer.Logging;
using EPiServer.ServiceLocation;
using Microsoft.AspNet.SignalR;
using Microsoft.AspNet.SignalR.Hubs;
using System.Linq;

namespace EPiServer.LiveMonitor.Services.SignalR
{
    [HubName("traceHub")]
    public class TraceHub : Hub
    {
        private readonly ILogger _logger = LogManager.GetLogger();
        private ITraceService _traceService;
        /// <summary>
        /// Both constructors assign the field, so this lookup runs again only if the first
        /// resolution returned null.
        /// </summary>
        private ITraceService TraceService {
            get {
                if (_traceService != null)
                {
                    return _traceService;
                }
                _traceService = ServiceLocator.Current.GetInstance<ITraceService>();
                return _traceService;
            }
        }

        public TraceHub() :
            this(ServiceLocator.Current.GetInstance<ITraceService>())
        {
        }

        private TraceHub(ITraceService traceService)
        {
            _traceService = traceService;
        }

        public string GetPreloadedContent(QueryParameters queryParameters)
        {
            _logger.Debug("Server: Giving start content");
            return TraceService.GetPreloadedContent(queryParameters).GetJsonString();
        }

        public string GetChildContents(QueryParameters queryParameters)
        {
            _logger.Debug("Server: Giving children of " + queryParameters.ParentId);
            return TraceService.GetChildContents(queryParameters).GetJsonString();
        }

        public string GetCurrentStatistics(QueryParameters queryParameters)
        {
            var stats =  TraceService.GetCurrentStatistics(queryParameters);
            // The concatenation writes the statistics object's ToString output into the log.
            _logger.Debug("Server: Giving " + stats);
            return stats.GetJsonString();
        }

        public string GetSiteTransfers(QueryParameters queryParameters)
        {
            var transfers = TraceService.GetSiteTransfers(queryParameters);            
            // Count() walks the sequence for the log message and GetJsonString walks it again, so
            // a lazily computed sequence is evaluated twice.
            _logger.Debug("Server: Giving " + transfers.Count() + " transfers");
            return transfers.GetJsonString();
        }

        public string GetSiteHighways(QueryParameters queryParameters)
        {
            var transfers = TraceService.GetSiteHighways(queryParameters);
            _logger.Debug("Server: Giving " + transfers.Count() + " highways");
            return transfers.GetJsonString();
        }

        public string GetVisitorsData(QueryParameters queryParameters)
        {
            return TraceService.GetVisitorsData(queryParameters).GetJsonString();
        }
    }
}
