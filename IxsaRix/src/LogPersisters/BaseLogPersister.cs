/*
 * Runs one background worker per persister that takes batches of log statements off a blocking
 * queue and passes them to the subclass to format and write. Producers enqueue a context
 * dictionary whose "logStatements" entry holds the batch. The worker started in the constructor
 * dequeues the context, pulls out that list and calls FormatAndPersist. Format and persist
 * failures go to HandleLogFormatException or HandleLogPersistException, which rethrow only when
 * ShouldExit is set. Dispose has to be the last call: it stops intake, waits for the worker to
 * empty the queue, then releases it.
 */
namespace IxsaRix.LogPersisters
{
    using System;
    using System.Collections.Generic;
    using IxsaRix.LoggerEngine;
    using IxsaRix.LoggerExceptions;
    using IxsaRix.UserHelperClasses;
    using IxsaRix.LogUtils;
    using System.Threading.Tasks;

    /// <summary>
    /// This is an abstract class for all the log appenders.
    /// This contains methods that are common across log appender implementations.
    /// This also implements the ILogAccumulatorListener interface  which is used by
    /// the LogAccumulator to inform about available log statements.
    /// </summary>
    internal abstract class BaseLogPersister : ILogAccumulatorListener, IDisposable
    {
        protected PersisterQueue queue;

        private Task persisterThread;

        internal BaseLogPersister()
        {
            this.queue = new PersisterQueue();
            // The task starts here, inside the base constructor, so it is already running before
            // any subclass constructor body runs. Run then blocks on the queue until work arrives.
            this.persisterThread = new Task(new Action(Run));
            persisterThread.Start();
        }

        public virtual void FlushEventReceived(Dictionary<object, object> context)
        {
            try
            {
                // Dispose sets the queue field to null, so a flush that arrives afterwards lands
                // here as a NullReferenceException and is only reported.
                this.queue.Enqueue(context);
            }
            catch (NullReferenceException e)
            {
                LoggerUtils.HandleException(e);
            }
        }

        public virtual void RecievedStatement(LogStatement statement)
        {
        }

        internal abstract void FormatAndPersist(List<LogStatement> logStatements);

        internal abstract string Format(LogStatement rawStatement);

        internal abstract void Persist(string formattedString);

        internal void Run()
        {
            try
            {
                Dictionary<object, object> context = null;
                // IsCompleted turns true only after CompleteAdding and after every queued context
                // has been taken, so leftovers are still written before the loop ends.
                while (!this.queue.IsCompleted)
                {
                    try
                    {
                        // Take blocks while the queue is empty. If CompleteAdding happens during
                        // that wait, it throws InvalidOperationException, which the catch below
                        // reports; the loop condition then ends the worker.
                        context = this.queue.Dequeue();
                        this.PersistContext(context);
                    }
                    catch (Exception e)
                    {
                        LoggerUtils.HandleException(e);
                    }
                }
            }
            catch (Exception e)
            {
                LoggerUtils.HandleException(e);
            }
        }

        private void PersistContext(Dictionary<object, object> context)
        {
            // The key must match the one producers use. A missing key throws, Run reports it and
            // moves on to the next context.
            List<LogStatement> logStatements = (List<LogStatement>)context["logStatements"];
            this.FormatAndPersist(logStatements);
        }

        internal void HandleLogFormatException(LogFormatException logFormatException)
        {
            // Every persister shown passes false, so the error is reported and processing goes on.
            if (logFormatException.ShouldExit)
            {
                throw logFormatException;
            }

            LoggerUtils.HandleException(logFormatException);
        }

        internal void HandleLogPersistException(LogPersistException logPersistException)
        {
            if (logPersistException.ShouldExit)
            {
                throw logPersistException;
            }

            LoggerUtils.HandleException(logPersistException);
        }

        public void Dispose()
        {
            // Order matters: block new items first, then wait until Run has written everything
            // still queued, and only then dispose the collection the worker reads from.
            this.queue.CompleteAdding();
            this.persisterThread.Wait();
            this.queue.Dispose();
            this.queue = null;
        }
    }
}
