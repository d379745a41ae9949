/*
 * Collects the fixed texts the object service logs. Most end in a space or ": " so that a name or
 * detail can be appended. GetAllObjectsLog, KSSDKObjectServiceInitialization and
 * PopulateObjectNames end without one and read complete on their own.
 */
namespace OfflineObjects.Constants
{
    /// <summary>
    /// Log texts of the object service; each is followed by a name or a detail at the call site.
    /// </summary>
    static class KSSdkLogMessages
    {
        internal const string SettingFilterMessage = "Setting filter ";
        internal const string SettingBatchSize = "Setting batch size ";
        internal const string CreateDownloadRequestObjectService = "Creating download request for object service ";
        internal const string ErrorInBuildingDownloadRequest = "Error in building download request ";
        internal const string ErrorInFetchingDeltacontext = "Error in fetching delta context ";
        internal const string DeltacontextPersistedLog = "Delta context persisted for object service ";
        internal const string RollbackOSPreparedStatement = "Building rollback prepared statements for object service ";
        internal const string BuildRollBackPsFailed = "Building rollback prepared statements failed for ";
        /// <summary>
        /// Leading and trailing spaces let it sit between two parts: BuildRollBackPsFailed +
        /// "orders" + FailedWithError + "timeout" reads "Building rollback prepared statements
        /// failed for orders with error timeout".
        /// </summary>
        internal const string FailedWithError = " with error ";
        internal const string GetAllObjectsLog = "Getting all objects of the object service";
        internal const string SDKObjectServiceGetObjectByNameLog = "Getting object service by name ";
        internal const string KSSDKObjectServiceInitialization = "Initializing object service";
        internal const string PopulateObjectNames = "Populating object names of the object service";
        /// <summary>
        /// Ends in ": " so a list of names can follow.
        /// </summary>
        internal const string SDKObjectNamesPopulated = "Object names populated: ";
        internal const string ClearDataOSPreparedStatement = "Building clear data prepared statements for object service ";
    }
}
