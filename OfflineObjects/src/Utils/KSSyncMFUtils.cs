/*
 * Holds the reporting parameters and claims token that KSSyncNetworkUtils puts into its request
 * headers. It also hands results to a sync callback, and when the callback is null it logs a
 * missing-callback message instead.
 */
using OfflineObjects.SyncMFInterface;

namespace OfflineObjects.Utils
{
    internal class KSSyncMFUtils
    {
        internal static string ReportingParams { get; set; }

        internal static string ClaimsToken { get; set; }

        /// <summary>
        /// The private constructor keeps this static holder from being instantiated.
        /// </summary>
        private KSSyncMFUtils() { }

        internal static void InvokeSuccessCallback(KSSyncCallback syncCallback, object result, string tag, string errorMessage)
        {
            if (syncCallback != null)
            {
                syncCallback.OnSuccess(result);
            }
            else
            {
                KSCommonUtils.PrintMissingCallbackMsg(errorMessage, tag);
            }
        }

        internal static void InvokeFailureCallback(KSSyncCallback syncCallback, object error, string tag, string errorMessage)
        {
            if (syncCallback != null)
            {
                syncCallback.OnFailure(error);
            }
            else
            {
                KSCommonUtils.PrintMissingCallbackMsg(errorMessage, tag);
            }
        }
    }
}
