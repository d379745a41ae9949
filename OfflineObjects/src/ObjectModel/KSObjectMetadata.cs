/*
 * Parses one object's metadata dictionary into its name, offline flag, cache timeout, attributes,
 * primary key, raw relationships, operations, action and soft-delete field. The constructor runs
 * these steps in a fixed order: attributes load first because the primary key and the soft-delete
 * lookup both read Attributes, and operations parsing passes the parent namespace's forward and
 * reverse dependency maps to KSOperations. Relationship objects are not built from the JSON here;
 * the raw array is kept, and KSRelationship instances are added through AddParentRelationship and
 * AddChildRelationship. GetDDLQueries hands this instance to KSSQLQueryCreator for three table
 * types.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;

using OfflineObjects.Constants;
using OfflineObjects.Exceptions;
using OfflineObjects.Logger;
using OfflineObjects.MetadataParser;
using OfflineObjects.MetadataParser.Constants;
using OfflineObjects.MetadataParser.Keys;
using OfflineObjects.Setup.Utils;
using OfflineObjects.Utils;

using Newtonsoft.Json.Linq;

namespace OfflineObjects.ObjectModel
{
    internal class KSObjectMetadata
    {
        #region Properties

        internal String Name { get; private set; }

        internal bool Offline { get; private set; }

        internal int CacheTimeout { get; private set; }

        /// <summary>
        /// Backing field for FullyQualifiedName; a null or blank value means the name has not been
        /// built yet.
        /// </summary>
        internal String fullyQualifiedName;
        internal String FullyQualifiedName
        {
            get
            {
                // Built on first read and then cached, so once a value is stored, later changes to
                // Name or to the parent namespace's Name are not reflected. Without a parent
                // namespace, the empty string is passed as the namespace part.
                if (String.IsNullOrWhiteSpace(fullyQualifiedName))
                {
                    String parentName = String.Empty;
                    if (ParentNamespaceMetadata != null)
                    {
                        parentName = ParentNamespaceMetadata.Name;
                    }
                    fullyQualifiedName = KSMetadataUtils.NormalizedFullyQualifiedName(parentName, Name);
                }
                return fullyQualifiedName;
            }
            private set
            {
                fullyQualifiedName = value;
            }
        }

        internal String EndpointURL { get; set; }

        internal String ObjectServiceName { get; set; }

        internal String Version { get; set; }

        internal KSPrimaryKey PrimaryKey { get; private set; }

        /// <summary>
        /// Attribute name to KSObjectAttribute in "fields" array order; NonNullableAttributes and
        /// BinaryAttributes hold the same instances added here.
        /// </summary>
        internal OrderedDictionary Attributes { get; private set; }

        // This object contains only non-nullable attributes. It might contain attributes which are not listed in the primary key.
        internal OrderedDictionary NonNullableAttributes { get; private set; }

        internal KSNamespaceMetadata ParentNamespaceMetadata { get; private set; }

        internal List<KSRelationship> ParentRelationships { get; private set; }
        
        internal List<KSRelationship> ChildRelationships { get; private set; }

        /// <summary>
        /// The "relationships" value kept unparsed; null when the key is missing or its value is
        /// not an array.
        /// </summary>
        internal JArray RawChildRelationships { get; private set; }

        /// <summary>
        /// Null unless "softdelete_field" names an existing attribute; that attribute's
        /// SoftDeletable flag is also set.
        /// </summary>
        internal KSObjectAttribute SoftDeleteField { get; private set; }

        internal KSOperations Operations { get; private set; }

        /// <summary>
        /// Keeps the enum's default value when "action" is missing or does not parse.
        /// </summary>
        internal KSAction Action { get; private set; }

        /// <summary>
        /// Attributes whose data type is Blob, keyed by name.
        /// </summary>
        internal Dictionary<String, KSObjectAttribute> BinaryAttributes { get; private set; }

        #endregion


        #region Constructors

        /// <summary>
        /// Throws KSOfflineObjectsException when "name" is missing or blank; other missing keys are
        /// logged and take defaults, such as Offline true and CacheTimeout 0.
        /// ParentNamespaceMetadata must be non-null for an object with operations, because
        /// PopulateOperations reads its dependency maps; a null parent there surfaces as the
        /// wrapped parse error.
        /// </summary>
        internal KSObjectMetadata(JObject jsonDictionary, KSNamespaceMetadata parentNamespaceMetadata)
        {
            // Clearing the backing field makes the first FullyQualifiedName read compute it from
            // the namespace name and Name.
            FullyQualifiedName = null;
            ParentNamespaceMetadata = parentNamespaceMetadata;

            ChildRelationships = new List<KSRelationship>();
            ParentRelationships = new List<KSRelationship>();

            Attributes = new OrderedDictionary();
            NonNullableAttributes = new OrderedDictionary();
            BinaryAttributes = new Dictionary<String, KSObjectAttribute>();

            JToken nameToken;
            if (SDKCommons.CommonUtility.DictionaryUtility.TryGetValue(jsonDictionary, "name", out nameToken))
            {
                string nameString = nameToken.ToString();
                if (String.IsNullOrWhiteSpace(nameString))
                {
                    throw new KSOfflineObjectsException(KSSyncErrorCodes.MetadataSdkObjectSyncNameNilOrEmpty, "OfflineObjectsError", "SDK Object name cannot be nil/empty.");
                }
                Name = nameString;

                JToken offlineToken;
                if (SDKCommons.CommonUtility.DictionaryUtility.TryGetValue(jsonDictionary, "offline", out offlineToken))
                {
                    // ToObject<bool> throws when the value cannot be converted, and that exception
                    // is not caught in this constructor; the same holds for cache_timeout below.
                    Offline = offlineToken.ToObject<bool>();
                }
                else
                {
                    Offline = true;
                    KSSyncLogger.Instance.LogInfo("Object metadata dictionary doesn't contain key offline");
                }

                JToken cacheToken;
                if (SDKCommons.CommonUtility.DictionaryUtility.TryGetValue(jsonDictionary, "cache_timeout", out cacheToken))
                {
                    CacheTimeout = cacheToken.ToObject<int>();
                }
                else
                {
                    CacheTimeout = 0;
                    KSSyncLogger.Instance.LogInfo("Object metadata dictionary doesn't contain key cache_timeout");
                }
                
                // PopulatePrimaryKey and PopulateSoftDeleteField look names up in Attributes, so
                // attributes must be loaded before either one runs.
                PopulateAttributes(jsonDictionary);
                PopulatePrimaryKey(jsonDictionary);
                PopulateRawRelationshipsFromJSONDictionary(jsonDictionary);
                PopulateOperations(jsonDictionary);

                KSAction action = KSAction.None;
                String actionString = String.Empty;
                JToken actionToken;
                if (SDKCommons.CommonUtility.DictionaryUtility.TryGetValue(jsonDictionary, "action", out actionToken))
                {
                    actionString = actionToken.ToString();
                }
                else
                {
                    KSSyncLogger.Instance.LogInfo("Object metadata dictionary doesn't contain key action");
                }

                // Matching ignores case. A missing key leaves actionString empty, which never
                // parses, so the failure is logged and Action keeps its default; the local action
                // value is used only on success.
                if (Enum.TryParse(actionString, true, out action))
                {
                    Action = action;
                }
                else
                {
                    KSSyncLogger.Instance.LogInfo("Enum parsing failed for " + actionString);
                }
                PopulateSoftDeleteField(jsonDictionary);
                KSSyncLogger.Instance.LogDebug("Parse completed for object metadata " + FullyQualifiedName);
                return;
            }
            KSSyncLogger.Instance.LogInfo("Object metadata dictionary doesn't contain key name");
            throw new KSOfflineObjectsException(KSSyncErrorCodes.MetadataSdkObjectSyncNameNilOrEmpty, "OfflineObjectsError", "SDK Object name cannot be nil/empty.");
        }
        #endregion

        #region Private methods

        /// <summary>
        /// Loads "fields" only when it is a non-empty array. Each entry becomes a KSObjectAttribute
        /// and goes into Attributes, also into NonNullableAttributes when it is not nullable, and
        /// into BinaryAttributes when its type is Blob; entries with a blank name are skipped. Any
        /// exception inside, such as ArgumentException from a duplicate attribute name, is logged
        /// with its message and replaced by a KSOfflineObjectsException that does not carry the
        /// original as its inner exception.
        /// </summary>
        void PopulateAttributes(JObject jsonDictionary)
        {
            try
            {
                JToken attributesToken;
                if (SDKCommons.CommonUtility.DictionaryUtility.TryGetValue(jsonDictionary, "fields", out attributesToken))
                {
                    JArray attributesArray = attributesToken as JArray;
                    if (attributesArray != null && attributesArray.Count > 0)
                    {
                        // Only Attributes is cleared; the other two collections start empty from
                        // the constructor.
                        Attributes.Clear();
                        for (int index = 0; index < attributesArray.Count; index++)
                        {
                            KSObjectAttribute attribute = new KSObjectAttribute(attributesArray[index] as JObject);
                            if (!String.IsNullOrWhiteSpace(attribute.Name))
                            {
                                Attributes.Add(attribute.Name, attribute);
                                if (!attribute.Nullable)
                                {
                                    NonNullableAttributes.Add(attribute.Name, attribute);
                                }
                                if (attribute.DataType == KSObjectAttributeDataType.Blob)
                                {
                                    BinaryAttributes.Add(attribute.Name, attribute);
                                }
                            }
                        }
                    }
                }
                else
                {
                    KSSyncLogger.Instance.LogTrace("Object metadata doesn't contain value for key fields");
                }
            }
            catch (Exception exception)
            {
                KSSyncLogger.Instance.LogError("Couldn't parse object attributes in object metadata " + FullyQualifiedName + " due to " + exception.Message);
                throw new KSOfflineObjectsException(KSSyncErrorCodes.SetupObjectAttributeMetadataParseError, "OfflineObjectsError", "Error parsing object attributes in object metadata");
            }
        }

        /// <summary>
        /// Reads "key" as an array of attribute names, for example ["id","version"] gives the list
        /// id, version in that order, and builds KSPrimaryKey against the already loaded
        /// Attributes. When "key" is missing or is not an array, PrimaryKey stays null.
        /// </summary>
        void PopulatePrimaryKey(JObject jsonDictionary)
        {
            JArray primaryKeyTokens = jsonDictionary["key"] as JArray;
            if (primaryKeyTokens != null)
            {
                List<String> primaryKeyNames = new List<string>();
                for (int index = 0; index < primaryKeyTokens.Count; index++)
                {
                    primaryKeyNames.Add(primaryKeyTokens.ElementAt(index).ToString());
                }
                PrimaryKey = new KSPrimaryKey(primaryKeyNames, Attributes);
            }
        }

        void PopulateRawRelationshipsFromJSONDictionary(JObject jsonDictionary)
        {
            JToken childRelationshipsToken;
            if (SDKCommons.CommonUtility.DictionaryUtility.TryGetValue(jsonDictionary, "relationships", out childRelationshipsToken))
            {
                // A value that is not an array leaves RawChildRelationships null even though the
                // key exists.
                RawChildRelationships = childRelationshipsToken as JArray;
                KSSyncLogger.Instance.LogTrace("Saved raw child relationships for object metadata " + FullyQualifiedName);
            }
            else
            {
                KSSyncLogger.Instance.LogInfo("Object metadata doesn't contain key relationships");
            }
        }

        /// <summary>
        /// Value&lt;String&gt; gives null for a missing key, and OrderedDictionary's indexer gives
        /// null for an unknown name, so both cases leave SoftDeleteField null. The flag is set on
        /// the same instance that is stored in Attributes.
        /// </summary>
        void PopulateSoftDeleteField(JObject jsonDictionary)
        {
            String softDeleteFieldName = jsonDictionary.Value<String>("softdelete_field");
            if (!String.IsNullOrWhiteSpace(softDeleteFieldName))
            {
                KSObjectAttribute attribute = Attributes[softDeleteFieldName] as KSObjectAttribute;
                if (attribute != null)
                {
                    SoftDeleteField = attribute;
                    SoftDeleteField.SoftDeletable = true;
                }
            }
        }

        /// <summary>
        /// A missing "operations" key yields null and leads only to the no-operations warning. A
        /// value that cannot be read as a JSON object throws, is logged, and also ends in that
        /// warning. A non-empty object is parsed into KSOperations with the namespace's shared
        /// dependency maps and this object's Name as the root, and any failure there is logged and
        /// rethrown with the original as the inner exception. Operations stays null unless that
        /// parse succeeds.
        /// </summary>
        void PopulateOperations(JObject jsonDictionary)
        {
            JObject operationObjectJson = null;
            try
            {
                operationObjectJson = jsonDictionary.Value<JObject>("operations");
            }
            catch (Exception exception)
            {
                KSSyncLogger.Instance.LogWarning("Operations Key is missing in the metadata. This will disable hierarchical sync for the object: " + Name
                    + " Exception: " + exception.ToString());
            }
            if (operationObjectJson != null && operationObjectJson.Count > 0)
            {
                try
                {
                    Operations = new KSOperations(operationObjectJson, ParentNamespaceMetadata.ForwardHierarchicalDependencyDictionary,
                    ParentNamespaceMetadata.ReverseHierarchicalDependencyDictionary, Name);
                }
                catch (Exception exception)
                {
                    KSSyncLogger.Instance.LogError("Couldn't parse object attributes operations in object metadata " + FullyQualifiedName + ". Due to "
                        + exception.ToString());
                    throw new KSOfflineObjectsException(KSSyncErrorCodes.SetupObjectAttributeMetadataParseError, "OfflineObjectsError", "Error parsing object attributes in object metadata", exception);
                }
            }
            else
            {
                KSSyncLogger.Instance.LogWarning("No operations are defined for the object with name: " + Name);
            }
        }
        #endregion

        #region Helper methods
        /// <summary>
        /// Null relationships are ignored; the same relationship added twice is stored twice.
        /// </summary>
        internal void AddParentRelationship(KSRelationship relationship)
        {
            if (relationship != null)
            {
                ParentRelationships.Add(relationship);
            }
        }

        internal void AddChildRelationship(KSRelationship relationship)
        {
            if (relationship != null)
            {
                ChildRelationships.Add(relationship);
            }
        }

        /// <summary>
        /// Returns three statements, one each for the Main, Original and History tables, in that
        /// order.
        /// </summary>
        internal List<string> GetDDLQueries()
        {
            return new List<string>
            {
                KSSQLQueryCreator.GetSqlQuery(this, KSTableType.Main),
                KSSQLQueryCreator.GetSqlQuery(this, KSTableType.Original),
                KSSQLQueryCreator.GetSqlQuery(this, KSTableType.History)
            };
        }
        #endregion
    }
}
