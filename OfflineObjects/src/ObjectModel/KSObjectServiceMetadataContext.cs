/*
 * Collects the state of one object service: the version, metadata URL and URL from a context
 * dictionary, and the stored metadata JSON, delta context and version from the offline metadata
 * table. The constructor reads the dictionary first and then runs a select query keyed by Name
 * through KSSyncDatabaseHelper, so building an instance touches the database.
 * DoesMetadataTableContainObjectService reports whether that lookup produced a non-blank delta
 * context.
 */
using System;
using System.Collections.Generic;

using OfflineObjects.Database;
using OfflineObjects.Logger;
using OfflineObjects.MetadataParser;

namespace OfflineObjects.ObjectModel
{
    internal class KSObjectServiceMetadataContext
    {
        #region metadata(.js) props
        internal String Url { get; set; }

        internal String MetadataJSONString { get; set; }
        #endregion

        #region OfflineObject_metadata table props
        internal String Name { get; private set; }

        /// <summary>
        /// Version given in the context dictionary; OfflineObjectServiceVersion holds the version
        /// stored in the metadata table row.
        /// </summary>
        internal String ObjectServiceVersion { get; set; }

        internal String DeltaContext { get; private set; }

        internal String OfflineObjectServiceVersion { get; private set; }

        internal String MetadataURL { get; private set; }

        #endregion

        #region helper methods
        /// <summary>
        /// False when no row was found (DeltaContext stays null), when the row lacks deltaContext
        /// (set to empty) or when the stored value is not a string.
        /// </summary>
        internal bool DoesMetadataTableContainObjectService()
        {
            return !String.IsNullOrWhiteSpace(DeltaContext);
        } 
        #endregion

        #region  Constructor
        /// <summary>
        /// Each missing dictionary key is only logged and leaves its property null. Name is
        /// assigned before the table lookup because the select query is built from it.
        /// </summary>
        internal KSObjectServiceMetadataContext(String name, Dictionary<string, string> objectServiceContext)
        {
            Name = name;

            String version;
            if (SDKCommons.CommonUtility.DictionaryUtility.TryGetValue(objectServiceContext, "version", out version))
            {
                ObjectServiceVersion = version;
            }
            else
            {
                KSSyncLogger.Instance.LogInfo("Objects ervice context doesn't contain key version");
            }

            String metadataURL;
            if (SDKCommons.CommonUtility.DictionaryUtility.TryGetValue(objectServiceContext, "metadata_url", out metadataURL))
            {
                MetadataURL = metadataURL;
            }
            else
            {
                KSSyncLogger.Instance.LogInfo("Object service context doesn't contain key metadata_url");
            }

            String url;
            if (SDKCommons.CommonUtility.DictionaryUtility.TryGetValue(objectServiceContext, "url", out url))
            {
                Url = url;
            }
            else
            {
                KSSyncLogger.Instance.LogInfo("Object service context doesn't contain key url");
            }
            SetMetadataJSONAndDeltaContextIfMetadataTableExists();
        }

        // Comes into picture only when there are new object services in metadata while applying pure delta.
        void SetMetadataJSONAndDeltaContextIfMetadataTableExists()
        {
            // When the query returns null or no rows, MetadataJSONString, DeltaContext and
            // OfflineObjectServiceVersion all stay null; when a row exists, a missing column sets
            // the empty string instead.
            List<Dictionary<String, Object>> metadataFromMetadataTable = GetMetadataJSONAndDeltaContextFromMetadataTable();
            if (metadataFromMetadataTable != null && metadataFromMetadataTable.Count > 0)
            {
                // Only the first row is used; any further rows returned for the same name are
                // ignored.
                var metadataRecord= metadataFromMetadataTable[0];

                object metadataJSON;
                if (SDKCommons.CommonUtility.DictionaryUtility.TryGetValue(metadataRecord,"metadataJSON",out metadataJSON))
                {
                    // A stored value that is not a string becomes null through the as cast, and
                    // the same applies to the two columns below.
                    MetadataJSONString = metadataJSON as String;
                }
                else
                {
                    MetadataJSONString = String.Empty;
                    KSSyncLogger.Instance.LogInfo("Metadata record doesn't contain key metadataJSON");
                }

                object deltaContext;
                if (SDKCommons.CommonUtility.DictionaryUtility.TryGetValue(metadataRecord, "deltaContext", out deltaContext))
                {
                    DeltaContext = deltaContext as String;
                }
                else
                {
                    DeltaContext = String.Empty;
                    KSSyncLogger.Instance.LogInfo("Metadata record doesn't contain key deltaContext");
                }

                object version;
                if (SDKCommons.CommonUtility.DictionaryUtility.TryGetValue(metadataRecord, "version", out version))
                {
                    OfflineObjectServiceVersion = version as String;
                }
                else
                {
                    OfflineObjectServiceVersion = String.Empty;
                    KSSyncLogger.Instance.LogInfo("Metadata record doesn't contain key version");
                }
            }
        }

        List<Dictionary<String, Object>> GetMetadataJSONAndDeltaContextFromMetadataTable()
        {
            List<Dictionary<String, Object>> metadataFromMetadataTable = KSSyncDatabaseHelper.ExecuteSelectQuery(KSSQLQueryCreator.GetSQLSelectQueryForMetadataJSONAndDeltaContextFromMetadataTable(Name));
            return metadataFromMetadataTable;
        }
        #endregion
    }
}
