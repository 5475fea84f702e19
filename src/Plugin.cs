namespace OpenSubtitles
{
    /// <summary>
    /// The plug-in as the host creates it: the application's key and, where set, the server to
    /// use in place of the public API.
    /// </summary>
    public class Plugin
    {
        public Plugin(string apiKey, string apiUrl = null)
        {
            ApiKey = apiKey;
            ApiUrl = apiUrl;
            Instance = this;
        }

        public static Plugin Instance { get; private set; }

        public string ApiKey { get; }

        public string ApiUrl { get; }

        public string UserAgent => "OpenSubtitles/" + typeof(Plugin).Assembly.GetName().Version;
    }
}
