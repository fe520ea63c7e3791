/*
 * Writes ZIP archives of 730 configuration, either a whole 730 directory tree or the listed files
 * of a stored config pack. Both entry points check their input, resolve a destination that must
 * lie outside the source root, and pass a list of source items to WriteZip. WriteZip stores each
 * file under a 730/ prefix and records its size and SHA-256. It then adds a JSON manifest and a
 * text readme, and deletes the partial archive if any step fails.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using Cfg730.Core.Config;
using Cfg730.Core.Infra;

namespace Cfg730.Core.Backup
{
    /// <summary>
    /// SourceBytes is the total of the uncompressed input file sizes. ZipBytes and Sha256 describe
    /// the finished archive itself.
    /// </summary>
    public sealed class BackupResult
    {
        public string ZipPath { get; set; }
        public string Kind { get; set; }
        public string Name { get; set; }
        public int FileCount { get; set; }
        public long SourceBytes { get; set; }
        public long ZipBytes { get; set; }
        public string Sha256 { get; set; }
    }

    public static class BackupExporter
    {
        /// <summary>
        /// The 512 MiB limit applies to the combined size of all source files and is checked only
        /// by Export730.
        /// </summary>
        private const long MaxSourceBytes = 512L * 1024 * 1024;

        /// <summary>把当前 730 目录打包。</summary>
        public static BackupResult Export730(string source730, string destinationZip,
            string name, string accountName)
        {
            if (string.IsNullOrWhiteSpace(source730) || !Directory.Exists(source730))
                throw new DirectoryNotFoundException("730 目录不存在：" + source730);
            string source = PathGuard.NormalizeRoot(source730);
            string destination = PrepareDestination(destinationZip, source);
            // Sorting paths case-insensitively fixes the entry order, so repeated exports of the
            // same tree list their files the same way.
            List<string> files = Directory.EnumerateFiles(source, "*", SearchOption.AllDirectories)
                .OrderBy(p => p, StringComparer.OrdinalIgnoreCase).ToList();
            if (files.Count == 0) throw new InvalidOperationException("730 目录里没有文件");
            // Sizes are added up before WriteZip runs, so a tree that is too large fails before
            // any archive file is created.
            if (files.Sum(f => new FileInfo(f).Length) > MaxSourceBytes)
                throw new InvalidOperationException("730 超过 512 MB，拒绝打包");
            return WriteZip(destination, "full730", name, accountName, source,
                files.Select(f => new SourceItem { FullPath = f, RelPath = Relative(source, f) }).ToList(),
                "完整 730 备份（包含平台文件与账号目录内容）");
        }

        /// <summary>把配置包中的规范化白名单文件打包。</summary>
        public static BackupResult ExportPack(PackStore store, PackManifest pack, string destinationZip)
        {
            // A null store or a null pack throws, and both cases report the parameter name pack.
            if (store == null || pack == null) throw new ArgumentNullException("pack");
            string reason;
            if (!store.Validate(pack, out reason))
                throw new InvalidOperationException("配置包校验失败：" + reason);
            // The destination is checked against the store root, so the archive cannot be placed
            // anywhere inside the pack store.
            string destination = PrepareDestination(destinationZip, store.Root);
            // Backslashes in RelPath become forward slashes, so the ZIP entry names use / as the
            // separator.
            var items = pack.Files.Select(file => new SourceItem
            {
                FullPath = store.GetFilePath(pack, file),
                RelPath = file.RelPath.Replace('\\', '/')
            }).ToList();
            // The account label uses SourceAccountName and falls back to SourceAccount.
            return WriteZip(destination, "pack", pack.Name, pack.SourceAccountName ?? pack.SourceAccount,
                Path.Combine(store.Root, pack.Id, "files"), items, "配置包导出（白名单文件，可直接导入 CFG730）");
        }

        public static string DefaultFileName(string prefix, DateTime now)
        {
            // The name is the prefix plus the local timestamp to the second, so two calls within
            // the same second produce the same file name.
            return prefix + "-" + now.ToString("yyyyMMdd-HHmmss") + ".zip";
        }

        private static BackupResult WriteZip(string destination, string kind, string name,
            string accountName, string sourceRoot, List<SourceItem> items, string description)
        {
            // An existing file is deleted first because the stream below uses FileMode.CreateNew,
            // which throws if the file is already there.
            Directory.CreateDirectory(Path.GetDirectoryName(destination));
            if (File.Exists(destination)) File.Delete(destination);
            var entries = new List<object>();
            long total = 0;
            try
            {
                // FileShare.None keeps other processes from opening the archive while it is being
                // written.
                using (FileStream output = new FileStream(destination, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                using (ZipArchive zip = new ZipArchive(output, ZipArchiveMode.Create))
                {
                    foreach (SourceItem item in items)
                    {
                        FileInfo info = new FileInfo(item.FullPath);
                        if (!info.Exists) throw new FileNotFoundException("文件不存在：" + item.FullPath);
                        string hash = Hash.Sha256File(item.FullPath);
                        total += info.Length;
                        // Manifest paths are exactly the entry names, including the 730/ prefix.
                        entries.Add(new { path = "730/" + item.RelPath, bytes = info.Length, sha256 = hash });
                        ZipArchiveEntry entry = zip.CreateEntry("730/" + item.RelPath, CompressionLevel.Optimal);
                        // The entry keeps the source file's last-write time.
                        entry.LastWriteTime = info.LastWriteTime;
                        // FileShare.ReadWrite allows reading a file that another process still has
                        // open for writing.
                        using (FileStream input = new FileStream(item.FullPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                        using (Stream dest = entry.Open()) input.CopyTo(dest);
                    }
                    // createdUtc holds DateTime.Now in round-trip o format, which includes the
                    // local offset.
                    var manifest = new
                    {
                        format = "CFG730-Backup/1", kind, name,
                        accountName, createdUtc = DateTime.Now.ToString("o"),
                        description, fileCount = items.Count, sourceBytes = total, files = entries
                    };
                    // The manifest and readme are written after all file entries, at the archive
                    // root rather than under 730/.
                    AddText(zip, "backup-manifest.json", Json.Serialize(manifest));
                    // Any kind other than full730 gets the whitelist wording, and a null account
                    // name prints the unknown label.
                    string readme = "CFG730 我的 730 携带包\r\n====================\r\n"
                        + "类型：" + (kind == "full730" ? "完整 730 备份" : "我的 730（白名单 5 文件）") + "\r\n"
                        + "名称：" + name + "\r\n账号：" + (accountName ?? "未知") + "\r\n"
                        + "创建：" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "\r\n\r\n"
                        + "730/ 目录内是原始 730 结构，只含参数、键位、画面设置和云端副本。\r\n"
                        + "到网吧覆盖：先在 CFG730 首页「导入我的 730」选择本 ZIP，再点「覆盖本机 730」。\r\n"
                        + "本包不包含平台配置、缓存、机器参数，也不包含任何密码或 Cloud 凭据。\r\n";
                    AddText(zip, "CFG730-README.txt", readme);
                }
            }
            catch
            {
                // Errors during cleanup are swallowed, so the exception rethrown is the one that
                // caused the failure.
                try { if (File.Exists(destination)) File.Delete(destination); } catch { }
                throw;
            }
            // The result is built after the using blocks have closed, so the size and hash are
            // taken from the fully flushed file.
            return new BackupResult
            {
                ZipPath = destination, Kind = kind, Name = name,
                FileCount = items.Count, SourceBytes = total,
                ZipBytes = new FileInfo(destination).Length,
                Sha256 = Hash.Sha256File(destination)
            };
        }

        private static void AddText(ZipArchive zip, string entryName, string text)
        {
            ZipArchiveEntry e = zip.CreateEntry(entryName, CompressionLevel.Optimal);
            // UTF8Encoding(false) writes no byte order mark.
            using (StreamWriter w = new StreamWriter(e.Open(), new UTF8Encoding(false))) w.Write(text);
        }

        private static string PrepareDestination(string destinationZip, string sourceRoot)
        {
            if (string.IsNullOrWhiteSpace(destinationZip)) throw new ArgumentException("导出路径为空");
            string destination = Path.GetFullPath(destinationZip);
            // A missing extension is added, so out/my becomes out/my.zip; a name already ending in
            // .ZIP in any case is kept as it is.
            if (!destination.EndsWith(".zip", StringComparison.OrdinalIgnoreCase)) destination += ".zip";
            string root = PathGuard.NormalizeRoot(sourceRoot);
            // A separator is appended to the root, so only paths inside it match and a sibling
            // whose name merely starts with the root's name does not.
            if (destination.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("导出文件不能放在源 730 目录里");
            Directory.CreateDirectory(Path.GetDirectoryName(destination));
            return destination;
        }

        private static string Relative(string root, string full)
        {
            // Trimming and then re-adding one separator works whether or not root already ends
            // with one. For example, root C:\g\730 and file C:\g\730\cfg\a.vcfg give cfg/a.vcfg.
            string prefix = root.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            if (!full.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("文件不在源目录内：" + full);
            return full.Substring(prefix.Length).Replace('\\', '/');
        }

        private sealed class SourceItem
        {
            public string FullPath { get; set; }
            public string RelPath { get; set; }
        }
    }
}
