/*
 * Keeps the music service login as static state. AuthenticateAsync gets a code through OAuthHelper
 * and trades it for tokens, and RequestTokenAsync stores the access token, refresh token and
 * expiry. A timer started by StartStatusUpdates renews the token shortly before it runs out, and
 * each Web API call goes through ApiAsync with the current access token. Song requests by link or
 * by search end in AddToQueueAsync, which queues the track in the player, may copy it to a
 * playlist, and adds a row to SpotifyQueue; UpdateQueueStatusesAsync later compares those rows
 * with the player's queue.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace Core
{
    /// <summary>
    /// Music service login, token refresh, player state and song requests. The request queue is
    /// shown by SpotifyTab's grid; chat threads add to it through the UI context taken in Init.
    /// </summary>
    public static class SpotifyHandler
    {
        public class PlaylistItem
        {
            public string Id { get; set; }
            public string Name { get; set; }
            /// <summary>
            /// Lets a combo box show the playlist name without a DisplayMember.
            /// </summary>
            public override string ToString() => Name;
        }

        /// <summary>
        /// Player state as the overlay reads it; HasItem is false when nothing is loaded.
        /// </summary>
        public class PlayerState
        {
            public bool HasItem { get; set; }
            public bool IsPlaying { get; set; }
            public string TrackName { get; set; }
            public string[] Artists { get; set; }
            public string Album { get; set; }
            public string CoverUrl { get; set; }
            /// <summary>
            /// Milliseconds into the track; DurationMs stays 0 when HasItem is false.
            /// </summary>
            public int ProgressMs { get; set; }
            public int DurationMs { get; set; }
        }

        private static readonly string[] Scopes =
        {
            "user-read-playback-state", "user-modify-playback-state", "user-read-currently-playing",
            "playlist-read-private", "playlist-modify-public", "playlist-modify-private"
        };
        private static readonly HttpClient client = new HttpClient();
        /// <summary>
        /// Compared ignoring case, so blocking one spelling of a name matches every casing of it.
        /// </summary>
        private static readonly HashSet<string> blockedUsers = new(StringComparer.OrdinalIgnoreCase);
        private static string refreshToken;
        /// <summary>
        /// Starts at MinValue, so each expiry check counts the token as expired until a token
        /// request succeeds.
        /// </summary>
        private static DateTime tokenExpiry = DateTime.MinValue;
        private static Timer refreshTimer;
        /// <summary>
        /// Null when Init never ran or ran on a thread without a context; queue rows are then added
        /// on the calling thread.
        /// </summary>
        private static SynchronizationContext uiContext;

        public static TwitchChatClient chatClient;
        public static string channel;
        public static string AccessToken { get; private set; }
        public static bool IsConnected { get; private set; }
        public static BindingList<SpotifyQueueItem> SpotifyQueue { get; } = new();

        public static void Init(TwitchChatClient client, string targetChannel)
        {
            chatClient = client;
            channel = targetChannel;
            // Current is the WinForms context only when this runs on the UI thread.
            uiContext = SynchronizationContext.Current;
        }

        public static async Task<bool> AuthenticateAsync(string clientId, string clientSecret, string redirectUri)
        {
            try
            {
                // The token exchange repeats the same redirect uri that the authorization code was
                // requested with.
                var code = await OAuthHelper.PerformSpotifyOAuthFlowAsync(clientId, redirectUri, Scopes);
                IsConnected = await RequestTokenAsync(clientId, clientSecret, new Dictionary<string, string>
                {
                    ["grant_type"] = "authorization_code", ["code"] = code, ["redirect_uri"] = redirectUri
                });
            }
            catch (Exception ex)
            {
                // Any failure, including one from the code flow, leaves IsConnected false, so the
                // refresh, player state and queue status calls return early.
                Console.WriteLine("Spotify Login fehlgeschlagen: " + ex.Message);
                IsConnected = false;
            }
            return IsConnected;
        }

        // Returns false without a request while no login has succeeded.
        public static async Task<bool> RefreshAccessTokenAsync(string clientId, string clientSecret)
        {
            if (!IsConnected) return false;
            try
            {
                // Sends the stored refresh token; IsConnected stays true even when this returns
                // false.
                return await RequestTokenAsync(clientId, clientSecret, new Dictionary<string, string>
                {
                    ["grant_type"] = "refresh_token", ["refresh_token"] = refreshToken
                });
            }
            catch (Exception ex)
            {
                Console.WriteLine("Spotify Token-Refresh fehlgeschlagen: " + ex.Message);
                return false;
            }
        }

        private static async Task<bool> RequestTokenAsync(string clientId, string clientSecret, Dictionary<string, string> form)
        {
            // One token endpoint serves both the login and the refresh; only the form fields
            // differ.
            var request = new HttpRequestMessage(HttpMethod.Post, ConfigManager.Load().SpotifyAccountsUrl + "/api/token")
            {
                Content = new FormUrlEncodedContent(form)
            };
            // Client id and secret go in a Basic header as the base64 of "id:secret".
            request.Headers.Authorization = new AuthenticationHeaderValue("Basic",
                Convert.ToBase64String(Encoding.UTF8.GetBytes(clientId + ":" + clientSecret)));
            var response = await client.SendAsync(request);
            // A refused request returns false and keeps the old access token, refresh token and
            // expiry.
            if (!response.IsSuccessStatusCode) return false;

            var json = JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement;
            AccessToken = json.GetProperty("access_token").GetString();
            // A refresh answer may leave the refresh token out; the old one stays valid then.
            if (json.TryGetProperty("refresh_token", out var newRefreshToken))
                refreshToken = newRefreshToken.GetString();
            // The expiry is counted from local time at receipt; e.g. expires_in 3600 at 12:00
            // gives 13:00, and the timer renews from 12:55 on.
            tokenExpiry = DateTime.Now.AddSeconds(json.GetProperty("expires_in").GetInt32());
            return true;
        }

        /// <summary>
        /// Checks every minute and renews the token five minutes before it expires.
        /// </summary>
        public static void StartStatusUpdates()
        {
            // The ??= keeps a second call from starting a second timer. The callback fires at once
            // and then every 60000 ms on a pool thread, and skips while the expiry is more than
            // five minutes away. Before any login the expiry is MinValue, so each tick calls the
            // refresh, which returns at once while not connected.
            refreshTimer ??= new Timer(async _ =>
            {
                if (DateTime.Now.AddMinutes(5) < tokenExpiry) return;
                var config = ConfigManager.Load();
                await RefreshAccessTokenAsync(config.SpotifyClientId, config.SpotifyClientSecret);
            }, null, 0, 60000);
        }

        // Ends the checks when the bot stops; StartStatusUpdates begins them again.
        public static void StopStatusUpdates()
        {
            // Disposing stops further ticks, but a tick already running may still finish.
            refreshTimer?.Dispose();
            refreshTimer = null;
        }

        /// <summary>
        /// Calls the Web API with the current token; throws on an error status, returns an
        /// undefined element for an empty answer.
        /// </summary>
        private static async Task<JsonElement> ApiAsync(HttpMethod method, string path, HttpContent content = null)
        {
            var request = new HttpRequestMessage(method, ConfigManager.Load().SpotifyApiUrl + path) { Content = content };
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", AccessToken);
            var response = await client.SendAsync(request);
            response.EnsureSuccessStatusCode();
            var body = await response.Content.ReadAsStringAsync();
            // default(JsonElement) has ValueKind Undefined, which callers test before reading any
            // property.
            return string.IsNullOrWhiteSpace(body) ? default : JsonDocument.Parse(body).RootElement;
        }

        private static string[] ArtistNames(JsonElement track)
            => track.GetProperty("artists").EnumerateArray().Select(a => a.GetProperty("name").GetString()).ToArray();

        public static async Task<PlayerState> GetCurrentAsync()
        {
            if (!IsConnected) return null;
            var json = await ApiAsync(HttpMethod.Get, "/me/player/currently-playing");
            // An empty answer gives null here rather than a state with HasItem false.
            if (json.ValueKind != JsonValueKind.Object) return null;

            // A JSON null item gives HasItem false, and then only the playing flag and the
            // progress are read.
            var item = json.GetProperty("item");
            var state = new PlayerState
            {
                HasItem = item.ValueKind == JsonValueKind.Object,
                IsPlaying = json.GetProperty("is_playing").GetBoolean(),
                ProgressMs = json.GetProperty("progress_ms").GetInt32()
            };
            if (state.HasItem)
            {
                state.TrackName = item.GetProperty("name").GetString();
                state.Artists = ArtistNames(item);
                state.Album = item.GetProperty("album").GetProperty("name").GetString();
                // Takes the first image url, or null when the array is empty.
                state.CoverUrl = item.GetProperty("album").GetProperty("images").EnumerateArray()
                    .Select(i => i.GetProperty("url").GetString()).FirstOrDefault();
                state.DurationMs = item.GetProperty("duration_ms").GetInt32();
            }
            return state;
        }

        // Null when nothing plays or the service can't be asked.
        public static async Task<CurrentTrackInfo> GetCurrentlyPlayingAsync()
        {
            // Unlike GetCurrentAsync this does not check IsConnected; any exception from the
            // request is caught and logged below.
            try
            {
                var json = await ApiAsync(HttpMethod.Get, "/me/player/currently-playing");
                if (json.ValueKind != JsonValueKind.Object || json.GetProperty("item").ValueKind != JsonValueKind.Object)
                    return null;
                var item = json.GetProperty("item");
                return new CurrentTrackInfo
                {
                    Title = item.GetProperty("name").GetString(),
                    Artist = string.Join(", ", ArtistNames(item)),
                    Link = item.GetProperty("external_urls").GetProperty("spotify").GetString()
                };
            }
            catch (Exception ex)
            {
                Console.WriteLine("Spotify-Fehler: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Takes the track id from a link such as https://open.spotify.com/track/ID?si=...
        /// </summary>
        public static async Task<bool> AddTrackByUrlAsync(string url, string username, string clientId, string clientSecret)
        {
            // The pattern accepts both the link form track/ID and the uri form track:ID, and the
            // id ends at the first non-alphanumeric character, e.g. "/track/4abc?si=x" gives
            // "4abc". A null or non-matching url returns false without a request.
            var match = Regex.Match(url ?? "", @"track[/:]([A-Za-z0-9]+)");
            if (!match.Success) return false;
            try
            {
                // The refresh runs only when the stored expiry has passed, and its result is not
                // checked before the track request.
                if (DateTime.Now >= tokenExpiry) await RefreshAccessTokenAsync(clientId, clientSecret);
                var track = await ApiAsync(HttpMethod.Get, "/tracks/" + match.Groups[1].Value);
                // Queues the id, name and artists that the service returns for the track, not the
                // text taken from the link.
                return await AddToQueueAsync(track.GetProperty("id").GetString(), track.GetProperty("name").GetString(),
                    string.Join(", ", ArtistNames(track)), username);
            }
            catch (Exception ex)
            {
                Console.WriteLine("Spotify-Fehler: " + ex.Message);
                return false;
            }
        }

        public static async Task<bool> SearchAndAddTrackAsync(string query, string username)
        {
            try
            {
                var result = await SpotifyApi.SearchTrackAsync(query);
                // A null search result returns false without queueing anything.
                return result != null && await AddToQueueAsync(result.Id, result.Title, result.Artist, username);
            }
            catch (Exception ex)
            {
                Console.WriteLine("Spotify-Fehler: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Queues the track in the player, in the chosen playlist when SaveToPlaylist is set, and
        /// in SpotifyQueue on the UI thread.
        /// </summary>
        private static async Task<bool> AddToQueueAsync(string trackId, string title, string artist, string username)
        {
            var uri = "spotify:track:" + trackId;
            // The player queue comes first; if that call throws, no playlist entry or queue row is
            // made.
            await ApiAsync(HttpMethod.Post, "/me/player/queue?uri=" + Uri.EscapeDataString(uri));

            var config = ConfigManager.Load();
            // Needs both the flag and a stored playlist id; otherwise the track goes only to the
            // player queue.
            if (config.SaveToPlaylist && !string.IsNullOrEmpty(config.LetzteSpotifyPlaylistId))
                await ApiAsync(HttpMethod.Post, $"/playlists/{config.LetzteSpotifyPlaylistId}/tracks",
                    new StringContent(JsonSerializer.Serialize(new { uris = new[] { uri } }), Encoding.UTF8, "application/json"));

            var item = new SpotifyQueueItem
            {
                TrackId = trackId,
                TitleArtist = $"{artist} - {title}",
                Username = username,
                SpotifyLink = "https://open.spotify.com/track/" + trackId,
                Status = "In Warteschlange",
                Timestamp = DateTime.Now
            };
            // Send blocks until the UI thread has added the row, so the BindingList bound to the
            // grid changes only on that thread; without a context the add runs on this thread.
            if (uiContext == null) SpotifyQueue.Add(item);
            else uiContext.Send(_ => SpotifyQueue.Add(item), null);
            return true;
        }

        /// <summary>
        /// Marks the playing request, the ones still queued in the player, and the rest as
        /// "Abgespielt", which they stay.
        /// </summary>
        public static async Task UpdateQueueStatusesAsync()
        {
            if (!IsConnected) return;
            try
            {
                var json = await ApiAsync(HttpMethod.Get, "/me/player/queue");
                var playing = json.GetProperty("currently_playing");
                var currentId = playing.ValueKind == JsonValueKind.Object ? playing.GetProperty("id").GetString() : null;
                // A list that keeps duplicates, so each matching request row below uses up one
                // queue entry.
                var queued = json.GetProperty("queue").EnumerateArray().Select(t => t.GetProperty("id").GetString()).ToList();

                foreach (var item in SpotifyQueue.Where(i => i.Status != "Abgespielt"))
                {
                    // The playing track is checked first, and Remove takes one queue entry per
                    // row, so two requests for a track queued once give one "In Warteschlange" and
                    // one "Abgespielt". E.g. rows A, B, B with A playing and the queue [B] become
                    // playing, queued, played.
                    if (item.TrackId == currentId) item.Status = "Spielt gerade";
                    else if (queued.Remove(item.TrackId)) item.Status = "In Warteschlange";
                    else item.Status = "Abgespielt";
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Spotify-Fehler: " + ex.Message);
            }
        }

        public static bool IsUserBlocked(string username) => blockedUsers.Contains(username);

        public static void ToggleUserBlock(string username)
        {
            // Remove returns false for a name not in the set, so one call blocks a name and the
            // next unblocks it.
            if (!blockedUsers.Remove(username)) blockedUsers.Add(username);
        }

        // Empty when not connected, so the combo box just stays empty.
        public static async Task<List<PlaylistItem>> GetUserPlaylistsAsync()
        {
            try
            {
                // Any error, including a missing "items" property, is caught below and gives an
                // empty list.
                var json = await ApiAsync(HttpMethod.Get, "/me/playlists");
                return json.GetProperty("items").EnumerateArray()
                    .Select(p => new PlaylistItem { Id = p.GetProperty("id").GetString(), Name = p.GetProperty("name").GetString() })
                    .ToList();
            }
            catch (Exception ex)
            {
                Console.WriteLine("Spotify-Fehler: " + ex.Message);
                return new List<PlaylistItem>();
            }
        }
    }
}
