/*
 * Checks that AppSettings written with Save come back unchanged from Load, and that a settings
 * file which is not JSON loads as defaults. XDG_DATA_HOME is first pointed at a new temporary
 * folder, so on Linux the settings path lies under it, as the StartsWith check confirms.
 */
using System;
using System.IO;
using SyveZo.Models;
using Xunit;

namespace SyveZo.Tests
{
    public class SettingsTests
    {
        [Fact]
        public void SaveThenLoadGivesBackTheValuesAndBadJsonGivesDefaults()
        {
            // LocalApplicationData follows XDG_DATA_HOME on Linux; GetFolderPath gives "" for a missing folder.
            string dataHome = Path.Combine(Path.GetTempPath(), "syvezo-tests-" + Guid.NewGuid());
            Directory.CreateDirectory(dataHome);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", dataHome);

            new AppSettings { Piva = "01234567890", Password = "segreta", ApiUrl = "http://127.0.0.1:1/x", ModoUtilizzo = AppSettings.ModeDisplay, UltimoSportello = "Sportello 2" }.Save();
            string path = AppSettings.GetSettingsFilePath();
            Assert.StartsWith(dataHome, path);

            AppSettings loaded = AppSettings.Load();
            Assert.Equal("01234567890", loaded.Piva);
            Assert.Equal("segreta", loaded.Password);
            Assert.Equal("http://127.0.0.1:1/x", loaded.ApiUrl);
            Assert.Equal(AppSettings.ModeDisplay, loaded.ModoUtilizzo);
            Assert.Equal("Sportello 2", loaded.UltimoSportello);

            // Overwriting the saved file with text that is not JSON must make Load return
            // defaults: an empty Piva, the default ApiUrl and sportello mode.
            File.WriteAllText(path, "non è JSON");
            AppSettings defaults = AppSettings.Load();
            Assert.Equal(string.Empty, defaults.Piva);
            Assert.Equal(new AppSettings().ApiUrl, defaults.ApiUrl);
            Assert.Equal(AppSettings.ModeSportello, defaults.ModoUtilizzo);
        }
    }
}
