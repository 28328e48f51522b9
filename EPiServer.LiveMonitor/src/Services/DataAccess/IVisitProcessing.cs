/*
 * Takes in each recorded visit and removes stored data that is no longer current.
 */
using EPiServer.LiveMonitor.Services.Models;

namespace EPiServer.LiveMonitor.Services.DataAccess
{
    public interface IVisitProcessing
    {
        void ProcessVisit(MonitoringData data);
        void CleanOldData();
    }
}
