namespace SDKCommons.Database
{
    using WindowsDBHelper.Database;

    /// <summary>
	/// PreparedStatement class will represent a SQL statement that will be pre-compiled before running it
	/// with the given inputs.
	/// </summary>
	public abstract class PreparedStatement : WindowsPreparedStatement
    {
    }
}
