/*
 * Counts visitor moves between pages, per language, in six-minute buckets and keeps a running
 * total over a sliding time window. ProcessVisit adds each move to the open bucket. A timer closes
 * that bucket on every interval, pushes it into a fixed-size queue and saves its matrices lazily
 * to the Dynamic Data Store. The queue's add and remove events keep _aggregateTransfers equal to
 * the sum of the buckets still inside the window, and they delete a bucket's stored matrices when
 * it drops out. Readers clone that total and add the open bucket to it. On the first timer tick,
 * matrices saved earlier are reloaded into the queue, with null slots for intervals that had no
 * data.
 */
using EPiServer.Framework;
using EPiServer.LiveMonitor.Configuration;
using EPiServer.LiveMonitor.Services.Models;
using EPiServer.Logging;
using EPiServer.Data.Dynamic;
using EPiServer.ServiceLocation;
using System;
using System.Linq;
using System.Collections.Generic;
using System.Timers;

namespace EPiServer.LiveMonitor.Services.DataAccess
{
    public class TransferStatistics : IVisitProcessing, ITransferStatistics
    {
        /// <summary>
        /// Upper bound on the number of entries GetHighways returns.
        /// </summary>
        private const int MaxHighWaysCount = 10;

        private static readonly ILogger _logger = LogManager.GetLogger();

        /// <summary>
        /// Window length in hours, read once per instance. It sizes the queue and sets the cut-off
        /// time in CleanOldData and LoadFromDDS.
        /// </summary>
        private readonly double AccumulatingTransferTimeWindow = LiveMonitorSection.Instance.CollectingTransferTimeWindow;

        /// <summary>
        /// Guards _currentItem, which the timer thread replaces, and also serialises store
        /// deletions.
        /// </summary>
        private readonly object _lockObject = new object();
        /// <summary>
        /// Guards _aggregateTransfers, which queue events change while readers clone it.
        /// </summary>
        private readonly object _sumLockObject = new object();
        /// <summary>
        /// Makes the one-time reload of stored transfers run on a single timer tick only.
        /// </summary>
        private readonly object _loadedTransfersLockObject = new object();
        /// <summary>
        /// Number of interval slots the window holds. Each queue position stands for one
        /// AccumulatingInterval.
        /// </summary>
        private readonly int QueueSize;
        private readonly LazyDynamicDataStoreSave<TransferMatrix> _lazyDynamicDataStore;
        private EPiServer.Data.Dynamic.DynamicDataStoreFactory _dynamicDataStoreFactory;
        private readonly Timer _timer;
        /// <summary>
        /// Resolved from the service locator on first use through visitorTracker.
        /// </summary>
        private VisitorTracker _visitorTracker;
        private AccumulatedTransfers _aggregateTransfers = new AccumulatedTransfers();
        private FixedSizedQueue<AccumulatedTransfers> _accumulatedTransfersList;
        private AccumulatedTransfers _currentItem = new AccumulatedTransfers();
        private bool _isOldTranfersLoaded;

        private VisitorTracker visitorTracker
        {
            get
            {
                if (_visitorTracker == null)
                {
                    _visitorTracker = ServiceLocator.Current.GetInstance<VisitorTracker>();
                }
                return _visitorTracker;
            }
        }

        /// <summary>
        /// Fetched from the factory on every access rather than cached.
        /// </summary>
        private EPiServer.Data.Dynamic.DynamicDataStore _store
        {
            get
            {
                return _dynamicDataStoreFactory.GetStore(typeof(TransferMatrix));
            }
        }

        /// <summary>
        /// Bucket width and timer period in milliseconds: 360000 ms is six minutes.
        /// </summary>
        private readonly int AccumulatingInterval = 360000;

        /// <summary>
        /// Constructor
        /// </summary>
        public TransferStatistics() : this(
                DynamicDataStoreFactory.Instance,
                ServiceLocator.Current.GetInstance<LazyDynamicDataStoreSave<TransferMatrix>>())
        {
        }

        /// <summary>
        /// The timer starts here, so the first bucket closes, and stored history loads, one
        /// interval after construction.
        /// </summary>
        public TransferStatistics(
            DynamicDataStoreFactory dynamicDataStoreFactory,
            LazyDynamicDataStoreSave<TransferMatrix> lazyDynamicDataStoreSave)
        {
            Validator.ThrowIfNull("dynamicDataStoreFactory", dynamicDataStoreFactory);
            Validator.ThrowIfNull("lazyDynamicDataStoreSave", lazyDynamicDataStoreSave);
            _lazyDynamicDataStore = lazyDynamicDataStoreSave;

            _dynamicDataStoreFactory = dynamicDataStoreFactory;
            _timer = new Timer(AccumulatingInterval);
            _timer.Elapsed += new ElapsedEventHandler(AddToQueueAndSave);
            _timer.Start();
            // With the default 24-hour window: 24 × 3,600,000 / 360,000 = 240 slots. The cast
            // truncates a fractional result, so 0.15 hours gives 1.
            QueueSize = (int)(this.AccumulatingTransferTimeWindow * 3600000 / AccumulatingInterval);
            _accumulatedTransfersList = new FixedSizedQueue<AccumulatedTransfers>(QueueSize);
            // From here on, every Enqueue updates the running total and evicts the oldest slot's
            // stored data.
            _accumulatedTransfersList.QueueItemRemoved += QueueItemRemoved;
            _accumulatedTransfersList.QueueItemAdded += QueueItemAdded;
        }

        public void ProcessVisit(MonitoringData data)
        {
            // Hits without a language can't be keyed into a per-language matrix, so they are
            // dropped.
            if (string.IsNullOrWhiteSpace(data.LanguageId))
            {
                return;
            }
            // Writes PreviousNodeId onto the caller's object.
            SetPreviousNode(data);
            // A first visit (no recent content) and a reload of the same page both leave previous
            // equal to current, so no move is counted.
            if (data.NodeId == data.PreviousNodeId)
            {
                return;
            }
            // The timer may swap _currentItem at the same moment, so the add must not land in a
            // bucket that has already been queued.
            lock (_lockObject)
            {
                _currentItem.AddTransfer(data);
            }
        }

        public IEnumerable<Transfer> GetAllTransfers(string languageId)
        {
            // Null only when neither the total nor the open bucket has data for the language.
            var matrix = GetAllTransfer(languageId);
            if (matrix == null)
            {
                return Enumerable.Empty<Transfer>();
            }
            return matrix.Matrix
                .Select(entry => new Transfer(entry.Key.Item1, entry.Key.Item2, entry.Value));
        }

        public IEnumerable<Transfer> GetHighways(string languageId)
        {
            var matrix = GetAllTransfer(languageId);
            if (matrix == null)
            {
                return Enumerable.Empty<Transfer>();
            }
            // Sorts moves by count, highest first, and keeps at most MaxHighWaysCount of them.
            return matrix.Matrix.OrderByDescending(entry => entry.Value)
                .Take(MaxHighWaysCount)
                .Select(entry => new Transfer(entry.Key.Item1, entry.Key.Item2, entry.Value));
        }

        public void CleanOldData()
        {
            // Removes stored matrices older than the window in local time, separately from the
            // eviction the queue does.
            var thresholdTime = DateTime.Now.AddHours(-this.AccumulatingTransferTimeWindow);
            var allData = _store.LoadAll<TransferMatrix>();
            var expiredData = allData.Where(item => item.ProcessedTime < thresholdTime);
            DeleteFromDDS(expiredData);
        }

        private TransferMatrix GetAllTransfer(string languageId)
        {
            TransferMatrix committedTransfers = null;
            TransferMatrix allCommittedTransfers;
            // The total is cloned under the lock, so adding the open bucket below never changes
            // the shared sum.
            lock (_sumLockObject)
            {
                allCommittedTransfers = _aggregateTransfers.GetAllTransfers(languageId);
                if (allCommittedTransfers != null)
                {
                    committedTransfers = allCommittedTransfers.Clone();
                }
            }
            // Read under _lockObject, so a bucket the timer is queuing is not counted twice, and
            // copied, so visits added later don't change the matrix while the caller reads it.
            lock (_lockObject)
            {
                var currentTransfers = _currentItem.GetAllTransfers(languageId);
                if (committedTransfers != null)
                {
                    committedTransfers.Add(currentTransfers);
                }
                else if (currentTransfers != null)
                {
                    committedTransfers = currentTransfers.Clone();
                }
            }
            return committedTransfers;
        }

        private void LoadFromDDS()
        {
            var thresholdTime = DateTime.Now.AddHours(-this.AccumulatingTransferTimeWindow);
            var allTransfersInTimespan = _store.LoadAll<TransferMatrix>().Where(transferMatrix => transferMatrix.ProcessedTime >= thresholdTime);
            // Matrices saved in the same tick share one ProcessedTime, so each group rebuilds one
            // bucket holding all its languages, in time order.
            var transferRecords = allTransfersInTimespan.GroupBy(transferMatrix => transferMatrix.ProcessedTime,
                    transferMatrix => transferMatrix,
                    (key, group) => new AccumulatedTransfers(group)).OrderBy(accumulatedTransfers => accumulatedTransfers.ProcessedTime);
            // No stored data leaves the queue empty, and the timer fills it from the next tick on.
            if (transferRecords.Count() == 0)
            {
                return;
            }

            // Starting at now means no padding is added before the first (older) record.
            var startIntervalTime = DateTime.Now;
            foreach (var accumulatedTransfers in transferRecords)
            {
                // Adds a null for each missed interval so slot positions match elapsed time. For
                // records at 10:00 and 10:20: the expected time becomes 10:06, and because 10:09 <
                // 10:20 a null is added; it becomes 10:12, and because 10:15 < 10:20 another null
                // is added; then it becomes 10:18, and 10:21 is not earlier, so 10:20 is enqueued.
                // The half-interval slack absorbs timer drift.
                while (startIntervalTime.AddMilliseconds(AccumulatingInterval / 2) < accumulatedTransfers.ProcessedTime)
                {
                    _accumulatedTransfersList.Enqueue(null);
                    startIntervalTime = startIntervalTime.AddMilliseconds(AccumulatingInterval);
                }
                _accumulatedTransfersList.Enqueue(accumulatedTransfers);
                startIntervalTime = accumulatedTransfers.ProcessedTime.AddMilliseconds(AccumulatingInterval);
            }

            // Pads up to the present, so buckets loaded from storage drop out of the window at the
            // right time.
            while (startIntervalTime < DateTime.Now)
            {
                _accumulatedTransfersList.Enqueue(null);
                startIntervalTime = startIntervalTime.AddMilliseconds(AccumulatingInterval);
            }
        }

        private void QueueItemAdded(object sender, QueueChangedArgs<AccumulatedTransfers> e)
        {
            // Null slots only mark empty intervals and carry nothing to sum.
            if (e.Item != null)
            {
                lock (_sumLockObject)
                {
                    _aggregateTransfers.Add(e.Item);
                }
            }
        }

        private void QueueItemRemoved(object sender, QueueChangedArgs<AccumulatedTransfers> e)
        {
            if (e.Item != null)
            {
                lock (_sumLockObject)
                {
                    // A bucket leaving the window also loses its stored matrices, so a restart
                    // won't reload it. Callers that already hold _lockObject re-enter it here on
                    // the same thread.
                    DeleteFromDDS(e.Item.TransferMatrices.Values);
                    _aggregateTransfers.Subtract(e.Item);
                }
            }
        }

        private void SetPreviousNode(MonitoringData item)
        {
            // Asks the tracker for the content this visitor last viewed in the same language.
            string lastVisitedContentId = visitorTracker.GetRecentVisitedContentId(item.VisitorId, item.LanguageId);
            if (!string.IsNullOrEmpty(lastVisitedContentId))
            {
                item.PreviousNodeId = lastVisitedContentId;
            }
            else
            {
                item.PreviousNodeId = item.NodeId;
            }
        }

        private void AddToQueueAndSave(object sender, ElapsedEventArgs e)
        {
            // Double-checked so the load runs once, even if ticks overlap.
            if (!_isOldTranfersLoaded)
            {
                lock (_loadedTransfersLockObject)
                {
                    if (!_isOldTranfersLoaded)
                    {
                        _logger.Debug("Loading existing transfers from DDS.");
                        LoadFromDDS();
                        _isOldTranfersLoaded = true;
                        _logger.Debug("Finish loading existing transfers.");
                    }
                }
            }
            lock (_lockObject)
            {
                if (!_currentItem.IsEmpty())
                {
                    // The bucket object itself goes into the queue, which is why a fresh one
                    // replaces it below instead of being cleared.
                    _accumulatedTransfersList.Enqueue(_currentItem);
                    foreach (var item in _currentItem.TransferMatrices)
                    {
                        // The ProcessedTime and language key are stamped onto each stored matrix
                        // so LoadFromDDS can group by tick and restore the key.
                        item.Value.ProcessedTime = _currentItem.ProcessedTime;
                        item.Value.languageId = item.Key;
                        _lazyDynamicDataStore.LazySave(item.Value);
                    }

                    _currentItem = new AccumulatedTransfers();
                }
                else
                {
                    // An empty interval still takes a slot, so eviction stays in step with time.
                    _accumulatedTransfersList.Enqueue(null);
                }
            }
        }

        private void DeleteFromDDS(IEnumerable<TransferMatrix> matrixList)
        {
            lock (_lockObject)
            {
                foreach (var item in matrixList)
                {
                    // A failed delete is logged and the loop moves on to the next item.
                    try
                    {
                        _store.Delete(item);
                    }
                    catch (Exception ex)
                    {
                        _logger.Error("StatisticProcessing - Exception when deleting data from DDS: ", ex);
                    }
                }
            }
        }
    }
}
