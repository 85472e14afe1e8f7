/*
 * Exercises song requests and the Spotify tab: the !sr replies for names, track links and
 * refusals, the queue entries left behind, the playlist remembered in the config and a request
 * switch saved as off. The constructor inits CommandHandler again without a queue tab and asserts
 * that the music login made by the fixture is still connected. Tests that change AppConfig.json
 * write the default config back at their end.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using App;
using Core;
using Xunit;

namespace Bot.Tests
{
    /// <summary>
    /// !sr and !song through CommandHandler, with the music login done by SpotifyHandler against
    /// the music service stand-in.
    /// </summary>
    [Collection("stand-ins")]
    public class SongRequestTests
    {
        private readonly StandIns standIns;

        public SongRequestTests(StandIns standIns)
        {
            this.standIns = standIns;
            // A null queue tab is passed because only song commands are used here.
            CommandHandler.Init(new TwitchChatClient(), "streamer", null);
            Assert.True(SpotifyHandler.IsConnected);
        }

        private Task<string> Say(string user, string message)
            => CommandHandler.HandleCommandAsync(user, message, "streamer", null, "bot-client", "streamer-client", standIns.StreamerToken);

        [Fact]
        public async Task RequestsByNameAndByLinkJoinTheQueue()
        {
            // A request by name echoes the matched title, while a track link only confirms the
            // request.
            Assert.Equal("🎶 'Loopback Band - Never Gonna Stop' wurde zur Warteschlange hinzugefügt!", await Say("viewer", "!sr Loopback Band - Never Gonna Stop"));
            Assert.Equal("🎵 Song wurde in die Warteschlange aufgenommen!", await Say("sub1", "!sr https://open.spotify.com/track/2zYxWvUtSrQpOnMlKjIhGf?si=x"));
            // A search with no match adds nothing, so the last two queue entries are still the two
            // requests above.
            Assert.Equal("❌ Kein passender Song gefunden.", await Say("viewer", "!sr Nobody - Nothing"));

            // SpotifyQueue is static and keeps entries from other tests, so only its last two
            // entries are compared.
            var last = SpotifyHandler.SpotifyQueue.Skip(SpotifyHandler.SpotifyQueue.Count - 2).ToList();
            Assert.Equal(new[] { "Loopback Band - Never Gonna Stop", "Quiet Servers - Rainy Day" }, last.Select(i => i.TitleArtist));
            Assert.Equal(new[] { "viewer", "sub1" }, last.Select(i => i.Username));
            Assert.StartsWith("🎶 Läuft gerade: ", await Say("viewer", "!song"));
        }

        [Fact]
        public async Task RefusedRequestsGetTheirMessages()
        {
            Assert.Equal("@viewer ❌ Bitte gib einen Songnamen oder Spotify-Link an.", await Say("viewer", "!sr"));
            // Links that are not Spotify links are refused with the format hint.
            Assert.Equal("❌ @viewer Nur Spotify Links oder Artist - Songname.", await Say("viewer", "!sr https://www.youtube.com/watch?v=x"));

            // Blocking "Viewer" refuses "viewer", so the block ignores case. The second toggle
            // with the lower-case name lifts it again.
            SpotifyHandler.ToggleUserBlock("Viewer");
            Assert.Equal("@viewer ❌ Du bist vom Songrequest ausgeschlossen.", await Say("viewer", "!sr Rainy Day"));
            SpotifyHandler.ToggleUserBlock("viewer");

            // The requested level is read from AppConfig.json when the request comes in, so
            // writing Subscriber refuses follower1 at once.
            StandIns.WriteConfig(new Dictionary<string, object> { ["SrMinUserlevel"] = "Subscriber" });
            Assert.Equal("❌ Du darfst keine Songs requesten.", await Say("follower1", "!sr Rainy Day"));
            StandIns.WriteConfig(new Dictionary<string, object>());
        }

        [Fact]
        public void SavingToPlaylistsKeepsTheRememberedOne()
        {
            StandIns.WriteConfig(new Dictionary<string, object> { ["LetzteSpotifyPlaylistId"] = "5pLaYlIsTcHiLl0000002" });
            using var ui = new Ui();
            using var tab = new SpotifyTab();
            // Checking the save-to-playlist box stores SaveToPlaylist. Until runs the posted
            // callbacks until the flag shows up in the loaded config.
            tab.Controls.OfType<CheckBox>().Single(c => c.Text.StartsWith("Requeste")).Checked = true;
            ui.Until(() => ConfigManager.Load().SaveToPlaylist);
            var playlist = ConfigManager.Load().LetzteSpotifyPlaylistId;
            StandIns.WriteConfig(new Dictionary<string, object>());

            // The combo box selects the playlist whose id was remembered, and that id is still
            // stored after the box is checked.
            Assert.Equal("Chill", tab.Controls.OfType<ComboBox>().First().SelectedItem.ToString());
            Assert.Equal("5pLaYlIsTcHiLl0000002", playlist);
        }

        [Fact]
        public async Task SwitchSavedOffIsHonouredAfterRestart()
        {
            StandIns.WriteConfig(new Dictionary<string, object> { ["SrEnabled"] = false });
            // Building a SpotifyTab applies the saved SrEnabled false to the requests that
            // CommandHandler answers. Disposing the tab does not undo that.
            using (new SpotifyTab()) { }
            Assert.Equal("❌ Songrequests sind derzeit deaktiviert.", await Say("viewer", "!sr Rainy Day"));

            StandIns.WriteConfig(new Dictionary<string, object>());
            // A new tab over the default config turns requests back on.
            using (new SpotifyTab()) { }
            Assert.NotEqual("❌ Songrequests sind derzeit deaktiviert.", await Say("viewer", "!sr Rainy Day"));
        }
    }
}
