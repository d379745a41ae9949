using SDKCommons.CommonUtility;

namespace SDKCommons.Network
{
    internal class InternalConstants
    {
        /// <summary>
        /// "{message}: {details}".
        /// </summary>
        public const string ErrorMsgFormat = CommonConstants.ErrMessageWithDetailsFormat;

        /// <summary>
        /// Stands for the body in the integrity checksum when a request or response has none.
        /// </summary>
        public const string EmptyBody = "";
    }
}
