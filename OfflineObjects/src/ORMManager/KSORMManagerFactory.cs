/*
 * Maps a record action to the shared manager instance that handles it, so create, read, update and
 * delete are all dispatched through one call.
 */
using OfflineObjects.Constants;
using OfflineObjects.Exceptions;
using OfflineObjects.Logger;
using OfflineObjects.Utils;

namespace OfflineObjects.ORMManager
{
    internal static class KSORMManagerFactory
    {
        private static string TAG = typeof(KSORMManagerFactory).Name;
        /// <summary>
        /// Returns the same singleton for every call with the same action. Any action other than
        /// the four listed is logged and then raises InternalInvalidActionTypeSentToORMFactory.
        /// </summary>
        public static KSBaseORMManager GetORMManager(KSSDKObjectRecordAction actionType)
        {
            KSSyncLogger.Instance.LogTrace("GetORMManager: Start.");
            KSBaseORMManager ormManager = null;
            switch (actionType)
            {
                case KSSDKObjectRecordAction.create:
                    ormManager = KSCreateORMManager.Instance;
                    break;
                case KSSDKObjectRecordAction.read:
                    ormManager = KSReadORMManager.Instance;
                    break;
                case KSSDKObjectRecordAction.update:
                    ormManager = KSUpdateORMManager.Instance;
                    break;
                case KSSDKObjectRecordAction.delete:
                    ormManager = KSDeleteORMManager.Instance;
                    break;
                default:
                    var message = "Invalid action type is sent to ORMManagerFactory";
                    KSSyncLogger.Instance.LogError("getORMManager" + message);
                    throw new KSOfflineObjectsException(KSSyncErrorCodes.InternalInvalidActionTypeSentToORMFactory,
                        "OfflineObjectsError", "Invalid action type is sent to ORMManagerFactory");
            }

            return ormManager;
        }
   }
}
