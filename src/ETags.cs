using System.IO;

namespace Zalnenia
{
    /// <summary>
    /// The etag the server gave each synced event, one file per event under the profile's etag
    /// directory, so that the next preflight can send it back.
    /// </summary>
    static class ETags
    {
        public static void StoreETag(int calendarId, string eventId, string etag)
        {
            Utilities.EnsureDirectoryExists(calendarDirectory(calendarId));
            Utilities.WriteFile(fileName(calendarId, eventId), etag);
        }

        /// <returns>The stored etag, or null when there is none.</returns>
        public static string GetETag(int calendarId, string eventId)
        {
            return Utilities.ReadFile(fileName(calendarId, eventId));
        }

        private static string calendarDirectory(int calendarId)
        {
            return Path.Combine(StateContainer.ETagDirectory(), calendarId.ToString());
        }

        private static string fileName(int calendarId, string eventId)
        {
            return Path.Combine(calendarDirectory(calendarId), Utilities.EscapeFilename(eventId));
        }
    }
}
