/*
 * Checks that the main form's tabs each save their own settings into the shared config without
 * overwriting each other's. The settings tab stores its checkboxes when its Speichern button is
 * clicked. Unchecking the queue box on page 5 afterwards changes only QueueEnabled. Saved reads
 * the four flags back through ConfigManager.Load, and the config is reset before the assertions.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using App;
using Core;
using Xunit;

namespace Bot.Tests
{
    [Collection("stand-ins")]
    public class SettingsTests
    {
        [Fact]
        public void EachTabSavesItsOwnSettingsAndKeepsTheOthers()
        {
            using var ui = new Ui();
            using var form = new MainForm();
            form.Show();
            var pages = form.Controls.OfType<TabControl>().Single().TabPages;
            CheckBox Box(int page, string text) => pages[page].Controls[0].Controls.OfType<CheckBox>().Single(c => c.Text.StartsWith(text));

            bool[] Saved()
            {
                var config = ConfigManager.Load();
                return new[] { config.AutoConnectSpotify, config.AutoConnectBot, config.SrEnabled, config.QueueEnabled };
            }

            Box(5, "Queue aktiviert").Checked = true;
            // SrEnabled reads false after the save, although Speichern belongs to page 0, so page
            // 4's box keeps its own value in the config.
            Box(4, "!sr erlauben").Checked = false;
            Box(0, "Spotify Login").Checked = Box(0, "Bot bei Start").Checked = true;
            pages[0].Controls[0].Controls.OfType<Button>().Single(b => b.Text == "Speichern").PerformClick();
            var afterSave = Saved();
            Box(5, "Queue aktiviert").Checked = false;
            // Read right after unchecking, with no button pressed, which shows that the queue box
            // saves by itself.
            var afterQueueOff = Saved();
            StandIns.WriteConfig(new Dictionary<string, object>());

            Assert.Equal(new[] { true, true, false, true }, afterSave);
            Assert.Equal(new[] { true, true, false, false }, afterQueueOff);
        }
    }
}
