/*
 * Sends each batch of log statements as one newline-joined payload through an INetworkService, and
 * keeps failed payloads for a later resend. The static UpdateConfig stores a
 * NetworkPersistorConfig. The instance then copies its URL and buffer size into
 * NetworkPersistorUtils and picks the real or the mock service. SendAsync reports each outcome
 * through NetworkCallBack. A failed payload goes to the Archiver and sets failedLogsAvailable. The
 * next successful send resends everything archived.
 */
namespace IxsaRix.LogPersisters
{
    using System;
    using IxsaRix.LoggerEngine;
    using IxsaRix.LoggerExceptions;
    using IxsaRix.UserHelperClasses;
    using IxsaRix.LogUtils;
    using IxsaRix.NetworkPersistor;
    using System.Collections.Generic;

    internal class NetworkLogPersistor : BaseLogPersister
    {
        /// <summary>
        /// Set on any failed send. It is cleared when a successful send starts resending the
        /// archived payloads.
        /// </summary>
        private bool failedLogsAvailable;
        private INetworkService networkService;
        protected static IPersistor properties;

        internal NetworkLogPersistor()
            : base()
        {
            this.failedLogsAvailable = false;
        }

        internal static void UpdateConfig(IPersistor newPersistorConfig, NetworkLogPersistor networkLogPersistor)
        {
            NetworkLogPersistor.properties = newPersistorConfig;
            if (networkLogPersistor != null)
            {
                networkLogPersistor.UpdateConfig();
            }
        }

        private void UpdateConfig()
        {
            var networkProps = (NetworkPersistorConfig)properties;

            if (networkProps != null)
            {
                var url = networkProps.Url;
                if (!string.IsNullOrWhiteSpace(url))
                {
                    // Written only when given, so a config without a URL or buffer size keeps the
                    // values set earlier. These values are static in NetworkPersistorUtils and
                    // shared by every network persister.
                    NetworkPersistorUtils.URL = url;
                }

                var bufferSize = networkProps.BufferSize;
                if (bufferSize != null)
                {
                    NetworkPersistorUtils.MaxBufferSize = (int)bufferSize;
                }

                var shouldMockNetworkCalls = networkProps.ShouldMockNetworkCalls;
                if (shouldMockNetworkCalls != null)
                {
                    // Without this setting the service is left as it was. If none was ever chosen,
                    // SendChunk falls back to NetworkService.Instance.
                    this.SetNetworkServiceInstance((bool)shouldMockNetworkCalls);
                }
            }
        }

        private void SetNetworkServiceInstance(bool shouldMockNetworkCalls)
        {
            if (shouldMockNetworkCalls)
            {
                this.networkService = NetworkServiceTestUtil.Instance;
                return;
            }

            this.networkService = NetworkService.Instance;
        }

        internal override string Format(LogStatement rawStatement)
        {
            try
            {
                return LogFormatterUtils.FormatString(rawStatement, true);
            }
            catch (LoggerException ex)
            {
                throw new LogFormatException(ex, false);
            }
        }

        internal override void Persist(string formattedstring)
        {
            this.SendChunk(formattedstring);
        }

        internal override void FormatAndPersist(List<LogStatement> logStatements)
        {
            string formattedString = "";
            // There is no per-statement catch here, so one format failure abandons the whole batch
            // and Run reports it. Example: statements a, b and c give "a\nb\nc\n". An empty list
            // gives an empty string, and nothing is sent.
            foreach (LogStatement rawStatement in logStatements)
            {
                var statementFormatted = this.Format(rawStatement);
                formattedString += statementFormatted + "\n";
            }

            if (formattedString.Length != 0)
            {
                this.Persist(formattedString);
            }
        }

        private void SendChunk(string payload)
        {
            if (this.networkService == null)
            {
                if (NetworkService.Instance == null)
                {
                    // ShouldExit is false. Coming from FormatAndPersist, this reaches Run, which
                    // reports it and drops the batch. During a resend, PopulateFailedLogsIntoQueue
                    // reports it and stops draining.
                    throw new LogPersistException(LoggerExceptionCodes.InvalidPersisterConfig, "Config is mandatory for network layer", null, false);
                }

                this.networkService = NetworkService.Instance;
            }
            // Returns without waiting, and the outcome arrives later through NetworkCallBack with
            // the same payload.
            this.networkService.SendAsync(payload, this.NetworkCallBack);
        }

        private void EnqueueFailedLogsAndSetFlag(string payload)
        {
            Archiver.Instance.Enqueue(payload);
            this.failedLogsAvailable = true;
        }

        private void PopulateFailedLogsIntoQueue()
        {
            try
            {
                while (true)
                {
                    // Loops until the Archiver returns null. Each resend gets its own callback, so
                    // a chunk that fails again is archived again.
                    var failedChunk = Archiver.Instance.Dequeue();
                    if (failedChunk == null)
                    {
                        break;
                    }

                    this.SendChunk(failedChunk);
                }
            }
            catch (Exception e)
            {
                LoggerUtils.HandleException(e);
            }
        }

        private void NetworkCallBack(bool success, string payload)
        {
            if (success)
            {
                if (this.failedLogsAvailable)
                {
                    // The flag is cleared before the resends are started, so a failure callback
                    // that runs during this drain sets it again.
                    this.failedLogsAvailable = false;
                    this.PopulateFailedLogsIntoQueue();
                }
            }
            else
            {
                this.EnqueueFailedLogsAndSetFlag(payload);
            }
        }
    }
}
