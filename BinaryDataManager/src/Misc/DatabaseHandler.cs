using SQLitePCL;
using System;
using System.IO;
using Windows.Storage;

namespace BinaryDataManager.Misc
{
    /// <summary>
    /// Opens the app database named by the caller: a rooted path as it is, a bare name in the
    /// app's local folder.
    /// </summary>
    public class DatabaseHandler
    {
        private SQLiteConnection connection;

        public DatabaseHandler(string dbName)
        {
            string path = Path.IsPathRooted(dbName) ? dbName : Path.Combine(ApplicationData.Current.LocalFolder.Path, dbName);
            connection = new SQLiteConnection(path);
        }

        public SQLiteConnection getConnection()
        {
            return connection;
        }

        public void close()
        {
            if (connection != null)
            {
                connection.Dispose();
                connection = null;
            }
        }
    }
}
