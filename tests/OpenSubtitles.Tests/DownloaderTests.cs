/*
 * Drives the downloader end to end over HTTP against the local API server, whose embedded
 * catalog.json decides the expected ids, texts and messages. Start builds the server on port 0,
 * starts it, and builds a provider from Provider with a fresh Plugin pointed at the bound address,
 * options kept in memory and Base64 password encryption. DisposeAsync stops the server after the
 * test. The movie-hash and language tests call Hasher or Provider directly and start no server.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using MediaBrowser.Common.Extensions;
using MediaBrowser.Common.Net;
using MediaBrowser.Controller.Configuration;
using MediaBrowser.Controller.Providers;
using MediaBrowser.Controller.Security;
using MediaBrowser.Controller.Subtitles;
using MediaBrowser.Model.IO;
using MediaBrowser.Model.Logging;
using MediaBrowser.Model.Serialization;
using Microsoft.AspNetCore.Builder;
using OpenSubtitles;
using OpenSubtitlesApi;
using Xunit;

namespace OpenSubtitles.Tests
{
    /// <summary>
    /// Each test starts the stand-in REST API on a free port and reaches the downloader through
    /// ISubtitleProvider, as the example host does.
    /// </summary>
    public class DownloaderTests : IAsyncLifetime
    {
        /// <summary>
        /// Holds the server of the current test; it stays null for tests that never call Start.
        /// </summary>
        private WebApplication _server;

        public Task InitializeAsync() => Task.CompletedTask;

        /// <summary>
        /// When no server was started the null-conditional call yields null, and a completed
        /// ValueTask is awaited instead.
        /// </summary>
        public async Task DisposeAsync() => await (_server?.DisposeAsync() ?? ValueTask.CompletedTask);

        private async Task<ISubtitleProvider> Start(string user = "alice", string password = "secret", int requestsPerSecond = 50)
        {
            // Port 0 asks Kestrel for a free port; _server.Urls is read only after StartAsync,
            // when it holds the port actually bound.
            _server = ApiServer.Create("http://127.0.0.1:0", requestsPerSecond);
            await _server.StartAsync();
            return Provider(user, password, _server.Urls.First());
        }

        private static OpenSubtitleComDownloader Provider(string user, string password, string url)
        {
            // Building a Plugin replaces the static Plugin.Instance, so the provider built last
            // decides the key and server address.
            new Plugin("example-key", url);
            var config = new MemoryConfigurationManager();
            var encryption = new PlainEncryptionManager();
            // The password is stored encrypted with the same manager that the provider uses to
            // decrypt it.
            config.SaveConfiguration("opensubtitles", new OpenSubtitleOptions { Username = user, PasswordHash = encryption.EncryptString(password) });
            return new OpenSubtitleComDownloader(new ConsoleLogManager(), null, new HostHttpClient(), config, encryption, new HostJsonSerializer(), new HostFileSystem());
        }

        private static SubtitleSearchRequest Movie(string language = "en")
        {
            var request = new SubtitleSearchRequest { Language = language, ContentType = VideoContentType.Movie, Name = "Night Harbour" };
            // Given with the "tt" prefix, which NormalizeImdbId drops.
            request.ProviderIds["Imdb"] = "tt9000001";
            return request;
        }

        [Fact]
        public async Task Movie_search_puts_the_hash_match_first_then_the_most_downloaded()
        {
            var provider = await Start();
            var media = Path.GetTempFileName();
            using (var file = File.OpenWrite(media))
            {
                // A 1 MiB file of zero bytes, so its movie hash is just its length,
                // 0000000000100000, as the hash test checks.
                file.SetLength(1048576);
            }
            var request = Movie();
            request.MediaPath = media;

            var results = (await provider.Search(request, CancellationToken.None)).ToList();
            // The file is deleted before the assertions, so a failing assert leaves no temporary
            // file behind.
            File.Delete(media);

            Assert.Equal(new[] { "srt_en_1001_False", "srt_en_1002_False", "srt_en_1003_True" }, results.Select(i => i.Id));
            Assert.True(results[0].IsHashMatch);
        }

        [Fact]
        public async Task Episode_search_gives_only_that_episode()
        {
            var provider = await Start();
            // Season 1, episode 2, carried as ParentIndexNumber and IndexNumber.
            var request = new SubtitleSearchRequest { Language = "en", ContentType = VideoContentType.Episode, SeriesName = "Harbour Lights", ParentIndexNumber = 1, IndexNumber = 2 };

            var results = await provider.Search(request, CancellationToken.None);

            Assert.Equal(new[] { "srt_en_2102_False", "srt_en_2103_False" }, results.Select(i => i.Id));
        }

        [Fact]
        public async Task Download_gives_the_text_with_the_ids_format_language_and_forced_flag()
        {
            var provider = await Start();
            // Single throws unless exactly one result is forced, so this also checks that the
            // movie search gives exactly one forced subtitle.
            var id = (await provider.Search(Movie(), CancellationToken.None)).Single(i => i.IsForced).Id;

            var subtitle = await provider.GetSubtitles(id, CancellationToken.None);

            Assert.Equal(("srt", "en", true), (subtitle.Format, subtitle.Language, subtitle.IsForced));
            Assert.Equal("1\n00:00:40,000 --> 00:00:42,000\n[In French] Où est le bateau ?\n", new StreamReader(subtitle.Stream, Encoding.UTF8).ReadToEnd());
        }

        [Fact]
        public async Task Search_without_a_user_name_gives_nothing()
        {
            // With no user name the options fail HasConfiguredLogin, and the search is expected to
            // return empty rather than throw.
            var provider = await Start(user: null);

            Assert.Empty(await provider.Search(Movie(), CancellationToken.None));
        }

        [Theory]
        [InlineData("alice", "wrong", false)]
        [InlineData("bob", "b&b pass", true)]
        public async Task Login_takes_only_the_right_password_whatever_it_holds(string user, string password, bool succeeds)
        {
            var provider = await Start(user, password);

            // The search is started here and awaited only in the branch that checks its outcome.
            var search = provider.Search(Movie(), CancellationToken.None);

            if (succeeds)
            {
                Assert.NotEmpty(await search);
            }
            else
            {
                // xUnit's ThrowsAsync<Exception> matches the exact type, so a subclass of
                // Exception would fail this test.
                Assert.Equal("COM: login failed", (await Assert.ThrowsAsync<Exception>(() => search)).Message);
            }
        }

        [Fact]
        public async Task Forced_filter_keeps_only_forced_results()
        {
            var provider = await Start();
            var request = Movie();
            request.IsForced = true;

            Assert.Equal(new[] { "srt_en_1003_True" }, (await provider.Search(request, CancellationToken.None)).Select(i => i.Id));
        }

        [Fact]
        public async Task User_past_allowed_downloads_gets_the_servers_message()
        {
            // The server's message shows that carol may download one subtitle, so the first
            // GetSubtitles uses up the quota.
            var provider = await Start("carol", "once");
            var id = (await provider.Search(Movie(), CancellationToken.None)).First().Id;
            await provider.GetSubtitles(id, CancellationToken.None);

            var error = await Assert.ThrowsAsync<Exception>(() => provider.GetSubtitles(id, CancellationToken.None));

            // The server's refusal text comes back with a "COM: " prefix.
            Assert.Equal("COM: You have downloaded your allowed 1 subtitles for 24h", error.Message);
        }

        [Fact]
        public async Task Past_the_rate_limit_a_call_throws_and_the_next_waits_then_succeeds()
        {
            // At two calls a second, the first search's calls run past the limit and one is
            // refused with 429; the second search is expected to wait out the rest of that second
            // and go through.
            var provider = await Start(requestsPerSecond: 2);

            await Assert.ThrowsAsync<RateLimitExceededException>(() => provider.Search(Movie(), CancellationToken.None));

            Assert.NotEmpty(await provider.Search(Movie(), CancellationToken.None));
        }

        [Fact]
        public void Movie_hash_adds_the_length_and_the_words_of_the_first_and_last_64_KiB()
        {
            // 1 MiB of zeros gives word sums of zero, so the hash is the length alone, 0x100000.
            Assert.Equal(Convert.FromHexString("0000000000100000"), Hasher.ComputeMovieHash(new MemoryStream(new byte[0x100000])));

            // 0x30000 bytes is 192 KiB, so the first and last 64 KiB do not overlap and each
            // written word is counted exactly once.
            var data = new byte[0x30000];
            BitConverter.TryWriteBytes(data.AsSpan(0), 1UL);
            BitConverter.TryWriteBytes(data.AsSpan(8), ulong.MaxValue);
            BitConverter.TryWriteBytes(data.AsSpan(data.Length - 8), 0x0102030405060708UL);
            // 0x30000 + 1 + 0xFFFFFFFFFFFFFFFF (wraps back to 0x30000) + 0x0102030405060708
            Assert.Equal(Convert.FromHexString("0102030405090708"), Hasher.ComputeMovieHash(new MemoryStream(data)));
        }

        [Theory]
        [InlineData("pt", "BR", "pt-BR")]   // the country variant first
        [InlineData("pt-PT", "BR", "pt-PT")] // then the exact code
        [InlineData("en-US", null, "en")]   // then the base language
        [InlineData("pt", null, "pt-PT")]   // then the base language doubled, before any prefix
        [InlineData("zh", null, "zh-CN")]   // then a prefix
        [InlineData("xx", null, "xx")]      // else the input back
        public void NormalizeLanguage_tries_its_matches_in_order(string language, string? country, string expected)
        {
            // The codes offered to NormalizeLanguage; the expected answers above are chosen from
            // these five.
            var languages = new[] { "en", "fr", "pt-BR", "pt-PT", "zh-CN" };

            // No server is started here; the address is only stored in the Plugin.
            Assert.Equal(expected, Provider("alice", "secret", "http://127.0.0.1:1").NormalizeLanguage(language, country, languages));
        }
    }
}
