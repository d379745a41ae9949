/*
 * Holds the current log level and passes each statement on to its subscribed listeners, such as
 * LogAccumulator. Every level change is mirrored into the static IxsaRixCore.logLevel.
 * ProccessLogStatement forwards every statement without comparing it to the level.
 */
using System;
using System.Collections.Generic;
using IxsaRix.UserHelperClasses;
using IxsaRix.Constants;
using IxsaRix.Core;

namespace IxsaRix.LoggerEngine
{
    internal class LogFilter
    {
        private Int32 logLevel;
        private List<ILogFilterListener> filterlisteners;

        internal LogFilter()
        {            
            // Starts at the maximum level value until a config or SetLogLevel overrides it.
            this.logLevel = LoggerConstants.MaxLogLevelValue;
            IxsaRixCore.logLevel = this.logLevel;
            filterlisteners = new List<ILogFilterListener>();
        }
        /// <summary>
        /// Chaining to this() sets the default level and creates the listener list before the
        /// config level is applied.
        /// </summary>
        internal LogFilter(LoggerConfig config) : this()
        {
            if (config != null)
            {
                if (config.LoggerLevel != null)
                {
                    SetLogLevel((LogLevel)config.LoggerLevel);
                }
            }
        }
        internal void ProccessLogStatement(LogStatement statement) {
            foreach (ILogFilterListener listener in filterlisteners)
            {
                listener.UnfilteredStatement(statement);
            }
        }

        internal void SubscribeLogFilterListener(ILogFilterListener logFilterListener)
        {
            // Add does not check for duplicates, so a listener subscribed twice receives each
            // statement twice.
            filterlisteners.Add(logFilterListener);
        }
        internal void UnsubscribeLogFilterListener(ILogFilterListener logFilterListener)
        {
            filterlisteners.Remove(logFilterListener);
        }
        internal void UnsubscribeAll(ILogFilterListener logFilterListener)
        {
            filterlisteners.Clear();
        }
        internal void SetLogLevel(LogLevel logLevel)
        {
            this.logLevel = (Int32)logLevel;
            IxsaRixCore.logLevel = this.logLevel;
        }
        internal Int32 GetLogLevel()
        {
            return logLevel;
        }
    }
}
