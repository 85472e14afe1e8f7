/*
 * Builds a bingo board from item lines, one item per line, shows it as a grid of clickable cells,
 * and keeps it in step with the board held by BingoManager, which the overlay page reads. Rows and
 * columns run from 2 to 7 and set the cell count, and the lines are padded with blanks or cut to
 * fit. Build and Publish pass the title, size and items to BingoManager. Resizing and shuffling
 * only rebuild the displayed grid, which reads the existing check states by index. A click flips
 * both the cell and the manager's entry at that index. Templates store a name, the size and the
 * raw item lines through BingoTemplateStore.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Core;

namespace App
{
    public class BingoTab : UserControl
    {
        private TextBox txtTitle;
        private NumericUpDown nudRows, nudCols;
        private TextBox   txtItems;
        /// <summary>
        /// Rebuilt from scratch on each build; its children are BingoCell controls, which
        /// RefreshButtonStates finds again by type.
        /// </summary>
        private TableLayoutPanel tblGrid;
        private Button btnBuild, btnPublish;

        private Button btnShuffle, btnAllOn, btnAllOff, btnCopyUrl;

        private ComboBox cmbTemplates;
        private TextBox txtTemplateName;
        private Button btnSaveTemplate, btnLoadTemplate, btnDeleteTemplate;
        public BingoTab()
        {
            
            InitializeUI();
        }

        private void InitializeUI()
        {
            Dock = DockStyle.Fill;

            // Oben Titel/Zeilen/Spalten/Publish
            var lblTitle = new Label { Text = "Titel:", Left = 10, Top = 12, Width = 40 };
            txtTitle     = new TextBox { Left = 55, Top = 8,  Width = 260, Text = "Bingo" };

            var lblRows = new Label { Text = "Zeilen:", Left = 330, Top = 12, Width = 50 };
            nudRows     = new NumericUpDown { Left = 380, Top = 8, Width = 60, Minimum = 2, Maximum = 7, Value = 5 };

            var lblCols = new Label { Text = "Spalten:", Left = 450, Top = 12, Width = 60 };
            nudCols     = new NumericUpDown { Left = 515, Top = 8, Width = 60, Minimum = 2, Maximum = 7, Value = 5 };

            btnBuild   = new Button { Left = 590, Top = 6, Width = 110, Text = "Grid erstellen" };
            btnPublish = new Button { Left = 705, Top = 6, Width = 110, Text = "Publish/Live" };

            // Mitte: linke Seite = Items-Editor
            txtItems = new TextBox {
                Left = 10, Top = 40, Width = 380, Height = 400,
                Multiline = true, ScrollBars = ScrollBars.Vertical,
                Font = new Font("Consolas", 10),
                AcceptsReturn = true
            };

            // Unter dem Editor: Controls
            btnShuffle = new Button { Left = 10,  Top = 445, Width = 100, Text = "Mischen" };
            btnAllOn   = new Button { Left = 115, Top = 445, Width = 100, Text = "Alle ✔" };
            btnAllOff  = new Button { Left = 220, Top = 445, Width = 100, Text = "Alle ✖" };
            btnCopyUrl = new Button { Left = 325, Top = 445, Width = 150, Text = "OBS-URL kopieren" };

            // Rechte Seite = Live-Grid
            tblGrid = new TableLayoutPanel {
                Left = 400, Top = 40, Width = 420, Height = 400,
                BackColor = System.Drawing.Color.White,
                CellBorderStyle = TableLayoutPanelCellBorderStyle.Single
            };

            Controls.AddRange(new Control[] {
                lblTitle, txtTitle, lblRows, nudRows, lblCols, nudCols, btnBuild, btnPublish, txtItems,
                btnShuffle, btnAllOn, btnAllOff, btnCopyUrl, tblGrid
            });

            // Events
            btnBuild.Click += (_, __) => BuildButtonsFromText();
            btnPublish.Click += (_, __) => PublishOverlay();
            btnShuffle.Click += (_,__) => ShuffleItems();
            // Sets every check in the manager, then copies the states onto the displayed cells.
            btnAllOn.Click   += (_,__) => { BingoManager.SetCheckedAll(true);  RefreshButtonStates(); };
            btnAllOff.Click  += (_,__) => { BingoManager.SetCheckedAll(false); RefreshButtonStates(); };
            // Copies the overlay address; a clipboard failure is ignored so that the instructions
            // box still appears.
            btnCopyUrl.Click += (_,__) => {
                try { Clipboard.SetText("http://localhost:7070/bingo"); } catch { }
                MessageBox.Show(
                    "OBS → Browser Source:\nhttp://localhost:7070/bingo\nBreite: 600, Höhe: 600\n Eventuell den Background von Rgba auf white stellen. \n",
                    "Bingo Overlay", MessageBoxButtons.OK, MessageBoxIcon.Information);
            };
            // A size change rebuilds only the grid. The manager's board keeps its old size until
            // Build or Publish, and any cell past its length shows unchecked.
            nudRows.ValueChanged += (_,__) => BuildButtonsFromText(resetChecks: false);
            nudCols.ValueChanged += (_,__) => BuildButtonsFromText(resetChecks: false);
            // ---- Template UI Row ----
            var lblTemplate = new Label { Text = "Template:", Left = 10, Top = 480, Width = 70 };
            cmbTemplates = new ComboBox { Left = 80, Top = 476, Width = 220, DropDownStyle = ComboBoxStyle.DropDownList };
            txtTemplateName = new TextBox { Left = 310, Top = 476, Width = 180 };

            btnSaveTemplate = new Button { Left = 500, Top = 474, Width = 90,  Text = "Speichern" };
            btnLoadTemplate = new Button { Left = 595, Top = 474, Width = 90,  Text = "Laden" };
            btnDeleteTemplate = new Button { Left = 690, Top = 474, Width = 90, Text = "Löschen" };

            Controls.AddRange(new Control[] {
                lblTemplate, cmbTemplates, txtTemplateName, btnSaveTemplate, btnLoadTemplate, btnDeleteTemplate
            });

            RefreshTemplateList();

            // Events
            btnSaveTemplate.Click += (_, __) =>
            {
                // An empty name box falls back to the name selected in the list, so the template
                // is saved under that name.
                string name = (txtTemplateName.Text ?? "").Trim();
                if (string.IsNullOrWhiteSpace(name))
                {
                    // Falls leeres Textfeld: versuche ausgewählten Namen zu verwenden
                    name = cmbTemplates.SelectedItem as string ?? "";
                    if (string.IsNullOrWhiteSpace(name))
                    {
                        MessageBox.Show("Bitte einen Template-Namen eingeben.", "Hinweis", MessageBoxButtons.OK, MessageBoxIcon.Information);
                        return;
                    }
                }

                int rows = (int)nudRows.Value;
                int cols = (int)nudCols.Value;
                var items = (txtItems.Lines ?? Array.Empty<string>()).ToList();
                // The raw lines are stored, not padded or cut to rows times columns.
                var fixedItems = items.Select(s => s ?? "").ToList();

                var tpl = new BingoTemplate { Name = name, Rows = rows, Cols = cols, Items = fixedItems };
                try
                {
                    BingoTemplateStore.Save(tpl);
                    // Reloads the names and selects the one just saved, ignoring case.
                    RefreshTemplateList(selectName: name);
                    MessageBox.Show($"Template „{name}“ gespeichert.", "OK", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                catch (Exception ex)
                {
                    MessageBox.Show($"Konnte Template nicht speichern:\n{ex.Message}", "Fehler", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            };

            btnLoadTemplate.Click += (_, __) =>
            {
                string selected = cmbTemplates.SelectedItem as string;
                if (string.IsNullOrWhiteSpace(selected))
                {
                    MessageBox.Show("Bitte ein Template auswählen.", "Hinweis", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }

                var tpl = BingoTemplateStore.Get(selected);
                if (tpl == null)
                {
                    MessageBox.Show("Template nicht gefunden.", "Fehler", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return;
                }

                // UI aktualisieren
                txtTitle.Text  = tpl.Name;
                // The size is clamped to the 2 to 7 range, so a stored 9 becomes 7. Setting the
                // value fires ValueChanged, which rebuilds the grid with the old lines before the
                // new lines are assigned below. The final build afterwards resets the board.
                nudRows.Value  = Math.Max((int)nudRows.Minimum, Math.Min((int)nudRows.Maximum, tpl.Rows));
                nudCols.Value  = Math.Max((int)nudCols.Minimum, Math.Min((int)nudCols.Maximum, tpl.Cols));
                txtItems.Lines = (tpl.Items ?? new List<string>()).ToArray();

                // Grid neu bauen (Items evtl. auf gesetzte Größe auffüllen/kappen)
                BuildButtonsFromText();
            };

            btnDeleteTemplate.Click += (_, __) =>
            {
                string selected = cmbTemplates.SelectedItem as string;
                if (string.IsNullOrWhiteSpace(selected)) return;

                var confirm = MessageBox.Show($"Template „{selected}“ wirklich löschen?", "Löschen", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
                if (confirm == DialogResult.Yes)
                {
                    // The list is reloaded afterwards, which selects the first remaining name if
                    // there is one.
                    BingoTemplateStore.Delete(selected);
                    RefreshTemplateList();
                }
            };

            // Voreinstellung: 25 Felder (Feld 1..25)
            txtItems.Text = string.Join(Environment.NewLine, Enumerable.Range(1, 25).Select(i => $"Feld {i}"));
            BuildButtonsFromText();
            PublishOverlay(); // direkt setzen, damit /bingo etwas ausliefert
        }
        
        /// <summary>
        /// Shuffles the item lines and redraws the grid without resetting the manager's board.
        /// </summary>
        private void ShuffleItems()
        {
            var lines = (txtItems.Lines ?? Array.Empty<string>()).Where(l => l != null).ToList();
            var rnd = new Random();
            // Fisher–Yates shuffle: walking down from the last line, each line swaps with a random
            // line at or before it. With three lines, i=2 picks j from 0 to 2, then i=1 picks j
            // from 0 to 1. Checks stay on their positions while the texts move.
            for (int i = lines.Count - 1; i > 0; i--)
            {
                int j = rnd.Next(i + 1);
                (lines[i], lines[j]) = (lines[j], lines[i]);
            }
            txtItems.Lines = lines.ToArray();
            BuildButtonsFromText(resetChecks: false); // Board (inkl. Checks) bleibt – nur Grid neu
        }

        /// <summary>
        /// Fits the lines to rows times columns. For 5 by 5, 20 lines get 5 blank lines appended,
        /// and 30 lines keep only the first 25. With resetChecks false, the manager keeps its
        /// current board.
        /// </summary>
        private void BuildButtonsFromText(bool resetChecks = true)
        {
            int rows = (int)nudRows.Value;
            int cols = (int)nudCols.Value;

            var items = (txtItems.Lines ?? Array.Empty<string>()).ToList();
            int need = rows * cols;
            if (items.Count < need) items.AddRange(Enumerable.Repeat("", need - items.Count));
            if (items.Count > need) items = items.Take(need).ToList();

            // Board im Manager aktualisieren (Überschriften etc.)
            if (resetChecks)
                BingoManager.SetBoard(txtTitle.Text, rows, cols, items);

            // Grid neu bauen
            tblGrid.SuspendLayout();
            tblGrid.Controls.Clear();
            tblGrid.ColumnStyles.Clear();
            tblGrid.RowStyles.Clear();

            tblGrid.ColumnCount = cols;
            tblGrid.RowCount    = rows;
            for (int c = 0; c < cols; c++)
                tblGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f / cols));
            for (int r = 0; r < rows; r++)
                tblGrid.RowStyles.Add(new RowStyle(SizeType.Percent, 100f / rows));

            for (int i = 0; i < need; i++)
            {
                // The break hints apply only to the displayed text; the manager receives the raw
                // lines.
                string txt = NormalizeBreaks(items[i]);
                var cell = CreateBingoCell(txt, i);
                // Cells are placed row by row: with 5 columns, index 7 lands in column 2, row 1.
                tblGrid.Controls.Add(cell, i % cols, i / cols);
            }

            tblGrid.ResumeLayout();
        }
        /// <summary>
        /// The cell's first state comes from the manager's cell at the same index; a missing board,
        /// or an index past its cells, starts unchecked.
        /// </summary>
        private Control CreateBingoCell(string text, int index)
        {
            // Ist dieses Feld aktuell abgehakt?
            var board = BingoManager.GetBoard();
            bool on = board?.Cells.ElementAtOrDefault(index)?.Checked == true;

            var cell = new BingoCell(index, text, on) { Dock = DockStyle.Fill };
            // The cell has already flipped its own state before raising Toggled; this applies the
            // same flip to the manager's entry at that index.
            cell.Toggled += (_, __) =>
            {
                // Klick toggelt DIREKT den Manager:
                BingoManager.Toggle(index);
            };
            return cell;
        }
        

        /// <summary>
        /// Copies the manager's check states onto the displayed cells. Cells whose index lies
        /// outside the board are skipped, as happens after a resize without a reset.
        /// </summary>
        private void RefreshButtonStates()
        {
            var b = BingoManager.GetBoard();
            if (b == null) return;
            foreach (Control c in tblGrid.Controls)
            {
                if (c is BingoCell bc && bc.Index >= 0 && bc.Index < b.Cells.Count)
                    bc.SetChecked(b.Cells[bc.Index].Checked);
            }
        }

        /// <summary>
        /// Pads and cuts the lines the same way as BuildButtonsFromText. It then sets the board and
        /// pushes the new states onto the existing cells without rebuilding them.
        /// </summary>
        private void PublishOverlay()
        {
            int rows = (int)nudRows.Value;
            int cols = (int)nudCols.Value;
            var items = (txtItems.Lines ?? Array.Empty<string>()).ToList();
            int need = rows * cols;
            if (items.Count < need) items.AddRange(Enumerable.Repeat("", need - items.Count));
            if (items.Count > need) items = items.Take(need).ToList();

            BingoManager.SetBoard(txtTitle.Text, rows, cols, items); // setzt Checks neu auf 0
            RefreshButtonStates(); 
        }
        
        /// <summary>
        /// Names are de-duplicated ignoring case and then sorted. Clearing the items drops the
        /// selection, so when no name is given the first entry is picked whenever the list has one.
        /// A given name that is not found leaves nothing selected.
        /// </summary>
        private void RefreshTemplateList(string? selectName = null)
        {
            var names = BingoTemplateStore.GetAll()
                .Select(t => t.Name)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(s => s)
                .ToList();

            cmbTemplates.Items.Clear();
            cmbTemplates.Items.AddRange(names.Cast<object>().ToArray());

            if (!string.IsNullOrWhiteSpace(selectName))
            {
                cmbTemplates.SelectedItem = names.FirstOrDefault(n => n.Equals(selectName, StringComparison.OrdinalIgnoreCase));
            }
            else if (names.Count > 0 && cmbTemplates.SelectedIndex < 0)
            {
                cmbTemplates.SelectedIndex = 0;
            }
        }
        /// <summary>
        /// Blank or whitespace-only items become empty cells. A comma followed by a space becomes a
        /// comma and a line break, so "a, b" shows on two lines.
        /// </summary>
        private static string NormalizeBreaks(string s)
        {
            if (string.IsNullOrWhiteSpace(s)) return string.Empty;

            s = s.Replace("/", "/\u200B"); // weicher Umbruch: “Warriors\/\u200BMages\/…”
            s = s.Replace("-", "\u00AD");  // soft hyphen: trennt “Killshot” als “Kill-\nshot”
            s = s.Replace(", ", ",\n");    // bevorzugt hinter Komma umbrechen
            return s;
        }
    }
    // ---------- Render-Zelle ----------
    internal sealed class BingoCell : Panel
{
    /// <summary>
    /// Index is the cell's row-by-row position on the board and ties clicks back to BingoManager;
    /// the background, border and text are all painted in OnPaint.
    /// </summary>
    public int Index { get; }
    public string CellText { get; private set; }
    public bool IsChecked { get; private set; }

    public event EventHandler? Toggled;

    public BingoCell(int index, string text, bool isChecked = false)
    {
        // Double buffering cuts flicker on the repaints that every state or size change triggers.
        this.DoubleBuffered = true;
        Index     = index;
        CellText  = text ?? string.Empty;
        IsChecked = isChecked;

        BackColor = Color.White;
        ForeColor = Color.Black;
        BorderStyle = BorderStyle.None;
        Padding = new Padding(6);
        Cursor = Cursors.Hand;

        MouseClick += (_,__) => Toggle();
        // Each size change repaints the cell, because the font size is worked out from the cell
        // size on every paint.
        Resize     += (_,__) => Invalidate();
    }

    /// <summary>
    /// Only replaces the text and repaints; the font is fitted at paint time.
    /// </summary>
    public void SetText(string text)
    {
        CellText = text ?? string.Empty;
        Invalidate();
    }

    public void SetChecked(bool on)
    {
        IsChecked = on;
        Invalidate();
    }

    /// <summary>
    /// The state is flipped and the cell repainted before Toggled is raised, so handlers already
    /// see the new IsChecked.
    /// </summary>
    private void Toggle()
    {
        IsChecked = !IsChecked;
        Invalidate();
        Toggled?.Invoke(this, EventArgs.Empty);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);

        // Hintergrund
        using (var bg = new SolidBrush(IsChecked ? Color.FromArgb(255, 216, 77) : Color.White))
            e.Graphics.FillRectangle(bg, ClientRectangle);

        // Rand (dezent)
        using (var border = new Pen(Color.FromArgb(200,200,200)))
            e.Graphics.DrawRectangle(border, new Rectangle(0,0,Width-1,Height-1));

        // Bereich für Text
        var client = new Rectangle(
            Padding.Left,
            Padding.Top,
            Math.Max(0, Width  - Padding.Horizontal),
            Math.Max(0, Height - Padding.Vertical)
        );
        // A cell narrower or shorter than its padding gets only its background and border.
        if (client.Width <= 0 || client.Height <= 0) return;

        // TextRenderer-Flags
        var flags = TextFormatFlags.WordBreak
                  | TextFormatFlags.NoPadding
                  | TextFormatFlags.VerticalCenter
                  | TextFormatFlags.HorizontalCenter;

        // Schrift automatisch verkleinern, bis Text in Client-Rect passt
        int startSize = Math.Max(10, Math.Min(48, (int)(client.Height * 0.60)));
        Font? fontChosen = null;

        // Tries each size down to 8 and keeps the first one whose wrapped text fits both width and
        // height. The proposed height is unbounded, so only wrapping limits the width, and a
        // single word wider than the cell can keep every size from fitting.
        for (int size = startSize; size >= 8; size--)
        {
            using var test = new Font("Segoe UI", size, FontStyle.Bold);
            var propose   = new Size(client.Width, int.MaxValue); // Wrap in Breite
            var measured  = TextRenderer.MeasureText(e.Graphics, CellText, test, propose, flags);

            if (measured.Width <= client.Width && measured.Height <= client.Height)
            {
                // Cloned because the test font is disposed at the end of each loop pass.
                fontChosen = (Font)test.Clone();
                break;
            }
        }

        // When no size fits, the text is drawn at size 8 anyway.
        fontChosen ??= new Font("Segoe UI", 8, FontStyle.Bold);

        // Text zeichnen
        TextRenderer.DrawText(
            e.Graphics,
            CellText,
            fontChosen,
            client,
            this.ForeColor,
            flags
        );
        // A new font is created on every paint and released here once the text is drawn.
        fontChosen.Dispose();
    }
}

    
}
