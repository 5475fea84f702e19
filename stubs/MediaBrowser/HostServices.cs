// The host's services: small working stand-ins for the media server's own, which the host hands to the plug-in.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using MediaBrowser.Common.Net;
using MediaBrowser.Controller.Configuration;
using MediaBrowser.Controller.Security;
using MediaBrowser.Model.IO;
using MediaBrowser.Model.Logging;
using MediaBrowser.Model.Net;
using MediaBrowser.Model.Serialization;

namespace MediaBrowser.Common.Net
{
    /// <summary>Stands in for the media server's HTTP client: hands back every response, whatever its status.</summary>
    public class HostHttpClient : IHttpClient
    {
        private static readonly HttpClient Client = new HttpClient();

        public Task<HttpResponseInfo> Post(HttpRequestOptions options) =>
            Send(options, new HttpRequestMessage(HttpMethod.Post, options.Url)
            {
                Content = new StringContent(options.RequestContent ?? string.Empty, Encoding.UTF8, "application/x-www-form-urlencoded")
            });

        public Task<HttpResponseInfo> GetResponse(HttpRequestOptions options) =>
            Send(options, new HttpRequestMessage(HttpMethod.Get, options.Url));

        private static async Task<HttpResponseInfo> Send(HttpRequestOptions options, HttpRequestMessage message)
        {
            message.Headers.TryAddWithoutValidation("Accept", options.AcceptHeader);
            message.Headers.TryAddWithoutValidation("User-Agent", options.UserAgent);
            foreach (var header in options.RequestHeaders)
            {
                message.Headers.TryAddWithoutValidation(header.Key, header.Value);
            }

            // Only a failed send becomes HttpException here, and its StatusCode is left null; a
            // 429 or 404 answer comes back as an ordinary response. The media server's client
            // instead throws HttpException carrying the status for an answer outside 2xx.
            try
            {
                var response = await Client.SendAsync(message, options.CancellationToken).ConfigureAwait(false);
                return new HttpResponseInfo
                {
                    StatusCode = response.StatusCode,
                    Content = await response.Content.ReadAsStreamAsync(options.CancellationToken).ConfigureAwait(false)
                };
            }
            catch (HttpRequestException ex)
            {
                throw new HttpException(ex.Message, ex);
            }
        }
    }
}

namespace MediaBrowser.Model.Serialization
{
    /// <summary>Stands in for the media server's JSON serializer, over System.Text.Json.</summary>
    public class HostJsonSerializer : IJsonSerializer
    {
        public T DeserializeFromStream<T>(Stream stream) => JsonSerializer.Deserialize<T>(stream);

        public string SerializeToString(object obj) => JsonSerializer.Serialize(obj);
    }
}

namespace MediaBrowser.Model.IO
{
    /// <summary>Stands in for the media server's file system.</summary>
    public class HostFileSystem : IFileSystem
    {
        public Stream OpenRead(string path) => File.OpenRead(path);
    }
}

namespace MediaBrowser.Model.Logging
{
    /// <summary>Stands in for the media server's log manager: writes to the console.</summary>
    public class ConsoleLogManager : ILogManager
    {
        public ILogger GetLogger(string name) => new ConsoleLogger(name);

        private class ConsoleLogger : ILogger
        {
            private readonly string _name;

            public ConsoleLogger(string name) => _name = name;

            public void Debug(string message, params object[] paramList) => Write("Debug", message, paramList);

            public void Info(string message, params object[] paramList) => Write("Info", message, paramList);

            public void ErrorException(string message, Exception exception, params object[] paramList) =>
                Write("Error", message + ": " + exception.Message, paramList);

            private void Write(string level, string message, object[] paramList) =>
                Console.Error.WriteLine($"{level} {_name}: {string.Format(message, paramList)}");
        }
    }
}

namespace MediaBrowser.Controller.Configuration
{
    /// <summary>Stands in for the media server's configuration manager: named configurations kept in memory.</summary>
    public class MemoryConfigurationManager : IServerConfigurationManager
    {
        private readonly Dictionary<string, object> _configurations = new Dictionary<string, object>();

        public void SaveConfiguration(string key, object configuration) => _configurations[key] = configuration;

        /// <summary>
        /// A key never saved gives a fresh T with default fields, and nothing is loaded from or
        /// written to disk as the media server's configuration manager does.
        /// </summary>
        public T GetConfiguration<T>(string key) where T : new() =>
            _configurations.TryGetValue(key, out var configuration) ? (T)configuration : new T();
    }
}

namespace MediaBrowser.Controller.Security
{
    /// <summary>Stands in for the media server's encryption: plain Base64, reversible, not secret.</summary>
    public class PlainEncryptionManager : IEncryptionManager
    {
        public string EncryptString(string value) => Convert.ToBase64String(Encoding.UTF8.GetBytes(value));

        public string DecryptString(string value) => Encoding.UTF8.GetString(Convert.FromBase64String(value));
    }
}
