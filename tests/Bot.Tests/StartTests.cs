/*
 * Builds the main form without showing it and checks the ten tab captions in order, and that each
 * tab page holds exactly one control.
 */
using System.Linq;
using System.Windows.Forms;
using App;
using Xunit;

namespace Bot.Tests
{
    [Collection("stand-ins")]
    public class StartTests
    {
        [Fact]
        public void MainFormBuildsWithEveryTab()
        {
            using var form = new MainForm();
            var tabs = form.Controls.OfType<TabControl>().Single().TabPages.Cast<TabPage>();
            Assert.Equal(new[] { "Einstellungen", "Chat", "Befehle", "Auto-Nachrichten", "Spotify", "Viewer-Queue", "Kalender", "Bingo", "Countdown", "Predictions" },
                tabs.Select(t => t.Text));
            Assert.All(tabs, t => Assert.Single(t.Controls));
        }
    }
}
