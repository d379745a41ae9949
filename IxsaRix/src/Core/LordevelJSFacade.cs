/*
 * Exposes the logger to script callers that pass plain dictionaries instead of typed objects.
 * JSFacadeToCustomClassConverters turns configuration dictionaries into LoggerConfig and persistor
 * objects, which are then passed to IxsaRixCore. The per-instance log methods tag each statement
 * with a thread marker and forward it under the instance's logger name. Everything except logging
 * and the name is static, so settings made through any instance, or through LordevelNativeFacade,
 * apply to all. Most entry points catch every exception and only log it.
 */
using System;
using System.Collections.Generic;
using IxsaRix.Constants;
using IxsaRix.LogUtils;

namespace IxsaRix.Core
{
    public class LordevelJSFacade
    {
        /// <summary>
        /// Set once by the public constructor and sent with every statement this instance forwards.
        /// </summary>
        string _loggerName;

        /// <summary>
        /// Every public constructor chains here first, so each new instance registers a default
        /// FilePersistorConfig through the native facade before its name or config is set.
        /// </summary>
        LordevelJSFacade()
        {
            LordevelNativeFacade.SetPersisterConfig(new UserHelperClasses.FilePersistorConfig());
        }

        //Public constructor..
        public LordevelJSFacade(string loggerName) : this()
        {           
            _loggerName = loggerName;           
        }

        /// <summary>
        /// Chain order is: default file persistor, then the name, then SetConfig with the
        /// dictionary. A persistors entry in the dictionary is therefore applied after the default
        /// file persistor.
        /// </summary>
        public LordevelJSFacade(string loggerName, Dictionary<object, object> loggerConfig)
            : this(loggerName)
        {
            SetConfig(loggerConfig);

        }

        public static void SetConfig(Dictionary<object, object> loggerConfig)
        {
            try
            {
                // The whole dictionary is converted and applied first. The persistors entry is
                // then handled separately below, with one SetPersisterConfig call per element.
                IxsaRixCore.SetConfig(JSFacadeToCustomClassConverters.GetLoggerConfig(loggerConfig));

                LoggerUtils.Log("Logger config setting done");
                if (loggerConfig != null && loggerConfig.ContainsKey("persistors") &&
                    loggerConfig["persistors"] != null)
                {
                    // The entry must be exactly a List of Dictionary<object, object>. Any other
                    // collection type makes the as-cast yield null, and no persistors are set,
                    // without an error.
                    var persistorList = loggerConfig["persistors"] as List<Dictionary<object, object>>;
                    if (persistorList != null)
                    {
                        foreach (var persistorConfig in persistorList)
                        {
                            SetPersisterConfig(persistorConfig);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                LoggerUtils.HandleException(ex);
            }
        }

        public static void SetPersisterConfig(Dictionary<object, object> persisterConfig)
        {
            try
            {
                // Console (type 2) has no settings and converts to null, as does a missing config:
                // there is nothing to set then.
                UserHelperClasses.IPersistor persistor = JSFacadeToCustomClassConverters.GetPersistorConfig(persisterConfig);
                if (persistor != null)
                {

                    IxsaRixCore.SetPersisterConfig(persistor);

                    LoggerUtils.Log("Persister Config Setting Done");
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
                // Invalid codes are skipped silently here; IxsaRixCore checks the code a second
                // time before the engine sees it.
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

        public static void SetLogLevel(int logLevel)
        {
            try
            {                
                // ValidateAndGet turns the integer into a LogLevel. If it throws for an unusable
                // value, the core is never called, so the level stays as it was and the exception
                // is handled below.
                IxsaRixCore.SetLogLevel(LogLevelUtils.ValidateAndGet(logLevel));
                LoggerUtils.Log("LogLevel set to " + logLevel);
            }
            catch (Exception ex)
            {
                LoggerUtils.HandleException(ex);
            }
        }

        public static int GetLogLevel()
        {
            // Reads the static threshold field directly, which is the value LogLevelsCheck uses.
            // LordevelNativeFacade.GetLogLevel asks the engine instead.
            return IxsaRixCore.logLevel;
        }

        public static void SetClaimsToken(string claimsToken)
        {
            // Null, empty or whitespace tokens are ignored. There is no try block here, so an
            // exception from the core reaches the caller.
            if (!string.IsNullOrWhiteSpace(claimsToken))
            {
                IxsaRixCore.SetClaimsToken(claimsToken);
            }
        }

        //Core API - Log Trace
        public void LogTrace(Dictionary<object, object> statement)
        {
            // The level check runs before the statement is touched, so a filtered statement is
            // neither tagged nor forwarded.
            if (!IxsaRixCore.LogLevelsCheck(LogLevel.TRACE))
            {
                return;
            }
            try
            {
                // Adds or overwrites threadInfo with JSThread in the caller's own dictionary,
                // because the same reference is passed on to the core. A caller that reuses the
                // dictionary will see the tag.
                UpdateDictionary(statement);
                IxsaRixCore.LogTrace(_loggerName, statement);
            }
            catch (Exception ex)
            {                
                // Failures while logging are reported by message only; they are not passed to
                // HandleException as configuration failures are.
                LogPersistException(ex);
            }
        }

        //Core API - Log Perf
        public void LogPerf(Dictionary<object, object> statement)
        {
            if (!IxsaRixCore.LogLevelsCheck(LogLevel.PERF))
            {
                return;
            }
            try
            {
                UpdateDictionary(statement);
                IxsaRixCore.LogPerf(_loggerName, statement);
            }
            catch (Exception ex)
            {
                LogPersistException(ex);
            }
        }

        //Core API - Log Warning
        public void LogWarning(Dictionary<object, object> statement)
        {
            if (!IxsaRixCore.LogLevelsCheck(LogLevel.WARN))
            {
                return;
            }
            try
            {
                UpdateDictionary(statement);
                IxsaRixCore.LogWarning(_loggerName, statement);
            }
            catch (Exception ex)
            {
                LogPersistException(ex);
            }
        }

        //Core API - Log Error
        public void LogError(Dictionary<object, object> statement)
        {
            if (!IxsaRixCore.LogLevelsCheck(LogLevel.ERROR))
            {
                return;
            }
            try
            {
                UpdateDictionary(statement);
                IxsaRixCore.LogError(_loggerName, statement);
            }
            catch (Exception ex)
            {
                LogPersistException(ex);
            }
        }

        //Core API - Log Fatal
        public void LogFatal(Dictionary<object, object> statement)
        {
            if (!IxsaRixCore.LogLevelsCheck(LogLevel.FATAL))
            {
                return;
            }
            try
            {
                UpdateDictionary(statement);
                IxsaRixCore.LogFatal(_loggerName, statement);
            }
            catch (Exception ex)
            {
                LogPersistException(ex);
            }
        }

        //Core API - Log Debug
        public void LogDebug(Dictionary<object, object> statement)
        {
            if (!IxsaRixCore.LogLevelsCheck(LogLevel.DEBUG))
            {
                return;
            }
            try
            {
                UpdateDictionary(statement);
                IxsaRixCore.LogDebug(_loggerName, statement);
            }
            catch (Exception ex)
            {
                LogPersistException(ex);
            }
        }

        //Core API - Log Info
        public void LogInfo(Dictionary<object, object> statement)
        {
            if (!IxsaRixCore.LogLevelsCheck(LogLevel.INFO))
            {
                return;
            }
            try
            {
                UpdateDictionary(statement);
                IxsaRixCore.LogInfo(_loggerName, statement);
            }
            catch (Exception ex)
            {
                LogPersistException(ex);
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

        static void UpdateDictionary(Dictionary<object, object> statement)
        {
            // Marks the statement as coming from the script side. The native facade stores a
            // numeric managed thread id under the same key.
            DictionaryUtils.AddOrUpdateDictionary(statement, "threadInfo", "JSThread");
        }

        static void LogPersistException(Exception ex) 
        {
            LoggerUtils.Log("Error in persisting: " + ex.Message);
        }

        public static void SetGlobalRequestParam(string paramName, string paramValue, string paramType)
        {
            try
            {
                // The global-parameter wrappers log only ex.Message, rather than calling
                // HandleException.
                IxsaRixCore.SetGlobalRequestParam(paramName, paramValue, paramType);
            }
            catch(Exception ex)
            {
                LoggerUtils.Log("Error: " + ex.Message);
            }
        }

        public static Dictionary<string, string> GetGlobalRequestParams(string paramType)
        {
            // Starts with an empty dictionary, so an exception in the core still returns an empty,
            // non-null result.
            var paramsDictionary = new Dictionary<string, string>();
            try
            {
                paramsDictionary =  IxsaRixCore.GetGlobalRequestParams(paramType);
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
