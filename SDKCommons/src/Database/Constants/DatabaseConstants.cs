using SDKCommons.Database.Constants;

namespace SDKCommons.Database.Constants
{
    /// <summary>
    /// Attribute types as supplied by callers; the numeric values matter because callers cast from
    /// object, and Binary, Null and any unlisted value map to SQLDataType.SQLDEFAULT.
    /// </summary>
    internal enum ObjectAttributeDataType
    {
        Integer = 0,
        Number = 1,
        Boolean = 2,
        Text = 3,
        String = 4,
        Blob = 5,
        Binary = 6,
        Real = 7,
        Numeric = 8,
        Date = 9,
        Null = 10
    }

    /// <summary>
    /// Constants that would be used to build queries and statements
    /// used by preparedstatement and preparedstatementbuilders
    /// </summary>
    internal class DatabaseConstants
    {
        /// <summary>
        /// Building blocks concatenated into SQL text; Placeholder "?" marks every bound value.
        /// </summary>
        public const string OpenSquareBracket = "[";
        public const string CloseSquareBracket = "]";
        public const string OpenParanthesis = "(";
        public const string CloseParanthesis = ")";
        public const string Space = " ";
        public const string Where = "WHERE";
        public const string Values = "VALUES";
        public const string Placeholder = "?";
    }


}
