/*
 * Remembers each user's level for 10 minutes, keyed by the lower-cased name. An entry found
 * expired on read is removed and reported as a miss with Everyone.
 */
using System;
using System.Collections.Concurrent;
using Shared;

namespace Core
{
    public static class UserLevelCache
    {
        private static readonly ConcurrentDictionary<string, CachedLevel> _cache = new();
        private static readonly TimeSpan cacheDuration = TimeSpan.FromMinutes(10);

        private class CachedLevel
        {
            public UserLevel Level { get; set; }
            public DateTime Timestamp { get; set; }
        }

        public static bool TryGet(string username, out UserLevel level)
        {
            if (_cache.TryGetValue(username.ToLower(), out var entry))
            {
                // An entry set, then read 9 minutes later, is a hit; read exactly 10 minutes
                // later, it is a miss because the comparison is strict.
                if (DateTime.Now - entry.Timestamp < cacheDuration)
                {
                    level = entry.Level;
                    return true;
                }
                _cache.TryRemove(username.ToLower(), out _);
            }

            level = UserLevel.Everyone;
            return false;
        }

        public static void Set(string username, UserLevel level)
        {
            _cache[username.ToLower()] = new CachedLevel
            {
                Level = level,
                Timestamp = DateTime.Now
            };
        }
    }
}
