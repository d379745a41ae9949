/*
 * Codes that SQLiteDBException carries to say which database operation failed.
 */
namespace WindowsDBHelper.Exceptions
{
    public enum DBErrorCode : uint
    {
        ConstraintError,
        TableAlreadyExists,
        TableNotFound,
        ColumnNotFound,
        TransactionWithRollbackOnErrorFailed,
        TransactionWithNoRollbackOnErrorFailed,
        SqlcipherFailedToEncryptDatabase,
        SelectQueryFailed,
        GenericError
    }

}
