/*
 * Points the data folder at a per-test temporary directory through CFG730_DATA_DIR, then checks
 * that settings survive a reload and that a pros.json there replaces the shipped seed. The
 * constructor overwrites the variable and reloads the static SettingsStore so it reads the new
 * folder. Dispose puts the old value back, reloads again, and only then deletes the folder.
 */
using System;
using System.IO;
using System.Linq;
using Cfg730.Core.Pro;
using Cfg730.Core.Settings;
using Xunit;

namespace Cfg730.Core.Tests
{
    /// <summary>Tests that point CFG730_DATA_DIR at their own folder; they share one collection so they never run in parallel.</summary>
    [Collection("CFG730_DATA_DIR")]
    public class DataDirTests : IDisposable
    {
        private readonly TestSteam _t = new TestSteam();
        /// <summary>
        /// This runs at field initialisation, before the constructor changes the variable, so
        /// Dispose can restore whatever was set, including null.
        /// </summary>
        private readonly string _previous = Environment.GetEnvironmentVariable("CFG730_DATA_DIR");

        public DataDirTests()
        {
            Environment.SetEnvironmentVariable("CFG730_DATA_DIR", _t.Dir);
            SettingsStore.Reload();
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("CFG730_DATA_DIR", _previous);
            // The store reloads against the restored folder before the test folder is deleted, so
            // later tests do not see this test's settings.
            SettingsStore.Reload();
            _t.Dispose();
        }

        [Fact]
        public void Settings_EnabledIdsAndValuesSurviveSaveAndReload()
        {
            SettingsStore.SetEnabled("vsync_off", true);
            SettingsStore.SetEnabled("fps_cap", true);
            // Enabling and then disabling fps_cap checks that a disabled id is removed, so only
            // vsync_off remains after the reload.
            SettingsStore.SetEnabled("fps_cap", false);
            SettingsStore.SetValue("fps_max", "240");
            // A whitespace-only value is not expected to be kept: after the reload, GetValue
            // returns the default passed in, 0.4.
            SettingsStore.SetValue("radar_scale", " ");

            SettingsStore.Reload();

            Assert.True(File.Exists(Path.Combine(_t.Dir, "settings.json")));
            Assert.Equal(new[] { "vsync_off" }, SettingsStore.Current.EnabledOptimizations);
            Assert.Equal("240", SettingsStore.GetValue("fps_max", "400"));
            Assert.Equal("0.4", SettingsStore.GetValue("radar_scale", "0.4"));
        }

        [Fact]
        public void ProLibrary_LoadsShippedSeed_AndPrefersProsJsonInDataFolder()
        {
            ProLibrary seed = ProLibrary.LoadDefault();
            Assert.Null(seed.LoadError);
            Assert.Equal(new[] { "s1mple", "zywoo" }, seed.Players.Select(p => p.Id));
            ProPlayer zywoo = seed.Search("vitality").Single();
            Assert.Equal("2", zywoo.GetConvarValue("sensitivity"));
            Assert.Equal("1280×960 · 4:3", seed.Get("S1MPLE").ResolutionText);

            // A pros.json in the redirected folder makes the next LoadDefault use it instead of
            // the seed, so there is a single player "me" and the source is "local".
            File.WriteAllText(Path.Combine(_t.Dir, "pros.json"),
                "{\"SchemaVersion\":1,\"Source\":\"local\",\"Players\":[{\"Id\":\"me\",\"Nickname\":\"Me\",\"Sensitivity\":1.1}]}");
            ProLibrary local = ProLibrary.LoadDefault();
            Assert.Equal("me", Assert.Single(local.Players).Id);
            Assert.Equal("local", local.Source);
        }
    }
}
