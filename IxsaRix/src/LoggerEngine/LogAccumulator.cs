/*
 * Collects log statements from the filter stage and pushes them to subscribed persisters. Each
 * statement passed to UnfilteredStatement is first added to a buffer under statementsLock, then
 * sent at once to each listener through RecievedStatement. When the buffered count or the summed
 * message length reaches its limit, Flush hands the whole buffer to each listener as
 * FlushEventReceived data and starts a new empty buffer. Limits come from LoggerConfig via
 * UpdateConfig, and the listener set changes through SubscribeListeners and UnsubscribeListeners.
 */
using System;
using System.Collections.Generic;
using IxsaRix.LoggerExceptions;
using IxsaRix.LogUtils;
using IxsaRix.UserHelperClasses;
using IxsaRix.LogPersisters;

namespace IxsaRix.LoggerEngine
{
    internal sealed class LogAccumulator : ILogFilterListener
    {
        /// <summary>
        /// Limits stay at 0 until a config supplies them, and because the checks use &gt;=, a limit
        /// of 0 is reached by every statement, causing a flush after each one.
        /// </summary>
        private Int32 bytesLimit;
        private Int32 statementsLimit;
        private List<LogStatement> logStatements;
        private Int32 numberOfStatements;
        private Int32 sizeOfAllStatements;
        private readonly object statementsLock = new object();
        private List<ILogAccumulatorListener> listeners;      

        internal LogAccumulator(LoggerConfig config)
        {
            UpdateConfig(config);
            logStatements = new List<LogStatement>();
            numberOfStatements = 0;
            sizeOfAllStatements = 0;
            listeners = new List<ILogAccumulatorListener>();
        }
        internal void UpdateConfig(LoggerConfig config)
        {
            if (config != null)
            {
                if (config.BytesLimit != null)
                {
                    bytesLimit = (Int32)config.BytesLimit;
                }
                if (config.StatementsLimit != null)
                {
                    statementsLimit = (Int32)config.StatementsLimit;
                }
            }

        }


        internal void Flush()
        {
            lock (statementsLock)
            {
                if (logStatements.Count == 0)
                {
                    return;//no need for flush
                }
                Dictionary<object, object> FlushEventData = new Dictionary<object, object>();
                // The dictionary holds a reference to the current list; ResetAccumulatedState
                // later assigns a fresh list rather than clearing this one, so the flushed list
                // handed to listeners is not emptied afterwards.
                FlushEventData.Add("logStatements", logStatements);
                foreach (ILogAccumulatorListener persister in listeners)
                {
                    // Each listener's failure is handled separately, so one failing persister does
                    // not stop the rest from receiving the flush, and the buffer is reset either
                    // way.
                    try
                    {
                        persister.FlushEventReceived(FlushEventData);
                    }
                    catch(Exception e){
                        LoggerUtils.HandleException(new LoggerException(LoggerExceptionCodes.PersistError, "Error in persisting in accumulator " + e));
                    }
                }
                ResetAccumulatedState();
            }
        }
        private void Accumulate(LogStatement statement)
        {
            lock (statementsLock)
            {
                logStatements.Add(statement);
                numberOfStatements = numberOfStatements + 1;
                // Size is the character Length of the message string. Example: with
                // statementsLimit 3 and bytesLimit 1000, three 10-character messages give count 3
                // and size 30, so the count limit triggers a flush.
                sizeOfAllStatements = sizeOfAllStatements + statement.GetLogStatement().Length;
                if (IsLimitReached())
                {
                    // Flush takes statementsLock again; a C# lock is reentrant for the thread that
                    // holds it, so this nested call proceeds.
                    Flush();
                }
            }
        }       
        /// <summary>
        /// Replaces the list object; Flush and Accumulate lock on a separate object, so the swap
        /// does not change which lock they take.
        /// </summary>
        private void ResetAccumulatedState()
        {
            this.logStatements = new List<LogStatement>();
            this.numberOfStatements = 0;
            this.sizeOfAllStatements = 0;
        }

        public bool IsBytesLimitReached(){
            if(sizeOfAllStatements>=bytesLimit){
                return true;
            }
            return false;
        }
        public bool IsStatementsCountLimitReached(){
            if(numberOfStatements>=statementsLimit){
                return true;
            }
            return false;
        }
        public bool IsLimitReached(){
            if(IsStatementsCountLimitReached() || IsBytesLimitReached()){
                return true;
            }
            return false;
        }

        /// <summary>
        /// Returns the live listener list, not a copy, so changes made by the caller affect which
        /// persisters receive statements.
        /// </summary>
        public List<ILogAccumulatorListener> RegisteredPersisters {
            get {
                return listeners;
            }
        }

        public void UnfilteredStatement(LogStatement statement)
        {
            // Accumulating first means the statement is buffered, and may already be flushed,
            // before the per-statement delivery below; a failure there does not remove it from the
            // buffer.
            Accumulate(statement);
            try
            {
                // Unlike Flush, one try wraps the whole loop, so an exception from one listener
                // skips every listener after it.
                foreach (ILogAccumulatorListener persister in listeners)
                {
                    persister.RecievedStatement(statement);
                }
            }
            catch (Exception e)
            {
                LoggerUtils.ThrowLoggerException(LoggerExceptionCodes.PersistError, "Exception in persisting in accumulator: " + e.Message);
            }
        }
        internal void SubscribeListeners(List<ILogAccumulatorListener> logAccumulatorListeners)
        {
            foreach (ILogAccumulatorListener listener in logAccumulatorListeners)
            {
                lock (listeners)
                {
                    // Duplicates are skipped; PersisterFactory hands back the same instances each
                    // time, so repeated activation does not subscribe a persister twice.
                    if (!listeners.Contains(listener))
                        listeners.Add(listener);
                }
            }
        }

        internal void UnsubscribeListeners(List<ILogAccumulatorListener> logAccumulatorListeners)
        {
            foreach (ILogAccumulatorListener listener in logAccumulatorListeners)
            {
                lock (listeners)
                {
                    if (listeners.Contains(listener))
                        listeners.Remove(listener);
                }
            }
        }

        /// <summary>
        /// should empty listeners
        /// </summary>
        internal void UnsubscribeAll()
        {
            listeners.Clear();
        }
    }
}
