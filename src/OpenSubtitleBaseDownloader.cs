/*
 * Gathers what the OpenSubtitles downloaders share: the host services passed in at construction, a
 * login token and the time of the last rate-limit refusal, plus helpers for passwords, hashes and
 * IMDb numbers. The two ISubtitleProvider methods read the options saved under the "opensubtitles"
 * key on every call and hand them to the abstract overloads. A subclass supplies search, download
 * and login through those overloads. CheckRateLimit only waits once a subclass has stored the time
 * of a refusal in _lastRateLimitException, so the wait depends on that field being set when the
 * server answers 429.
 */
using MediaBrowser.Common.Net;
using MediaBrowser.Controller.Configuration;
using MediaBrowser.Controller.Security;
using MediaBrowser.Controller.Subtitles;
using MediaBrowser.Model.Globalization;
using MediaBrowser.Model.IO;
using MediaBrowser.Model.Logging;
using MediaBrowser.Model.Providers;
using MediaBrowser.Model.Serialization;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace OpenSubtitles
{
    public abstract class OpenSubtitleBaseDownloader : ISubtitleProvider
    {
        private const string ConfigurationKey = "opensubtitles";

        protected readonly ILogger _logger;
        protected readonly IHttpClient _httpClient;
        protected readonly IServerConfigurationManager _config;
        protected readonly IEncryptionManager _encryption;
        protected readonly IJsonSerializer _json;
        protected readonly IFileSystem _fileSystem;

        /// <summary>
        /// Nothing in this class reads or writes the token; it is per instance, so each downloader
        /// object keeps its own login.
        /// </summary>
        protected string _token;
        /// <summary>
        /// Starts at DateTimeOffset's default, far in the past, so CheckRateLimit does not wait
        /// before any refusal is recorded.
        /// </summary>
        protected DateTimeOffset _lastRateLimitException;

        protected OpenSubtitleBaseDownloader(
            ILogManager logManager,
            ILocalizationManager localizationManager,
            IHttpClient httpClient,
            IServerConfigurationManager config,
            IEncryptionManager encryption,
            IJsonSerializer json,
            IFileSystem fileSystem)
        {
            // GetType gives the runtime subclass, so the log name is "OpenSubtitleComDownloader"
            // rather than this base class's name.
            _logger = logManager.GetLogger(GetType().Name);
            _httpClient = httpClient;
            _config = config;
            _encryption = encryption;
            _json = json;
            _fileSystem = fileSystem;
        }

        public string Name => "Open Subtitles";

        public abstract Task<IEnumerable<RemoteSubtitleInfo>> Search(SubtitleSearchRequest request, OpenSubtitleOptions options, CancellationToken cancellationToken);

        public abstract Task<SubtitleResponse> GetSubtitles(string id, OpenSubtitleOptions options, CancellationToken cancellationToken);

        protected abstract Task<SubtitleResponse> GetSubtitlesInternal(string id, OpenSubtitleOptions options, CancellationToken cancellationToken);

        protected abstract Task Login(OpenSubtitleOptions options, CancellationToken cancellationToken);

        public Task<IEnumerable<RemoteSubtitleInfo>> Search(SubtitleSearchRequest request, CancellationToken cancellationToken)
        {
            // Options are read again on each call, so a configuration saved between two searches
            // takes effect on the second.
            return Search(request, GetOptions(), cancellationToken);
        }

        public Task<SubtitleResponse> GetSubtitles(string id, CancellationToken cancellationToken)
        {
            return GetSubtitles(id, GetOptions(), cancellationToken);
        }

        private OpenSubtitleOptions GetOptions()
        {
            // What a key that was never saved gives depends on the manager:
            // MemoryConfigurationManager returns new options with null user name and password.
            return _config.GetConfiguration<OpenSubtitleOptions>(ConfigurationKey);
        }

        /// <summary>
        /// Waits out the rest of the second that follows the last 429 answer.
        /// </summary>
        protected async Task CheckRateLimit(CancellationToken cancellationToken)
        {
            // For example, a refusal at 12:00:00.300 seen at 12:00:00.800 gives a 0.5 s wait, and
            // at 12:00:01.400 the result is negative and nothing waits.
            var wait = _lastRateLimitException.AddSeconds(1) - DateTimeOffset.UtcNow;
            if (wait > TimeSpan.Zero)
            {
                // A cancelled token ends the delay early with TaskCanceledException rather than
                // letting the call go on.
                await Task.Delay(wait, cancellationToken).ConfigureAwait(false);
            }
        }

        protected bool HasConfiguredLogin(OpenSubtitleOptions options)
        {
            // Both fields must hold text other than white space, and the check runs on the stored
            // encrypted form, not the decrypted password.
            return !string.IsNullOrWhiteSpace(options.Username) && !string.IsNullOrWhiteSpace(options.PasswordHash);
        }

        protected string DecryptPassword(string passwordHash)
        {
            // Reverses what the host's EncryptString stored in PasswordHash, so both must come
            // from the same encryption manager.
            return _encryption.DecryptString(passwordHash);
        }

        protected string ToHexadecimal(byte[] bytes)
        {
            // Two lower-case digits per byte, in order: the eight hash bytes 01 02 03 04 05 09 07
            // 08 become "0102030405090708".
            return Convert.ToHexStringLower(bytes);
        }

        /// <summary>
        /// The service takes the IMDb number alone, so a leading "tt" is dropped.
        /// </summary>
        protected string NormalizeImdbId(string imdbId)
        {
            // The prefix check ignores case, so "TT9000001" and "tt9000001" both give "9000001";
            // leading zeros stay ("tt0012345" gives "0012345"), and null or an unprefixed number
            // comes back unchanged.
            if (imdbId != null && imdbId.StartsWith("tt", StringComparison.OrdinalIgnoreCase))
            {
                return imdbId.Substring(2);
            }

            return imdbId;
        }
    }
}
