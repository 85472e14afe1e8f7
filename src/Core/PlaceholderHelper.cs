/*
 * Replaces fixed, case-sensitive placeholder tokens in a custom command response with the user
 * name, the local time and date, or a random number.
 */
using System;

namespace Core
{
    public static class PlaceholderHelper
    {
        /// <summary>
        /// One random number is drawn per call, so every {RandomNumber} in a response gets the same
        /// value. Next(1, 101) excludes its upper bound, so 100 is the largest value.
        /// </summary>
        public static string ReplacePlaceholders(string response, string username)
        {
            // The time is read once, so {Timestamp} and {Date} always come from the same instant.
            var now = DateTime.Now;

            // {Username}
            response = response.Replace("{Username}", username);

            // {Timestamp} → HH:mm:ss
            response = response.Replace("{Timestamp}",
                now.ToString("HH:mm:ss"));

            // {Date} → yyyy-MM-dd
            response = response.Replace("{Date}",
                now.ToString("yyyy-MM-dd"));

            // {RandomNumber} → 1–100
            response = response.Replace("{RandomNumber}",
                new Random().Next(1, 101).ToString());
            
            
            return response;
        }
    }
}
