/*
 * Checks that a relative path from input resolves strictly inside a given root and crosses no
 * reparse point. ResolveUnderRoot canonicalizes the root and the combined path, then requires the
 * root plus a separator as a prefix. HasReparsePoint walks from the resolved path back up toward
 * the root and inspects attributes. IsSafe runs both checks in that order.
 */
using System;
using System.IO;

namespace Cfg730.Core.Infra
{
    // 恢复/部署时的路径安全：输入的 JSON 可能被伪造，先全部走“只允许写到 730”的校验。
    public static class PathGuard
    {
        public static string NormalizeRoot(string root)
        {
            // A blank root throws rather than returning, so every caller that passes one gets an
            // ArgumentException.
            if (string.IsNullOrWhiteSpace(root)) throw new ArgumentException("root 为空");
            string full = Path.GetFullPath(root);
            return full.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        }

        // 返回规范化后的绝对路径；不在 root 下面就返回 null。
        public static string ResolveUnderRoot(string root, string relative)
        {
            if (string.IsNullOrWhiteSpace(relative)) return null;
            if (Path.IsPathRooted(relative)) return null;
            string baseFull = NormalizeRoot(root);
            string combined = Path.GetFullPath(Path.Combine(baseFull, relative));
            // The trailing separator stops a sibling such as C:\cfg730x from matching the root
            // C:\cfg730; the prefix match ignores case.
            string prefix = baseFull + Path.DirectorySeparatorChar;
            if (!combined.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) return null;
            if (combined.Length <= prefix.Length) return null;
            return combined;
        }

        // 拒绝跨越重解析点（联接/符号链接）。Windows 上用 ReparsePoint 属性最直接。
        public static bool HasReparsePoint(string root, string fullPath)
        {
            try
            {
                string baseFull = NormalizeRoot(root);
                string cur = fullPath;
                // The loop stops once the path is no longer than the root, so the root and its
                // parents are never checked, only the segments below it.
                while (cur.Length > baseFull.Length)
                {
                    if (Directory.Exists(cur) || File.Exists(cur))
                    {
                        FileAttributes attrs = File.GetAttributes(cur);
                        if ((attrs & FileAttributes.ReparsePoint) != 0) return true;
                    }
                    cur = Path.GetDirectoryName(cur);
                    if (cur == null) break;
                }
            }
            catch
            {
                // Any error while reading attributes counts as a reparse point, so failures reject
                // the path instead of allowing it.
                return true;
            }

            return false;
        }

        public static bool IsSafe(string root, string relative)
        {
            string full = ResolveUnderRoot(root, relative);
            if (full == null) return false;
            return !HasReparsePoint(root, full);
        }
    }
}
