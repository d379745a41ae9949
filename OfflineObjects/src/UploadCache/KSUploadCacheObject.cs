/*
 * Holds one upload cache row: the object's name and type, the stored request body, its request id
 * and its context. One constructor fills it from a sync object, and the other from column strings
 * read back from the table. GetUploadCacheObjectAsKeyValuePairs turns it into column values for an
 * insert.
 */
using System;
using System.Collections.Generic;
using OfflineObjects.Interfaces.Objects;
using OfflineObjects.Utils;

namespace OfflineObjects.UploadCache
{
    class KSUploadCacheObject
    {
        internal String ObjectName { get; set; }
        internal String ObjectType { get;}
        internal String RequestBody { get;}
        internal String RequestCacheId { get; }
        internal String RequestContext { get; }

        internal KSUploadCacheObject(ISyncableObject syncableObject, string requestBody, string requestId, string requestContext)
        {
            ObjectName = syncableObject.FullyQualifiedName;
            // The type column stores the sync level as the enum's name text.
            ObjectType = syncableObject.SyncLevel.ToString();
            RequestBody = requestBody;
            RequestCacheId = requestId;
            RequestContext = requestContext;
        }

        public KSUploadCacheObject(string objectName, string objectType, string requestBody, string requestId, string requestContext)
        {
            ObjectName = objectName;
            ObjectType = objectType;
            RequestBody = requestBody;
            RequestCacheId = requestId;
            RequestContext = requestContext;
        }

        /// <summary>
        /// Keys match the table's columns. A new row starts with zero reattempts and the current
        /// time as its last attempt.
        /// </summary>
        public Dictionary<string, object> GetUploadCacheObjectAsKeyValuePairs()
        {
            return new Dictionary<string, object>()
            {
                {"object_name", ObjectName },
                { "object_type", ObjectType },
                { "request_body", RequestBody },
                { "request_id", RequestCacheId },
                {"request_context", RequestContext },
                {"no_of_reattempts", 0 },
                {"last_attempted", KSCommonUtils.GetCurrentTimeStampAsString() }
            };
        }  
    }
}
