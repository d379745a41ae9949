using System;
using TaskFramework.Exceptions;

namespace BinaryDataManager.Exception
{
    /// <summary>
    /// Error of a binary operation: ErrorCode and ErrorDomain (the message) as in the task
    /// framework; callers also name the blob it concerns.
    /// </summary>
    public class BinaryDataException : BaseException
    {
        public BinaryDataException(int errorCode, string errorMessage) : base(errorCode, errorMessage)
        {
        }

        public BinaryDataException(int errorCode, string errorMessage, string blobId) : base(errorCode, errorMessage)
        {
        }

        public BinaryDataException(int errorCode, string errorMessage, System.Exception cause, string blobId) : base(errorCode, errorMessage, cause)
        {
        }
    }
}
