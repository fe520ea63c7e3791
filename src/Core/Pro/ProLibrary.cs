/*
 * Loads a list of pro players from JSON and answers id lookups and text searches over it. The data
 * comes from a given file, or by trying three locations in turn. Every load path ends in a
 * ProLibrary that holds either Data or a LoadError message instead of throwing. While Data is
 * null, Players and Source fall back to an empty list and a fixed default string, so Get and
 * Search still run after a failed load and simply find nothing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Cfg730.Core.Infra;

namespace Cfg730.Core.Pro
{
    public sealed class ProLibraryData
    {
        public int SchemaVersion { get; set; }
        public string Source { get; set; }
        public string Note { get; set; }
        public List<ProPlayer> Players { get; set; } = new List<ProPlayer>();
    }

    public sealed class ProLibrary
    {
        public const string ResourceName = "Cfg730.ProSeed.json";

        public ProLibraryData Data { get; private set; }
        public string LoadError { get; private set; }

        public List<ProPlayer> Players
        {
            // A fresh empty list is returned on each call while Data is null, so anything added to
            // it is not kept.
            get { return Data == null ? new List<ProPlayer>() : Data.Players; }
        }

        public string Source
        {
            get { return Data == null ? "prosettings.net" : Data.Source; }
        }

        public static ProLibrary LoadFromFile(string path)
        {
            try
            {
                ProLibraryData d = Json.Deserialize<ProLibraryData>(File.ReadAllText(path));
                // A file that parses to null or lacks a Players array counts as a failure, so a
                // loaded library always has a non-null list.
                if (d == null || d.Players == null) throw new InvalidOperationException("选手数据为空");
                return new ProLibrary { Data = d };
            }
            catch (Exception ex) { return new ProLibrary { LoadError = ex.Message }; }
        }

        public static ProLibrary LoadDefault()
        {
            // 优先用户数据目录里的文件，其次内嵌资源，最后程序目录下的种子文件
            try
            {
                string dir = Path.GetDirectoryName(Settings.SettingsStore.SettingsPath);
                string path = Path.Combine(dir, "pros.json");
                // Once pros.json exists it decides the result: if it fails to parse, the library
                // carrying LoadError is returned and the later sources are not tried.
                if (File.Exists(path)) return LoadFromFile(path);
            }
            catch { }

            try
            {
                Assembly asm = Assembly.GetExecutingAssembly();
                using (Stream s = asm.GetManifestResourceStream(ResourceName))
                {
                    if (s != null)
                    {
                        using (StreamReader r = new StreamReader(s))
                        {
                            ProLibraryData d = Json.Deserialize<ProLibraryData>(r.ReadToEnd());
                            if (d != null && d.Players != null) return new ProLibrary { Data = d };
                        }
                    }
                }
            }
            catch { }

            try
            {
                string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data", "pros", "seed.json");
                if (File.Exists(path)) return LoadFromFile(path);
            }
            catch { }

            return new ProLibrary { LoadError = "没有找到职业选手种子数据" };
        }

        public ProPlayer Get(string id)
        {
            // The id match ignores case and returns null when nothing matches, including when no
            // data loaded.
            return Players.FirstOrDefault(p => string.Equals(p.Id, id, StringComparison.OrdinalIgnoreCase));
        }

        public List<ProPlayer> Search(string query)
        {
            // A blank or null query returns a copy of every player, so callers may change that
            // list without touching Data.
            if (string.IsNullOrWhiteSpace(query)) return Players.ToList();
            string q = query.Trim().ToLowerInvariant();
            // Both sides are lowercased and matched as substrings over five fields; e.g. the query
            // " NaV " becomes "nav" and matches a Team of "NAVI".
            return Players.Where(p =>
                Contains(p.Nickname, q) || Contains(p.Team, q) || Contains(p.Country, q)
                || Contains(p.Role, q) || Contains(p.RealName, q)).ToList();
        }

        private static bool Contains(string text, string q)
        {
            return !string.IsNullOrWhiteSpace(text) && text.ToLowerInvariant().Contains(q);
        }
    }
}
