/*
 * Builds a tab with two independent one-second timers. Each shows its current text on screen and
 * overwrites a fixed file in the application folder on every update. The down timer takes its
 * start from a picker, counts to zero, formats each value with a $d/$h/$m/$s template in
 * FormatTimeSpan, and finally writes a finish message. The up timer starts from the four Done
 * boxes, adds a second per tick, and formats through FormatTimeSpanUp with either a preset or a
 * custom template. Each Start draws the first value at once and then starts its timer; each Stop
 * empties the file and the live box.
 */
using System;
using System.Windows.Forms;
using System.Drawing;
using System.IO;
using System.Text.RegularExpressions;
using System.Drawing.Drawing2D;

namespace TwitchBotPro 
{
    public class CountdownTab : UserControl
    {
        // Exposed controls
        public DateTimePicker dtpDownFrom;
        public TextBox txtOutputFormatDown;
        public TextBox txtMsgWhenDone;
        public TextBox txtLiveOutputDown;
        public TextBox txtFilePathDown;
        public TextBox txtFilePathUp;
        public CheckBox cbDoubleDigits;
        public CheckBox cbRemoveZero;
        public Button btnStartDown;
        public Button btnStopDown;
        public Button btnCopyFilePathDown;
        public Button btnResetFormatDown;
        public Button btnReset;
        public Button btnCopyFilePathUp;
        public MaskedTextBox txtDurationDown;
        public NumericUpDown numHours;
        public NumericUpDown numMinutes;
        public NumericUpDown numSeconds;
        public TextBox txtPreFormat;
        public TextBox txtCustomFormat;
        public TextBox txtLiveOutputUp;
        public TextBox txtDays;
        public TextBox txtMinutes;
        public TextBox txtHours;
        public TextBox txtSeconds;
        public CheckBox cbUseDays;
        public CheckBox cbUseCustomFormat;
        public Button btnStartUp;
        public Button btnStopUp;
        public ComboBox cmbPreFormat;

        // Countdown (down) fields
        private TimeSpan remainingTimeDown;
        private Timer countdownTimerDown;
        private string outputFilePathDown;

        // Up timer fields
        private TimeSpan elapsedTime;
        private Timer upTimer;
        private string upFilePath;

        // Load the refresh icon image from the images folder.
        private Image refreshIcon = Image.FromFile(imagePath);
        /// <summary>
        /// Static, so it is set before any instance initializer runs. refreshIcon reads it when
        /// each tab is constructed, so a missing images/refresh.jpg makes the constructor throw.
        /// </summary>
        private static string imagePath = Path.Combine(
            AppDomain.CurrentDomain.BaseDirectory, "images", "refresh.jpg");

        public CountdownTab()
        {
            InitializeComponents();
        }

        /// <summary>
        /// Builds the down group, then the up group, wiring each group's handlers. The timers are
        /// created last, and the handlers only reach them when a button is clicked.
        /// </summary>
        private void InitializeComponents()
        {
            this.Dock = DockStyle.Fill;

            // Chrono Down Group
            var grpDown = new GroupBox
            {
                Text = "Chrono Down",
                Location = new Point(10, 10),
                Size = new Size(780, 160)
            };
            var lblDownFrom = new Label { Text = "Down from:", Location = new Point(10, 25), AutoSize = true };
            // Kept as a local rather than a field, so only the Start handler, through its closure,
            // reads its value.
            var timeSpanPicker = new TimeSpanUpDown { Location = new Point(110, 20) };

            var lblOutputFormat = new Label { Text = "Output format:", Location = new Point(10, 55), AutoSize = true };
            txtOutputFormatDown = new TextBox { Location = new Point(110, 50), Width = 150, Text = "$h:$m:$s", TextAlign = HorizontalAlignment.Center };
            btnResetFormatDown = new Button { Location = new Point(270, 50), Size = new Size(25, 25), Image = refreshIcon };

            var lblLiveOutput = new Label { Text = "Live Output:", Location = new Point(10, 80), AutoSize = true };
            txtLiveOutputDown = new TextBox { Location = new Point(110, 75), Width = 150, ReadOnly = true, TextAlign = HorizontalAlignment.Center };

            var lblMsgWhenDone = new Label { Text = "Msg when done:", Location = new Point(10, 105), AutoSize = true };
            txtMsgWhenDone = new TextBox { Location = new Point(110, 100), Width = 260, Text = "Text bei 0", TextAlign = HorizontalAlignment.Center };

            txtFilePathDown = new TextBox { Location = new Point(400, 100), Width = 350, Text = "Datei Pfad", ReadOnly = true };
            btnCopyFilePathDown = new Button { Text = "Copy File Path", Location = new Point(400, 130), Width = 350 };

            cbDoubleDigits = new CheckBox { Text = "Use double digits", Location = new Point(400, 20), AutoSize = true };
            cbRemoveZero = new CheckBox { Text = "Remove timespan equal to zero", Location = new Point(400, 40), AutoSize = true };

            btnStartDown = new Button { Text = "Start", Location = new Point(110, 130), Width = 100 };
            btnStopDown = new Button { Text = "Stop", Location = new Point(210, 130), Width = 100, Enabled = false };
	
            grpDown.Controls.AddRange(new Control[] {
                lblDownFrom, dtpDownFrom,
                lblOutputFormat, txtOutputFormatDown, txtLiveOutputDown,
                lblMsgWhenDone, txtMsgWhenDone,
                cbDoubleDigits, cbRemoveZero, 
                btnStartDown, btnStopDown,    
				lblLiveOutput, txtFilePathDown, btnCopyFilePathDown, btnResetFormatDown, timeSpanPicker
            });
            this.Controls.Add(grpDown);

            // Event: Start Down
            btnStartDown.Click += (s, e) => {
                // A zero or negative pick returns before any state changes, leaving the buttons as
                // they were.
                remainingTimeDown = timeSpanPicker.Value; // Get value from TimeSpan picker
                if (remainingTimeDown.TotalSeconds <= 0) return;
                outputFilePathDown = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "chrono_down_output.txt");
                txtFilePathDown.Text = outputFilePathDown;
                btnStopDown.Enabled = true;
                btnStartDown.Enabled = false;
                // Drawing the output before starting the timer shows the start value at once
                // instead of one second later.
                UpdateCountdownOutput();
                countdownTimerDown.Start();
            };

            btnStopDown.Click += (s, e) => {
                countdownTimerDown.Stop();
                btnStartDown.Enabled = true;
                btnStopDown.Enabled = false;
                if (!string.IsNullOrEmpty(outputFilePathDown))
                    File.WriteAllText(outputFilePathDown, "");
                txtLiveOutputDown.Text = "";
            };

            btnCopyFilePathDown.Click += (s, e) => {
                if (!string.IsNullOrEmpty(outputFilePathDown))
                    Clipboard.SetText(outputFilePathDown);
            };
            btnResetFormatDown.Click += (s, e) =>
            {
                txtOutputFormatDown.Text = "$h:$m:$s";
            };

            // Chrono Up Group
            var grpUp = new GroupBox
            {
                Text = "Chrono Up",
                Location = new Point(10, 170),
                Size = new Size(780, 160)
            };
            var lblDone = new Label { Text = "Done:", Location = new Point(10, 25), AutoSize = true };
            txtDays = new TextBox { Location = new Point(110, 20), Width = 35, TextAlign = HorizontalAlignment.Center };
            var lblDay = new Label { Text = ":", Location = new Point(150, 23), AutoSize = true };
            txtHours = new TextBox { Location = new Point(160, 20), Width = 35, TextAlign = HorizontalAlignment.Center };
            var lblHour = new Label { Text = ":", Location = new Point(200, 23), AutoSize = true };
            txtMinutes = new TextBox { Location = new Point(210, 20), Width = 35, TextAlign = HorizontalAlignment.Center };
            var lblMinute = new Label { Text = ":", Location = new Point(250, 23), AutoSize = true };
            txtSeconds = new TextBox { Location = new Point(260, 20), Width = 35, TextAlign = HorizontalAlignment.Center };
            var btnUpReset = new Button { Text = "⟳", Font = new Font("Segoe UI", 12), Location = new Point(300, 20), Size = new Size(25, 25) };

            var lblPreFormat = new Label { Text = "Pre format:", Location = new Point(10, 55), AutoSize = true };
            cmbPreFormat = new ComboBox { Location = new Point(110, 50), Width = 220, DropDownStyle = ComboBoxStyle.DropDownList };
            // Pre-format options:
            cmbPreFormat.Items.AddRange(new object[]{ 
                "$h:$m:$s",
                "$hh $mm $ss",
                "$h hours $m minutes $s seconds",
                "$d day $h:$m:$s",
                "$d days $h:$m:$s",
                "$d days $h hours $m minutes $s seconds"
            });
            cmbPreFormat.SelectedIndex = 0;

            var lblCustomFormat = new Label { Text = "Custom format:", Location = new Point(10, 80), AutoSize = true };
            txtCustomFormat = new TextBox { Location = new Point(110, 75), Width = 200, Text = "$h:$m:$s", Enabled = false, TextAlign = HorizontalAlignment.Center };
            // Reset button with icon:
            var btnCustomReset = new Button { Location = new Point(315, 75), Size = new Size(25, 25), Image = refreshIcon };

            var lblUpLive = new Label { Text = "Live output:", Location = new Point(10, 110), AutoSize = true };
            txtLiveOutputUp = new TextBox { Location = new Point(110, 105), Width = 230, ReadOnly = true, TextAlign = HorizontalAlignment.Center };

            txtFilePathUp = new TextBox { Location = new Point(400, 100), Width = 350, Text = "Datei Pfad", ReadOnly = true };
            btnCopyFilePathUp = new Button { Text = "Copy File Path", Location = new Point(400, 130), Width = 350 };

            btnStartUp = new Button { Text = "Start", Location = new Point(110, 130), Width = 100 };
            btnStopUp = new Button { Text = "Stop", Location = new Point(210, 130), Width = 100, Enabled = false };

            cbUseDays = new CheckBox { Text = "Use days instead of total hours", Location = new Point(400, 20), AutoSize = true };
            cbUseCustomFormat = new CheckBox { Text = "Use custom format", Location = new Point(400, 40), AutoSize = true };
	
            grpUp.Controls.AddRange(new Control[] {
                lblDone, txtDays, lblDay, txtHours, lblHour, txtMinutes, lblMinute, txtSeconds, btnUpReset,
                lblPreFormat, cmbPreFormat,
                txtFilePathUp, btnCopyFilePathUp, lblCustomFormat, txtCustomFormat, btnCustomReset, lblUpLive, txtLiveOutputUp,
                btnStartUp, btnStopUp, cbUseDays, cbUseCustomFormat
            });
            this.Controls.Add(grpUp);

            // Start/Stop Up Timer
            btnStartUp.Click += (s, e) => {
                // A box that fails to parse counts as 0. The TimeSpan constructor carries
                // overflow, so hours "26" with days "0" becomes 1 day 2 hours.
                int.TryParse(txtDays.Text, out int d);
                int.TryParse(txtHours.Text, out int h);
                int.TryParse(txtMinutes.Text, out int m);
                int.TryParse(txtSeconds.Text, out int sec);
                elapsedTime = new TimeSpan(d, h, m, sec);
                upFilePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "chrono_up_output.txt");
                // The file path is set here, so before the first Start, UpdateUpOutput writes no
                // file.
                txtFilePathUp.Text = upFilePath;
                btnStartUp.Enabled = false;
                btnStopUp.Enabled = true;
                UpdateUpOutput();
                upTimer.Start();
            };

            btnStopUp.Click += (s, e) => {
                // The Done boxes keep the last shown time, and Start parses them again, so Stop
                // followed by Start continues from there.
                upTimer.Stop();
                btnStartUp.Enabled = true;
                btnStopUp.Enabled = false;
                if (!string.IsNullOrEmpty(upFilePath))
                    File.WriteAllText(upFilePath, "");
                txtLiveOutputUp.Text = "";
            };

            btnCopyFilePathUp.Click += (s, e) => {
                if (!string.IsNullOrEmpty(upFilePath))
                    Clipboard.SetText(upFilePath);
            };

            // Event: reset button clears the elapsed time and the Done fields (set to 00)
            btnUpReset.Click += (s, e) => {
                // If the timer is running it keeps going from zero. UpdateUpOutput rewrites the
                // boxes it just cleared, again as 00.
                elapsedTime = TimeSpan.Zero;
                ResetDoneFields();
                UpdateUpOutput();
            };

            cmbPreFormat.SelectedIndexChanged += (s, e) => {
                // With a custom format on, the preset is only copied into the custom box, and the
                // output picks it up on the next tick or update.
                if (!cbUseCustomFormat.Checked)
                    UpdateUpOutput();
                // also update custom format textbox to match pre-format selection
                txtCustomFormat.Text = cmbPreFormat.SelectedItem?.ToString();
            };
            cbUseCustomFormat.CheckedChanged += (s, e) => {
                txtCustomFormat.Enabled = cbUseCustomFormat.Checked;
                UpdateUpOutput();
            };
            btnCustomReset.Click += (s, e) => txtCustomFormat.Text = "$h:$m:$s";

            // Initialize timers
            countdownTimerDown = new Timer { Interval = 1000 };
            // These are Windows Forms timers, so Tick runs on the UI thread and may touch controls
            // directly. Time is counted in ticks, not read from the clock.
            countdownTimerDown.Tick += CountdownTimerDown_Tick;
            upTimer = new Timer { Interval = 1000 };
            upTimer.Tick += UpTimer_Tick;
        }

        /// <summary>
        /// Zero is itself shown for one tick before the message replaces it. A 3-second start shows
        /// 3, then 2, 1 and 0, and the fourth tick writes the message.
        /// </summary>
        private void CountdownTimerDown_Tick(object sender, EventArgs e)
        {
            if (remainingTimeDown.TotalSeconds <= 0)
            {
                countdownTimerDown.Stop();
                File.WriteAllText(outputFilePathDown, txtMsgWhenDone.Text);
                txtLiveOutputDown.Text = txtMsgWhenDone.Text;
                btnStartDown.Enabled = true;
                btnStopDown.Enabled = false;
                return;
            }
            remainingTimeDown = remainingTimeDown.Add(TimeSpan.FromSeconds(-1));
            UpdateCountdownOutput();
        }

        private void UpdateCountdownOutput()
        {
            // The file is overwritten with the same text as the live box each second.
            string text = FormatTimeSpan(remainingTimeDown, txtOutputFormatDown.Text);
            File.WriteAllText(outputFilePathDown, text);
            txtLiveOutputDown.Text = text;
        }

        /// <summary>
        /// Uses TimeSpan components, so hours run 0–23 and a format without $d drops whole days.
        /// For example, 1 day 2:03:04 with "$h:$m:$s" gives "2:3:4".
        /// </summary>
        private string FormatTimeSpan(TimeSpan time, string format)
        {
            bool dbl    = cbDoubleDigits.Checked;
            bool remZero= cbRemoveZero.Checked;
            string d    = dbl ? time.Days.ToString("00")    : time.Days.ToString();
            string h    = dbl ? time.Hours.ToString("00")   : time.Hours.ToString();
            string m    = dbl ? time.Minutes.ToString("00"): time.Minutes.ToString();
            string s    = dbl ? time.Seconds.ToString("00"): time.Seconds.ToString();

            // Only leading zero units are removed, and seconds never are. For 0 h 5 m 7 s,
            // "$h:$m:$s" becomes ":$m:$s", which gives ":5:7" and then "5:7" after the trim, or
            // "05:07" with double digits.
            if (remZero)
            {
                if (time.Days == 0) format = format.Replace("$d", "");
                if (time.Days == 0 && time.Hours == 0) format = format.Replace("$h", "");
                if (time.Days == 0 && time.Hours == 0 && time.Minutes == 0) format = format.Replace("$m", "");
            }
            // $d goes first, so the removal above has already cleared the tokens of zero units.
            format = format.Replace("$d", d)
                           .Replace("$h", h)
                           .Replace("$m", m)
                           .Replace("$s", s);
            
            // Clean up leading/trailing junk
            format = Regex.Replace(format, @"([: ]{2,})", ":");
            // Runs of two or more colons or spaces collapse to one colon, and then stray
            // separators at either end go.
            format = format.Trim(':', ' ');
            return format;
        }

        private void ResetDoneFields()
        {
            txtDays.Text = "00";
            txtHours.Text = "00";
            txtMinutes.Text = "00";
            txtSeconds.Text = "00";
        }
        private void UpTimer_Tick(object sender, EventArgs e)
        {
            // Each tick adds exactly one second, whatever time has really passed.
            elapsedTime = elapsedTime.Add(TimeSpan.FromSeconds(1));
            UpdateUpOutput();
        }

        private void UpdateUpOutput()
        {
            // Without days, hours are total hours and days stay 0, so 1 day 2 hours shows as
            // 00:26. With days, hours are 0–23.
            int days = cbUseDays.Checked ? elapsedTime.Days : 0;
            int hours = cbUseDays.Checked ? elapsedTime.Hours : (int)elapsedTime.TotalHours;
            int minutes = elapsedTime.Minutes;
            int seconds = elapsedTime.Seconds;

            txtDays.Text = days.ToString("00");
            txtHours.Text = hours.ToString("00");
            txtMinutes.Text = minutes.ToString("00");
            txtSeconds.Text = seconds.ToString("00");

            // A blank custom format, or no preset selection, falls back to "$h:$m:$s".
            string format = cbUseCustomFormat.Checked ? txtCustomFormat.Text : cmbPreFormat.SelectedItem?.ToString();
            if (string.IsNullOrWhiteSpace(format)) format = "$h:$m:$s";
            string result = FormatTimeSpanUp(elapsedTime, format);
            txtLiveOutputUp.Text = result;
            // Skipped until Start has set the path, so resets or format changes made earlier
            // update only the screen.
            if (!string.IsNullOrWhiteSpace(upFilePath))
                File.WriteAllText(upFilePath, result);
        }

        /// <summary>
        /// Always two digits, whatever the double-digit checkbox says. That checkbox only affects
        /// the countdown. $h counts total hours unless the format shows $d; $hh is always 0–23.
        /// Each two-letter token goes before its single-letter prefix, which would take it.
        /// </summary>
        private string FormatTimeSpanUp(TimeSpan time, string format)
        {
            // For 1 day 2:03:04, "$d days $h:$m:$s" gives "01 days 02:03:04", "$h:$m:$s" gives
            // "26:03:04", and "$hh $mm $ss" gives "02 03 04". The $d test looks at the format as
            // passed in.
            return format.Replace("$d", time.Days.ToString("00"))
                         .Replace("$hh", time.Hours.ToString("00"))
                         .Replace("$h", (format.Contains("$d") ? time.Hours : (int)time.TotalHours).ToString("00"))
                         .Replace("$mm", time.Minutes.ToString("00"))
                         .Replace("$m", time.Minutes.ToString("00"))
                         .Replace("$ss", time.Seconds.ToString("00"))
                         .Replace("$s", time.Seconds.ToString("00"));
        }
    }
}
