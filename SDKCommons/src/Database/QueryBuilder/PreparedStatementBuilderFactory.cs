/*
 * Maps a PreparedStatementBuilderType to a new builder for the given table and logs each request.
 * Callers then chain the builder's Add methods and call Build. Every call returns a fresh
 * instance, so no builder state carries over from one query to the next.
 */
using SDKCommons.CommonUtility;
using SDKCommons.Exceptions;
using SDKCommons.Logger;

/**
 * Prepared statement factory : Creates prepared statements and statement builders based on action. "*/

namespace SDKCommons.Database.QueryBuilder
{
    public class PreparedStatementBuilderFactory
    {
        public static BasePreparedStatementBuilder GetPreparedStatementForTableName(string tableName, PreparedStatementBuilderType builderType)
        {
            LoggerUtility.Instance.LogTrace("Getting preparedstatement builder for table " + tableName + " and builder type " + builderType);
            switch (builderType)
            {
                case PreparedStatementBuilderType.Create:
                    return new CreatePreparedStatementBuilder(tableName, false);

                // Update and PartialUpdate get the same builder type, and nothing here tells them
                // apart.
                case PreparedStatementBuilderType.Update:
                case PreparedStatementBuilderType.PartialUpdate:
                    return new UpdatePreparedStatementBuilder(tableName);

                case PreparedStatementBuilderType.Read:
                    return new ReadPreparedStatementBuilder(tableName);

                case PreparedStatementBuilderType.Delete:
                    return new DeletePreparedStatementBuilder(tableName);

                // The true flag makes the create builder use an INSERT OR REPLACE prefix instead
                // of INSERT.
                case PreparedStatementBuilderType.InsertOrReplace:
                    return new CreatePreparedStatementBuilder(tableName, true);
                // This is the same read builder, with the flag switching its prefix to SELECT
                // DISTINCT.
                case PreparedStatementBuilderType.ReadDistinct:
                    return new ReadPreparedStatementBuilder(tableName, true);

                // Any other enum value is logged and rejected with a DatabaseException that
                // carries the invalid-action-type error code.
                default:
                    string message = "Wrong Action Type is sent to PreparedStatementBuilderFactory";
                    LoggerUtility.Instance.LogError(message);
                    throw new DatabaseException(DatabaseErrorCodes.InternalInvalidActionTypeSentToQueryBuilderFactoryErrorCode, ErrorDomains.DatabaseError, message);
            }
        }
    }
}
