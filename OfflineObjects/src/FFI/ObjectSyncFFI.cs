/*
 * Exposes per-object sync operations to the JS runtime. Each public method builds a fresh
 * KSSDKObjectSync for the named object, converts Lua table arguments to dictionaries and JS
 * functions to callbacks through FFIUtils, then forwards to one KSSDKObjectSync method. No state
 * is shared between calls, and every method returns void, so results reach the script only through
 * the wrapped callbacks. An exception thrown while preparing or starting a call is caught and sent
 * as its ToString text to errorCallback, or logged when errorCallback is null.
 */
using System;
using System.Collections.Generic;
using Framework;
using OfflineObjects.SyncMFInterface;
using SDKCommons;
using OfflineObjects.Logger;

namespace OfflineObjects.FFI
{
    /// <summary>
    /// This is the sync objects interface to the JS runtimes.
    /// </summary>
    public class ObjectSyncFFI
    {
		/// <summary>
		/// Starts sync of one object and is the only method in this class that also takes and wraps
		/// a progress callback.
		/// </summary>
		public void SyncSDKObject(string sdkObjectName, Object syncOptions, IJSFunction successCallback, IJSFunction errorCallback, IJSFunction progressCallback)
		{
			try
			{
				KSSDKObjectSync syncObject = new KSSDKObjectSync(sdkObjectName);
				// The `as` cast yields null for anything that is not a LuaTable, so a non-table
				// argument reaches the converter as null rather than failing at the cast.
				Dictionary<string, object> syncOptionsDictionary = FFIUtils.ConvertLuaTableToDictionary(syncOptions as LuaTable);
				// errorCallback is handed to the wrapper here and is also the target of the catch
				// block below.
				KSSyncCallback callback = FFIUtils.CreateCallback(successCallback, errorCallback);
				KSSyncProgressCallback syncProgressCallback = FFIUtils.CreateSyncProgressCallback(progressCallback);
				syncObject.StartSync(syncOptionsDictionary, callback, syncProgressCallback);
			}
			catch (Exception e)
			{
				if (errorCallback != null)
				{
					// Only the exception's text crosses into the script; for a
					// KSOfflineObjectsException that text is the ErrorCode and root-cause form
					// from its ToString override.
					errorCallback.doExecuteClosure(new Object[1] { e.ToString() }, true);
				}
				else
				{
					// Without an error function the failure is only logged, so the script receives
					// no notification of it.
					KSSyncLogger.Instance.LogError("Error encountered in Sync : " + e.ToString());
				}
			}
		}

		/// <summary>
		/// The record and its options are converted separately and passed to Create as two
		/// dictionaries, record first.
		/// </summary>
		public void CreateSDKObjectRecord(string sdkObjectName, Object recordToBeCreated, Object createOptions, IJSFunction successCallback, IJSFunction errorCallback)
		{
			try
			{
				KSSDKObjectSync syncObject = new KSSDKObjectSync(sdkObjectName);
				Dictionary<string, object> recordToBeCreatedDictionary = FFIUtils.ConvertLuaTableToDictionary(recordToBeCreated as LuaTable);
				Dictionary<string, object> createOptionsDictionary = FFIUtils.ConvertLuaTableToDictionary(createOptions as LuaTable);
				KSSyncCallback callback = FFIUtils.CreateCallback(successCallback, errorCallback);
				syncObject.Create(recordToBeCreatedDictionary, createOptionsDictionary, callback);
			}
			catch (Exception e)
			{
				if (errorCallback != null)
				{
					errorCallback.doExecuteClosure(new Object[1] { e.ToString() }, true);
				}
				else
				{
					KSSyncLogger.Instance.LogError("Error encountered in CreateSDKObjectRecord : " + e);
				}
			}
		}

		/// <summary>
		/// Forwards to UpdateByPK, whereas UpdateSDKObject below forwards arguments of the same
		/// shape to Update; the two entry points differ only in that call and the logged name.
		/// </summary>
		public void UpdateSDKObjectRecord(string sdkObjectName, Object recordToBeUpdated, Object updateOptions, IJSFunction successCallback, IJSFunction errorCallback)
		{
			try
			{
				KSSDKObjectSync syncObject = new KSSDKObjectSync(sdkObjectName);
				Dictionary<string, object> recordToBeUpdatedDictionary = FFIUtils.ConvertLuaTableToDictionary(recordToBeUpdated as LuaTable);
				Dictionary<string, object> updateOptionsDictionary = FFIUtils.ConvertLuaTableToDictionary(updateOptions as LuaTable);
				KSSyncCallback callback = FFIUtils.CreateCallback(successCallback, errorCallback);
				syncObject.UpdateByPK(recordToBeUpdatedDictionary, updateOptionsDictionary, callback);
			}
			catch (Exception e)
			{
				if (errorCallback != null)
				{
					errorCallback.doExecuteClosure(new Object[1] { e.ToString() }, true);
				}
				else
				{
					KSSyncLogger.Instance.LogError("Error encountered in UpdateSDKObjectRecord : " + e);
				}
			}
		}

		/// <summary>
		/// Same conversion as UpdateSDKObjectRecord, routed to Update instead of UpdateByPK.
		/// </summary>
		public void UpdateSDKObject(string sdkObjectName, Object recordToBeUpdated, Object updateOptions, IJSFunction successCallback, IJSFunction errorCallback)
		{
			try
			{
				KSSDKObjectSync syncObject = new KSSDKObjectSync(sdkObjectName);
				Dictionary<string, object> recordToBeUpdatedDictionary = FFIUtils.ConvertLuaTableToDictionary(recordToBeUpdated as LuaTable);
				Dictionary<string, object> updateOptionsDictionary = FFIUtils.ConvertLuaTableToDictionary(updateOptions as LuaTable);
				KSSyncCallback callback = FFIUtils.CreateCallback(successCallback, errorCallback);
				syncObject.Update(recordToBeUpdatedDictionary, updateOptionsDictionary, callback);
			}
			catch (Exception e)
			{
				if (errorCallback != null)
				{
					errorCallback.doExecuteClosure(new Object[1] { e.ToString() }, true);
				}
				else
				{
					KSSyncLogger.Instance.LogError("Error encountered in UpdateSDKObject : " + e);
				}
			}
		}

		/// <summary>
		/// Takes a single options table and no record; since the method returns nothing, any read
		/// result can only come back through the callback.
		/// </summary>
		public void ReadSDKObjectRecord(string sdkObjectName, Object readOptions, IJSFunction successCallback, IJSFunction errorCallback)
		{
			try
			{
				KSSDKObjectSync syncObject = new KSSDKObjectSync(sdkObjectName);
				Dictionary<string, object> readOptionsDictionary = FFIUtils.ConvertLuaTableToDictionary(readOptions  as LuaTable);
				KSSyncCallback callback = FFIUtils.CreateCallback(successCallback, errorCallback);
				syncObject.Get(readOptionsDictionary, callback);
			}
			catch (Exception e)
			{
				if (errorCallback != null)
				{
					errorCallback.doExecuteClosure(new Object[1] { e.ToString() }, true);
				}
				else
				{
					KSSyncLogger.Instance.LogError("Error encountered in ReadSDKObjectRecord : " + e);
				}
			}
		}

		/// <summary>
		/// Forwards the options table alone to DeleteByPK; DeleteSDKObject further down sends the
		/// same kind of table to Delete instead.
		/// </summary>
		public void DeleteSDKObjectRecord(string sdkObjectName, Object deletionOptions, IJSFunction successCallback, IJSFunction errorCallback)
		{
			try
			{
				KSSDKObjectSync syncObject = new KSSDKObjectSync(sdkObjectName);
				Dictionary<string, object> deletionOptionsDictionary = FFIUtils.ConvertLuaTableToDictionary(deletionOptions as LuaTable);
				KSSyncCallback callback = FFIUtils.CreateCallback(successCallback, errorCallback);
				syncObject.DeleteByPK(deletionOptionsDictionary, callback);
			}
			catch (Exception e)
			{
				if (errorCallback != null)
				{
					errorCallback.doExecuteClosure(new Object[1] { e.ToString() }, true);
				}
				else
				{
					KSSyncLogger.Instance.LogError("Error encountered in DeleteSDKObjectRecord : " + e);
				}
			}
		}

		/// <summary>
		/// The Lua table is converted like any other options map and passed to Rollback as the
		/// primary-key-to-value map.
		/// </summary>
		public void RollbackSDKObject(string sdkObjectName, Object primaryKeyValueMap, IJSFunction successCallback, IJSFunction errorCallback)
		{
			try
			{
				KSSDKObjectSync syncObject = new KSSDKObjectSync(sdkObjectName);
				Dictionary<string, object> primaryKeyValueDictionary = FFIUtils.ConvertLuaTableToDictionary(primaryKeyValueMap as LuaTable);
				KSSyncCallback callback = FFIUtils.CreateCallback(successCallback, errorCallback);
				syncObject.Rollback(primaryKeyValueDictionary, callback);
			}
			catch (Exception e)
			{
				if (errorCallback != null)
				{
					errorCallback.doExecuteClosure(new Object[1] { e.ToString() }, true);
				}
				else
				{
					KSSyncLogger.Instance.LogError("Error encountered in RollbackSDKObject : " + e);
				}
			}
		}

		/// <summary>
		/// MarkForUpload receives only the converted options and the callback.
		/// </summary>
		public void MarkForUploadSDKObject(string sdkObjectName, Object markForUploadOptions, IJSFunction successCallback, IJSFunction errorCallback)
		{
			try
			{
				KSSDKObjectSync syncObject = new KSSDKObjectSync(sdkObjectName);
				Dictionary<string, object> markForUploadOptionsDictionary = FFIUtils.ConvertLuaTableToDictionary(markForUploadOptions as LuaTable);
				KSSyncCallback callback = FFIUtils.CreateCallback(successCallback, errorCallback);
				syncObject.MarkForUpload(markForUploadOptionsDictionary, callback);
			}
			catch (Exception e)
			{
				if (errorCallback != null)
				{
					errorCallback.doExecuteClosure(new Object[1] { e.ToString() }, true);
				}
				else
				{
					KSSyncLogger.Instance.LogError("Error encountered in MarkForUploadSDKObject : " + e);
				}
			}
		}

		/// <summary>
		/// Takes no options table, so the only input to GetUploadDeferredRecordKeys is the object
		/// name given to the KSSDKObjectSync constructor.
		/// </summary>
		public void GetSDKObjectUploadDeferredRecordKeys(string sdkObjectName, IJSFunction successCallback, IJSFunction errorCallback)
		{
			try
			{
				KSSDKObjectSync syncObject = new KSSDKObjectSync(sdkObjectName);
				KSSyncCallback callback = FFIUtils.CreateCallback(successCallback, errorCallback);
				syncObject.GetUploadDeferredRecordKeys(callback);
			}
			catch (Exception e)
			{
				if (errorCallback != null)
				{
					errorCallback.doExecuteClosure(new Object[1] { e.ToString() }, true);
				}
				else
				{
					KSSyncLogger.Instance.LogError("Error encountered in GetSDKObjectUploadDeferredRecordKeys : " + e);
				}
			}
		}

		/// <summary>
		/// Reuses the sync options shape and forwards it to GetPendingRecordsForUpload.
		/// </summary>
		public void GetPendingRecordsForUpload(string sdkObjectName, Object syncOptions, IJSFunction successCallback, IJSFunction errorCallback)
		{
			try
			{
				KSSDKObjectSync syncObject = new KSSDKObjectSync(sdkObjectName);
				Dictionary<string, object> syncOptionsDictionary = FFIUtils.ConvertLuaTableToDictionary(syncOptions as LuaTable);
				KSSyncCallback callback = FFIUtils.CreateCallback(successCallback, errorCallback);
				syncObject.GetPendingRecordsForUpload(syncOptionsDictionary, callback);
			}
			catch (Exception e)
			{
				if (errorCallback != null)
				{
					errorCallback.doExecuteClosure(new Object[1] { e.ToString() }, true);
				}
				else
				{
					KSSyncLogger.Instance.LogError("Error encountered in GetPendingRecordsForUpload : " + e);
				}
			}
		}

		/// <summary>
		/// Forwards to Delete, the counterpart of the DeleteByPK call used by
		/// DeleteSDKObjectRecord.
		/// </summary>
		public void DeleteSDKObject(string sdkObjectName, Object deletionOptions, IJSFunction successCallback, IJSFunction errorCallback)
		{
			try
			{
				KSSDKObjectSync syncObject = new KSSDKObjectSync(sdkObjectName);
				Dictionary<string, object> deletionOptionsDictionary = FFIUtils.ConvertLuaTableToDictionary(deletionOptions as LuaTable);
				KSSyncCallback callback = FFIUtils.CreateCallback(successCallback, errorCallback);
				syncObject.Delete(deletionOptionsDictionary, callback);
			}
			catch (Exception e)
			{
				if (errorCallback != null)
				{
					errorCallback.doExecuteClosure(new Object[1] { e.ToString() }, true);
				}
				else
				{
					KSSyncLogger.Instance.LogError("Error encountered in DeleteSDKObjectRecord : " + e);
				}
			}
		}
		public void CancelSyncSDKObject(string sdkObjectName, Object syncOptions, IJSFunction successCallback, IJSFunction errorCallback)
		{
			try
			{
				// Cancelling goes through a new KSSDKObjectSync instance rather than one held from
				// an earlier SyncSDKObject call, since this class keeps no instances between
				// calls.
				KSSDKObjectSync syncObject = new KSSDKObjectSync(sdkObjectName);
				KSSyncCallback callback = FFIUtils.CreateCallback(successCallback, errorCallback);
				syncObject.CancelSync(callback);
			}
			catch (Exception e)
			{
				if (errorCallback != null)
				{
					errorCallback.doExecuteClosure(new Object[1] { e.ToString() }, true);
				}
				else
				{
					KSSyncLogger.Instance.LogError("Error encountered in Sync : " + e.ToString());
				}
			}
		}

		/// <summary>
		/// Forwards to ClearData; when no errorCallback is given, the object name is embedded in
		/// the logged message.
		/// </summary>
		public void ClearOfflineDataOfSDKObject(string sdkObjectName,Object syncOptions, IJSFunction successCallback, IJSFunction errorCallback)
		{
			try
			{
				KSSDKObjectSync syncObject = new KSSDKObjectSync(sdkObjectName);
				Dictionary<string, object> syncOptionsDictionary = FFIUtils.ConvertLuaTableToDictionary(syncOptions as LuaTable);
				KSSyncCallback callback = FFIUtils.CreateCallback(successCallback, errorCallback);
				syncObject.ClearData(syncOptionsDictionary, callback);
			}
			catch (Exception e)
			{
				if (errorCallback != null)
				{
					errorCallback.doExecuteClosure(new Object[1] { e.ToString() }, true);
				}
				else
				{
					KSSyncLogger.Instance.LogError("Error encountered in clear data for object" + sdkObjectName + " : " + e.ToString());
				}
			}
		}

	}

}
