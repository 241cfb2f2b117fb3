/*
 * Loads and saves the app's settings as indented JSON, and defines the session model for one
 * counter. GetSettingsFilePath picks the file location, and Load and Save both call it, so they
 * read and write the same file. An existing file under the local application data folder wins;
 * next comes an existing settings.json beside the executable that can be opened for writing;
 * otherwise the app-data path is used and its folder is created. Load returns defaults when
 * anything fails, and Save ignores its own failures. SportelloSession holds what the server
 * returns at counter login.
 */
using System;
using System.IO;
using System.Text.Json;

namespace SyveZo.Models
{
    public class AppSettings
    {
        public string Piva { get; set; } = string.Empty;
        public string Password { get; set; } = string.Empty;
        public bool RememberPassword { get; set; } = true;
        public string ApiUrl { get; set; } = "https://queue-service.example/elimina_code/public/api/app_sportello.php";
        /// <summary>
        /// ModoUtilizzo is meant to hold one of the two constants below; new settings start in
        /// counter/operator mode.
        /// </summary>
        public string ModoUtilizzo { get; set; } = ModeSportello;
        public string UltimoSportello { get; set; } = string.Empty;
        public string RagioneSociale { get; set; } = string.Empty;

        public const string ModeSportello = "Sportello / Operatore";
        public const string ModeDisplay = "Display";

        /// <summary>
        /// Called on every Load and Save, so a file that appears or becomes unwritable between
        /// calls can move the settings to another location.
        /// </summary>
        public static string GetSettingsFilePath()
        {
            string appData = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SyveZo");
            string dataPath = Path.Combine(appData, "settings.json");

            if (File.Exists(dataPath))
                return dataPath;

            string localPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "settings.json");
            try
            {
                if (File.Exists(localPath))
                {
                    // Opening with ReadWrite only tests whether the file is writable; it is closed
                    // at once, and an exception, as from a read-only install folder, falls through
                    // to the app-data path.
                    using (var fs = File.Open(localPath, FileMode.Open, FileAccess.ReadWrite))
                    {
                        return localPath;
                    }
                }
            }
            catch { }

            if (!Directory.Exists(appData))
                Directory.CreateDirectory(appData);
            return dataPath;
        }

        public static AppSettings Load()
        {
            try
            {
                string path = GetSettingsFilePath();
                if (File.Exists(path))
                {
                    var json = File.ReadAllText(path);
                    // With no naming policy, JSON keys must match the property names exactly;
                    // properties missing from the file keep their initializer defaults, and a
                    // literal null document falls through to a fresh instance.
                    var settings = JsonSerializer.Deserialize<AppSettings>(json);
                    if (settings != null)
                        return settings;
                }
            }
            catch { }
            return new AppSettings();
        }

        public void Save()
        {
            try
            {
                string path = GetSettingsFilePath();
                // Assicurati che la directory esista (nel caso di LocalApplicationData)
                string dir = Path.GetDirectoryName(path);
                if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                    Directory.CreateDirectory(dir);

                // Property names are written as declared, so the output can be read back by Load.
                var options = new JsonSerializerOptions { WriteIndented = true };
                var json = JsonSerializer.Serialize(this, options);
                File.WriteAllText(path, json);
            }
            catch { }
        }
    }

    public class SportelloSession
    {
        public int SportelloId { get; set; }
        public int SottoRepartoId { get; set; }
        public int NumeroAttuale { get; set; }
        public int UltimoRichiesto { get; set; }
        public string Piva { get; set; } = string.Empty;
        public string RagioneSociale { get; set; } = string.Empty;
        public string SportelloNome { get; set; } = string.Empty;
        public string SottoRepartoNome { get; set; } = string.Empty;
        public string RepartoNome { get; set; } = string.Empty;
        public string Sigla { get; set; } = string.Empty;
        public string Stato { get; set; } = "attiva";
        /// <summary>
        /// True only when Stato equals "manuale" in any case, e.g. "Manuale" gives true, while the
        /// default "attiva" gives false.
        /// </summary>
        public bool IsManuale => Stato.Equals("manuale", StringComparison.OrdinalIgnoreCase);
    }
}
