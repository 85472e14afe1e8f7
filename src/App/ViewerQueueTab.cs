/*
 * Runs a viewer play queue held in memory as a list of ViewerEntry, ordered by each viewer's
 * games-played count. Buttons and the chat methods AddViewerFromChat and RemoveViewerFromChat
 * change the list, and each change ends in UpdateGrid. UpdateGrid sorts the list stably by games
 * played, rebuilds the grid from it and stores the sorted copy back, so after each update index 0
 * is the viewer with the fewest games. The enabled switch is read from and saved to the config,
 * while the queue itself is written out only by the manual CSV export.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using System.IO;
using Shared;
using System.Drawing;

namespace App
{
    /// <summary>
    /// One queued viewer; GamesPlayed decides its position, since the queue is sorted on it.
    /// </summary>
    public class ViewerEntry
    {
        public string Username { get; set; }
        public int GamesPlayed { get; set; }
    }

    public class ViewerQueueTab : UserControl
    {
        private DataGridView dgvQueue;
        private Button btnNext, btnRemove, btnReset, btnAddViewer, btnExport, btnResetGamesPlayed, btnGetViewer;
        private Label lblCurrentViewer, lblQueueCount, lblQueueInstructions;
        private CheckBox chkQueueEnabled;
        AppConfig config;
        /// <summary>
        /// Public so other code can read it; set from the saved config in the constructor.
        /// </summary>
        public bool QueueEnabled = false;
        /// <summary>
        /// Replaced by a sorted copy on each UpdateGrid, so a reference to the old list object goes
        /// stale.
        /// </summary>
        private List<ViewerEntry> viewerQueue = new();

        public ViewerQueueTab()
        {
            // Loaded before InitializeUI, which reads config.QueueEnabled for the checkbox.
            config = Core.ConfigManager.Load();
            QueueEnabled = config.QueueEnabled;
            InitializeUI();
        }

        private void InitializeUI()
        {
            this.Dock = DockStyle.Fill;

            dgvQueue = new DataGridView
            {
                Location = new System.Drawing.Point(10, 10),
                Size = new System.Drawing.Size(580, 300),
                ReadOnly = true,
                AllowUserToAddRows = false,
                AllowUserToDeleteRows = false,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill
            };
            chkQueueEnabled = new CheckBox
            {
                Text = "Queue aktiviert",
                Location = new System.Drawing.Point(600, 250),
                AutoSize = true,
                Checked = false
            };
            // Set before the handler is attached, so startup does not flip QueueEnabled or save
            // the config.
            chkQueueEnabled.Checked = config.QueueEnabled;
            chkQueueEnabled.CheckedChanged += ChkQueueEnabled_CheckedChanged;

            // The column names matter: BtnRemove_Click reads the Username cell by name, and
            // AddViewerFromChat reads the same column as Cells[0].
            dgvQueue.Columns.Add("Username", "Viewer");
            dgvQueue.Columns.Add("GamesPlayed", "Games Played");


            btnNext = new Button { Text = "Add Game", Location = new System.Drawing.Point(600, 10), Width = 150 };
            btnRemove = new Button { Text = "Remove Selected", Location = new System.Drawing.Point(600, 50), Width = 150 };
            btnReset = new Button { Text = "Reset Queue", Location = new System.Drawing.Point(600, 90), Width = 150 };
            btnAddViewer = new Button { Text = "Add Viewer", Location = new System.Drawing.Point(600, 130), Width = 150 };
            btnExport = new Button { Text = "Export Queue", Location = new System.Drawing.Point(600, 170), Width = 150 };
            btnResetGamesPlayed = new Button { Text = "Reset Games Played", Location = new System.Drawing.Point(600, 210), Width = 150 };
            btnGetViewer = new Button { Text = "Get next Viewer", Location = new System.Drawing.Point(600, 290), Width = 150 };

            lblCurrentViewer = new Label { Text = "Current: -", Location = new System.Drawing.Point(10, 320), AutoSize = true };
            lblQueueCount = new Label { Text = "In Queue: 0", Location = new System.Drawing.Point(200, 320), AutoSize = true };

            btnNext.Click += BtnNext_Click;
            btnRemove.Click += BtnRemove_Click;
            btnReset.Click += BtnReset_Click;
            btnAddViewer.Click += BtnAddViewer_Click;
            btnExport.Click += BtnExport_Click;
            btnResetGamesPlayed.Click += BtnResetGamesPlayed_Click;
            btnGetViewer.Click += BtnGetViewer_Click;

            this.Controls.Add(btnGetViewer);
            Controls.Add(dgvQueue);
            Controls.Add(btnNext); Controls.Add(btnRemove);
            Controls.Add(btnReset); Controls.Add(btnAddViewer);
            Controls.Add(btnExport); Controls.Add(btnResetGamesPlayed);
            Controls.Add(lblCurrentViewer); Controls.Add(lblQueueCount);
            Controls.Add(chkQueueEnabled);
            this.lblQueueInstructions = new Label
            {
                Text = "Schreibe !in oder !out im Chat, um dich in die Queue ein- oder auszutragen.",
                Location = new System.Drawing.Point(10, 350),
                Size = new System.Drawing.Size(740, 30),
                AutoSize = false
            };
            this.Controls.Add(lblQueueInstructions);
        }

        private void BtnNext_Click(object sender, EventArgs e)
        {
            if (viewerQueue.Count == 0) return;

            // Takes the head, counts a game for it and moves it to the end. UpdateGrid then
            // re-sorts, and because OrderBy is stable the viewer stays behind others with the same
            // count: A0, B0, C1 becomes B0, C1, A1.
            var current = viewerQueue[0];
            current.GamesPlayed += 1;

            viewerQueue.RemoveAt(0);
            viewerQueue.Add(current);

            UpdateGrid();
            lblCurrentViewer.Text = $"Current: {current.Username}";
        }

        private void BtnRemove_Click(object sender, EventArgs e)
        {
            if (dgvQueue.SelectedRows.Count == 0) return;

            // Removes every entry whose name equals the selected row's, compared case-sensitively.
            string username = dgvQueue.SelectedRows[0].Cells["Username"].Value.ToString();
            viewerQueue.RemoveAll(v => v.Username == username);
            UpdateGrid();
        }

        private void BtnReset_Click(object sender, EventArgs e)
        {
            var confirm = MessageBox.Show("Really clear the entire queue?", "Confirm", MessageBoxButtons.YesNo);
            if (confirm == DialogResult.Yes)
            {
                viewerQueue.Clear();
                UpdateGrid();
            }
        }

        private void BtnAddViewer_Click(object sender, EventArgs e)
        {
            string input = Microsoft.VisualBasic.Interaction.InputBox("Viewer name:", "Add Viewer");
            // InputBox returns an empty string on cancel, which the whitespace check rejects. The
            // duplicate check ignores case.
            if (!string.IsNullOrWhiteSpace(input) && !viewerQueue.Any(v => v.Username.Equals(input, StringComparison.OrdinalIgnoreCase)))
            {
                viewerQueue.Add(new ViewerEntry { Username = input, GamesPlayed = 0 });
                UpdateGrid();
            }
        }

        private void BtnExport_Click(object sender, EventArgs e)
        {
            var lines = viewerQueue.Select(v => $"{v.Username},{v.GamesPlayed}").ToList();
            // Writes name,count lines with no header to a relative path, so the file lands in the
            // current working directory and replaces any earlier export.
            File.WriteAllLines("viewer_queue_export.csv", lines);
            MessageBox.Show("Exported to viewer_queue_export.csv");
        }

        private void BtnResetGamesPlayed_Click(object sender, EventArgs e)
        {
            // Every count goes to 0, and the stable sort in UpdateGrid keeps the present order.
            foreach (var viewer in viewerQueue)
            {
                viewer.GamesPlayed = 0;
            }
            UpdateGrid();
        }

        public void AddViewerFromChat(string username)
        {
            // Chat callers may be on another thread, so the call is re-run on the UI thread before
            // it touches the list or the grid.
            if (InvokeRequired)
            {
                Invoke(new Action(() => AddViewerFromChat(username)));
                return;
            }
            // Duplicates are checked against the grid's first column with an exact, case-sensitive
            // comparison, unlike the case-insensitive check of the manual add.
            if (dgvQueue.Rows.Cast<DataGridViewRow>().Any(r => r.Cells[0].Value?.ToString() == username))
                return;

            var entry = new ViewerEntry { Username = username, GamesPlayed = 0 };
            viewerQueue.Add(entry);
            UpdateGrid();
        }



        public void RemoveViewerFromChat(string username)
        {
            if (InvokeRequired)
            {
                Invoke(new Action(() => RemoveViewerFromChat(username)));
                return;
            }
            // Matching here ignores case, so Alice and alice are both removed.
            viewerQueue.RemoveAll(v => v.Username.Equals(username, StringComparison.OrdinalIgnoreCase));
            UpdateGrid();
        }

        private void UpdateGrid()
        {
            dgvQueue.Rows.Clear();
            // OrderBy is stable, so viewers with equal counts keep their relative order.
            var sorted = viewerQueue.OrderBy(v => v.GamesPlayed).ToList();

            foreach (var v in sorted)
            {
                int rowIndex = dgvQueue.Rows.Add(v.Username, v.GamesPlayed);

                // Wenn der Eintrag der nächste ist, färbe ihn grün
                if (rowIndex == 0)
                {
                    dgvQueue.Rows[rowIndex].DefaultCellStyle.BackColor = System.Drawing.Color.LightGreen;
                }
            }

            // Storing the sorted copy makes viewerQueue[0] the same viewer as the green top row,
            // which BtnNext_Click takes next.
            viewerQueue = sorted;
            lblQueueCount.Text = $"In Queue: {viewerQueue.Count}";
        }
        private void BtnGetViewer_Click(object sender, EventArgs e)
        {
            if (viewerQueue.Count == 0)
            {
                MessageBox.Show("Die Queue ist leer.", "Info");
                return;
            }

            // Finde den Viewer mit den wenigsten Games Played
            // Wenn gleicher Wert, wähle den nächsten in der Liste
            var viewer = viewerQueue.OrderBy(v => v.GamesPlayed).First();
            // Counted before the message, so the message subtracts 1 to show the count the viewer
            // had when chosen.
            viewer.GamesPlayed++;
            MessageBox.Show($"Viewer: {viewer.Username}\nGames Played: {viewer.GamesPlayed - 1}", "Aktueller Viewer");
            // Sortiere die Queue neu (wird in UpdateGrid gemacht)
            UpdateGrid();
            lblCurrentViewer.Text = "Current: " + viewer.Username; // Update the current viewer label


        }

        // Eventhandler
        private void ChkQueueEnabled_CheckedChanged(object sender, EventArgs e)
        {
            // Flips the field instead of reading Checked. The constructor sets both from
            // config.QueueEnabled and each change flips both, so they stay equal.
            this.QueueEnabled = !this.QueueEnabled;
            config = Core.ConfigManager.Load();
            config.QueueEnabled = chkQueueEnabled.Checked;
            Core.ConfigManager.Save(config);

        }
    }
}
