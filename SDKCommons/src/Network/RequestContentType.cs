namespace SDKCommons.Network
{
    /// <summary>
    /// Content-Type header values
    /// </summary>
    public enum RequestContentType
    {
        /// <summary>
        /// text/plain Content-Type header
        /// </summary>
        Plain,

        /// <summary>
        /// application/json Content-Type header
        /// </summary>
        Json,

        /// <summary>
        /// application/x-www-form-urlencoded Content-Type header
        /// </summary>
        FormURLEncoded,

        /// <summary>
        /// multipart/form-data Content-Type header
        /// </summary>
        Multipart,

        /// <summary>
        /// No Content-Type header is set.
        /// </summary>
        None
    }

    internal enum IntegrityStatus
    {
        NotDone,
        Failed,
        Successful
    }

    internal enum NetworkExchangeType
    {
        Response,
        Request
    }

    /// <summary>
    /// Response type of the network request
    /// </summary>
    public enum NetworkResponseType
    {
        /// <summary>
        /// Explicit values keep stored or exchanged numbers stable if members are reordered.
        /// </summary>
        None     = 0,
        Text     = 1,
        Json     = 2,
        Document = 3,
        RawData  = 4
    }
}
