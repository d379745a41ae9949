/*
 * Starts, restarts or wakes one background task that runs the polling master's run loop. pMaster
 * and currentTask are static, so each call sees the task left by the previous call. With no task,
 * a new one starts. A finished task is replaced after the master is reset. A live task is only
 * signalled through PollingUtility. BinaryThreadInit registers the four script callbacks first;
 * init runs the same start logic without them; RestartThread replaces the task unconditionally.
 */
using System.Net.NetworkInformation;
using Framework;
using BinaryDataManager.Misc;
using System.Threading.Tasks;


namespace BinaryDataManager.BinaryUtil
{
    public class DownloadUtil
    {
        /// <summary>
        /// The polling master is fetched again on every init call, but a new task is started only
        /// when none exists or the previous one has finished (completed, faulted or cancelled).
        /// </summary>
        static PollingMaster pMaster;
        static Task currentTask;
        /// <summary>
        /// The success and error handlers stored here are the ones that CreatePostRequest and
        /// ExtractData call for each job, so they are set before any task can start.
        /// </summary>
        public static void BinaryThreadInit(IJSFunction prepareJobs, IJSFunction getPreparedJobs, IJSFunction succCallback, IJSFunction errCallback)
        {
            RegisteredCallbackUtility.setPrepareJobsCallbackHandler(prepareJobs);
            RegisteredCallbackUtility.setGetJobsCallBackHandler(getPreparedJobs);
            RegisteredCallbackUtility.setUniversalSucessCallbackHandler(succCallback);
            RegisteredCallbackUtility.setUniversalErrorCallbackHandler(errCallback);
            pMaster = PollingUtility.getInstance().getPollingMaster();
            if (currentTask == null)
            {
                BinaryLogger.getSharedInstance.LogTrace("BINARY [lordevel.sync.pollingThread.binaryThreadInit] Polling Master thread started");
                // The lambda reads the static pMaster when the task runs. The Task reference is
                // kept so a later call can test IsCompleted.
                currentTask = new Task(() => pMaster.run());
                currentTask.Start();
            }
            else
            {
                // A finished task (completed, faulted or cancelled) is replaced; a live task falls
                // through to the notify branch.
                if (currentTask.IsCompleted)
                {
                    BinaryLogger.getSharedInstance.LogTrace("BINARY");
                    pMaster.resetThreadState();
                    currentTask = null;
                    currentTask = new Task(() => pMaster.run());
                    currentTask.Start();
                }
                else
                {
                    BinaryLogger.getSharedInstance.LogTrace("BINARY [lordevel.sync.pollingThread.binaryThreadInit] pollingMaster already initiated but notified the thread if thread is sleep/wait state");
                    // While a task is alive, a repeated call signals it instead of starting a
                    // second task alongside it.
                    PollingUtility.getInstance().notifyNoJobsObject();
                }
            }
        }

        /// <summary>
        /// Relies on callbacks registered by an earlier BinaryThreadInit and leaves them unchanged.
        /// </summary>
        public static void init()
        {
            pMaster = PollingUtility.getInstance().getPollingMaster();
            if (currentTask == null)
            {
                BinaryLogger.getSharedInstance.LogTrace("BINARY [lordevel.sync.pollingThread.binaryThreadInit] Polling Master thread started");
                currentTask = new Task(() => pMaster.run());
                currentTask.Start();
            }
            else
            {
                if (currentTask.IsCompleted)
                {
                    BinaryLogger.getSharedInstance.LogTrace("BINARY");
                    pMaster.resetThreadState();
                    currentTask = null;
                    currentTask = new Task(() => pMaster.run());
                    currentTask.Start();
                }
                else
                {
                    BinaryLogger.getSharedInstance.LogTrace("BINARY [lordevel.sync.pollingThread.binaryThreadInit] pollingMaster already initiated but notified the thread if thread is sleep/wait state");
                    PollingUtility.getInstance().notifyNoJobsObject();
                }
            }
        }
        /// <summary>
        /// Unlike init, this does not check the current task's state, so a still-running task is
        /// not stopped; only its reference is dropped. pMaster must already have been set by init
        /// or BinaryThreadInit, or resetThreadState throws NullReferenceException.
        /// </summary>
        public static void RestartThread()
        {
            BinaryLogger.getSharedInstance.LogTrace("BINARY thread got terminated and starting the thread again");
            pMaster.resetThreadState();
            currentTask = null;
            currentTask = new Task(() => pMaster.run());
            currentTask.Start();
        }
        RegisteredCallbackUtility callback = RegisteredCallbackUtility.callBackUtility_;
    }
}
