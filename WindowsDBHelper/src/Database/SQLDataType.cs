/*
 * Lists the value kinds that a prepared statement can tag its bound values with.
 */
namespace WindowsDBHelper.Database
{
    public enum SQLDataType
    {
        SQLINT,
        SQLREAL,
        SQLTEXT,
        SQLBLOB,
        SQLDEFAULT
    }

}
