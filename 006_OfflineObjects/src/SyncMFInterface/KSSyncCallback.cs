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
            // Raises Success directly; with no subscriber the event is null and this throws
            // NullReferenceException.
            this.Success(obj);
        }

        internal void OnFailure(object e)
        {
            this.Failure(e);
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
            // With no SyncProgress subscriber the event is null and this call throws.
            this.SyncProgress(obj);
        }
    }
}
