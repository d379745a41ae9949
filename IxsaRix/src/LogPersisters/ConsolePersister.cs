/*
 * Formats each log statement and passes it to LoggerUtils.Log together with its logger name and
 * level. RecievedStatement wraps every incoming statement in its own one-item batch and queues it,
 * so the worker prints statements one at a time as they arrive.
 */
namespace IxsaRix.LogPersisters
{
    using System.Collections.Generic;
    using IxsaRix.Constants;
    using IxsaRix.LoggerEngine;
    using IxsaRix.LoggerExceptions;
    using IxsaRix.LogUtils;
    using IxsaRix.UserHelperClasses;

    internal class ConsolePersister : BaseLogPersister
    {
        /// <summary>
        /// This field is static, so one config is shared by all console persisters, and
        /// updateConfig replaces it for all of them.
        /// </summary>
        protected static IPersistor properties;

        internal ConsolePersister()
            : base()
        {
        }

        internal static void updateConfig(IPersistor newPersistorConfig)
        {
            ConsolePersister.properties = newPersistorConfig;
        }

        internal override void FormatAndPersist(List<LogStatement> logStatements)
        {
            string formattedString;

            foreach (LogStatement rawStatement in logStatements)
            {
                try
                {
                    // A statement that fails is reported and skipped, and the rest of the batch
                    // still prints.
                    formattedString = this.Format(rawStatement);
                    this.Persist(rawStatement, formattedString);
                }
                catch (LogFormatException logFormatException)
                {
                    this.HandleLogFormatException(logFormatException);
                }
                catch (LogPersistException ex)
                {
                    this.HandleLogPersistException(ex);
                }
            }
        }

        internal override string Format(LogStatement rawStatement)
        {
            try
            {
                // Console and file pass false here, while network passes true.
                return LogFormatterUtils.FormatString(rawStatement, false);
            }
            catch (LoggerException ex)
            {
                // ShouldExit is false, so HandleLogFormatException reports the error instead of
                // rethrowing it.
                throw new LogFormatException(ex, false);
            }
        }

        /// <summary>
        /// Left empty because console output also needs the statement's logger name and level, so
        /// FormatAndPersist calls the two-argument overload below.
        /// </summary>
        internal override void Persist(string formattedString)
        {
        }

        internal void Persist(LogStatement logStatement, string formattedString)
        {
            LoggerUtils.Log(logStatement.GetLoggerName(), logStatement.LogLevel, formattedString);
        }

        public override void RecievedStatement(LogStatement statement)
        {
            Dictionary<object, object> context = new Dictionary<object, object>();
            List<LogStatement> logStatements = new List<LogStatement>();
            logStatements.Add(statement);
            // This is the same key PersistContext reads back on the worker.
            context["logStatements"] = logStatements;
            this.queue.Enqueue(context);
        }

        /// <summary>
        /// Statements are printed one by one as they arrive (RecievedStatement), so the
        /// accumulated batch is not printed a second time.
        /// </summary>
        public override void FlushEventReceived(Dictionary<object, object> context)
        {
        }
    }
}
