namespace OpenSubtitles
{
    public class OpenSubtitleQuery
    {
        public OpenSubtitleQuery(string subLangaugeId)
        {
            SubLangaugeId = subLangaugeId;
        }

        public string SubLangaugeId { get; }
        public string MovieHash { get; set; }
        public long MovieByteSize { get; set; }
        public string Filename { get; set; }
        public string Query { get; set; }
        public string ImdbId { get; set; }
        public string Season { get; set; }
        public string Episode { get; set; }
    }
}
