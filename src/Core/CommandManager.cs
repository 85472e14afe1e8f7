/*
 * Reads and writes the command definition list as JSON in commands.json next to the executable,
 * replacing the whole file on each save.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using Shared;

namespace Core
{
    public static class CommandManager
    {
        private static string filePath = Path.Combine(AppContext.BaseDirectory, "commands.json");

        public static List<CommandDefinition> Load()
        {
            // A missing file yields an empty list rather than an error, so a first run starts with
            // no commands.
            if (!File.Exists(filePath)) return new List<CommandDefinition>();
            var json = File.ReadAllText(filePath);
            return JsonSerializer.Deserialize<List<CommandDefinition>>(json);
        }

        public static void Save(List<CommandDefinition> commands)
        {
            var json = JsonSerializer.Serialize(commands, new JsonSerializerOptions
            {
                WriteIndented = true
            });
            File.WriteAllText(filePath, json);
        }
    }
}
