using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using App;
using Core;
using Xunit;

namespace Bot.Tests
{
    /// <summary>
    /// "Bot Starten!" and "Bot Stoppen!" in the main window, with the sign-ins, chat and overlay
    /// port of the stand-ins.
    /// </summary>
    [Collection("stand-ins")]
    public class BotStartTests
    {
        [Fact]
        public void BotTakesRequestsOnceWhileStartedAndLeavesTheChatOtherwise()
        {
            StandIns.WriteConfig(new Dictionary<string, object> { ["ChromePath"] = Path.Combine(StandIns.Stubs, "chrome") });
            using var ui = new Ui();
            using var form = new MainForm();
            form.Show();
            var pages = form.Controls.OfType<TabControl>().Single().TabPages;
            var button = pages[0].Controls.OfType<ConfigTab>().Single().btnBotLogin;
            var chatLog = pages[1].Controls[0].Controls.OfType<TextBox>().First();
            using var viewer = new Viewer("viewer");
            int requests = SpotifyHandler.SpotifyQueue.Count;
            // Each round returns how many requests it added and how often the chat tab showed it.
            (int, int) Request()
            {
                int before = SpotifyHandler.SpotifyQueue.Count, shown = Regex.Matches(chatLog.Text, "viewer: !sr Rainy Day").Count;
                viewer.Say("!sr Rainy Day");
                ui.Until(() => SpotifyHandler.SpotifyQueue.Count > before, 3);
                ui.Wait(1);
                return (SpotifyHandler.SpotifyQueue.Count - before, Regex.Matches(chatLog.Text, "viewer: !sr Rainy Day").Count - shown);
            }
            (int, int) StartAndRequest()
            {
                int dialogs = ui.Dialogs.Count;
                button.PerformClick();
                ui.Until(() => button.Text == "Bot Stoppen!" || ui.Dialogs.Count > dialogs);
                return Request();
            }

            // The overlay port is held elsewhere, so the start fails and the bot leaves the chat.
            var overlayPort = new HttpListener();
            overlayPort.Prefixes.Add("http://127.0.0.1:7070/");
            overlayPort.Start();
            Assert.Equal((0, 0), StartAndRequest());
            overlayPort.Close();
            Assert.Equal(new[] { "Overlay-Server Fehler" }, ui.Dialogs);
            Assert.Equal("Bot Starten!", button.Text);

            Assert.Equal((1, 1), StartAndRequest());
            button.PerformClick();
            Assert.Equal("Bot Starten!", button.Text);
            Assert.Equal((0, 0), Request());

            Assert.Equal((1, 1), StartAndRequest());
            Assert.Equal(3, viewer.Count("Online!"));
            button.PerformClick();
            Assert.Equal(new[] { "Overlay-Server Fehler", "Bot stoppen", "Bot stoppen" }, ui.Dialogs);
        }
    }
}
