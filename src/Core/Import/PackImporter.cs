/*
 * Turns a user-chosen folder or .zip into a list of candidate 730 folders, where a 730 folder has
 * both slot0 convars and keys files under local/cfg. Normalize dispatches to FromDirectory or
 * FromZip and converts any exception into an ImportResult carrying the message. FromDirectory
 * checks the chosen folder and its ancestors, then a 730 child, then every account folder. FromZip
 * extracts into a fresh temp folder with per-entry checks and searches it with Find730.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Cfg730.Core.Config;
using Cfg730.Core.Infra;

namespace Cfg730.Core.Import
{
    /// <summary>导入源归一化结果（导入向导第一步）。</summary>
    public sealed class ImportResult
    {
        public bool Success { get; set; }
        public string Error { get; set; }
        public List<ImportCandidate> Candidates { get; set; } = new List<ImportCandidate>();
    }

    /// <summary>导入归一化纯逻辑：外部可以是 730 文件夹 / Steam 根目录 / userdata 多账号 / .zip，全部归一化为候选 730 目录。</summary>
    public static class PackImporter
    {
        /// <summary>
        /// Limits applied to archives: at most 4096 entries, 512 MB of declared uncompressed data
        /// overall, and 64 MB per file.
        /// </summary>
        private const int MaxEntries = 4096;
        private const long MaxTotalBytes = 512L * 1024 * 1024;
        private const long MaxFileBytes = 64L * 1024 * 1024;

        /// <summary>
        /// Errors, including those rethrown by FromZip, come back as Success false with Error set
        /// instead of propagating.
        /// </summary>
        public static ImportResult Normalize(string path)
        {
            var result = new ImportResult();
            try
            {
                if (string.IsNullOrWhiteSpace(path)) throw new InvalidOperationException("路径为空");
                if (Directory.Exists(path))
                    return FromDirectory(path);
                // A path that neither exists as a folder nor is an existing .zip file falls
                // through to the error below.
                if (File.Exists(path) && Path.GetExtension(path).Equals(".zip", StringComparison.OrdinalIgnoreCase))
                    return FromZip(path);
                throw new InvalidOperationException("请选择 730 文件夹、Steam 目录或 .zip 压缩包");
            }
            catch (Exception ex)
            {
                result.Error = ex.Message;
                return result;
            }
        }

        /// <summary>
        /// Both slot0 convars and keys files must exist; no other files are checked.
        /// </summary>
        public static bool Is730(string path)
        {
            if (string.IsNullOrWhiteSpace(path)) return false;
            return File.Exists(Path.Combine(path, "local", "cfg", "cs2_user_convars_0_slot0.vcfg"))
                && File.Exists(Path.Combine(path, "local", "cfg", "cs2_user_keys_0_slot0.vcfg"));
        }

        // ---- 文件夹：730 本身 / userdata（含全部账号）/ Steam 根目录 ----
        private static ImportResult FromDirectory(string path)
        {
            var result = new ImportResult();
            var full = Path.GetFullPath(path);
            // 选到了 730 内部（连续上溯 4 层；例如选到 730/local/cfg，最多就 3 层）
            var up = full;
            // Checks the chosen folder plus up to three ancestors; picking 730/local/cfg finds 730
            // on the third check, when i is 2.
            for (int i = 0; i < 4 && !string.IsNullOrWhiteSpace(up); i++)
            {
                if (Is730(up))
                {
                    result.Success = true;
                    result.Candidates.Add(new ImportCandidate { Path730 = up, Kind = "folder", Note = "手动选择目录" });
                    return result;
                }
                var parentUp = Path.GetDirectoryName(up);
                // Stops at the filesystem root, where there is no distinct parent.
                if (parentUp == null || parentUp == up) break;
                up = parentUp;
            }
            // 选到了账号 userid 目录（下含 730）
            var child = Path.Combine(full, "730");
            if (Is730(child))
            {
                result.Success = true;
                result.Candidates.Add(new ImportCandidate { Path730 = child, Kind = "folder", Note = "从上级目录找到 730" });
                return result;
            }
            // 选到 userdata（扫所有账号）/ Steam 根目录
            var root = Directory.Exists(Path.Combine(full, "userdata")) ? Path.Combine(full, "userdata") : full;
            // Each subfolder of userdata, or of the chosen folder itself when it has no userdata,
            // is treated as an account with a possible 730 child, and its folder name becomes
            // AccountId.
            if (Directory.Exists(root))
            {
                foreach (var acc in Directory.GetDirectories(root))
                {
                    var p730 = Path.Combine(acc, "730");
                    if (!Is730(p730)) continue;
                    var id = Path.GetFileName(acc);
                    result.Candidates.Add(new ImportCandidate
                    {
                        Path730 = p730,
                        AccountId = id,
                        AccountName = ReadPersonaName(acc),
                        Kind = "steam",
                        Note = "Steam 账号 " + (ReadPersonaName(acc) ?? id),
                    });
                }
            }
            if (result.Candidates.Count > 0)
            {
                result.Success = true;
                return result;
            }
            result.Error = "所选目录不是完整的 730（缺少 local\\cfg 下的 convars/keys）。请选 730 目录、Steam 根目录或包含账号 730 的 userdata 目录。";
            return result;
        }

        // ---- .zip：先安全解压到临时目录，再按 730 方式查找 ----
        private static ImportResult FromZip(string zipPath)
        {
            var result = new ImportResult();
            // Creates a unique folder per import; on success it is left in place and recorded in
            // each candidate's TempDir, and on failure it is deleted.
            var tempDir = Path.Combine(Path.GetTempPath(), "cfg730-import-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(tempDir);
            try
            {
                using (var archive = ZipFile.OpenRead(zipPath))
                {
                    // The entry count is checked before anything is extracted.
                    if (archive.Entries.Count > MaxEntries)
                        throw new InvalidOperationException("压缩包文件太多（上限 " + MaxEntries + "）");
                    long total = 0;
                    foreach (var entry in archive.Entries)
                    {
                        var rel = entry.FullName.Replace('\\', '/');
                        // Directory entries end with a slash and are skipped; folders are created
                        // from the file paths instead.
                        if (string.IsNullOrWhiteSpace(rel) || rel.EndsWith("/", StringComparison.Ordinal)) continue;
                        // After backslashes are normalised to slashes, leading slashes and any
                        // colon, such as a drive letter, are rejected.
                        if (rel.StartsWith("/", StringComparison.Ordinal) || rel.Contains(":"))
                            throw new InvalidOperationException("压缩包包含绝对路径：" + rel);
                        var segs = rel.Split('/');
                        if (segs.Any(s => s == ".."))
                            throw new InvalidOperationException("压缩包包含目录穿越：" + rel);
                        // Sizes use each entry's declared uncompressed Length and accumulate
                        // before the per-file check, so both limits stop extraction before the
                        // offending file is written.
                        total += entry.Length;
                        if (entry.Length > MaxFileBytes) throw new InvalidOperationException("单个文件超过 64MB：" + rel);
                        if (total > MaxTotalBytes) throw new InvalidOperationException("解压后总大小超过 512MB");
                        // A null from PathGuard aborts the whole import, not just this entry.
                        var dest = PathGuard.ResolveUnderRoot(tempDir, rel);
                        if (dest == null) throw new InvalidOperationException("压缩包路径越界：" + rel);
                        Directory.CreateDirectory(Path.GetDirectoryName(dest));
                        entry.ExtractToFile(dest, true);
                    }
                }
                // Only the extracted content is searched, starting at depth 0 in the temp folder.
                var found = Find730(tempDir, 0);
                if (found.Count == 0)
                    throw new InvalidOperationException("压缩包里没有完整的 730（需要 local\\cfg 下的 convars/keys）");
                foreach (var c in found) { c.Kind = "zip"; c.Note = "从压缩包导入"; c.TempDir = tempDir; }
                result.Success = true;
                result.Candidates = found;
                return result;
            }
            catch
            {
                // Cleanup errors are ignored so that the original exception is the one rethrown.
                try { Directory.Delete(tempDir, true); } catch { }
                throw;
            }
        }

        // 沿目录树找 730（压缩包内层级不固定，最多 3 层；跳过明显无关的大目录）
        private static List<ImportCandidate> Find730(string root, int depth)
        {
            var result = new List<ImportCandidate>();
            // A 730 folder is returned without looking inside it.
            if (Is730(root))
            {
                result.Add(new ImportCandidate { Path730 = root });
                return result;
            }
            // Depth 3 is the deepest folder checked; its children are never scanned.
            if (depth >= 3) return result;
            foreach (var d in Directory.GetDirectories(root))
            {
                var name = Path.GetFileName(d).ToLowerInvariant();
                // These names are skipped at any level, compared case-insensitively.
                if (name == "steamapps" || name == "common" || name == "cache") continue;
                result.AddRange(Find730(d, depth + 1));
                // Scanning stops once more than 8 candidates are collected, though a single
                // subtree can push the total past that.
                if (result.Count > 8) break;
            }
            return result;
        }

        /// <summary>
        /// Reads PersonaName from a loginusers.vdf inside the account folder. When no node matches
        /// the folder name, the first user is used, and any failure or blank name gives null.
        /// </summary>
        private static string ReadPersonaName(string accountDir)
        {
            try
            {
                var login = Path.Combine(accountDir, "config", "loginusers.vdf");
                if (!File.Exists(login)) return null;
                var root = Vdf.Parse(File.ReadAllText(login));
                var users = root?.GetNode("users") ?? root?.GetNode("Users");
                if (users == null) return null;
                var accountId = Path.GetFileName(accountDir);
                var u = users.GetNode(accountId) ?? users.Children.FirstOrDefault();
                if (u == null) return null;
                var name = u.GetValue("PersonaName");
                return string.IsNullOrWhiteSpace(name) ? null : name;
            }
            catch { return null; }
        }

        /// <summary>
        /// Picks the largest unit reached in powers of 1024, so 1536 gives "1.5 KB" and 1048576
        /// gives "1 MB"; values under 1024 print as whole bytes.
        /// </summary>
        public static string FormatBytes(long bytes)
        {
            return bytes >= 1024L * 1024 * 1024 ? (bytes / 1024.0 / 1024 / 1024).ToString("0.##") + " GB"
                : bytes >= 1024L * 1024 ? (bytes / 1024.0 / 1024).ToString("0.##") + " MB"
                : bytes >= 1024 ? (bytes / 1024.0).ToString("0.#") + " KB"
                : bytes.ToString() + " B";
        }
    }
}
