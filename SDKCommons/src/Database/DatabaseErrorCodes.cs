using SDKCommons.Exceptions;

namespace SDKCommons.Database
{
    /// <summary>
    /// This class holds all the possible error codes that can construct a DatabaseException.
    /// The users of Database Layer should use any one of these constants while constructing a DatabaseException.
    /// </summary>
    public static class DatabaseErrorCodes
    {
        /// <summary>
        /// Database codes start at 2000; internal query-builder codes start at 2900.
        /// </summary>
        public const int GenericError = 2000;
        public const int SelectQueryFailed = 2001;
        public const int TransactionWithNoRollbackOnErrorFailed = 2002;
        public const int TransactionWithRollbackOnErrorFailed = 2003;
        public const int SQLCipherFailedToEncryptDatabase = 2004;
        public const int SQLCipherAssetsCopyFailed = 2005;
        public const int SQLCipherFailedToOpenOrCreateDatabase = 2006;
        public const int SQLCipherFailedToLoadLibs = 2007;
        public const int SQLCipherFipsSharedFilesCopyFailed = 2008;
        public const int SchemaUpgradeFailed = 2009;
        public const int InvalidSchemaVersion = 2010;
        /// <summary>
        /// Values 2011 and 2012 are unused here; SyncInvalidEncryptionKey sits outside both ranges.
        /// </summary>
        public const int DeviceDatabasePathDoesNotExist = 2013;
        public const int InternalInvalidInputErrorCode = 2900;
        public const int InternalInvalidActionTypeSentToQueryBuilderFactoryErrorCode = 2901;
        public const int InternalGenericQueryBuilderErrorCode = 2902;
        public const int SyncInvalidEncryptionKey = 2475;
    }
}
