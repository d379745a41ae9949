/*
 * Reads an upload response, an array of objects each with a name and records, and sorts the
 * outcome into KSSDKObject instances and a list of formatted sync errors. The constructor parses
 * at once, so GetRecordsToPersist only packages results. ParseRecords handles one object's records
 * and recurses into child arrays in each record, with all records of a name sharing one
 * KSSDKObject. A record with an error message becomes a sync error and is left out; other records
 * need a rowId and are kept even with intermediate errors. Any parsing failure ends the whole
 * parse with an exception.
 */
using System;
using OfflineObjects.Exceptions;
using OfflineObjects.Constants;
using OfflineObjects.GenericObject;
using OfflineObjects.Interfaces.Capabilities;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;
using OfflineObjects.Utils;
using OfflineObjects.Setup.Utils;
using OfflineObjects.Logger;
using SDKCommons.CommonUtility;

namespace OfflineObjects.ResponseParsers
{
    internal class KSHierarchicalUploadResponseParser
    {
        private JArray objects;
        /// <summary>
        /// Objects keyed by name, created when first seen even if all their records later fail.
        /// </summary>
        private Dictionary<string, KSSDKObject> successObjectsMap;
        private List<Dictionary<string, object>> syncErrors;
	    
        public KSHierarchicalUploadResponseParser(JArray objects)
        {
			this.objects = objects;
			successObjectsMap = new Dictionary<string, KSSDKObject>(KSConstants.CollectionDefaultCapacity);
			syncErrors = new List<Dictionary<string, object>>(KSConstants.CollectionDefaultCapacity);
            ParseResponse();
        }

        /// <summary>
        /// Returns both results under fixed keys; the error list is the field itself, not a copy.
        /// </summary>
        public Dictionary<string, object> GetRecordsToPersist()
        {
            List<KSSDKObject> sucessObjectsList = new List<KSSDKObject>(successObjectsMap.Values);
            return new Dictionary<string, object>() { { "dataObjects", sucessObjectsList }, { "uploadBatchErrors", syncErrors }} ;
        }

        private void ParseResponse()
        {

            // A null array yields no objects and no errors.
            if (objects == null) return;
            for (int j = 0; j < objects.Count; j++)
            {
                JArray records;
                string objectName;
                // A missing or unreadable records or name entry is reported as a JSON parsing
                // error.
                try
                {
                    records = objects[j].Value<JArray>("records");
                    objectName =  objects[j].Value<object>("name").ToString();;

                }
                catch (Exception ex)
                {
                    throw new KSOfflineObjectsException(KSSyncErrorCodes.SyncGenericJSONParsingError, "OfflineObjectsError", $"An error occurred while parsing json: {ex.ToString()}", ex);
                }
                ParseRecords(records, objectName);
            }
        }

		private void ParseRecords(JArray records, string objectName) {
			KSSDKObject sdkObject = GetSDKObjectByObjectName(objectName);
            // Primary key names from the object metadata select each record's key values for error
            // reports and for the object's key set.
            List<string> primaryKeyNames = sdkObject.Metadata.PrimaryKey.KeyNames;

			for (int i = 0; i < records.Count; i++) {
				try
				{
                    JToken record = records[i];
                    KSSDKObjectRecord sdkObjectRecord = KSRequestResponseUtils.CreateSDKObjectRecordFromJSONExcludingMetadata(record);
                    PopulateSDKRecordMetadataInRecord(sdkObjectRecord, record);
					
                    string errorMessage = null;

					object jsonvalue = KSRequestResponseUtils.GetValueForKeyFromRecordMetadata(record, "errmsg");
					if (jsonvalue != null)
					{
						errorMessage = jsonvalue.ToString();
                    }
                    // The explicit cast means an intermediateErrors value that is not a JSON
                    // object throws and is reported as a parsing error.
                    JObject jObjIntermediateErrors = (JObject)KSRequestResponseUtils.GetValueForKeyFromRecordMetadata(record, "intermediateErrors");
                    Dictionary<string, object> primaryKeyMap = sdkObjectRecord.GetPrimaryKeyValueMapOfUploadRecord(primaryKeyNames);
                    // A record with an error message is logged, reported with its primary key and
                    // opstatus, and skipped, so it is neither added to the object nor walked for
                    // children.
                    if (errorMessage != null)
                    {
                        KSSyncLogger.Instance.LogError("Upload record failed for OBJECT " + objectName + " with ERROR MESSAGE " + errorMessage);
                        syncErrors.AddRange(KSSyncErrorsUtils.FormatSyncErrors(((ICommonCapabilities)sdkObject).ObjectServiceName, new List<string> { errorMessage }, primaryKeyMap, sdkObjectRecord.OpStatus, objectName));
                        continue;
                    }
                    else
                    {
                        
                        try
                        {
                            // A kept record must carry a parseable rowId in its metadata;
                            // otherwise the whole upload parse fails with an upload error.
                            sdkObjectRecord.RowId = int.Parse(KSRequestResponseUtils.GetJSONRecordMetadataForKey(record, "rowId"));

                        }
                        catch (Exception ex)
                        {
                            throw new KSOfflineObjectsException(KSSyncErrorCodes.SyncUploadError, "OfflineObjectsError", $"Sync upload failed with an error: rowId key missing for a record of object - {sdkObject.Name} in upload response {ex.ToString()}", ex);                        }

                        // Intermediate errors are reported but do not drop the record.
                        KSRequestResponseUtils.SetIntermediateErrors(jObjIntermediateErrors, sdkObject, sdkObjectRecord);
                        List<string> intermediateErrors = sdkObjectRecord.IntermediateErrors;
                        if (intermediateErrors != null && intermediateErrors.Count > 0)
                        {
                            syncErrors.AddRange(KSSyncErrorsUtils.FormatSyncErrors(((ICommonCapabilities)sdkObject).ObjectServiceName, intermediateErrors, primaryKeyMap, sdkObjectRecord.OpStatus, objectName));
                        }
                    }
                    sdkObjectRecord.ParentObject = sdkObject;
					// The record's primary key values are copied into a JObject and added to the
					// object's key set.
					JObject objPrimaryKeyMap = new JObject();
					foreach (string key in primaryKeyMap.Keys)
					{
						objPrimaryKeyMap.Add(key, JToken.FromObject(primaryKeyMap[key]));
					}

					sdkObject.SetOfPrimaryKeyValuePairs.Add(objPrimaryKeyMap);

					string[] childObjects = KSMetadataUtils.GetRelatedObjectNameList(sdkObject);
					foreach (string childObjectName in childObjects)
					{
						// Child arrays live in the record data under the child object name; they
						// are parsed recursively and then removed, so the stored record holds only
						// its own columns.
						JArray childRecords = (JArray)sdkObjectRecord[childObjectName];
						if (childRecords != null)
						{
							ParseRecords(childRecords, childObjectName);
						}
                        sdkObjectRecord.Data.Remove(childObjectName);
					}
					sdkObject.AddRecord(sdkObjectRecord);
			    }
				catch (KSOfflineObjectsException offlineException) {
                    throw offlineException;
                }
                catch (Exception ex)
                {
                    throw new KSOfflineObjectsException(KSSyncErrorCodes.SyncGenericJSONParsingError, "OfflineObjectsError", $"An error occurred while parsing json: {ex.ToString()}", ex);
				}
			}
		}

        private void PopulateSDKRecordMetadataInRecord(KSSDKObjectRecord sdkObjectRecord, JToken record)
        {
            //Reading Action and Storing in SDKObjectRecord
            KSSDKObjectRecordAction recordAction = KSRequestResponseUtils.ActionForRecord(record);
            // Any action other than delete is stored as update.
            if (recordAction != KSSDKObjectRecordAction.delete) {
				recordAction = KSSDKObjectRecordAction.update;
            }
            sdkObjectRecord.Action = recordAction;

            //Reading Checksum and Storing in SDKObjectRecord
            object jsonvalue = KSRequestResponseUtils.GetValueForKeyFromRecordMetadata(record, "checksum");
            sdkObjectRecord.Checksum = jsonvalue != null ? jsonvalue.ToString() : null;

            // Read status
            jsonvalue = KSRequestResponseUtils.GetValueForKeyFromRecordMetadata(record, "opstatus");
            // opstatus is parsed only when present; a missing one keeps the record's default, and
            // a non-numeric one throws into the caller's wrapping catch.
            if (jsonvalue != null)
            {
                sdkObjectRecord.OpStatus = int.Parse(jsonvalue.ToString());
            }
        }

		private KSSDKObject GetSDKObjectByObjectName(string objectName)
		{
			KSSDKObject sdkObject = successObjectsMap.GetValueForKey(objectName);
			// Add is reached only after the lookup found no object for the name.
			if (sdkObject == null) {
				sdkObject = new KSSDKObject(objectName);
				successObjectsMap.Add(objectName, sdkObject);
			}
			return sdkObject;
		}
	}
}
