/*
 * Defines the library's database exception, which carries a DBErrorCode alongside its message, and
 * a holder of fixed message texts. The static New factory turns a caught exception into this type.
 * It traces the inner message, and when the inner exception is a sqlite-net SQLiteException it may
 * swap the caller's code for a more specific one, based on the result code or the message text.
 */
using System;

namespace WindowsDBHelper.Exceptions
{
    /// <summary>
    /// This is the class that serves as a "class" for throwing an error when
    /// something goes wrong.  The specific messages are stored in SyncErrorMessages.
    /// </summary>
    public class SQLiteDBException : System.Exception
    {
        /// <summary>
        /// Set once by the constructor and exposed read-only through ErrorCode.
        /// </summary>
        private readonly DBErrorCode code;

        /// <summary>
        /// Uses a generic default message, so the code is the only detail the caller supplies.
        /// </summary>
        public SQLiteDBException(DBErrorCode code)
            : this(code, "A database exception has occurred in a Database library")
        {
        }

        public SQLiteDBException(DBErrorCode code, String message)
            : base(message)
        {
            this.code = code;
        }

        /// <summary>
        /// Requires a non-null innerException, since its Message is read first. The code parameter
        /// is reassigned when a match is found, so it only serves as a fallback: non-SQLite
        /// exceptions and SQLite messages that match none of the checks keep it. For example,
        /// message "Select failed" with inner text "no such table: foo" yields TableNotFound and
        /// the message "Select failed:: no such table: foo".
        /// </summary>
        public static SQLiteDBException New(DBErrorCode code, String message, Exception innerException)
        {
            String internalMessage = innerException.Message;
            Util.Trace(internalMessage);
            if (innerException is global::SQLite.SQLiteException)
            {
                global::SQLite.SQLiteException sqliteException = innerException as global::SQLite.SQLiteException;
                // The constraint result is checked before any message text, so a constraint
                // failure never maps to the table or column codes.
                if (sqliteException.Result == global::SQLite.SQLite3.Result.Constraint)
                {
                    code = DBErrorCode.ConstraintError;
                }
                else
                {
                    if (internalMessage.Contains("no such table"))
                    {
                        Util.Trace(internalMessage);
                        code = DBErrorCode.TableNotFound;
                    }
                    else if (internalMessage.Contains("no such column"))
                    {
                        Util.Trace(internalMessage);
                        code = DBErrorCode.ColumnNotFound;
                    }
                    else if (internalMessage.Contains("already exists") && internalMessage.Contains("table"))
                    {
                        Util.Trace(internalMessage);
                        code = DBErrorCode.TableAlreadyExists;
                    }
                }
            }
            return new SQLiteDBException(code, message + ":: " + internalMessage);
        }

        public DBErrorCode ErrorCode
        {
            get { return code; }
        }

        public override string ToString()
        {
            return base.ToString();
        }

    }

    /// <summary>
    /// All members are static fields, so the public constructor creates an instance with nothing of
    /// its own.
    /// </summary>
    internal class SyncErrorMessages
    {

        public static String DB_GENERIC_ERROR = "An error occurred in the database layer";

        public static String DB_SELECT_QUERY_FAILED = "An error occurred while executing select query";
        public static String DB_TRANSACTION_WITH_NO_ROLLBACK_ON_ERROR_FAILED = "An error occurred while executing a SQL transaction with no rollback on error enabled";
        public static String DB_TRANSACTION_WITH_ROLLBACK_ON_ERROR_FAILED = "An error occurred while executing a SQL transaction with rollback on error enabled";

        public static String DB_SQLCIPHER_FAILED_TO_ENCRYPT_DATABASE = "Failed to encrypt database";
        public static String DB_SQLCIPHER_FIPS_SHARED_FILES_COPY_FAILED = "Error copying SQLCipher asset files to device";
        public static String DB_SQLCIPHER_FAILED_TO_OPEN_OR_CREATE_DATABASE = "Failed to open or create database";
        public static String DB_SQLCIPHER_FAILED_TO_LOAD_LIBS = "Failed to load the SQLCipher libraries";
        public static String DB_SQLCIPHER_ASSETS_COPY_FAILED = "Failed to find and load the supported assets for SQLite database encryption";

        public static String DB_SCHEMA_UPGRADE_FAILED = "An error occurred while upgrading database schema";
        public static String DB_INVALID_SCHEMA_VERSION = "Invalid database schema version found, cannot upgrade the database schema";

        public SyncErrorMessages()
        {
        }
    }
}
