/*
 * Holds one record of an offline object as a map from field names to values, plus a separate
 * metadata object. The action, checksum, status, row id and error properties keep no state of
 * their own: each reads and writes through RecordMetadata. The primary-key helpers pull key values
 * out of Data. One is lenient and skips missing keys; the upload-response variant is strict and
 * throws. A matcher tests a set of key/value pairs against the record.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using OfflineObjects.Constants;
using OfflineObjects.Exceptions;
using OfflineObjects.Logger;
using SDKCommons.CommonUtility;

namespace OfflineObjects.GenericObject
{
    class KSSDKObjectRecord
    {

        internal KSSDKObjectRecord()
        {
            // This constructor leaves ParentObject null.
            Data = new Dictionary<string, object>();
            RecordMetadata = new KSSDKObjectRecordMetadata();
        }

        internal KSSDKObjectRecord(Dictionary<string, object> record,KSSDKObject parentObject)
        {
            // Copies the caller's dictionary, so later adds or removals there do not reach Data,
            // though the value objects are shared; a null record throws.
            Data = new Dictionary<string, object>(record);
            RecordMetadata = new KSSDKObjectRecordMetadata();
            this.ParentObject = parentObject;
        }

        internal KSSDKObject ParentObject { get; set; }

        internal KSSDKObjectRecordMetadata RecordMetadata { get; set; }

        internal Dictionary<string, object> Data { get; private set; }

        internal object this[string key]
        {
            get
            {
                object value;
                // A missing key is logged, not thrown; the getter then returns null, because
                // TryGetValue leaves value at its default.
                if(!Data.TryGetValue(key,out value))
                {
                    KSSyncLogger.Instance.LogInfo("Failed to get object record value for key " + key);
                }
                return value;
            }
            set
            {
                // Uses Add rather than assignment, so setting a key that already exists throws
                // ArgumentException instead of overwriting it.
                Data.Add(key, value);
            }
        }

        /// <summary>
        /// Like the properties below, this forwards to RecordMetadata, so assigning a new metadata
        /// object changes what all of them return.
        /// </summary>
        internal KSSDKObjectRecordAction Action
        {
            get
            {
                return RecordMetadata.Action;
            }
            set
            {
                RecordMetadata.Action = value;
            }
        }

        internal String Checksum
        {
            get
            {
                return RecordMetadata.Checksum;
            }
            set
            {
                RecordMetadata.Checksum = value;
            }
        }

        internal int OpStatus
        {
            get
            {
                return RecordMetadata.OpStatus;
            }
            set
            {
                RecordMetadata.OpStatus = value;
            }
        }

        internal int RowId
        {
            get
            {
                return RecordMetadata.RowId;
            }
            set
            {
                RecordMetadata.RowId = value;
            }
        }

        internal String ErrorMessage
        {
            get
            {
                return RecordMetadata.ErrorMessage;
            }
            set
            {
                RecordMetadata.ErrorMessage = value;
            }
        }

        internal List<String> IntermediateErrors
        {
            get
            {
                // Returns the metadata's own list, so changes made to it by callers are kept on
                // the record.
                return RecordMetadata.IntermediateErrors;
            }
            set
            {
                RecordMetadata.IntermediateErrors = value;
            }
        }

        internal Dictionary<string, object> GetPrimaryKeyValueDictionaryOfRecord(List<string> primaryKeys)
        {
            var primaryKeyValueDictionary = new Dictionary<string, object>();

            // Missing keys are skipped, so the result can be smaller. For example, keys [id, code]
            // with only id in Data yields {id}.
            foreach (string pk in primaryKeys)
            {
                object pkValue;
                if (Data.TryGetValue(pk,out pkValue))
                {
                    primaryKeyValueDictionary.Add(pk, pkValue);
                }
            }

            return primaryKeyValueDictionary;
        }

        public Dictionary<string, object> GetPrimaryKeyValueMapOfUploadRecord(List<string> primaryKeys)
        {
            var primaryKeyValueDictionary = new Dictionary<string, object>();

            foreach (string pk in primaryKeys)
            {
                object pkValue;
                if (Data.TryGetValue(pk,out pkValue))
                {
                    primaryKeyValueDictionary.AddOrUpdateDictionary(pk, pkValue);
                }
                else
                {
                    // The first missing key stops the loop and throws, so no partial map is
                    // returned.
                    throw new KSOfflineObjectsException(KSSyncErrorCodes.SyncEmptyPrimaryKeyValue, "OfflineObjectsError", String.Format("{0}: {1}", String.Format("Primary key {0} not found for record ", pk), " In upload response, primary keys are mandatory."));
                }
            }

            return primaryKeyValueDictionary;
        }

        internal bool IsGivenPKValuePairPresentInRecord(Dictionary<string,object> primaryKeyValuePair)
        {
            try
            {
                // An empty pair set returns true. With a null stored value, Equals throws and the
                // catch returns false. Comparison includes type: a boxed int 5 does not equal a
                // boxed long 5.
                return primaryKeyValuePair.Keys.All(key => (Data.ContainsKey(key) && Data[key].Equals(primaryKeyValuePair[key])));
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
