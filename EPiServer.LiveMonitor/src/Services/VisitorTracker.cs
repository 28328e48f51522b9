/*
 * Singleton that turns content hits into live visitor updates for SignalR clients. ContentHit
 * events are buffered under _syncRoot and arm the push timer. When that timer fires, the buffer is
 * swapped out, each hit is applied to MonitoringModel, and the whole model is broadcast as JSON to
 * all clients. A second timer, started in the constructor, periodically drops long-inactive
 * visitors and broadcasts the model too.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Timers;
using EPiServer.Framework;
using EPiServer.LiveMonitor.CMS.Services.SignalR;
using EPiServer.LiveMonitor.Configuration;
using EPiServer.LiveMonitor.Helpers;
using EPiServer.LiveMonitor.Services.Models;
using EPiServer.Logging;
using EPiServer.ServiceLocation;
using Microsoft.AspNet.SignalR;
using Microsoft.AspNet.SignalR.Hubs;

namespace EPiServer.LiveMonitor.Services
{
    [ServiceConfiguration(typeof(VisitorTracker), Lifecycle = ServiceInstanceScope.Singleton)]
    public class VisitorTracker
    {
        private readonly object _syncRoot = new object();
        private readonly System.Timers.Timer _pushTimer;
        private readonly System.Timers.Timer _updateTimer;
        private readonly IActivityTracker _activityTracker;
        /// <summary>
        /// In seconds; the constructor multiplies it by 1000, so a value of 2 gives a 2000 ms push
        /// timer.
        /// </summary>
        private readonly double _pushTimerInterval = LiveMonitorSection.Instance.PushInterval;
        private IHubConnectionContext<dynamic> _clients;
        private DateTime _lastSentTime = DateTime.Now;
        private IList<MonitoringData> _monitoringDataBuffer = new List<MonitoringData>();

        public MonitoringViewModel MonitoringModel { get; private set; }

        public VisitorTracker()
			: this(GlobalHost.ConnectionManager.GetHubContext<VisitorTrackerHub>().Clients, ActivityTracker.Instance)
        {
        }

        protected VisitorTracker(IHubConnectionContext<dynamic> clients, IActivityTracker activityTracker)
        {
            Validator.ThrowIfNull("clients", clients);
            Validator.ThrowIfNull("activityTracker", activityTracker);
            
            _clients = clients;
            _activityTracker = activityTracker;
            _activityTracker.ContentHit += TrackContentHit;
            _pushTimer = new System.Timers.Timer(_pushTimerInterval * 1000);
            _pushTimer.Elapsed += PushTimerElapsed;
            // The cleanup period is the active-visitor timeout in minutes; for example, 5 becomes
            // 5 * 60 * 1000 = 300000 ms. This timer starts at once, while the push timer stays off
            // until the first hit.
            _updateTimer = new System.Timers.Timer(LiveMonitorSection.Instance.VisitorActiveEntryTimeout * 60 * 1000);
            _updateTimer.Elapsed += UpdateTimerElapsed;
            _updateTimer.Start();
            MonitoringModel = new MonitoringViewModel();
        }

        /// <summary>
        /// A blank language returns the live model itself; any other value returns a filtered
        /// snapshot.
        /// </summary>
        public MonitoringViewModel GetVisitors(string languageId)
        {
            if (string.IsNullOrWhiteSpace(languageId))
            {
                return MonitoringModel;
            }

            return MonitoringModel.GetFilteredInstance(languageId);
        }

        public string GetRecentVisitedContentId(string visitorId, string languageId)
        {
            return MonitoringModel.GetRecentVisitedContentId(visitorId, languageId);
        }

        /// <summary>
        /// Timer events run on thread-pool threads; MonitoringModel does its own locking, so no
        /// _syncRoot lock is taken here.
        /// </summary>
        protected virtual void UpdateTimerElapsed(object sender, ElapsedEventArgs e)
        {
            MonitoringModel.ClearInactiveVisitors();
            _clients.All.broadcastVisitorsData(MonitoringModel.GetJsonString());
        }

        protected virtual void PushTimerElapsed(object sender, ElapsedEventArgs e)
        {
            // Disabling first makes each push handle one batch. A hit that arrives after the
            // buffer is copied re-enables the timer, so that hit waits at most one more interval.
            _pushTimer.Enabled = false;
            MonitoringData[] dataList;

            lock (_syncRoot)
            {
                dataList = _monitoringDataBuffer.ToArray();
                _monitoringDataBuffer.Clear();
            }

            ProcessVisits(dataList);
            _clients.All.broadcastVisitorsData(MonitoringModel.GetJsonString());
        }

        private void TrackContentHit(object sender, VisitorEventArgs e)
        {
            lock (_syncRoot)
            {
                _monitoringDataBuffer.Add(e.CurrentVisit);
                if (!_pushTimer.Enabled)
                {
                    _pushTimer.Enabled = true;
                }
            }
        }

        private void ProcessVisits(MonitoringData[] dataList)
        {
            foreach (var data in dataList)
            {
                MonitoringModel.AddOrUpdateVisitor(data);
            }
        }
    }
}
