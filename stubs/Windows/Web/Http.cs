// Stands in for the Windows Runtime HTTP API that 001's BinaryAsyncHttpClient calls
// (Windows.Web.Http: HttpClient, HttpRequestMessage, HttpResponseMessage, HttpMethod,
// HttpFormUrlEncodedContent, HttpStatusCode; Windows.Web.Http.Headers; Windows.Web.Http.Filters
// .HttpBaseProtocolFilter; Windows.Web.WebError; Windows.Foundation.IAsyncOperationWithProgress;
// Windows.Storage.Streams.IBuffer with its ToArray extension), handing on to System.Net.Http.
// Responses are read whole before the operation completes.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading;
using System.Threading.Tasks;
using Windows.Foundation;
using Windows.Storage.Streams;
using Windows.Web.Http.Filters;
using Windows.Web.Http.Headers;

namespace Windows.Foundation
{
    /// <summary>An operation with a result and progress, run by AsTask.</summary>
    public interface IAsyncOperationWithProgress<TResult, TProgress>
    {
        Task<TResult> AsTask();
        Task<TResult> AsTask(CancellationToken cancellationToken);
    }

    /// <summary>
    /// Nothing runs until AsTask is called, and every AsTask call runs the work again, so calling
    /// it twice on a SendRequestAsync result sends the request twice. The Windows Runtime operation
    /// is already under way when returned and is run only once. No progress is ever reported here.
    /// </summary>
    internal sealed class TaskOperationWithProgress<TResult, TProgress> : IAsyncOperationWithProgress<TResult, TProgress>
    {
        private readonly Func<CancellationToken, Task<TResult>> work;

        internal TaskOperationWithProgress(Func<CancellationToken, Task<TResult>> work)
        {
            this.work = work;
        }

        public Task<TResult> AsTask() { return work(CancellationToken.None); }
        public Task<TResult> AsTask(CancellationToken cancellationToken) { return work(cancellationToken); }
    }
}

namespace Windows.Storage.Streams
{
    /// <summary>Bytes held in memory.</summary>
    public interface IBuffer
    {
    }

    internal sealed class ByteBuffer : IBuffer
    {
        internal readonly byte[] Bytes;

        internal ByteBuffer(byte[] bytes)
        {
            Bytes = bytes;
        }
    }
}

namespace System.Runtime.InteropServices.WindowsRuntime
{
    public static class WindowsRuntimeBufferExtensions
    {
        public static byte[] ToArray(this IBuffer source)
        {
            return (byte[])((ByteBuffer)source).Bytes.Clone();
        }
    }
}

namespace Windows.Web
{
    public enum WebErrorStatus
    {
        Unknown = 0,
        Timeout = 7,
        ConnectionAborted = 9,
        CannotConnect = 14,
        OperationCanceled = 16
    }

    public static class WebError
    {
        /// <summary>The web error an exception's HResult stands for.</summary>
        public static WebErrorStatus GetStatus(int hresult)
        {
            switch (hresult)
            {
                case unchecked((int)0x80131500): // HttpRequestException
                    return WebErrorStatus.CannotConnect;
                case unchecked((int)0x80004004): // operation aborted
                    return WebErrorStatus.OperationCanceled;
                case unchecked((int)0x80131530): // TimeoutException
                    return WebErrorStatus.Timeout;
                default:
                    return WebErrorStatus.Unknown;
            }
        }
    }
}

namespace Windows.Web.Http.Filters
{
    /// <summary>
    /// Only AllowAutoRedirect has an effect in this stub. AllowUI is stored but never read, and the
    /// other settings of the Windows Runtime filter are absent.
    /// </summary>
    public class HttpBaseProtocolFilter
    {
        public bool AllowUI { get; set; } = true;
        public bool AllowAutoRedirect { get; set; } = true;
    }
}

namespace Windows.Web.Http.Headers
{
    /// <summary>Header name to value, names compared without case.</summary>
    public abstract class HttpHeaderCollectionBase : IEnumerable<KeyValuePair<string, string>>
    {
        private readonly Dictionary<string, string> headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>Adds the value; a repeated name gets its values joined by ", ".</summary>
        public bool TryAppendWithoutValidation(string name, string value)
        {
            string existing;
            headers[name] = headers.TryGetValue(name, out existing) ? existing + ", " + value : value;
            return true;
        }

        public bool Remove(string name)
        {
            return headers.Remove(name);
        }

        public bool TryGetValue(string name, out string value)
        {
            return headers.TryGetValue(name, out value);
        }

        public IEnumerator<KeyValuePair<string, string>> GetEnumerator() { return headers.GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return headers.GetEnumerator(); }
    }

    public sealed class HttpRequestHeaderCollection : HttpHeaderCollectionBase { }

    public sealed class HttpResponseHeaderCollection : HttpHeaderCollectionBase { }

    public sealed class HttpContentHeaderCollection : HttpHeaderCollectionBase { }
}

namespace Windows.Web.Http
{
    /// <summary>
    /// Only None is named here, whereas the Windows Runtime enum names each HTTP status, such as Ok
    /// for 200. Any code the server sends is held as a cast number, so it compares only by its
    /// numeric value.
    /// </summary>
    public enum HttpStatusCode
    {
        None = 0
    }

    public sealed class HttpProgress { }

    /// <summary>
    /// Only Post is predefined here; the Windows Runtime class also has Get, Put, Delete and other
    /// methods as static properties.
    /// </summary>
    public sealed class HttpMethod
    {
        public HttpMethod(string method)
        {
            Method = method;
        }

        public string Method { get; private set; }

        public static HttpMethod Post { get; } = new HttpMethod("POST");
    }

    public interface IHttpContent : IDisposable
    {
        HttpContentHeaderCollection Headers { get; }
        IAsyncOperationWithProgress<IBuffer, ulong> ReadAsBufferAsync();
    }

    /// <summary>Content held as bytes.</summary>
    public class HttpBufferContent : IHttpContent
    {
        internal readonly byte[] Bytes;

        internal HttpBufferContent(byte[] bytes)
        {
            Bytes = bytes;
        }

        public HttpContentHeaderCollection Headers { get; } = new HttpContentHeaderCollection();

        public IAsyncOperationWithProgress<IBuffer, ulong> ReadAsBufferAsync()
        {
            return new TaskOperationWithProgress<IBuffer, ulong>(token => Task.FromResult<IBuffer>(new ByteBuffer(Bytes)));
        }

        public void Dispose() { }
    }

    /// <summary>Form fields encoded as application/x-www-form-urlencoded.</summary>
    public sealed class HttpFormUrlEncodedContent : HttpBufferContent
    {
        public HttpFormUrlEncodedContent(IEnumerable<KeyValuePair<string, string>> content)
            : base(System.Text.Encoding.UTF8.GetBytes(string.Join("&", content.Select(pair => WebUtility.UrlEncode(pair.Key) + "=" + WebUtility.UrlEncode(pair.Value)))))
        {
            Headers.TryAppendWithoutValidation("Content-Type", "application/x-www-form-urlencoded");
        }
    }

    public sealed class HttpRequestMessage : IDisposable
    {
        public HttpRequestMessage(HttpMethod method, Uri uri)
        {
            Method = method;
            RequestUri = uri;
        }

        public HttpMethod Method { get; set; }
        public Uri RequestUri { get; set; }
        public IHttpContent Content { get; set; }
        public HttpRequestHeaderCollection Headers { get; } = new HttpRequestHeaderCollection();

        public void Dispose() { Content?.Dispose(); }
    }

    public sealed class HttpResponseMessage : IDisposable
    {
        public HttpResponseMessage(HttpStatusCode statusCode)
        {
            StatusCode = statusCode;
        }

        public HttpStatusCode StatusCode { get; set; }
        public string ReasonPhrase { get; set; }
        public IHttpContent Content { get; set; }
        public HttpResponseHeaderCollection Headers { get; } = new HttpResponseHeaderCollection();

        public void Dispose() { Content?.Dispose(); }
    }

    /// <summary>
    /// Sends requests through System.Net.Http; the filter decides whether redirects are
    /// followed. A failure to connect faults the task.
    /// </summary>
    public sealed class HttpClient
    {
        private static readonly System.Net.Http.HttpClient redirecting = NewClient(true);
        private static readonly System.Net.Http.HttpClient notRedirecting = NewClient(false);

        private readonly System.Net.Http.HttpClient client;

        public HttpClient(HttpBaseProtocolFilter filter)
        {
            client = filter.AllowAutoRedirect ? redirecting : notRedirecting;
        }

        private static System.Net.Http.HttpClient NewClient(bool allowAutoRedirect)
        {
            System.Net.Http.HttpClient httpClient = new System.Net.Http.HttpClient(new System.Net.Http.HttpClientHandler() { AllowAutoRedirect = allowAutoRedirect });
            httpClient.Timeout = System.Threading.Timeout.InfiniteTimeSpan;
            return httpClient;
        }

        public IAsyncOperationWithProgress<HttpResponseMessage, HttpProgress> SendRequestAsync(HttpRequestMessage request)
        {
            return new TaskOperationWithProgress<HttpResponseMessage, HttpProgress>(token => Send(request, token));
        }

        private async Task<HttpResponseMessage> Send(HttpRequestMessage request, CancellationToken token)
        {
            using (System.Net.Http.HttpRequestMessage outgoing = new System.Net.Http.HttpRequestMessage(new System.Net.Http.HttpMethod(request.Method.Method), request.RequestUri))
            {
                foreach (KeyValuePair<string, string> header in request.Headers)
                {
                    outgoing.Headers.TryAddWithoutValidation(header.Key, header.Value);
                }
                if (request.Content != null)
                {
                    // Request content must be an HttpBufferContent, which includes form content;
                    // any other IHttpContent fails here with an InvalidCastException. The Windows
                    // Runtime client accepts any content type.
                    byte[] body = ((HttpBufferContent)request.Content).Bytes;
                    outgoing.Content = new System.Net.Http.ByteArrayContent(body);
                    foreach (KeyValuePair<string, string> header in request.Content.Headers)
                    {
                        outgoing.Content.Headers.TryAddWithoutValidation(header.Key, header.Value);
                    }
                }
                using (System.Net.Http.HttpResponseMessage incoming = await client.SendAsync(outgoing, token).ConfigureAwait(false))
                {
                    byte[] bytes = await incoming.Content.ReadAsByteArrayAsync(token).ConfigureAwait(false);
                    HttpResponseMessage response = new HttpResponseMessage((HttpStatusCode)(int)incoming.StatusCode);
                    response.ReasonPhrase = incoming.ReasonPhrase;
                    foreach (KeyValuePair<string, IEnumerable<string>> header in incoming.Headers)
                    {
                        response.Headers.TryAppendWithoutValidation(header.Key, string.Join(", ", header.Value));
                    }
                    HttpBufferContent content = new HttpBufferContent(bytes);
                    foreach (KeyValuePair<string, IEnumerable<string>> header in incoming.Content.Headers)
                    {
                        content.Headers.TryAppendWithoutValidation(header.Key, string.Join(", ", header.Value));
                    }
                    response.Content = content;
                    return response;
                }
            }
        }
    }
}
