/*
 * Handles chat commands. Init stores the chat client, channel and queue tab in static fields, and
 * HandleCommandAsync uses them without null checks, so Init must run first. For each message,
 * HandleCommandAsync first looks up the sender's user level. It then checks the built-in prefixes
 * in order and finally the custom command definitions from CommandManager. Some branches post to
 * chat themselves and also return the text; others only return text for the caller to handle.
 */
using System;
using App;
using Shared;
using System.Collections.Generic;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;

namespace Core
{
    public static class CommandHandler
    {
        public static TwitchChatClient? chatClient;
        public static string channel;
        public static ViewerQueueTab viewerQueueTab;

        public static void Init(TwitchChatClient client, string targetChannel, ViewerQueueTab queueTab)
        {
            chatClient = client;
            channel = targetChannel;
            viewerQueueTab = queueTab;
        }
        
        /// <summary>
        /// Loaded once when the type is first used. The !sr branch reloads it, so later !song calls
        /// use that newer copy.
        /// </summary>
        private static AppConfig? currentConfig = ConfigManager.Load();
        
        
        public static async Task<string?> HandleCommandAsync(
            string username,
            string message,
            string? broadcasterLogin,
            string? botAccessToken,
            string? botClientId,
            string? streamerClientId,
            string? streamerAccessToken)
        {
            // The level lookup runs for every message, including ones that match no command.
            UserLevel userLevel =
                await UserLevelService.DetermineUserLevelAsync(username, broadcasterLogin, streamerAccessToken, streamerClientId);

            // StartsWith is a prefix match, so "!info" also matches "!in". This branch does not
            // return, so matching continues below, including the custom commands.
            if (message.StartsWith("!in", StringComparison.OrdinalIgnoreCase) && viewerQueueTab.QueueEnabled)
            {
                try
                {
                    viewerQueueTab.AddViewerFromChat(username);
                    // The confirmation follows only a successful add.
                    chatClient.SendChatMessage(channel, $"@{username} ✔ du wurdest der Queue geaddet.");
                }
                catch (Exception ex)
                {
                    // On failure, the exception message itself is posted to the chat.
                    chatClient.SendChatMessage(channel, $"⚠ Fehler: {ex.Message}");
                }
            }

            // --- !out: Aus Queue entfernen ---
            if (message.StartsWith("!out", StringComparison.OrdinalIgnoreCase) && viewerQueueTab.QueueEnabled)
            {
                // There is no error handling here, and the confirmation is sent no matter what
                // RemoveViewerFromChat did. Like !in, this branch falls through to the later
                // checks.
                viewerQueueTab.RemoveViewerFromChat(username);
                chatClient.SendChatMessage(channel, $"@{username} ❌ du wurdest aus der Queue entfernt.");
            }
            
            if (message.StartsWith("!song", StringComparison.OrdinalIgnoreCase))
            {
                // The Spotify token is refreshed before every lookup. The "no song" reply is only
                // returned; it is not posted here.
                await SpotifyHandler.RefreshAccessTokenAsync(currentConfig.SpotifyClientId, currentConfig.SpotifyClientSecret);
                var songInfo = await SpotifyHandler.GetCurrentlyPlayingAsync();
                if (songInfo == null)
                {
                    return "❌ Es läuft gerade kein Song auf Spotify.";
                }
                chatClient.SendChatMessage(channel, $"🎶 Läuft gerade: \"{songInfo.Title}\" – {songInfo.Artist} 🔗 {songInfo.Link}");
                return $"🎶 Läuft gerade: \"{songInfo.Title}\" – {songInfo.Artist} 🔗 {songInfo.Link}";
            }

            if (message.StartsWith(
                    "!levelcheck",
                    System.StringComparison.OrdinalIgnoreCase))
            {
                chatClient.SendChatMessage(channel, $"🔍 Dein Level: {userLevel}");
                return $"🔍 Dein Level: {userLevel}";
            }

            // The checks run in this order: blocked user, requests enabled, then the configured
            // minimum level.
            if (message.StartsWith("!sr", StringComparison.OrdinalIgnoreCase))
            {
                await SpotifyHandler.RefreshAccessTokenAsync(
                    currentConfig.SpotifyClientId,
                    currentConfig.SpotifyClientSecret
                );
                if (SpotifyHandler.IsUserBlocked(username))
                {
                    return $"@{username} ❌ Du bist vom Songrequest ausgeschlossen.";
                }

                if (!SpotifyTab.SrEnabled)
                    return "❌ Songrequests sind derzeit deaktiviert.";

                // The config is reloaded so that a changed SrMinUserlevel takes effect without a
                // restart.
                currentConfig = ConfigManager.Load();
                var required = UserLevelHelper.Parse(currentConfig.SrMinUserlevel);
                if (!UserLevelHelper.HasSufficientLevel(userLevel, required))
                    return "❌ Du darfst keine Songs requesten.";

                // [3..] removes the three characters of "!sr". "!sr Artist - Song" gives "Artist -
                // Song", while "!srtest" gives "test".
                var query = message.Length > 3 ? message[3..].Trim() : "";
                if (string.IsNullOrWhiteSpace(query))
                {
                    return $"@{username} ❌ Bitte gib einen Songnamen oder Spotify-Link an.";
                }

                if (query.Contains("youtube.com"))
                {
                    return $"❌ @{username} Nur Spotify Links oder Artist - Songname.";
                }

                // Spotify links go through AddTrackByUrlAsync without the IsConnected check used
                // for plain search text below.
                if (query.Contains("spotify.com"))
                {
                    var success = await SpotifyHandler.AddTrackByUrlAsync(
                        query, username,
                        currentConfig.SpotifyClientId,
                        currentConfig.SpotifyClientSecret
                    );
                    return success
                        ? "🎵 Song wurde in die Warteschlange aufgenommen!"
                        : "❌ Fehler beim Hinzufügen des Songs.";
                }
                else
                {
                    if (!SpotifyHandler.IsConnected)
                        return "❌ Spotify ist aktuell nicht verbunden.";

                    var success = await SpotifyHandler.SearchAndAddTrackAsync(query, username);
                    return success
                        ? $"🎶 '{query}' wurde zur Warteschlange hinzugefügt!"
                        : "❌ Kein passender Song gefunden.";
                }
            }
            
         // The first active definition whose trigger is a prefix of the message wins. If the
         // user's level is too low, the method returns null and no later definition is tried.
         foreach (var def in CommandManager.Load())
            {
                if (!def.Active || !message.StartsWith(def.Trigger, StringComparison.OrdinalIgnoreCase))
                    continue;

                var required = UserLevelHelper.Parse(def.MinUserlevel);
                if (!UserLevelHelper.HasSufficientLevel(userLevel, required))
                    return null;

                // Ersetze Platzhalter
                var text = PlaceholderHelper.ReplacePlaceholders(def.Response, username);
                chatClient.SendChatMessage(channel, text);
                return text;
            }

            // Null means no chat reply for this message, including after the !in and !out
            // branches, which post their own messages.
            return null;
        }
    }
}
