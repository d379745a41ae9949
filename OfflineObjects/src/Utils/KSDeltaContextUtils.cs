/*
 * Reads, writes, converts and deletes the per-object delta context rows kept in the sync database.
 * Reads use a prepared statement from KSSQLQueryCreator and return one dictionary per row, keyed
 * by object name and delta context. GetJSONStringFromDeltaContextSet turns such rows into nested
 * JSON. ParseResponseContextIntoListForObjects turns a KSSyncContext into the same row shape,
 * which is what SetDeltaContextsForObjectNames writes in one transaction. Failures from the query
 * and database helpers reach callers as KSOfflineObjectsException; exceptions of any other type
 * are wrapped with the generic sync error code.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Text;
using Newtonsoft.Json;
using OfflineObjects.Constants;
using OfflineObjects.Database;
using OfflineObjects.Exceptions;
using OfflineObjects.Logger;
using OfflineObjects.MetadataParser;
using OfflineObjects.RequestResponseMetadata;
using SDKCommons.CommonUtility;
using SDKCommons.Database;
using SDKCommons.Database.QueryBuilder;
using SDKCommons.Exceptions;

namespace OfflineObjects.Utils
{
    /// <summary>
    /// Utility class to read and write delta context for objects
    /// </summary>
    class KSDeltaContextUtils
    {
        /// <summary>
        /// Method to read delta context for given Map represents object names
        /// </summary>
        /// <param name="listOfObjectNamesAndFilters">list objects with filters whose delta context is to be read</param>
        /// <returns>delta context as list of Key Values pair for given object names</returns>
        public static List<Dictionary<string, object>> GetDeltaContextForGivenObjectNamesAndFilters(List<Dictionary<string, string>> listOfObjectNamesAndFilters)
        {
            try
            {
                // The read query is built from the object names and filters in the list, and
                // executing it yields one dictionary per matching row.
                PreparedStatement preparedStatement = KSSQLQueryCreator.GetDeltaContextReadPreparedStatementForObjects(listOfObjectNamesAndFilters);
                List<Dictionary<string, object>> arryResposne = KSSyncDatabaseHelper.ExecuteSelectPreparedStatement(preparedStatement);
                // An empty result is replaced by null rather than an empty list, so callers must
                // test for null, and the warning lists every requested object name.
                if (arryResposne.Count > 0)
                {
                    KSSyncLogger.Instance.LogDebug("deltacontext is not empty");
                }
                else
                {
                    arryResposne = null;
                    KSSyncLogger.Instance.LogWarning("No delta context found for the object " + PrintListOfNames(listOfObjectNamesAndFilters));
                }
                return arryResposne;
            }
            catch (KSOfflineObjectsException ke)
            {
                // An exception that is already of the SDK type is logged and rethrown, so its
                // error code and domain reach the caller unchanged.
                KSSyncLogger.Instance.LogError("Error in fetching deltaContext.");
                throw ke;
            }
            catch (Exception ex)
            {
                KSSyncLogger.Instance.LogError("Error in fetching deltaContext.");
                // Any other failure is wrapped with the generic sync error code and the offline
                // objects domain. The message carries the full exception text, and the original
                // exception is kept as the inner exception.
                throw new KSOfflineObjectsException(KSSyncErrorCodes.SyncGenericError,
                                                     KSSyncErrorDomains.OfflineObjects,
                                                     string.Format("{0}: {1}", KSSyncErrorMessages.SyncGenericError,
                                                        "Error in fetching deltaContext." + ex.ToString()), ex);
            }
        }

        /// <summary>
        /// Used for debugging purpose
        /// </summary>
        private static string PrintListOfNames(List<Dictionary<string, string>> names)
        {
            // Yields each object name followed by a space, e.g. "A B " for objects A and B. A null
            // or empty list gives an empty string.
            StringBuilder st = new StringBuilder("");
            if (names?.Count > 0)
            {
                foreach (Dictionary<string, string> aObjectNameAndFilter in names)
                {
                    st.Append(DictionaryUtility.GetValueForKey(aObjectNameAndFilter, KSConstants.ObjectName));
                    st.Append(" ");
                }
            }
            return st.ToString();
        }

        /// <summary>
        /// Method to get delta context JSON string from datacontext set
        /// </summary>
        /// <param name="deltaContexts">deltacontext as List</param>
        /// <returns>delta context as JSON string for the given input</returns>
        public static string GetJSONStringFromDeltaContextSet(List<Dictionary<string, object>> deltaContexts)
        {
            // Stays null when the input is null or empty, so no JSON is produced in that case.
            string deltaContext = null;
            if (deltaContexts != null && deltaContexts.Count > 0)
            {
                Dictionary<string, Dictionary<string, string>> objectsJSON = new Dictionary<string, Dictionary<string, string>>(KSConstants.CollectionDefaultCapacity);
                for (int i = 0; i < deltaContexts.Count; i++)
                {
                    // The stored value is read with "as string", so a delta context that is not a
                    // string ends up as a null Delta entry.
                    var objectDelta = new Dictionary<string, string>(2)
                    {
                        { KSConstants.Delta, DictionaryUtility.GetValueForKey(deltaContexts[i], KSConstants.DeltaContext) as string }
                    };
                    string objectName = DictionaryUtility.GetValueForKey(deltaContexts[i], KSConstants.ObjectName) as string;
                    // Add throws on a repeated object name or a null one, so every row must carry
                    // a distinct, non-null name.
                    objectsJSON.Add(objectName, objectDelta);
                }
                // For rows A with delta x and B with delta y, the nesting becomes DeltaContent ->
                // Objs -> { A: { Delta: x }, B: { Delta: y } } before serialization.
                var objects = new Dictionary<string, Dictionary<string, Dictionary<string, string>>>(2);
                objects.Add(KSConstants.Objs, objectsJSON);
                var objsDict = new Dictionary<string, Dictionary<string, Dictionary<string, Dictionary<string, string>>>>()
                {
                    { KSMetadataConstants.DeltaContent, objects }
                };


                // Serialized with the shared JsonFormatting settings so the output matches the
                // rest of the SDK's JSON.
                deltaContext = JsonConvert.SerializeObject(objsDict, JsonFormatting.FormatSettings);
            }

            return deltaContext;
        }

        /// <summary>
        /// Method to save delta context for given object name
        /// </summary>
        /// <param name="deltaContexts">deltacontext as map containing deltacontext and object name</param>
        public static void SetDeltaContextsForObjectNames(List<Dictionary<string, object>> deltaContexts)
        {
            try
            {
                // The statement helper builds the insert-or-update statements for all objects, and
                // they are executed as a single transaction.
                KSSyncDatabaseHelper.ExecutePreparedStatementsAsTransaction(KSSQLQueryCreator.GetDeltaContextInsertOrUpdateStatementForObjects(deltaContexts));
            }
            catch (KSOfflineObjectsException ke)
            {
                KSSyncLogger.Instance.LogError("Error in updating delta context.");
                throw ke;
            }
            catch (Exception e)
            {
                // Unlike the read path, the exception text is also written to the log before the
                // exception is wrapped.
                KSSyncLogger.Instance.LogError("Error in updating delta context." + e.ToString());
                throw new KSOfflineObjectsException(KSSyncErrorCodes.SyncGenericError,
                                                     KSSyncErrorDomains.OfflineObjects,
                                                     string.Format("{0}: {1}", KSSyncErrorMessages.SyncGenericError, e.ToString()), e);
            }
            // Reached only when the transaction call returned without throwing.
            KSSyncLogger.Instance.LogDebug("Delta context updated successfully");
        }

        /// <summary>
        /// Maps object name to delta text and leaves out objects whose Delta is null. Both
        /// syncContext and its Objects are dereferenced without a check, so both must be non-null.
        /// </summary>
        public static Dictionary<string, string> ParseDeltaContextIntoMap(KSSyncContext syncContext)
        {
            Dictionary<string, string> syncContextMap = new Dictionary<string, string>(KSConstants.CollectionDefaultCapacity);
            foreach (KeyValuePair<string, KSDeltaContext> objectsPair in syncContext.Objects)
            {
                string deltaContext = objectsPair.Value.Delta?.ToString();
                if (deltaContext != null)
                {
                    // Keys come from another dictionary, so Add never meets a duplicate here.
                    syncContextMap.Add(objectsPair.Key, deltaContext);
                }
            }

            return syncContextMap;
        }

        public static List<Dictionary<string, object>> ParseResponseContextIntoListForObjects(KSSyncContext syncContext)
        {
            // A null result means no context was given. An empty list means the context had no
            // objects, or none of them had a delta.
            List<Dictionary<string, object>> deltaContextList = null;
            if (syncContext != null)
            {
                deltaContextList = new List<Dictionary<string, object>>(KSConstants.CollectionDefaultCapacity);
                Dictionary<string, KSDeltaContext> objects = syncContext.Objects;
                if (DictionaryUtility.IsNonEmptyDictionary(objects))
                {
                    foreach (KeyValuePair<string, KSDeltaContext> objectsPair in objects)
                    {
                        if (objectsPair.Value.Delta != null)
                        {
                            // Builds the same two-key row shape that
                            // GetJSONStringFromDeltaContextSet reads. The Delta is stored as it
                            // is, without conversion to text.
                            var objectDeltaContext = new Dictionary<string, object>(2)
                            {
                                { KSConstants.ObjectName, objectsPair.Key },
                                { KSConstants.DeltaContext, objectsPair.Value.Delta }
                            };
                            deltaContextList.Add(objectDeltaContext);
                        }
                    }
                }
                else
                {
                    KSSyncLogger.Instance.LogWarning("Objects are not available in the delta context");
                }
            }
            else
            {
                KSSyncLogger.Instance.LogWarning("Delta context is not available");
            }

            return deltaContextList;
        }

        /// <summary>
        /// Returns object which can be used to delete a row for a object using object name and object type
        /// <para><paramref name="objectName"/> object name for which delete row object is being prepared</para>
        /// </summary>
        /// <param name="objectName">objectName for which delete row object is to be prepared</param>
        /// <returns>delete object for the provided object name</returns>
        public static PreparedStatement PreparedStatementToDeleteARowByObjectName(string objectName)
        {
            PreparedStatement deleteStatement;
            try
            {
                // Null, empty or whitespace-only names are rejected before any statement is built.
                if (string.IsNullOrWhiteSpace(objectName))
                {
                    throw new KSOfflineObjectsException(KSSyncErrorCodes.MetadataSdkObjectServiceSyncNameNilOrEmpty,
                                                    KSSyncErrorDomains.OfflineObjects,
                                                    "Cannot create Offline Object Service with name as null or empty string");
                }


                // Targets the delta context table by its literal name.
                BasePreparedStatementBuilder deleteStatementBuilder = PreparedStatementBuilderFactory.GetPreparedStatementForTableName("konysyncOBJECTDELTACONTEXT", PreparedStatementBuilderType.Delete);
                // The condition pairs the object name column with its value, plus a datatype entry
                // that marks the value as text; this is the map form the builder's where
                // conditions take.
                OrderedDictionary objNameCondition = new OrderedDictionary
                {
                    { KSConstants.ObjectName, objectName },
                    { KSConstants.Datatype, KSObjectAttributeDataType.Text }
                };

                List<OrderedDictionary> whereConditionList = new List<OrderedDictionary>(1)
                {
                    objNameCondition
                };
                // With this single condition, the statement removes only the rows whose object
                // name equals the given name.
                deleteStatement = deleteStatementBuilder.AddWhereConditionMap(whereConditionList).Build();

            }
            catch (DatabaseException db)
            {
                // Builder failures are rewrapped, keeping the database error code and the original
                // exception.
                throw new KSOfflineObjectsException(db.ErrorCode, KSSyncErrorDomains.OfflineObjects, db.ToString(), db);
            }
            return deleteStatement;
        }
    }
}
