/*
 * Login the downloaders read; PasswordHash holds the password encrypted, not hashed.
 */
namespace OpenSubtitles
{
    public class OpenSubtitleOptions
    {
        public string Username { get; set; }
        public string PasswordHash { get; set; }
    }
}
