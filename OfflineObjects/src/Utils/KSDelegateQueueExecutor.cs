using System;
using System.Collections.Concurrent;
using System.Threading;
using OfflineObjects.Logger;

namespace OfflineObjects.Utils
{
    /**
     * Queues and executes methods (delegate) in background
     * <pre>
     * The public functions of this class should be asynchronous
     * </pre>
     */
    class KSDelegateQueueExecutor
    {
        /**
         * Single instance of {@link KSDelegateQueueExecutor}
         * @return
         */
        private static readonly Lazy<KSDelegateQueueExecutor> lazy = new Lazy<KSDelegateQueueExecutor>(() => new KSDelegateQueueExecutor());
        /// <summary>
        /// Lazy is thread-safe by default, so only one executor, and therefore only one worker
        /// thread, is ever created.
        /// </summary>
        internal static KSDelegateQueueExecutor Instance { get { return lazy.Value; } }

        /**
         * Delegate call method
         */
        internal delegate void ExecutorMethod();
        /**
         * Concurrent and Thread safe queue holding the {@link ExecutorMethod} waiting for execution.
         * Methods are taken from the queue in FIFO order by the background thread;
         * the thread blocks while the queue is empty.
         */
        private BlockingCollection<ExecutorMethod> queue;

        /**
         * Private constructor for singleton instance.
         * <pre>
         * Starts a background thread that takes the ExecutorMethods from the {@link #queue} and executes them
         * </pre>
         */
        private KSDelegateQueueExecutor() {
            queue = new BlockingCollection<ExecutorMethod>();
            // A background thread does not keep the process alive at exit, so any methods still
            // queued at that point may never run.
            Thread thread = new Thread(new ThreadStart(Run))
            {
                IsBackground = true
            };
            thread.Start();
        }

        /**
         * Method to enqueue the KSDelegateQueueExecutionHelperMethod.
         * Each helper method holds the delegate instance to be call later
         * @param : ExecutorMethod to be queued
         */
        internal void Enqueue(ExecutorMethod method) {
            // Returns as soon as the method is queued. Methods run in the order they were added,
            // one at a time, on the single worker thread.
            queue.Add(method);
        }

        /**
         * Removes the method from the queue and executes them one by one
         * This is done in background of the native client
         */
        private void Run()
        {
            while (true)
            {
                // Take blocks while the queue is empty. The loop never exits because the
                // collection is never marked complete.
                ExecutorMethod helperMethod = queue.Take();
                if (helperMethod != null) {
                    try {
                        // Exceptions are logged and swallowed, so one failing method does not stop
                        // the worker or the methods queued after it.
                        helperMethod.Invoke();
                    } catch (Exception e) {
                        KSSyncLogger.Instance.LogError("Error while executing delegate : " + helperMethod.ToString() + " : " + e.ToString());
                    }
                }
            }
        }
    }
}
