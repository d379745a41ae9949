/*
 * Copies settings from a loosely typed nested dictionary into a LoggerConfig. The constructor
 * fills fixed key lists; SetLoggerConfigFromDictionary walks the section list, hands each
 * non-empty Dictionary<object, object> section to a per-section setter that reads only its listed
 * keys, and then reads two top-level keys. Unknown keys are ignored, and a key absent from the
 * input leaves the matching LoggerConfig property as it was. Only an invalid log level is caught;
 * bad casts, null values inside sections and unparsable time zones propagate to the caller.
 */
using System.Collections.Generic;
using IxsaRix.Constants;
using IxsaRix.LogUtils;
using IxsaRix.LoggerExceptions;

namespace IxsaRix.UserHelperClasses
{
    public class SetLoggerConfig
    {
        /// <summary>
        /// Section names in processing order; the other lists name the keys read inside each
        /// section.
        /// </summary>
        private List<string> loggerConfigKeyList;
        private List<string> appInfoList;
        private List<string> accumulatorConfigList;
        private List<string> formatterConfigList;
        private List<string> logFilterConfigList;

        #region Public Methods

        /// <summary>
        /// Method to setConfig in Dictionary format.
        /// </summary>
        /// <param name="config"></param>
        /// <param name="loggerConfig"></param>
        public void SetLoggerConfigFromDictionary(Dictionary<object, object> config, LoggerConfig loggerConfig)
        {
            // Iteration follows the list, so sections are applied in the order appInfo,
            // accumulatorConfig, logFilterConfig, formatterConfig regardless of input order.
            foreach (string key in loggerConfigKeyList)
            {
                Dictionary<object, object> dictionary = null;
                // config itself must be non-null; a section whose value is null is treated like a
                // missing section.
                if (config.ContainsKey(key) && config[key] != null)
                {
                    // as yields null for any other type, for example Dictionary<string, object>,
                    // so such a section is skipped without notice, as is an empty one.
                    dictionary = config[key] as Dictionary<object, object>;
                }
                if (dictionary != null && dictionary.Count > 0)
                {
                    switch (key)
                    {
                        case "appInfo":
                            SetAppInfo(dictionary, loggerConfig);
                            break;
                        case "accumulatorConfig":
                            SetAccumulatorConfig(dictionary, loggerConfig);
                            break;
                        case "logFilterConfig":
                            SetLogFilterConfig(dictionary, loggerConfig);
                            break;
                        case "formatterConfig":
                            SetFormatterConfig(dictionary, loggerConfig);
                            break;
                    }
                }
            }
            if (config.ContainsKey("activatedPersistorList"))
            {
                // Unboxing cast: the value must be a boxed int; a long, a string such as "1", or
                // null throws and is not caught here.
                loggerConfig.ActivatedPersistorList = (int) config["activatedPersistorList"];
            }
            if (config.ContainsKey("overrideConfig"))
            {
                object isOverride = config["overrideConfig"];
                // IsBool accepts any value whose text parses as a boolean and throws on null;
                // GetBool then unboxes, so only a boxed bool sets OverrideConfig.
                if (isOverride.IsBool())
                {
                    loggerConfig.OverrideConfig = isOverride.GetBool();
                }
            }
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Method to handle logFilterConfig, that sets Log levels.
        /// </summary>
        /// <param name="config"></param>
        /// <param name="loggerConfig"></param>
        private void SetLogFilterConfig(Dictionary<object, object> config, LoggerConfig loggerConfig)
        {
            foreach (string key in logFilterConfigList)
            {
                // A missing "logLevel" key is skipped.
                object value = DictionaryUtils.GetKeyFromDictionary(config, key);
                // The key test always holds while logLevel is the list's only entry.
                if (value != null && key == "logLevel")
                {
                    // Text that does not parse as an int, such as "high", gives null, which is
                    // passed on as is; a LoggerException from validation is logged and LoggerLevel
                    // keeps its prior value.
                    int? logLevelIndex = value.GetInteger();
                    try
                    {
                        loggerConfig.LoggerLevel = LogLevelUtils.ValidateAndGet(logLevelIndex);
                        LoggerUtils.Log("LogLevel set  to " + value);
                    }
                    catch (LoggerException exception)
                    {
                        LoggerUtils.HandleException(exception);
                    }
                }
            }
        }

        /// <summary>
        /// Method to handle app info on particular states
        /// </summary>
        /// <param name="config">configuration</param>
        private void SetAppInfo(Dictionary<object, object> config, LoggerConfig loggerConfig)
        {
            // For example {appID: "a1", appVersion: " "} sets only AppID; sessionID, being absent,
            // leaves SessionID untouched.
            foreach (string key in appInfoList)
            {
                // A missing key is skipped; a present key must be non-null, or this line throws.
                // Blank values are skipped.
                string value = config.ContainsKey(key) ? config[key].ToString() : null;
                if (!string.IsNullOrWhiteSpace(value))
                {
                    switch (key)
                    {
                        case "appID":
                            loggerConfig.AppID = value;
                            break;
                        case "appVersion":
                            loggerConfig.AppVersion = value;
                            break;
                        case "sessionID":
                            loggerConfig.SessionID = value;
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// Method to handle accumulator level/state wise bytes and statements limit.
        /// </summary>
        /// <param name="config">configuration</param>
        private void SetAccumulatorConfig(Dictionary<object, object> config, LoggerConfig loggerConfig)
        {
            // For example bytesLimit "2048" sets 2048, while "2k" fails GetInteger and leaves
            // BytesLimit unchanged; since limit is non-null here, the setter's default fallback
            // never applies.
            foreach (string key in accumulatorConfigList)
            {
                // A missing limit key is skipped. Values whose text does not
                // parse as an int are ignored.
                object value = DictionaryUtils.GetKeyFromDictionary(config, key);
                if (value != null)
                {
                    int? limit = value.GetInteger();
                    if (limit.HasValue)
                    {
                        switch (key)
                        {
                            case "bytesLimit":
                                loggerConfig.BytesLimit = limit;
                                break;
                            case "statementsLimit":
                                loggerConfig.StatementsLimit = limit;
                                break;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Method to set the formatter config.
        /// </summary>
        /// <param name="config"></param>
        private void SetFormatterConfig(Dictionary<object, object> config, LoggerConfig loggerConfig)
        {
            foreach (string key in formatterConfigList)
            {
                // A missing format key is skipped; a present key must be non-null, or this line throws.
                string value = config.ContainsKey(key) ? config[key].ToString() : null;
                if (!string.IsNullOrWhiteSpace(value))
                {
                    switch (key)
                    {
                        case "timeFormat":
                            // Stored as given; the text is not checked as a date format at this
                            // point.
                            loggerConfig.TimeFormat = value;
                            break;
                        case "timeZone":
                            // Enum.Parse is case-sensitive here and throws ArgumentException for
                            // unknown names, uncaught; a numeric string such as "9" parses even if
                            // no member has that value.
                            loggerConfig.TimeZone = (TimeZonePreferences) System.Enum.Parse(typeof(TimeZonePreferences), value);
                            break;
                    }
                }
            }
        }

        #endregion

        /// <summary>
        /// Constructor.
        /// </summary>
        public SetLoggerConfig()
        {
            // These lists are the only keys the setters consult, so a new config key must be added
            // here as well as to the matching switch.
            List<string> _loggerConfigKeyList = new List<string>();
            _loggerConfigKeyList.Add("appInfo");
            _loggerConfigKeyList.Add("accumulatorConfig");
            _loggerConfigKeyList.Add("logFilterConfig");
            _loggerConfigKeyList.Add("formatterConfig");
            loggerConfigKeyList = _loggerConfigKeyList;

            List<string> _appInfoList = new List<string>();
            _appInfoList.Add("appID");
            _appInfoList.Add("appVersion");
            _appInfoList.Add("sessionID");
            appInfoList = _appInfoList;

            List<string> _accumulatorConfigList = new List<string>();
            _accumulatorConfigList.Add("bytesLimit");
            _accumulatorConfigList.Add("statementsLimit");
            accumulatorConfigList = _accumulatorConfigList;

            List<string> _formatterConfigList = new List<string>();
            _formatterConfigList.Add("timeFormat");
            _formatterConfigList.Add("timeZone");
            formatterConfigList = _formatterConfigList;

            List<string> _logFilterConfigList = new List<string>();
            _logFilterConfigList.Add("logLevel");
            logFilterConfigList = _logFilterConfigList;
        }
    }
}
