namespace SDKCommons.Database.QueryBuilder
{
    /// <summary>
    /// Text pieces the prepared statement builders paste into SQL.
    /// </summary>
    internal class Constants
    {
        public const string STRING_QUESTION_MARK = "?";
        public const string STRING_COMMA = ",";
        public const string STRING_SPACE = " ";
        public const string STRING_RIGHT_SQUARE_BRACKET = "]";
        public const string STRING_ASTERISK = "*";
    }
}
