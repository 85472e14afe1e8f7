/*
 * Shows a dialog for creating or editing a PollTemplate. The constructor lays out fixed-position
 * controls and, when given an existing template, fills them from it. The Save button runs
 * SaveAndClose, which checks the input, builds a new PollTemplate into Template and closes the
 * dialog with DialogResult.OK. Template is assigned only there, so a caller should read it only
 * after an OK result. LabelToSeconds and SecondsToLabel convert between the duration list entries
 * and seconds in both directions.
 */
using System;
using System.ComponentModel;
using System.Windows.Forms;
using System.Collections.Generic;
using System.Linq;

namespace App
{
    public class PollTemplateEditorForm : Form
    {
        /// <summary>
        /// Hidden keeps the WinForms designer from serializing this property. It stays null until
        /// SaveAndClose passes validation.
        /// </summary>
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public PollTemplate? Template { get; private set; }

        private TextBox txtName;
        private TextBox txtAnswer1;
        private TextBox txtAnswer2;
        private TextBox txtAnswer3;
        private TextBox txtAnswer4;
        private TextBox txtAnswer5;
        private TextBox txtPointsPerVote;
        private ComboBox cmbDuration;
        private CheckBox chkAllowVotes;
        private Button btnOk;

        public PollTemplateEditorForm(PollTemplate? existing = null)
        {
            Text = existing == null ? "Neues Umfrage-Template" : "Template bearbeiten";
            Width = 400;
            Height = 420;

            // Name
            var lblName = new Label { Text = "Name:", Top = 20, Left = 10 };
            txtName = new TextBox { Top = 20, Left = 150, Width = 200, MaxLength = 50 };

            // Answers (max 25 chars each)
            var lblA1 = new Label { Text = "Antwort 1:", Top = 60, Left = 10 };
            txtAnswer1 = new TextBox { Top = 60, Left = 150, Width = 200, MaxLength = 25 };

            var lblA2 = new Label { Text = "Antwort 2:", Top = 90, Left = 10 };
            txtAnswer2 = new TextBox { Top = 90, Left = 150, Width = 200, MaxLength = 25 };

            var lblA3 = new Label { Text = "Antwort 3:", Top = 120, Left = 10 };
            txtAnswer3 = new TextBox { Top = 120, Left = 150, Width = 200, MaxLength = 25 };

            var lblA4 = new Label { Text = "Antwort 4:", Top = 150, Left = 10 };
            txtAnswer4 = new TextBox { Top = 150, Left = 150, Width = 200, MaxLength = 25 };

            var lblA5 = new Label { Text = "Antwort 5:", Top = 180, Left = 10 };
            txtAnswer5 = new TextBox { Top = 180, Left = 150, Width = 200, MaxLength = 25 };

            // AllowAdditionalVotes
            chkAllowVotes = new CheckBox
            {
                Top = 210,
                Left = 150,
                Text = "Zusatzstimmen erlauben"
            };
            // The lambda reads the txtPointsPerVote field only when the event fires. The box is
            // assigned a few lines later, and the event first fires at the Checked assignment
            // while loading an existing template, after that point.
            chkAllowVotes.CheckedChanged += (s, e) =>
            {
                txtPointsPerVote.Enabled = chkAllowVotes.Checked;
            };

            // Punkte pro Vote
            var lblPoints = new Label { Text = "Punkte pro Vote:", Top = 240, Left = 10 };
            txtPointsPerVote = new TextBox { Top = 240, Left = 150, Width = 200 };

            // Dauer
            var lblDur = new Label { Text = "Laufzeit:", Top = 270, Left = 10 };
            cmbDuration = new ComboBox { Top = 270, Left = 150, Width = 200, DropDownStyle = ComboBoxStyle.DropDownList };
            // These labels must match the cases in LabelToSeconds and SecondsToLabel, or a
            // selection falls back to one minute.
            cmbDuration.Items.AddRange(new[] { "1m", "2m", "3m", "5m", "10m" });

            // Save Button
            btnOk = new Button { Text = "Speichern", Top = 310, Left = 150, Width = 100 };
            btnOk.Click += (s, e) => SaveAndClose();

            Controls.AddRange(new Control[] {
                lblName, txtName,
                lblA1, txtAnswer1,
                lblA2, txtAnswer2,
                lblA3, txtAnswer3,
                lblA4, txtAnswer4,
                lblA5, txtAnswer5,
                chkAllowVotes,
                lblPoints, txtPointsPerVote,
                lblDur, cmbDuration,
                btnOk
            });

            // Werte laden falls bearbeiten
            if (existing != null)
            {
                txtName.Text = existing.Name;
                var responses = existing.Responses;
                // Each Count guard runs before its ElementAtOrDefault call, so a template with
                // fewer answers leaves the later boxes empty. Answers after the fifth are never
                // loaded into the form.
                if (responses.Count > 0) txtAnswer1.Text = responses.ElementAtOrDefault(0);
                if (responses.Count > 1) txtAnswer2.Text = responses.ElementAtOrDefault(1);
                if (responses.Count > 2) txtAnswer3.Text = responses.ElementAtOrDefault(2);
                if (responses.Count > 3) txtAnswer4.Text = responses.ElementAtOrDefault(3);
                if (responses.Count > 4) txtAnswer5.Text = responses.ElementAtOrDefault(4);

                // Points are loaded even if additional votes are off; the end of the constructor
                // then disables the box so the value is visible but not editable.
                txtPointsPerVote.Text = existing.PointsPerVote.ToString();
                chkAllowVotes.Checked = existing.AllowAdditionalVotes;
                // Seconds without an exact match are shown as "1m". For example, 90 becomes "1m"
                // and is saved back as 60 by LabelToSeconds.
                cmbDuration.SelectedItem = SecondsToLabel(existing.Duration);
            }

            // Sets the starting enabled state. CheckedChanged fires only when Checked changes, so
            // for a new template or one with additional votes off the handler never runs, and the
            // box would otherwise stay enabled.
            txtPointsPerVote.Enabled = chkAllowVotes.Checked;
        }

        private void SaveAndClose()
        {
            // Whitespace-only names are rejected here. Valid names are trimmed when the template
            // is built.
            if (string.IsNullOrWhiteSpace(txtName.Text))
            {
                MessageBox.Show("Name darf nicht leer sein.");
                return;
            }

            // Blank answers are dropped and the rest move up. If only answers 1 and 3 are filled,
            // the list has two entries, and they reload into boxes 1 and 2.
            var responses = new List<string>
            {
                txtAnswer1.Text.Trim(),
                txtAnswer2.Text.Trim(),
                txtAnswer3.Text.Trim(),
                txtAnswer4.Text.Trim(),
                txtAnswer5.Text.Trim()
            }.Where(a => !string.IsNullOrEmpty(a)).ToList();

            if (responses.Count < 2)
            {
                MessageBox.Show("Mindestens zwei Antworten müssen ausgefüllt sein.");
                return;
            }

            // PointsPerVote is 0 when the checkbox is off or the text is not an integer (for
            // example "abc"). A new template with no duration picked gets "1m", which is 60
            // seconds.
            Template = new PollTemplate
            {
                Name = txtName.Text.Trim(),
                Responses = responses,
                AllowAdditionalVotes = chkAllowVotes.Checked,
                PointsPerVote = chkAllowVotes.Checked && int.TryParse(txtPointsPerVote.Text, out var ppv) ? ppv : 0,
                Duration = LabelToSeconds(cmbDuration.SelectedItem?.ToString() ?? "1m")
            };

            DialogResult = DialogResult.OK;
            Close();
        }

        /// <summary>
        /// Any unknown label, including the "1m" fallback used when nothing is selected, maps to 60
        /// seconds.
        /// </summary>
        private int LabelToSeconds(string label) => label switch
        {
            "1m" => 60,
            "2m" => 120,
            "3m" => 180,
            "5m" => 300,
            "10m" => 600,
            _ => 60
        };

        /// <summary>
        /// The reverse of LabelToSeconds. A value that is not one of the five listed durations is
        /// shown as "1m".
        /// </summary>
        private string SecondsToLabel(int seconds) => seconds switch
        {
            60 => "1m",
            120 => "2m",
            180 => "3m",
            300 => "5m",
            600 => "10m",
            _ => "1m"
        };
    }
}
