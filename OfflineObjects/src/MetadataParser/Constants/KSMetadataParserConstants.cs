using OfflineObjects.Constants;

namespace OfflineObjects.MetadataParser.Constants
{
    enum KSAction
    {
        Create,
        Delete,
        Update,
        None
    }

    /// <summary>
    /// The string values are the operation names used in metadata; keep them in lowercase form.
    /// </summary>
    enum KSObjectOperationType
    {
        [KSStringValue("get")]
        Get,

        [KSStringValue("create")]
        Create,

        [KSStringValue("update")]
        Update,

        [KSStringValue("partialupdate")]
        PartialUpdate,

        [KSStringValue("delete")]
        Delete
    }

    /// <summary>
    /// Distinguishes the first full download from later delta downloads and from upload traffic.
    /// </summary>
    enum KSOperationType
    {
        Default,
        InitialGet,
        IncrementalGet,
        Upload,
        UploadResponse
    }

    /// <summary>
    /// SQL words the query builder puts into its statements; the WHERE and AND forms carry
    /// their own spaces.
    /// </summary>
    static class KSMetadataParserConstants
    {
        internal const string Select = "SELECT";
        internal const string Where = " WHERE ";
        internal const string And = " AND ";
    }
}
