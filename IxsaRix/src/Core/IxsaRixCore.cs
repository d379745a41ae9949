/*
 * Routes every logging and configuration request from the facades into one shared LoggerEngine. A
 * single instance is created when the type is first used. Its constructor builds the engine and
 * initializes the exception codes, and each static entry point forwards to a matching instance
 * method on that instance. Log calls wrap the logger name, level and statement in a LogStatement
 * and hand it to the engine. Global request parameters bypass the engine: they are read and
 * written on the NetworkGlobalParams singleton, split by the headers or queryparams type.
 */
using IxsaRix.Constants;
using IxsaRix.LoggerEngine;
using IxsaRix.LogUtils;
using IxsaRix.LoggerExceptions;
using IxsaRix.UserHelperClasses;
using System;
using System.Collections.Generic;
using IxsaRix.NetworkPersistor;

namespace IxsaRix.Core
{
    internal sealed class IxsaRixCore
    {
        /// <summary>
        /// Created during type initialization, so the engine exists before any static entry point
        /// runs. Every caller shares this one instance, and therefore one engine and one
        /// configuration.
        /// </summary>
        static IxsaRixCore ixsaRix = new IxsaRixCore();
        LoggerEngine.LoggerEngine engine;

        /// <summary>
        /// LogLevelsCheck reads this threshold, while SetLogLevel and GetLogLevel in this class go
        /// through the engine instead. Until something assigns this field, it keeps
        /// MaxLogLevelValue.
        /// </summary>
        public static int logLevel = LoggerConstants.MaxLogLevelValue;

        IxsaRixCore()
        {
            engine = new LoggerEngine.LoggerEngine();
            LoggerExceptionCodes.Initialize();
        }

        internal static IxsaRixCore Instance
        {
            get
            {
                return ixsaRix;
            }

        }

        //Verify the log level
        internal static bool LogLevelsCheck(LogLevel statementLogLevel)
        {
            // Passes when the statement's level, as an integer, is at least the threshold. With a
            // threshold of 3, a level whose value is 3 or 4 passes and one whose value is 2 is
            // filtered. Both facades call this before building or forwarding any statement.
            if (((int)statementLogLevel) >= IxsaRixCore.logLevel)
            {
                return true;
            }
            return false;
        }

        //Set logger Config
        internal static void SetConfig(LoggerConfig config)
        {
            // Only the config object goes to the engine here; the facades apply the persistors
            // listed in a config afterwards, one SetPersisterConfig call per entry.
            Instance.ISetConfig(config);
        }
        void ISetConfig(LoggerConfig config)
        {

            engine.SetLoggerConfig(config);

        }

        //Set Claims Token
        internal static void SetClaimsToken(string claimsToken)
        {
            // Both facades skip null, empty or whitespace tokens before calling this, so only
            // non-blank tokens reach the engine through them.
            Instance.ISetClaimsToken(claimsToken);
        }
        void ISetClaimsToken(string claimsToken)
        {

            engine.SetClaimsToken(claimsToken);
        }

        //All the Log API's callers must use this method
        void Log(string loggerName, LogLevel logLevel, Dictionary<object, object> statement)
        {
            try
            {
                // Only LoggerException is caught here and passed to HandleException. Any other
                // exception leaves this method and reaches the facade's catch, which logs it by
                // message as a persisting error.
                LogStatement logger = new LogStatement(loggerName, logLevel, statement);
                engine.ProcessLogStatement(logger);
            }
            catch (LoggerException ex)
            {
                LoggerUtils.HandleException(ex);
            }
        }

        //Core API - Log Trace
        internal static void LogTrace(string loggerName, Dictionary<object, object> statement)
        {
            // Each level-specific pair below only fixes the LogLevel and forwards to Log. No level
            // filtering happens in this class; the facades call LogLevelsCheck before reaching
            // these.
            Instance.ILogTrace(loggerName, statement);
        }
        void ILogTrace(string loggerName, Dictionary<object, object> statement)
        {
            Log(loggerName, LogLevel.TRACE, statement);
        }

        //Core API - Log Perf
        internal static void LogPerf(string loggerName, Dictionary<object, object> statement)
        {
            Instance.ILogPerf(loggerName, statement);
        }
        void ILogPerf(string loggerName, Dictionary<object, object> statement)
        {
            Log(loggerName, LogLevel.PERF, statement);
        }

        //Core API - Log Warning
        internal static void LogWarning(string loggerName, Dictionary<object, object> statement)
        {
            Instance.ILogWarning(loggerName, statement);
        }
        void ILogWarning(string loggerName, Dictionary<object, object> statement)
        {
            Log(loggerName, LogLevel.WARN, statement);
        }

        //Core API - Log Error
        internal static void LogError(string loggerName, Dictionary<object, object> statement)
        {
            Instance.ILogError(loggerName, statement);
        }
        void ILogError(string loggerName, Dictionary<object, object> statement)
        {
            Log(loggerName, LogLevel.ERROR, statement);
        }

        //Core API - Log Fatal
        internal static void LogFatal(string loggerName, Dictionary<object, object> statement)
        {
            Instance.ILogFatal(loggerName, statement);
        }
        void ILogFatal(string loggerName, Dictionary<object, object> statement)
        {
            Log(loggerName, LogLevel.FATAL, statement);
        }

        //Core API - Log Debug
        internal static void LogDebug(string loggerName, Dictionary<object, object> statement)
        {
            Instance.ILogDebug(loggerName, statement);
        }
        void ILogDebug(string loggerName, Dictionary<object, object> statement)
        {
            Log(loggerName, LogLevel.DEBUG, statement);
        }

        //Core API - Log Info
        internal static void LogInfo(string loggerName, Dictionary<object, object> statement)
        {
            Instance.ILogInfo(loggerName, statement);
        }
        void ILogInfo(string loggerName, Dictionary<object, object> statement)
        {
            Log(loggerName, LogLevel.INFO, statement);
        }
        internal static void SetPersisterConfig(IPersistor persisterConfig)
        {
            // The facades call this once for each non-null persistor, including the default file
            // persistor that every LordevelJSFacade constructor registers.
            Instance.ISetPersisterConfig(persisterConfig);
        }
        void ISetPersisterConfig(IPersistor persisterConfig)
        {
            LogPersisterUtils.IsValidPersisterConfig(persisterConfig);
            engine.SetPersisterConfig(persisterConfig);
        }

        internal static void Flush()
        {
            Instance.IFlush();
        }
        void IFlush()
        {
            engine.Flush();
        }

        internal static void SetLogLevel(LogLevel logLevel)
        {
            Instance.ISetLogLevel(logLevel);
        }
        void ISetLogLevel(LogLevel logLevel)
        {
            engine.SetLogLevel(logLevel);
        }

        internal static int GetLogLevel()
        {
            return Instance.IGetLogLevel();
        }
        internal int IGetLogLevel()
        {
            return engine.GetLogLevel();
        }

        internal static void ActivatePersistor(int activatedPersistors)
        {
            Instance.IActivatePersistor(activatedPersistors);
        }
        void IActivatePersistor(int activatedPersistors)
        {
            // The activation code is validated here as well as in both facades, so an invalid code
            // does not reach the engine even when this class is called directly.
            if (LogPersisterUtils.IsValidActivationDeactivationCode(activatedPersistors))
            {
                engine.ActivatePersistor(activatedPersistors);
            }
        }

        internal static void DeactivatePersistor(int activatedPersistors)
        {
            Instance.IDeactivatePersistor(activatedPersistors);
        }
        void IDeactivatePersistor(int activatedPersistors)
        {
            if (LogPersisterUtils.IsValidActivationDeactivationCode(activatedPersistors))
            {
                engine.DeactivatePersistor(activatedPersistors);
            }
        }

        public static void SetGlobalRequestParam(string paramName, string paramValue, string paramType)
        {
            // Validation order: all three strings must be valid, then the type must be a known
            // global request parameter type. Either failure is only logged, and the call returns
            // without changing anything.
            LoggerUtils.Log("Setting global Request Params");
            if (!LoggerCommonUtils.IsValidString(paramName) || !LoggerCommonUtils.IsValidString(paramValue) ||
                !LoggerCommonUtils.IsValidString(paramType))
            {
                LoggerUtils.Log("ParamName, paramValue and paramType cannot be NULL or empty.");
                return;
            }
            if (!LoggerCommonUtils.IsValidGlobalRequestParamType(paramType))
            {
                LoggerUtils.Log("ParamType : " + paramType + " provided is invalid");
                return;
            }
            // The pair is wrapped in a one-entry dictionary because NetworkGlobalParams adds
            // parameters as dictionaries. For example, name x-id, value 7, type headers adds that
            // one header and returns before the queryparams branch.
            Dictionary<string, string> paramsDictionary = new Dictionary<string, string>();
            paramsDictionary.Add(paramName, paramValue);
            // String.Equals compares ordinally and case-sensitively against the enum member names.
            // A type that passes validation but matches neither name changes nothing.
            if (paramType.Equals(GlobalRequestParamType.headers.ToString()))
            {
                NetworkGlobalParams.Instance.AddHeaders(paramsDictionary);
                return;
            }
            if (paramType.Equals(GlobalRequestParamType.queryparams.ToString()))
            {
                NetworkGlobalParams.Instance.AddQueryParams(paramsDictionary);
            }
        }

        public static Dictionary<string, string> GetGlobalRequestParams(string paramType)
        {
            LoggerUtils.Log("Getting global Request Params");
            // Invalid input yields this new empty dictionary rather than null. A valid type
            // returns whatever NetworkGlobalParams gives back for headers or query parameters.
            Dictionary<string, string> paramsDictionary = new Dictionary<string, string>();
            if (!LoggerCommonUtils.IsValidString(paramType))
            {
                LoggerUtils.Log("paramType cannot be NULL or empty.");
                return paramsDictionary;
            }
            if (!LoggerCommonUtils.IsValidGlobalRequestParamType(paramType))
            {
                LoggerUtils.Log("ParamType : " + paramType + " provided is invalid");
                return paramsDictionary;
            }
            if (paramType.Equals(GlobalRequestParamType.headers.ToString()))
            {
                return NetworkGlobalParams.Instance.GetHeaders();
            }
            if (paramType.Equals(GlobalRequestParamType.queryparams.ToString()))
            {
                return NetworkGlobalParams.Instance.GetQueryParams();
            }
            return paramsDictionary;
        }

        public static void RemoveGlobalRequestParam(string paramName, string paramType)
        {
            LoggerUtils.Log("Removing global Request Params");
            if (!LoggerCommonUtils.IsValidString(paramName) || !LoggerCommonUtils.IsValidString(paramType))
            {
                LoggerUtils.Log("ParamName, paramType cannot be NULL or empty.");
                return;
            }
            if (!LoggerCommonUtils.IsValidGlobalRequestParamType(paramType))
            {
                LoggerUtils.Log("ParamType : " + paramType + " provided is invalid");
                return;
            }
            // Removal is attempted only when the matching collection is non-empty. With type
            // headers and no headers stored, control falls to the query-parameter block, whose
            // type test fails, so nothing is removed.
            if (NetworkGlobalParams.Instance.GetHeaders().Count > 0)
            {
                if (paramType.Equals(GlobalRequestParamType.headers.ToString()))
                {
                    NetworkGlobalParams.Instance.RemoveHeader(paramName);
                    return;
                }
            }
            if (NetworkGlobalParams.Instance.GetQueryParams().Count > 0)
            {
                if (paramType.Equals(GlobalRequestParamType.queryparams.ToString()))
                {
                    NetworkGlobalParams.Instance.RemoveQueryParam(paramName);
                }
            }
        }
        public static void ResetGlobalRequestParams()
        {
            LoggerUtils.Log("Resetting global Request Params");
            // Clears both headers and query parameters in one call, with no validation and no type
            // argument.
            NetworkGlobalParams.Instance.RemoveHeaders();
            NetworkGlobalParams.Instance.RemoveQueryParams();
        }
    }
}
