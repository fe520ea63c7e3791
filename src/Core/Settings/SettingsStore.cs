/*
 * Keeps one AppSettings instance for the process, loaded from a JSON file on first use and written
 * back whenever a setter changes it. The file's folder comes from an environment variable or the
 * roaming application data folder, and ProLibrary also looks for pros.json there. Load hands back
 * defaults instead of throwing for a missing or unreadable file, while Save has no catch, so its
 * IO errors reach the caller.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Cfg730.Core.Infra;

namespace Cfg730.Core.Settings
{
    public sealed class AppSettings
    {
        public string SteamRootOverride { get; set; }
        public string DefaultPlatform { get; set; } = "official";
        public string PreferredAccountId { get; set; }
        public string LastImportPath { get; set; }

        /// <summary>勾选进“一键生效”的优化 id。</summary>
        public List<string> EnabledOptimizations { get; set; } = new List<string>();

        /// <summary>优化项的当前值，按键保存。</summary>
        public Dictionary<string, string> OptimizationValues { get; set; } = new Dictionary<string, string>();
    }

    public static class SettingsStore
    {
        /// <summary>
        /// This is null until Current or Reload first loads it; Save replaces it with the instance
        /// it wrote.
        /// </summary>
        private static AppSettings _current;

        /// <summary>
        /// 设置文件位置。环境变量 CFG730_DATA_DIR 可覆盖数据目录，
        /// 否则使用 %APPDATA%\CFG730。
        /// </summary>
        public static string SettingsPath
        {
            get
            {
                string root = Environment.GetEnvironmentVariable("CFG730_DATA_DIR");
                string dir = string.IsNullOrWhiteSpace(root)
                    ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "CFG730")
                    : root;
                return Path.Combine(dir, "settings.json");
            }
        }

        public static AppSettings Current
        {
            get { if (_current == null) _current = Load(); return _current; }
        }

        public static AppSettings Load()
        {
            string path = SettingsPath;
            if (!File.Exists(path)) return new AppSettings();
            try
            {
                AppSettings s = Json.Deserialize<AppSettings>(File.ReadAllText(path));
                if (s == null) return new AppSettings();
                // A file that omits or nulls these keys would leave null collections, and
                // refilling them lets IsEnabled, SetEnabled and GetValue use them without null
                // checks.
                if (s.EnabledOptimizations == null) s.EnabledOptimizations = new List<string>();
                if (s.OptimizationValues == null) s.OptimizationValues = new Dictionary<string, string>();
                return s;
            }
            catch { return new AppSettings(); }
        }

        public static void Save(AppSettings settings)
        {
            settings = settings ?? new AppSettings();
            string path = SettingsPath;
            string dir = Path.GetDirectoryName(path);
            if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
            string tmp = path + ".tmp";
            // Writing to a sibling .tmp file first and then swapping it in means a failed write
            // leaves the previous settings.json intact; File.Replace needs an existing target,
            // hence the Move on the first save.
            File.WriteAllText(tmp, Json.Serialize(settings));
            if (File.Exists(path)) File.Replace(tmp, path, null, true);
            else File.Move(tmp, path);
            _current = settings;
        }

        public static void Reload() { _current = Load(); }

        public static bool IsEnabled(string id) { return Current.EnabledOptimizations.Contains(id); }

        public static void SetEnabled(string id, bool enabled)
        {
            List<string> list = Current.EnabledOptimizations;
            if (enabled)
            {
                // Guarding with Contains keeps each id in the list at most once.
                if (!list.Contains(id)) list.Add(id);
            }
            else
            {
                list.Remove(id);
            }
            Save(Current);
        }

        public static string GetValue(string key, string fallback)
        {
            string v;
            string result = Current.OptimizationValues.TryGetValue(key, out v) ? v : null;
            // A stored empty or whitespace value counts as unset, so GetValue("k", "5") returns
            // "5" both when k is missing and when it holds " ".
            return string.IsNullOrWhiteSpace(result) ? fallback : result;
        }

        public static void SetValue(string key, string value)
        {
            Current.OptimizationValues[key] = value;
            Save(Current);
        }
    }
}
