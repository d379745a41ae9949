/*
 * Holds one namespace's object metadata, built either empty from a name or from a JSON dictionary
 * with "name" and "objects" keys, together with parent/child dependency maps keyed by object name.
 * Each KSObjectMetadata parsed here receives this instance, and its operations parsing reads this
 * namespace's forward and reverse maps, so those maps must exist before any object is parsed.
 * Objects are kept in an OrderedDictionary keyed by name in array order, which ObjectAtIndex reads
 * by position. Once the forward map holds entries,
 * SortHierarchicalDependencyMapsByParentHierarchyFirst rebuilds OrderedHierarchicalObjectNameList
 * with parents ahead of children.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;

using OfflineObjects.Constants;
using OfflineObjects.Exceptions;
using OfflineObjects.Logger;
using OfflineObjects.Utils;

using Newtonsoft.Json.Linq;

namespace OfflineObjects.ObjectModel
{
    internal class KSNamespaceMetadata
    {
        #region Properties

        internal String Name { get; set; }

        internal KSRootMetadataObject ParentRootMetadata { get; set; }

        /// <summary>
        /// Keyed by object name with KSObjectMetadata values; insertion order follows the "objects"
        /// array, so positional reads in ObjectAtIndex match JSON order.
        /// </summary>
        internal OrderedDictionary ObjectMetadataDictionary { get; set; }

        // Key:{objName} Values:List of immediate child objs
        internal Dictionary<String, List<String>> ForwardHierarchicalDependencyDictionary { get; private set; }

        // Key:{objName} Values:List of immediate parent objs
        internal Dictionary<String, List<String>> ReverseHierarchicalDependencyDictionary { get; private set; }

        // List of object names in order 
        internal List<String> OrderedHierarchicalObjectNameList { get; private set; }
        #endregion

        #region Constructor
        /// <summary>
        /// Builds an empty namespace: the name goes through KSCommonUtils.NormalizeNamespaceName,
        /// ParentRootMetadata stays null and no objects are loaded.
        /// </summary>
        internal KSNamespaceMetadata(String name)
        {
            ObjectMetadataDictionary = new OrderedDictionary();
            ForwardHierarchicalDependencyDictionary = new Dictionary<string, List<string>>(KSConstants.CollectionDefaultCapacity);
            ReverseHierarchicalDependencyDictionary = new Dictionary<string, List<string>>(KSConstants.CollectionDefaultCapacity);
            OrderedHierarchicalObjectNameList = new List<string>(KSConstants.CollectionDefaultCapacity);
            Name = KSCommonUtils.NormalizeNamespaceName(name);
        }

        /// <summary>
        /// A missing "name" only logs and falls back to a fixed placeholder name, but a missing,
        /// non-array or empty "objects" value throws KSOfflineObjectsException. Unlike the other
        /// constructor, the name is taken as is, without normalizing.
        /// </summary>
        internal KSNamespaceMetadata(JObject jsonDictionary, KSRootMetadataObject parentRootMetadata)
        {
            // Collections and ParentRootMetadata are set before parsing because each object parsed
            // below receives this instance and reads its dependency maps.
            ObjectMetadataDictionary = new OrderedDictionary();
            ForwardHierarchicalDependencyDictionary = new Dictionary<string, List<string>>(KSConstants.CollectionDefaultCapacity);
            ReverseHierarchicalDependencyDictionary = new Dictionary<string, List<string>>(KSConstants.CollectionDefaultCapacity);
            OrderedHierarchicalObjectNameList = new List<string>(KSConstants.CollectionDefaultCapacity);
            ParentRootMetadata = parentRootMetadata;
            JToken nameToken;
            if (SDKCommons.CommonUtility.DictionaryUtility.TryGetValue(jsonDictionary, "name", out nameToken))
            {
                Name = nameToken.ToString();
            }
            else
            {
                KSSyncLogger.Instance.LogInfo("Namespace metadata dictionary doesn't contain key name");
                Name = "lordevel_unnamed";
            }

            JToken objectsToken;
            if (SDKCommons.CommonUtility.DictionaryUtility.TryGetValue(jsonDictionary, "objects", out objectsToken))
            {
                JArray objectDictionaries = objectsToken as JArray;
                if (objectDictionaries != null && objectDictionaries.Count > 0)
                {
                    PopulateGenericObjectMetadataListFromMetadataJson(objectDictionaries);
                    // Returning here is the only way past the throw below; every other path
                    // through the "objects" check ends in the exception.
                    return;
                }
            }
            throw new KSOfflineObjectsException(KSSyncErrorCodes.MetadataUnableToParseMetadataJsonNamesapceMetadata, "OfflineObjectsError", "Unable to parse namespace metadata");
        }

        /// <summary>
        /// Adds one KSObjectMetadata per array element, in order, leaving out objects whose name is
        /// blank. A repeated name makes OrderedDictionary.Add throw ArgumentException, which is not
        /// caught here. An element that is not a JSON object reaches the KSObjectMetadata
        /// constructor as null.
        /// </summary>
        void PopulateGenericObjectMetadataListFromMetadataJson(JArray objectDictionaries)
        {
            for (int i = 0; i < objectDictionaries.Count; i++)
            {
                JObject objectDictionary = objectDictionaries[i] as JObject;
                KSObjectMetadata objectMetadata = ObjectMetadataFromJSONDictionary(objectDictionary);
                if (!String.IsNullOrWhiteSpace(objectMetadata.Name))
                {
                    ObjectMetadataDictionary.Add(objectMetadata.Name, objectMetadata);
                }
            }
        }

        KSObjectMetadata ObjectMetadataFromJSONDictionary(JObject jsonDictionary)
        {
            return new KSObjectMetadata(jsonDictionary, this);
        }
        #endregion

        // Helper methods
        internal KSObjectMetadata ObjectAtIndex(int index)
        {
            KSObjectMetadata objectMetadata = null;
            // Out-of-range indexes return null instead of throwing; with 3 objects, index 3 or -1
            // gives null, as does any index on an empty dictionary.
            if (index >= 0 && index < ObjectMetadataDictionary.Count)
            {
                objectMetadata = ObjectMetadataDictionary[index] as KSObjectMetadata;
            }
            return objectMetadata;
        }

        /// <summary>
        /// Only objects that appear as keys in the forward map are ordered. The comparator returns
        /// 1 when the first object is a child of the second, so children sort after their parents,
        /// and other pairs are ordered by their depth in the hierarchy.
        /// </summary>
        internal void SortHierarchicalDependencyMapsByParentHierarchyFirst()
        {
            // The list is rebuilt from scratch on each call, replacing any earlier order.
            OrderedHierarchicalObjectNameList = new List<string>(ForwardHierarchicalDependencyDictionary.Keys);
            // List.Sort is not stable, so pairs without a direct parent/child link are ordered by
            // depth, which keeps every ancestor ahead of its descendants.
            Dictionary<string, int> depths = new Dictionary<string, int>();
            foreach (string objectName in OrderedHierarchicalObjectNameList)
            {
                // Depths are computed once up front so the comparator only does dictionary
                // lookups; each depth walk starts with a fresh visiting set.
                depths[objectName] = HierarchyDepth(objectName, new HashSet<string>());
            }
            OrderedHierarchicalObjectNameList.Sort((hierarchyOne, hierarchyTwo) =>
            {
                bool isObjectOneParentOfObjectTwo = IsHierarchyTwoParent(hierarchyOne, hierarchyTwo);
                if (isObjectOneParentOfObjectTwo)
                {
                    return 1;
                }
                else
                {
                    bool isObjectTwoParentOfObjectOne = IsHierarchyTwoParent(hierarchyTwo, hierarchyOne);
                    if (isObjectTwoParentOfObjectOne)
                    {
                        return -1;
                    }
                }
                // With no direct link either way, the shallower object comes first and equal
                // depths compare as 0. For A->[B] and B->[C], depths are A=0, B=1, C=2, so A sorts
                // before C although neither lists the other.
                return depths[hierarchyOne].CompareTo(depths[hierarchyTwo]);
            });
        }

        /// <summary>
        /// Returns the length of the longest parent chain above name. Every forward-map entry whose
        /// child list contains name counts as a parent, and the depth is one more than that
        /// parent's own depth. For A-&gt;[B], B-&gt;[C]: depth(C) = depth(B)+1 = (depth(A)+1)+1 =
        /// 2. The visiting set holds the names on the current path; a name met again on that path
        /// returns 0, so a cycle stops the recursion.
        /// </summary>
        private int HierarchyDepth(string name, HashSet<string> visiting)
        {
            int depth = 0;
            if (!visiting.Add(name))
            {
                return depth;
            }
            foreach (KeyValuePair<string, List<string>> entry in ForwardHierarchicalDependencyDictionary)
            {
                if (entry.Value.Contains(name))
                {
                    depth = Math.Max(depth, HierarchyDepth(entry.Key, visiting) + 1);
                }
            }
            // Removing name after its parents are walked lets it be reached again along a
            // different path, since only a repeat on the same path means a cycle.
            visiting.Remove(name);
            return depth;
        }

        /// <summary>
        /// True when the forward map lists hierarchyOne among hierarchyTwo's immediate children;
        /// only direct links count, not grandparents. The comparator calls it in both argument
        /// orders.
        /// </summary>
        bool IsHierarchyTwoParent(string hierarchyOne, string hierarchyTwo)
        {
            bool isParent = false;
            object childObjectList;
            if (SDKCommons.CommonUtility.DictionaryUtility.TryGetValue(ForwardHierarchicalDependencyDictionary, hierarchyTwo, out childObjectList))
            {
                // The looked-up value arrives as object and is cast back to List<string>; string
                // Equals here is ordinal and case-sensitive.
                foreach (string childObject in childObjectList as List<string>)
                {
                    if (childObject.Equals(hierarchyOne))
                    {
                        isParent = true;
                        break;
                    }
                }
            }
            return isParent;
        }
    }
}
