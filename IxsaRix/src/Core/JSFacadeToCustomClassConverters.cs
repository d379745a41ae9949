/*
 * Converts loosely typed dictionaries, with object keys and values, into LoggerConfig and
 * persister configuration objects. GetLoggerConfig hands the whole dictionary to SetLoggerConfig.
 * GetPersistorConfig reads the "type" entry and dispatches to the file or network builder, each of
 * which reads optional entries from a nested "properties" dictionary. Numeric entries go through
 * CustomClassTypeConvertor.GetInteger, and an entry that is missing or does not convert leaves the
 * config object's default in place.
 */
using System;
using System.Collections.Generic;
using IxsaRix.UserHelperClasses;
using IxsaRix.LogUtils;
using IxsaRix.LoggerExceptions;

namespace IxsaRix.Core
{
    internal class JSFacadeToCustomClassConverters
    {
        /// <summary>
        /// A null dictionary yields a default LoggerConfig rather than null, so callers always get
        /// an object to pass on.
        /// </summary>
        internal static LoggerConfig GetLoggerConfig(Dictionary<object, object> config)
        {
            LoggerConfig loggerConfig = new LoggerConfig();
            if(config == null){
                return loggerConfig;
            }
            SetLoggerConfig setLoggerConfigObject = new SetLoggerConfig();
            setLoggerConfigObject.SetLoggerConfigFromDictionary(config, loggerConfig);
            return loggerConfig;
        }

        internal static IPersistor GetPersistorConfig(Dictionary<object, object> persistorConfig)
        {
            if (persistorConfig == null)
            {
                return null;
            }
            if (!persistorConfig.ContainsKey("type"))
            {
                LoggerUtils.Log("Type is not present. Invalid persister config");
                return null;
            }
            Object type = persistorConfig["type"];
            // The type may arrive in any form GetInteger accepts; a null result means it could not
            // be read as an integer, and it then falls through to the unsupported-type path below.
            Int32? _type = CustomClassTypeConvertor.GetInteger(type);

            if (_type != null) {
                switch (_type)
                {
                    // Type 2 returns null without logging an error, since no configuration object
                    // is built for it here; 1 builds a file config and 4 a network config, the
                    // same codes PersisterFactory uses.
                    case 2:
                        return null;
                    case 1:
                        return GetFilePersistorConfig(persistorConfig);
                    case 4:
                        return GetNetworkPersistor(persistorConfig);
                }
            }
            LoggerUtils.Log("Invalid type. Type is not supported : " + type);
            LoggerUtils.ThrowLoggerException(LoggerExceptionCodes.InvalidPersisterType,"Persister Type "+type+" Not Supported");
            return null;
        }
        private static IPersistor GetFilePersistorConfig(Dictionary<object, object> persistorConfig) {
            FilePersistorConfig filePersistorConfig = new FilePersistorConfig();
            if (persistorConfig!=null && persistorConfig.Count > 0) {

                // When the outer dictionary is non-empty, the "properties" entry must exist, since
                // the indexer throws KeyNotFoundException otherwise, and its value must be a
                // Dictionary<object, object> or null for the cast to succeed.
                Dictionary<object, object> properties = (Dictionary<object, object>)persistorConfig["properties"];
                if (properties != null && properties.Count > 0)
                {
                    Object maxFileSizeObject = null;
                    // TryGetValue leaves the out value null for an absent key, so a missing
                    // maxFileSize keeps the FilePersistorConfig default.
                    properties.TryGetValue("maxFileSize", out maxFileSizeObject);
                    if (maxFileSizeObject != null) {
                        Int32? maxFileSizeNullable = CustomClassTypeConvertor.GetInteger(maxFileSizeObject);
                        if (maxFileSizeNullable != null) {
                            filePersistorConfig.MaxFileSize = (Int32)maxFileSizeNullable;
                        }                        
                    }
                    
                    Object maxNumberOfLogFilesObject = null;
                    properties.TryGetValue("maxNumberOfLogFiles", out maxNumberOfLogFilesObject);
                    if (maxNumberOfLogFilesObject != null) {
                        Int32? maxNumberOfLogFilesNullable = CustomClassTypeConvertor.GetInteger(maxNumberOfLogFilesObject);
                        if(maxNumberOfLogFilesNullable != null){
                            filePersistorConfig.MaxNumberOfLogFiles = (Int32)maxNumberOfLogFilesNullable;
                        }
                    }
                }
            }
            return filePersistorConfig;
        }
        private static IPersistor GetNetworkPersistor(Dictionary<object, object> persistorConfig) {
            NetworkPersistorConfig networkPersistorConfig= new NetworkPersistorConfig();
            if (persistorConfig!=null && persistorConfig.Count > 0) {
                Dictionary<object,object> properties = (Dictionary<object, object>)persistorConfig["properties"];
                if (properties != null && properties.Count > 0)
                {
                    // Unlike the other properties, URL is read with the indexer, so it must be
                    // present whenever properties is non-empty, and it must be a string or null.
                    networkPersistorConfig.Url = (string)properties["URL"];
                    
                    Object bufferSize  = null;
                    properties.TryGetValue("maxBufferSize", out bufferSize);
                    if (bufferSize != null) {
                        Int32? bufferSizeNullable = CustomClassTypeConvertor.GetInteger(bufferSize);
                        if(bufferSizeNullable != null){
                            // BufferSize takes the nullable value as is, so it stays unset when
                            // maxBufferSize is absent or is not an integer.
                            networkPersistorConfig.BufferSize = bufferSizeNullable;
                        }
                    }
                    Object shouldMockObject = null;
                    properties.TryGetValue("SHOULD_MOCK", out shouldMockObject);
                    if (shouldMockObject != null) {
                        // The unboxing cast requires a boxed Boolean; a string such as "true"
                        // would raise InvalidCastException.
                        networkPersistorConfig.ShouldMockNetworkCalls = (Boolean)shouldMockObject;
                    }
                }
            }
            return networkPersistorConfig;
        }
    }
}
