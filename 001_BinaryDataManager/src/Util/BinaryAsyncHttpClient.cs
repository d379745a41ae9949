using System.Net.Http;
using System.Net.Http.Headers;
using BinaryDataManager.BinaryTask;
using BinaryDataManager.Constants;
using BinaryDataManager.Misc;
using TaskFramework.Constants;
using TaskFramework.Core;

namespace BinaryDataManager.Util
{
    /// <summary>
    /// Gets the HTTP response for a completed request; NetworkTask implements it.
    /// </summary>
    internal interface OnResponseCallback
    {
        void onHttpResponse();
    }

    /// <summary>
    /// Kinds of response body; None is zero.
    /// </summary>
    public enum HttpResponseType
    {
        None = 0,
        Text = 1,
        Json = 2,
        Document = 3,
        RawData = 4
    }
}
