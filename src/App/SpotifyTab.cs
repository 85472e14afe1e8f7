/*
 * Builds the Spotify settings tab: login and token refresh, the song-request switch and its
 * minimum user level, optional saving of requested songs to a chosen playlist, and a grid bound
 * directly to SpotifyHandler.SpotifyQueue. InitializeUI creates every control and handler, and the
 * constructor calls it once. Each settings handler reloads the config, changes one field and saves
 * it, so currentConfig is refreshed on every change. A timer started during setup updates queue
 * statuses every five seconds and then redraws the grid.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Core;
using Shared;

namespace App
{
    
    

     public class SpotifyTab : UserControl
    {
         private Button btnToken;
        private Label lblConnected;
        private CheckBox chkEnableSr;
        /// <summary>
        /// Static so other code can read the request switch without a reference to this tab. It
        /// takes the saved config value when the checkbox is set up, and the box's value on a
        /// change.
        /// </summary>
        public static bool SrEnabled { get; private set; } = true;
        private bool isSpotifyConnected = false;

/// <summary>
/// Loaded when the tab is created. The handlers below reload it before each save, so a setting
/// written elsewhere since then is not overwritten with a stale value.
/// </summary>
private AppConfig currentConfig = Core.ConfigManager.Load();

        public SpotifyTab()
        {
            InitializeUI();
        }

        private void InitializeUI()
        {
            this.Dock = DockStyle.Fill;

            
            btnToken = new Button
            {
                Text = "🔑 Spotify Login",
                Left = 10,
                Top = 10,
                Width = 150
            };
            // Works as a login while SpotifyHandler reports no connection, and as a token refresh
            // once it does. The login call gets a local callback address along with the client id
            // and secret.
            btnToken.Click += async (s, e) =>
            {
                if (!SpotifyHandler.IsConnected)
                {
                    bool success = await SpotifyHandler.AuthenticateAsync(currentConfig.SpotifyClientId, currentConfig.SpotifyClientSecret, "http://127.0.0.1:5000/callback/");
                    if (success)
                    {
                        btnToken.Text = "Refresh OAuth Token";
                        lblConnected.Text = "✔ Spotify verbunden";
                        lblConnected.ForeColor = System.Drawing.Color.Green;
                    }
                    else
                    {
                        MessageBox.Show("❌ Spotify Login fehlgeschlagen!", "Fehler", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }
                }
                else
                {
                    var success = await SpotifyHandler.RefreshAccessTokenAsync(currentConfig.SpotifyClientId, currentConfig.SpotifyClientSecret);
                    if (success)
                        MessageBox.Show("🔁 Token erfolgreich erneuert.");
                    else
                        MessageBox.Show("❌ Token konnte nicht erneuert werden.");
                }
            };
            lblConnected = new Label
            {
                Text = "❌ Nicht verbunden",
                Left = 10,
                Top = 40,
                Width = 200,
                ForeColor = System.Drawing.Color.DarkRed,
                Font = new Font("Segoe UI", 10, FontStyle.Bold)
            };

            chkEnableSr = new CheckBox
            {
                Text = "!sr erlauben",
                Left = 170,
                Top = 12
            };
            // The chained assignment gives both the checkbox and the static switch the saved
            // value. It runs before the CheckedChanged handler is attached, so setting the value
            // at startup does not write the config back.
            chkEnableSr.Checked = SrEnabled = currentConfig.SrEnabled;

            chkEnableSr.CheckedChanged += (s, e) =>
            {
               SrEnabled = chkEnableSr.Checked;
                currentConfig = Core.ConfigManager.Load();
                currentConfig.SrEnabled = chkEnableSr.Checked;
                Core.ConfigManager.Save(currentConfig);
            };
            // Stays disabled until the save-to-playlist box is ticked, and that box's handler also
            // fills it.
            ComboBox cmbPlaylist = new ComboBox
            {
                Left = 500,
                Top = 38,
                Width = 200,
                DropDownStyle = ComboBoxStyle.DropDownList,
                Enabled = false
            };
            cmbPlaylist.SelectedIndexChanged += (s, e) =>
            {
                // Only a PlaylistItem selection is saved, so a null selection leaves the config
                // unchanged.
                if (cmbPlaylist.SelectedItem is Core.SpotifyHandler.PlaylistItem selectedPlaylist)
                {
                    currentConfig = Core.ConfigManager.Load();
                    currentConfig.LetzteSpotifyPlaylistId = selectedPlaylist.Id;
                    Core.ConfigManager.Save(currentConfig);
                }
            }; 
             CheckBox chkSaveInPlaylist = new CheckBox
        {
            Text = "Requeste Songs in Playlist speichern:",
            Left = 250, Top = 40, Width = 250
        };
        // Playlists are fetched only when the box is ticked. The remembered playlist is selected
        // again, else the first one; selecting raises SelectedIndexChanged, which saves that
        // playlist id before SaveToPlaylist itself is saved below.
        chkSaveInPlaylist.CheckedChanged += async (s, e) =>
        {
            cmbPlaylist.Enabled = chkSaveInPlaylist.Checked;
            if (chkSaveInPlaylist.Checked)
            {
                var playlists = await Core.SpotifyHandler.GetUserPlaylistsAsync();
                cmbPlaylist.Items.Clear();
                foreach (var pl in playlists)
                    cmbPlaylist.Items.Add(pl);
                if (cmbPlaylist.Items.Count > 0)
                    cmbPlaylist.SelectedIndex = Math.Max(0, playlists.FindIndex(pl => pl.Id == currentConfig.LetzteSpotifyPlaylistId));
            }
            currentConfig = Core.ConfigManager.Load();
            currentConfig.SaveToPlaylist = chkSaveInPlaylist.Checked;
            Core.ConfigManager.Save(currentConfig);
        };
        chkSaveInPlaylist.CheckedChanged += (s, e) =>
        {
            cmbPlaylist.Enabled = chkSaveInPlaylist.Checked;
        };
             Label lblAccess = new Label
            {
                Text = "Zugriff auf !sr:",
                Left = 510, Top = 15, Width = 90
            };

            ComboBox cmbAccess = new ComboBox
            {
                Left = 600, Top = 10, Width = 100,
                DropDownStyle = ComboBoxStyle.DropDownList
            };
            cmbAccess.Items.AddRange(new[] { "Everyone", "Follower", "Subscriber","VIP", "Moderator","Streamer" });
            // Falls back to Everyone when no level has been saved yet.
            cmbAccess.SelectedItem = currentConfig.SrMinUserlevel ?? "Everyone";
            // Attached after the initial selection, so only a user's change is saved.
            cmbAccess.SelectedValueChanged += (s, e) => {
                currentConfig = Core.ConfigManager.Load();
                currentConfig.SrMinUserlevel = cmbAccess.SelectedItem.ToString(); Core.ConfigManager.Save(currentConfig); };
 
            DataGridView grid = new DataGridView
            {
                Left = 10,
                Top = 70,
                Width = 760,
                Height = 300,
                 AllowUserToAddRows = false,
                AllowUserToDeleteRows = false,
                ReadOnly = true,
                ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing
            };
               // Bound straight to the shared queue, and the delete handler uses the clicked row
               // index as an index into that queue.
               grid.DataSource = Core.SpotifyHandler.SpotifyQueue;


DataGridViewButtonColumn reAddColumn = new DataGridViewButtonColumn
{
    HeaderText = "Wiederholen",
    Name = "ReAddButton",
    Text = "🔁 Nochmal",
    UseColumnTextForButtonValue = true,
    Width = 90
};
grid.Columns.Add(reAddColumn);
DataGridViewButtonColumn deleteColumn = new DataGridViewButtonColumn
{
    Name = "Delete",
    HeaderText = "Aktion",
    Text = "🗑 Löschen",
    UseColumnTextForButtonValue = true
};
// Inserted at position 0 so the delete buttons form the first column.
grid.Columns.Insert(0, deleteColumn);
grid.CellContentClick += async (s, e) =>
{
    // Columns are matched by Name, not by position. The header row has RowIndex -1, which the >= 0
    // test skips.
    if (grid.Columns[e.ColumnIndex].Name == "Delete" && e.RowIndex >= 0)
    {
        var item = Core.SpotifyHandler.SpotifyQueue[e.RowIndex];
        // Removes through the queue itself rather than the grid. The item is read first so the
        // requester's name can go into the message.
        Core.SpotifyHandler.SpotifyQueue.RemoveAt(e.RowIndex);
        MessageBox.Show($"❌ Song von {item.Username} wurde entfernt.");
    }
     if (grid.Columns[e.ColumnIndex].Name == "ReAddButton" && e.RowIndex >= 0)
    {
        // Re-requests the same link under the original requester's name. A row without a
        // SpotifyQueueItem is ignored.
        var item = grid.Rows[e.RowIndex].DataBoundItem as SpotifyQueueItem;
          if (item != null)
            await Core.SpotifyHandler.AddTrackByUrlAsync(item.SpotifyLink, item.Username,currentConfig.SpotifyClientId,currentConfig.SpotifyClientSecret);
        
    }
};

Button btnExcludeUser = new Button
{
    Text = "🚫 User von !sr ausschließen",
    Left = 10, Top = 380, Width = 200,
    Enabled = false
};

// Keeps the exclude button's label in step with the selected requester's block state. With no row
// selected the button is disabled.
grid.SelectionChanged += (s, e) =>
{
    if (grid.SelectedRows.Count > 0)
    {
        if (grid.SelectedRows[0].DataBoundItem is SpotifyQueueItem item)
        {
            bool isBlocked = Core.SpotifyHandler.IsUserBlocked(item.Username);
            btnExcludeUser.Text = isBlocked ? "✅ User wieder freischalten" : "🚫 User von !sr ausschließen";
            btnExcludeUser.Enabled = true;
        }
    }
    else
    {
        btnExcludeUser.Enabled = false;
    }
};

btnExcludeUser.Click += (s, e) =>
{
    if (grid.SelectedRows.Count > 0 && grid.SelectedRows[0].DataBoundItem is SpotifyQueueItem item)
    {
        // Toggles the block, then asks for the new state instead of assuming it. That state is
        // announced in chat through the handler's chat client and channel.
        Core.SpotifyHandler.ToggleUserBlock(item.Username);
        bool isBlocked = Core.SpotifyHandler.IsUserBlocked(item.Username);
        btnExcludeUser.Text = isBlocked ? "✅ User wieder freischalten" : "🚫 User von !sr ausschließen";
        string msg = isBlocked
            ? $"@{item.Username} ❌ Du bist vom Songrequest ausgeschlossen."
            : $"@{item.Username} ✅ Du darfst wieder Songs requesten.";
        Core.SpotifyHandler.chatClient.SendChatMessage(Core.SpotifyHandler.channel, msg);
    }
};




System.Windows.Forms.Timer queueUpdater = new System.Windows.Forms.Timer { Interval = 5000 }; // alle 5 Sekunden
// A Windows Forms timer raises Tick on the UI thread. The grid is redrawn only after the status
// update has finished, so the new statuses appear on that repaint.
queueUpdater.Tick += async (s, e) =>
{
     await Core.SpotifyHandler.UpdateQueueStatusesAsync();
                grid.Invoke(new MethodInvoker(() => grid.Refresh()));
};
queueUpdater.Start();




Button btnCleanPlayed = new Button
{
    Text = "🗑 Abgespielte löschen",
    Left = 550, Top = 380, Width = 200
};
btnCleanPlayed.Click += (s, e) =>
{
    // Pairs each played item with its queue index in ascending order. Matching uses the exact
    // status text Abgespielt.
    var played = Core.SpotifyHandler.SpotifyQueue
    .Select((item, index) => new { Item = item, Index = index })
    .Where(x => x.Item.Status == "Abgespielt")
    .ToList();
    if (played.Count == 0)
    {
        MessageBox.Show("Keine abgespielten Songs vorhanden.", "Info", MessageBoxButtons.OK, MessageBoxIcon.Information);
        return;
    }
    var lastPlayed = played.Last();
    // Starting at Count - 2 keeps the last played song. Walking backwards means removing one index
    // never shifts the indexes still to be removed: played items at 1, 4 and 6 remove 4, then 1,
    // and keep 6.
    for (int i = played.Count - 2; i >= 0; i--)
    {
        Core.SpotifyHandler.SpotifyQueue.RemoveAt(played[i].Index);
    }
    MessageBox.Show("🧹 Abgespielte Songs wurden gelöscht (der letzte bleibt erhalten).");
};

            
            Button btnSpotifyOverlay = new Button
            {
                Text = "Spotify Overlay",
                Left = 350,
                Top = 10,
                Width = 150
            };
            btnSpotifyOverlay.Click += (s, e) =>
            {
                // A clipboard failure is ignored so the setup instructions are still shown.
                try { System.Windows.Forms.Clipboard.SetText("http://localhost:7070/overlay"); } catch { }
                System.Windows.Forms.MessageBox.Show(
                    "Spotify Overlay in OBS einbinden:\n\n" +
                    "1) Quelle → Browser\n2) URL: http://localhost:7070/overlay (Bereits kopiert)\n3) Breite: 600, Höhe: 100\n\nDanach kannst du die Quelle beliebig größer/kleiner ziehen.\n\nHinweis: Der Bot muss laufen, damit das Overlay erreichbar ist.",
                    "Spotify Overlay", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information);
            };

            Controls.AddRange(new Control[] { btnToken,lblConnected,  chkEnableSr, chkSaveInPlaylist, cmbPlaylist, lblAccess, cmbAccess, grid,btnCleanPlayed,btnExcludeUser,btnSpotifyOverlay });
        }

        /// <summary>
        /// Lets code outside this tab refresh the login controls after the connection state
        /// changes. The connected branch uses the same texts as a successful login in the button
        /// handler.
        /// </summary>
        public void UpdateSpotifyStatusUI()
        {
            if (SpotifyHandler.IsConnected)
            {
                btnToken.Text = "Refresh OAuth Token";
                lblConnected.Text = "✔ Spotify verbunden";
                lblConnected.ForeColor = System.Drawing.Color.Green;
            }
            else
            {
                btnToken.Text = "Spotify Login";
                btnToken.ForeColor = System.Drawing.Color.Black;
                lblConnected.Text = "❌ Spotify nicht verbunden";
                lblConnected.ForeColor = System.Drawing.Color.DarkRed;
            }
        }
        
    }
   
}
