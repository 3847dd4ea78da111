/*
 * Checks that SettingsStore writes every AppSettings field to settings.json and reads it back,
 * that a missing or unparsable file loads as the defaults, and that a failed save returns false
 * with a message instead of throwing. AppDataFolder gives each test an empty folder, so no test
 * sees another's file.
 */
using System.IO;
using SelfCTRL.Services;
using Xunit;

namespace SelfCTRL.Tests
{
    public class SettingsStoreTests : AppDataFolder
    {
        [Fact]
        public void SaveThenLoadGivesBackEveryField()
        {
            // Every value differs from its default, so a field lost on the way shows up as a
            // failure.
            var saved = new AppSettings
            {
                Effect = "Wave",
                UnderR = 1, UnderG = 2, UnderB = 3, UnderBrightness = 40,
                OverR = 4, OverG = 5, OverB = 6, OverBrightness = 70,
                ThresholdDb = -12.5,
                MicId = "{0.0.1.00000000}.{mic}",
                NoLedMode = true
            };

            // error is the assert's message, so a failed save prints its reason.
            Assert.True(SettingsStore.Save(saved, out var error), error);
            var loaded = SettingsStore.Load();

            // EffectMode is not serialized; it is derived again from Effect being "Wave".
            Assert.Equal(EffectMode.Wave, loaded.EffectMode);
            // The bytes are cast to int so that the tuple has the same type as the int literals.
            Assert.Equal((1, 2, 3, 40), ((int)loaded.UnderR, (int)loaded.UnderG, (int)loaded.UnderB, loaded.UnderBrightness));
            Assert.Equal((4, 5, 6, 70), ((int)loaded.OverR, (int)loaded.OverG, (int)loaded.OverB, loaded.OverBrightness));
            Assert.Equal(-12.5, loaded.ThresholdDb);
            Assert.Equal(saved.MicId, loaded.MicId);
            Assert.True(loaded.NoLedMode);
        }

        [Theory]
        [InlineData(null)]
        [InlineData("{ not json")]
        public void MissingOrCorruptFileGivesTheDefaults(string? content)
        {
            // A null content writes nothing, which tests the missing file; the other content makes
            // JsonSerializer throw, and Load catches that.
            if (content != null)
            {
                Directory.CreateDirectory(AppFolder);
                File.WriteAllText(Path.Combine(AppFolder, "settings.json"), content);
            }

            var s = SettingsStore.Load();

            Assert.Equal(EffectMode.Fixed, s.EffectMode);
            Assert.Equal(-30, s.ThresholdDb);
            Assert.Equal((0, 255, 0, 100), ((int)s.UnderR, (int)s.UnderG, (int)s.UnderB, s.UnderBrightness));
            Assert.Equal((255, 0, 0, 100), ((int)s.OverR, (int)s.OverG, (int)s.OverB, s.OverBrightness));
            Assert.Null(s.MicId);
            Assert.False(s.NoLedMode);
        }

        [Fact]
        public void SaveWhereTheFolderCannotBeMadeFailsWithAReason()
        {
            // A file where the SelfCTRL folder should go.
            File.WriteAllText(AppFolder, "");

            // Root already exists from the base constructor, so the file is written;
            // Directory.CreateDirectory then throws on the SelfCTRL path, and Save catches that
            // into error.
            Assert.False(SettingsStore.Save(new AppSettings(), out var error));
            Assert.NotEmpty(error);
        }
    }
}
