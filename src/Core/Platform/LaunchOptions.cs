/*
 * Reads the launch options saved for app 730 from one account's localconfig.vdf and returns them
 * trimmed, or null when anything is missing, blank or throws. Read builds the path from the
 * install root and the account folder, parses it with Vdf, and walks down to the apps node.
 */
using System;
using System.IO;
using Cfg730.Core.Config;

namespace Cfg730.Core.Platform
{
    public static class LaunchOptions
    {
        // 从 Steam 的 localconfig.vdf 读 AppID 730 的启动项。
        // 只读，不写——启动项是用户自己在 Steam 里配的，不该被一个工具改动。
        public static string Read(string steamRoot, string accountId)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(steamRoot) || string.IsNullOrWhiteSpace(accountId)) return null;
                var path = Path.Combine(steamRoot, "userdata", accountId, "config", "localconfig.vdf");
                if (!File.Exists(path)) return null;
                var root = Vdf.Parse(File.ReadAllText(path));
                if (root == null) return null;
                var store = root.GetNode("UserLocalConfigStore") ?? root;
                // The fixed key path is tried first; otherwise FindApps takes the first node keyed
                // apps, searched depth-first, so an apps node earlier in the tree wins.
                var apps = store.GetPathNode("Software", "Valve", "Steam", "apps") ?? FindApps(store);
                if (apps == null) return null;
                var app = apps.GetNode("730");
                if (app == null) return null;
                var lo = app.GetValue("LaunchOptions");
                return string.IsNullOrWhiteSpace(lo) ? null : lo.Trim();
            }
            catch { return null; }
        }

        static VdfNode FindApps(VdfNode node)
        {
            if (node == null) return null;
            // The comparison ignores case, and the node itself is checked before its children.
            if (string.Equals(node.Key, "apps", StringComparison.OrdinalIgnoreCase)) return node;
            foreach (var child in node.Children)
            {
                var found = FindApps(child);
                if (found != null) return found;
            }
            return null;
        }
    }
}
