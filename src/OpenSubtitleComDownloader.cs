/*
 * Searches for and downloads subtitles through the OpenSubtitles REST API. Search needs configured
 * login details; it logs in, loads and caches the server's language list, maps the requested
 * language onto it, builds queries from the movie hash, file name, IMDb id or series name with
 * season and episode, sends them as one GET, and turns the ranked hits into RemoteSubtitleInfo
 * items. Each item's Id packs format, language, file id and forced flag; GetSubtitles splits that
 * Id, logs in, asks the download endpoint for a link and fetches the file from it. The instance
 * shares the login token, the base URL (which a login reply may replace) and the language cache
 * across calls, and it calls CheckRateLimit before each API endpoint request. A 429 reply records
 * its time and throws RateLimitExceededException; a 406 clears the token so the next Login signs
 * in again.
 */
using MediaBrowser.Common.Extensions;
using MediaBrowser.Common.Net;
using MediaBrowser.Model.Entities;
using MediaBrowser.Model.Globalization;
using MediaBrowser.Model.Logging;
using MediaBrowser.Model.Net;
using MediaBrowser.Model.Providers;
using MediaBrowser.Model.Serialization;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using MediaBrowser.Controller.Subtitles;
using MediaBrowser.Controller.Configuration;
using MediaBrowser.Controller.Providers;
using MediaBrowser.Controller.Security;
using MediaBrowser.Model.IO;

namespace OpenSubtitles
{
    public class OpenSubtitleComDownloader : OpenSubtitleBaseDownloader
    {
        private const string API_SUFFIX = "/api/v1";
        private const string API_BASE = "https://api.opensubtitles.com";

        private const string ENDPOINT_LOGIN = "login";
        private const string ENDPOINT_SUBTITLE_SEARCH = "subtitles";
        private const string ENDPOINT_DOWNLOAD = "download";

        private string baseUrl = (Plugin.Instance.ApiUrl ?? API_BASE) + API_SUFFIX;

        /// <summary>
        /// Default headers (only the Api-Key) sent on every API call. The download call works on a
        /// copy, so the Authorization header never reaches the login, search or language requests.
        /// </summary>
        Dictionary<string, string> ApiHeaders;

        /// <summary>
        /// Separates the four fields of the Id that processResults builds and GetSubtitlesInternal
        /// splits apart.
        /// </summary>
        private const char IdSplitChar = '_';

        /// <summary>
        /// Cached language list; null means it has not been loaded yet. Once set, it is reused for
        /// the life of the instance.
        /// </summary>
        private OpenSubtitlesLanguage[] _openSubtitlesLanguages;

        public OpenSubtitleComDownloader(
            ILogManager logManager,
            ILocalizationManager localizationManager,
            IHttpClient httpClient,
            IServerConfigurationManager config,
            IEncryptionManager encryption,
            IJsonSerializer json,
            IFileSystem fileSystem)
                : base(logManager, localizationManager, httpClient, config, encryption, json, fileSystem)
        {
            // The key is read once here, so a later change to Plugin.Instance.ApiKey does not
            // reach an existing instance.
            ApiHeaders = new Dictionary<string, string>()
            {
                { "Api-Key" , Plugin.Instance.ApiKey }
            };
        }

        public override Task<SubtitleResponse> GetSubtitles(string id, OpenSubtitleOptions options, CancellationToken cancellationToken)
        {
            return GetSubtitlesInternal(id, options, cancellationToken);
        }

        protected override async Task<SubtitleResponse> GetSubtitlesInternal(string id, OpenSubtitleOptions options, CancellationToken cancellationToken)
        {
            if (string.IsNullOrWhiteSpace(id))
            {
                throw new ArgumentNullException(nameof(id));
            }

            // At most four parts, so any further underscores stay in the last one. Example:
            // "srt_en_12345_False" gives format "srt", language "en", file id "12345" and forced
            // false. bool.ToString writes "False" or "True", which is why the compare ignores
            // case. An id with fewer than three underscores makes the index lookups throw.
            var idParts = id.Split(new[] { IdSplitChar }, 4);
            var format = idParts[0];
            var language = idParts[1];
            var ossId = idParts[2];
            var isForced = string.Equals(idParts[3], "true", StringComparison.OrdinalIgnoreCase);

            // The download request needs the bearer token that Login stores. With a token already
            // held, Login makes no request.
            await Login(options, cancellationToken).ConfigureAwait(false);

            var result = await DownloadSubtitlesToString(ossId, options, cancellationToken).ConfigureAwait(false);
            return new SubtitleResponse
            {
                Format = format,
                Language = language,
                IsForced = isForced,
                Stream = new MemoryStream(Encoding.UTF8.GetBytes(result))
            };
        }

        /// <summary>
        /// Download has two steps: a POST of the file id to the download endpoint returns JSON with
        /// a temporary link, and a plain GET of that link returns the subtitle text.
        /// </summary>
        private async Task<string> DownloadSubtitlesToString(string id, OpenSubtitleOptions options, CancellationToken cancellationToken)
        {
            await CheckRateLimit(cancellationToken).ConfigureAwait(false);
            
            var parmsDict = new Dictionary<string, string>() { { "file_id", id } };

            // A copy is used because adding Authorization to the shared dictionary would send it
            // on every other request. A second Add of the same key would also throw.
            var headers = ApiHeaders.ToDictionary(entry => entry.Key,
                                               entry => entry.Value);
            headers.Add("Authorization", "Bearer " + _token);

            var request = BuildPostRequestOptions(
                ENDPOINT_DOWNLOAD,
                headers,
                parmsDict,
                cancellationToken);

            using (var response = await _httpClient.Post(request).ConfigureAwait(false))
            using (var stream = response.Content)
            {
                // Storing the time lets CheckRateLimit hold back later requests.
                if (response.StatusCode.Equals(HttpStatusCode.TooManyRequests))
                {
                    _lastRateLimitException = DateTimeOffset.UtcNow;
                    throw new RateLimitExceededException("COM: OpenSubtitles rate limit reached");
                }
                // Clearing the token makes the next Login sign in again. The server's message from
                // the JSON error body becomes the exception text.
                if (response.StatusCode.Equals(HttpStatusCode.NotAcceptable))
                {
                    _token = null;
                    OpenSubtitleError error = _json.DeserializeFromStream<OpenSubtitleError>(response.Content);
                    throw new Exception($"COM: {error.message}");
                }
                if (response.StatusCode == HttpStatusCode.OK)
                {
                    OpenSubtitlesDownloadResult downloadInfo = _json.DeserializeFromStream<OpenSubtitlesDownloadResult>(stream);

                    // The link is a full URL from the server, so it does not go through baseUrl
                    // and carries no Api-Key or Authorization header.
                    var downloadRequest = new HttpRequestOptions
                    {
                        CancellationToken = cancellationToken,
                        Url = downloadInfo.link,
                        UserAgent = Plugin.Instance.UserAgent
                    };

                    using (var downloadResponse = await _httpClient.GetResponse(downloadRequest).ConfigureAwait(false))
                    {

                        // Any status other than 200 on the file fetch throws, with the status in
                        // the message.
                        if (!downloadResponse.StatusCode.Equals(HttpStatusCode.OK))
                        {
                            throw new Exception($"COM: Error downloading subtitle file: {downloadResponse.StatusCode.ToString()}");
                        }
                        else
                        {
                            // The whole body is read as text. StreamReader uses UTF-8 unless a
                            // byte order mark names another encoding, and GetSubtitlesInternal
                            // turns the text back into UTF-8 bytes.
                            return new StreamReader(downloadResponse.Content).ReadToEnd();
                        }
                    }
                }
            }

            // Reached for any reply from the download endpoint other than 429, 406 or 200.
            throw new Exception("COM: subtitles not found.");
        }

        /// <summary>
        /// Builds a POST to baseUrl + "/" + endpoint, for example ".../api/v1/login". It asks for
        /// JSON, copies in the given headers and sends the data dictionary as form post data.
        /// </summary>
        HttpRequestOptions BuildPostRequestOptions(
            string endpoint,
            Dictionary<string, string> requestHeaders,
            Dictionary<string, string> data,
            CancellationToken cancellationToken)
        {
            var requestOptions = new HttpRequestOptions
            {
                CancellationToken = cancellationToken,
                Url = baseUrl + "/" + endpoint,
                UserAgent = Plugin.Instance.UserAgent,
                AcceptHeader = "application/json",
            };

            foreach (var header in requestHeaders) {
                requestOptions.RequestHeaders.Add(header.Key, header.Value);
            }

            requestOptions.SetPostData(data);

            return requestOptions;
        }

        /// <summary>
        /// Signs in only when no token is held. Username and password go into the form only when
        /// HasConfiguredLogin holds; otherwise the login is posted with an empty form.
        /// </summary>
        protected override async Task Login(OpenSubtitleOptions options, CancellationToken cancellationToken)
        {
            if (_token != null && _token.Length > 0)
            {
                return;
            }

            var parmsDict = new Dictionary<string, string>();
            if (HasConfiguredLogin(options))
            {
                var username = options.Username ?? string.Empty;
                var password = DecryptPassword(options.PasswordHash);

                parmsDict.Add("username", username);
                parmsDict.Add("password", System.Web.HttpUtility.UrlEncode(password));
            }

            await CheckRateLimit(cancellationToken).ConfigureAwait(false);

            var request = BuildPostRequestOptions(
                ENDPOINT_LOGIN,
                ApiHeaders,
                parmsDict,
                cancellationToken);

            using (var response = await _httpClient.Post(request).ConfigureAwait(false))
            using (var stream = response.Content)
            {
                if (response.StatusCode == HttpStatusCode.OK)
                {
                    var result = _json.DeserializeFromStream<OpenSubtitlesLoginResult>(stream);

                    // The token is kept in the shared field and is reused by the download call
                    // until a 406 clears it.
                    _token = result.token;

                    // The response contains the url to use in all future requests
                    if (!string.IsNullOrWhiteSpace(result.base_url))
                    {
                        var url = result.base_url;
                        if (!url.StartsWith("http", StringComparison.OrdinalIgnoreCase))
                        {
                            url = "https://" + url.TrimEnd('/') + API_SUFFIX;
                        }

                        _logger.Debug("OpenSubtitles login response says base url is {0}", url);
                        baseUrl = url;
                    }
                }
                else
                {
                    // Any status other than 200 throws, and the token stays unset so the next call
                    // tries again.
                    throw new Exception("COM: login failed");
                }
            }
        }

        /// <summary>
        /// Reduces the language list to its codes and passes no country, so the country-based steps
        /// in FindBestLanguage are skipped.
        /// </summary>
        protected string NormalizeLanguage(
            string language,
            OpenSubtitlesLanguage[] openSubtitlesLanguages)
        {
            return NormalizeLanguage(language, null, openSubtitlesLanguages.Select(i => i.language_code).ToArray());
        }

        public string NormalizeLanguage(
            string language,
            string country,
            string[] languageCodes)
        {
            // A null or empty language comes back unchanged and is never matched.
            if (!string.IsNullOrEmpty(language))
            {
                return FindBestLanguage(language, country, languageCodes);
            }

            return language;
        }

        /// <summary>
        /// Tries candidates in a fixed order and returns the first code from the list that matches.
        /// Example: "pt" with codes ["en","pt-pt","pt-br"] and no country fails on "pt" alone and
        /// then matches "pt-pt" through the doubled "pt-pt" form. For "pt-BR", the full string
        /// already matches "pt-br", ignoring case.
        /// </summary>
        private string FindBestLanguage(
            string language,
            string country,
            string[] languageCodes)
        {
            // Splits off the base language: "pt-BR" gives ["pt","BR"] and "en" gives ["en"].
            var parts = language.Split(new[] { '-' }, StringSplitOptions.RemoveEmptyEntries);

            // Language plus country is only tried when the language has no region part of its own.
            if (parts.Length == 1 && !string.IsNullOrEmpty(country))
            {
                var result = FindExactMatch(language + "-" + country, languageCodes);
                if (result != null)
                {
                    return result;
                }
            }

            var languageResult = FindExactMatch(language, languageCodes);
            if (languageResult != null)
            {
                return languageResult;
            }

            languageResult = FindExactMatch(parts[0], languageCodes);
            if (languageResult != null)
            {
                return languageResult;
            }

            languageResult = FindExactMatch(parts[0] + "-" + parts[0], languageCodes);
            if (languageResult != null)
            {
                return languageResult;
            }

            if (!string.IsNullOrEmpty(country))
            {
                languageResult = FindExactMatch(parts[0] + "-" + country, languageCodes);
                if (languageResult != null)
                {
                    return languageResult;
                }
            }

            // Last resorts: the first code starting with the full language, then the first
            // starting with the base part. If neither is found, the input comes back unchanged.
            return FindAnyMatch(language, languageCodes) ?? FindAnyMatch(parts[0], languageCodes) ?? language;
        }

        /// <summary>
        /// Compares ignoring case and returns the list's own spelling of the code, taking the first
        /// match in list order.
        /// </summary>
        private string FindExactMatch(string language, string[] languageCodes)
        {
            foreach (var lang in languageCodes)
            {
                if (string.Equals(language, lang, StringComparison.OrdinalIgnoreCase))
                {
                    return lang;
                }
            }

            return null;
        }

        /// <summary>
        /// Prefix match in list order; null or empty codes in the list are skipped.
        /// </summary>
        private string FindAnyMatch(string language, string[] languageCodes)
        {
            foreach (var lang in languageCodes)
            {
                if (!string.IsNullOrEmpty(lang) && lang.StartsWith(language, StringComparison.OrdinalIgnoreCase))
                {
                    return lang;
                }
            }

            return null;
        }

        /// <summary>
        /// Ranks hits with hash matches first, then by download count and then by rating, both
        /// descending. Each hit becomes a RemoteSubtitleInfo that takes its name and file id from
        /// its first file. The result is a lazy query, so it runs when enumerated.
        /// </summary>
        protected IEnumerable<RemoteSubtitleInfo> processResults(
            string hash,
            long movieByteSize,
            OpenSubtitleApiSearchResult results)
        {
            // Every result is labelled "srt", and that label also becomes the first field of the
            // Id.
            string defactoFormat = "srt";

            return results.data
                .OrderBy(x => x.attributes.moviehash_match ? 0 : 1)
                .ThenByDescending(x => x.attributes.download_count)
                .ThenByDescending(x => x.attributes.ratings)
                .Select(
                            i => new RemoteSubtitleInfo
                            {
                                Author = i.attributes.uploader.name,
                                Comment = i.attributes.comments,
                                CommunityRating = float.Parse(i.attributes.ratings.ToString()),
                                DownloadCount = i.attributes.download_count,
                                Format = defactoFormat,
                                ProviderName = Name,
                                Language = i.attributes.language,
                                Id = defactoFormat + "_" +
                                     i.attributes.language + "_" +
                                     i.attributes.files.First().file_id.ToString() + "_" +
                                     i.attributes.foreign_parts_only.ToString(),
                                Name = i.attributes.files.First().file_name,
                                DateCreated = DateTimeOffset.Parse(i.attributes.upload_date.ToString()),
                                IsHashMatch = i.attributes.moviehash_match,
                                IsForced = i.attributes.foreign_parts_only
                            }
                        );
        }

        /// <summary>
        /// Folds all queries into one request object, in order. A field set by a later query
        /// replaces the earlier value, so one GET is sent. Example: a hash query followed by a
        /// filename query sends the moviehash from the first and query=filename from the second.
        /// </summary>
        protected async Task<OpenSubtitleApiSearchResult> SearchSubtitlesAsync(OpenSubtitleQuery[] queries, OpenSubtitleOptions options, CancellationToken cancellationToken)
        {
            var openSubtitlesQuery = new OpenSubtitlesQuery();

            foreach (var query in queries)
            {
                openSubtitlesQuery.languages = query.SubLanguageId;

                // The hash is only sent when a positive file size came with it.
                if (!string.IsNullOrWhiteSpace(query.MovieHash) && query.MovieByteSize > 0)
                {
                    openSubtitlesQuery.moviehash = query.MovieHash;
                }

                if (!string.IsNullOrWhiteSpace(query.Query))
                {
                    openSubtitlesQuery.query = query.Query;
                }

                // Checked after Query, so within one query a file name replaces a search text.
                if (!string.IsNullOrWhiteSpace(query.Filename))
                {
                    openSubtitlesQuery.query = query.Filename;
                }

                // Season and episode are set only as a pair.
                if (!string.IsNullOrWhiteSpace(query.Episode) && !string.IsNullOrWhiteSpace(query.Season))
                {
                    openSubtitlesQuery.season_number = query.Season;
                    openSubtitlesQuery.episode_number = query.Episode;
                }

                if (!string.IsNullOrWhiteSpace(query.ImdbId))
                {
                    openSubtitlesQuery.imdb_id = query.ImdbId;
                }
            }

            var requestOptions = new HttpRequestOptions
            {
                CancellationToken = cancellationToken,
                Url = $"{baseUrl}/{ENDPOINT_SUBTITLE_SEARCH}?{openSubtitlesQuery.ToString().TrimStart('&')}",
                UserAgent = Plugin.Instance.UserAgent,
                AcceptHeader = "application/json"
            };

            // The search sends only the Api-Key, with no bearer token.
            foreach (var header in ApiHeaders)
            {
                requestOptions.RequestHeaders.Add(header.Key, header.Value);
            }

            await CheckRateLimit(cancellationToken).ConfigureAwait(false);

            using (var response = await _httpClient.GetResponse(requestOptions).ConfigureAwait(false))
            using (var stream = response.Content)
            {
                if (response.StatusCode.Equals(HttpStatusCode.TooManyRequests))
                {
                    _lastRateLimitException = DateTimeOffset.UtcNow;
                    throw new RateLimitExceededException("COM: OpenSubtitles rate limit reached");
                }
                if (response.StatusCode == HttpStatusCode.OK) {
                    return _json.DeserializeFromStream<OpenSubtitleApiSearchResult>(stream);
                } else if (response.StatusCode == HttpStatusCode.NotAcceptable)
                {
                    // As with downloads, a 406 drops the token so the next Login signs in again.
                    _token = null;
                    throw new Exception("COM: Search unaccepted");
                } else {
                    throw new Exception("COM: Search failed");
                }
            }
        }

        /// <summary>
        /// Returns the cached list when there is one. Otherwise it fetches "/infos/languages" once
        /// and stores the result in the shared field.
        /// </summary>
        protected async Task<OpenSubtitlesLanguage[]> GetOpenSubtitlesLanguages(OpenSubtitleOptions options, CancellationToken cancellationToken)
        {
            var cachedLanguages = _openSubtitlesLanguages;
            if (cachedLanguages != null)
            {
                return cachedLanguages;
            }

            var requestOptions = new HttpRequestOptions
            {
                CancellationToken = cancellationToken,
                Url = baseUrl + "/infos/languages",
                UserAgent = Plugin.Instance.UserAgent,
                AcceptHeader = "application/json",
            };

            foreach (var header in ApiHeaders) {
                requestOptions.RequestHeaders.Add(header.Key, header.Value);
            }
            
            await CheckRateLimit(cancellationToken).ConfigureAwait(false);

            try
            {
                using (var response = await _httpClient.GetResponse(requestOptions).ConfigureAwait(false))
                using (var stream = response.Content)
                {
                    if (response.StatusCode.Equals(HttpStatusCode.TooManyRequests))
                    {
                        _lastRateLimitException = DateTimeOffset.UtcNow;
                        throw new RateLimitExceededException("COM: OpenSubtitles rate limit reached");
                    }
                    if (response.StatusCode == HttpStatusCode.OK)
                    {
                        var result = _json.DeserializeFromStream<OpenSubtitlesLanguagesResponse>(stream);
                        _logger.Info("Open Subtitles Languages: {0}", _json.SerializeToString(result));

                        // A reply without data is cached as an empty list, which then makes
                        // language normalization return the requested language unchanged.
                        cachedLanguages = result.data ?? Array.Empty<OpenSubtitlesLanguage>();
                        _openSubtitlesLanguages = cachedLanguages;
                        return cachedLanguages;
                    }
                    else if (response.StatusCode == HttpStatusCode.NotAcceptable)
                    {
                        _token = null;
                        throw new Exception("COM: Search unaccepted");
                    }
                    else
                    {
                        throw new Exception("COM: Search failed");
                    }

                }
            }
            catch (OperationCanceledException)
            {
                // Cancellation is rethrown as is, before the general handler below can catch it.
                throw;
            }
            catch (Exception ex)
            {
                // An HttpException that carries a status code is logged and cached as an empty
                // list, so later searches do not fetch it again. Any other exception leaves the
                // cache null, and the next call tries again.
                var httpException = ex as HttpException;
                if (httpException != null)
                {
                    _logger.ErrorException("Error getting languages from open subtitles", httpException);
                    if (httpException.StatusCode.HasValue)
                    {
                        cachedLanguages = Array.Empty<OpenSubtitlesLanguage>();
                        _openSubtitlesLanguages = cachedLanguages;
                        return cachedLanguages;
                    }
                }
                throw;
            }
        }

        /// <summary>
        /// Returns no results unless login details are configured. Otherwise it logs in, resolves
        /// the language, builds the queries, runs one search and ranks the hits.
        /// </summary>
        public override async Task<IEnumerable<RemoteSubtitleInfo>> Search(
            SubtitleSearchRequest request,
            OpenSubtitleOptions options,
            CancellationToken cancellationToken)
        {
            if (!HasConfiguredLogin(options)) {
                return Array.Empty<RemoteSubtitleInfo>();
            }

            await Login(options, cancellationToken).ConfigureAwait(false);

            var openSubtitlesLanguages = await GetOpenSubtitlesLanguages(options, cancellationToken).ConfigureAwait(false);

            // Maps the request language onto a code from the server's list, for example "pt-BR" to
            // "pt-br".
            var subLanguageId = NormalizeLanguage(request.Language, openSubtitlesLanguages);

            string hash = null;
            long movieByteSize = 0;

            if (!string.IsNullOrWhiteSpace(request.MediaPath))
            {
                // Reads the media file to get its size and movie hash; these drive the hash query
                // and the hash-match ranking.
                using (var fileStream = _fileSystem.OpenRead(request.MediaPath))
                {
                    movieByteSize = fileStream.Length;
                    hash = ToHexadecimal(Hasher.ComputeMovieHash(fileStream));
                }
            }

            // The first query carries only the language and hash, and it is always present even
            // when the hash is null.
            var queries = new List<OpenSubtitleQuery>
            {
                new OpenSubtitleQuery(subLanguageId)
                {
                    MovieHash = hash,
                    MovieByteSize = movieByteSize
                }
            };
            
            // Filename, IMDb, name and episode queries are added only when a perfect match is not
            // required.
            if (!request.IsPerfectMatch)
            {
                if (!string.IsNullOrEmpty(request.MediaPath))
                {
                    if (!string.IsNullOrEmpty(Path.GetFileName(request.MediaPath)))
                    {
                        queries.Add(new OpenSubtitleQuery(subLanguageId)
                        {
                            Filename = Path.GetFileName(request.MediaPath)
                        });
                    }

                }

                if (request.ContentType == VideoContentType.Movie)
                {
                    // For movies, an IMDb id is preferred, and the title is the fallback query.
                    var imdbId = NormalizeImdbId(request.GetProviderId(MetadataProviders.Imdb));
                    if (!string.IsNullOrEmpty(imdbId))
                    {
                        queries.Add(new OpenSubtitleQuery(subLanguageId)
                        {
                            ImdbId = imdbId
                        });
                    }
                    else if (!string.IsNullOrEmpty(request.Name))
                    {
                        queries.Add(new OpenSubtitleQuery(subLanguageId)
                        {
                            Query = request.Name
                        });
                    }
                }
                else if (request.ContentType == VideoContentType.Episode)
                {
                    // Episodes search by series name, or by the item's own name when no series
                    // name is set.
                    var seriesName = request.SeriesName ?? request.Name;
                    string seriesImdbId = null;
                    if (!string.IsNullOrEmpty(seriesName) || !string.IsNullOrEmpty(seriesImdbId))
                    {
                        // An episode query is added only when both season and episode numbers are
                        // known.
                        if (request.ParentIndexNumber != null && request.IndexNumber != null)
                        {
                            if (!string.IsNullOrEmpty(seriesImdbId))
                            {
                                seriesName = null;
                            }

                            queries.Add(new OpenSubtitleQuery(subLanguageId)
                            {
                                Query = seriesName,
                                ImdbId = seriesImdbId,
                                Season = request.ParentIndexNumber.Value.ToString(CultureInfo.InvariantCulture),
                                Episode = request.IndexNumber.Value.ToString(CultureInfo.InvariantCulture)
                            });
                        }
                    }
                }
            }

            if (queries.Count == 0)
            {
                return Array.Empty<RemoteSubtitleInfo>();
            }

            var response = await SearchSubtitlesAsync(queries.ToArray(), options, cancellationToken).ConfigureAwait(false);
            IEnumerable<RemoteSubtitleInfo> results = processResults(
                hash,
                movieByteSize,
                response);

            // When the request states a forced preference, only hits with that same IsForced value
            // are kept.
            if (request.IsForced.HasValue) {
                results =  results.Where(i => i.IsForced == request.IsForced);
            }

            return results;
        }

        /// <summary>
        /// Error body returned with a 406 from the download endpoint; only message is read.
        /// </summary>
        protected class OpenSubtitleError
        {
            public int requests { get; set; }
            public int remaining { get; set; }
            public string? message { get; set; }
            public int status { get; set; }
            public string? reset_time { get; set; }
            public DateTime reset_time_utc { get; set; }
        }

        /// <summary>
        /// Download endpoint reply; link is the URL the subtitle file is fetched from.
        /// </summary>
        protected class OpenSubtitlesDownloadResult
        {
            public string? link { get; set; }
            public string? file_name { get; set; }
            public int requests { get; set; }
            public int remaining { get; set; }
            public string? message { get; set; }
            public string? reset_time { get; set; }
            public DateTime reset_time_utc { get; set; }
        }

        /// <summary>
        /// Search parameters: each non-null property becomes a query string parameter named after
        /// the property.
        /// </summary>
        private class OpenSubtitlesQuery
        {
            public string? episode_number { get; set; }
            public string? imdb_id { get; set; }
            public string? languages { get; set; }
            public string? moviehash { get; set; }
            public string? query { get; set; }
            public string? season_number { get; set; }

            public override string ToString()
            {
                StringBuilder output = new StringBuilder();
                // Reflection emits parameters in the order GetProperties returns them, which the
                // runtime does not guarantee. Each value is escaped with Uri.EscapeDataString.
                GetType().GetProperties().ToList().ForEach(p =>
                {
                    var value = p.GetValue(this, null);
                    if (value != null)
                    {
                        output.Append("&" + p.Name + "=" + Uri.EscapeDataString(value.ToString()));
                    }
                });
                return output.ToString();
            }
        }

        /// <summary>
        /// Login reply; token and base_url are read.
        /// </summary>
        private class OpenSubtitlesLoginResult
        {
            public OpenSubtitlesUser? user { get; set; }
            public string? base_url { get; set; }
            public string? token { get; set; }
            public int status { get; set; }
        }

        private class OpenSubtitlesUser
        {
            public int allowed_downloads { get; set; }
            public int allowed_translations { get; set; }
            public string? level { get; set; }
            public int user_id { get; set; }
            public bool ext_installed { get; set; }
            public bool vip { get; set; }
        }

        /// <summary>
        /// Per-hit data. processResults reads language, counts, rating, forced flag, upload date,
        /// comments, uploader name, files and the hash-match flag.
        /// </summary>
        protected class Attributes
        {
            public string? subtitle_id { get; set; }
            public string? language { get; set; }
            public int download_count { get; set; }
            public int new_download_count { get; set; }
            public bool hearing_impaired { get; set; }
            public bool hd { get; set; }
            public double fps { get; set; }
            public int votes { get; set; }
            public double ratings { get; set; }
            public bool from_trusted { get; set; }
            public bool foreign_parts_only { get; set; }
            public DateTime upload_date { get; set; }
            public bool ai_translated { get; set; }
            public bool machine_translated { get; set; }
            public string? release { get; set; }
            public string? comments { get; set; }
            public int legacy_subtitle_id { get; set; }
            public Uploader? uploader { get; set; }
            public FeatureDetails? feature_details { get; set; }
            public string? url { get; set; }
            public List<RelatedLink>? related_links { get; set; }
            public List<File> files { get; set; }
            public bool moviehash_match { get; set; }
        }

        /// <summary>
        /// One search hit, whose details are in attributes.
        /// </summary>
        protected class Datum
        {
            public string? id { get; set; }
            public string? type { get; set; }
            public Attributes? attributes { get; set; }
        }

        protected class FeatureDetails
        {
            public int feature_id { get; set; }
            public string? feature_type { get; set; }
            public int year { get; set; }
            public string? title { get; set; }
            public string? movie_name { get; set; }
            public int imdb_id { get; set; }
            public int tmdb_id { get; set; }
        }

        /// <summary>
        /// file_id is the value the download endpoint takes, carried to it inside the result Id.
        /// </summary>
        protected class File
        {
            public int file_id { get; set; }
            public int cd_number { get; set; }
            public string? file_name { get; set; }
        }

        protected class RelatedLink
        {
            public string? label { get; set; }
            public string? url { get; set; }
            public string? img_url { get; set; }
        }

        /// <summary>
        /// One page of search results; only data is read.
        /// </summary>
        protected class OpenSubtitleApiSearchResult
        {
            public int total_pages { get; set; }
            public int total_count { get; set; }
            public int per_page { get; set; }
            public int page { get; set; }
            public List<Datum>? data { get; set; }
        }

        protected class Uploader
        {
            public int uploader_id { get; set; }
            public string? name { get; set; }
            public string? rank { get; set; }
        }

        /// <summary>
        /// language_code values are the candidates that NormalizeLanguage matches against.
        /// </summary>
        protected class OpenSubtitlesLanguage
        {
            public string? language_code { get; set; }
            public string? language_name { get; set; }
        }

        /// <summary>
        /// Wrapper of the languages endpoint reply; a null data becomes an empty list.
        /// </summary>
        protected class OpenSubtitlesLanguagesResponse
        {
            public OpenSubtitlesLanguage[]? data { get; set; }
        }
    }
}
