/*
 * Root of the parsed metadata tree: namespaces kept in insertion order, each holding its object
 * metadata. The JSON constructor works in a fixed order. First it reads the status fields, the
 * namespaces (handing each one this root) and the upload-cache flag. Next it links relationships,
 * which must wait until every namespace exists because a relationship finds its target object by
 * name through this root. Last it sorts each namespace's hierarchical dependency maps. Lookups by
 * qualified name or by a flat index, and DDL generation, walk namespaces and their objects in that
 * stored order.
 */
using System;
using SDKCommons.CommonUtility;
using OfflineObjects.Exceptions;
using OfflineObjects.MetadataParser.Constants;
using OfflineObjects.Constants;

using System.Collections.Specialized;
using System.Collections.Generic;

using Newtonsoft.Json.Linq;
using OfflineObjects.Utils;
using OfflineObjects.Setup.Utils;
using OfflineObjects.Logger;

namespace OfflineObjects.ObjectModel
{
    internal class KSRootMetadataObject
    {
        internal int OpStatus { get; private set; }
        internal int HttpStatusCode { get; private set; }
        internal string Timestamp { get; private set; }
        internal bool IsUploadCacheEnabled { get; private set; }
        /// <summary>
        /// Keyed by namespace name and also read by position, which NamespaceAtIndex and
        /// GetObjectAt rely on to keep parse order.
        /// </summary>
        internal OrderedDictionary NamespaceMetadataDictionary { get; private set; } 

        KSNamespaceMetadata NamespaceAtIndex(int index)
        {
            KSNamespaceMetadata namespaceMetadata = null;

            // An out-of-range index yields null rather than an exception.
            if (index >= 0 && index < NamespaceMetadataDictionary.Count)
            {
                namespaceMetadata = NamespaceMetadataDictionary[index] as KSNamespaceMetadata;
            }

            return namespaceMetadata;
        }

        /// <summary>
        /// Builds an empty tree with no parsing, so no timestamp check and no relationship linking
        /// take place.
        /// </summary>
        internal KSRootMetadataObject()
        {
            NamespaceMetadataDictionary = new OrderedDictionary();
        }

        internal KSRootMetadataObject(JObject jsonDictionary)
        {
            NamespaceMetadataDictionary = new OrderedDictionary();
            ParseMetadata(jsonDictionary);
            LinkRelationships();
            OrderUploadHierarchies();
        }

        internal KSObjectMetadata ObjectMetadata(string fullyQualifiedName)
        {
            // The qualified name is split into its object and namespace parts, then resolved by
            // the two-argument overload.
            string objectName = fullyQualifiedName.ObjectNameFromFullyQualifiedName();
            string namespaceName = fullyQualifiedName.NamespaceNameFromFullyQualifiedName();

            return ObjectMetadata(namespaceName, objectName);
        }
        /// <summary>
        /// Treats the objects of all namespaces as one flat sequence. With namespaces of 3 and 2
        /// objects, index 4 fails 4 &lt; 3 and drops to 1, then returns the second namespace's
        /// object at position 1. Index 5 or a negative index returns null.
        /// </summary>
        internal KSObjectMetadata GetObjectAt(int index)
        {
            int currentObjectIndex = index;
            KSObjectMetadata objectMetadata = null;

            if (currentObjectIndex >= 0)
            {
                KSNamespaceMetadata currentNamespace = null;
                for (int namespaceCounter = 0;namespaceCounter < NamespaceMetadataDictionary.Count; namespaceCounter++ )
                {
                    currentNamespace = NamespaceAtIndex(namespaceCounter);
                    int totalObjectsInNamespace = currentNamespace.ObjectMetadataDictionary.Count;
                    if (currentObjectIndex < currentNamespace.ObjectMetadataDictionary.Count)
                    {
                        objectMetadata = currentNamespace.ObjectAtIndex(currentObjectIndex);
                        break;
                    }
                    else
                    {
                        currentObjectIndex -= totalObjectsInNamespace;
                    }
                }
            }

            return objectMetadata;
        }
        /// <summary>
        /// Concatenates each object's DDL queries, namespaces in stored order and objects in their
        /// namespace's order.
        /// </summary>
        internal List<string> GenerateDDLQueriesForObjects()
        {
            List<string> ddlQueries = new List<string>();
            int totalNamespaces = NamespaceMetadataDictionary.Count;
            KSNamespaceMetadata namespaceMetadata = null;
            for (int counter = 0; counter < totalNamespaces; counter++)
            {
                namespaceMetadata = NamespaceAtIndex(counter);
                ddlQueries.AddRange(GenerateDDLQueriesForObjectsOfNamespace(namespaceMetadata));
            }

            return ddlQueries;
        }

        static List<string> GenerateDDLQueriesForObjectsOfNamespace(KSNamespaceMetadata namespaceMetadata)
        {
            List<string> ddlQueries = new List<string>();
            int totalObjects = namespaceMetadata.ObjectMetadataDictionary.Count;
            KSObjectMetadata objectMetadata = null;

            for (int counter = 0; counter < totalObjects; counter++)
            {
                objectMetadata =  namespaceMetadata.ObjectAtIndex(counter);
                ddlQueries.AddRange(GetDDLQueriesForObjectMetadata(objectMetadata));
            }

            return ddlQueries;
        }

        static List<string> GetDDLQueriesForObjectMetadata(KSObjectMetadata objectMetadata)
        {
            return objectMetadata.GetDDLQueries();
        }
        internal KSObjectMetadata ObjectMetadata(string namespaceName, string objectName)
        {
            // Only the namespace name is normalized; the object name must match its key exactly.
            namespaceName = namespaceName.NormalizeNamespaceName();
            KSObjectMetadata objectMetadata = null;
            // A namespace name that is blank after normalization returns null without logging.
            if (!(string.IsNullOrWhiteSpace(namespaceName)))
            {
                if (NamespaceMetadataDictionary.Contains(namespaceName))
                {
                    if (NamespaceMetadataDictionary[namespaceName] is KSNamespaceMetadata namespaceMetadata)
                    {
                        if (namespaceMetadata.ObjectMetadataDictionary.Contains(objectName))
                        {
                              objectMetadata = namespaceMetadata.ObjectMetadataDictionary[objectName] as KSObjectMetadata;
                        }
                        else
                        {
                            // A found namespace without the object logs and returns null; callers
                            // such as KSRelationship treat null as an unresolved name.
                            KSSyncLogger.Instance.LogInfo("Object metadata dictionary in doesn't contain object metdata with key " + objectName);

                        }
                    }
                }
                else
                {
                    KSSyncLogger.Instance.LogInfo("Namespace metadata dictionary doesn't contain key " + namespaceName);

                }
            }
            return objectMetadata;
        }

        void ParseMetadata(JObject jsonDictionary)
        {

            PopulateNetworkMetadataFromJSONDictionary(jsonDictionary);
            PopulateNamespaceMetadataDictionaryFromJSONDictionary(jsonDictionary);

            populateIsCachingEnabled(jsonDictionary);
        }

        private void populateIsCachingEnabled(JObject jsonObjectMetadata)
        {
            // True only when "uploadCache" is present and its string form parses as true, case
            // ignored; a missing, false or unparseable value gives false.
            IsUploadCacheEnabled = bool.TryParse(jsonObjectMetadata.Value<string>("uploadCache"), out bool valueRetrieved) && valueRetrieved;
        }

        void PopulateNetworkMetadataFromJSONDictionary(JObject jsonDictionary)
        {
            if (DictionaryUtility.TryGetValue(jsonDictionary, "opstatus", out JToken opStatus))
            {
                // A missing opstatus defaults to 0, and a missing httpStatusCode to
                // KSNetworkConstants.HttpOk.
                OpStatus = opStatus.Value<int>();
            }
            else
            {
                OpStatus = 0;
                KSSyncLogger.Instance.LogInfo("Metadata dictionary doesn't contain key opstatus");

            }
            if (DictionaryUtility.TryGetValue(jsonDictionary, "timestamp", out JToken timeStamp))
            {
                Timestamp = timeStamp.Value<string>();
            }
            else
            {
                Timestamp = string.Empty;
                KSSyncLogger.Instance.LogInfo("Metadata dictionary doesn't contain key timestamp");

            }
            if (DictionaryUtility.TryGetValue(jsonDictionary, "httpStatusCode", out JToken httpStatusCode))
            {
                HttpStatusCode = httpStatusCode.Value<int>();
            }
            else
            {
                HttpStatusCode = KSNetworkConstants.HttpOk;
                KSSyncLogger.Instance.LogInfo("Metadata dictionary doesn't contain key httpStatusCode");

            }
            // The timestamp is mandatory: a missing, empty or whitespace value aborts parsing with
            // SetupEmptyMetadataDeltaContext.
            if (string.IsNullOrWhiteSpace(Timestamp))
            {
                throw new KSOfflineObjectsException(KSSyncErrorCodes.SetupEmptyMetadataDeltaContext, "OfflineObjectsError", "Metadata JSON from server does not contain TIMESTAMP key");
            }
        }
        void PopulateNamespaceMetadataDictionaryFromJSONDictionary(JObject jsonDictionary)
        {
            try
            {
                // A missing "namespaces" key throws, while a present but empty or non-array value
                // adds no namespaces and raises no error.
                if (jsonDictionary.TryGetValue("namespaces", out JToken value))
                {
                    if (value is JArray namespacesArray && namespacesArray.Count > 0)
                    {
                        for (int nameSpaceCounter = 0; nameSpaceCounter < namespacesArray.Count; nameSpaceCounter++)
                        {
                            JObject namespaceObject = namespacesArray[nameSpaceCounter] as JObject;
                            KSNamespaceMetadata namespaceMetadata = NamespaceMetadataObjectFromJSONDictionary(namespaceObject);
                            string namespaceName = namespaceMetadata.Name;
                            // A blank name is stored under a fixed substitute key.
                            // OrderedDictionary.Add throws on a duplicate key, so two unnamed
                            // namespaces, or two with the same name, fail the whole parse through
                            // the catch below.
                            if (string.IsNullOrWhiteSpace(namespaceName))
                            {
                                // Substituting a proxy value
                                NamespaceMetadataDictionary.Add("lordevel_unnamed", namespaceMetadata);
                            }
                            else
                            {
                                NamespaceMetadataDictionary.Add(namespaceName, namespaceMetadata);
                            }
                        }
                    }
                }
                else
                {
                    throw new KSOfflineObjectsException(KSSyncErrorCodes.SetupMetadataNamespacesNil, "OfflineObjectsError", "Namespace cannot be null or empty in the metadata");
                }
            }
            catch (Exception exception)
            {
                // Rewraps every failure, the missing-key exception above included, under the
                // SetupMetadataNamespacesNil code.
                throw new KSOfflineObjectsException(KSSyncErrorCodes.SetupMetadataNamespacesNil, "OfflineObjectsError", "Namespace cannot be null or empty in the metadata", exception);
            }
        }

        KSNamespaceMetadata NamespaceMetadataObjectFromJSONDictionary(JObject namespaceDictionary)
        {
            // Passes this root into each namespace, so objects inside it can later resolve other
            // objects by name.
            return new KSNamespaceMetadata(namespaceDictionary, this);
        }

        void LinkRelationships()
        {
            SetupObjectRelationships();
        }

        void SetupObjectRelationships()
        {
            // Visits every object of every namespace, so all relationships are linked only once
            // the whole tree exists.
            foreach(KSNamespaceMetadata namespaceMetadata in NamespaceMetadataDictionary.Values)
            {
                foreach (KSObjectMetadata objectMetadata in namespaceMetadata.ObjectMetadataDictionary.Values)
                {
                    SetupRelationshipForObject(objectMetadata);
                }
            }
        }

        private static void SetupRelationshipForObject(KSObjectMetadata objectMetadata)
        {
            try
            {
                JArray relationshipsArray = objectMetadata.RawChildRelationships;
                JObject relationshipObjectDictionary = null;

                KSRelationshipType relationshipType = KSRelationshipType.None;

                for (int relationshipCounter = 0; relationshipCounter < relationshipsArray.Count; relationshipCounter++)
                {
                    relationshipObjectDictionary = relationshipsArray[relationshipCounter] as JObject;
                    // Entries with no "type" key are logged and skipped; entries with an unknown
                    // type abort the parse.
                    if (DictionaryUtility.TryGetValue(relationshipObjectDictionary, "type", out JToken type))
                    {
                        // TryParse ignores case and assigns its out value on every call, so a
                        // value left over from an earlier entry never carries into the next one.
                        Enum.TryParse(type?.ToString() ?? string.Empty, true, out relationshipType);
                        // OneToOne passes here as well; the KSRelationship constructor turns it
                        // into OneToMany.
                        if (relationshipType == KSRelationshipType.OneToMany || relationshipType == KSRelationshipType.ManyToOne || relationshipType == KSRelationshipType.OneToOne)
                        {
                            AddParentAndChildRelationship(new KSRelationship(objectMetadata, relationshipObjectDictionary));
                        }
                        else
                        {
                            KSSyncLogger.Instance.LogError("Relationship type should be either one2many/many2one.");

                            throw new KSOfflineObjectsException(KSSyncErrorCodes.SetupInvalidRelationshipType, "OfflineObjectsError", "Invalid relationship type found. Supported types are 'One To Many', 'Many To One' and 'One To One'");
                        }
                    }
                    else
                    {
                        KSSyncLogger.Instance.LogInfo("Relationship dicitonary doesn't contain key type");

                    }
                }
            }
            catch (Exception exception)
            {
                // A failure inside KSRelationship reaches callers wrapped twice, once by its
                // constructor and again here.
                throw new KSOfflineObjectsException(KSSyncErrorCodes.SetupUnableToParseMetadataJSONRelationship, "OfflineObjectsError", "Error parsing relationships", exception);
            }
        }
        private static void AddParentAndChildRelationship(KSRelationship relationship)
        {
            // For one-to-many the declaring object is the parent and the target the child;
            // many-to-one swaps them. If object A declares many-to-one to B, B gets the child
            // relationship and A the parent relationship.
            if (relationship.Type == KSRelationshipType.OneToMany)
            {
                AddRelationshipToParent(relationship, relationship.SourceObject);
                AddRelationshipToChild(relationship, relationship.TargetObject);
            }
            else
            {
                // Only ManyToOne reaches this branch, since the constructor rejects other types
                // and turns OneToOne into OneToMany.
                AddRelationshipToParent(relationship, relationship.TargetObject);
                AddRelationshipToChild(relationship, relationship.SourceObject);
            }
        }

        private static void AddRelationshipToParent(KSRelationship relationship, KSObjectMetadata parent)
        {
            parent.AddChildRelationship(relationship);
        }

        private static void AddRelationshipToChild(KSRelationship relationship, KSObjectMetadata child)
        {
            child.AddParentRelationship(relationship);
        }

        void OrderUploadHierarchies()
        {
            SortUploadHierarchies();
        }
        void SortUploadHierarchies()
        {
            // Each namespace sorts its own maps; the sort runs after linking, once every parent
            // and child relationship is attached.
            foreach (System.Collections.DictionaryEntry item in NamespaceMetadataDictionary)
            {
                (item.Value as KSNamespaceMetadata).SortHierarchicalDependencyMapsByParentHierarchyFirst();
            }
        }
    };
}
