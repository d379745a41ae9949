/*
 * Keeps one lazily created instance per persister type in static fields, guarded by a single
 * creation lock. Types are bit values: 1 for file, 2 for console and 4 for network.
 * GetPersistorList builds a list of the instances named by a mask, and UpdatePersistorConfig
 * passes a config to the matching type's static update method. Because both share the same
 * instances, configuring before or after activation affects the persister that is subscribed.
 */
using System;
using IxsaRix.UserHelperClasses;
using System.Collections.Generic;
using IxsaRix.LogPersisters;
using IxsaRix.NetworkPersistor;
using IxsaRix.LoggerExceptions;
using IxsaRix.LogUtils;

namespace IxsaRix.LoggerEngine
{
    internal sealed class PersisterFactory
    {
        /// <summary>
        /// The private constructor leaves only the static members in use.
        /// </summary>
        private PersisterFactory()
        {
        }
        
        private static Object persistorCreationLock = new Object();
        private static ConsolePersister consolePersister = null;
        private static NetworkLogPersistor networkLogPersistor = null;
        private static FileLogPersister fileLogPersister = null;

        internal static void UpdatePersistorConfig(IPersistor persisterConfig)
        {
            if (persisterConfig == null)
            {
                RaiseInvalidPeristerTypeException(-1);
            }
            Int32 type = persisterConfig.Type;
            switch (type)
            {
                case 1:
                    // Creating under the lock keeps two threads from making separate file
                    // persisters; the config update itself runs outside the lock.
                    lock (persistorCreationLock)
                    {
                        if (fileLogPersister == null){
                            fileLogPersister = new FileLogPersister();
                        }
                    }
                    FileLogPersister.UpdateConfig(persisterConfig, fileLogPersister);
                    break;
                case 2:
                    // Console config goes through a static method, so no console instance is
                    // needed here.
                    ConsolePersister.updateConfig(persisterConfig);
                    break;
                case 4:
                    lock (persistorCreationLock)
                    {
                        if(networkLogPersistor==null){
                            networkLogPersistor = new NetworkLogPersistor();
                        }
                    }
                    NetworkLogPersistor.UpdateConfig(persisterConfig, networkLogPersistor);
                    break;
                default:
                    RaiseInvalidPeristerTypeException(persisterConfig.Type);
                    break;
            }
        }

        public static List<ILogAccumulatorListener> GetPersistorList(Int32 code)
        {
            List<ILogAccumulatorListener> persisters = new List<ILogAccumulatorListener>();
            // Bits are tested in console, file, network order, which fixes the list order
            // regardless of the mask. Example: 7 gives all three, while 0 or 8 gives an empty
            // list, since other bits are ignored.
            if ((code & 2) == 2)
            {
                lock (persistorCreationLock)
                {
                    if (consolePersister == null)
                    {
                        consolePersister = new ConsolePersister();
                    }
                }
                persisters.Add(consolePersister);
            }
            if ((code & 1) == 1)
            {
                lock (persistorCreationLock)
                {
                    if (fileLogPersister == null)
                    {
                        fileLogPersister = new FileLogPersister();
                    }
                }
                persisters.Add(fileLogPersister);
            }
            if ((code & 4) == 4)
            {
                lock (persistorCreationLock)
                {
                    if (networkLogPersistor == null)
                    {
                        networkLogPersistor = new NetworkLogPersistor();
                    }
                }
                persisters.Add(networkLogPersistor);
            }
            return persisters;
        }
        private static void RaiseInvalidPeristerTypeException(Int32 type)
        {
            // The message embeds the numeric type, for example -1 when the config was null.
            LoggerUtils.ThrowLoggerException(LoggerExceptionCodes.InvalidPersisterType,"Persister Type "+type+" Not Supported");
        }
    }
}
