/*
 * Turns one relationship entry of an object's metadata JSON into a typed link between a source
 * object and a target object, plus the sets of attributes on each side that join them. The source
 * object is the object that owns the entry. The target is found by its fully qualified name
 * through the root metadata, reached from the source object, so SourceObject must be set before
 * any other parsing. Missing optional keys are logged and fall back to defaults. A target that
 * cannot be resolved, or a listed attribute that exists but is not a KSObjectAttribute, raises a
 * KSOfflineObjectsException. The constructor rewraps every failure as a relationship-parse error.
 */
using System;
using System.Collections.Generic;

using Newtonsoft.Json.Linq;
using SDKCommons.CommonUtility;
using OfflineObjects.Constants ;
using OfflineObjects.MetadataParser.Constants;
using OfflineObjects.Exceptions;
using OfflineObjects.Logger;

namespace OfflineObjects.ObjectModel
{
    internal class KSRelationship
    {
        internal string Name { get; private set; }
        internal bool Cascade { get; private set;}
        internal KSAction Action { get; private set;}
        internal bool BackendCascadeSupport { get; private set;}
        internal KSRelationshipType Type { get; private set; }

        internal KSObjectMetadata SourceObject { get; private set; }
        internal HashSet<KSObjectAttribute> SourceAttributes { get; private set; }

        internal KSObjectMetadata TargetObject { get; private set; }
        internal HashSet<KSObjectAttribute> TargetAttributes { get; private set; }

        /// <summary>
        /// Must run before PopulateDataFromJSONDictionary, because the attribute population methods
        /// add into these two sets.
        /// </summary>
        private void DoInitialization()
        {
            Cascade = false;
            BackendCascadeSupport = false;

            SourceAttributes = new HashSet<KSObjectAttribute>();
            TargetAttributes = new HashSet<KSObjectAttribute>();
        }

        /// <summary>
        /// Reads name, cascade, backend_cascade_support, action and target_object in turn;
        /// source_fields and target_fields are read only once the target object has been resolved,
        /// since target attribute names are checked against it.
        /// </summary>
        private void PopulateDataFromJSONDictionary(JObject jsonDictionary)
        {
            if (DictionaryUtility.TryGetValue(jsonDictionary, "name", out JToken jsonName))
            {
                Name = jsonName.ToString();
            }
            else
            {
                Name = string.Empty;
                KSSyncLogger.Instance.LogInfo("Metadata dictionary doesn't contain key name");

            }


            //cascade
            if (DictionaryUtility.TryGetValue(jsonDictionary, "cascade", out JToken jsoncascadeValue))
            {
                // A value that cannot convert to bool throws here; the constructor's catch then
                // rewraps it.
                Cascade = jsoncascadeValue.ToObject<bool>();
            }
            else
            {
                Cascade = false;
                KSSyncLogger.Instance.LogInfo("Metadata dictionary doesn't contain key cascade");


            }


            //backend_cascade
            if (DictionaryUtility.TryGetValue(jsonDictionary, "backend_cascade_support", out JToken
                jsonBackendCascadeSupport))
            {
                BackendCascadeSupport = jsonBackendCascadeSupport.ToObject<bool>();
            }
            else
            {
                BackendCascadeSupport = false;
                KSSyncLogger.Instance.LogInfo("Metadata dictionary doesn't contain key backend_cascade_support");


            }


            //action
            string actionString = string.Empty;
            if (DictionaryUtility.TryGetValue(jsonDictionary, "action", out JToken jsonAction))
            {
                actionString = jsonAction.ToString();
            }
            else
            {
                KSSyncLogger.Instance.LogInfo("Metadata dictionary doesn't contain key action");


            }
            // Parsing ignores case; when the key is missing or the text matches no KSAction name,
            // Action keeps its default enum value.
            if (Enum.TryParse(actionString, true, out KSAction actionInstance))
            {
                Action = actionInstance;
            }

            //target_object
            string targetObjectName = string.Empty;
            if (DictionaryUtility.TryGetValue(jsonDictionary, "target_object", out JToken
                jsonTargetObject))
            {
                targetObjectName = jsonTargetObject.ToString();
            }
            else
            {
                KSSyncLogger.Instance.LogInfo("Metadata dictionary doesn't contain key target_object");

            }
            // A missing target_object leaves the name empty; any name that resolves to no object
            // reaches the throw below.
            TargetObject = RootMetaDataObject().ObjectMetadata(targetObjectName);
            if (TargetObject != null)
            {
                if (DictionaryUtility.TryGetValue(jsonDictionary, "source_fields", out JToken
                    jsonSourceFields))
                {
                    // The value is expected to be a JSON array; anything else arrives as null, and
                    // the exception raised in the loop is rewrapped by the constructor's catch.
                    PopulateSourceAttributesFromJSONDictionary(jsonSourceFields as JArray);
                }
                else
                {
                    KSSyncLogger.Instance.LogInfo("Metadata dictionary doesn't contain key source_fields");

                }
                if (DictionaryUtility.TryGetValue(jsonDictionary, "target_fields", out JToken jsonTargetFields))
                {
                    PopulateTargetAttributesFromJSONDictionary(jsonTargetFields as JArray);
                }
                else
                {
                    KSSyncLogger.Instance.LogInfo("Metadata dictionary doesn't contain key target_fields");

                }
            }
            else
            {
                // The message names the source object, its namespace and its object service, so
                // the bad entry can be located in the metadata.
                string message = "Incorrect target object name " + targetObjectName + " found in relationship of object "
                    + SourceObject.FullyQualifiedName + " in namespace " + SourceObject.ParentNamespaceMetadata.Name +
                    " in object service " + SourceObject.ObjectServiceName;

                throw new KSOfflineObjectsException(KSSyncErrorCodes.SetupUnableToParseMetadataJSONRelationship, "OfflineObjectsError", "Error parsing relationships. " + message);
            }
        }

        /// <summary>
        /// Returns null while SourceObject is unset; the constructor assigns SourceObject before
        /// populating, so lookups made during parsing have a source object to walk up from.
        /// </summary>
        KSRootMetadataObject RootMetaDataObject()
        {
            KSRootMetadataObject rootMetaData = null;

            if (SourceObject != null)
            {
                rootMetaData = SourceObject.ParentNamespaceMetadata.ParentRootMetadata;
            }

            return rootMetaData;
        }

        internal KSRelationship(KSObjectMetadata objectMetadata, JObject jsonDictionary)
        {
            try
            {
                string relationshipTypeString = string.Empty;
                if (DictionaryUtility.TryGetValue(jsonDictionary, "type", out JToken jsonType))
                {
                    relationshipTypeString = jsonType.ToString();
                }
                else
                {
                    KSSyncLogger.Instance.LogInfo("Object metadata dictionary doesn't contain key type");

                }
                // When "type" is missing or unparseable, Type keeps its default enum value and is
                // judged by the checks below.
                if (Enum.TryParse(relationshipTypeString, true, out KSRelationshipType relationshipType))
                {
                    Type = relationshipType;
                }
                // OneToOne is stored as OneToMany, so everything after this treats it exactly like
                // one-to-many, with the source object as parent.
                if (Type.Equals(KSRelationshipType.OneToOne))
                {
                    Type = KSRelationshipType.OneToMany;
                }
                if ((Type.Equals(KSRelationshipType.OneToMany)) || (Type.Equals(KSRelationshipType.ManyToOne)))
                {
                    // Assigned before initialization and population, because the target lookup and
                    // every error message read SourceObject.
                    SourceObject = objectMetadata;
                    DoInitialization();
                    PopulateDataFromJSONDictionary(jsonDictionary);
                }
                else
                {
                    // Thrown inside the try, so the catch below rewraps it; callers see the
                    // parse-error code with this exception as the inner exception.
                    throw new KSOfflineObjectsException(KSSyncErrorCodes.SetupInvalidRelationshipType, "OfflineObjectsError", "Invalid relationship type found. Supported types are 'One To Many', 'Many To One' and 'One To One'");
                }
            }
            catch (Exception exception)
            {
                // Catches every exception, this class's own included, so a failed construction
                // always surfaces as SetupUnableToParseMetadataJSONRelationship.
                throw new KSOfflineObjectsException(KSSyncErrorCodes.SetupUnableToParseMetadataJSONRelationship, "OfflineObjectsError", "Error parsing relationships: JSON exception caught", exception);
            }
        }

        private void PopulateSourceAttributesFromJSONDictionary(JArray sourceAttributeArray)
        {
            for (int counter = 0; counter < sourceAttributeArray.Count; counter++)
            {
                string sourceAttributeName = sourceAttributeArray[counter].Value<string>();
                // Blank names and names not among the source object's attributes are skipped
                // without error; only a name whose entry is not a KSObjectAttribute throws. For
                // example, ["id", "", "unknown"] yields a set holding just the "id" attribute. A
                // repeated name resolves to the same entry, which the HashSet stores once.
                if (!(string.IsNullOrWhiteSpace(sourceAttributeName)) && SourceObject.Attributes.Contains(sourceAttributeName))
                {
                    if (SourceObject.Attributes[sourceAttributeName] is KSObjectAttribute sourceAttribute)
                    {
                        SourceAttributes.Add(sourceAttribute);
                    }
                    else
                    {
                        string message = "Incorrect source attribute name " + sourceAttributeName + " found in relationship of object "
                            + SourceObject.FullyQualifiedName + " in namespace " + SourceObject.ParentNamespaceMetadata.Name +
                            " in object service " + SourceObject.ObjectServiceName;

                        throw new KSOfflineObjectsException(KSSyncErrorCodes.SetupUnableToParseMetadataJSONRelationship, "OfflineObjectsError", "Error parsing relationships. " + message);
                    }
                }
            }
        }

        private void PopulateTargetAttributesFromJSONDictionary(JArray targetAttributeArray)
        {
            for (int counter = 0; counter < targetAttributeArray.Count; counter++)
            {
                string targetAttributeName = targetAttributeArray[counter].Value<string>();
                // Same rules as for source attributes, but names are checked against the target
                // object's attributes.
                if (!(string.IsNullOrWhiteSpace(targetAttributeName)) && TargetObject.Attributes.Contains(targetAttributeName))
                {
                    if (TargetObject.Attributes[targetAttributeName] is KSObjectAttribute targetAttribute)
                    {
                        TargetAttributes.Add(targetAttribute);
                    }
                    else
                    {
                        // The message still describes the source object, since that is the object
                        // whose metadata declares the relationship.
                        string message = "Incorrect target attribute name " + targetAttributeName + " found in relationship of object "
                            + SourceObject.FullyQualifiedName + " in namespace " + SourceObject.ParentNamespaceMetadata.Name +
                            " in object service " + SourceObject.ObjectServiceName;

                        throw new KSOfflineObjectsException(KSSyncErrorCodes.SetupUnableToParseMetadataJSONRelationship, "OfflineObjectsError", "Error parsing relationships. " + message);
                    }
                }
            }
        }
    }
}
