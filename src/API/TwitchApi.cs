using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Threading.Tasks;
using Core;

namespace API
{
    /// <summary>
    /// Stream API lookups for user levels and the sign-in service's token check; the addresses
    /// come from AppConfig. A failed request throws, which UserLevelService counts as "no role".
    /// </summary>
    public static class TwitchApi
    {
        private static readonly HttpClient client = new HttpClient();

        /// <summary>
        /// Returns the "data" array of a helix endpoint, sent with the token and its client id.
        /// </summary>
        private static async Task<JsonElement> GetDataAsync(string path, string accessToken, string clientId)
        {
            var request = new HttpRequestMessage(HttpMethod.Get, ConfigManager.Load().TwitchApiUrl + "/" + path);
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
            request.Headers.Add("Client-Id", clientId);
            var response = await client.SendAsync(request);
            response.EnsureSuccessStatusCode();
            return JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement.GetProperty("data");
        }

        // Null when no user has this login.
        public static async Task<string> GetUserIdAsync(string login, string accessToken, string clientId)
        {
            var data = await GetDataAsync("users?login=" + Uri.EscapeDataString(login), accessToken, clientId);
            return data.GetArrayLength() > 0 ? data[0].GetProperty("id").GetString() : null;
        }

        private static async Task<bool> IsListedAsync(string endpoint, string broadcasterId, string userId, string accessToken, string clientId)
        {
            var data = await GetDataAsync($"{endpoint}?broadcaster_id={broadcasterId}&user_id={userId}", accessToken, clientId);
            return data.GetArrayLength() > 0;
        }

        public static Task<bool> IsModerator(string broadcasterId, string userId, string accessToken, string clientId)
            => IsListedAsync("moderation/moderators", broadcasterId, userId, accessToken, clientId);

        public static Task<bool> IsVip(string broadcasterId, string userId, string accessToken, string clientId)
            => IsListedAsync("channels/vips", broadcasterId, userId, accessToken, clientId);

        public static Task<bool> IsSubscriber(string broadcasterId, string userId, string accessToken, string clientId)
            => IsListedAsync("subscriptions", broadcasterId, userId, accessToken, clientId);

        public static Task<bool> IsFollower(string broadcasterId, string userId, string accessToken, string clientId)
            => IsListedAsync("channels/followers", broadcasterId, userId, accessToken, clientId);

        /// <summary>
        /// Asks the sign-in service whose token this is; null when it is not valid.
        /// </summary>
        public static async Task<string> GetLoginFromToken(string token)
        {
            var request = new HttpRequestMessage(HttpMethod.Get, ConfigManager.Load().TwitchAuthUrl + "/validate");
            request.Headers.Authorization = new AuthenticationHeaderValue("OAuth", token);
            var response = await client.SendAsync(request);
            if (!response.IsSuccessStatusCode) return null;
            return JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement.GetProperty("login").GetString();
        }
    }
}
