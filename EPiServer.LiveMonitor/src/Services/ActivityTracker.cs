/*
 * Central hit registry. Each recorded hit goes to the registered visit processors in order, is
 * logged, and is then announced through the ContentHit event. Cleanup is passed to the processors
 * in the same way. A process-wide instance is created lazily from the service locator's processors
 * for callers such as the maintenance job.
 */
using EPiServer.Framework;
using EPiServer.LiveMonitor.Services.DataAccess;
using EPiServer.LiveMonitor.Services.Models;
using EPiServer.Logging;
using EPiServer.ServiceLocation;
using System;
using System.Collections.Generic;
using System.Linq;

namespace EPiServer.LiveMonitor.Services
{
	public class ActivityTracker : IActivityTracker
	{
		private readonly ILogger _logger = LogManager.GetLogger();
		private readonly IEnumerable<IVisitProcessing> _visitProcessors;
		private static readonly object _lockObject = new object();
		private static readonly Dictionary<string, ActivityTracker> _activityTracker = new Dictionary<string, ActivityTracker>();
		private static IActivityTracker _instance;

		public ActivityTracker()
			: this(ServiceLocator.Current.GetAllInstances<IVisitProcessing>())
		{
		}

		/// <summary>
		/// Requires at least one processor. A null or empty sequence throws, so a tracker is never
		/// built with nothing to dispatch to.
		/// </summary>
		public ActivityTracker(IEnumerable<IVisitProcessing> visitProcessors)
		{
			Validator.ThrowIfNull("visitProcessors", visitProcessors);
			if (visitProcessors.Count() < 1)
			{
				throw new Exception("visitProcessors has no item.");
			}

			_visitProcessors = visitProcessors;
		}

		public static IActivityTracker Instance
		{
			get
			{
				// Double-checked locking: the outer test skips the lock once the instance exists,
				// and the inner test stops two racing threads from both constructing one.
				if (_instance == null)
				{
					lock (_lockObject)
					{
						if (_instance == null)
						{
							_instance = new ActivityTracker();
						}
					}
				}

				return _instance;
			}
		}

		public event EventHandler<VisitorEventArgs> ContentHit;

		public virtual void RegisterHit(MonitoringData data)
		{
			foreach (var visitProcessor in _visitProcessors)
			{
				visitProcessor.ProcessVisit(data);
			}

			_logger.Debug("New hit: Visitor {0} from {1} visit node {2} in {3} language",
				data.VisitorId,
				data.VisitorHostAddress,
				data.NodeId,
				data.LanguageId);

			if (ContentHit != null)
			{
				ContentHit(this, new VisitorEventArgs(data));
			}
		}

		public virtual void CleanOldData()
		{
			foreach (var visitProcessor in _visitProcessors)
			{
				visitProcessor.CleanOldData();
			}
		}
	}
}
