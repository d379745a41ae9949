using System;

namespace TaskFramework.Exceptions
{
	/// <summary>
	/// All task-related exceptions extends this class.
	/// </summary>
	public class BaseException : Exception
	{
        /// <summary>
        /// Gets the error code.
        /// </summary>
        /// <value>The error code.</value>
        public int ErrorCode { get; private set; }
        /// <summary>
        /// Gets the error domain.
        /// </summary>
        /// <value>The error domain.</value>
        public string ErrorDomain { get; private set; }
        /// <summary>
        /// Initializes a new instance of the <see cref="TaskFramework.Exceptions.BaseException"/> class.
        /// </summary>
        /// <param name="errorCode">Error code.</param>
        /// <param name="errorDomain">Error domain.</param>
        public BaseException(int errorCode, string errorDomain) : base()
        {
            // The base Exception gets no message here, so its Message is the default one.
            ErrorCode = errorCode;
            ErrorDomain = errorDomain;
        }
        /// <summary>
        /// Initializes a new instance of the <see cref="TaskFramework.Exceptions.BaseException"/> class.
        /// </summary>
        /// <param name="errorDomain">Error domain.</param>
        /// <param name="errorCode">Error code.</param>
        /// <param name="cause">Cause.</param>
        public BaseException(int errorCode, string errorDomain, Exception cause) : base(errorDomain, cause)
        {
            // ErrorDomain is also passed on as the base Exception's message.
            ErrorCode = errorCode;
            ErrorDomain = errorDomain;
        }
        /// <summary>
        /// Convert to string.
        /// </summary>
        /// <returns><see cref="string"/></returns>
        public override string ToString()
        {
            // Gives "code - domain", e.g. "2103 - TaskErrors", followed by the full text of the
            // inner exception when one is set.
            string errorMessage = string.Format("{0} - {1}", ErrorCode, ErrorDomain);

            if (InnerException != null)
                errorMessage = string.Format("{0} caused by \n {1}", errorMessage, InnerException.ToString());

            return errorMessage;
        }
	}
}
