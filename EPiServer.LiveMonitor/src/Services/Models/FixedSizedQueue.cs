/*
 * Keeps a concurrent first-in-first-out queue capped at Size items. Enqueue adds first, then drops
 * items from the front until Count is back within Size, raising QueueItemRemoved for each dropped
 * item and then QueueItemAdded for the new one, all on the calling thread.
 */
using System;
using System.Collections.Concurrent;

namespace EPiServer.LiveMonitor.Services.Models
{
    public class FixedSizedQueue<T> : ConcurrentQueue<T>
    {
        public int Size { get; private set; }
        public event EventHandler<QueueChangedArgs<T>> QueueItemRemoved;
        public event EventHandler<QueueChangedArgs<T>> QueueItemAdded;

        public FixedSizedQueue(int size)
            : base()
        {
            Size = size;
        }

        /// <summary>
        /// Declared with new, so the cap and the events apply only when the call goes through a
        /// FixedSizedQueue&lt;T&gt; reference; calls through a ConcurrentQueue&lt;T&gt; reference
        /// reach the base method.
        /// </summary>
        public new void Enqueue(T obj)
        {
            base.Enqueue(obj);
            lock (this)
            {
                // With Size 3 and three items queued, a fourth Enqueue makes Count 4, so exactly
                // the oldest item is dropped.
                while (Count > Size)
                {
                    T outObj;
                    TryDequeue(out outObj);
                    OnQueueItemRemoved(new QueueChangedArgs<T>(outObj));
                }
            }

            OnQueueItemAdded(new QueueChangedArgs<T>(obj));
        }

        protected virtual void OnQueueItemAdded(QueueChangedArgs<T> e)
        {
            if (QueueItemAdded != null)
                QueueItemAdded(this, e);
        }

        protected virtual void OnQueueItemRemoved(QueueChangedArgs<T> e)
        {
            if (QueueItemRemoved != null)
                QueueItemRemoved(this, e);
        }
    }
}
