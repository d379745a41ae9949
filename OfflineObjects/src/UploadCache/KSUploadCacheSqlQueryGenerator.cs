/*
 * Builds the statements that read and write the upload cache table. Insert, select and delete go
 * through the prepared-statement builder, and a DatabaseException from it is rewrapped as
 * KSOfflineObjectsException with the same code, domain and message. The attempt-detail update is
 * returned as plain SQL text. The ordered listing builds its IN list as text, doubling single
 * quotes in the values it embeds.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Text;
using SDKCommons.Database;
using OfflineObjects.Constants;
using OfflineObjects.Exceptions;
using SDKCommons.Database.QueryBuilder;
using OfflineObjects.Utils;
using SDKCommons.Exceptions;

namespace OfflineObjects.UploadCache
{
    class KSUploadCacheSqlQueryGenerator
    {

        /// <summary>
        /// Each column is an entry pairing the column name and value with its data type, and a key
        /// missing from keyValuePairs inserts null for that column. Five columns are text,
        /// no_of_reattempts is an integer and last_attempted is a date.
        /// </summary>
        public static PreparedStatement GetPreparedStatementForCreate(Dictionary<string, object> keyValuePairs)
        {
            try
            {
                BasePreparedStatementBuilder preparedStatementBuilder = PreparedStatementBuilderFactory
                                .GetPreparedStatementForTableName("konysyncUPLOADCACHE", PreparedStatementBuilderType.Create);

                List<OrderedDictionary> valuesMap = new List<OrderedDictionary>();
                valuesMap.Add(new OrderedDictionary() { { "object_name"
                        , keyValuePairs.ContainsKey("object_name")? keyValuePairs["object_name"]: null  },
                            { "dataType", KSObjectAttributeDataType.Text } });
                valuesMap.Add(new OrderedDictionary() { { "object_type"
                        , keyValuePairs.ContainsKey("object_type")? keyValuePairs["object_type"]: null },
                            { "dataType", KSObjectAttributeDataType.Text } });
                valuesMap.Add(new OrderedDictionary() { { "request_body"
                        , keyValuePairs.ContainsKey("request_body")? keyValuePairs["request_body"]: null },
                            { "dataType", KSObjectAttributeDataType.Text } });
                valuesMap.Add(new OrderedDictionary() { { "request_id"
                        , keyValuePairs.ContainsKey("request_id")? keyValuePairs["request_id"]: null  },
                            { "dataType", KSObjectAttributeDataType.Text } });
                valuesMap.Add(new OrderedDictionary() { { "request_context"
                        , keyValuePairs.ContainsKey("request_context")? keyValuePairs["request_context"]: null  },
                            { "dataType", KSObjectAttributeDataType.Text } });
                valuesMap.Add(new OrderedDictionary() { { "no_of_reattempts"
                        , keyValuePairs.ContainsKey("no_of_reattempts")? keyValuePairs["no_of_reattempts"]: null },
                            { "dataType", KSObjectAttributeDataType.Integer } });
                valuesMap.Add(new OrderedDictionary() { { "last_attempted"
                        , keyValuePairs.ContainsKey("last_attempted")? keyValuePairs["last_attempted"]: null },
                            { "dataType", KSObjectAttributeDataType.Date } });
                return preparedStatementBuilder.AddInsertValuesMap(valuesMap).Build();
            }
            catch (DatabaseException e)
            {
                throw new KSOfflineObjectsException(e.ErrorCode, e.Domain, e.Message, e);
            }
        }

        /// <summary>
        /// Matches rows by object_name; Get treats more than one match as an error.
        /// </summary>
        public static PreparedStatement GetPreparedStatementForSelect(string objectName)
        {
            try
            {
                BasePreparedStatementBuilder preparedStatementBuilder = PreparedStatementBuilderFactory
                               .GetPreparedStatementForTableName("konysyncUPLOADCACHE", PreparedStatementBuilderType.Read);

                List<OrderedDictionary> whereMap = new List<OrderedDictionary>();

                whereMap.Add(new OrderedDictionary() { { "object_name", objectName }, { "dataType", KSObjectAttributeDataType.Text } });

                preparedStatementBuilder.AddWhereConditionMap(whereMap);
                return preparedStatementBuilder.Build();
            }
            catch (DatabaseException e)
            {
                throw new KSOfflineObjectsException(e.ErrorCode, e.Domain, e.Message, e);
            }
        }

        /// <summary>
        /// With a null name no where condition is added, so the statement targets all rows;
        /// ClearAll relies on this.
        /// </summary>
        public static PreparedStatement GetPreparedStatementForDelete(String objectName)
        {
            try
            {
                BasePreparedStatementBuilder preparedStatementBuilder = PreparedStatementBuilderFactory
                                    .GetPreparedStatementForTableName("konysyncUPLOADCACHE", PreparedStatementBuilderType.Delete);

                if (objectName != null)
                {
                    var whereMap = new List<OrderedDictionary>
                    {
                        new OrderedDictionary() { { "object_name", objectName },
                            { "dataType", KSObjectAttributeDataType.Text } }
                    };

                    preparedStatementBuilder.AddWhereConditionMap(whereMap);
                }

                return preparedStatementBuilder.Build();
            }
            catch (DatabaseException e)
            {
                throw new KSOfflineObjectsException(e.ErrorCode, e.Domain, e.Message, e);
            }
        }

        /// <summary>
        /// Builds a raw UPDATE that stamps the current time and adds one to the stored count for
        /// the row with this request id. Single quotes in the id are doubled inside the SQL
        /// literal, so ab'c becomes 'ab''c', and a null id yields '' in the condition.
        /// </summary>
        public static string GetQueryForUpdatingLastAttemptDetails(string requestCacheId)
        {
            string currentTimeStamp = KSCommonUtils.GetCurrentTimeStampAsString();
            return "UPDATE [konysyncUPLOADCACHE] SET [last_attempted] = '" + currentTimeStamp + "', [no_of_reattempts] = [no_of_reattempts] + 1 WHERE [request_id] = '" + requestCacheId?.Replace("'", "''") + "'";
        }

        /// <summary>
        /// Returns the name and type of the cached rows for the given objects, least recently
        /// attempted first, by ordering on last_attempted ascending.
        /// </summary>
        public static PreparedStatement GetQueryForGettingUploadCacheEntriesInOrder(List<string> objectNames)
        {
            StringBuilder objectNamesList = new StringBuilder();
            // Joins the names as quoted, comma-separated literals with single quotes doubled. For
            // example, a and b'c give 'a','b''c', and a null name becomes ''.
            for (int i = 0; i < objectNames.Count; i++)
            {
                objectNamesList.Append("'");
                objectNamesList.Append(objectNames[i]?.Replace("'", "''"));
                objectNamesList.Append("'");
                if (i + 1 < objectNames.Count)
                {
                    objectNamesList.Append(",");
                }
            }

            try
            {
                BasePreparedStatementBuilder preparedStatementBuilder = PreparedStatementBuilderFactory
                                .GetPreparedStatementForTableName("konysyncUPLOADCACHE", PreparedStatementBuilderType.Read);

                preparedStatementBuilder.AddProjectionColumns(new List<string>()
                {
                    "object_name",
                    "object_type"
                });

                // The IN list is added as raw condition text rather than as bound values.
                preparedStatementBuilder.AddWhereConditionAsString("[object_name] IN (" + objectNamesList.ToString() + ")");

                preparedStatementBuilder.AddOrderByMap(new List<Dictionary<string, Object>>
                {
                    new Dictionary<string, object>
                    {
                        { "last_attempted", "ASC" }
                    }
                });

                return preparedStatementBuilder.Build();
            }
            catch (DatabaseException e)
            {
                throw new KSOfflineObjectsException(e.ErrorCode, e.Domain, e.Message, e);
            }
        }
    }
}
