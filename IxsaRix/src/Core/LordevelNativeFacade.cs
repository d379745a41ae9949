/*
 * Exposes the logger to native .NET callers that pass a message string, and builds the statement
 * dictionary itself. Each log method checks the shared level threshold. GetDictionary then gathers
 * the message, caller file, member, line, managed thread id and a class name taken from the stack
 * trace, and the result goes to IxsaRixCore under the instance's logger name. Configuration,
 * persistor, level, claims-token and global-parameter calls are static wrappers over IxsaRixCore
 * that catch exceptions and log them. SetLogLevelAndActivateNetworkPersister combines setting a
 * level by name with switching the network persister on or off.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.IO;
using IxsaRix.Constants;
using IxsaRix.LogUtils;
using IxsaRix.UserHelperClasses;

namespace IxsaRix.Core
{
    public class LordevelNativeFacade
    {
        string _loggerName;

        int indirectionLevel;
        // Indirection level by default is 0
        // It is the level of the method from which a log is to be reported
        // The value can be incremented using this property
        public int IndirectionLevel
        {
            get
            {
                return indirectionLevel;
            }
            set
            {
                // Zero and negative values are dropped silently, so after any positive assignment
                // the level cannot be set back to 0.
                if (value > 0)
                {
                    indirectionLevel = value;
                }
            }
        }

        /// <summary>
        /// Parameterless construction is private, so every instance gets its logger name through
        /// the public constructor.
        /// </summary>
        LordevelNativeFacade()
        {

        }

        //Public constructor..
        public LordevelNativeFacade(string loggerName, LoggerConfig config = null)
        {

            try
            {
                _loggerName = loggerName;
                // A config passed here goes to the static SetConfig, so it changes the shared core
                // for every logger, not only this one.
                if (config != null)
                {
                    SetConfig(config);
                }

                LoggerUtils.Log("Logger object created successfully");

            }
            catch (Exception ex)
            {
                LoggerUtils.HandleException(ex);
            }

        }
        public static void SetConfig(LoggerConfig config)
        {
            try
            {
                // A null config is ignored. The config reaches the core before its persistors, and
                // each persistor in the list is then passed to SetPersisterConfig in list order,
                // which skips nulls.
                if (config != null)
                {
                    IxsaRixCore.SetConfig(config);
                    if (config.PersistorList != null)
                    {
                        foreach (var item in config.PersistorList)
                        {
                            SetPersisterConfig(item);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                LoggerUtils.HandleException(ex);
            }
        }

        public static void ActivatePersistors(int persistorType)
        {
            try
            {
                if (LogPersisterUtils.IsValidActivationDeactivationCode(persistorType))
                {
                    IxsaRixCore.ActivatePersistor(persistorType);
                }
            }
            catch (Exception ex)
            {
                LoggerUtils.HandleException(ex);
            }
        }

        public static void DeactivatePersistors(int persistorType)
        {
            try
            {
                if (LogPersisterUtils.IsValidActivationDeactivationCode(persistorType))
                {
                    IxsaRixCore.DeactivatePersistor(persistorType);
                }
            }
            catch (Exception ex)
            {
                LoggerUtils.HandleException(ex);
            }
        }

        public static void SetLogLevelAndActivateNetworkPersister(string logLevel)
        {
            // This runs before the try, so a null argument throws out of this method to the caller
            // instead of being logged.
            logLevel = logLevel.ToUpper();
            try
            {
                // Example: off becomes OFF, so the network persister is deactivated and the level
                // is set to NONE. Likewise debug becomes DEBUG and parses to LogLevel.DEBUG. If
                // that differs from the engine's current level, the level is set first; either way
                // the network persister is then activated. A name that is not a LogLevel member
                // makes Enum.Parse throw, and the catch logs it as invalid.
                if (logLevel.Equals("OFF"))
                {
                    DeactivatePersistors((int)KGPersisterType.KGNetworkLogPersister);
                    SetLogLevel(LogLevel.NONE);
                }
                else if (GetLogLevel() != (int)Enum.Parse(typeof(LogLevel), logLevel))
                {
                    SetLogLevel((LogLevel)Enum.Parse(typeof(LogLevel), logLevel));
                    ActivatePersistors((int)KGPersisterType.KGNetworkLogPersister);
                }
                else
                {
                    ActivatePersistors((int)KGPersisterType.KGNetworkLogPersister);
                }
            }
            catch(Exception ex)
            {
                LoggerUtils.Log(logLevel + " passed as an argument is an invalid log level ");
                LoggerUtils.HandleException(ex);
            }
            
        }

        //Core API - Log Trace
        public void LogTrace(string statement, [CallerFilePath] string filePath = null, [CallerMemberName] string memberName = null, [CallerLineNumber] int? lineNumber = null)
        {
            // Filtering uses the shared threshold in IxsaRixCore before any dictionary or stack
            // trace is built, so a suppressed level costs only the comparison.
            if (!IxsaRixCore.LogLevelsCheck(LogLevel.TRACE))
            {
                return;
            }
            try
            {
                // The compiler fills filePath, memberName and lineNumber at the call site; passing
                // explicit values overrides them.
                IxsaRixCore.LogTrace(_loggerName, GetDictionary(statement, filePath, memberName, lineNumber));
            }
            catch (Exception ex)
            {
                LogPersistException(ex);
            }
        }

        //Core API - Log Perf
        public void LogPerf(string statement, [CallerFilePath] string filePath = null, [CallerMemberName] string memberName = null, [CallerLineNumber] int? lineNumber = null)
        {
            if (!IxsaRixCore.LogLevelsCheck(LogLevel.PERF))
            {
                return;
            }
            try
            {
                IxsaRixCore.LogPerf(_loggerName, GetDictionary(statement, filePath, memberName, lineNumber));
            }
            catch (Exception ex)
            {
                LogPersistException(ex);
            }
        }

        //Core API - Log Warning
        public void LogWarning(string statement, [CallerFilePath] string filePath = null, [CallerMemberName] string memberName = null, [CallerLineNumber] int? lineNumber = null)
        {
            if (!IxsaRixCore.LogLevelsCheck(LogLevel.WARN))
            {
                return;
            }
            try
            {
                IxsaRixCore.LogWarning(_loggerName, GetDictionary(statement, filePath, memberName, lineNumber));
            }
            catch (Exception ex)
            {
                LogPersistException(ex);
            }
        }

        //Core API - Log Error
        public void LogError(string statement, [CallerFilePath] string filePath = null, [CallerMemberName] string memberName = null, [CallerLineNumber] int? lineNumber = null)
        {
            if (!IxsaRixCore.LogLevelsCheck(LogLevel.ERROR))
            {
                return;
            }
            try
            {
                IxsaRixCore.LogError(_loggerName, GetDictionary(statement, filePath, memberName, lineNumber));
            }
            catch (Exception ex)
            {
                LogPersistException(ex);
            }
        }

        //Core API - Log Fatal
        public void LogFatal(string statement, [CallerFilePath] string filePath = null, [CallerMemberName] string memberName = null, [CallerLineNumber] int? lineNumber = null)
        {
            if (!IxsaRixCore.LogLevelsCheck(LogLevel.FATAL))
            {
                return;
            }
            try
            {
                IxsaRixCore.LogFatal(_loggerName, GetDictionary(statement, filePath, memberName, lineNumber));
            }
            catch (Exception ex)
            {
                LogPersistException(ex);
            }
        }

        //Core API - Log Debug
        public void LogDebug(string statement, [CallerFilePath] string filePath = null, [CallerMemberName] string memberName = null, [CallerLineNumber] int? lineNumber = null)
        {
            if (!IxsaRixCore.LogLevelsCheck(LogLevel.DEBUG))
            {
                return;
            }
            try
            {
                IxsaRixCore.LogDebug(_loggerName, GetDictionary(statement, filePath, memberName, lineNumber));
            }
            catch (Exception ex)
            {
                LogPersistException(ex);
            }
        }

        //Core API - Log Info
        public void LogInfo(string statement,
            [CallerFilePath] string filePath = null,
            [CallerMemberName] string memberName = null,
            [CallerLineNumber] int? lineNumber = null)
        {
            if (!IxsaRixCore.LogLevelsCheck(LogLevel.INFO))
            {
                return;
            }
            try
            {
                IxsaRixCore.LogInfo(_loggerName, GetDictionary(statement, filePath, memberName, lineNumber));
            }
            catch (Exception ex)
            {
                LogPersistException(ex);
            }
        }

        public static void SetPersisterConfig(IPersistor persisterConfig)
        {
            try
            {
                // Null configs are skipped. This is also the path LordevelJSFacade uses for its
                // default file persistor.
                if (persisterConfig != null)
                {
                    IxsaRixCore.SetPersisterConfig(persisterConfig);
                }
            }
            catch (Exception ex)
            {
                LoggerUtils.HandleException(ex);
            }
        }

        public static void Flush()
        {
            try
            {
                IxsaRixCore.Flush();
            }
            catch (Exception ex)
            {
                LoggerUtils.HandleException(ex);
            }
        }

        public static void SetClaimsToken(string claimsToken)
        {
            try
            {
                // Blank tokens are ignored. Unlike the script facade's version, this wrapper
                // catches exceptions from the core.
                if (!string.IsNullOrWhiteSpace(claimsToken))
                {
                    IxsaRixCore.SetClaimsToken(claimsToken);
                }
            }
            catch (Exception ex)
            {
                LoggerUtils.HandleException(ex);
            }
        }

        public static void SetLogLevel(LogLevel logLevel)
        {
            try
            {                
                // The LogLevel is passed through unchanged; name parsing happens only in
                // SetLogLevelAndActivateNetworkPersister.
                IxsaRixCore.SetLogLevel(logLevel);
                LoggerUtils.Log("LogLevel set to " + logLevel);
            }
            catch (Exception ex)
            {
                LoggerUtils.Log("Error in setting log level");
                LoggerUtils.HandleException(ex);
            }
        }

        public static int GetLogLevel()
        {
            try
            {
                // If the core throws, the exception is handled and 0 is returned as the level.
                // SetLogLevelAndActivateNetworkPersister compares its parsed level against this
                // result.
                return IxsaRixCore.GetLogLevel();
            }
            catch (Exception ex)
            {
                LoggerUtils.Log("Error in getting log level");
                LoggerUtils.HandleException(ex);
            }
            return 0;
        }

        static Dictionary<object, object> GetDictionary(string statement, string filePath, string methodName, int? lineNo)
        {
            Dictionary<object, object> statementDict = new Dictionary<object, object>();
            // The message is always stored. className is added only when the stack frame can be
            // parsed; fileName, methodName, lineNo and threadInfo follow from the caller data.
            DictionaryUtils.AddOrUpdateDictionary(statementDict, "message", statement);
            // Frame 3 of the trace text is treated as the application caller: the frames above it
            // are StackTrace itself, this method and the Log method. Adding or removing a layer
            // between the caller and here shifts that index.
            string[] splitTrace = Environment.StackTrace.Split(Environment.NewLine.ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
            if (splitTrace.Length > 3)
            {
                string[] fourthTrace = splitTrace[3].Split(new string[] { "at ", " in ", ":line" },
                    StringSplitOptions.RemoveEmptyEntries);
                if (fourthTrace.Length > 1)
                {
                    // The text before the last dot is taken as the class: App.Orders.Save() gives
                    // App.Orders. With fewer than two pieces or no dot, className is left out
                    // rather than stored empty.
                    int lastDotIndex = fourthTrace[1].LastIndexOf('.');
                    if (lastDotIndex != -1)
                    {
                        DictionaryUtils.AddOrUpdateDictionary(statementDict, "className", fourthTrace[1].Substring(0, lastDotIndex));
                    }
                }
            }
            // Path.GetFileName keeps only the name, for example Orders.cs, and drops the caller's
            // directory; a null path gives null.
            DictionaryUtils.AddOrUpdateDictionary(statementDict, "fileName", Path.GetFileName(filePath));
            DictionaryUtils.AddOrUpdateDictionary(statementDict, "methodName", methodName);
            DictionaryUtils.AddOrUpdateDictionary(statementDict, "lineNo", lineNo);
            // The managed thread id is stored as an int, whereas the script facade stores the
            // string JSThread under this key.
            DictionaryUtils.AddOrUpdateDictionary(statementDict, "threadInfo", Environment.CurrentManagedThreadId);
            return statementDict;
        }

        static void LogPersistException(Exception ex)
        {
            LoggerUtils.Log("Error in persisting: " + ex.Message);
        }

        public static void SetGlobalRequestParam(string paramName, string paramValue, string paramType)
        {
            try
            {
                IxsaRixCore.SetGlobalRequestParam(paramName, paramValue, paramType);
            }
            catch (Exception ex)
            {
                LoggerUtils.Log("Error: " + ex.Message);
            }
        }

        public static Dictionary<string, string> GetGlobalRequestParams(string paramType)
        {
            // Starts empty, so a failure in the core still returns a non-null dictionary.
            var paramsDictionary = new Dictionary<string, string>();
            try
            {
                paramsDictionary = IxsaRixCore.GetGlobalRequestParams(paramType);
            }
            catch (Exception ex)
            {
                LoggerUtils.Log("Error: " + ex.Message);
            }
            return paramsDictionary;
        }

        public static void RemoveGlobalRequestParam(string paramName, string paramType)
        {
            try
            {
                IxsaRixCore.RemoveGlobalRequestParam(paramName, paramType);
            }
            catch (Exception ex)
            {
                LoggerUtils.Log("Error: " + ex.Message);
            }
        }
        public static void ResetGlobalRequestParams()
        {
            try
            {
                IxsaRixCore.ResetGlobalRequestParams();
            }
            catch (Exception ex)
            {
                LoggerUtils.Log("Error: " + ex.Message);
            }
        }
    }
}
