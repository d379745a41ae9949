/*
 * Defines the exception type for offline-object failures: it carries an error code and domain
 * through BaseException, an internal map of sync errors, and a text form built from the code and
 * the innermost cause.
 */
using SDKCommons.Exceptions;
using System;
using System.Collections.Generic;

namespace OfflineObjects.Exceptions
{
    public class KSOfflineObjectsException : BaseException
    {
        internal Dictionary<string, object> SyncErrors { get; set; }

        public KSOfflineObjectsException(int errorCode, string domain, string detailMessage, Exception e)
             : base(errorCode, domain, detailMessage, e)
        {
        }
        public KSOfflineObjectsException(int errorCode, string domain, string detailMessage) : base(errorCode, domain, detailMessage)
        {

        }

        /// <summary>
        /// Only the first cause's stack trace is kept, and only when the list is non-empty and that
        /// entry is non-null; the remaining causes are not stored.
        /// </summary>
        public KSOfflineObjectsException(int errorCode, string domain, string message, List<Exception> causes) : base(errorCode, domain, message)
        {
            if (causes.Count > 0)
            {
                Exception firstCause = causes[0];
                if (firstCause != null)
                    SetStackStrace(firstCause.StackTrace);
            }
        }

        public override string ToString()
        {
            string s = "\n" + "ErrorCode: " + ErrorCode;

            // Exception.GetBaseException walks InnerException to the innermost exception, or
            // returns this one when there is none. With an inner exception whose message is "disk
            // full", the result is "\nErrorCode: 1000\nCaused by disk full\nStackTrace: ...", and
            // the trace line is dropped when StackTrace is null.
            Exception c = GetBaseException();
            if (c != null)
            {
                s = s + "\n" + "Caused by " + c.Message;
                if (c.StackTrace != null) s = s + "\n" + "StackTrace: " + c.StackTrace;
            }

            return s;
        }

    }
}
