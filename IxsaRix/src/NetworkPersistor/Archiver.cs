using System;
using System.Collections.Concurrent;
using System.Linq;
using IxsaRix.LogUtils;

namespace IxsaRix.NetworkPersistor
{
    /// <summary>
    /// Class to Archive the log payload when the network request failed
    /// </summary>
    class Archiver
    {
        //Holds the instance of the Archieiver
        private static Archiver instance = new Archiver();
        //holds the concurrent queue in which payloads are queued.
        static internal BlockingCollection<string> queue = new BlockingCollection<string>();

        #region Constructor

        /// <summary>
        /// Constructor
        /// </summary>
        private Archiver() { }

        #endregion

        #region Instance

        /// <summary>
        /// return the instance of the archiever
        /// </summary>
        internal static Archiver Instance
        {
            get { return instance; }
        }

        #endregion

        #region public methods

        /// <summary>
        /// Method to get the dequeued payload from the queue.
        /// </summary>
        /// <returns></returns>
        internal string Dequeue()
        {
            // The lock makes the count check and Take atomic against other Dequeue and Enqueue
            // calls. Without it, Take could block on a queue emptied in between.
            lock (this)
            {
                try
                {
                    if (queue.Count > 0)
                    {
                        // Returns null when the queue is empty, so callers never block here.
                        return queue.Take();
                    }
                }
                catch (Exception otherException)
                {
                    LoggerUtils.HandleException(otherException);
                }
                return null;
            }
        }
       
        /// <summary>
        /// Method to enqueue the payload.
        /// </summary>
        /// <param name="payload"></param>
        internal void Enqueue(string payload)
        {
            lock (this)
            {
                try
                {
                    // The queue is bounded by MaxBufferSize. When full, the oldest payload is
                    // dropped to make room for the new one.
                    if (queue.Count < NetworkPersistorUtils.MaxBufferSize)
                    {
                        queue.Add(payload);
                    }
                    else
                    {
                        queue.Take();
                        queue.Add(payload);
                    }
                }
                catch (Exception otherException)
                {
                    LoggerUtils.HandleException(otherException);
                }
            }
        }     
        #endregion
    }
}
