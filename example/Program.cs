// Does the host's part: creates the host services and the plug-in, stores the options, and calls
// the downloader through ISubtitleProvider. Arguments are "--name value" pairs; see README.md.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MediaBrowser.Common.Net;
using MediaBrowser.Controller.Configuration;
using MediaBrowser.Controller.Providers;
using MediaBrowser.Controller.Security;
using MediaBrowser.Controller.Subtitles;
using MediaBrowser.Model.IO;
using MediaBrowser.Model.Logging;
using MediaBrowser.Model.Serialization;
using OpenSubtitles;

var arguments = new Dictionary<string, string>();
// Reads names and values two at a time, so a trailing argument with no value is dropped and a
// repeated name keeps its last value.
for (var i = 0; i + 1 < args.Length; i += 2)
{
    // Leading dashes are trimmed, so "--user", "-user" and "user" all land on the same key.
    arguments[args[i].TrimStart('-')] = args[i + 1];
}
string Arg(string name) => arguments.TryGetValue(name, out var value) ? value : null;
// A missing option gives null, but a value that is not a whole number makes int.Parse throw
// FormatException.
int? Number(string name) => Arg(name) is { } value ? int.Parse(value) : null;

// The object is not kept here; the constructor stores it in the static Plugin.Instance.
new Plugin(Arg("key"), Arg("url"));
var config = new MemoryConfigurationManager();
var encryption = new PlainEncryptionManager();
// The same encryption manager goes to the downloader, which decrypts the password with it; "??"
// keeps a missing password from reaching EncryptString as null, where Encoding.GetBytes would
// throw.
config.SaveConfiguration("opensubtitles", new OpenSubtitleOptions
{
    Username = Arg("user"),
    PasswordHash = encryption.EncryptString(Arg("password") ?? "")
});
ISubtitleProvider provider = new OpenSubtitleComDownloader(new ConsoleLogManager(), null, new HostHttpClient(),
    config, encryption, new HostJsonSerializer(), new HostFileSystem());

var request = new SubtitleSearchRequest
{
    Language = Arg("language"),
    MediaPath = Arg("file"),
    ContentType = Arg("type") == "episode" ? VideoContentType.Episode : VideoContentType.Movie,
    Name = Arg("name"),
    SeriesName = Arg("series"),
    ParentIndexNumber = Number("season"),
    IndexNumber = Number("episode"),
    IsForced = Arg("forced") is { } forced ? bool.Parse(forced) : null,
    IsPerfectMatch = Arg("perfect") == "true"
};
if (Arg("imdb") is { } imdb)
{
    // The key "Imdb" is the name of MetadataProviders.Imdb, which GetProviderId looks up through
    // ToString.
    request.ProviderIds["Imdb"] = imdb;
}

var results = (await provider.Search(request, default)).ToList();
if (results.Count == 0)
{
    Console.WriteLine("No subtitles found.");
    return;
}
foreach (var result in results)
{
    Console.WriteLine($"{result.Id}  {result.Name}  {result.Language}  downloads {result.DownloadCount}  rating {result.CommunityRating}  hash match {result.IsHashMatch}  forced {result.IsForced}");
}

// Only the first result is downloaded, so the downloader's ordering of results decides which
// subtitle is saved.
var subtitle = await provider.GetSubtitles(results[0].Id, default);
// For example, "films/Night Harbour.mkv" with language "en" and format "srt" gives "Night
// Harbour.en.srt" in that file's folder; without a file the series or movie name is used in the
// current folder.
var name = request.MediaPath != null ? Path.GetFileNameWithoutExtension(request.MediaPath) : request.SeriesName ?? request.Name;
var folder = request.MediaPath != null ? Path.GetDirectoryName(Path.GetFullPath(request.MediaPath)) : Directory.GetCurrentDirectory();
var path = Path.Combine(folder, $"{name}.{subtitle.Language}.{subtitle.Format}");
// File.Create replaces a file already at that path.
using (var file = File.Create(path))
{
    subtitle.Stream.CopyTo(file);
}
Console.WriteLine($"Saved {path}");
