/*
 * Keeps one process-wide bingo board in a static field, guarded by a single lock. SetBoard builds
 * a complete new board from the given texts, padded or cut to rows*cols, and swaps it in under the
 * lock. Toggle, SetCheckedAll and ShuffleTexts change the current board in place and refresh
 * LastUpdated. GetBoard hands out a deep copy, so callers cannot change the shared cells outside
 * the lock.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Core
{
    /// <summary>
    /// Cells are indexed as row*Cols + col. For example, row 1, column 2 on a 5x5 board is index 7.
    /// </summary>
    public sealed class BingoBoard
    {
        public string Title { get; set; } = "Bingo";
        public int Rows { get; set; } = 5;
        public int Cols { get; set; } = 5;
        // Länge = Rows*Cols in row-major Ordnung
        public List<BingoCell> Cells { get; set; } = new();
        /// <summary>
        /// Set when a board is built and refreshed by every BingoManager method that changes the
        /// board.
        /// </summary>
        public DateTime LastUpdated { get; set; } = DateTime.UtcNow;
    }

    public sealed class BingoCell
    {
        public string Text { get; set; } = "";
        public bool Checked { get; set; }
    }

    public static class BingoManager
    {
        /// <summary>
        /// Stays null until the first SetBoard. Until then every other method returns without doing
        /// anything.
        /// </summary>
        private static BingoBoard? _board;
        private static readonly object _lock = new();

        /// <summary>
        /// The copy is made inside the lock, so it is a consistent snapshot even while other
        /// threads toggle cells.
        /// </summary>
        public static BingoBoard? GetBoard()
        {
            lock (_lock)
            {
                if (_board == null) return null;
                // tiefe Kopie zurückgeben
                return new BingoBoard
                {
                    Title = _board.Title,
                    Rows = _board.Rows,
                    Cols = _board.Cols,
                    Cells = _board.Cells.Select(c => new BingoCell { Text = c.Text, Checked = c.Checked }).ToList(),
                    LastUpdated = _board.LastUpdated
                };
            }
        }

        /// <summary>
        /// Blank or null texts become empty cells. Previous check marks are not carried over,
        /// because every new cell starts unchecked.
        /// </summary>
        public static void SetBoard(string title, int rows, int cols, IEnumerable<string> texts, bool centerFree)
        {
            var list = texts.Select(t => (t ?? "").Trim()).ToList();

            // For example, a 3x3 board given 4 texts gets 5 empty strings appended, and 12 texts
            // are cut to the first 9.
            int total = rows * cols;
            // auf gewünschte Größe auffüllen/trunkieren
            if (list.Count < total) list.AddRange(Enumerable.Repeat("", total - list.Count));
            if (list.Count > total) list = list.Take(total).ToList();

            // optional: Mitte FREE (nur bei ungerader Rows/Cols sinnvoll)
            if (centerFree && rows % 2 == 1 && cols % 2 == 1)
            {
                // With odd rows and cols, total is odd and total/2 is the center cell: a 5x5 board
                // gives 25/2 = 12, which is row 2, column 2. "FREE" is placed only when that cell
                // is blank, so a supplied text is kept.
                int mid = total / 2;
                list[mid] = string.IsNullOrWhiteSpace(list[mid]) ? "FREE" : list[mid];
            }

            var board = new BingoBoard
            {
                Title = string.IsNullOrWhiteSpace(title) ? "Bingo" : title.Trim(),
                Rows = rows,
                Cols = cols,
                Cells = list.Select(t => new BingoCell { Text = t, Checked = false }).ToList(),
                LastUpdated = DateTime.UtcNow
            };

            // The board is fully built before the lock is taken, so a reader sees either the old
            // board or the complete new one.
            lock (_lock) { _board = board; }
        }
        
        /// <summary>
        /// Same as the overload above, but without the free center cell.
        /// </summary>
        public static void SetBoard(string title, int rows, int cols, IEnumerable<string> texts)
        { 
            var list = texts.Select(t => (t ?? "").Trim()).ToList();

            int total = rows * cols;
            // auf gewünschte Größe auffüllen/trunkieren
            if (list.Count < total) list.AddRange(Enumerable.Repeat("", total - list.Count));
            if (list.Count > total) list = list.Take(total).ToList();

            // NEUES Board mit Template-Daten
            var board = new BingoBoard
            {
                Title = string.IsNullOrWhiteSpace(title) ? "Bingo" : title.Trim(),
                Rows = rows,
                Cols = cols,
                Cells = list.Select(t => new BingoCell { Text = t, Checked = false }).ToList(),
                LastUpdated = DateTime.UtcNow
            };

            lock (_lock) { _board = board; }
        }

        /// <summary>
        /// With set null the cell flips. Otherwise it is forced to the given value. A missing board
        /// or an out-of-range index is silently ignored.
        /// </summary>
        public static void Toggle(int index, bool? set = null)
        {
            lock (_lock)
            {
                if (_board == null) return;
                if (index < 0 || index >= _board.Cells.Count) return;
                _board.Cells[index].Checked = set ?? !_board.Cells[index].Checked;
                _board.LastUpdated = DateTime.UtcNow;
            }
        }

        public static void SetCheckedAll(bool value)
        {
            lock (_lock)
            {
                if (_board == null) return;
                foreach (var c in _board.Cells) c.Checked = value;
                _board.LastUpdated = DateTime.UtcNow;
            }
        }
        
        public static void ShuffleTexts()
        {
            lock (_lock)
            {
                if (_board == null) return;

                var rnd = new Random();
                var texts = _board.Cells.Select(c => c.Text).ToList();
                // Fisher–Yates shuffle: walking down from the last position, each i swaps with a
                // random j in 0..i. For 25 cells that means 24 swaps.
                for (int i = texts.Count - 1; i > 0; i--)
                {
                    int j = rnd.Next(i + 1);
                    (texts[i], texts[j]) = (texts[j], texts[i]);
                }

                // texts was taken from these same cells, so both lists have the same length. Only
                // the texts move; every check mark is cleared.
                for (int i = 0; i < _board.Cells.Count; i++)
                {
                    _board.Cells[i].Text = texts[i];
                    // Haken zurücksetzen – fühlt sich nach "neuer Runde" richtig an
                    _board.Cells[i].Checked = false;
                }

                _board.LastUpdated = DateTime.UtcNow;
            }
        }
    }
}
