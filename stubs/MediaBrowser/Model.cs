// Stand-in for the media server's API (MediaBrowser.Model.*): only the members the plug-in calls.
using System;
using System.IO;
using System.Net;

namespace MediaBrowser.Model.Net
{
    public class HttpException : Exception
    {
        public HttpException(string message, Exception innerException) : base(message, innerException) { }

        public HttpStatusCode? StatusCode { get; set; }
    }
}

namespace MediaBrowser.Model.Logging
{
    public interface ILogManager
    {
        ILogger GetLogger(string name);
    }

    public interface ILogger
    {
        void Debug(string message, params object[] paramList);
        void Info(string message, params object[] paramList);
        void ErrorException(string message, Exception exception, params object[] paramList);
    }
}

namespace MediaBrowser.Model.Globalization
{
    /// <summary>
    /// Has no members here, unlike the media server's localization manager, which offers culture
    /// and language lookups.
    /// </summary>
    public interface ILocalizationManager { }
}

namespace MediaBrowser.Model.Serialization
{
    public interface IJsonSerializer
    {
        T DeserializeFromStream<T>(Stream stream);
        string SerializeToString(object obj);
    }
}

namespace MediaBrowser.Model.IO
{
    public interface IFileSystem
    {
        Stream OpenRead(string path);
    }
}

namespace MediaBrowser.Model.Entities
{
    /// <summary>
    /// Holds only Imdb, while the media server's enum also names other metadata sources such as
    /// Tmdb and Tvdb.
    /// </summary>
    public enum MetadataProviders { Imdb }
}

namespace MediaBrowser.Model.Providers
{
    public class RemoteSubtitleInfo
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string ProviderName { get; set; }
        public string Language { get; set; }
        public string Format { get; set; }
        public string Author { get; set; }
        public string Comment { get; set; }
        public float? CommunityRating { get; set; }
        public int? DownloadCount { get; set; }
        public DateTimeOffset? DateCreated { get; set; }
        public bool? IsHashMatch { get; set; }
        public bool IsForced { get; set; }
    }
}
