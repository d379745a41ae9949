/*
 * Helpers for object service setup: they check and parse metadata JSON, build and run the
 * statements that register a service, create the shared meta tables, split namespace.object names,
 * and build meta attributes, foreign-key values and relationship lookups from parsed metadata.
 * CreateTablesForObjectService collects the object DDL, the meta info insert and the metadata row
 * insert into one list and runs them as a single transaction. The name helpers share
 * ComponentAtIndex, which accepts at most two dot-separated parts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SDKCommons.CommonUtility;
using Newtonsoft.Json.Linq;
using OfflineObjects.Constants;
using OfflineObjects.Interfaces.Metadata;
using OfflineObjects.Interfaces.Objects;
using OfflineObjects.ObjectModel;
using OfflineObjects.GenericObject;
using OfflineObjects.MetadataParser;
using OfflineObjects.Exceptions;
using OfflineObjects.Utils;
using OfflineObjects.Database;
using OfflineObjects.Logger;

namespace OfflineObjects.Setup.Utils
{
    internal static class KSMetadataUtils
    {
        #region Parsing Methods
        internal static KSRootMetadataObject ParseSetupMetadataJSONString(string metadataJSON)
        {
            ValidateMetadataJSONString(metadataJSON);
            return KSMetadataJSONParser.Parse(metadataJSON);
        }

        /// <summary>
        /// Either returns true or throws: a null, empty or whitespace string raises
        /// SetupInvalidMetadataJSON.
        /// </summary>
        static bool ValidateMetadataJSONString(string metadataJSONString)
        {
            bool isValid = true;
            if (string.IsNullOrWhiteSpace(metadataJSONString))
            {
                isValid = false;
                throw new KSOfflineObjectsException(KSSyncErrorCodes.SetupInvalidMetadataJSON, "OfflineObjectsError", "Metadata JSON is invalid.");
            }
            return isValid;
        }
        #endregion

        #region Database Methods

        internal static void CreateTablesForObjectService(KSRootMetadataObject rootMetadataObject, KSObjectServiceMetadataContext objectServiceMetadataContext)
        {
            // The list runs in order: object DDL first, then the meta info insert, then the
            // metadata row, all inside one transaction call.
            List<string> listOfQueries = rootMetadataObject.GenerateDDLQueriesForObjects();
            string objectServiceName = objectServiceMetadataContext.Name;
            string metaInfoInsertQuery = KSMetaInfoUtils.GetMetaInfoTableInsertQueryForObjectService(objectServiceName);
            if (metaInfoInsertQuery != null)
            {
                listOfQueries.Add(metaInfoInsertQuery);
            }
            // The parsed root metadata's Timestamp is stored as deltaContext; the JSON written is
            // the context's current MetadataJSONString, so the caller must set that first.
            listOfQueries.Add(GetSQLInsertQueryForMetadataTable(objectServiceMetadataContext.MetadataJSONString, rootMetadataObject.Timestamp, objectServiceName, objectServiceMetadataContext.ObjectServiceVersion));
            KSSyncDatabaseHelper.ExecuteQueriesAsTransaction(listOfQueries);
        }

        static string GetSQLInsertQueryForMetadataTable(string metadataJSON, string deltaContext, string objectServiceName, string version)
        {
            // Name, timestamp and version have each single quote doubled before quoting, so it's
            // becomes 'it''s'; metadataJSON goes through EscapedValueFor instead.
            return string.Format("INSERT INTO [konysyncMETADATA]( objectServiceName, metadataJSON, deltaContext ,version) values ({0}, {1}, {2}, {3});",
                    objectServiceName?.Replace("'", "''").StringWithSingleQuotes(), metadataJSON.EscapedValueFor().StringWithSingleQuotes(), deltaContext?.Replace("'", "''").StringWithSingleQuotes(), version?.Replace("'", "''").StringWithSingleQuotes());
        }

        internal static void SetupMetaTables()
        {
            // Every statement is CREATE TABLE IF NOT EXISTS, so repeated calls leave existing
            // tables and their rows untouched.
            KSSyncDatabaseHelper.ExecuteQueriesAsTransaction(KSMetadataUtils.GetMetaTableQueries());
        }

        internal static List<string> GetMetaTableQueries()
        {
            // Object delta contexts are keyed by object name together with filter, and metadata
            // rows by service name; the blob manager's timestamp defaults to the time of
            // insertion.
            List<string> queries = new List<string>()
            {
            	"CREATE TABLE IF NOT EXISTS [konysyncOBJECTDELTACONTEXT] (objectname TEXT, filter TEXT, deltacontext TEXT, PRIMARY KEY(objectname, filter));",
                "CREATE TABLE IF NOT EXISTS [konysyncMETAINFO] (id INTEGER PRIMARY KEY, uploadsessionno INTEGER, filtervalue TEXT, replaysequencenumber INTEGER, lastgeneratedid INTEGER, scopename TEXT);",
                "CREATE TABLE IF NOT EXISTS [konysyncMETADATA] (objectServiceName TEXT PRIMARY KEY, metadataJSON TEXT, deltaContext TEXT, version TEXT);",
                "CREATE TABLE IF NOT EXISTS [konysyncUPLOADCACHE] (object_name TEXT PRIMARY KEY, object_type TEXT, request_body TEXT, request_id TEXT, request_context TEXT, no_of_reattempts INTEGER, last_attempted DATE);",
                "CREATE TABLE IF NOT EXISTS [konysyncBLOBMANAGER] (id TEXT PRIMARY KEY, filePath TEXT NOT NULL, state INTEGER, " +
                "markForDeletion INTEGER, lastUpdatedTimeStamp TEXT DEFAULT CURRENT_TIMESTAMP);"
            };
            return queries;
        }
        #endregion

        #region Namespace and Fully Qualified Name
        internal static string ObjectNameFromFullyQualifiedName(this string fullyQualifiedName)
        {
            // Example: "ns.Account" gives "Account", and a name without a dot, such as "Account",
            // also gives "Account".
            return ComponentAtIndex(1, fullyQualifiedName);
        }

        static string ComponentAtIndex(int index, string fullyQualifiedName)
        {
            string result = string.Empty;
            // An index of 2 or more returns an empty string without looking at the name.
            if (index < 2)
            {
                if (!string.IsNullOrWhiteSpace(fullyQualifiedName))
                {
                    string[] components = ComponentsOfFullyQualifiedName(fullyQualifiedName);
                    int count = components.Length;
                    // Names with more than two parts, such as "a.b.c", give an empty string.
                    if (count <= 2)
                    {
                        if (count == 2)
                        {
                            result = components[index];
                            if (index > 0)
                            {
                                // Only the object part has a trailing ']' removed, so
                                // "ns.Account]" gives "Account"; the namespace part keeps any
                                // bracket.
                                result = RemoveTrailingSquareBracket(result);
                            }
                        }
                        else if (count == 1 && index == 1)
                        {
                            // A single part counts as the object name, so the namespace of a name
                            // without a dot is an empty string.
                            result = components[0];
                        }
                    }
                }
                else
                {
                    // A null, empty or whitespace name with an index below 2 throws
                    // IndexOutOfRangeException whose message is the index.
                    throw new IndexOutOfRangeException(index.ToString());
                }

            }
            return result;
        }

        internal static string[] GetRelatedObjectNameList(KSSDKObject sdkObject)
        {
            JArray children = sdkObject.Metadata.RawChildRelationships;
            string[] childNames = new string[children.Count];
            // One entry per raw child relationship, holding its target_object value; an entry
            // without that key gives null at that position.
            for (int iCounter = 0; iCounter < children.Count; iCounter++)
            {
                childNames[iCounter] = children[iCounter].Value<string>("target_object");
            }
            return childNames;
        }

        static string[] ComponentsOfFullyQualifiedName(string fullyQualifiedName)
        {
            return fullyQualifiedName.Split('.');
        }

        internal static void CheckForErrorsInMetadata(IBaseResponseMetadata metadata)
        {
            List<Exception> exceptionList = new List<Exception>(8);
            // Any exception from CheckErrorCode becomes the inner exception of an
            // InternalInvalidValueOfParameters error; when none is thrown, the method returns
            // normally.
            try
            {
                KSSyncNetworkUtils.CheckErrorCode(metadata.ErrorCode, metadata.ErrorMessage);
            }
            catch (Exception exception)
            {
                exceptionList.Add(exception);
            }
            if (exceptionList.Count > 0)
            {
                throw new KSOfflineObjectsException(KSSyncErrorCodes.InternalInvalidValueOfParameters, "OfflineObjectsError", string.Format("{0}: {1}", "Invalid value for parameters while setting up tasks", "Invalid value of params in error code"), exceptionList.Last());
            }
        }

        static string RemoveTrailingSquareBracket(string name)
        {
            int length = name.Length;
            // Removes at most one trailing ']', so "a]]" becomes "a]".
            if (length > 0 && name.EndsWith("]"))
            {
                name = name.Substring(0, length - 1);
            }
            return name;
        }

        internal static Dictionary<string, object> GetMetaAttributes(KSTableType tableType)
        {
            KSSyncLogger.Instance.LogDebug($"Constructing meta attributes for table type {tableType}");
            Dictionary<string, object> metaAttributes = new Dictionary<string, object>();

            KSObjectAttribute konysynchangetype = KSMetadataUtils.GetMetaObjectAttribute("konysyncchangetype", KSObjectAttributeDataType.Integer);
            KSObjectAttribute uploadsessionno = KSMetadataUtils.GetMetaObjectAttribute("uploadsessionno", KSObjectAttributeDataType.Integer);
            KSObjectAttribute konysynchashsum = KSMetadataUtils.GetMetaObjectAttribute("konysynchashsum", KSObjectAttributeDataType.Text);

            // Main and Original tables get three meta columns, and History adds
            // replaysequencenumber and konysyncchangetime to those; any other table type gets an
            // empty map.
            switch (tableType)
            {
                case KSTableType.Main:
                case KSTableType.Original:
                    metaAttributes.Add("konysyncchangetype", konysynchangetype);
                    metaAttributes.Add("uploadsessionno", uploadsessionno);
                    metaAttributes.Add("konysynchashsum", konysynchashsum);
                    break;
                case KSTableType.History:
                    KSObjectAttribute replaysequencenumber = KSMetadataUtils.GetMetaObjectAttribute("replaysequencenumber", KSObjectAttributeDataType.Integer);
                    KSObjectAttribute konysynchangetime = KSMetadataUtils.GetMetaObjectAttribute("konysyncchangetime", KSObjectAttributeDataType.Numeric);
                    metaAttributes.Add("konysyncchangetype", konysynchangetype);
                    metaAttributes.Add("uploadsessionno", uploadsessionno);
                    metaAttributes.Add("konysynchashsum", konysynchashsum);
                    metaAttributes.Add("replaysequencenumber", replaysequencenumber);
                    metaAttributes.Add("konysyncchangetime", konysynchangetime);
                    break;
            }
            return metaAttributes;
        }

        internal static KSObjectAttribute GetMetaObjectAttribute(string name, KSObjectAttributeDataType objectAttributeDataType)
        {
            KSSyncLogger.Instance.LogDebug($"Constructing meta attribute object with name {name} attribue data type {objectAttributeDataType}");
            KSObjectAttribute attribute = new KSObjectAttribute();
            attribute.Name = name;
            // Every meta attribute is nullable.
            attribute.Nullable = true;
            attribute.DataType = objectAttributeDataType;
            KSSyncLogger.Instance.LogDebug($"attribute object {attribute.Name}");
            return attribute;
        }

        internal static Dictionary<string, object> GetForeignKeyValueMap(Dictionary<string, object> sourceObjectPKValuePair, HashSet<KSObjectAttribute> targetObjectAttributes, HashSet<KSObjectAttribute> sourceObjectAttributes)
        {
            var foreignKeyMap = new Dictionary<string, object>(KSConstants.CollectionDefaultCapacity);
            foreach (var primaryKeyAttribute in sourceObjectAttributes.ToArray())
            {
                // Attributes are paired by position in each set's enumeration order: the source
                // attribute at index i maps to the target attribute at index i, whose name becomes
                // the key. Example: source {id} with value 5 and target {parent_id} gives {
                // parent_id: 5 }. A target set with fewer attributes than the source throws
                // IndexOutOfRangeException.
                var foreignKeyAttribute = targetObjectAttributes.ToArray()[Array.IndexOf(sourceObjectAttributes.ToArray(), primaryKeyAttribute)];

                // Source attributes with no value in sourceObjectPKValuePair are skipped, so the
                // map can have fewer entries than the sets.
                if (sourceObjectPKValuePair.TryGetValue(primaryKeyAttribute.Name, out var primaryKeyValue))
                {
                    foreignKeyMap.Add(foreignKeyAttribute.Name, primaryKeyValue);
                }
            }
            return foreignKeyMap;
        }

        internal static string NamespaceNameFromFullyQualifiedName(this string fullyQualifiedName)
        {
            // Example: "ns.Account" gives "ns", while "Account" gives an empty string.
            return ComponentAtIndex(0, fullyQualifiedName);
        }

        internal static string NormalizedFullyQualifiedName(string fullyQualifiedName)
        {
            string namespaceName = NamespaceNameFromFullyQualifiedName(fullyQualifiedName);
            string objectName = ObjectNameFromFullyQualifiedName(fullyQualifiedName);
            // Rebuilding the name from its parts drops a trailing ']' from the object part and
            // gives an empty string for names with more than two parts.
            return NormalizedFullyQualifiedName(namespaceName, objectName);
        }

        internal static string NormalizedFullyQualifiedName(string namespaceName, string objectName)
        {
            string fullyQualifiedName = string.Empty;
            // Without an object name the result is empty even if a namespace is given; a blank
            // namespace gives the object name alone, so ("", "Account") gives "Account".
            if (!string.IsNullOrWhiteSpace(objectName))
            {
                if (string.IsNullOrWhiteSpace(namespaceName))
                {
                    fullyQualifiedName = objectName;
                }
                else
                {
                    fullyQualifiedName += namespaceName + "." + objectName;
                }
            }
            return fullyQualifiedName;
        }

        internal static bool DoesHierarchyExistInSyncableObject(ISyncableObject syncObject)
        {
            var namespaceMetadataDictionary = GetNamespaceMetadataDictionary(syncObject);
            // Returns false when no root metadata is registered for the object.
            if (namespaceMetadataDictionary == null)
                return false;
            foreach (System.Collections.DictionaryEntry entry in namespaceMetadataDictionary)
            {
                //if namespaceDictionary has forward hierarchical relationship return true
                var namespaceName = entry.Key as string;
                // A single namespace with at least one forward hierarchical dependency is enough,
                // and the first one found ends the search.
                if ((entry.Value as KSNamespaceMetadata).ForwardHierarchicalDependencyDictionary.Count > 0)
                {
                    KSSyncLogger.Instance.LogInfo($"Hierarchy found in the namespace: {namespaceName}. So following hierarchical upload strategy");
                    return true;
                }
            }
            return false;
        }

        internal static System.Collections.Specialized.OrderedDictionary GetNamespaceMetadataDictionary(ISyncableObject syncObject)
        {
            System.Collections.Specialized.OrderedDictionary namespaceMetadataDictionary = null;
            // Looks up the setup context by the object's fully qualified name; a miss is logged
            // and null is returned.
            if (KSSetupManager.Instance.SetupContext.TryGetValue(syncObject.FullyQualifiedName, out KSRootMetadataObject rootMetadata))
            {
                namespaceMetadataDictionary = rootMetadata.NamespaceMetadataDictionary;
            }
            else
            {
                KSSyncLogger.Instance.LogInfo($"Rootmetadata doesn't exist for syncable object with name {syncObject.FullyQualifiedName}");
            }
            return namespaceMetadataDictionary;
        }

        internal static bool IsLordevelUnnamed(string namespaceName)
        {
            // Comparison ignores case; a null namespaceName throws NullReferenceException.
            return namespaceName.Equals("lordevel_unnamed", StringComparison.OrdinalIgnoreCase);
        }


        internal static KSRelationship GetRelationshipObjectBetweenObjectsByName(List<KSRelationship> relationships, string parentName, string childName)
        {
            foreach (KSRelationship relationship in relationships)
            {
                // Returns the first relationship whose source and target names both match,
                // ignoring case, or null when none match.
                if (relationship.SourceObject.Name.Equals(parentName, StringComparison.OrdinalIgnoreCase) && relationship.TargetObject.Name.Equals(childName, StringComparison.OrdinalIgnoreCase))
                {
                    return relationship;
                }
            }
            return null;
        }

        internal static bool DoesObjectHaveAutoGeneratedPrimaryKey(KSSDKObject sdkObject)
        {
            foreach(KSObjectAttribute attribute in sdkObject.Metadata.PrimaryKey.Attributes)
            {
                // Returns true as soon as any primary key attribute is auto generated; an object
                // with no primary key attributes gives false.
                if (attribute.AutoGenerated) return true;
            }
            return false;
        }

        #endregion

    }
}
