/*
 * Shared settings and records: AppConfig carries client ids, chat-server and API endpoints,
 * song-request switches and defaults for each URL; CommandDefinition describes a chat command with
 * its trigger, reply, minimum user level and active flag; StreamEvent describes a scheduled stream
 * with optional reminder texts, offsets and repeat interval.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;

namespace Shared
{
    public class AppConfig
    {
        public string StreamerClientId { get; set; }
        public string BotClientId { get; set; }
        public string SpotifyClientId { get; set; }
        public string SpotifyClientSecret { get; set; }
        public string ChromePath { get; set; }
        public bool UseIncognito { get; set; }
        public bool AutoConnectSpotify { get; set; }
        public bool AutoConnectBot { get; set; }
        public string LetzteSpotifyPlaylistId { get; set; }
        public bool SaveToPlaylist { get; set; }
        /// <summary>
        /// Song requests start enabled and open to the "Everyone" level unless a stored setting
        /// overrides them.
        /// </summary>
        public bool SrEnabled { get; set; } = true;
        public string SrMinUserlevel { get; set; } = "Everyone";
        public bool QueueEnabled { get; set; }
        public string ChatServerHost { get; set; } = "irc.chat.twitch.tv";
        public int ChatServerPort { get; set; } = 6667;
        public string TwitchApiUrl { get; set; } = "https://api.twitch.tv/helix";
        public string TwitchAuthUrl { get; set; } = "https://id.twitch.tv/oauth2";
        public string SpotifyAccountsUrl { get; set; } = "https://accounts.spotify.com";
        public string SpotifyApiUrl { get; set; } = "https://api.spotify.com/v1";
        public string UpdateInfoUrl { get; set; } = "https://bot-updates.example/twitchbot/bot_info.json";
    }

    public class CommandDefinition
    {
        public string Trigger { get;set; }
        public string Response { get; set; }
        public string MinUserlevel { get; set; }
        public bool Active { get; set; }
    }
    public class StreamEvent
    {
        /// <summary>
        /// A fresh Guid is assigned at construction; deserializing a stored event sets the Id
        /// property and replaces it.
        /// </summary>
        public Guid Id { get; set; } = Guid.NewGuid();      // eindeutige ID
        // Erinnerungs-Config
        public string ReminderText { get; set; } = "";                // Nachrichtentext
        public List<int> ReminderOffsets { get; set; } = new();       // Minuten vor Start
        public int ReminderIntervalMinutes { get; set; } = 30;        // alle X Minuten wiederholen


        public string Title { get; set; } = "";
        public DateTime DateTime { get; set; }
        public string? WithWhom { get; set; }
        public RepeatMode Repeat { get; set; }

        /// <summary>
        /// Counts a reminder as configured only if its text has non-whitespace content; the offsets
        /// and interval alone do not count.
        /// </summary>
        public bool HasReminder => !string.IsNullOrWhiteSpace(ReminderText);
    }
}
