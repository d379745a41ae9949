/*
 * Holds the single error-domain string that tags offline-objects errors.
 */
namespace OfflineObjects.Constants
{
    static class KSSyncErrorDomains
    {
        internal const string OfflineObjects = "OfflineObjectsError";
    }
}
