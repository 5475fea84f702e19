// Stand-in for the OpenSubtitles REST API: a small local server, written from what the plug-in sends
// and reads, that serves the keys, users, languages and subtitles of catalog.json on 127.0.0.1 only.
// Start: dotnet run --project stubs/OpenSubtitlesApi -- <url> [requests-per-second]
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

OpenSubtitlesApi.ApiServer.Create(args[0], args.Length > 1 ? int.Parse(args[1]) : 5).Run();

namespace OpenSubtitlesApi
{
    public record User(string Username, string Password, int AllowedDownloads);

    public record Language(string LanguageCode, string LanguageName);

    public record Subtitle(string Language, int FileId, string FileName, string Text, string Title, int ImdbId,
        string? Moviehash, int? Season, int? Episode, int DownloadCount, double Ratings, string Uploader,
        DateTime UploadDate, bool ForeignPartsOnly);

    public record Catalog(string[] ApiKeys, User[] Users, Language[] Languages, Subtitle[] Subtitles);

    public static class ApiServer
    {
        /// <summary>Builds the server on 127.0.0.1 at the url's port (0 takes a free one).</summary>
        public static WebApplication Create(string url, int requestsPerSecond)
        {
            var builder = WebApplication.CreateSlimBuilder();
            builder.WebHost.ConfigureKestrel(o => o.Listen(IPAddress.Loopback, new Uri(url).Port));
            builder.Services.ConfigureHttpJsonOptions(o => o.SerializerOptions.PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower);
            var app = builder.Build();

            var json = new JsonSerializerOptions(JsonSerializerDefaults.Web) { PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower };
            using var file = typeof(ApiServer).Assembly.GetManifestResourceStream("OpenSubtitlesApi.catalog.json")!;
            var catalog = JsonSerializer.Deserialize<Catalog>(file, json)!;
            var tokens = new Dictionary<string, User>();
            var downloads = new Dictionary<string, int>();
            var calls = new Dictionary<string, Queue<DateTime>>();

            app.Use(async (context, next) =>
            {
                if (context.Request.Path.StartsWithSegments("/api/v1"))
                {
                    var key = context.Request.Headers["Api-Key"].ToString();
                    if (!catalog.ApiKeys.Contains(key))
                    {
                        await Message(403, "Unknown Api-Key").ExecuteAsync(context);
                        return;
                    }
                    if (!Allow(calls, key, requestsPerSecond))
                    {
                        await Message(429, "Throttle limit reached. Retry later.").ExecuteAsync(context);
                        return;
                    }
                }
                await next(context);
            });

            app.MapPost("/api/v1/login", async (HttpRequest request) =>
            {
                var form = await request.ReadFormAsync();
                var user = catalog.Users.FirstOrDefault(u => u.Username == form["username"] && u.Password == form["password"]);
                if (user == null)
                {
                    return Message(401, "Error, invalid username/password");
                }
                var token = Guid.NewGuid().ToString("N");
                lock (tokens) tokens[token] = user;
                return Results.Json(new { user = new { allowed_downloads = user.AllowedDownloads }, base_url = $"{request.Scheme}://{request.Host}/api/v1", token, status = 200 });
            });

            app.MapGet("/api/v1/infos/languages", () => Results.Json(new { data = catalog.Languages }));

            // Only these six parameters are read and any other is ignored; the real API accepts
            // more, such as type and page.
            app.MapGet("/api/v1/subtitles", (string? languages, string? moviehash, string? query, int? imdb_id, int? season_number, int? episode_number) =>
            {
                var wanted = languages?.Split(',') ?? [];
                var queryWords = Words(query);
                var found = catalog.Subtitles
                    .Where(s => wanted.Length == 0 || wanted.Contains(s.Language, StringComparer.OrdinalIgnoreCase))
                    .Where(s => (season_number == null || s.Season == season_number) && (episode_number == null || s.Episode == episode_number))
                    .Select(s => (s, hashMatch: moviehash != null && s.Moviehash == moviehash))
                    .Where(x => x.hashMatch || x.s.ImdbId == imdb_id || (queryWords.Count > 0 && Words(x.s.Title).IsSubsetOf(queryWords)))
                    .Select(x => new
                    {
                        id = x.s.FileId.ToString(),
                        type = "subtitle",
                        attributes = new
                        {
                            language = x.s.Language,
                            download_count = x.s.DownloadCount,
                            ratings = x.s.Ratings,
                            foreign_parts_only = x.s.ForeignPartsOnly,
                            upload_date = x.s.UploadDate,
                            uploader = new { name = x.s.Uploader },
                            files = new[] { new { file_id = x.s.FileId, file_name = x.s.FileName } },
                            moviehash_match = x.hashMatch
                        }
                    })
                    .ToList();
                // Every match is put on one page, unlike the real API, which splits results into
                // pages and takes a page number.
                return Results.Json(new { total_pages = 1, total_count = found.Count, per_page = found.Count, page = 1, data = found });
            });

            app.MapPost("/api/v1/download", async (HttpRequest request) =>
            {
                var form = await request.ReadFormAsync();
                User? user;
                lock (tokens) tokens.TryGetValue(request.Headers.Authorization.ToString() is var auth && auth.StartsWith("Bearer ") ? auth[7..] : "", out user);
                if (user == null)
                {
                    return Message(406, "Invalid or expired token");
                }
                var subtitle = catalog.Subtitles.FirstOrDefault(s => s.FileId.ToString() == form["file_id"]);
                if (subtitle == null)
                {
                    return Message(404, "File not found");
                }
                int count;
                lock (downloads)
                {
                    // The count per user is never reset while the server runs, unlike the real
                    // API's download quota, which resets daily.
                    count = downloads.GetValueOrDefault(user.Username);
                    if (count >= user.AllowedDownloads)
                    {
                        return Message(406, $"You have downloaded your allowed {user.AllowedDownloads} subtitles for 24h");
                    }
                    downloads[user.Username] = ++count;
                }
                return Results.Json(new { link = $"{request.Scheme}://{request.Host}/files/{subtitle.FileId}", file_name = subtitle.FileName, requests = count, remaining = user.AllowedDownloads - count });
            });

            // Files are served here with no key or token and for as long as the server runs, while
            // the download links the real API hands out are temporary.
            app.MapGet("/files/{fileId:int}", (int fileId) =>
                catalog.Subtitles.FirstOrDefault(s => s.FileId == fileId) is { } s ? Results.Text(s.Text, "text/plain", Encoding.UTF8) : Results.NotFound());

            return app;
        }

        private static IResult Message(int status, string message) => Results.Json(new { message, status }, statusCode: status);

        /// <summary>Counts the key's calls in the last second; past the limit the call is refused.</summary>
        private static bool Allow(Dictionary<string, Queue<DateTime>> calls, string key, int requestsPerSecond)
        {
            lock (calls)
            {
                if (!calls.TryGetValue(key, out var recent))
                {
                    calls[key] = recent = new Queue<DateTime>();
                }
                var now = DateTime.UtcNow;
                while (recent.Count > 0 && now - recent.Peek() >= TimeSpan.FromSeconds(1))
                {
                    recent.Dequeue();
                }
                if (recent.Count >= requestsPerSecond)
                {
                    return false;
                }
                recent.Enqueue(now);
                return true;
            }
        }

        private static HashSet<string> Words(string? text) =>
            new(Regex.Matches((text ?? "").ToLowerInvariant(), @"[\p{L}\p{N}]+").Select(m => m.Value));
    }
}
