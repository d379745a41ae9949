using SDKCommons.Database.Constants;

namespace SDKCommons.Network
{
    /// <summary>
    /// Key Value pair types
    /// </summary>
    public enum GlobalRequestType
    {
        /// <summary>
        /// JSON type array of key value pairs
        /// </summary>
        [StringValue("headers")]
        Headers = 0,
        /// <summary>
        /// Query parameter type key value pairs
        /// </summary>
        [StringValue("queryparams")]
        QueryParams = 1,
        /// <summary>
        /// JSON type array of key value pairs
        /// </summary>
        [StringValue("bodyparams")]
        BodyParams = 2,
    }
}
