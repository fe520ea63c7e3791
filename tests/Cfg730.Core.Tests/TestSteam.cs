/*
 * Gives each test a unique temporary folder and builds fake Steam installs in it. A root gets
 * steam.exe, steamapps, a loginusers.vdf for one account, and a 730 folder with convars, keys and
 * video files under userdata/AccountId. Sensitivity, persona and the video vendor and device ids
 * are parameters, so tests can tell a pack's values from a target's. Dispose removes everything.
 */
using System;
using System.IO;

namespace Cfg730.Core.Tests
{
    /// <summary>
    /// A temporary folder per test, with helpers that lay out a Steam root and a 730 folder in
    /// Valve's text format. Deleted on Dispose.
    /// </summary>
    public sealed class TestSteam : IDisposable
    {
        public const string AccountId = "42";
        public const string SteamId64 = "76561197960265770"; // 76561197960265728 + 42

        /// <summary>
        /// The GUID in "N" format makes the folder name unique, so separate tests never share
        /// files.
        /// </summary>
        public string Dir { get; } = Path.Combine(Path.GetTempPath(), "cfg730-test-" + Guid.NewGuid().ToString("N"));

        public TestSteam() { Directory.CreateDirectory(Dir); }

        public string PackRoot => Path.Combine(Dir, "data", "packs");
        public string CheckpointRoot => Path.Combine(Dir, "data", "checkpoints");

        /// <summary>Steam root with one account whose 730 is complete; returns the root.</summary>
        public string MakeSteamRoot(string name = "steam", string persona = "Tester", string sensitivity = "1.5")
        {
            string root = Path.Combine(Dir, name);
            Directory.CreateDirectory(Path.Combine(root, "steamapps"));
            // An empty steam.exe is enough, since discovery only needs it to exist.
            File.WriteAllText(Path.Combine(root, "steam.exe"), "");
            // The user block is keyed by SteamId64 so discovery can link it to the userdata folder
            // named after AccountId.
            Write(Path.Combine(root, "config", "loginusers.vdf"),
                "\"users\"\n{\n\t\"" + SteamId64 + "\"\n\t{\n\t\t\"AccountName\"\t\t\"tester\"\n\t\t\"PersonaName\"\t\t\"" + persona + "\"\n\t\t\"MostRecent\"\t\t\"1\"\n\t}\n}\n");
            Make730(Path730(root), sensitivity, "4318", "9860");
            return root;
        }

        public static string Path730(string steamRoot) => Path.Combine(steamRoot, "userdata", AccountId, "730");

        /// <summary>A 730 folder with the three local files; the video file has no resolution.</summary>
        public static string Make730(string path730, string sensitivity, string vendor, string device)
        {
            string cfg = Path.Combine(path730, "local", "cfg");
            // Besides sensitivity, the convars file sets cl_crosshairstyle to 4 and fps_max to 0,
            // and the optimisation test relies on that 0 for fps_max.
            Write(Path.Combine(cfg, "cs2_user_convars_0_slot0.vcfg"),
                "\"config\"\n{\n\t\"convars\"\n\t{\n\t\t\"sensitivity\"\t\t\"" + sensitivity + "\"\n\t\t\"cl_crosshairstyle\"\t\t\"4\"\n\t\t\"fps_max\"\t\t\"0\"\n\t}\n}\n");
            Write(Path.Combine(cfg, "cs2_user_keys_0_slot0.vcfg"),
                "\"config\"\n{\n\t\"bindings\"\n\t{\n\t\t\"SPACE\"\t\t\"+jump\"\n\t\t\"MOUSE1\"\t\t\"+attack\"\n\t}\n}\n");
            Write(Path.Combine(cfg, "cs2_video.txt"),
                "\"video.cfg\"\n{\n\t\"Version\"\t\t\"17\"\n\t\"VendorID\"\t\t\"" + vendor + "\"\n\t\"DeviceID\"\t\t\"" + device + "\"\n\t\"setting.knowndevice\"\t\t\"0\"\n\t\"setting.mat_vsync\"\t\t\"1\"\n}\n");
            return path730;
        }

        public static void Write(string path, string text)
        {
            // Missing parent folders are created first, so callers can write deep paths in one
            // call.
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
        }

        public void Dispose()
        {
            // Errors from deletion are swallowed, so a file still locked at cleanup does not fail
            // the test.
            try { Directory.Delete(Dir, true); } catch { }
        }
    }
}
