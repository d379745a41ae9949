namespace IxsaRix.LoggerEngine
{
    /// <summary>
    /// LogFilter calls this listener for each statement that passes the filter.
    /// </summary>
    internal interface ILogFilterListener
    {
        /// <summary>
        /// To be invoked by LogFilter to notify listeners of a filtered log statement
        /// </summary>
        /// <param name="statement"></param>
        public void UnfilteredStatement(LogStatement statement);
    }
}
