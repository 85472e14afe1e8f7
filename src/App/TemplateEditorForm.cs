/*
 * Shows a dialog for creating or editing a PredictionTemplate. It has a name box, ten outcome
 * boxes and a list of submission times. SaveTemplate reads these controls, checks the name length,
 * outcome count and outcome uniqueness, stores the result in Result and closes with
 * DialogResult.OK. If a check fails, a message box appears and the dialog stays open.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Collections.Generic;
using System.Linq;

namespace App
{
    public class TemplateEditorForm : Form
    {
        public PredictionTemplate Result { get; private set; }
        /// <summary>
        /// Holds the outcome boxes in display order. The index matches the outcome position when
        /// loading and when saving.
        /// </summary>
        private List<TextBox> outcomeBoxes = new List<TextBox>();

        private TextBox txtName;
        private ComboBox cmbSubmissionTime;
        private Button btnSave;

        public TemplateEditorForm(PredictionTemplate existing = null)
        {
            Text = existing == null ? "Neues Template" : "Template bearbeiten";
            Size = new Size(400, 600);
            InitializeUI(existing);
        }

        private void InitializeUI(PredictionTemplate existing)
        {
            Label lblName = new Label { Text = "Name (maximal 45 Zeichen):", Top = 15, Left = 10, Width = 200 };
            txtName = new TextBox { Top = 40, Left = 10, Width = 360 };

            Label lblOutcomes = new Label { Text = "Ausgänge (max 10):", Top = 70, Left = 10, Width = 200 };
            // Creates a fixed set of ten boxes spaced 30 pixels apart, starting at top 90. The
            // last box sits at top 360, above the submission-time label at 420.
            for (int i = 0; i < 10; i++)
            {
                var box = new TextBox
                {
                    Top = 90 + i * 30,
                    Left = 10,
                    Width = 360,
                    Visible = true
                };
                outcomeBoxes.Add(box);
                Controls.Add(box);
            }

            Label lblSubTime = new Label { Text = "Submission Time:", Top = 420, Left = 10 };
            cmbSubmissionTime = new ComboBox { Top = 450, Left = 10, Width = 150, DropDownStyle = ComboBoxStyle.DropDownList };
            cmbSubmissionTime.Items.AddRange(new[] { "30s", "1m", "2m", "5m", "10m", "15m", "20m", "30m" });
            // Index 1 is "1m", so a new template gets one minute unless the user picks another
            // value.
            cmbSubmissionTime.SelectedIndex = 1; // default

            btnSave = new Button { Text = "Speichern", Top = 500, Left = 10, Width = 100 };
            btnSave.Click += (s, e) => SaveTemplate();

            if (existing != null)
            {
                txtName.Text = existing.Name;
                // Loads at most the first ten outcomes, one per box. Any extra outcomes are not
                // shown, so they are lost when the template is saved.
                for (int i = 0; i < existing.Outcomes.Count && i < 10; i++)
                {
                    outcomeBoxes[i].Text = existing.Outcomes[i];
                    outcomeBoxes[i].Visible = true;
                }
                cmbSubmissionTime.SelectedItem = existing.SubmissionTime;
            }

            Controls.AddRange(new Control[] { lblName, txtName, lblOutcomes, lblSubTime, cmbSubmissionTime, btnSave });
        }

        private void SaveTemplate()
        {
           
            string name = txtName.Text.Trim();
            // Blank boxes are skipped and the remaining outcomes move up. The text is trimmed
            // before the duplicate check compares it.
            List<string> outcomes = outcomeBoxes
                .Where(b => b.Visible && !string.IsNullOrWhiteSpace(b.Text))
                .Select(b => b.Text.Trim())
                .ToList();
            string submissionTime = cmbSubmissionTime.SelectedItem?.ToString();

            if (string.IsNullOrEmpty(name))
            {
                MessageBox.Show("Name darf nicht leer sein.");
                return;
            }
            // The name box has no MaxLength, so the 45-character limit is enforced only here,
            // after trimming.
            if (name.Length > 45)
            {
                MessageBox.Show("Name darf maximal 45 Zeichen lang sein.");
                return;
            }
            if (outcomes.Count < 2)
            {
                MessageBox.Show("Mindestens 2 Ausgänge erforderlich.");
                return;
            }

            // Result is assigned before the uniqueness check below. After a save rejected for
            // duplicate outcomes, Result holds the rejected values while the dialog stays open.
            Result = new PredictionTemplate
            {
                Name = name,
                Outcomes = outcomes,
                SubmissionTime = submissionTime
            };

            // Distinct uses ordinal, case-sensitive string equality. "Ja" and "ja" count as
            // different outcomes and pass this check.
            if (outcomes.Distinct().Count() != outcomes.Count)
            {
                MessageBox.Show("Jeder Ausgang muss einen einzigartigen Titel haben.");
                return;
            }

            DialogResult = DialogResult.OK;
            Close();
        }
    }
}
