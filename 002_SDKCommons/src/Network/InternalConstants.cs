namespace SDKCommons.Network
{
    internal class InternalConstants
    {
        /// <summary>
        /// "{message}: {details}", the same format as CommonConstants.ErrMessageWithDetailsFormat.
        /// </summary>
        public const string ErrorMsgFormat = "{0}: {1}";

        /// <summary>
        /// Stands for the body in the integrity checksum when a request or response has none.
        /// </summary>
        public const string EmptyBody = "";
    }
}
