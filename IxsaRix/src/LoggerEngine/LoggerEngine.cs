/*
 * Wires the logging pipeline and applies configuration to it. The constructor builds a
 * LogAccumulator and a LogFilter from a default LoggerConfig and subscribes the accumulator to the
 * filter, so ProcessLogStatement sends statements from filter to accumulator to persisters.
 * SetLoggerConfig applies a new config only when OverrideConfig is set, updating in order the
 * limits, global format and app settings, the level, and the active persisters. Persisters are
 * chosen by a bit mask resolved through PersisterFactory, and their settings change separately
 * through SetPersisterConfig.
 */
using System;
using System.Collections.Generic;
using IxsaRix.Constants;
using IxsaRix.LogPersisters;
using IxsaRix.UserHelperClasses;
using IxsaRix.LogUtils;
using IxsaRix.LoggerExceptions;
using IxsaRix.NetworkPersistor;

namespace IxsaRix.LoggerEngine
{
#pragma warning disable BS0017
    internal sealed class LoggerEngine
    {
        private LogFilter logFilter;
        private LogAccumulator logAccumulator;
        private LoggerConfig config = new LoggerConfig();

        internal LoggerEngine()
        {
            // Exceptions here go to HandleException; if construction fails, the fields can stay
            // null, which is what the null checks in ProcessLogStatement and CheckLogAccumulator
            // test for.
            try
            {
                logAccumulator = new LogAccumulator(config);
                logFilter = new LogFilter(config);
                logFilter.SubscribeLogFilterListener(logAccumulator);
            }
            catch (Exception e)
            {
                LoggerUtils.HandleException(e);
            }
        }

#pragma warning restore BS0017
        internal void SetLoggerConfig(LoggerConfig config)
        {
            // A null config, or one without OverrideConfig, leaves the current configuration
            // untouched.
            if (config != null && config.OverrideConfig)
            {
                this.ISetLoggerConfig(config);
            }
        }

        private void ISetLoggerConfig(LoggerConfig config)
        {
            this.config = config;
            // The accumulator adopts only non-null limits, so limits absent from the new config
            // keep their earlier values.
            logAccumulator.UpdateConfig(config);
            SetFormatConfig(config);
            SetAppInfoConfig(config);
            SetLogLevel(config);
            // Activation only subscribes; persisters activated earlier but left out of the new
            // mask stay subscribed, since nothing here unsubscribes them.
            ActivatePersistors(config);//based on config or arguments
        }
        
        private void SetAppInfoConfig(LoggerConfig config)
        {
            if (config == null)
            {
                return; //Use Defaults
            }
            // Null or whitespace values leave the existing globals in place.
            if (!string.IsNullOrWhiteSpace(config.AppID))
            {
                LoggerGlobals.AppID = config.AppID;
            }
            if (!string.IsNullOrWhiteSpace(config.AppVersion))
            {
                LoggerGlobals.AppVersion = config.AppVersion;
            }
            if (!string.IsNullOrWhiteSpace(config.SessionID))
            {
                LoggerGlobals.SessionId = config.SessionID;
            }
        }
        private void SetFormatConfig(LoggerConfig config)
        {
            if (config == null)
            {
                return; //Use Defaults
            }
            // TimeZone is copied unconditionally, even when null, while TimeFormat is adopted only
            // if ValidateTimeFormat accepts it.
            LoggerGlobals.TimeZone = config.TimeZone;
            if (config.TimeFormat != null)
            {
                if (LoggerConfigUtils.ValidateTimeFormat(config.TimeFormat))
                {
                    LoggerGlobals.TimeFormat = config.TimeFormat;
                }
            }
            //now config is set
        }
        private void SetLogLevel(LoggerConfig config)
        {
            if (config != null)
            {
                SetLogLevel(config.LoggerLevel);
            }
        }
#pragma warning disable BS0017
        internal void ActivatePersistors(LoggerConfig config)
        {
            try
            {
                if (config != null)
                {
                    if (config.ActivatedPersistorList != null)
                    {
                        ActivatePersistor((Int32)config.ActivatedPersistorList);
                    }
                }
            }
            catch (Exception e)
            {
                LoggerUtils.HandleException(e);
            }
        }
#pragma warning restore BS0017
        internal void SetClaimsToken(String claimsToken)
        {
            NetworkPersistorUtils.ClaimsToken = claimsToken;
        }


        internal void ProcessLogStatement(LogStatement statement)
        {
            if(logFilter == null){
                throw new LoggerException(LoggerExceptionCodes.LogFilterNotInitialized,"[LoggerEngine][processLogStatement]");
            }
            logFilter.ProccessLogStatement(statement);
        }

        internal void SetPersisterConfig(IPersistor persisterConfig)
        {
            LoggerUtils.Log("Logger","Adding Persister in LoggerEngine");
            CheckLogAccumulator("Add Persister Called before Setting LogAccumulator");
            // This only updates the settings of the shared persister instance; that persister
            // receives statements only after ActivatePersistor subscribes it.
            PersisterFactory.UpdatePersistorConfig(persisterConfig);
        }
        private void SubscribeListeners(List<ILogAccumulatorListener> logPersisters)
        {
            logAccumulator.SubscribeListeners(logPersisters);
        }
        private void UnsubscribeListeners(List<ILogAccumulatorListener> logPersisters)
        {
            logAccumulator.UnsubscribeListeners(logPersisters);
        }
        internal void Flush()
        {
            CheckLogAccumulator("Flush Called before Setting LogAccumulator");
            logAccumulator.Flush();
        }

        /// <summary>
        /// A null level is ignored, and the current level stays.
        /// </summary>
        internal void SetLogLevel(LogLevel? logLevel)
        {
            if (logLevel != null)
            {
                logFilter.SetLogLevel((LogLevel)logLevel);
            }
        }
        private void CheckLogAccumulator(string errorMsg)
        {
            if (logAccumulator == null)
            {
                LoggerUtils.ThrowLoggerException(LoggerExceptionCodes.LogAccumulatorNotInitialized, errorMsg);
            }
        }
        
        internal Int32 GetLogLevel()
        {
            return this.logFilter.GetLogLevel();
        }
        internal void ActivatePersistor(Int32 persistorType)
        {
            // Bit 1 selects the file persister, whose dump location is created before
            // subscription. Example: mask 3 creates the location and subscribes the console and
            // file persisters.
            if ((persistorType & 1) == 1)
            {
                LoggerUtils.CreateLogsDumpLocation("IxsaRix");
            }

            SubscribeListeners(PersisterFactory.GetPersistorList(persistorType));
        }

        internal void DeactivatePersistor(Int32 persistorType)
        {
            // The factory returns the same singleton instances, so the Contains check in
            // UnsubscribeListeners matches the persisters subscribed earlier.
            UnsubscribeListeners(PersisterFactory.GetPersistorList(persistorType));
        }
    }
}
