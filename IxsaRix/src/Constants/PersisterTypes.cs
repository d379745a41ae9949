using System;

namespace IxsaRix.Constants
{
    /// <summary>
    /// Persister type of a persister config (IPersistor.Type).
    /// </summary>
    public enum PersistorTypes
    {
        File = LoggerConstants.FileLogPersister,
        Console = LoggerConstants.ConsoleLogPersister,
        Network = LoggerConstants.NetworkLogPersister
    }

    /// <summary>
    /// Persister bits of the activation and deactivation masks.
    /// </summary>
    public enum KGPersisterType
    {
        KGFileLogPersister = LoggerConstants.FileLogPersister,
        KGConsoleLogPersister = LoggerConstants.ConsoleLogPersister,
        KGNetworkLogPersister = LoggerConstants.NetworkLogPersister
    }
}
