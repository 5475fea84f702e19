// Stand-in for the media server's API (MediaBrowser.Controller.*): only the members the plug-in calls.
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using MediaBrowser.Controller.Providers;
using MediaBrowser.Model.Entities;
using MediaBrowser.Model.Providers;

namespace MediaBrowser.Controller.Providers
{
    public enum VideoContentType { Episode, Movie }
}

namespace MediaBrowser.Controller.Subtitles
{
    /// <summary>
    /// Lacks the SupportedMediaTypes property of the media server's interface, so this stub never
    /// asks a provider which content types it handles.
    /// </summary>
    public interface ISubtitleProvider
    {
        string Name { get; }
        Task<IEnumerable<RemoteSubtitleInfo>> Search(SubtitleSearchRequest request, CancellationToken cancellationToken);
        Task<SubtitleResponse> GetSubtitles(string id, CancellationToken cancellationToken);
    }

    public class SubtitleSearchRequest
    {
        public string Language { get; set; }
        public VideoContentType ContentType { get; set; }
        public string MediaPath { get; set; }
        public string Name { get; set; }
        public string SeriesName { get; set; }
        public int? ParentIndexNumber { get; set; }
        public int? IndexNumber { get; set; }
        public bool IsPerfectMatch { get; set; }
        public bool? IsForced { get; set; }
        public Dictionary<string, string> ProviderIds { get; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public string GetProviderId(MetadataProviders provider) =>
            ProviderIds.TryGetValue(provider.ToString(), out var id) ? id : null;
    }

    public class SubtitleResponse
    {
        public string Language { get; set; }
        public string Format { get; set; }
        public bool IsForced { get; set; }
        public Stream Stream { get; set; }
    }
}

namespace MediaBrowser.Controller.Configuration
{
    public interface IServerConfigurationManager
    {
        T GetConfiguration<T>(string key) where T : new();
    }
}

namespace MediaBrowser.Controller.Security
{
    public interface IEncryptionManager
    {
        string EncryptString(string value);
        string DecryptString(string value);
    }
}
