/*
 * Network-specific BaseException. The first constructor forwards everything, with the cause
 * defaulting to null. The second fixes the code to GenericNetworkError and formats the message
 * from the generic network text and the detail.
 */
using SDKCommons.Network;
using System;

namespace SDKCommons.Exceptions
{
    public class NetworkException : BaseException
    {
        public NetworkException(int errorCode, string domain, string detailMessage, Exception exception = null) : base(errorCode, domain, detailMessage, exception)
        {  }

        public NetworkException(string detailMessage, String domain, Exception exception) : base(NetworkErrorCodes.GenericNetworkError, domain, String.Format(InternalConstants.ErrorMsgFormat, NetworkErrorMessages.GenericNetworkError, detailMessage), exception)
        { }
    }
}
