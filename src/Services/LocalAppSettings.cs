/*
 * Stores a small set of user preferences in settings.json under the runtime data folder: theme,
 * profile storage folder, activity log retention and a first-launch flag. Each setter reads the
 * whole file through Load, changes one field and writes everything back through Save, so the other
 * fields survive. Every public member swallows all exceptions. Getters fall back to defaults
 * (Dark, empty string, "Forever", false), and setters silently leave the file as it was.
 */
using System.IO;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using Wpf.Ui.Appearance;

namespace ADTermPro.Services
{
    public static class LocalAppSettings
    {
        /// <summary>
        /// Computed once, when the class is first used, and reused for every read, write and
        /// delete.
        /// </summary>
        private static readonly string SettingsPath = RuntimeDataPaths.File("settings.json");

        public static ApplicationTheme GetTheme()
        {
            try
            {
                // A missing file gives Dark, and a read or JSON error also reaches Dark through
                // the catch.
                if (!File.Exists(SettingsPath)) return ApplicationTheme.Dark;
                var settings = JsonSerializer.Deserialize<ThemeSettings>(File.ReadAllText(SettingsPath));
                // The match is case-insensitive, and any other value, null included, gives Dark.
                return string.Equals(settings?.Theme, "Light", StringComparison.OrdinalIgnoreCase) ? ApplicationTheme.Light : ApplicationTheme.Dark;
            }
            catch { return ApplicationTheme.Dark; }
        }

        public static void SetTheme(ApplicationTheme theme)
        {
            try
            {
                // The folders are created before Load and Save, so the write has a folder to go
                // into.
                RuntimeDataPaths.EnsureAppDirectories();
                var settings = Load();
                settings.Theme = theme == ApplicationTheme.Light ? "Light" : "Dark";
                Save(settings);
            }
            catch { }
        }

        public static string GetProfileStorageFolder()
        {
            try
            {
                var settings = Load();
                // The stored value is trimmed, and a null stored value comes back as an empty
                // string.
                return settings.ProfileStorageFolder?.Trim() ?? string.Empty;
            }
            catch { return string.Empty; }
        }

        public static void SetProfileStorageFolder(string folder)
        {
            try
            {
                RuntimeDataPaths.EnsureAppDirectories();
                var settings = Load();
                settings.ProfileStorageFolder = folder?.Trim() ?? string.Empty;
                Save(settings);
            }
            catch { }
        }

        public static string GetActivityLogRetention()
        {
            try
            {
                var settings = Load();
                // Only the four exact strings pass, after trimming. Matching is case-sensitive, so
                // "30 Days" falls back to "Forever".
                return settings.ActivityLogRetention?.Trim() switch
                {
                    "30 days" => "30 days",
                    "60 days" => "60 days",
                    "90 days" => "90 days",
                    "Forever" => "Forever",
                    _ => "Forever"
                };
            }
            catch { return "Forever"; }
        }

        /// <summary>
        /// "Forever" maps to null, meaning no day count. For example, a stored "60 days" gives 60.
        /// </summary>
        public static int? GetActivityLogRetentionDays()
        {
            return GetActivityLogRetention() switch
            {
                "30 days" => 30,
                "60 days" => 60,
                "90 days" => 90,
                _ => null
            };
        }

        public static void SetActivityLogRetention(string retention)
        {
            try
            {
                RuntimeDataPaths.EnsureAppDirectories();
                var settings = Load();
                // The input is not trimmed and must match exactly, so " 30 days" is saved as
                // "Forever".
                settings.ActivityLogRetention = retention is "30 days" or "60 days" or "90 days" or "Forever"
                    ? retention
                    : "Forever";
                Save(settings);
            }
            catch { }
        }

        public static void Reset()
        {
            try
            {
                // Deleting the file returns every setting to its default on the next read.
                if (File.Exists(SettingsPath)) File.Delete(SettingsPath);
            }
            catch { }
        }

        public static bool GetHasCompletedFirstLaunch()
        {
            try
            {
                // Repeats Load's checks but keeps its own catch, so an empty or whitespace-only
                // file gives false.
                if (!File.Exists(SettingsPath)) return false;
                var json = File.ReadAllText(SettingsPath);
                if (string.IsNullOrWhiteSpace(json)) return false;
                var settings = JsonSerializer.Deserialize<ThemeSettings>(json);
                return settings?.HasCompletedFirstLaunch ?? false;
            }
            catch { return false; }
        }

        public static void SetHasCompletedFirstLaunch(bool hasCompleted)
        {
            try
            {
                RuntimeDataPaths.EnsureAppDirectories();
                var settings = Load();
                settings.HasCompletedFirstLaunch = hasCompleted;
                Save(settings);
            }
            catch { }
        }

        /// <summary>
        /// Throws on read or JSON errors. Because it runs before Save, a corrupt file makes each
        /// setter fail without overwriting it.
        /// </summary>
        private static ThemeSettings Load()
        {
            if (!File.Exists(SettingsPath)) return new ThemeSettings();
            var json = File.ReadAllText(SettingsPath);
            if (string.IsNullOrWhiteSpace(json)) return new ThemeSettings();
            return JsonSerializer.Deserialize<ThemeSettings>(json) ?? new ThemeSettings();
        }

        private static void Save(ThemeSettings settings)
        {
            // Writes indented JSON with default property names, which is the form Load reads back.
            var json = JsonSerializer.Serialize(settings, new JsonSerializerOptions { WriteIndented = true });
            File.WriteAllText(SettingsPath, json);
        }

        /// <summary>
        /// Holds all four settings, not only the theme. The initializers apply when the file is
        /// missing or a property is absent.
        /// </summary>
        private sealed class ThemeSettings
        {
            public bool HasCompletedFirstLaunch { get; set; }
            public string Theme { get; set; } = "Dark";
            public string ProfileStorageFolder { get; set; } = string.Empty;
            public string ActivityLogRetention { get; set; } = "Forever";
        }
    }
}
