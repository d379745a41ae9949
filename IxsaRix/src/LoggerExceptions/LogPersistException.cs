/*
 * Marks a failure while writing out formatted log text. ShouldExit tells
 * BaseLogPersister.HandleLogPersistException whether to rethrow the exception or only report it,
 * and the default constructor leaves it false.
 */
namespace IxsaRix.LoggerExceptions
{
    using System;

    /// <summary>
    ///  Represents Exceptions er persisting Log Statement
    /// </summary>
   public  class LogPersistException : LoggerException
    {
        public bool ShouldExit { get; private set; }

        public LogPersistException()
            : base()
        {
            this.ShouldExit = false;
        }

        public LogPersistException(int code, string extraContext, Exception cause, bool shouldExit)
            : base(code, extraContext, cause)
        {
            this.ShouldExit = shouldExit;
        }

        public LogPersistException(LoggerException e, bool shouldExit)
            : base(e.Code, e.ExtraContext, e.InnerException)
        {
            this.ShouldExit = shouldExit;
        }
    }
}
