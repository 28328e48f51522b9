/*
 * Queues objects for saving and drains the queue on a background thread, writing each ILazySave
 * item to the dynamic data store for T. LazySave enqueues an item and then calls
 * EnsureBackgroundJob, which starts a worker whenever no live thread is recorded. The worker saves
 * items until it finds the queue empty, then clears the recorded thread and exits. The queue's
 * SyncRoot guards the queue and _lockObject guards the thread fields. The worker takes these locks
 * in that order, while LazySave releases the first before taking the second.
 */
using EPiServer.Data.Dynamic;
using EPiServer.Logging;
using EPiServer.ServiceLocation;
using System;
using System.Collections;
using System.Threading;

namespace EPiServer.LiveMonitor.Services.DataAccess
{
    [ServiceConfiguration(typeof(LazyDynamicDataStoreSave<>), Lifecycle = ServiceInstanceScope.Singleton)]
    public class LazyDynamicDataStoreSave<T> where T : class
    {
        /// <summary>
        /// Shared between callers and the worker; every access in this class goes through its
        /// SyncRoot lock.
        /// </summary>
        protected Queue ActiveQueue = new Queue();
        private readonly string failedToSaveMsg = "LazyDynamicDataStoreSave - Failed to save: ";
        private readonly string invalidTypeMsg = "LazyDynamicDataStoreSave - Data is not type of EPiServer.LiveMonitor.Services.DataAccess.ILazySave";
        private static readonly ILogger _logger = LogManager.GetLogger();
        private ThreadStart _backgroundJob;
        private Thread _thread;
        /// <summary>
        /// Static field of a generic class, so each T gets its own lock object.
        /// </summary>
        private static object _lockObject = new object();

        public void LazySave(object dataToSave)
        {
            lock (ActiveQueue.SyncRoot)
            {
                // Contains compares with Equals, so an object still waiting is not queued twice,
                // while one the worker has already dequeued can be queued again.
                if (!ActiveQueue.Contains(dataToSave))
                {
                    ActiveQueue.Enqueue(dataToSave);
                }
            }

            EnsureBackgroundJob();
        }

        public void EnsureBackgroundJob()
        {
            lock (_lockObject)
            {
                // A thread is started when none is recorded or the recorded one has ended. The
                // ThreadStart is rebuilt after the worker's finally block has cleared it.
                if (_thread == null || _backgroundJob == null || !_thread.IsAlive)
                {
                    if (_backgroundJob == null)
                        _backgroundJob = new ThreadStart(Worker);
                    if (_thread == null || !_thread.IsAlive)
                    {
                        _thread = new Thread(_backgroundJob);
                        _thread.IsBackground = true;
                        _thread.Start();
                    }
                }
            }
        }

        private void Worker()
        {
            try
            {
                while (true)
                {
                    object toSave = null;
                    lock (ActiveQueue.SyncRoot)
                    {
                        // Emptiness is checked under the queue lock, and _thread is cleared under
                        // that same lock. An item enqueued after this point is therefore always
                        // followed by an EnsureBackgroundJob call that sees _thread as null and
                        // starts a fresh worker.
                        if (ActiveQueue.Count == 0)
                        {
                            // Let the next save start a new worker, even before this thread has ended.
                            lock (_lockObject)
                            {
                                _thread = null;
                            }
                            return;
                        }

                        toSave = ActiveQueue.Dequeue();

                        // The save runs inside the queue lock, so LazySave callers wait while an
                        // item is written. A failing save is logged and the loop goes on to the
                        // next item.
                        try
                        {
                            if (toSave is ILazySave)
                            {
                                DynamicDataStoreFactory.Instance.GetStore(typeof(T)).Save(toSave);
                            }
                            else
                            {
                                // Objects that do not implement ILazySave are dequeued and
                                // discarded with only a debug message.
                                _logger.Debug(invalidTypeMsg);
                            }
                        }
                        catch (Exception ex)
                        {
                            _logger.Error(failedToSaveMsg, ex);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Error(failedToSaveMsg, ex);
            }
            finally
            {
                lock (_lockObject)
                {
                    // Clearing the delegate makes the next EnsureBackgroundJob build a new
                    // ThreadStart.
                    if (_backgroundJob != null)
                        _backgroundJob = null;
                }
            }
        }
    }
}
