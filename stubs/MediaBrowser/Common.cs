// Stand-in for the media server's API (MediaBrowser.Common.*): only the members the plug-in calls.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;

namespace MediaBrowser.Common.Extensions
{
    public class RateLimitExceededException : Exception
    {
        public RateLimitExceededException(string message) : base(message) { }
    }
}

namespace MediaBrowser.Common.Net
{
    /// <summary>
    /// Has only two request methods, unlike the media server's IHttpClient, which also offers Get,
    /// SendAsync and temporary-file downloads.
    /// </summary>
    public interface IHttpClient
    {
        Task<HttpResponseInfo> Post(HttpRequestOptions options);
        Task<HttpResponseInfo> GetResponse(HttpRequestOptions options);
    }

    public class HttpRequestOptions
    {
        public CancellationToken CancellationToken { get; set; }
        public string Url { get; set; }
        public string UserAgent { get; set; }
        public string AcceptHeader { get; set; }
        public Dictionary<string, string> RequestHeaders { get; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        public string RequestContent { get; private set; }

        /// <summary>A form body of key=value pairs; values are sent as given, not encoded again.</summary>
        public void SetPostData(IDictionary<string, string> values)
        {
            RequestContent = string.Join("&", values.Select(i => i.Key + "=" + i.Value));
        }
    }

    public class HttpResponseInfo : IDisposable
    {
        public HttpStatusCode StatusCode { get; set; }
        public Stream Content { get; set; }

        public void Dispose() => Content?.Dispose();
    }
}
