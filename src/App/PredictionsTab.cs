/*
 * Loads both template lists from JSON files in the working directory when constructed and binds
 * them to two list boxes. After each successful edit dialog it writes the whole list back.
 * Starting a prediction looks up the streamer's user id, creates the prediction, and keeps the
 * prediction id and broadcaster id in fields that the lock, cancel and resolve buttons reuse. The
 * resolve combo box lists the outcome names that are keys of TwitchPredictionApi.ActiveOutcomes,
 * which map to the ids sent when resolving. Poll templates are only edited and stored here.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows.Forms;
using API;
using Core;

namespace App
{
    /// <summary>
    /// Prediction templates (made with TemplateEditorForm, run through TwitchPredictionApi) and
    /// poll templates (made with PollTemplateEditorForm), each kept in its own JSON file.
    /// </summary>
    public class PredictionsTab : UserControl
    {
        private const string PredictionFile = "predictiontemplates.json";
        private const string PollFile = "polltemplates.json";

        private readonly ConfigTab configTab;
        private List<PredictionTemplate> predictionTemplates;
        private List<PollTemplate> pollTemplates;
        private ListBox lstPredictions, lstPolls;
        private ComboBox cmbOutcomes;
        /// <summary>
        /// Null until a start succeeds, and null again after a failed start; ActivePrediction
        /// treats any non-null value as a running prediction.
        /// </summary>
        private string predictionId;
        /// <summary>
        /// Filled by StartPredictionAsync and reused by the lock, cancel and resolve calls.
        /// </summary>
        private string broadcasterId;

        public PredictionsTab(ConfigTab configTab)
        {
            this.configTab = configTab;
            predictionTemplates = LoadTemplates<PredictionTemplate>(PredictionFile);
            pollTemplates = LoadTemplates<PollTemplate>(PollFile);
            InitializeUI();
        }

        private void InitializeUI()
        {
            Dock = DockStyle.Fill;

            var lblPredictions = new Label { Text = "Prediction-Templates:", Top = 10, Left = 10, Width = 200, Height = 18 };
            lstPredictions = new ListBox { Top = 30, Left = 10, Width = 300, Height = 250, DisplayMember = "Name" };
            var btnNew = new Button { Text = "Neu", Top = 290, Left = 10, Width = 95 };
            var btnEdit = new Button { Text = "Bearbeiten", Top = 290, Left = 110, Width = 95 };
            var btnStart = new Button { Text = "Starten", Top = 290, Left = 210, Width = 100 };
            var btnLock = new Button { Text = "Sperren", Top = 325, Left = 10, Width = 95 };
            var btnCancel = new Button { Text = "Abbrechen", Top = 325, Left = 110, Width = 95 };
            cmbOutcomes = new ComboBox { Top = 360, Left = 10, Width = 195, DropDownStyle = ComboBoxStyle.DropDownList };
            var btnResolve = new Button { Text = "Auflösen", Top = 359, Left = 210, Width = 100 };

            btnNew.Click += (s, e) => EditPrediction(null);
            // Passes the selected instance itself, which Save later finds with IndexOf so it can
            // replace it in place.
            btnEdit.Click += (s, e) => { if (lstPredictions.SelectedItem is PredictionTemplate t) EditPrediction(t); };
            btnStart.Click += async (s, e) =>
            {
                // BotStarted shows its own message when no streamer token is set, and Start then
                // does nothing.
                if (lstPredictions.SelectedItem is PredictionTemplate template && BotStarted())
                    await StartPredictionAsync(template);
            };
            btnLock.Click += async (s, e) =>
            {
                if (ActivePrediction())
                    await TwitchPredictionApi.EndPredictionSubmissionAsync(predictionId, configTab.streamertoken, ClientId, broadcasterId);
            };
            btnCancel.Click += async (s, e) =>
            {
                if (ActivePrediction())
                    await TwitchPredictionApi.CancelPredictionAsync(predictionId, configTab.streamertoken, ClientId, broadcasterId);
            };
            btnResolve.Click += async (s, e) =>
            {
                if (!ActivePrediction()) return;
                // The combo box holds only outcome names, so a selected string is a key of
                // ActiveOutcomes as it was filled at start.
                if (cmbOutcomes.SelectedItem is not string outcome)
                {
                    MessageBox.Show("Bitte den Gewinner-Ausgang wählen.");
                    return;
                }
                await TwitchPredictionApi.ResolvePredictionAsync(predictionId, TwitchPredictionApi.ActiveOutcomes[outcome], configTab.streamertoken, ClientId, broadcasterId);
            };

            var lblPolls = new Label { Text = "Umfrage-Templates:", Top = 10, Left = 340, Width = 200, Height = 18 };
            lstPolls = new ListBox { Top = 30, Left = 340, Width = 300, Height = 250, DisplayMember = "Name" };
            var btnNewPoll = new Button { Text = "Neu", Top = 290, Left = 340, Width = 95 };
            var btnEditPoll = new Button { Text = "Bearbeiten", Top = 290, Left = 440, Width = 95 };
            btnNewPoll.Click += (s, e) => EditPoll(null);
            btnEditPoll.Click += (s, e) => { if (lstPolls.SelectedItem is PollTemplate t) EditPoll(t); };

            Controls.AddRange(new Control[]
            {
                lblPredictions, lstPredictions, btnNew, btnEdit, btnStart, btnLock, btnCancel, cmbOutcomes, btnResolve,
                lblPolls, lstPolls, btnNewPoll, btnEditPoll
            });
            RefreshLists();
        }

        /// <summary>
        /// Read from the saved config on every use, so a changed client id is picked up without a
        /// restart.
        /// </summary>
        private static string ClientId => ConfigManager.Load().StreamerClientId;

        /// <summary>
        /// Creates the prediction for the streamer's channel and offers its outcomes for resolving;
        /// false when the service refused it.
        /// </summary>
        public async Task<bool> StartPredictionAsync(PredictionTemplate template)
        {
            // The two requests run in order because creating the prediction needs the broadcaster
            // id. A failed login lookup throws from TwitchApi before either field is assigned, so
            // both keep their previous values.
            broadcasterId = await TwitchApi.GetUserIdAsync(configTab.streamerlogin, configTab.streamertoken, ClientId);
            predictionId = await TwitchPredictionApi.CreatePredictionAsync(template, configTab.streamertoken, ClientId, broadcasterId);
            // Cleared before the null check, so a failed start leaves no outcomes from an earlier
            // prediction to pick.
            cmbOutcomes.Items.Clear();
            if (predictionId == null)
            {
                MessageBox.Show("Prediction konnte nicht gestartet werden.");
                return false;
            }
            // ToArray<object> turns the string keys into the object array that AddRange takes.
            cmbOutcomes.Items.AddRange(TwitchPredictionApi.ActiveOutcomes.Keys.ToArray<object>());
            return true;
        }

        private bool BotStarted()
        {
            if (!string.IsNullOrEmpty(configTab.streamertoken)) return true;
            MessageBox.Show("Bitte zuerst den Bot starten.");
            return false;
        }

        private bool ActivePrediction()
        {
            // The token is checked first, so without a bot start the user sees that message rather
            // than the no-prediction one.
            if (!BotStarted()) return false;
            if (predictionId != null) return true;
            MessageBox.Show("Es läuft keine Prediction.");
            return false;
        }

        // existing is null for a new template.
        private void EditPrediction(PredictionTemplate existing)
        {
            // The using statement disposes the dialog after ShowDialog, because a form shown
            // modally is hidden rather than disposed when it closes.
            using var editor = new TemplateEditorForm(existing);
            if (editor.ShowDialog() == DialogResult.OK)
                Save(PredictionFile, predictionTemplates, existing, editor.Result);
        }

        private void EditPoll(PollTemplate existing)
        {
            using var editor = new PollTemplateEditorForm(existing);
            if (editor.ShowDialog() == DialogResult.OK)
                Save(PollFile, pollTemplates, existing, editor.Template);
        }

        private static List<T> LoadTemplates<T>(string file)
            => File.Exists(file) ? JsonSerializer.Deserialize<List<T>>(File.ReadAllText(file)) ?? new() : new();

        // Replaces existing by updated, or appends updated when existing isn't in the list.
        private void Save<T>(string file, List<T> items, T existing, T updated)
        {
            // IndexOf uses the type's Equals. For a new template existing is null, which is absent
            // unless a null entry was loaded, so updated is appended. E.g. editing the second of
            // three templates replaces index 1 and keeps the order.
            int index = items.IndexOf(existing);
            if (index < 0) items.Add(updated); else items[index] = updated;
            // The whole list is rewritten on each save.
            File.WriteAllText(file, JsonSerializer.Serialize(items, new JsonSerializerOptions { WriteIndented = true }));
            RefreshLists();
        }

        private void RefreshLists()
        {
            // Setting DataSource to null first makes the ListBox rebind to the same list instance,
            // and DisplayMember is set again after each rebind.
            lstPredictions.DataSource = null;
            lstPredictions.DataSource = predictionTemplates;
            lstPredictions.DisplayMember = "Name";
            lstPolls.DataSource = null;
            lstPolls.DataSource = pollTemplates;
            lstPolls.DisplayMember = "Name";
        }
    }
}
