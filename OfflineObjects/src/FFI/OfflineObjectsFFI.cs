/*
 * Offers application-wide sync entry points to the Lua interpreter as static methods. Token,
 * reporting parameters and cookies are passed straight to KSApplicationSync or CookieManager. The
 * setup, drop, reset, rollback, query and sync methods convert Lua tables to dictionaries and JS
 * functions to callbacks with FFIUtils, then forward to the matching KSApplicationSync method. The
 * class holds no fields, and in the methods with a try block an exception goes to the error
 * callback as text, or to the log when none is supplied.
 */
using System;
using System.Collections.Generic;
using OfflineObjects.SyncMFInterface;
using Newtonsoft.Json;
using OfflineObjects.Logger;
using Framework;
using SDKCommons.Network;

namespace OfflineObjects.FFI
{
    /// <summary>
    /// Offline Obejcts FFI object which is then published by the Lua Interpreter.
    /// </summary>
    public static class OfflineObjectsFFI
    {
		/// <summary>
		/// Calling ToString on a string returns the same value, so a null token throws
		/// NullReferenceException here; with no try block, that exception reaches the caller.
		/// </summary>
		public static void SetToken(string token) {
			KSApplicationSync.SetToken(token.ToString());
		}

		public static void SetReportingParams(string reportingParams)
		{
			KSApplicationSync.SetReportingParams(reportingParams);
		}

		/// <summary>
		/// Stores the raw cookie text under fabricUrl through CookieManager; nothing is parsed at
		/// this layer.
		/// </summary>
		public static void SetCookie(string fabricUrl, string rawCookie)
		{
			CookieManager.AddCookie(fabricUrl, rawCookie);
		}

		/// <summary>
		/// Setup the sync database to track the Objects/Services provided in the object servicelist passed.
		/// </summary>
		public static void SyncSetup(Object objectServicesList, Object options, IJSFunction successCallback, IJSFunction errorCallback)
        {
			try
			{
				// The services list becomes a two-level map in which each outer key maps to a
				// string-to-string dictionary, the shape KSApplicationSync.SyncSetup takes.
				Dictionary<string, Dictionary<string, string>> objectServicesMap = FFIUtils.ConvertToDictionaryOfStringAndDictionary(objectServicesList as LuaTable);
				Dictionary<string, Object> syncOptions = FFIUtils.ConvertLuaTableToDictionary(options as LuaTable);
				KSSyncCallback callback = FFIUtils.CreateCallback(successCallback, errorCallback);
				KSApplicationSync.SyncSetup(objectServicesMap, syncOptions, callback);
			}
			catch(Exception e)
			{
				if (errorCallback != null)
				{
					errorCallback.doExecuteClosure(new Object[1] { e.ToString() }, true);
				}
				else
				{
					KSSyncLogger.Instance.LogError("Error encountered in SyncSetup : " + e);
				}
			}
		}

		/// <summary>
		/// Destroy all offline data of the objects tracked by sync.
		/// </summary>
		public static void SyncDrop(Object options, IJSFunction successCallback, IJSFunction errorCallback)
        {
			try
			{
				Dictionary<string, Object> syncOptions = FFIUtils.ConvertLuaTableToDictionary(options as LuaTable);
				KSSyncCallback callback = FFIUtils.CreateCallback(successCallback, errorCallback);
				KSApplicationSync.Drop(syncOptions, callback);
			}
			catch (Exception e)
			{
				if (errorCallback != null)
				{
					errorCallback.doExecuteClosure(new Object[1] { e.ToString() }, true);
				}
				else
				{
					KSSyncLogger.Instance.LogError("Error encountered in SyncDrop : " + e);
				}
			}
		}

		/// <summary>
		/// Delete objects offline data and setup the sync database to track the Objects/Services provided in the object servicelist passed.
		/// </summary>
		public static void SyncReset(Object objectServicesList, Object options, IJSFunction successCallback, IJSFunction errorCallback)
        {
			try
			{
				// Uses the same two-level conversion as SyncSetup, so both accept the same list
				// shape; only the forwarding target, Reset, differs.
				Dictionary<string, Dictionary<string, string>> objectServicesMap = FFIUtils.ConvertToDictionaryOfStringAndDictionary(objectServicesList as LuaTable);
				Dictionary<string, Object> syncOptions = FFIUtils.ConvertLuaTableToDictionary(options as LuaTable);
				KSSyncCallback callback = FFIUtils.CreateCallback(successCallback, errorCallback);
				KSApplicationSync.Reset(objectServicesMap, syncOptions, callback);
			}
			catch (Exception e)
			{
				if (errorCallback != null)
				{
					errorCallback.doExecuteClosure(new Object[1] { e.ToString() }, true);
				}
				else
				{
					KSSyncLogger.Instance.LogError("Error encountered in SyncReset : " + e);
				}
			}
		}

		/// <summary>
		/// Rollback local changes performed on objects.
		/// </summary>
		public static void SyncRollback(IJSFunction successCallback, IJSFunction errorCallback)
        {
			try
			{
				// Rollback takes no options, only the wrapped callbacks.
				KSSyncCallback callback = FFIUtils.CreateCallback(successCallback, errorCallback);
				KSApplicationSync.Rollback(callback);
			}
			catch (Exception e)
			{
				if (errorCallback != null)
				{
					errorCallback.doExecuteClosure(new Object[1] { e.ToString() }, true);
				}
				else
				{
					KSSyncLogger.Instance.LogError("Error encountered in SyncRollback : " + e);
				}
			}
		}

		/// <summary>
		/// Takes a select query string as input and executes it, passing the result to the callback.
		/// </summary>
		public static void ExecuteSelectQuery(string query, IJSFunction successCallback, IJSFunction errorCallback)
        {
			try
			{
				KSSyncCallback callback = FFIUtils.CreateCallback(successCallback, errorCallback);
				// The query text is forwarded unchanged, with no parsing or parameter binding at
				// this layer.
				KSApplicationSync.ExecuteSelectQuery(query, callback);
			}
			catch (Exception e)
			{
				if (errorCallback != null)
				{
					errorCallback.doExecuteClosure(new Object[1] { e.ToString() }, true);
				}
				else
				{
					KSSyncLogger.Instance.LogError("Error encountered in ExecuteSelectQuery : " + e);
				}
			}
		}

		/// <summary>
		/// Perform data sync.
		/// </summary>
		public static void StartSync(Object options, IJSFunction successCallback, IJSFunction errorCalback, IJSFunction lordevelSyncProgressCallback)
		{
			// Traced before anything else, so the log records the call even if preparation fails.
			KSSyncLogger.Instance.LogTrace("Application sync called");
			// Both callbacks are built before the try block, so an exception from FFIUtils here is
			// not routed to errorCalback and propagates to the caller instead.
			KSSyncCallback callback = FFIUtils.CreateCallback(successCallback, errorCalback);
			KSSyncProgressCallback progressCallback = FFIUtils.CreateSyncProgressCallback(lordevelSyncProgressCallback);
			try
			{
				Dictionary<string, object> syncOptions = FFIUtils.ConvertLuaTableToDictionary(options as LuaTable);
				KSApplicationSync.StartSync(syncOptions, callback, progressCallback);
			}
			catch (Exception e)
			{
				if (errorCalback != null)
				{
					errorCalback.doExecuteClosure(new Object[1] { e.ToString() }, true);
				}
				else
				{
					KSSyncLogger.Instance.LogError("Error encountered in StartSync : " + e);
				}
			}
		}
	}
}
