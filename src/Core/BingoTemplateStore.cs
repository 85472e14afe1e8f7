/*
 * Stores bingo templates as one JSON array in bingo_templates.json, in the application's base
 * directory. Every call reads the file again; nothing is cached. GetAll merges entries whose names
 * differ only in case, keeping the newest by UpdatedAt, and sorts them by name. Save and Delete
 * build on GetAll, change the list and rewrite the whole file. All three share one lock.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace Core
{
    public sealed class BingoTemplate
    {
        public string Name { get; set; } = "";
        public int Rows { get; set; }       // z.B. 5
        public int Cols { get; set; }       // z.B. 5
        public List<string> Items { get; set; } = new();
        public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
        public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;
    }

    public static class BingoTemplateStore
    {
        private static readonly object _lock = new();
        private static readonly JsonSerializerOptions _json = new() { WriteIndented = true };
        private static string FilePath =>
            Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "bingo_templates.json");

        public static IReadOnlyList<BingoTemplate> GetAll()
        {
            lock (_lock)
            {
                // A missing file, or any read or parse error caught below, gives an empty list.
                // Save and Delete build on this result, so a file that fails to parse is replaced
                // when they write.
                if (!File.Exists(FilePath)) return Array.Empty<BingoTemplate>();
                try
                {
                    // If two entries named "Party" and "party" exist, only the one with the later
                    // UpdatedAt is returned.
                    var list = JsonSerializer.Deserialize<List<BingoTemplate>>(File.ReadAllText(FilePath), _json)
                               ?? new List<BingoTemplate>();

                    // optional: dedupe per Name (falls mal jemand manuell gebastelt hat)
                    return list
                        .GroupBy(t => t.Name, StringComparer.OrdinalIgnoreCase)
                        .Select(g => g.OrderByDescending(x => x.UpdatedAt).First())
                        .OrderBy(t => t.Name, StringComparer.OrdinalIgnoreCase)
                        .ToList();
                }
                catch { return Array.Empty<BingoTemplate>(); }
            }
        }

        public static void Save(BingoTemplate tpl)
        {
            // Checked before taking the lock, so a bad name throws without touching the file.
            if (string.IsNullOrWhiteSpace(tpl.Name)) throw new ArgumentException("Template-Name darf nicht leer sein.");

            // C# lock is reentrant for the same thread, so the nested lock inside GetAll does not
            // deadlock here.
            lock (_lock)
            {
                var all = GetAll().ToList();
                var existing = all.FirstOrDefault(x => string.Equals(x.Name, tpl.Name, StringComparison.OrdinalIgnoreCase));

                // existing comes from the freshly read list, so changing it changes what gets
                // written. The stored Name casing and CreatedAt are kept, and Items is copied into
                // a new list.
                if (existing != null)
                {
                    existing.Rows = tpl.Rows;
                    existing.Cols = tpl.Cols;
                    existing.Items = tpl.Items.ToList();
                    existing.UpdatedAt = DateTime.UtcNow;
                }
                else
                {
                    // The caller's own object is stamped and added to the list, so its timestamps
                    // change as well.
                    tpl.CreatedAt = DateTime.UtcNow;
                    tpl.UpdatedAt = tpl.CreatedAt;
                    all.Add(tpl);
                }

                // The merged, deduplicated list from GetAll is what gets written, so duplicates in
                // the file disappear on any save.
                File.WriteAllText(FilePath, JsonSerializer.Serialize(all, _json));
            }
        }

        public static void Delete(string name)
        {
            lock (_lock)
            {
                var all = GetAll().ToList();
                all.RemoveAll(x => string.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase));
                // The file is rewritten even when no name matched. If it did not exist, an empty
                // array is created.
                File.WriteAllText(FilePath, JsonSerializer.Serialize(all, _json));
            }
        }

        /// <summary>
        /// Not locked itself; GetAll takes the lock and returns a fresh list on each call.
        /// </summary>
        public static BingoTemplate? Get(string name)
            => GetAll().FirstOrDefault(x => string.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase));
    }
}
