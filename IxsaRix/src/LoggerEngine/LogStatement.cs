/*
 * Represents one log entry built from a dictionary of fields that are read through ToString.
 * Construction stamps the local time and the level, requires a non-blank "message" entry, and
 * copies the optional session, thread, file, class, method and line fields; absent fields stay
 * empty strings. Device ID and model are read once by the static constructor and shared by all
 * instances. LogAccumulator uses the length of GetLogStatement's text to measure its buffer size.
 */
using System;
using System.Collections.Generic;
using IxsaRix.Constants;
using IxsaRix.UserHelperClasses;
using IxsaRix.LoggerExceptions;
using IxsaRix.LoggerEngine;
using Windows.Security.ExchangeActiveSyncProvisioning;

namespace IxsaRix.LoggerEngine
{
#pragma warning disable CA1001
    internal class LogStatement
    {
        /// <summary>
        /// Static, so every statement reports the same device values, filled once from
        /// EasClientDeviceInformation.
        /// </summary>
        private static String deviceID = String.Empty;
        private static String deviceModel = String.Empty;
        private String _loggerName;
        private String sessionID = String.Empty;
        private String threadID = String.Empty;
        private String fileName = String.Empty;
        private String className = String.Empty;
        private String methodName = String.Empty;
        private String lineNo = String.Empty;        
        /// <summary>
        /// Public field holding the message text, also returned by GetLogStatement; its Length
        /// feeds the accumulator's size count.
        /// </summary>
        public String logStatement;
        public DateTime Date { get; private set; }
        public LogLevel LogLevel { get; private set; }

        static LogStatement()
        {
            EasClientDeviceInformation DevInformation = new EasClientDeviceInformation();
            deviceID = DevInformation.Id.ToString();
            // The model joins manufacturer, product name and operating system with single spaces.
            deviceModel = DevInformation.SystemManufacturer + " " + DevInformation.SystemProductName + " " + DevInformation.OperatingSystem;
        }

        internal LogStatement(String loggerName, LogLevel logLevel, Dictionary<object, object> logStatement)
        {
            _loggerName = loggerName;
            // DateTime.Now is local time, taken when the statement is constructed rather than when
            // it is persisted.
            this.Date = DateTime.Now;
            this.LogLevel = logLevel;
#pragma warning disable CA1062
            this.SetLogStatement(logStatement);
#pragma warning restore CA1062
        }

        public String GetLogStatement()
        {
            return logStatement;
        }

        //dictionary fields message,sessionID,threadInfo,fileName,className,methodName,lineNo
        private void SetLogStatement(Dictionary<object, object> logStatement)
        {
            // The message check runs first, so an invalid dictionary throws LoggerException before
            // any field is set.
            if (IsLogStatementInvalid(logStatement))
            {
                throw new LoggerException(LoggerExceptionCodes.LogStatementNotInitialized, "logStatement cannot be null or empty.");
            }
            else
            {
                // Any value type is accepted, and ToString gives the stored text; for example, an
                // integer message 5 becomes "5".
                this.logStatement = logStatement["message"].ToString();
            }
            CheckAndSetSessionID(logStatement);
            CheckAndSetThreadID(logStatement);
            CheckAndSetFileName(logStatement);
            CheckAndSetClassName(logStatement);
            CheckAndSetMethodName(logStatement);
            CheckAndSetLineNo(logStatement);
        }
        private void CheckAndSetSessionID(Dictionary<object, object> logStatement)
        {
            // Keys match exactly under the dictionary's default comparer, so a key spelled
            // "sessionId" is not picked up.
            if (logStatement.ContainsKey("sessionID"))
            {
                sessionID = logStatement["sessionID"].ToString();
            }
        }
        private void CheckAndSetThreadID(Dictionary<object, object> logStatement)
        {
            if (logStatement.ContainsKey("threadInfo"))
            {
                this.threadID = logStatement["threadInfo"].ToString();
            }
        }
        private void CheckAndSetFileName(Dictionary<object, object> logStatement)
        {
            if (logStatement.ContainsKey("fileName"))
            {
                this.fileName = logStatement["fileName"].ToString();
            }
        }
        private void CheckAndSetClassName(Dictionary<object, object> logStatement)
        {
            if (logStatement.ContainsKey("className"))
            {
                this.className = logStatement["className"].ToString();
            }
        }
        private void CheckAndSetMethodName(Dictionary<object, object> logStatement)
        {
            if (logStatement.ContainsKey("methodName"))
            {
                this.methodName = logStatement["methodName"].ToString();
            }
        }
        private void CheckAndSetLineNo(Dictionary<object, object> logStatement)
        {
            if (logStatement.ContainsKey("lineNo"))
            {
                // Example: {"message":"hi","lineNo":42} stores lineNo as "42"; without the key it
                // stays empty.
                this.lineNo = logStatement["lineNo"].ToString();
            }
        }

        /// <summary>
        /// Returns true for a null dictionary, a missing "message" key, or a message whose text is
        /// empty or whitespace; for example, {"message":"   "} is invalid.
        /// </summary>
        private Boolean IsLogStatementInvalid(Dictionary<object, object> logStatement)
        {
            Boolean ret = false;
            if (logStatement == null)
            {
                return true;
            }
            if (logStatement.ContainsKey("message"))
            {
                if (String.IsNullOrWhiteSpace(logStatement["message"].ToString()))
                {
                    ret = true;
                }
            }
            else
            {
                ret = true;
            }
            return ret;
        }

        internal String GetLoggerName()
        {
            return this._loggerName;
        }

        internal String GetSessionID()
        {
            return this.sessionID;
        }

        internal String GetDeviceID()
        {
            return deviceID;
        }

        internal String GetDeviceModel()
        {
            return deviceModel;
        }

        internal String GetThreadID()
        {
            return this.threadID;
        }
        internal String GetFileName()
        {
            return this.fileName;
        }
        internal String GetClassName()
        {
            return this.className;
        }
        internal String GetMethodName()
        {
            return this.methodName;
        }
        internal String GetLineNo()
        {
            return this.lineNo;
        }
    }
}
#pragma warning restore CA1001
