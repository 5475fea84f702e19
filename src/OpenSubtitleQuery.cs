/*
 * One search's terms: the language is fixed when the object is built, every other term is a
 * settable property, and season and episode are kept as text.
 */
namespace OpenSubtitles
{
    public class OpenSubtitleQuery
    {
        public OpenSubtitleQuery(string subLanguageId)
        {
            SubLanguageId = subLanguageId;
        }

        public string SubLanguageId { get; }
        public string MovieHash { get; set; }
        public long MovieByteSize { get; set; }
        public string Filename { get; set; }
        public string Query { get; set; }
        public string ImdbId { get; set; }
        public string Season { get; set; }
        public string Episode { get; set; }
    }
}
