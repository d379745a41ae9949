/*
 * Declares what a database helper offers. It can run write queries or prepared statements as one
 * batch, with an optional rollback. It can run selects that return rows as column-name
 * dictionaries, and it can check whether a table exists.
 */
using System.Collections.Generic;

namespace WindowsDBHelper.Database
{
    public interface ISQLiteDatabaseHelper
    {
        void ExecuteQueries(List<string> queries, bool rollbackOnError);
        void ExecuteQueryForPreparedStatements(List<WindowsPreparedStatement> statements, bool rollbackOnError);
        List<Dictionary<string, object>> ExecuteSelectQuery(string sql);
        List<Dictionary<string, object>> ExecuteSelectQueryForPreparedStatements(string sql, string[] selectionArgs);
#pragma warning disable IDE1006 // Naming Styles
        bool IsTableFound(string tableName);
#pragma warning restore IDE1006 // Naming Styles
    }
}
