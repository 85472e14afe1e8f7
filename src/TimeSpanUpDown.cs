/*
 * A WinForms spinner for a duration shown as a days:hours:minutes:seconds mask. Clicks and
 * Left/Right keys choose one of four two-character blocks. Up/Down keys and the arrow buttons
 * first re-read the text into parts and then step the chosen block, carrying into or borrowing
 * from higher blocks. Every change is written back through UpdateText, which reformats the text
 * and reselects the block. Value and SetValue convert between parts and TimeSpan.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
public class TimeSpanUpDown : UserControl
{
    private readonly MaskedTextBox txtBox;
    private readonly Button btnUp, btnDown, btnReset;
    /// <summary>
    /// parts is the source of truth for Value; hours are kept in 0-23 and minutes and seconds in
    /// 0-59, while days stop at 99, the most the two-digit mask shows.
    /// </summary>
    private int[] parts = new int[4]; // tage, stunden, minuten, sekunden
    /// <summary>
    /// Block index 0-3; SelectBlock maps it to character offset block*3 in the mask.
    /// </summary>
    private int currentBlock = 0; // Positionsindex: 0-3

    /// <summary>
    /// Built fresh from parts, e.g. {1,2,3,4} gives 1.02:03:04.
    /// </summary>
    public TimeSpan Value => new TimeSpan(parts[0], parts[1], parts[2], parts[3]);

    public TimeSpanUpDown()
    {
        Size = new Size(200, 25);

        txtBox = new MaskedTextBox
        {
            Mask = "00:00:00:00",
            PromptChar = '0',
            Location = new Point(0, 0),
            Width = 140,
            TextAlign = HorizontalAlignment.Center,
            ResetOnPrompt = false,
            ResetOnSpace = false,
            SkipLiterals = true
        };

        btnUp = new Button
        {
            Text = "▲",
            Font = new Font("Segoe UI", 3f),
            Location = new Point(150, 0),
            Size = new Size(20, 12),
            TabStop = false
        };

        btnDown = new Button
        {
            Text = "▼",
            Font = new Font("Segoe UI", 3f),
            Location = new Point(150, 13),
            Size = new Size(20, 12),
            TabStop = false
        };

        btnReset = new Button
        {
            Text = "⟳",
            Font = new Font("Segoe UI", 12f),
            Location = new Point(170, 0),
            Size = new Size(25, 25),
            TabStop = false
        };

        Controls.Add(btnReset);
        Controls.Add(txtBox);
        Controls.Add(btnUp);
        Controls.Add(btnDown);

        // Each block starts at 00, so the first parse yields all-zero parts.
        txtBox.Text = "00:00:00:00";

        // Zeitblock-Auswahl per Klick
        txtBox.Click += (s, e) =>
        {
            int pos = txtBox.SelectionStart;
            SelectBlock(GetBlockIndex(pos));
        };

        txtBox.KeyDown += TxtBox_KeyDown;
        // Keeps parts in step with typing, so Value reflects edits made directly in the box.
        txtBox.TextChanged += (s, e) => ParsePartsFromText();

        btnUp.Click += (s, e) =>
        {
            // Parsing first keeps digits typed since the last step from being overwritten by stale
            // parts.
            ParsePartsFromText();
            IncrementBlock(currentBlock, +1);
        };
        btnDown.Click += (s, e) =>
        {
            ParsePartsFromText();
            IncrementBlock(currentBlock, -1);
        };

        btnReset.Click += (s, e) =>
        {
            // Zeroes every block and redraws while keeping the current block selected.
            parts[0] = parts[1] = parts[2] = parts[3] = 0;
            UpdateText();
        };
    }

    /// <summary>
    /// Each colon counts with the block before it, so a click right after a block still selects it:
    /// position 2 gives 0 and position 5 gives 1.
    /// </summary>
    private int GetBlockIndex(int cursorPos)
    {
        // 0-1: Tage, 3-4: Stunden, 6-7: Minuten, 9-10: Sekunden
        if (cursorPos <= 2) return 0;
        if (cursorPos <= 5) return 1;
        if (cursorPos <= 8) return 2;
        return 3;
    }

    private void SelectBlock(int block)
    {
        currentBlock = block;
        int start = block * 3;
        // For example, block 2 selects characters 6 and 7.
        txtBox.Select(start, 2);
    }

    private void TxtBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.KeyCode == Keys.Left)
        {
            SelectBlock(Math.Max(0, currentBlock - 1));
            // Handled stops the box from moving the caret itself, so the block selection set here
            // stays in place.
            e.Handled = true;
        }
        else if (e.KeyCode == Keys.Right)
        {
            SelectBlock(Math.Min(3, currentBlock + 1));
            e.Handled = true;
        }
        else if (e.KeyCode == Keys.Up)
        {
            ParsePartsFromText();
            IncrementBlock(currentBlock, +1);
            e.Handled = true;
        }
        else if (e.KeyCode == Keys.Down)
        {
            ParsePartsFromText();
            IncrementBlock(currentBlock, -1);
            e.Handled = true;
        }
    }

    /// <summary>
    /// Needs exactly four colon-separated groups, otherwise parts stay unchanged. A group that
    /// fails to parse becomes 0, and days are not clamped here, so they keep whatever two digits
    /// the mask holds.
    /// </summary>
    private void ParsePartsFromText()
    {
        string[] split = txtBox.Text.Split(':');
        if (split.Length != 4) return;

        int.TryParse(split[0], out parts[0]);
        int.TryParse(split[1], out parts[1]);
        int.TryParse(split[2], out parts[2]);
        int.TryParse(split[3], out parts[3]);

        // A typed 75 in a block limited to 59 is read as 59.
        parts[1] = Clamp(parts[1], 0, 23); // Stunden max 23
        parts[2] = Clamp(parts[2], 0, 59); // Minuten max 59
        parts[3] = Clamp(parts[3], 0, 59); // Sekunden max 59
    }

    /// <summary>
    /// Steps one block and carries or borrows recursively. Branches that recurse return at once,
    /// since the inner call already ran UpdateText. For example, 00:23:59:59 plus one second
    /// cascades to 01:00:00:00, and 00:00:00:00 minus one second becomes 00:23:59:59.
    /// </summary>
    private void IncrementBlock(int block, int amount)
    {
        if (amount == 0) return;

        if (amount > 0)
        {
            switch (block)
            {
                case 3: // Sekunden
                    if (parts[3] < 59)
                        parts[3]++;
                    else
                    {
                        parts[3] = 0;
                        IncrementBlock(2, +1); // Minuten erhöhen
                        return;
                    }
                    break;
                case 2: // Minuten
                    if (parts[2] < 59)
                        parts[2]++;
                    else
                    {
                        parts[2] = 0;
                        IncrementBlock(1, +1); // Stunden erhöhen
                        return;
                    }
                    break;
                case 1: // Stunden
                    if (parts[1] < 23)
                        parts[1]++;
                    else
                    {
                        parts[1] = 0;
                        IncrementBlock(0, +1); // Tage erhöhen
                        return;
                    }
                    break;
                case 0: // Tage
                    // Like the borrow at zero below, the carry has already wrapped the lower blocks.
                    if (parts[0] < 99)
                        parts[0]++;
                    break;
            }
        }
        else // amount < 0
        {
            switch (block)
            {
                case 3: // Sekunden
                    if (parts[3] > 0)
                        parts[3]--;
                    else
                    {
                        parts[3] = 59;
                        IncrementBlock(2, -1); // Minuten reduzieren
                        return;
                    }
                    break;
                case 2: // Minuten
                    if (parts[2] > 0)
                        parts[2]--;
                    else
                    {
                        parts[2] = 59;
                        IncrementBlock(1, -1); // Stunden reduzieren
                        return;
                    }
                    break;
                case 1: // Stunden
                    if (parts[1] > 0)
                        parts[1]--;
                    else
                    {
                        parts[1] = 23;
                        IncrementBlock(0, -1); // Tage reduzieren
                        return;
                    }
                    break;
                case 0: // Tage
                    // At zero days the borrow has already wrapped the lower blocks to 23:59:59.
                    if (parts[0] > 0)
                        parts[0]--;
                    break;
            }
        }

        UpdateText();
    }

    /// <summary>
    /// Setting Text fires TextChanged, so ParsePartsFromText re-reads the same values; reselecting
    /// keeps the highlighted block after the redraw.
    /// </summary>
    private void UpdateText()
    {
        txtBox.Text = $"{parts[0]:00}:{parts[1]:00}:{parts[2]:00}:{parts[3]:00}";
        SelectBlock(currentBlock);
    }

    public void SetValue(TimeSpan value)
    {
        // Only whole seconds are kept and days stop at 99; Milliseconds are dropped. Negative
        // spans would produce negative parts.
        parts[0] = Math.Min(value.Days, 99);
        // For non-negative spans these components already lie in 0-23 and 0-59.
        parts[1] = value.Hours;
        parts[2] = value.Minutes;
        parts[3] = value.Seconds;
        UpdateText();
    }

    /// <summary>
    /// Bounds the value to [min, max]; for example, 75 with bounds 0 and 59 gives 59.
    /// </summary>
    private int Clamp(int value, int min, int max) => Math.Min(max, Math.Max(min, value));
}
