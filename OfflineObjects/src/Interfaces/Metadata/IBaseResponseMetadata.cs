namespace OfflineObjects.Interfaces.Metadata
{
    /// <summary>
    /// Abstract base exposing the read-only opstatus, HTTP status, error code and message of server
    /// responses.
    /// </summary>
    abstract class IBaseResponseMetadata
    {
        internal abstract int OpStatus { get; }

        internal abstract int HTTPStatusCode { get; }

        internal abstract int ErrorCode { get; }

        internal abstract string ErrorMessage { get; }
    }
}
