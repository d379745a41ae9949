/*
 * Gives script code sync, rollback, clear and cancel operations on a named object service. Each
 * method creates a KSSDKObjectServiceSync for the name, converts a LuaTable of options to a
 * dictionary where one is taken, wraps the script functions with FFIUtils callbacks and starts the
 * operation. Outcomes reported later go through those callbacks, with error dictionaries reshaped
 * to code and message. An exception thrown while setting up or starting reaches errorCallback only
 * as its ToString text, or is logged when no error function is given.
 */
using System;
using Framework;
using OfflineObjects.Exceptions;
using OfflineObjects.Logger;
using OfflineObjects.SyncMFInterface;

namespace OfflineObjects.FFI
{
    public class ObjectServiceSyncFFI
    {
        /// <summary>
        /// A syncOptions value that is not a LuaTable, including null, becomes a null dictionary
        /// through the as cast and the converter's null check.
        /// </summary>
        public void SyncSDKObjectService(string sdkObjectServiceName, object syncOptions, IJSFunction successCallback, IJSFunction errorCallback, IJSFunction progressCallback)
        {
            try
            {
                KSSDKObjectServiceSync info = new KSSDKObjectServiceSync(sdkObjectServiceName);
                var nativeSyncOptions = FFIUtils.ConvertLuaTableToDictionary(syncOptions as LuaTable);
                var callback = FFIUtils.CreateCallback(successCallback, errorCallback);
                // The progress callback is built even when progressCallback is null, so progress
                // events then fall back to info logging.
                var progressCall = FFIUtils.CreateSyncProgressCallback(progressCallback);

                info.StartSync(nativeSyncOptions, callback, progressCall);
            }
            catch (Exception ex)
            {
                // Errors caught here bypass ReformErrorResponse, so the script gets a plain string
                // instead of the code and message table that the Failure path delivers.
                if (errorCallback != null)
                {
                    errorCallback.doExecuteClosure(new object[] { ex.ToString() }, true);
                }
                else
                {
                    KSSyncLogger.Instance.LogError("Error encountered in Object Service " + sdkObjectServiceName + " Sync : " + ex.ToString());
                }
            }
        }

        /// <summary>
        /// Rollback takes no options; only the service name and the result callbacks are used.
        /// </summary>
        public void RollbackSDKObjectService(string sdkObjectServiceName, IJSFunction successCallback, IJSFunction errorCallback)
        {
            try
            {
                KSSDKObjectServiceSync info = new KSSDKObjectServiceSync(sdkObjectServiceName);
                var callback = FFIUtils.CreateCallback(successCallback, errorCallback);

                info.Rollback(callback);
            }
            catch (Exception ex)
            {
                if (errorCallback != null)
                {
                    errorCallback.doExecuteClosure(new object[] { ex.ToString() }, true);
                }
                else
                {
                    KSSyncLogger.Instance.LogError("Error encountered in rollback for Object Service " + sdkObjectServiceName + " : " + ex.ToString());
                }
            }
        }

        /// <summary>
        /// Same flow as SyncSDKObjectService without progress reporting; the converted options go
        /// to ClearData.
        /// </summary>
        public void ClearOfflineDataOfSDKObjectService(string sdkObjectServiceName, object syncOptions, IJSFunction successCallback, IJSFunction errorCallback)
        {
            try
            {
                KSSDKObjectServiceSync info = new KSSDKObjectServiceSync(sdkObjectServiceName);
                var nativeSyncOptions = FFIUtils.ConvertLuaTableToDictionary(syncOptions as LuaTable);
                var callback = FFIUtils.CreateCallback(successCallback, errorCallback);

                info.ClearData(nativeSyncOptions, callback);
            }
            catch (Exception ex)
            {
                if (errorCallback != null)
                {
                    errorCallback.doExecuteClosure(new object[] { ex.ToString() }, true);
                }
                else
                {
                    KSSyncLogger.Instance.LogError("Error encountered in ClearData for Object Service " + sdkObjectServiceName + " : " + ex.ToString());
                }
            }
        }

        public void CancelSyncSDKObjectService(string sdkObjectServiceName, object syncOptions, IJSFunction successCallback, IJSFunction errorCallback)
        {
            try
            {
                KSSDKObjectServiceSync info = new KSSDKObjectServiceSync(sdkObjectServiceName);
                var nativeSyncOptions = FFIUtils.ConvertLuaTableToDictionary(syncOptions as LuaTable);
                var callback = FFIUtils.CreateCallback(successCallback, errorCallback);

                info.CancelSync(callback);
            }
            catch (Exception ex)
            {
                if (errorCallback != null)
                {
                    errorCallback.doExecuteClosure(new object[] { ex.ToString() }, true);
                }
                else
                {
                    KSSyncLogger.Instance.LogError("Error encountered in CancelSync for Object Service " + sdkObjectServiceName + " : " + ex.ToString());
                }
            }
        }
    }
}
