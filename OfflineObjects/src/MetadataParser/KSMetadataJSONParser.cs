/*
 * Turns a metadata response string into a root metadata object, rejecting null, empty or
 * whitespace-only input with a setup error before any JSON parsing is tried.
 */
using OfflineObjects.Exceptions;
using OfflineObjects.Constants;
using OfflineObjects.ObjectModel;
using OfflineObjects.Utils;
using System;

namespace OfflineObjects.MetadataParser
{
    internal class KSMetadataJSONParser
    {
        internal static KSRootMetadataObject Parse(string metadataResponse)
        {
            if (String.IsNullOrWhiteSpace(metadataResponse))
                throw new KSOfflineObjectsException(KSSyncErrorCodes.SetupInvalidMetadataJSON, "OfflineObjectsError", "Empty root metadata");
            // Parsing and building of the object tree are left to these helpers.
            return new KSRootMetadataObject(KSCommonUtils.JsonObjectFromJSONString(metadataResponse));
        }
    }
}
