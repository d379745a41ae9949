/*
 * Database-specific BaseException with nothing of its own; both constructors pass code, domain,
 * message and optional cause through unchanged.
 */
using System;
namespace SDKCommons.Exceptions
{
    public class DatabaseException : BaseException
    {
        public DatabaseException(int errorCode, string domain, string detailMessage) : base(errorCode, domain, detailMessage)
        {
        }

        public DatabaseException(int errorCode, string domain, string detailMessage, Exception cause) : base(errorCode, domain, detailMessage, cause)
        {
        }
    }
}
