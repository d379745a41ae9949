/*
 * Runs one job on the shared client. The job's timeout is applied first (zero or negative keeps
 * the previous one), then CreatePostRequest builds, sends and reports the request synchronously.
 */
using BinaryDataManager.Misc;
using BinaryDataManager.Util;
namespace BinaryDataManager.BinaryUtil
{
    class JobManager
    {
        internal static void processJob(global::BinaryUtil.Job onDemandJob)
        {
            BinaryLogger.getSharedInstance.LogTrace("BINARY [lordevel.sync.pollingThread.JobManager]  processing Job : Blob id :" + onDemandJob.getBlobid());
            BinaryAsyncHttpClient client = BinaryAsyncHttpClient.getInstance();

            client.SetNetworkTimeout(onDemandJob.getNetworkTimeout());
            client.CreatePostRequest(onDemandJob);
        }
    }

}
