/*
 * Edits the list of chat commands in a grid. The rows come from CommandManager.Load when the
 * control is built; Add and Delete change only the grid, and nothing is stored until Speichern
 * reads every row into CommandDefinition objects and hands the whole list to CommandManager.Save.
 * A side label lists the placeholders that can be used in responses.
 */
using Core;
using Shared;
using System.Windows.Forms;

namespace App
{
    public class CommandsTab : UserControl
    {
        private DataGridView dgvCommands;
        private Button btnAdd, btnDelete, btnSave;

        public CommandsTab()
        {
            InitializeUI();
        }

        private void InitializeUI()
        {
            this.Dock = DockStyle.Fill;

            dgvCommands = new DataGridView
            {
                Top = 10,
                Left = 10,
                Width = 600,
                Height = 300,
                AllowUserToAddRows = false,
                AllowUserToDeleteRows = false,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill
            };

            // Column order matters: Rows.Add below fills cells by position as Trigger, Response,
            // MinUserlevel, Active.
            dgvCommands.Columns.Add("Trigger", "Trigger");
            dgvCommands.Columns.Add("Response", "Response");

            // The user level is kept as one of these six strings; an empty cell is saved as
            // Everyone.
            var colRole = new DataGridViewComboBoxColumn
            {
                Name = "MinUserlevel",
                HeaderText = "Min Userlevel",
                DataSource = new[] { "Everyone", "Follower", "Subscriber", "VIP", "Moderator", "Streamer" }
            };
            dgvCommands.Columns.Add(colRole);

            var colActive = new DataGridViewCheckBoxColumn
            {
                Name = "Active",
                HeaderText = "Aktiv?"
            };
            dgvCommands.Columns.Add(colActive);

            btnAdd = new Button { Text = "Hinzufügen", Top = 320, Left = 10, Width = 100 };
            btnDelete = new Button { Text = "Löschen", Top = 320, Left = 120, Width = 100 };
            btnSave = new Button { Text = "Speichern", Top = 320, Left = 230, Width = 100 };
            btnAdd.Click += (s, e) =>
            {
                // A new row starts with empty trigger and response, level Everyone and active.
                dgvCommands.Rows.Add("", "", "Everyone", true);
            };

            btnDelete.Click += (s, e) =>
            {
                foreach (DataGridViewRow row in dgvCommands.SelectedRows)
                {
                    // Only the grid changes here; the deletion reaches storage only on the next
                    // save.
                    if (!row.IsNewRow) dgvCommands.Rows.Remove(row);
                }
            };

            btnSave.Click += (s, e) =>
            {
                var list = new System.Collections.Generic.List<CommandDefinition>();

                // Rows are saved as they stand, so a row with an empty trigger is stored with an
                // empty string.
                foreach (DataGridViewRow row in dgvCommands.Rows)
                {
                    if (!row.IsNewRow)
                    {
                        // Empty text cells become empty strings; an empty Active cell counts as
                        // false, otherwise its value is cast to bool.
                        list.Add(new CommandDefinition
                        {
                            Trigger = row.Cells["Trigger"].Value?.ToString() ?? "",
                            Response = row.Cells["Response"].Value?.ToString() ?? "",
                            MinUserlevel = row.Cells["MinUserlevel"].Value?.ToString() ?? "Everyone",
                            Active = row.Cells["Active"].Value != null && (bool)row.Cells["Active"].Value
                        });
                    }
                }

                CommandManager.Save(list);
                MessageBox.Show("Befehle gespeichert!", "Info", MessageBoxButtons.OK, MessageBoxIcon.Information);
            };

            Controls.Add(dgvCommands);
            Controls.Add(btnAdd);
            Controls.Add(btnDelete);
            Controls.Add(btnSave);

            var lblHint = new Label
            {
                Text = "Verfügbare Platzhalter:\n" +
                       "{Username} = Name des Users\n" +
                       "{Timestamp} = Uhrzeit (HH:mm:ss)\n" +
                       "{Date} = Datum (yyyy-MM-dd)\n" +
                       "{RandomNumber} = Zufallszahl 1–100",
                Top = 10,
                Left = 630,
                Width = 250,
                Height = 300
            };
            Controls.Add(lblHint);


            // Loading runs after all columns exist, because each row is added by position into the
            // four columns.
            var existing = CommandManager.Load();
            foreach (var cmd in existing)
            {
                dgvCommands.Rows.Add(cmd.Trigger, cmd.Response, cmd.MinUserlevel, cmd.Active);
            }


        }
    }
}
