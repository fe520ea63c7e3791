/*
 * Locates a Steam install, the CS2 game folder and the local Steam accounts, and gathers them into
 * an EnvironmentSnapshot. Discover drives the sequence: FindSteamRoot picks the root, FindCs2Root
 * scans the library folders, FindAccounts turns numeric userdata folders into SteamAccount entries
 * enriched from loginusers.vdf, and PickActive chooses one account. Discover catches failures and
 * records them in the snapshot's Error text, leaving missing data null or empty. Both vdf files go
 * through Vdf.Parse, and any parse or IO error there is swallowed so discovery continues with less
 * information.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Cfg730.Core.Config;
using Microsoft.Win32;

namespace Cfg730.Core.Env
{
    /// <summary>
    /// Represents one folder under userdata; Path730, Has730 and LastWrite come from the
    /// filesystem, while PersonaName and MostRecent come from loginusers.vdf when a matching entry
    /// exists.
    /// </summary>
    public sealed class SteamAccount
    {
        public string AccountId { get; set; }
        public string PersonaName { get; set; }
        public bool MostRecent { get; set; }
        public string Path730 { get; set; }
        public bool Has730 { get; set; }
        public int FileCount730 { get; set; }
        public string LastWrite { get; set; }
        public string DisplayName
        {
            get
            {
                // Falls back to the last four characters of the id, so AccountId "123456789" shows
                // as "账号 6789"; ids of four or fewer characters are shown whole.
                if (!string.IsNullOrWhiteSpace(PersonaName)) return PersonaName;
                var id = AccountId ?? "";
                return id.Length > 4 ? "账号 " + id.Substring(id.Length - 4) : "账号 " + id;
            }
        }
    }

    /// <summary>
    /// Holds the result of one discovery pass; the 730 properties read through ActiveAccount, so
    /// they report false, null and zero when no account was chosen.
    /// </summary>
    public sealed class EnvironmentSnapshot
    {
        public bool Found { get; set; }
        public string SteamRoot { get; set; }
        public string Cs2Root { get; set; }
        public string Error { get; set; }
        public List<SteamAccount> Accounts { get; set; } = new List<SteamAccount>();
        public SteamAccount ActiveAccount { get; set; }
        public bool Cs2Running { get; set; }
        public string ScannedAt { get; set; }
        public bool Has730 { get { return ActiveAccount != null && ActiveAccount.Has730; } }
        public string Path730 { get { return ActiveAccount == null ? null : ActiveAccount.Path730; } }
        public int FileCount730 { get { return ActiveAccount == null ? 0 : ActiveAccount.FileCount730; } }
    }

    /// <summary>Steam / CS2 路径与账号发现。</summary>
    public static class SteamLocator
    {
        /// <summary>
        /// preferredAccountId only wins when that account has a 730 cfg folder; PickActive holds
        /// the full fallback order.
        /// </summary>
        public static EnvironmentSnapshot Discover(string steamRootOverride = null, string preferredAccountId = null)
        {
            var snap = new EnvironmentSnapshot { ScannedAt = DateTime.Now.ToString("o") };
            try
            {
                snap.SteamRoot = FindSteamRoot(steamRootOverride);
                // FindSteamRoot still tries the registry and default paths after a bad override,
                // so this branch runs only when every candidate fails; the message then names the
                // override.
                if (snap.SteamRoot == null)
                {
                    snap.Error = string.IsNullOrWhiteSpace(steamRootOverride)
                        ? "未找到 Steam 安装目录"
                        : "手动指定的 Steam 目录无效（需要 steam.exe 和 steamapps）";
                    // The running check is still done on this early return, so the snapshot
                    // reports it even without a Steam root.
                    snap.Cs2Running = Cs2Process.IsRunning();
                    return snap;
                }
                snap.Found = true;
                snap.Cs2Root = FindCs2Root(snap.SteamRoot);
                snap.Accounts = FindAccounts(snap.SteamRoot);
                snap.ActiveAccount = PickActive(snap.Accounts, preferredAccountId);
                snap.Cs2Running = Cs2Process.IsRunning();
            }
            catch (Exception ex)
            {
                // An exception after the root was found leaves Found true, with whatever fields
                // were already filled.
                snap.Error = ex.Message;
            }
            return snap;
        }

        /// <summary>
        /// Candidates are tried in this order: override, the SteamPath registry value, then Steam
        /// under ProgramFiles(x86) and ProgramFiles. The first folder holding both a steamapps
        /// directory and steam.exe is returned, and null means none qualified.
        /// </summary>
        public static string FindSteamRoot(string overridePath = null)
        {
            var candidates = new List<string>();
            if (!string.IsNullOrWhiteSpace(overridePath)) candidates.Add(overridePath);
            try
            {
                using (var key = Registry.CurrentUser.OpenSubKey(@"Software\Valve\Steam"))
                {
                    if (key != null)
                    {
                        var p = key.GetValue("SteamPath") as string;
                        if (!string.IsNullOrWhiteSpace(p)) candidates.Add(p);
                    }
                }
            }
            catch { }
            var programFilesX86 = Environment.GetEnvironmentVariable("ProgramFiles(x86)");
            var programFiles = Environment.GetEnvironmentVariable("ProgramFiles");
            if (programFilesX86 != null) candidates.Add(Path.Combine(programFilesX86, "Steam"));
            if (programFiles != null) candidates.Add(Path.Combine(programFiles, "Steam"));
            foreach (var c in candidates)
            {
                try
                {
                    // Forward slashes, as stored in the registry value, become the platform
                    // separator before resolving; a malformed candidate throws and is skipped.
                    var full = Path.GetFullPath(c.Replace('/', Path.DirectorySeparatorChar));
                    if (Directory.Exists(Path.Combine(full, "steamapps")) && File.Exists(Path.Combine(full, "steam.exe")))
                        return full;
                }
                catch { }
            }
            return null;
        }

        /// <summary>
        /// The Steam root is always the first library, followed by paths listed in
        /// steamapps/libraryfolders.vdf; the first library containing the game folder is returned,
        /// otherwise null.
        /// </summary>
        public static string FindCs2Root(string steamRoot)
        {
            var libraries = new List<string> { steamRoot };
            var vdfPath = Path.Combine(steamRoot, "steamapps", "libraryfolders.vdf");
            if (File.Exists(vdfPath))
            {
                try
                {
                    var root = Vdf.Parse(File.ReadAllText(vdfPath));
                    // Uses the libraryfolders block when present, otherwise the parsed root
                    // itself.
                    var folders = root?.GetNode("libraryfolders") ?? root;
                    if (folders != null)
                    {
                        foreach (var child in folders.Children)
                        {
                            var path = child.GetValue("path");
                            // Entries without a path key are still accepted when their own value
                            // contains a colon, as a drive path would.
                            if (path == null && child.Value != null && child.Value.Contains(":")) path = child.Value;
                            if (!string.IsNullOrWhiteSpace(path)) libraries.Add(path);
                        }
                    }
                }
                catch { }
            }
            // Duplicates are compared case-insensitively, so the Steam root listed again in the
            // vdf is checked only once.
            foreach (var lib in libraries.Distinct(StringComparer.OrdinalIgnoreCase))
            {
                var candidate = Path.Combine(lib.Replace('/', Path.DirectorySeparatorChar), "steamapps", "common", "Counter-Strike Global Offensive");
                if (Directory.Exists(candidate)) return candidate;
            }
            return null;
        }

        /// <summary>
        /// Returns an empty list when there is no userdata folder; login data is read once and
        /// looked up per account.
        /// </summary>
        public static List<SteamAccount> FindAccounts(string steamRoot)
        {
            var list = new List<SteamAccount>();
            var userdata = Path.Combine(steamRoot, "userdata");
            if (!Directory.Exists(userdata)) return list;
            var login = ReadLoginUsers(Path.Combine(steamRoot, "config", "loginusers.vdf"));
            foreach (var dir in Directory.GetDirectories(userdata))
            {
                var name = Path.GetFileName(dir);
                // Only folder names made entirely of digits are treated as accounts.
                if (!name.All(char.IsDigit)) continue;
                var p730 = Path.Combine(dir, "730");
                // Has730 requires 730/local/cfg to exist; a bare 730 folder still gets a LastWrite
                // but counts as lacking 730, and its file count stays 0.
                var has = Directory.Exists(Path.Combine(p730, "local", "cfg"));
                var acc = new SteamAccount
                {
                    AccountId = name,
                    Path730 = p730,
                    Has730 = has,
                    FileCount730 = has ? Count730Files(p730) : 0,
                    LastWrite = Directory.Exists(p730) ? Directory.GetLastWriteTime(p730).ToString("o") : null,
                };
                var lu = FindLoginUser(login, name);
                if (lu != null)
                {
                    acc.PersonaName = lu.PersonaName;
                    acc.MostRecent = lu.MostRecent;
                }
                list.Add(acc);
            }
            return list;
        }

        /// <summary>
        /// Fallback order: the preferred id with 730, then the MostRecent account with 730, then
        /// the MostRecent account only if no account has 730, then the newest account with 730, and
        /// finally the newest of all. Example: if MostRecent account A lacks cfg and B has it, B is
        /// chosen by the LastWrite step.
        /// </summary>
        private static SteamAccount PickActive(List<SteamAccount> accounts, string preferredAccountId)
        {
            if (accounts == null || accounts.Count == 0) return null;
            if (!string.IsNullOrWhiteSpace(preferredAccountId))
            {
                var preferred = accounts.FirstOrDefault(a => string.Equals(a.AccountId, preferredAccountId, StringComparison.OrdinalIgnoreCase) && a.Has730);
                if (preferred != null) return preferred;
            }
            var recent = accounts.FirstOrDefault(a => a.MostRecent && a.Has730);
            if (recent != null) return recent;
            var recentAny = accounts.FirstOrDefault(a => a.MostRecent);
            if (recentAny != null && !accounts.Any(a => a.Has730)) return recentAny;
            var by730 = accounts.Where(a => a.Has730).OrderByDescending(a => a.LastWrite).FirstOrDefault();
            if (by730 != null) return by730;
            // Reached only when no account has 730; accounts without any 730 folder have a null
            // LastWrite and sort after dated ones. First cannot fail here because the list was
            // checked to be non-empty.
            return accounts.OrderByDescending(a => a.LastWrite).First();
        }

        /// <summary>
        /// Counts only the files directly inside local/cfg and remote, not subfolders; any IO error
        /// gives 0.
        /// </summary>
        private static int Count730Files(string path730)
        {
            try
            {
                var cfg = Path.Combine(path730, "local", "cfg");
                var remote = Path.Combine(path730, "remote");
                var count = Directory.Exists(cfg) ? Directory.GetFiles(cfg).Length : 0;
                count += Directory.Exists(remote) ? Directory.GetFiles(remote).Length : 0;
                return count;
            }
            catch { return 0; }
        }

        private sealed class LoginUser { public string PersonaName; public bool MostRecent; }

        /// <summary>
        /// Maps user keys from loginusers.vdf case-insensitively; a missing or unreadable file
        /// yields an empty map.
        /// </summary>
        private static Dictionary<string, LoginUser> ReadLoginUsers(string path)
        {
            var map = new Dictionary<string, LoginUser>(StringComparer.OrdinalIgnoreCase);
            if (!File.Exists(path)) return map;
            try
            {
                var root = Vdf.Parse(File.ReadAllText(path));
                var users = root?.GetNode("users") ?? root;
                if (users == null) return map;
                foreach (var child in users.Children)
                {
                    // Scalar key/value pairs are skipped; only nested blocks are taken as users.
                    if (child.Value != null) continue;
                    map[child.Key] = new LoginUser
                    {
                        PersonaName = child.GetValue("PersonaName"),
                        MostRecent = (child.GetValue("MostRecent") ?? "").Trim() == "1",
                    };
                }
            }
            catch { }
            return map;
        }

        /// <summary>
        /// Tries the folder name as a key first. Otherwise, keys that parse as 64-bit numbers are
        /// matched by subtracting the fixed offset and comparing the decimal result with the folder
        /// name.
        /// </summary>
        private static LoginUser FindLoginUser(Dictionary<string, LoginUser> users, string accountId)
        {
            if (users == null) return null;
            LoginUser lu;
            if (users.TryGetValue(accountId, out lu)) return lu;
            foreach (var kv in users)
            {
                ulong steamId;
                if (!ulong.TryParse(kv.Key, NumberStyles.Integer, CultureInfo.InvariantCulture, out steamId)) continue;
                if ((steamId - 76561197960265728UL).ToString(CultureInfo.InvariantCulture) == accountId) return kv.Value;
            }
            return null;
        }
    }
}
