/*
 * Turns download responses into KSSDKObject instances holding update or delete records. Both
 * GetSDKObjectsListFromDownloadResponse overloads feed records into ParseRecordDataInObject, which
 * builds one record per JSON entry and recurses into child arrays named by the object's child
 * relationships. Objects are kept in one dictionary keyed by name and errors in one list, both
 * living as long as the parser, so a second call also returns objects from earlier calls. Failed
 * objects add formatted sync errors instead of records.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using OfflineObjects.Exceptions;
using OfflineObjects.GenericObject;
using OfflineObjects.Constants;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using OfflineObjects.RequestResponseMetadata;
using OfflineObjects.Utils;
using System.Linq;
using OfflineObjects.Logger;
using SDKCommons.CommonUtility;

namespace OfflineObjects.RequestResponseParsers
{
	internal class KSDownloadResponseParser
	{
		/// <summary>
		/// Shared across calls and recursion; each object name maps to a single KSSDKObject that
		/// collects records from every parent.
		/// </summary>
		internal Dictionary<string, KSSDKObject> SdkObjectDictionaryFromDownloadResponse = new Dictionary<string, KSSDKObject>();
		/// <summary>
		/// Formatted sync errors, one batch per failed object, appended and not cleared by this
		/// class.
		/// </summary>
		internal List<Dictionary<string, object>> ErrorMessages = new List<Dictionary<string, object>>();

		internal List<KSSDKObject> GetSDKObjectsListFromDownloadResponse(KSObjectServiceDownloadResponse objectServiceDownloadResponse, string objectServiecName)
		{
			List<KSObjectsInOSDownloadResponse> objectsInOSDownloadResponse = objectServiceDownloadResponse.Objects;
			if (objectsInOSDownloadResponse != null)
			{
				foreach (KSObjectsInOSDownloadResponse objectInOSDownloadResponse in objectsInOSDownloadResponse)
				{
					string objectName = objectInOSDownloadResponse.Name;
					int opStatus = objectInOSDownloadResponse.OpStatus;

					// Each object's own opstatus decides its path: success with records parses
					// them, success without records only logs, and any other status records its
					// error message against the object service and object name.
					if (opStatus == KSNetworkConstants.OpstatusSuccess)
					{
						if (objectInOSDownloadResponse.Records != null && objectInOSDownloadResponse.Records.Count > 0)
						{
							ParseRecordDataInObject(objectInOSDownloadResponse.Records, objectName);
						}
						else
						{
							KSSyncLogger.Instance.LogInfo("Download of object service is successful, with no records in the response for the object: " + objectName);
						}
					}
					else
					{
						KSSyncLogger.Instance.LogWarning("Error downloading object: " + objectName + " during object service download, error: " + objectInOSDownloadResponse.ErrorMessage);
						ErrorMessages.AddRange(KSSyncErrorsUtils.FormatSyncErrors(objectServiecName, new List<string>() { objectInOSDownloadResponse.ErrorMessage }, null, opStatus, objectName));
					}
				}
			}
			else {
				KSSyncLogger.Instance.LogInfo("Download of object service is successful, but objects key was not found in the response for the object service : " + objectServiecName);
			}
			if (!SdkObjectDictionaryFromDownloadResponse.IsNonEmptyDictionary()){
				return new List<KSSDKObject>();
			}
			return SdkObjectDictionaryFromDownloadResponse.Values.ToList();
		}

		private void ParseRecordDataInObject(List<JObject> records, string objectName)
		{
			// A null or empty list skips parsing and only logs.
			if (records?.Count > 0)
			{
				// The object and its column names come from the object metadata, so only the
				// attributes it declares are copied from each record.
				KSSDKObject sdkObject = GetSDKObjectByObjectName(objectName);
				string[] childObjectNames = GetChildObjectNames(sdkObject);
				ICollection columnNames = sdkObject.Metadata.Attributes.Keys;
				for (int i = 0; i < records.Count; i++)
				{
					// Each JObject is re-serialized and read back as a dictionary with the shared
					// format settings; child arrays are then looked up in it as JArray values.
					Dictionary<string, object> recordDataMap = JsonConvert.DeserializeObject<Dictionary<string, object>>(records.ElementAt(i).ToString(),JsonFormatting.FormatSettings);
					KSSDKObjectRecord sdkObjectRecord = GetSDKObjectRecordFromRecordInResponse(recordDataMap, columnNames);
					sdkObject.AddRecord(sdkObjectRecord);
					foreach (string childObjectName in childObjectNames)
					{
						// Child records sit under a key equal to the child object name; a missing
						// key or a non-array value is skipped, otherwise the records are parsed
						// recursively into their own object.
						JArray childRecords = recordDataMap.GetValueForKey(childObjectName) as JArray;
						if (childRecords != null)
						{
							List<JObject> childRecordsDataMap = childRecords.ToObject<List<JObject>>();
							if (childRecordsDataMap != null)
							{
								ParseRecordDataInObject(childRecordsDataMap, childObjectName);
							}
						}
					}
				}
				return;
			}
			KSSyncLogger.Instance.LogInfo(" Records are not available for object: " + objectName);
		}

		private KSSDKObjectRecord GetSDKObjectRecordFromRecordInResponse(Dictionary<string, object> recordDataMap, ICollection columnNames)
		{
			// Any action other than delete is stored as update.
			KSSDKObjectRecordAction recordAction = KSRequestResponseUtils.GetActionFromRecord(recordDataMap);
			KSSDKObjectRecord sdkObjectRecord = new KSSDKObjectRecord();
			if (recordAction != KSSDKObjectRecordAction.delete)
			{
				recordAction = KSSDKObjectRecordAction.update;
			}
			sdkObjectRecord.Action = recordAction;

			string checksum = null;
			object metadataObject = null;
			// The checksum comes from the record's _metadata object; when that is missing or not
			// an object the checksum stays null, and a failure while reading it is only logged.
			if (recordDataMap.TryGetValue("_metadata", out metadataObject))
			{
				JObject metadataObjectJson = metadataObject as JObject;
				if (metadataObjectJson != null)
				{
					try
					{
						checksum = metadataObjectJson.Value<string>("checksum");
					}
					catch (Exception ex)
					{
						KSSyncLogger.Instance.LogError($"Error while extracting checksum : {ex.ToString()}");
					}
				}

			}
			sdkObjectRecord.Checksum = checksum;

			foreach (string column in columnNames)
			{
				object value = recordDataMap.GetValueForKey(column);
				// Values that implement IList, such as child arrays, are not copied; every other
				// declared column is written with whatever GetValueForKey returns for it.
				if (!(value is IList))
				{
					sdkObjectRecord.Data.AddOrUpdateDictionary(column, value);
				}
			}

			return sdkObjectRecord;
		}

		private string[] GetChildObjectNames(KSSDKObject sdkObject)
		{
			// Child names come from the target_object field of each child relationship; an empty
			// relationship array gives no children.
			JArray childObjectsJsonArray = sdkObject.Metadata.RawChildRelationships;
			string[] childObjectsArray = new string[childObjectsJsonArray.Count];
			for (int i = 0; i < childObjectsJsonArray.Count; i++)
			{
				try
				{
					childObjectsArray[i] = childObjectsJsonArray[i].Value<string>("target_object");
				}
				catch (JsonException jsonException)
				{
					// A JSON failure on any entry aborts parsing with a setup metadata error
					// naming the object.
					throw new KSOfflineObjectsException(KSSyncErrorCodes.SetupUnableToParseMetadataJSONObjectMetadata, "OfflineObjectsError", $"Error parsing object metadata: {$"Failed to get related child objects list for object: {sdkObject.Name}"}", jsonException);
				}
			}
			return childObjectsArray;
		}

		private KSSDKObject GetSDKObjectByObjectName(string objectName)
		{
			// Creates and registers the object on first use, so later records with the same name
			// join it.
			KSSDKObject sdkObject = SdkObjectDictionaryFromDownloadResponse.GetValueForKey(objectName);
			if (sdkObject == null)
			{
				sdkObject = new KSSDKObject(objectName);
				SdkObjectDictionaryFromDownloadResponse.AddOrUpdateDictionary(objectName, sdkObject);
			}
			return sdkObject;
		}

		internal List<KSSDKObject> GetSDKObjectsListFromDownloadResponse(KSObjectDownloadResponse objectDownloadResponse,string objectName,string objectServiceName)
        {
			List<JObject> records = objectDownloadResponse.Records;
			int errorCode = objectDownloadResponse.OpStatus;
			// Success is tested against 0 here, and a null record list on success is only logged.
			if (errorCode == 0)
			{
				if (records != null)
				{
					ParseRecordDataInObject(records, objectName);
				}
				else
				{
					KSSyncLogger.Instance.LogInfo("Download of object is successful, but records are not found in the response for the object: " + objectName);
				}
			}
			else
			{
				KSSyncLogger.Instance.LogWarning("Error downloading object: " + objectName + " during object service download, error: " + objectDownloadResponse.ErrorMessage);
                ErrorMessages.AddRange(KSSyncErrorsUtils.FormatSyncErrors(objectServiceName, new List<string>() { objectDownloadResponse.ErrorMessage }, null, errorCode, objectName));
			}
			if (!SdkObjectDictionaryFromDownloadResponse.IsNonEmptyDictionary())
			{
				return new List<KSSDKObject>();
			}
			return SdkObjectDictionaryFromDownloadResponse.Values.ToList();
		}
	}
}
