/*
 * Builds the next upload batch by copying the first batchSize records of a payload into a new
 * array, leaving the source array unmodified.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using OfflineObjects.Constants;
using OfflineObjects.Exceptions;
using OfflineObjects.Setup;
using OfflineObjects.Utils;
using System;
using OfflineObjects;
using OfflineObjects.Logger;
using SDKCommons;
using SDKCommons.CommonUtility;
using OfflineObjects.ObjectModel;
using OfflineObjects.MetadataParser.Constants;
using System.Linq;
using OfflineObjects.GenericObject;

namespace OfflineObjects.Utils
{
    class KSBatchingUtils
    {
        internal static JArray ChunkUploadPayloadToBatchSize(JArray records, int batchSize)
        {
            // Takes the smaller count: 7 records with batchSize 5 gives 5, and 3 records gives 3;
            // a batchSize of zero or less returns an empty array.
            int size = records.Count < batchSize ? records.Count : batchSize;

            JArray jsonArray = new JArray();

            for (int i = 0; i < size; i++)
            {
                jsonArray.Add(records[i]);
            }

            return jsonArray;
        }
    }
}
