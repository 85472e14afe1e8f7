/*
 * Checks the text files that CountdownTab writes beside the executable when its clocks start.
 * chrono_down_output.txt gets a 1:05 value shaped by the double-digit and zero-removal options.
 * chrono_up_output.txt gets minutes or days and hours typed into the count-up boxes, and is
 * rewritten again when the display format changes.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using TwitchBotPro;
using Xunit;

namespace Bot.Tests
{
    [Collection("stand-ins")]
    public class CountdownTests
    {
        private static string Output(string file) => File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, file));

        [Fact]
        public void StartWritesTheFormattedClockToItsFile()
        {
            using var tab = new CountdownTab();
            tab.Controls.OfType<GroupBox>().First().Controls.OfType<TimeSpanUpDown>().Single().SetValue(new TimeSpan(0, 1, 5));
            tab.cbDoubleDigits.Checked = true;
            tab.cbRemoveZero.Checked = true;
            tab.btnStartDown.PerformClick();
            // With the zero hour removed and double digits on, 0:01:05 is written as 01:05.
            Assert.Equal("01:05", Output("chrono_down_output.txt"));

            tab.txtMinutes.Text = "90";
            tab.Controls.OfType<GroupBox>().Last().Controls.OfType<Button>().Single(b => b.Text == "Start").PerformClick();
            // 90 minutes are carried into hours, giving 01:30:00.
            Assert.Equal("01:30:00", Output("chrono_up_output.txt"));
        }

        [Fact]
        public void ClockUpOverADayRestartsFromTheShownTimeAndCountsTheDayOnce()
        {
            using var tab = new CountdownTab();
            var up = tab.Controls.OfType<GroupBox>().Last().Controls.OfType<Button>().ToList();
            void Click(string text) => up.Single(b => b.Text == text).PerformClick();
            tab.txtDays.Text = "01";
            tab.txtHours.Text = "02";
            // Start, Stop and Start again must restart from the shown time. One day and two hours
            // shows as 26:00:00, so the day is counted once and not added a second time.
            Click("Start");
            Click("Stop");
            Click("Start");
            Assert.Equal("26:00:00", Output("chrono_up_output.txt"));

            tab.cmbPreFormat.SelectedItem = "$d days $h:$m:$s";
            // Changing the format rewrites the file at once, splitting the 26 hours back into 01
            // days and 02 hours.
            Assert.Equal("01 days 02:00:00", Output("chrono_up_output.txt"));
        }
    }
}
