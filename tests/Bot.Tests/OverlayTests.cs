/*
 * Starts HttpOverlayServer on port 7071 over a bingo board set through BingoManager, then checks
 * its routes. These are the overlay and bingo pages, a 404 for an unknown path, the now-playing
 * status compared with SpotifyHandler's current playback, and the bingo-state JSON. It ends by
 * stopping and starting the same server object and fetching a page again.
 */
using System.Net;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using Core;
using Xunit;

namespace Bot.Tests
{
    [Collection("stand-ins")]
    public class OverlayTests
    {
        [Fact]
        public async Task ServesPagesPlayerStateAndBingoBoard()
        {
            // Two items on a 3x3 board with the centre free: the state still lists 9 cells, and
            // index 4 reads FREE.
            BingoManager.SetBoard("Runde", 3, 3, new[] { "a", "b" }, centerFree: true);
            // Marks cell 1, so its check is true while cell 0 stays false.
            BingoManager.Toggle(1);
            using var server = new HttpOverlayServer(7071);
            server.Start();
            using var client = new HttpClient { BaseAddress = new System.Uri("http://127.0.0.1:7071"), Timeout = System.TimeSpan.FromSeconds(10) };

            Assert.Contains("/nowplaying", await client.GetStringAsync("/overlay"));
            // A path with capitals and a trailing slash still serves the bingo page.
            Assert.Contains("/bingo-state", await client.GetStringAsync("/Bingo/"));
            Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync("/nix")).StatusCode);

            var playing = JsonDocument.Parse(await client.GetStringAsync("/nowplaying")).RootElement;
            var current = await SpotifyHandler.GetCurrentAsync();
            // The status is "ok" only when the current playback has an item, otherwise "idle".
            Assert.Equal(current?.HasItem == true ? "ok" : "idle", playing.GetProperty("status").GetString());

            var bingo = JsonDocument.Parse(await client.GetStringAsync("/bingo-state")).RootElement;
            Assert.Equal(3, bingo.GetProperty("rows").GetInt32());
            var cells = bingo.GetProperty("cells");
            Assert.Equal(9, cells.GetArrayLength());
            Assert.Equal("FREE", cells[4].GetProperty("text").GetString());
            Assert.True(cells[1].GetProperty("check").GetBoolean());
            Assert.False(cells[0].GetProperty("check").GetBoolean());

            // The bot stops and starts the same server again.
            server.Stop();
            server.Start();
            Assert.Contains("/nowplaying", await client.GetStringAsync("/overlay"));
        }
    }
}
