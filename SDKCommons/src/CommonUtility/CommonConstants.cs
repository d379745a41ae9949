namespace SDKCommons.CommonUtility
{
    public static class CommonConstants
    {
        /// <summary>
        /// Initial capacity for collections.
        /// </summary>
        public const int CollectionDefaultCapacity = 32;
        public const string EmptyString = "";

        public const string Datatype = "dataType";
        /// <summary>
        /// Appended to make text comparison ignore case in SQLite.
        /// </summary>
        public const string CollateNoCase = "COLLATE NOCASE";

        /// <summary>
        /// This parameter is used where the error message along with the details are to be formatted
        /// </summary>
        public const string ErrMessageWithDetailsFormat = "{0}: {1}";

        /// <summary>
        /// Dictionary key name, not a key value.
        /// </summary>
        public const string DeviceDbEncryptionKey = "deviceDbEncryptionKey";

        public const string SpaceString = " ";

        /// <summary>
        /// SQL pieces the condition and bulk insert builders paste into statements.
        /// </summary>
        public const string AND = "AND";
        public const string LIKE = "LIKE";
        public const string COMMA = ",";
        public const string QUESTION_MARK = "?";
        public const string OPENING_BRACKET = "[";
        public const string CLOSING_BRACKET = "]";
        public const string OPENING_CIRCULAR_PARANTHESIS = "(";
        public const string CLOSING_CIRCULAR_PARANTHESIS = ")";
    }
}
