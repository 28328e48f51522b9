/*
 * Event data carrying one MonitoringData hit, which VisitorTracker.TrackContentHit adds to its
 * buffer.
 */
using System;
using EPiServer.LiveMonitor.Services.Models;

namespace EPiServer.LiveMonitor.Services
{
  public class VisitorEventArgs : EventArgs
  {
    public VisitorEventArgs(MonitoringData currentVisit)
    {
      CurrentVisit = currentVisit;
    }

    public MonitoringData CurrentVisit { get; private set; }
  }
}
