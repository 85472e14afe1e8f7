using System;
using System.Collections.Concurrent;
using System.Threading.Tasks;
using API;
using Shared;

namespace Core
{
    public static class UserLevelService
    {
        /// <summary>
        /// Bestimmt das Nutzerlevel eines Users relativ zum Broadcaster,
        /// inkl. VIP, Mod, Sub, Follower, Everyone, Streamer.
        /// </summary>
        private static ConcurrentDictionary<string, UserLevel> _userLevelCache = new();
        /// <summary>
        /// Results never expire in this cache, so a level change is only seen after restart.
        /// </summary>
        public static async Task<UserLevel> DetermineUserLevelAsync(string username, string broadcasterLogin, string accessToken, string clientId)
        {
            // The key holds both channel and user, so one user can have different levels in
            // different channels.
            string cacheKey = broadcasterLogin.ToLower() + ":" + username.ToLower();
            try
            {
                if (_userLevelCache.TryGetValue(cacheKey, out var cachedLevel))
                    return cachedLevel;

                // IDs holen
                string userId = await TwitchApi.GetUserIdAsync(username, accessToken, clientId);
                string broadcasterId = await TwitchApi.GetUserIdAsync(broadcasterLogin, accessToken, clientId);

                // Failed lookups return Everyone without caching, so the next call tries again.
                if (string.IsNullOrEmpty(userId) || string.IsNullOrEmpty(broadcasterId))
                {
                    Console.WriteLine($"⚠️ Konnte UserId für {username} oder {broadcasterLogin} nicht ermitteln.");
                    return UserLevel.Everyone;
                }

                // Wenn User der Broadcaster ist → Streamer-Level
                if (username.Equals(broadcasterLogin, StringComparison.OrdinalIgnoreCase))
                    return UserLevel.Streamer;

                // Checks nacheinander vornehmen (so wie in Methode)
                bool isMod = false;
                bool isVip = false;
                bool isSub = false;
                bool isFollower = false;
                bool failed = false;

                // Each check fails on its own; an error counts as "not in that role" for this
                // call, and the result is then not cached, so the next call asks again.
                try { isMod = await TwitchApi.IsModerator(broadcasterId, userId, accessToken, clientId); }
                catch (Exception e) { failed = true; Console.WriteLine("❌ IsMod-Fehler: " + e.Message); }

                try { isVip = await TwitchApi.IsVip(broadcasterId, userId, accessToken, clientId); }
                catch (Exception e) { failed = true; Console.WriteLine("❌ IsVip-Fehler: " + e.Message); }

                try { isSub = await TwitchApi.IsSubscriber(broadcasterId, userId, accessToken, clientId); }
                catch (Exception e) { failed = true; Console.WriteLine("❌ IsSub-Fehler: " + e.Message); }

                try { isFollower = await TwitchApi.IsFollower(broadcasterId, userId, accessToken, clientId); }
                catch (Exception e) { failed = true; Console.WriteLine("❌ IsFollower-Fehler: " + e.Message); }

                // Level bestimmen – Reihenfolge von niedrig nach hoch
                var result = UserLevel.Everyone;

                if (isFollower) result = UserLevel.Follower;
                if (isSub) result = UserLevel.Subscriber;
                if (isVip) result = UserLevel.VIP;
                if (isMod) result = UserLevel.Moderator;
                if (!failed)
                    _userLevelCache[cacheKey] = result;

                return result;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"❌ Fehler bei UserLevel-Ermittlung für {username}: {ex.Message}");
                return UserLevel.Everyone;
            }
        }
    }
}
