/*
 * Keeps visit statistics for roughly the last hour, per language, in memory with a copy in the
 * dynamic data store. Hits from ProcessVisit collect in a bag; every six minutes the timer groups
 * them into one range per language, pushes that range onto a fixed-size queue and lazily saves it
 * to the store. GetStatistics first refills the queue once from stored rows, then flattens the
 * queue and adds the unfinished current range. The three paths share one static lock, and removal
 * of a range from the queue deletes its stored rows.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Timers;

using EPiServer.Configuration;
using EPiServer.Data;
using EPiServer.Data.Dynamic;
using EPiServer.Framework;
using EPiServer.Logging;
using EPiServer.LiveMonitor.Services.Models;
using EPiServer.ServiceLocation;

namespace EPiServer.LiveMonitor.Services.DataAccess
{
    public class StatisticProcessing : IStatisticProcessing, IVisitProcessing
    {
        /// <summary>
        /// Length of one statistics range in milliseconds; it drives both the timer period and the
        /// number of ranges kept.
        /// </summary>
        private readonly int _interval = 360000; // one min * 6 = 6mins
        private readonly DynamicDataStoreFactory _dynamicDataStoreFactory;
        private readonly Timer _timer;
        private readonly int _rangeCount;

        /// <summary>
        /// Static, so every instance saves through the same lazy saver.
        /// </summary>
        private static readonly LazyDynamicDataStoreSave<StatisticData> _lazyDataStore = ServiceLocator.Current.GetInstance<LazyDynamicDataStoreSave<StatisticData>>();
        private static readonly ILogger _logger = LogManager.GetLogger();
        /// <summary>
        /// Static lock shared by every instance; it guards the bag, the queue, the flattened cache
        /// and _rangeBegin.
        /// </summary>
        private static readonly object _lockObject = new object();

        /// <summary>
        /// Cleared by the first MergeOldData call, so stored rows are merged into the queue at most
        /// once per instance.
        /// </summary>
        private bool _needLoadData = true;
        /// <summary>
        /// Set when a range is enqueued or the queue is rebuilt; tells GetStatistics that
        /// _flattenStatistics is stale.
        /// </summary>
        private bool _queueChanged;
        /// <summary>
        /// Start time of the range now filling in _currentDataMsgs; it becomes BeginRangeTime of
        /// the rows built from it.
        /// </summary>
        private DateTime _rangeBegin;
        private FixedSizedQueue<IEnumerable<StatisticData>> _queueData;
        private ConcurrentBag<MonitoringData> _currentDataMsgs;

        // hold the statistics data in memory
        private IEnumerable<StatisticData> _flattenStatistics;

        private DynamicDataStore StatisticDataStore { get { return _dynamicDataStoreFactory.GetStore(typeof(StatisticData)); } }

        public StatisticProcessing(DynamicDataStoreFactory dynamicDataStoreFactory)
        {
            Validator.ThrowIfNull("dynamicDataStoreFactory", dynamicDataStoreFactory);

            _dynamicDataStoreFactory = dynamicDataStoreFactory;

            _timer = new Timer(_interval);
            _timer.Elapsed += new System.Timers.ElapsedEventHandler(UpdateTimerElapsed);
            _timer.Enabled = true;
            _timer.Start();

            _currentDataMsgs = new ConcurrentBag<MonitoringData>();
            
            // 3,600,000 ms in an hour divided by 360,000 gives 10 ranges, so the queue holds one
            // hour.
            _rangeCount = (60 * 60000) / _interval;
            _queueData = new FixedSizedQueue<IEnumerable<StatisticData>>(_rangeCount);
            _queueData.QueueItemRemoved += StatisticQueueItemRemoved;
            _queueData.QueueItemAdded += StatisticQueueItemAdded;

            _rangeBegin = DateTime.Now;

            // Starts empty so GetStatistics can filter before any range has been flattened.
            _flattenStatistics = new StatisticData[] { };
        }

        #region IVisitProcessing

        public void ProcessVisit(MonitoringData hit)
        {
            lock (_lockObject)
            {
                // The static lock keeps hits from landing in the bag while the timer handler swaps
                // it for a new one.
                _currentDataMsgs.Add(hit);
            }
        }

        #endregion

        #region IStatisticProcessing

        public void CleanOldData()
        {
            //delete all data which is saved before 1 hour
            var hourBefore = DateTime.Now.AddHours(-1);
            // Cuts off at an hour before now; each matching row is deleted one at a time, and
            // failures are only logged.
            var tobeDeleted = StatisticDataStore.LoadAll<StatisticData>().Where(item => item.BeginRangeTime < hourBefore);
            DeleteFromDDS(tobeDeleted);
        }

        public Statistics GetStatistics(string languageId)
        {
            lock (_lockObject) 
            {
                // Merges only while fewer than nine of the ten slots are filled, for example after
                // a restart.
                if (_needLoadData && _rangeCount > _queueData.Count + 1)
                {
                    // load from DDS to refill the queue
                    MergeOldData();
                }

                if (_queueChanged)
                {
                    _flattenStatistics = FlattenCurrentQueue();
                    _queueChanged = false;
                }
                // Language matching ignores case, and the same rule applies to the current hits.
                var allData = FilterData(_flattenStatistics, languageId);

                // include current data
                allData = IncludeCurrentVisits(allData, languageId);

                return GetSiteStatistics(allData);
            }
        }

        #endregion

        #region internal method

        protected virtual void UpdateTimerElapsed(object sender, ElapsedEventArgs e)
        {
            lock (_lockObject)
            {
                // Closes the range that began at _rangeBegin; the next range starts at the moment
                // the handler runs.
                EnqueueAndSave(_rangeBegin);
                _rangeBegin = DateTime.Now;
            }
        }

        private void StatisticQueueItemAdded(object sender, QueueChangedArgs<IEnumerable<StatisticData>> e)
        {
            // Only marks the cache as stale; the queue is flattened again on the next
            // GetStatistics call.
            _queueChanged = true;
        }

        private void StatisticQueueItemRemoved(object sender, QueueChangedArgs<IEnumerable<StatisticData>> e)
        {
            // Empty slots are queued as null, so there is nothing to delete.
            if (e.Item == null)
                return;
            DeleteFromDDS(e.Item);
        }

        private void EnqueueAndSave(DateTime timeBegin)
        {
            if (!_currentDataMsgs.Any())
            {
                // A null slot still takes one place, so the queue keeps one entry per six-minute
                // tick even when there were no visits.
                _queueData.Enqueue(null);
                return;
            }

            var rangeData = GroupData(_currentDataMsgs, timeBegin);
            // A new bag means later hits count toward the next range and not the one just queued.
            _currentDataMsgs = new ConcurrentBag<MonitoringData>();
            _queueData.Enqueue(rangeData);

            // save the current data to DDS also, dont wait for queue changed, maybe the site restart
            if (rangeData != null)
            {
                foreach (var data in rangeData)
                    _lazyDataStore.LazySave(data);
            }
        }

        private IEnumerable<StatisticData> FlattenCurrentQueue()
        {
            // Null slots add nothing, so a queue with three empty ticks and two filled ones yields
            // only the rows of the two.
            return _queueData.SelectMany(item => item ?? new StatisticData[0]);
        }

        private void DeleteFromDDS(IEnumerable<StatisticData> statistics)
        {
            // Monitor locks are reentrant, so calls made while the lock is already held, such as
            // the removal handler, continue on the same thread.
            lock (_lockObject) 
            {
                foreach (var data in statistics)
                {
                    // Only rows that have a store identity are deleted; rows that have not been
                    // saved are skipped.
                    if (data != null && data.Id != null && data.Id.StoreId > 0)
                    {
                        try
                        {
                            StatisticDataStore.Delete(data);
                        }
                        catch (Exception ex)
                        {
                            _logger.Error("StatisticProcessing - Exception when deleting data from DDS: ", ex);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Visitors are counted once across all ranges, while hits are summed: ranges with clients
        /// {A,B}/3 hits and {B,C}/2 hits give 3 visitors and 5 hits.
        /// </summary>
        private Statistics GetSiteStatistics(IEnumerable<StatisticData> statistics)
        {
            if (!statistics.Any())
                return new Statistics(new string[] { }, 0, 0);

            //get distinct client Ids in given time range
            var distinctClientIds = statistics.SelectMany(data => data.ClientIds ?? new string[0]).Distinct();

            //prepare statistics per site
            return new Statistics(distinctClientIds, distinctClientIds.Count(), statistics.Sum(data => data.HitCount));
        }

        private IEnumerable<StatisticData> FilterData(IEnumerable<StatisticData> allData, string languageId)
        {
            return allData.Where(item => item.Language.Equals(languageId, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Merge current message datas with a given time frame
        /// </summary>
        /// <param name="rangeData"></param>
        /// <param name="timeBegin"></param>
        /// <returns>statistic data</returns>
        private IEnumerable<StatisticData> GroupData(IEnumerable<MonitoringData> rangeData, DateTime timeBegin)
        {
            // Null marks an empty range, the same as an empty tick in the queue.
            if (!rangeData.Any())
                return null;

            ////Group data by Language
            return rangeData.GroupBy(msg => msg.LanguageId,
                                (langGroup, visMsgs) => GetRangeStatistic(visMsgs, langGroup, timeBegin)).ToList();
        }

        /// <summary>
        /// Builds one row from the hits of one language; hits from A, A and B give HitCount 3 and
        /// ClientIds [A, B].
        /// </summary>
        private StatisticData GetRangeStatistic(IEnumerable<MonitoringData> msgsData, string lang, DateTime timeBegin)
        {
            int hitCount = msgsData.Count();

            if (hitCount < 1)
                return null;

            var statData = new StatisticData
                               {
                                   HitCount = hitCount,
                                   Language = lang,
                                   BeginRangeTime = timeBegin,
                                   ClientIds = msgsData.GroupBy(vst => vst.VisitorId)
                                                          .Select(group => group.Key).ToList()
                               };
            return statData;
        }

        /// <summary>
        /// Adds a partial range for the hits of this language that have not been queued yet,
        /// stamped with _rangeBegin, so recent visits show before the timer fires.
        /// </summary>
        private IEnumerable<StatisticData> IncludeCurrentVisits(IEnumerable<StatisticData> statistics, string languageId)
        {
            // the current visit messages of the language
            var data = _currentDataMsgs.Where(item => item.LanguageId.Equals(languageId, StringComparison.OrdinalIgnoreCase));

            // calculate the statistic
            var currentData = data.Any() ? GetRangeStatistic(data, languageId, _rangeBegin) : null;

            // statistics exists
            if (statistics.Any())
            {
                // concat to the data
                if (currentData != null)
                {
                    statistics = statistics.Concat(new[] { currentData });
                }
            }
            else if (currentData != null)
            {
                // more accurate in the duration window
                statistics = new[] { currentData };
            }
            return statistics;
        }
        
        /// <summary>
        /// Merge old data stored DDS as many as possible.
        /// </summary>
        private void MergeOldData()
        {
            var oldData = LoadOldData();

            //hit some old data
            if (oldData != null && oldData.Any())
            {
                // Six-minute range length expressed in minutes, used to count gaps between stored
                // ranges.
                var rangeMin = _interval / 60000;

                //fill the gaps between results
                var previousBeginTime = oldData.FirstOrDefault().BeginRangeTime;
                // The new queue gets the same handlers, so adding to it marks the cache stale and
                // removing from it deletes stored rows.
                var oldDataQueue = new FixedSizedQueue<IEnumerable<StatisticData>>(_rangeCount);
                oldDataQueue.QueueItemRemoved += StatisticQueueItemRemoved;
                oldDataQueue.QueueItemAdded += StatisticQueueItemAdded;
                foreach (var groupData in oldData.GroupBy(data => data.BeginRangeTime))
                {
                    Enqueue(oldDataQueue, groupData, previousBeginTime, rangeMin);
                    previousBeginTime = groupData.Key;
                }

                //put current data into the new queue
                if (_queueData.Any())
                    _queueData.ToList().ForEach(items => oldDataQueue.Enqueue(items));

                _queueData = oldDataQueue;
                _queueChanged = true;
            }
            _needLoadData = false;
        }

        private void Enqueue(FixedSizedQueue<IEnumerable<StatisticData>> dataQueue, IGrouping<DateTime, StatisticData> groupData, DateTime previousBeginTime, int rangeMinute)
        {
            // The Minutes part of the gap divided by the range length: a group 18 minutes after
            // the previous one gives 18 / 6 = 3, so two null slots go in before it.
            var totalBlank = groupData.Key.Subtract(previousBeginTime).Minutes / rangeMinute;
            // Adjacent ranges give 0 or 1, and the group is queued with no filler.
            if (totalBlank < 2) //smaller than the range gap
            {
                dataQueue.Enqueue(groupData);
                return;
            }

            //insert empty ranges for the gap
            while (totalBlank > 1)
            {
                dataQueue.Enqueue(null);
                totalBlank--;
            }
            dataQueue.Enqueue(groupData);
        }

        /// <summary>
        /// Load old data between now and the current queue
        /// </summary>
        private IEnumerable<StatisticData> LoadOldData()
        {
            // Reads the whole store for this type, then filters it in memory.
            var allPrevData = StatisticDataStore.LoadAll<StatisticData>();
            if (allPrevData.Count() < 1)
            {
                return null;
            }

            // calculate
            var rangeMin = _interval / 60000;
            var hourBefore = _rangeBegin.AddHours(-1);
            // Keeps rows from the hour before _rangeBegin that are older than the ranges already
            // queued; with 3 queued ranges the upper bound is _rangeBegin minus 18 minutes, sorted
            // oldest first.
            return allPrevData.Where(item => item.BeginRangeTime >= hourBefore && item.BeginRangeTime < _rangeBegin.AddMinutes(-rangeMin * _queueData.Count)).OrderBy(data => data.BeginRangeTime);
        }

        #endregion     
    }
}
