/*
 * Records hits and raises ContentHit for each hit on content; it can also clear old data.
 */
using System;

namespace EPiServer.LiveMonitor.Services
{
    public interface IActivityTracker
    {
        void RegisterHit(Models.MonitoringData data);
        void CleanOldData();
        event EventHandler<VisitorEventArgs> ContentHit;
    }
}
