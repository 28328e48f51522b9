/*
 * Query surface for monitor views. Every call takes QueryParameters and returns either preloaded
 * or child content hierarchies, statistics, transfers, highways or a visitor view model.
 */
using System.Collections.Generic;
using EPiServer.LiveMonitor.Services.Models;

namespace EPiServer.LiveMonitor.Services
{
    public interface ITraceService
    {
        HierarchicalContent GetPreloadedContent(QueryParameters queryParameters);

        IEnumerable<HierarchicalContent> GetChildContents(QueryParameters queryParameters);

        Statistics GetCurrentStatistics(QueryParameters queryParameters);

        IEnumerable<Transfer> GetSiteTransfers(QueryParameters queryParameters);

        IEnumerable<Transfer> GetSiteHighways(QueryParameters queryParameters);

        MonitoringViewModel GetVisitorsData(QueryParameters queryParameters);
    }
}
