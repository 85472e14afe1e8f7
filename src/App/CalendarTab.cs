/*
 * Keeps a list of stream events that the user edits by hand and turns into chat reminders. At
 * construction the list is read from a JSON file in the working directory and shown as cards
 * sorted by date. Every confirmed edit or delete changes the list in place, writes the whole list
 * back to the file and rebuilds the cards. Init later connects a chat client and channel and
 * builds an EventReminderSystem over the same list, whose callback posts each reminder message to
 * that channel.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows.Forms;
using Core;
using Shared;

namespace App
{
    public class CalendarTab : UserControl
    {
        private FlowLayoutPanel eventListPanel;
        private Button btnNewEvent;
        private const string SaveFile = "events.json"; // Name der Datei

        /// <summary>
        /// Only LoadEvents assigns a new list here, and it runs in the constructor before Init can
        /// be called, so the adds and removes below act on the same object handed to the reminder
        /// system.
        /// </summary>
        private List<StreamEvent> events = new();
        TwitchChatClient chatClient;
        private string channel;
        private EventReminderSystem reminderSystem;
        public CalendarTab()
        {
            InitializeUI();

            LoadEvents(); // Automatisches Laden beim Start
        }

        public void Init(TwitchChatClient client, string targetChannel)
        {
            chatClient = client;
            channel = targetChannel;
            // Each bot start calls this again; the system of the earlier start stops, so every
            // reminder is posted once.
            reminderSystem?.Stop();
            reminderSystem = new EventReminderSystem(events, (message) =>
            {
                // The lambda reads the chatClient and channel fields when a reminder fires, not
                // the values passed to this call.
                chatClient.SendChatMessage(channel ,message);
            });
        }

        private void InitializeUI()
        {
            Dock = DockStyle.Fill;
            BackColor = Color.White;

            btnNewEvent = new Button
            {
                Text = "➕ Neues Event",
                Font = new Font("Segoe UI", 10, FontStyle.Bold),
                BackColor = Color.MediumSlateBlue,
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Width = 180,
                Height = 35,
                Location = new Point(10, 10)
            };
            btnNewEvent.FlatAppearance.BorderSize = 0;
            btnNewEvent.Click += (s, e) => OpenEditor(null);

            eventListPanel = new FlowLayoutPanel
            {
                Location = new Point(10, 60),
                Size = new Size(780, 400),
                AutoScroll = true
            };

            Controls.Add(btnNewEvent);
            Controls.Add(eventListPanel);
        }

        private void LoadEvents()
        {
            if (File.Exists(SaveFile))
            {
                try
                {
                    string json = File.ReadAllText(SaveFile);
                    // A file holding the JSON literal null yields an empty list; if reading or
                    // parsing throws, the assignment never happens and events stays the empty list
                    // from the field initializer.
                    events = JsonSerializer.Deserialize<List<StreamEvent>>(json) ?? new();
                }
                catch (Exception ex)
                {
                    // The unreadable file is kept aside, so the next save does not destroy it.
                    File.Copy(SaveFile, SaveFile + ".bak", true);
                    MessageBox.Show($"Events konnten nicht geladen werden:\n{ex.Message}\nDie Datei wurde als {SaveFile}.bak gesichert.", "Fehler", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
            // Runs even when the file is missing or unreadable, so the panel then shows no cards.
            UpdateEventList();
        }

        private void SaveEvents()
        {
            // The full list is written each time, so the file always mirrors memory after an edit
            // or delete.
            string json = JsonSerializer.Serialize(events, new JsonSerializerOptions { WriteIndented = true });
            File.WriteAllText(SaveFile, json); // 🧾 Dateiname im aktuellen Arbeitsverzeichnis
        }

        private void UpdateEventList()
        {
            eventListPanel.Controls.Clear();

            // Sorting is only for display; the stored list keeps insertion order, with edited
            // events moved to its end.
            foreach (var ev in events.OrderBy(e => e.DateTime))
            {
                var panel = CreateEventCard(ev);
                eventListPanel.Controls.Add(panel);
            }
        }

        private Panel CreateEventCard(StreamEvent ev)
        {
            var panel = new Panel
            {
                Size = new Size(750, 60),
                BackColor = Color.WhiteSmoke,
                BorderStyle = BorderStyle.FixedSingle,
                Margin = new Padding(5)
            };

            // Trim drops trailing whitespace, e.g. when Repeat prints as empty the label ends in
            // "Wiederholung:" without the trailing space.
            var lbl = new Label
            {
                Text = ($"{ev.DateTime:dd.MM.yyyy HH:mm} - {ev.Title} (mit {ev.WithWhom})\n" +
                       $"Wiederholung: {ev.Repeat}").Trim(),
                Location = new Point(10, 10),
                AutoSize = true,
                Font = new Font("Segoe UI", 9f)
            };
            var btnEdit = new Button
            {
                Text = "Bearbeiten",
                Location = new Point(600, 5),
                Size = new Size(100, 25)
            };
            // Each card's handlers capture their own event, so Edit and Delete act on the event
            // shown on that card.
            btnEdit.Click += (s, e) => OpenEditor(ev);

            var btnDelete = new Button
            {
                Text = "Löschen",
                Location = new Point(600, 32),
                Size = new Size(100, 22),
                BackColor = Color.IndianRed,
                ForeColor = Color.White
            };
            btnDelete.Click += (s, e) =>
            {
                var confirm = MessageBox.Show("Dieses Event wirklich löschen?", "Löschen bestätigen", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
                if (confirm == DialogResult.Yes)
                {
                    // Removal matches by Id, not by reference, so every entry sharing that Id is
                    // removed.
                    events.RemoveAll(x => x.Id == ev.Id);
                    SaveEvents();
                    UpdateEventList();
                }
            };
            panel.Controls.Add(lbl);
            panel.Controls.Add(btnEdit);
            panel.Controls.Add(btnDelete);
            return panel;
        }

        private void OpenEditor(StreamEvent existing)
        {
            // A null argument, as sent by the new-event button, opens the editor without an
            // existing event.
            using var editor = new EventEditorForm(existing);
            if (editor.ShowDialog() == DialogResult.OK)
            {
                var updated = editor.Result;
                events.RemoveAll(e => e.Id == updated.Id); // entfernt alten Eintrag
                // Together with the removal above this replaces an edited event or appends a new
                // one; the edited entry lands at the end of the list, which is fine because the
                // display sorts by date.
                events.Add(updated);
                SaveEvents();
                UpdateEventList();
            }
        }
    }
}
