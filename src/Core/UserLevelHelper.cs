/*
 * Turns level names into UserLevel values and compares levels by their declared order.
 */
using System;
using Shared;

namespace Core
{
    public static class UserLevelHelper
    {
        public static UserLevel Parse(string level)
        {
            if (level.Equals("Creator", StringComparison.OrdinalIgnoreCase))
                return UserLevel.Streamer;

            // The match is case-sensitive and also accepts numbers, so "3" gives VIP; any other
            // unknown text gives Everyone.
            if (!Enum.TryParse(level, out UserLevel result))
                return UserLevel.Everyone;

                return result;
   
        }
        public static bool HasSufficientLevel(UserLevel userLevel, UserLevel requiredLevel)
        {
            return userLevel >= requiredLevel;
        }
    }
}
