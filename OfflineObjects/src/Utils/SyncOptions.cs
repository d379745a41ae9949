/*
 * Holds upload and download query-parameter strings; the base AreOptionsValid always returns true.
 */
namespace OfflineObjects.Utils
{
    internal class SyncOptions
    {
        public string uploadRequestQueryParams { get; set; }

        public string downloadRequestQueryParams { get; set; }

        public virtual bool AreOptionsValid()
        {
            return true;
        }
    }
}
