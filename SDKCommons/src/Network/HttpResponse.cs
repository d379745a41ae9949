using System.Collections.Generic;

namespace SDKCommons.Network
{
    /// <summary>
    /// The answer to one request; it reaches the callback in the result map under
    /// NetworkConstants.HttpResponseObject. Header names are matched without regard to case.
    /// </summary>
    public class HttpResponse
    {
        public int StatusCode { get; private set; }

        public IDictionary<string, string[]> Headers { get; private set; }

        public byte[] Body { get; private set; }

        internal HttpResponse(int statusCode, IDictionary<string, string[]> headers, byte[] body)
        {
            StatusCode = statusCode;
            Headers = headers;
            Body = body;
        }
    }
}
