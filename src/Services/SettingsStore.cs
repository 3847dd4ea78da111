using System;
using System.IO;
using System.Text.Json;

namespace SelfCTRL.Services
{
    /// <summary>
    /// Keeps AppSettings in settings.json, in the SelfCTRL application-data folder that the
    /// activation file shares.
    /// </summary>
    public static class SettingsStore
    {
        private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

        internal static string Folder =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "SelfCTRL");

        private static string FilePath => Path.Combine(Folder, "settings.json");

        public static AppSettings Load()
        {
            // A missing or unreadable file gives the defaults, so the window always opens.
            try
            {
                return JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(FilePath)) ?? new AppSettings();
            }
            catch (Exception)
            {
                return new AppSettings();
            }
        }

        /// <summary>
        /// On failure, error holds the reason the window shows under "Échec sauvegarde".
        /// </summary>
        public static bool Save(AppSettings settings, out string error)
        {
            try
            {
                Directory.CreateDirectory(Folder);
                File.WriteAllText(FilePath, JsonSerializer.Serialize(settings, JsonOptions));
                error = "";
                return true;
            }
            catch (Exception ex)
            {
                error = ex.Message;
                return false;
            }
        }
    }
}
