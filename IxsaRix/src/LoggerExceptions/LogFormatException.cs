/*
 * Marks a failure while formatting a log statement. ShouldExit tells
 * BaseLogPersister.HandleLogFormatException whether to rethrow the exception or only report it.
 */
namespace IxsaRix.LoggerExceptions
{
    using System;

    /// <summary>
    /// Represent Exception while Log Format.
    /// </summary>
    public class LogFormatException : LoggerException
    {
        public bool ShouldExit  { get; private set; }

        public LogFormatException()
            : base()
        {
            this.ShouldExit = false;
        }

        public LogFormatException(int code, string extraContext, Exception cause, bool shouldExit)
            : base(code, extraContext, cause)
        {
            this.ShouldExit = shouldExit;
        }

        public LogFormatException(LoggerException e, bool shouldExit)
            : base(e.Code, e.ExtraContext, e.InnerException)
        {
            this.ShouldExit = shouldExit;
        }
    }
}
