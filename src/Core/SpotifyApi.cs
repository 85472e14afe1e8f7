/*
 * Looks up a track through the Spotify Web API search endpoint. It uses the current SpotifyHandler
 * access token and the API base URL from the app config, and returns the ID, title and first
 * artist of the best match, or null.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Threading.Tasks;

namespace Core
{
    public static class SpotifyApi
    {
        public class SpotifySearchResult
        {
            public string Id { get; set; }
            public string Title { get; set; }
            public string Artist { get; set; }
        }

        // sucht nach dem ersten Treffer für eine freie Search-Query
        public static async Task<SpotifySearchResult> SearchTrackAsync(string query)
        {
            // A new HttpClient is created and disposed on every search, and it carries the bearer
            // token read at call time.
            using var client = new HttpClient();
            client.DefaultRequestHeaders.Authorization =
                new AuthenticationHeaderValue("Bearer", SpotifyHandler.AccessToken);

            // The config is loaded again on every call. The query is URL-escaped, and limit=1 asks
            // for a single result.
            var url = $"{ConfigManager.Load().SpotifyApiUrl}/search?q={Uri.EscapeDataString(query)}&type=track&limit=1";
            var resp = await client.GetAsync(url);
            // Any non-success status, such as an expired token, returns null rather than throwing.
            if (!resp.IsSuccessStatusCode) return null;

            var json = await resp.Content.ReadAsStringAsync();
            using var doc = JsonDocument.Parse(json);
            // GetProperty throws if "tracks" or "items" is missing from the response, and so do
            // the property reads below.
            var items = doc.RootElement.GetProperty("tracks").GetProperty("items");
            if (items.GetArrayLength() == 0) return null;
            var item = items[0];

            // Only the first listed artist is kept, so a track with several artists reports just
            // the first one.
            return new SpotifySearchResult
            {
                Id = item.GetProperty("id").GetString()!,
                Title = item.GetProperty("name").GetString()!,
                Artist = item.GetProperty("artists")[0].GetProperty("name").GetString()!
            };
        }
    }
}
