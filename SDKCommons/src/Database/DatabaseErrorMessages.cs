/*
 * Fixed messages that pair by name with the DatabaseErrorCodes constants and are placed before the
 * specific detail when a DatabaseException is built, as in the "{0}: {1}" format used by the
 * update builder.
 */
using SDKCommons.Exceptions;

namespace SDKCommons.Database
{
    /// <summary>
    /// This class defines error message that are concatenated with any developer set message.
    /// </summary>
    public static class DatabaseErrorMessages
    {
        public const string GenericError = "An error occurred in the database layer";
        public const string SelectQueryFailed = "An error occurred while executing select query";
        public const string TransactionWithNoRollbackOnErrorFailed = "An error occurred while executing a SQL transaction with no rollback on error enabled";
        public const string TransactionWithRollbackOnErrorFailed = "An error occurred while executing a SQL transaction with rollback on error enabled";
        public const string SQLCipherFailedToEncryptDatabase = "Failed to encrypt database";
        /// <summary>
        /// Pairs with the SQLCipherFipsSharedFilesCopyFailed code, even though the two names are
        /// capitalized differently.
        /// </summary>
        public const string SQLCipherFIPSSharedFilesCopyFailed = "Error copying SQLCipher asset files to device";
        public const string SQLCipherFailedToOpenOrCreateDatabase = "Failed to open or create database";
        public const string SQLCipherFailedToLoadLibs = "Failed to load the SQLCipher libraries";
        public const string SQLCipherAssetsCopyFailed = "Failed to find and load the supported assets for SQLite database encryption";
        public const string SchemaUpgradeFailed = "An error occurred while upgrading database schema";
        public const string InvalidSchemaVersion = "Invalid database schema version found, cannot upgrade the database schema";

        /// <summary>
        /// The Internal messages cover failures inside the statement builders rather than in SQL
        /// execution; the update builder puts InternalGenericQueryBuilderErrorCode in front of the
        /// underlying exception message.
        /// </summary>
        public const string InternalInvalidInputErrorCode = "Validation failed in prepared statement builder";
        public const string InternalInvalidActionTypeSentToQueryBuilderFactoryErrorCode = "Wrong Action Type is sent to PreparedStatementBuilderFactory";
        public const string InternalGenericQueryBuilderErrorCode = "An error occurred while building queries";
        /// <summary>
        /// Pairs with code SyncInvalidEncryptionKey, 2475, which lies outside the 2000 and 2900
        /// ranges used by the other codes.
        /// </summary>
        public const string SyncInvalidEncryptionKey = "Database encryption passphrase must be of type string";
    }

}
