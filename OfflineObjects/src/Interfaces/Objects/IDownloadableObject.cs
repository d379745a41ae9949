/*
 * Contract for the download side of sync: it builds a download request from options, parses the
 * response string while filling batch stats, and saves delta context taken from a sync context.
 */
using OfflineObjects.Interfaces.Capabilities;
using OfflineObjects.RequestResponseMetadata;
using OfflineObjects.Stats;
using System.Collections.Generic;

namespace OfflineObjects.Interfaces.Objects
{
    interface IDownloadableObject : ICommonCapabilities
    {
        List<Dictionary<string, object>> DeltaContext { get; }
        void PersistDeltaContext(KSSyncContext syncContext);
        Dictionary<string, object> CreateDownloadRequest(Dictionary<string, object> options);
        Dictionary<string, object> ParseDownloadResponse(string response, KSSyncBatch downloadStats);
        /// <summary>
        /// Takes a delta-context list of the same shape as the DeltaContext property and returns
        /// the request body as a string.
        /// </summary>
        string BuildDownloadRequestBodyParam(List<Dictionary<string, object>> deltaContext);
    }
}
