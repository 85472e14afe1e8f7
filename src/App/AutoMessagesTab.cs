/*
 * Edits a list of timed chat messages in a grid, stores them in automessages.json in the working
 * directory, and posts each active one to a chat channel once its period in minutes has passed.
 * The list, timer, client and channel are static, so all instances share them, and Init must
 * supply a client before anything is posted. A one-minute timer checks the list on a worker thread
 * and sends the messages that are due. It then marshals each new send time into the grid and
 * writes the whole grid back to the file. Both save paths rebuild the list from the grid rows, so
 * the grid is where edits live.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Threading.Tasks;
using System.Timers;
using System.Windows.Forms;
using Core;

namespace App
{
    public class AutoMessagesTab : UserControl
    {
        
        private DataGridView dgvMessages;
        private Button btnAdd;
        private Button btnDelete;
        private Button btnSave;

        /// <summary>
        /// Rebuilt from the grid by each save, so the timer sees the grid as of the last save or
        /// tick.
        /// </summary>
        private static List<AutoMessage> messages = new();
        /// <summary>
        /// Elapsed is raised on a thread-pool thread, which is why grid updates below go through
        /// Invoke.
        /// </summary>
        private static System.Timers.Timer timer;
        private static DateTime lastRun = DateTime.MinValue;

        /// <summary>
        /// Null until Init runs; while null, due messages are not posted, but their send time still
        /// advances.
        /// </summary>
        private static TwitchChatClient? chatClient;
        private static string? channel;
        public AutoMessagesTab(ConfigTab configTab)
        {
            InitializeUI();
            // Each new tab starts its own timer and replaces the static reference.
            StartTimer();
        }

        public static void Init(TwitchChatClient client, string targetChannel)
        {
            chatClient = client;
            channel = targetChannel;
        }

        private void InitializeUI()
        {
            this.Dock = DockStyle.Fill;

            dgvMessages = new DataGridView
            {
                Top = 10,
                Left = 10,
                Width = 700,
                Height = 300,
                AllowUserToAddRows = false,
                AllowUserToDeleteRows = false,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill
            };

            dgvMessages.Columns.Add("Name", "Name");
            dgvMessages.Columns.Add("Message", "Message");
            dgvMessages.Columns.Add("TimePeriod", "Alle X Minuten");
            dgvMessages.Columns.Add("LastSent", "Letzte Sendezeit");
            dgvMessages.Columns.Add(new DataGridViewCheckBoxColumn { Name = "Active", HeaderText = "Aktiv?" });

            btnAdd = new Button { Text = "Hinzufügen", Top = 320, Left = 10, Width = 100 };
            btnDelete = new Button { Text = "Löschen", Top = 320, Left = 120, Width = 100 };
            btnSave = new Button { Text = "Speichern", Top = 320, Left = 230, Width = 100 };

            // A new row is active, has a ten-minute period and an empty send time, which a save
            // reads as never sent, so it goes out on the next tick.
            btnAdd.Click += (s, e) => dgvMessages.Rows.Add(new object[] { "", "", 10, "", true });
            // Removes rows only from the grid; the file keeps them until a save or the next timer
            // tick writes the grid back.
            btnDelete.Click += (s, e) =>
            {
                foreach (DataGridViewRow row in dgvMessages.SelectedRows)
                {
                    if (!row.IsNewRow)
                        dgvMessages.Rows.Remove(row);
                }
            };
            btnSave.Click += (s, e) => Save();

            Controls.Add(dgvMessages);
            Controls.Add(btnAdd);
            Controls.Add(btnDelete);
            Controls.Add(btnSave);

            LoadMessages();
        }

        private void LoadMessages()
        {
            if (File.Exists("automessages.json"))
            {
                messages = JsonSerializer.Deserialize<List<AutoMessage>>(File.ReadAllText("automessages.json")) ?? new();
                // The grid holds the stored time with its date, since Save reads it back from there.
                foreach (var msg in messages)
                    dgvMessages.Rows.Add(msg.Name, msg.Message, msg.TimePeriod, msg.LastSent == DateTime.MinValue ? "" : msg.LastSent.ToString("G"), msg.Active);
            }
        }

        /// <summary>
        /// Rebuilds the shared list from the grid and writes it to the file. A period that is not
        /// an integer becomes 10, and an unset check box means inactive. A send time that does not
        /// parse becomes DateTime.MinValue. Times are read in the current culture, the same culture
        /// the "G" format writes them in.
        /// </summary>
        private void Save()
        {
            messages.Clear();
            foreach (DataGridViewRow row in dgvMessages.Rows)
            {
                if (row.IsNewRow) continue;
                messages.Add(new AutoMessage
                {
                    Name = row.Cells["Name"].Value?.ToString() ?? "",
                    Message = row.Cells["Message"].Value?.ToString() ?? "",
                    TimePeriod = int.TryParse(row.Cells["TimePeriod"].Value?.ToString(), out var d) ? d : 10,
                    Active = row.Cells["Active"].Value != null && (bool)row.Cells["Active"].Value,
                    LastSent = DateTime.TryParse(row.Cells["LastSent"].Value?.ToString(), out var lastSent) ? lastSent : DateTime.MinValue
                });
            }

            File.WriteAllText("automessages.json", JsonSerializer.Serialize(messages));
            MessageBox.Show("Auto Messages gespeichert!", "Info", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        /// <summary>
        /// Same conversion as Save, without the confirmation box; the timer tick calls it.
        /// </summary>
        private void SaveWithoutMessageBox()
        {
            messages.Clear();
            foreach (DataGridViewRow row in dgvMessages.Rows)
            {
                if (row.IsNewRow) continue;
                messages.Add(new AutoMessage
                {
                    Name = row.Cells["Name"].Value?.ToString() ?? "",
                    Message = row.Cells["Message"].Value?.ToString() ?? "",
                    TimePeriod = int.TryParse(row.Cells["TimePeriod"].Value?.ToString(), out var d) ? d : 10,
                    Active = row.Cells["Active"].Value != null && (bool)row.Cells["Active"].Value,
                    LastSent = DateTime.TryParse(row.Cells["LastSent"].Value?.ToString(), out var lastSent) ? lastSent : DateTime.MinValue
                });
            }

            File.WriteAllText("automessages.json", JsonSerializer.Serialize(messages));
            
        }

        private void StartTimer()
        {
            timer = new System.Timers.Timer(60000);
            timer.Elapsed += (s, e) => CheckAndSendMessages();
            timer.Start();
        }

        /// <summary>
        /// Example: with a period of 10 and the last send at 12:00:30, a tick at 12:10:00 sees 9.5
        /// minutes and skips. The tick at 12:11:00 sees 10.5 minutes and sends, so the real spacing
        /// rounds up to the next one-minute tick. A message never sent has LastSent at MinValue and
        /// goes out on the first tick.
        /// </summary>
        private async Task CheckAndSendMessages()
        {
            // A copy, since Save may refill the shared list while a send is awaited.
            foreach (var msg in messages.ToArray())
            {
                if (!msg.Active) continue;
                var now = DateTime.Now;
                if ((now - msg.LastSent).TotalMinutes >= msg.TimePeriod)
                {
                    if (chatClient != null)
                    {
                        // Sends are awaited one at a time, so a slow send delays the remaining
                        // messages of this tick.
                        await chatClient.SendChatMessage(channel, msg.Message);
                        Console.WriteLine($"AutoMessage gesendet: {msg.Message}");
                    }
                    msg.LastSent = now;
                    // Matches grid rows by name and updates only the first row that matches.
                    Invoke(new MethodInvoker(() =>
                    {
                        foreach (DataGridViewRow row in dgvMessages.Rows)
                        {
                            if (row.Cells["Name"].Value?.ToString() == msg.Name)
                            {
                                row.Cells["LastSent"].Value = msg.LastSent.ToString("G");
                                break;
                            }
                        }
                    }));
                }
            }
            // Writes back from the grid on the UI thread, so unsaved edits in the grid are
            // persisted by every tick as well.
            Invoke(new MethodInvoker(SaveWithoutMessageBox));
        }
    }
}
