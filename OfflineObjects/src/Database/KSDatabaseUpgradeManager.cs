/*
 * Reads the stored database schema version from the properties table, creating that table when it
 * is missing, and compares it with the latest version. When the two differ it enters an upgrade
 * block. Any KSOfflineObjectsException raised there is rethrown as a DBSchemaUpgradeFailed error.
 * A finally step then records the new version, but only if one was set. One shared instance holds
 * the version read by the most recent PerformUpgrade call.
 */
using System;
using OfflineObjects.Exceptions;
using OfflineObjects.Logger;
using OfflineObjects.MetadataParser;
using OfflineObjects.Utils;
using SDKCommons.Database;
using SDKCommons.Exceptions;
using OfflineObjects.Constants;


namespace OfflineObjects.Database
{
    /**
     * This class takes care of performing Database upgrades,
     **/
    class KSDatabaseUpgradeManager : IDatabaseUpgrade
    {
        /// <summary>
        /// Lazy builds the single instance on the first read of Instance, and the private
        /// constructor keeps other code from making more.
        /// </summary>
        private static readonly Lazy<KSDatabaseUpgradeManager> lazy = new Lazy<KSDatabaseUpgradeManager>(() => new KSDatabaseUpgradeManager());
        /// <summary>
        /// Overwritten on every PerformUpgrade call with the version read from the database.
        /// </summary>
        internal KSDatabaseSchemaVersion dbSchemaVersion;

        private KSDatabaseUpgradeManager() { }

        public static KSDatabaseUpgradeManager Instance
        {
            get { return lazy.Value; }
        }

        public void PerformUpgrade()
        {
            int targetVersion = 0;
            // Reading the version can create the properties table as a side effect, so this must
            // run before any step that reads or writes that table.
            dbSchemaVersion = GetDBSchemaVersion();

            KSSyncLogger.Instance.LogInfo("Current version of database :" + dbSchemaVersion);

            // will be zero if the installation is fresh install, in which no upgrade required
            if (dbSchemaVersion == 0 || dbSchemaVersion == GetLatestDatabaseSchemaVersion())
            {
                KSSyncLogger.Instance.LogInfo("Database schema upgrade is not required.");
                return;
            }

            // dbSchemaVersion less than latest database schema version
            KSSyncLogger.Instance.LogInfo("Database schema upgrade is required");
            try
            {
                switch (dbSchemaVersion)
                {
                }
            }
            catch (KSOfflineObjectsException offlineObjectsException)
            {
                KSSyncLogger.Instance.LogError("exception occured while upgarding the db " + offlineObjectsException.Message);
                // The original exception is kept as the inner exception so its cause survives.
                // Exceptions of other types are not caught here and pass through unwrapped.
                throw new KSOfflineObjectsException(KSSyncErrorCodes.DBSchemaUpgradeFailed, KSSyncErrorDomains.OfflineObjects,
                        String.Format("{0}: {1}", KSSyncErrorMessages.DBSchemaUpgradeFailed, offlineObjectsException.Message), offlineObjectsException);
            }
            finally
            {
                // This runs both on success and after the rethrow above. A targetVersion of zero
                // means no version is written to the table.
                if (targetVersion != 0)
                {
                    UpdateDatabaseSchemaVersion(targetVersion);
                    KSSyncLogger.Instance.LogInfo("Successfully Upgraded to" + targetVersion);
                }
            }
        }

        /**
         * This method gets the current version of database
         */
        private KSDatabaseSchemaVersion GetDBSchemaVersion()
        {
            KSSyncLogger.Instance.LogDebug("getting database schema version");
            
            KSSyncLogger.Instance.LogDebug("checking for existence of konysyncPROPERTIES table");
            KSDatabaseSchemaVersion dbVersion;
            // If the table exists, the stored row is read; otherwise the table is created and the
            // default version is used.
            if (KSSyncDatabaseHelper.CheckIfTableExists(KSDatabaseConstants.PropertiesTableName))
            {   
                KSSyncLogger.Instance.LogDebug(KSDatabaseConstants.PropertiesTableName+ " table already exists");
                // The key is bound as a parameter rather than concatenated into the SQL text.
                string selectPreparedStatement = "SELECT * FROM " + KSDatabaseConstants.PropertiesTableName + " where key = ? ;";
                String[] preparedStatementValues = new string[] { KSDatabaseConstants.DBSchemaVersion };
                var result = KSSyncDatabaseHelper.ExecuteSelectPreparedStatement(new SelectPreparedStatement(selectPreparedStatement,  preparedStatementValues));

                // An existing table with no schema-version row is treated as Version4, so
                // PerformUpgrade goes on to the upgrade path.
                if(result.Count == 0)
                {
                    KSSyncLogger.Instance.LogInfo("no records to fetch from " + KSDatabaseConstants.PropertiesTableName);
                    return KSDatabaseSchemaVersion.Version4;
                }
                else
                { 
                    try
                    {
                        // The value is converted to text, parsed as an int and cast to the enum.
                        // The cast accepts numbers that match no enum member, while non-numeric
                        // text makes Convert.ToInt32 throw, which is reported as
                        // DBInvalidSchemaVersion.
                        dbVersion = (KSDatabaseSchemaVersion)Convert.ToInt32(result[0]["value"].ToString());
                    }
                    catch (Exception ex)
                    {
                        KSSyncLogger.Instance.LogError("database schema upgrade failed");
                        throw new KSOfflineObjectsException(KSSyncErrorCodes.DBInvalidSchemaVersion, KSSyncErrorDomains.OfflineObjects,
                                                           String.Format("{0}: {1}", KSSyncErrorMessages.DBInvalidSchemaVersion, ex.Message), ex);

                    }
                }
            }
            else
            {
                KSSyncLogger.Instance.LogInfo(KSDatabaseConstants.PropertiesTableName+ " table doesn't exist, so creating");
                // A newly created table gets the enum default, the same value
                // GetLatestDatabaseSchemaVersion returns, so no upgrade follows.
                dbVersion = EnumUtils.GetDefaultValue<KSDatabaseSchemaVersion>();
                KSSyncDatabaseHelper.ExecuteQuery(KSDatabaseConstants.PropertiesTableCreateQuery);
            }

            KSSyncLogger.Instance.LogInfo("returning dbschemaversion value as " + dbVersion);
            return dbVersion;
        }

        /**
         * This method updates the dbschemaversion in konysyncPROPERTIES
         */
        private void UpdateDatabaseSchemaVersion(int version)
        {
            KSSyncLogger.Instance.LogInfo("updating database schema upgrade version into konysyncPROPERTIES table");
            // The update SQL text is built by KSQueryGenerator from the version number.
            String query = KSQueryGenerator.GetDatabaseSchemaVersionUpdateQuery(version);
            KSSyncLogger.Instance.LogDebug("dataabse schema version update query is " + query);
            KSSyncDatabaseHelper.ExecuteQuery(query);
        }

        private KSDatabaseSchemaVersion GetLatestDatabaseSchemaVersion()
        {
            // Because this equals the fresh-table default, PerformUpgrade skips the upgrade both
            // for a new table and for a stored version that already matches.
            return EnumUtils.GetDefaultValue<KSDatabaseSchemaVersion>();
        }
    }
}
