/*
 * Runs the polling loop that drives binary jobs through registered JS callbacks. Each pass calls
 * the prepare-jobs callback if one is set, then blocks until PollingUtility signals getJobs, then
 * asks the get-jobs callback for jobs. A non-empty job table is handed to JobListener; otherwise
 * the loop blocks on the no-jobs signal before starting again. The loop ends only after running
 * becomes false, through terminate or an AggregateException.
 */
using BinaryDataManager.Misc;
using Framework;
using System;
using System.Linq;
using System.Threading.Tasks;


namespace BinaryDataManager.BinaryUtil
{
    public class PollingMaster
    {
      /// <summary>
      /// Volatile so that a call to terminate from another thread is seen at the next loop check. A
      /// thread blocked in a wait notices only after it is woken.
      /// </summary>
      private volatile bool running = true;   
        public Task poll;
        public void run()
        {
            while (running)
            {
                try
                {
                    IJSFunction callback = RegisteredCallbackUtility.getPrepareJobsCallbackHandler();
                    object[] arguments = new object[1];
                    if (callback != null)
                    {
                        callback.doExecuteClosure(arguments, false);
                    }

                    BinaryLogger.getSharedInstance.LogTrace("BINARY prepareJobs called and in await state");
                    PollingUtility.getInstance().waitOnGetJobs();
                    BinaryLogger.getSharedInstance.LogTrace("BINARY getJobs notified");
                    object[] jobs = RegisteredCallbackUtility.getGetJobsCallBackHandler().doExecuteClosure(arguments, false);
                    BinaryLogger.getSharedInstance.LogTrace("BINARY [lordevel.sync.PollingUtility.pollingMaster] Jobs from native js");
                    if (jobs != null)
                    {
                        // A LuaNil first element counts as an empty table. Any other value is cast
                        // to LuaTable, and only a length above zero dispatches the jobs.
                        if ((jobs[0] is LuaNil ? new LuaTable() : jobs[0] as LuaTable).getLength() > 0)
                        {
                            JobListener.listner(jobs);
                            BinaryLogger.getSharedInstance.LogInfo("BINARY Jobs recieved are empty so ignoring the jobs and in wait state");

                        }
                        else
                        {
                            PollingUtility.getInstance().waitOnNoJobs();
                        }
                    }
                    else
                    {

                        BinaryLogger.getSharedInstance.LogDebug("BINARY Jobs recieved are empty so ignoring the jobs and in wait state");
                        PollingUtility.getInstance().waitOnNoJobs();
                    }
                }
                catch (AggregateException e)
                {
                    BinaryLogger.getSharedInstance.LogError("BINARY [lordevel.sync.PollingUtility.pollingMaster] Exception occured while keeping thread in wait state" + e.Message);
                    this.running = false;
                }
                catch (System.Exception e)
                {
                    BinaryLogger.getSharedInstance.LogError("BINARY Exception while calling JS getNext job " + e.ToString());
                }
            }
        }

        public void terminate()
        {
            running = false;
        }

        public bool getThreadState()
        {
            return running;
        }

        /// <summary>
        /// Only sets the flag; it does not start run again.
        /// </summary>
        public void resetThreadState()
        {
            running = true;
        }
    }
}
