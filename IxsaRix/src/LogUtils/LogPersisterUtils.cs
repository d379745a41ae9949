/*
 * Checks persister configs by their type, and checks activation codes against the number of
 * available persisters.
 */
namespace IxsaRix.LogUtils
{
    using System;
    using IxsaRix.Constants;
    using IxsaRix.LoggerExceptions;
    using IxsaRix.UserHelperClasses;

    internal static class LogPersisterUtils
    {
        internal static bool IsValidPersisterConfig(IPersistor persisterConfig)
        {
            // Chooses a check by the numeric Type, and an unknown type matches no case. Each check
            // gets null when the object is not of the expected config class. Whenever this method
            // returns, it returns true, and a null config throws while Type is read.
            switch (persisterConfig.Type)
            {
                case (int)PersistorTypes.File:
                    LogPersisterUtils.CheckFileLogPersisterProperties(persisterConfig as FilePersistorConfig);
                    break;

                case (int)PersistorTypes.Console:
                    LogPersisterUtils.CheckConsoleLogPersisterProperties(persisterConfig as ConsolePersistorConfig);
                    break;

                case (int)PersistorTypes.Network:
                    LogPersisterUtils.CheckNetworkLogPersisterProperties(persisterConfig as NetworkPersistorConfig);
                    break;
            }

            return true;
        }

        public static bool IsValidActivationDeactivationCode(int code)
        {
            // Accepts only codes whose set bits all lie below position PersistersAvailable.Count.
            // Example with 3 persisters: 5 (binary 101) shifted by 3 is 0 and passes, and 8 (1000)
            // gives 1 and fails. A negative code stays negative after the shift and fails.
            if (code >> LoggerConstants.PersistersAvailable.Count != 0)
            {
                LoggerUtils.Log("Activation code passed is not a valid one");
                return false;
            }

            return true;
        }

        private static void CheckFileLogPersisterProperties(FilePersistorConfig fileConfig)
        {
        }

        private static void CheckConsoleLogPersisterProperties(ConsolePersistorConfig consolePersistorConfig)
        {
        }

        private static void CheckNetworkLogPersisterProperties(NetworkPersistorConfig networkConfig)
        {
        }
    }
}
