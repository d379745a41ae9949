namespace OfflineObjects.SyncMFInterface
{
    public class KSSyncCallback
    {
        public event SuccessEventHandler Success;
        public event FailureEventHandler Failure;

        public delegate void SuccessEventHandler(object obj);
        public delegate void FailureEventHandler(object e);

        internal void OnSuccess(object obj)
        {
            // Raises Success; with no subscriber the event is null and nothing is raised.
            this.Success?.Invoke(obj);
        }

        internal void OnFailure(object e)
        {
            this.Failure?.Invoke(e);
        }
    }
}
namespace OfflineObjects.SyncMFInterface
{
    public class KSSyncProgressCallback
    {
        public event SyncProgressEventHandler SyncProgress;

        public delegate void SyncProgressEventHandler(object obj);

        internal void OnProgress(object obj)
        {
            // With no SyncProgress subscriber the event is null and nothing is raised.
            this.SyncProgress?.Invoke(obj);
        }
    }
}
