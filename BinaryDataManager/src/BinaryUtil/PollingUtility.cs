/*
 * Lazily created singleton holding the PollingMaster and two monitor-based signals, getJobs and
 * noJobs. Each signal has a flag, so a notify that arrives before the matching wait is kept and is
 * not lost. The static notify methods first check the master's state: if it has stopped, they call
 * DownloadUtil.RestartThread instead of signalling. notifyToProcessJobs releases the wait in
 * waitOnGetJobs, and notifyToPrepareJobs releases the wait in waitOnNoJobs.
 */
using BinaryDataManager.Misc;
using System;

namespace BinaryDataManager.BinaryUtil
{
    public class PollingUtility      
    {
        protected PollingMaster pollingMaster = new PollingMaster();
        
        /// <summary>
        /// The flags and lock objects are static and shared, but the lock objects are assigned only
        /// in the constructor, so they are null until getInstance has run once.
        /// </summary>
        private static bool wasNotifiedForNoJobs = false;
        private static object noJobs;
        private static object getJobs;
        private static bool wasNotifiedForGetJobs = false;

        private PollingUtility()
        {
            noJobs = new object();
            getJobs = new object();
        }

        private static PollingUtility puInstance_ = null;

        public static PollingUtility getInstance()
        {
            if (puInstance_ == null)
            {
                puInstance_ = new PollingUtility();
            }
            return puInstance_;
        }

        public static void notifyToProcessJobs()
        {
            BinaryLogger.getSharedInstance.LogDebug("BINARY [lordevel.sync.PollingUtility.notifyToProcessJobs] \tGot notified and invoking polling thread after inserting id in blob table");
            // If the thread has been suspended restart the thread
            if (!PollingUtility.getInstance().getPollingMaster().getThreadState())
            {
                BinaryLogger.getSharedInstance.LogDebug("BINARY [lordevel.sync.PollingUtility.notifyToProcessJobs] Current thread got suspended and restarting the thread");
                DownloadUtil.RestartThread();
                return;
            }
            PollingUtility.getInstance().notifyGetJobs();
        }

        public static void notifyToPrepareJobs()
        {
            BinaryLogger.getSharedInstance.LogDebug("BINARY [lordevel.sync.PollingUtility.notifyToPrepareJobs] \tGot notified and invoking polling thread after inserting id in blob table");
            // If the thread has been suspended restart the thread
            if (!PollingUtility.getInstance().getPollingMaster().getThreadState())
            {
                BinaryLogger.getSharedInstance.LogDebug("BINARY [lordevel.sync.PollingUtility.notifyToPrepareJobs] Current thread got suspended and restarting the thread");
                DownloadUtil.RestartThread();
                return;
            }
            PollingUtility.getInstance().notifyNoJobsObject();
        }

        public PollingMaster getPollingMaster()
        {
            return pollingMaster;
        }

        /// <summary>
        /// If a notify already set the flag, this returns at once; otherwise Monitor.Wait releases
        /// the lock until a Pulse arrives. The flag is cleared either way. Two notifies before one
        /// wait collapse into a single wake-up.
        /// </summary>
        public void waitOnNoJobs()
        {
            object value = noJobs;
            lock (value)
            {
                if (!wasNotifiedForNoJobs)
                {
                    System.Threading.Monitor.Wait(noJobs);
                }
                wasNotifiedForNoJobs = false;
               
            }
        }

        public void notifyNoJobsObject()
        {
            object value = noJobs;
            lock (value)
            {
                wasNotifiedForNoJobs = true;
                System.Threading.Monitor.Pulse(noJobs);
            }
        }

        /// <summary>
        /// Same handshake as waitOnNoJobs, except that an exception from Wait is logged. The flag
        /// is still cleared afterwards.
        /// </summary>
        public void waitOnGetJobs()
        {
            object value = getJobs;
            lock (value)
            {                
                if (!wasNotifiedForGetJobs)
                {
                    try
                    {
                        System.Threading.Monitor.Wait(getJobs);
                    }
                    catch (System.Exception e)
                    {
                        BinaryLogger.getSharedInstance.LogDebug("BINARY [lordevel.sync.PollingUtility.notifyOnDemandPollingThread] Exception occured while keeping thread in wait state" + e.Message);
                    }
                }
                wasNotifiedForGetJobs = false;            
            }
        }

       /// <summary>
       /// Pulse wakes at most one waiter; when nobody is waiting, the flag set here makes the next
       /// waitOnGetJobs return at once.
       /// </summary>
       public void notifyGetJobs()
        {
            lock (getJobs)
            {
                wasNotifiedForGetJobs = true;
                System.Threading.Monitor.Pulse(getJobs);
            }
        }
    }
}
