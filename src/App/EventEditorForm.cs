/*
 * Builds a fixed-layout form from an existing event or from a default one at the current time.
 * When Save is clicked, it checks the title and the reminder day list, then builds a new
 * StreamEvent in Result and closes with OK. The id field is fixed in the constructor, so a new
 * event gets one fresh Guid and an edited one carries its Id into Result. The caller reads Result
 * after ShowDialog returns OK; on cancel or a failed check it stays null.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Shared;

namespace App
{
    /// <summary>
    /// Modal editor for a calendar event and its chat reminder; Result is set only when saving
    /// passes, and an edited event keeps its Id.
    /// </summary>
    public class EventEditorForm : Form
    {
        public StreamEvent Result { get; private set; }
        /// <summary>
        /// Set once before the controls are built and copied into Result, so Result always has the
        /// same Id as the event passed in.
        /// </summary>
        private readonly Guid id;

        private TextBox txtTitle;
        private DateTimePicker dtpDateTime;
        private TextBox txtWithWhom;
        private ComboBox cmbRepeat;
        private TextBox txtReminderText;
        private TextBox txtReminderOffsets;
        private NumericUpDown nudInterval;
        private Button btnSave;

        public EventEditorForm(StreamEvent existing = null)
        {
            Text = existing == null ? "Neues Event" : "Event bearbeiten";
            Size = new Size(420, 420);
            // A null existing gets a new Guid here; the default event below only seeds the
            // controls, and its own Id is never read.
            id = existing?.Id ?? Guid.NewGuid();
            InitializeUI(existing ?? new StreamEvent { DateTime = DateTime.Now });
        }

        private void InitializeUI(StreamEvent ev)
        {
            var lblTitle = new Label { Text = "Titel:", Top = 20, Left = 10, Width = 140 };
            txtTitle = new TextBox { Top = 20, Left = 150, Width = 230, Text = ev.Title };

            var lblDate = new Label { Text = "Datum und Uhrzeit:", Top = 55, Left = 10, Width = 140 };
            dtpDateTime = new DateTimePicker
            {
                Top = 55, Left = 150, Width = 230,
                Format = DateTimePickerFormat.Custom, CustomFormat = "dd.MM.yyyy HH:mm",
                Value = ev.DateTime
            };

            var lblWithWhom = new Label { Text = "Mit wem:", Top = 90, Left = 10, Width = 140 };
            txtWithWhom = new TextBox { Top = 90, Left = 150, Width = 230, Text = ev.WithWhom };

            var lblRepeat = new Label { Text = "Wiederholung:", Top = 125, Left = 10, Width = 140 };
            cmbRepeat = new ComboBox { Top = 125, Left = 150, Width = 230, DropDownStyle = ComboBoxStyle.DropDownList };
            cmbRepeat.Items.AddRange(Enum.GetValues(typeof(RepeatMode)).Cast<object>().ToArray());
            // The items are the boxed RepeatMode values, so the event's Repeat selects the
            // matching entry.
            cmbRepeat.SelectedItem = ev.Repeat;

            var lblReminderText = new Label { Text = "Erinnerungstext:", Top = 160, Left = 10, Width = 140 };
            txtReminderText = new TextBox { Top = 160, Left = 150, Width = 230, Text = ev.ReminderText };

            // Whole days relative to the event, e.g. "-1, 0" reminds the day before and on the day.
            var lblOffsets = new Label { Text = "Tage (z.B. -1, 0):", Top = 195, Left = 10, Width = 140 };
            // Shows the offsets in the same comma form that SaveEvent parses, e.g. offsets -1 and
            // 0 become "-1, 0".
            txtReminderOffsets = new TextBox { Top = 195, Left = 150, Width = 230, Text = string.Join(", ", ev.ReminderOffsets) };

            var lblInterval = new Label { Text = "Alle X Minuten:", Top = 230, Left = 10, Width = 140 };
            nudInterval = new NumericUpDown { Top = 230, Left = 150, Width = 80, Minimum = 1, Maximum = 1440 };
            // Clamped into the control's 1 to 1440 range first, because setting Value outside
            // Minimum and Maximum throws; e.g. a stored 0 shows as 1 and 2000 shows as 1440.
            nudInterval.Value = Math.Max(1, Math.Min(1440, ev.ReminderIntervalMinutes));

            btnSave = new Button { Text = "Speichern", Top = 280, Left = 150, Width = 100 };
            btnSave.Click += (s, e) => SaveEvent();

            Controls.AddRange(new Control[]
            {
                lblTitle, txtTitle, lblDate, dtpDateTime, lblWithWhom, txtWithWhom, lblRepeat, cmbRepeat,
                lblReminderText, txtReminderText, lblOffsets, txtReminderOffsets, lblInterval, nudInterval, btnSave
            });
        }

        private void SaveEvent()
        {
            if (string.IsNullOrWhiteSpace(txtTitle.Text))
            {
                MessageBox.Show("Titel darf nicht leer sein.");
                return;
            }

            // Empty pieces are dropped, so "-1,,0" gives two offsets and an empty box gives an
            // empty list. Whitespace-only pieces survive the split and trim to empty strings,
            // which then fail the number check below.
            var parts = txtReminderOffsets.Text.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(p => p.Trim()).ToList();
            // Every piece is checked before Result is built, so int.Parse below cannot throw, and
            // a failed check returns with Result still unset.
            if (parts.Any(p => !int.TryParse(p, out _)))
            {
                MessageBox.Show("Erinnerungstage müssen ganze Zahlen sein, z.B. -1, 0.");
                return;
            }

            Result = new StreamEvent
            {
                Id = id,
                Title = txtTitle.Text.Trim(),
                DateTime = dtpDateTime.Value,
                WithWhom = txtWithWhom.Text.Trim(),
                Repeat = (RepeatMode)cmbRepeat.SelectedItem,
                ReminderText = txtReminderText.Text.Trim(),
                ReminderOffsets = parts.Select(int.Parse).ToList(),
                ReminderIntervalMinutes = (int)nudInterval.Value
            };

            // Setting DialogResult makes ShowDialog return OK to the caller; Close then ends the
            // modal loop.
            DialogResult = DialogResult.OK;
            Close();
        }
    }
}
