/*
 * Loads and stores the application settings as indented JSON in AppConfig.json beside the
 * executable, each save rewriting the whole file.
 */
using System;
using System.IO;
using System.Text.Json;
using Shared;


namespace Core
{
    public static class ConfigManager
    {
        private static string configPath = Path.Combine(AppContext.BaseDirectory, "AppConfig.json");

        public static AppConfig Load()
        {
            // With no file yet, a default-constructed config is returned.
            if (!File.Exists(configPath)) return new AppConfig();
            var json = File.ReadAllText(configPath);
            return JsonSerializer.Deserialize<AppConfig>(json);
        }

        public static void Save(AppConfig config)
        {
            string json = JsonSerializer.Serialize(config, new JsonSerializerOptions { WriteIndented = true });
            File.WriteAllText(configPath, json);
        }
    }

}
