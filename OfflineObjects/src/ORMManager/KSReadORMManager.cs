/*
 * Validates read options and runs a SELECT against the local offline database for one object's
 * table. Perform either goes straight to PerformDBOperation when the options ask to skip
 * validation, or first runs AreOptionsValid. Its checks reject bad input by throwing
 * KSOfflineObjectsException instead of returning false. PerformDBOperation pulls primary keys,
 * where and like conditions, projection columns, a distinct flag, a raw where string and an
 * ordering list out of the options dictionary. It feeds them to a prepared-statement builder for
 * the table named by the metadata and returns the database helper's result. The one shared
 * instance keeps no per-call state, so every call depends only on its arguments.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using OfflineObjects.Database;
using OfflineObjects.Exceptions;
using OfflineObjects.Constants;
using OfflineObjects.GenericObject;
using OfflineObjects.Logger;
using OfflineObjects.ObjectModel;
using OfflineObjects.Utils;
using SDKCommons.CommonUtility;
using SDKCommons.Database.QueryBuilder;

namespace OfflineObjects.ORMManager
{
    /// <summary>
    /// Read-side ORM manager: the options dictionary carries everything the query needs, and the
    /// record argument is passed along to PerformDBOperation but not read there.
    /// </summary>
    internal class KSReadORMManager : KSBaseORMManager
    {
        /// <summary>
        /// Prefix for the success log in Perform; the other log lines here write their own method
        /// names instead.
        /// </summary>
        private string TAG = typeof(KSReadORMManager).Name;

        /// <summary>
        /// Lazy with a factory and no mode argument builds the instance at most once, even when
        /// several threads read Instance at the same time.
        /// </summary>
        private static readonly Lazy<KSReadORMManager> lazy = new Lazy<KSReadORMManager>(() => new KSReadORMManager());

        /// <summary>
        /// Private so that Instance is the only way to get this manager.
        /// </summary>
        private KSReadORMManager() { }

        /// <summary>
        /// Shared singleton; the first access runs the private constructor.
        /// </summary>
        public static KSReadORMManager Instance
        {
            get { return lazy.Value; }
        }

        /// <summary>
        /// Returns the SELECT result from PerformDBOperation on both paths. Validation can only
        /// stop the call by throwing, because AreOptionsValid never returns false.
        /// </summary>
        public override Object Perform(KSSDKObjectRecord sdkRecord, Dictionary<string, Object> options)
        {
            KSSyncLogger.Instance.LogTrace("perform: Start.");

            // When skipping is requested, none of the type or null checks below run. Values of the
            // wrong type then reach the casts in PerformDBOperation unchecked.
            if(KSOptionsHelper.SkipValidation(options))
            {
                return PerformDBOperation(sdkRecord, options);
            }
            // A true result only adds a log line. Invalid options have already thrown by this
            // point.
            if(AreOptionsValid(options))
            {
                KSSyncLogger.Instance.LogInfo(TAG + ":perform: " + "Record validation is successful");
            }
            // Runs whether or not validation logged success, so the query step is the same as on
            // the skip path.
            return PerformDBOperation(sdkRecord, options);
           }

            /// <summary>
            /// Runs the option checks in a fixed order and returns true whenever none of them
            /// throws. A check that returns false only suppresses its success log; the remaining
            /// checks still run.
            /// </summary>
            internal override bool AreOptionsValid(Dictionary<String, Object> options)
        {
            KSSyncLogger.Instance.LogTrace("areOptionsValid: Start.");
            // Primary key validation lives in KSOptionsHelper, and its result is used only for
            // logging here.
            if (KSOptionsHelper.ArePrimaryKeysValid(options))
            {
                KSSyncLogger.Instance.LogInfo("areOptionsValid: " + "PrimaryKeys validation is successful");
            }
            // The where-condition check is not part of this class; only its boolean result is
            // used, to decide whether to log.
            if (IsWhereConditionValid(options))
            {
                KSSyncLogger.Instance.LogInfo("areOptionsValid: " + "WhereCondition validation is successful");
            }
            // The order-by check throws on a null value, a non-list value, or a non-string sort
            // direction.
            if (IsOrderByMapValid(options))
            {
                KSSyncLogger.Instance.LogInfo("areOptionsValid: " + "orderByMap validation is successful");
            }
            // The like-condition check throws on a null or non-map value and on fields that the
            // metadata marks as invalid.
            if (IsLikeConditionValid(options))
            {
                KSSyncLogger.Instance.LogInfo("areOptionsValid: " + "likeConditionMap validation is successful");
            }
            // The projection check requires metadata whenever projectionColumns is present, even
            // when the list is empty.
            if (AreProjectionColumnsValid(options))
            {
                KSSyncLogger.Instance.LogInfo("areOptionsValid: " + "projectionColumns validation is successful");
            }
            // The distinct check is last; a false result from it is not treated as an error.
            if (IsDistinctConditionValid(options))
            {
                KSSyncLogger.Instance.LogInfo("areOptionsValid: " + "Distinct value validation successful");
            }
            // Always true, because each failing check throws instead of returning.
            return true;
        }

        /// <summary>
        /// Returns the helper's verdict on the "distinct" option and only logs when it is true.
        /// AreOptionsValid ignores a false result, so this check never blocks a read.
        /// </summary>
        private bool IsDistinctConditionValid(Dictionary<String, Object> options)
        {
            KSSyncLogger.Instance.LogTrace("isDistinctConditionValid: Start.");
            // The key name "distinct" must match the key that PerformDBOperation reads and casts
            // to bool.
            bool Result = KSOptionsHelper.IsValidBoolTypeOption(options, "distinct");
            if (Result)
            {
                KSSyncLogger.Instance.LogDebug("The flag distinct is set and validated.");
            }
            return Result;
        }

        /// <summary>
        /// Returns true for a missing key or a well-formed map. A null value, a non-map value, a
        /// null or mistyped metadata entry, or a field flagged as invalid each throw
        /// KSOfflineObjectsException.
        /// </summary>
        private bool IsLikeConditionValid(Dictionary<String, Object> options)
        {
            KSSyncLogger.Instance.LogTrace("isLikeConditionValid: Start.");
            // An absent likeCondition is allowed, and the query then runs without a LIKE clause.
            if (options.ContainsKey("likeCondition") == false) {
                KSSyncLogger.Instance.LogInfo("Options doesn't contain key likeCondition");
            }
            else
            {
                // A key present with a null value is rejected here rather than being treated as
                // absent.
                if (options["likeCondition"] == null)
                {
                    String Reason = "likeCondition is passed as null";
                    KSSyncLogger.Instance.LogError("isLikeConditionValid" + Reason);
                    throw new KSOfflineObjectsException(
                            KSSyncErrorCodes.CRUDInvalidOptions,
                            "OfflineObjectsError",
                            string.Format("{0}: {1}", "Supplied options are invalid, common causes are incorrect property name or value or data types",
                                    Reason));
                }
                else if (options["likeCondition"] is Dictionary<String, Object> == false)
                {
                    // Only Dictionary<String, Object> is accepted. Other dictionary types, such as
                    // a Hashtable, fail this test.
                    string Reason = "likeCondition should be of type map";
                    KSSyncLogger.Instance.LogError("isLikeConditionValid" + Reason);
                    throw new KSOfflineObjectsException(
                            KSSyncErrorCodes.CRUDInvalidOptions,
                            "OfflineObjectsError",
                            string.Format("{0}: {1}", "Supplied options are invalid, common causes are incorrect property name or value or data types",
                                    Reason));
                }


                else
                {
                    KSSyncLogger.Instance.LogInfo("isLikeConditionValid: " + "Validating Like Condition " + options["likeCondition"]);
                    // This cast is safe because the type test on the previous branch already
                    // passed.
                    Dictionary<String, Object> LikeCondition = (Dictionary<String, Object>)options["likeCondition"];
                    Object metadataObj;
                    KSObjectMetadata metadata;
                    // Field checking needs metadata. With no "metadata" key at all, the like
                    // condition passes unchecked, and the branch at the end only logs.
                    if (options.TryGetValue("metadata", out metadataObj))
                    {
                        // A "metadata" key with a null value is rejected, unlike a missing key.
                        if(metadataObj != null)
                        {
                            // The as-cast gives null for a value of any other type. That case only
                            // throws below if the like condition has entries.
                            metadata = (metadataObj as KSObjectMetadata);
                            // An empty like map skips the field checks. It also skips the
                            // wrong-type metadata error, so for example {} with metadata set to a
                            // string passes.
                            if (LikeCondition.Count > 0)
                            {
                                if (null != metadata)
                                {
                                    foreach (string key in LikeCondition.Keys)
                                    {
                                        // Rejects a key only when the attribute collection
                                        // contains it and maps it to null. A key absent from
                                        // Attributes is not rejected here. For example, {"name":
                                        // "A%"} throws only if Attributes has "name" with a null
                                        // entry.
                                        if (metadata.Attributes.Contains(key) && (KSObjectAttribute)metadata.Attributes[key] == null)
                                        {
                                            string Reason = key + " is invalid field";
                                            KSSyncLogger.Instance.LogError("isLikeConditionValid" + Reason);
                                            throw new KSOfflineObjectsException(
                                                KSSyncErrorCodes.CRUDInvalidAttribute,
                                                "OfflineObjectsError",
                                                string.Format("{0}: {1}",
                                                "Invalid field or property found in the ORM input",
                                                key));
                                        }
                                    }
                                }
                                else
                                {
                                    // The metadata value was present but was not a
                                    // KSObjectMetadata, so the fields cannot be checked.
                                    KSSyncLogger.Instance.LogError("isLikeConditionValid: metadata is null");
                                    String Reason = "metadata is null";
                                    throw new KSOfflineObjectsException(
                                            KSSyncErrorCodes.CRUDInvalidOptions,
                                            "OfflineObjectsError",
                                            string.Format("{0}: {1}", "Supplied options are invalid, common causes are incorrect property name or value or data types",
                                                    Reason));
                                }
                            }
                        }
                        else
                        {
                            // Same error code and message as the wrong-type case above, so callers
                            // cannot tell the two apart.
                            KSSyncLogger.Instance.LogError("isLikeConditionValid: metadata is null");
                            String Reason = "metadata is null";
                            throw new KSOfflineObjectsException(
                                    KSSyncErrorCodes.CRUDInvalidOptions,
                                    "OfflineObjectsError",
                                    string.Format("{0}: {1}", "Supplied options are invalid, common causes are incorrect property name or value or data types",
                                            Reason));
                        }
                    }
                    else
                    {
                        // Logged only; the method still returns true with the like condition
                        // unchecked.
                        KSSyncLogger.Instance.LogInfo("Options doesn't contain key metadata");
                    }
                }
            }
            // Reached for a missing key, an empty map, a map whose keys all pass, or a missing
            // metadata key.
            return true;
        }

        /// <summary>
        /// Returns true when projectionColumns is absent or is a list whose names all pass the
        /// metadata check. Any other shape throws KSOfflineObjectsException.
        /// </summary>
        private bool AreProjectionColumnsValid(Dictionary<String, Object> options)
        {
            KSSyncLogger.Instance.LogTrace("areProjectionColumnsValid: Start.");
            // Without this key, PerformDBOperation takes the column names from the metadata
            // instead.
            if (options.ContainsKey("projectionColumns"))
            {
                // A present key with a null value is an error, not a request for the default
                // columns.
                if(options["projectionColumns"] == null)
                {
                    string Reason = "projectionColumns is passed as null";
                    KSSyncLogger.Instance.LogError("areProjectionColumnsValid" + Reason);
                    throw new KSOfflineObjectsException(
                            KSSyncErrorCodes.CRUDInvalidOptions,
                            "OfflineObjectsError",
                            string.Format("{0}: {1}", "Supplied options are invalid, common causes are incorrect property name or value or data types",
                                    Reason));
                }
                else if (options["projectionColumns"] is IList)
                {
                    KSSyncLogger.Instance.LogInfo("Validating Projection Columns " + options["projectionColumns"]);
                    // Any IList is accepted, such as a List<string> or an object array, because
                    // elements are later turned into names with ToString.
                    IList list = ((IList)options["projectionColumns"]);

                    // Copies every element in order into a new list; nothing is removed.
                    List<object> UniqueColumns = new List<object>();
                    foreach (Object col in list)
                    {
                        UniqueColumns.Add(col);
                    }
                    Object metadataObj;
                    // Unlike the like-condition check, a missing "metadata" key here is an error.
                    if (options.TryGetValue("metadata", out metadataObj))
                    {
                        // The as-cast turns a value of the wrong type into null, which is rejected
                        // just below.
                        KSObjectMetadata metadata = metadataObj as KSObjectMetadata;
                        if (metadata != null)
                        {
                            foreach (object col in UniqueColumns)
                            {
                                // Each column is checked by its ToString form, which is the same
                                // form PerformDBOperation passes to the builder.
                                string value = col.ToString();
                                // As with like keys, a name throws only if Attributes contains it
                                // with a null entry. For example, ["id", "title"] passes when
                                // neither name maps to null.
                                if (metadata.Attributes.Contains(value) && (KSObjectAttribute)metadata.Attributes[value] == null)
                                {
                                    string Reason = value + " is invalid field";
                                    KSSyncLogger.Instance.LogError("areProjectionColumnsValid" + Reason);
                                    throw new KSOfflineObjectsException(
                                        KSSyncErrorCodes.CRUDInvalidAttribute,
                                        "OfflineObjectsError",
                                        string.Format("{0}: {1}",
                                        "Invalid field or property found in the ORM input",
                                        value));
                                }
                            }
                        }
                        else
                        {
                            // Metadata was present but null or of another type.
                            KSSyncLogger.Instance.LogError("metadata is null");
                            String Reason = "metadata is null";
                            throw new KSOfflineObjectsException(
                            KSSyncErrorCodes.CRUDInvalidOptions,
                            "OfflineObjectsError",
                            string.Format("{0}: {1}", "Supplied options are invalid, common causes are incorrect property name or value or data types",
                            Reason));
                        }
                    }
                    else
                    {
                        // The "metadata" key is missing entirely, reported with the same message
                        // as the null case.
                        KSSyncLogger.Instance.LogError("metadata is null");
                        String Reason = "metadata is null";
                        throw new KSOfflineObjectsException(
                        KSSyncErrorCodes.CRUDInvalidOptions,
                        "OfflineObjectsError",
                        string.Format("{0}: {1}", "Supplied options are invalid, common causes are incorrect property name or value or data types",
                        Reason));
                    }
                }
                else
                {
                    // Any non-IList value, such as a single column name given as a string, ends up
                    // here.
                    string Reason = "projectionColumns should be of type List";
                    KSSyncLogger.Instance.LogError("areProjectionColumnsValid" + Reason);
                    throw new KSOfflineObjectsException(
                            KSSyncErrorCodes.CRUDInvalidOptions,
                            "OfflineObjectsError",
                            string.Format("{0}: {1}", "Supplied options are invalid, common causes are incorrect property name or value or data types",
                                    Reason));
                }                        
            }
            // Reached for a missing key or a list whose columns all pass.
            return true;
        }

        /// <summary>
        /// Returns true when orderByMap is absent or is a list whose map entries all have string
        /// values. A null value, a non-list value or a non-string value throws.
        /// </summary>
        private bool IsOrderByMapValid(Dictionary<String, Object> options)
        {
            KSSyncLogger.Instance.LogTrace("isOrderByMapValid: Start.");
            // An absent orderByMap means the query has no ORDER BY.
            if (options.ContainsKey("orderByMap"))
            {
                // A present but null value is rejected rather than treated as no ordering.
                if(options["orderByMap"] == null)
                {
                    string Reason = "orderByMap is passed as null";
                    KSSyncLogger.Instance.LogError("isOrderByMapValid" + Reason);
                    throw new KSOfflineObjectsException(
                            KSSyncErrorCodes.CRUDInvalidOptions,
                            "OfflineObjectsError",
                            string.Format("{0}: {1}", "Supplied options are invalid, common causes are incorrect property name or value or data types",
                                    Reason));
                }
                else if(options["orderByMap"] is IList)
                {
                    // Each element of the list is expected to be a one-or-more entry map from
                    // column name to a direction string.
                    foreach (Object obj in options["orderByMap"] as IList)
                    {
                        // Elements that are not Dictionary<string, object> become null through the
                        // as-cast. Whether they are then checked depends on
                        // DictionaryUtility.IsNonEmptyDictionary, and empty maps are not
                        // inspected.
                        if (DictionaryUtility.IsNonEmptyDictionary(obj as Dictionary<string, object>))
                        {
                            foreach (KeyValuePair<string, object> e in (obj as Dictionary<string, object>))
                            {
                                // Only the values are type-checked. For example, [{"name": "ASC"}]
                                // passes but [{"name": 1}] throws.
                                if (!(e.Value is string))
                                {
                                    string Reason = "The values passed to orderByMap keys should be of type string";
                                    KSSyncLogger.Instance.LogError("isOrderByMapValid" + Reason);
                                    throw new KSOfflineObjectsException(
                                            KSSyncErrorCodes.CRUDInvalidOptions,
                                            "OfflineObjectsError",
                                            string.Format("{0}: {1}", "Supplied options are invalid, common causes are incorrect property name or value or data types",
                                                    Reason));
                                }
                            }
                        }
                    }
                }
                else
                {
                    // A single map given without the enclosing list fails here.
                    string Reason = "orderByMap should be of type List";
                    KSSyncLogger.Instance.LogError("isOrderByMapValid" + Reason);
                    throw new KSOfflineObjectsException(
                            KSSyncErrorCodes.CRUDInvalidOptions,
                            "OfflineObjectsError",
                            string.Format("{0}: {1}", "Supplied options are invalid, common causes are incorrect property name or value or data types",
                                    Reason));

                }
            }
            // Reached for a missing key or a list whose entries all passed.
            return true;
        }

        /// <summary>
        /// Turns the options into builder calls and returns the result of
        /// ExecuteSelectPreparedStatement. Database errors are rethrown as
        /// KSOfflineObjectsException.
        /// </summary>
        protected override Object PerformDBOperation(KSSDKObjectRecord sdkRecord, Dictionary<string, Object> options)
        {
            KSSyncLogger.Instance.LogTrace("performDBOperation: Start.");
            // Direct index and cast: options must hold a KSObjectMetadata under "metadata", or
            // this line throws before any query is built.
            KSObjectMetadata metadata = (((KSObjectMetadata)options["metadata"]));
            // The table queried is the metadata's fully qualified name, not anything taken from
            // sdkRecord.
            string tableName = metadata.FullyQualifiedName;

            List<OrderedDictionary> primaryKeys = null;
            List<OrderedDictionary> whereCondition = null;
            List<OrderedDictionary> likeCondition = null;
            List<String> projectionColumns = null;
            String whereconditionAsAString = null;
            List<Dictionary<string, object>> orderByMap = null;
            object primaryKeysValue;
            // Each condition stays null when its key is not found, and the builder then receives
            // null for that clause.
            if (DictionaryUtility.TryGetValue(options, "primaryKeys", out primaryKeysValue))
            {
                // The as-cast passes null for a non-dictionary value, and the metadata is handed
                // to the converter along with the map.
                primaryKeys = KSCommonUtils.ConvertToOrderedKeyValuePairs(primaryKeysValue as Dictionary<string, Object>, metadata);
            }
            else
            {
                KSSyncLogger.Instance.LogInfo("Options doesn't contain key primaryKeys");
            }

            object whereConditionValue;
            if (DictionaryUtility.TryGetValue(options, "whereCondition", out whereConditionValue))
            {
                // Converted the same way as the primary keys, but it is only used when primaryKeys
                // ends up null.
                whereCondition = KSCommonUtils.ConvertToOrderedKeyValuePairs(whereConditionValue as Dictionary<string, Object>, metadata);
            }
            else
            {
                KSSyncLogger.Instance.LogInfo("Options doesn't contain key whereCondition");
            }

            object likeConditionValue;
            if (DictionaryUtility.TryGetValue(options, "likeCondition", out likeConditionValue))
            {
                // The like map goes through the same conversion as the where map and is added as a
                // separate LIKE clause.
                likeCondition = KSCommonUtils.ConvertToOrderedKeyValuePairs(likeConditionValue as Dictionary<string, Object>, metadata);
            }
            else
            {
                KSSyncLogger.Instance.LogInfo("Options doesn't contain key likeCondition");
            }
            

            object projectionColumnsValue;
            // A supplied list is used as given. Otherwise the column list is filled in from
            // metadata below.
            if (DictionaryUtility.TryGetValue(options, "projectionColumns", out projectionColumnsValue))
            {
                projectionColumns = new List<String>();
                // Each element is stored by its ToString form, matching how
                // AreProjectionColumnsValid checked it.
                foreach (object value in (projectionColumnsValue as IList))
                {
                    projectionColumns.Add(value.ToString());
                }
            }
            else
            {
                KSSyncLogger.Instance.LogInfo("Options doesn't contain key projectionColumns");
            }

            // A missing projectionColumns key means selecting the columns that
            // GetColumnNamesFromMetadata derives from the object's metadata.
            if(projectionColumns == null)
            {
                projectionColumns = GetColumnNamesFromMetadata(metadata);
            }

            bool distinct = false;
            // distinct defaults to false. It only changes which builder type is chosen below.
            if (options.ContainsKey("distinct"))
            {
                // Hard cast: a non-bool value such as the string "true" throws
                // InvalidCastException here.
                distinct = (bool)options["distinct"];
            }

            if (options.ContainsKey("whereConditionAsAString"))
            {
                // The as-cast turns a non-string value into null, which drops the raw where string
                // without an error.
                whereconditionAsAString = (options["whereConditionAsAString"] as string);
            }

            Object orderByMapValue;
            // When the key is found, orderByMap becomes a list even if nothing is added to it. The
            // builder then gets an empty list rather than null.
            if (DictionaryUtility.TryGetValue(options, "orderByMap", out orderByMapValue))
            {
                orderByMap = new List<Dictionary<string, Object>>();
                // A non-list value leaves orderByMap empty instead of failing; that case only
                // matters when validation was skipped.
                if (orderByMapValue is IList)
                {
                    foreach (object orderByEntry in (orderByMapValue as IList))
                    {
                        // Accepts any IDictionary here, which is wider than the Dictionary<string,
                        // object> the validator inspects. Other entries are silently dropped.
                        if (orderByEntry is IDictionary)
                        {
                            Dictionary<string, Object> dic = new Dictionary<string, object>();
                            IDictionary jsonObj = orderByEntry as IDictionary;
                            // Keys are copied in the source map's enumeration order and stored by
                            // their ToString form. For example, {"name": "DESC"} becomes a
                            // Dictionary<string, object> with key "name" and value "DESC".
                            foreach (Object entryKey in jsonObj.Keys)
                            {
                                dic.Add(entryKey.ToString(), jsonObj[entryKey]);
                            }
                            orderByMap.Add(dic);
                        }
                    }
                }
            }
            else
            {
                KSSyncLogger.Instance.LogInfo("Options doesn't contain key orderByMap");
            }

            // Only the database layer's exception type is translated; anything else thrown while
            // building or running the query passes through unchanged.
            try
            {
                // Primary keys take precedence: when primaryKeys is non-null, the whereCondition
                // map is not used at all. Like conditions, the raw where string and ordering are
                // added in that order before Build.
                return KSSyncDatabaseHelper.ExecuteSelectPreparedStatement(
                (distinct ? PreparedStatementBuilderFactory.GetPreparedStatementForTableName(tableName, PreparedStatementBuilderType.ReadDistinct)
                : PreparedStatementBuilderFactory.GetPreparedStatementForTableName(tableName, PreparedStatementBuilderType.Read))
                        .AddProjectionColumns(projectionColumns)
                        .AddWhereConditionMap((primaryKeys ?? whereCondition))
                        .AddLikeConditionMap(likeCondition)
                        .AddWhereConditionAsString(whereconditionAsAString)
                        .AddOrderByMap(orderByMap)
                .Build());
            }
            catch (SDKCommons.Exceptions.DatabaseException e)
            {
                // Keeps the database error code, domain and message, and passes the original
                // exception as the inner cause so callers see a single exception type.
                throw new KSOfflineObjectsException(e.ErrorCode, e.Domain, e.Message, e);
            }
        }
    }
}
