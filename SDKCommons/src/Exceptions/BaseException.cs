/*
 * Base exception that carries an integer error code, a domain string and an optional UserInfo
 * object along with the message. When it is built with an inner exception, it reports that
 * exception's stack trace as its own. ToString joins code, domain, message, UserInfo, the
 * innermost cause's message and the stack trace into one multi-line text.
 */
using System;
using System.Globalization;

namespace SDKCommons.Exceptions
{
    public class BaseException : Exception
    {
        private string stackTrace;
        

        public BaseException(int errorCode, string domain, string message) : base(message)
        {
            this.ErrorCode = errorCode;
            this.Domain = domain;
        }

        public BaseException(int errorCode, string domain, string message, Exception exception) : base(message, exception)
        {
            this.ErrorCode = errorCode;
            this.Domain = domain;
            // Uses the inner exception's stack trace in place of this one; with no inner exception
            // StackTrace returns this exception's own stack trace.
            if (exception != null)
                SetStackStrace(exception.StackTrace);
        }

        public void SetStackStrace(string stackTrace)
        {
            this.stackTrace = stackTrace;
        }

        public override string StackTrace
        {
            get
            {
                return this.stackTrace ?? base.StackTrace;
            }
        }

        public int ErrorCode { get; set; }

        public string Domain { get; set; }

        public Object UserInfo { get; set; }

        public override string ToString()
        {
            var result = string.Format(CultureInfo.CurrentCulture, "ErrorCode: {0}\nErrorDomain: {1}\nErrorMessage: {2}", ErrorCode, Domain, Message);

            if (UserInfo != null)
            {
                result = String.Format("{0}\nUserInfo: {1}", result, UserInfo.ToString());
            }

            // GetBaseException returns the innermost inner exception, or this exception itself
            // when there is none, so the Caused by part and the stack trace are added even without
            // a cause and then repeat this message.
            Exception mBaasException = this.GetBaseException();
            if (mBaasException != null)
            {
                result = String.Format("{0} Caused by {1}\n", result, mBaasException.Message);
                result = result + " StackTrace: " + StackTrace + "\n";
            }
            return result;
        }
    }
}
