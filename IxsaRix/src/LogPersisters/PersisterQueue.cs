/*
 * Wraps a BlockingCollection of context dictionaries so any thread can add batches while one
 * persister worker takes them in order. CompleteAdding stops intake, after which IsCompleted turns
 * true once the collection is empty.
 */
namespace IxsaRix.LogPersisters
{
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using IxsaRix.LogUtils;

    /// <summary>
    /// Queue to be used for synchronization between different provider threads and logging thread.
    /// </summary>
    internal class PersisterQueue : IDisposable
    {
        private BlockingCollection<Dictionary<object, object>> queue;

        internal PersisterQueue()
        {
            this.queue = new BlockingCollection<Dictionary<object, object>>();
        }

        internal void Enqueue(Dictionary<object, object> logContext)
        {
            try
            {
                // This fails once CompleteAdding has run, and the context is then dropped and only
                // reported.
                this.queue.Add(logContext);
            }
            catch (Exception e)
            {
                LoggerUtils.HandleException(e);
            }
        }

        internal Dictionary<object, object> Dequeue()
        {
            // Blocks until an item arrives. It throws if adding is complete and nothing is left.
            return this.queue.Take();
        }

        internal bool IsCompleted
        {
            get { return this.queue.IsCompleted; }
        }

        public void CompleteAdding()
        {
            this.queue.CompleteAdding();
        }

        public void Dispose()
        {
            // Discards the remaining items without processing them. Take does not block while the
            // count is above zero.
            while (this.queue.Count > 0)
            {
               this.queue.Take();
            }
            this.queue.Dispose();
            this.queue = null;
        }
    }
}
