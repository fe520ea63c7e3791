/*
 * Snapshots a game config folder into self-contained pack directories under Root, each holding
 * copied files under files/ and a pack.json manifest, and lists, loads, validates, deletes and
 * picks a default among them. CreateFrom730 copies and verifies each known file into a .tmp_
 * directory, optionally rewrites convar and video values there, hashes the manifest, then moves
 * the directory into its final name. CreateDerived feeds an existing pack's files directory back
 * through that same path. List skips .tmp_ directories, so a half-built pack does not show up
 * there. The default pack id is kept in .settings.json beside the packs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Cfg730.Core.Infra;

namespace Cfg730.Core.Config
{
    /// <summary>
    /// 把一个账号的 730/local/cfg 快照成可长期保存的“配置包”。
    /// </summary>
    public sealed class PackStore
    {
        /// <summary>
        /// Base directory holding one subdirectory per pack plus .settings.json; every path this
        /// class builds starts from it.
        /// </summary>
        public string Root { get; private set; }

        /// <summary>
        /// An explicit root argument wins over both the environment variable and the AppData
        /// location; either fallback gets a "packs" subfolder appended.
        /// </summary>
        public PackStore(string root = null)
        {
            // 可通过环境变量 CFG730_DATA_DIR 把数据目录整体迁到给定路径。
            string env = Environment.GetEnvironmentVariable("CFG730_DATA_DIR");
            string baseDir = string.IsNullOrWhiteSpace(env)
                ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "CFG730", "packs")
                : Path.Combine(env, "packs");
            Root = PathGuard.NormalizeRoot(root ?? baseDir);
        }

        /// <summary>
        /// Each entry is "role|relative path" with forward slashes. The role is what ApplyChanges
        /// and Validate match on. The same relative path is used inside the source folder and under
        /// the pack's files directory. Only the two local/cfg files are checked up front; the
        /// others are copied when present and skipped otherwise.
        /// </summary>
        static readonly string[] Roles = new[] {
            "user_convars|local/cfg/cs2_user_convars_0_slot0.vcfg",
            "user_keys|local/cfg/cs2_user_keys_0_slot0.vcfg",
            "video|local/cfg/cs2_video.txt",
            "remote_convars|remote/cs2_user_convars.vcfg",
            "remote_keys|remote/cs2_user_keys.vcfg",
        };

        /// <summary>从一个已经平台初始化的 ...730 目录生成一个新包（原子：先写临时目录再 Move）。</summary>
        public PackManifest CreateFrom730(string root730, string name, string sourceAccount, string sourceAccountName = null, string sourceKind = null, string note = null, IDictionary<string, string> convarChanges = null, IDictionary<string, string> videoChanges = null, string parentId = null, string manifestSourcePath = null)
        {
            if (!Directory.Exists(root730)) throw new InvalidOperationException("730 目录不存在：" + root730);
            // These two files are the mandatory minimum; the check runs before any pack directory
            // is created, so a rejected source leaves nothing behind.
            string convarsSrc = Path.Combine(root730, "local", "cfg", "cs2_user_convars_0_slot0.vcfg");
            string keysSrc = Path.Combine(root730, "local", "cfg", "cs2_user_keys_0_slot0.vcfg");
            if (!File.Exists(convarsSrc) || !File.Exists(keysSrc))
                throw new InvalidOperationException("730 尚未生成完整配置：请先启动 CS2 并完成平台初始化");

            DateTime now = DateTime.Now;
            // The id is "pack_", then the local time to the second, then the first four hex
            // characters of a new GUID. Two packs made in the same second therefore still get
            // different folder names unless those four characters collide.
            string id = "pack_" + now.ToString("yyyyMMdd_HHmmss") + "_" + Guid.NewGuid().ToString("N").Substring(0, 4);
            // The ".tmp_" prefix is what List filters out, so the folder stays out of listings
            // until the Move below renames it.
            string tempId = ".tmp_" + id;
            string tempDir = Path.Combine(Root, tempId);
            string filesDir = Path.Combine(tempDir, "files");
            Directory.CreateDirectory(tempDir);
            Directory.CreateDirectory(filesDir);

            var files = new List<PackFile>();
            try
            {
                foreach (var entry in Roles)
                {
                    string role, rel;
                    { var parts = entry.Split(new[] { '|' }, 2); role = parts[0]; rel = parts[1]; }
                    // The stored forward-slash path is converted to the platform separator before
                    // touching disk; the manifest keeps the forward-slash form.
                    string src = Path.Combine(root730, rel.Replace('/', Path.DirectorySeparatorChar));
                    if (!File.Exists(src)) continue;
                    string dst = Path.Combine(filesDir, rel.Replace('/', Path.DirectorySeparatorChar));
                    Directory.CreateDirectory(Path.GetDirectoryName(dst));
                    // Overwrite is off because the temp folder is new; an existing target would be
                    // an error rather than something to replace.
                    File.Copy(src, dst, false);
                    // The copy is re-read and compared case-insensitively with a fresh hash of the
                    // source; any mismatch aborts the whole pack. The copy's hash is the one
                    // recorded.
                    string h = Hash.Sha256File(dst);
                    if (!string.Equals(h, Hash.Sha256File(src), StringComparison.OrdinalIgnoreCase))
                        throw new IOException("复制校验失败：" + rel);
                    files.Add(new PackFile { Role = role, RelPath = rel, Size = new FileInfo(dst).Length, Sha256 = h });
                }
                if (files.Count == 0) throw new IOException("没有可打包的 730 文件");

                // This must run before the manifest is built. Rewriting updates Size and Sha256 on
                // the same PackFile objects in the list, so TotalBytes, the hashes and Params
                // below all reflect the changed files.
                ApplyChanges(tempDir, files, convarChanges, videoChanges);

                // Name falls back to "本机 730" and SourceKind to "730". Source730Path prefers the
                // given path, so a derived pack keeps the original folder rather than the base
                // pack's files directory.
                var manifest = new PackManifest
                {
                    Id = id, Name = string.IsNullOrWhiteSpace(name) ? "本机 730" : name.Trim(), CreatedAt = now.ToString("o"),
                    SourceAccount = sourceAccount, SourceAccountName = sourceAccountName,
                    Source730Path = string.IsNullOrWhiteSpace(manifestSourcePath) ? Path.GetFullPath(root730) : manifestSourcePath,
                    ParentId = parentId, SourceKind = string.IsNullOrWhiteSpace(sourceKind) ? "730" : sourceKind, Note = note,
                    Files = files, FileCount = files.Count, TotalBytes = files.Sum(f => f.Size),
                    Params = Cs2ConfigParser.Parse730(Path.Combine(tempDir, "files")),
                };
                // The hash is taken while ManifestHash is blanked, then stored. Validate
                // recomputes it the same way, so the value must be set before the manifest is
                // serialized.
                manifest.ManifestHash = ComputeManifestHash(manifest);
                File.WriteAllText(Path.Combine(tempDir, "pack.json"), Json.Serialize(manifest));

                string finalDir = Path.Combine(Root, id);
                // Renaming the finished temp folder makes the complete pack appear in one step.
                Directory.Move(tempDir, finalDir);
                return manifest;
            }
            catch
            {
                // On any failure the partial temp folder is removed and the original exception is
                // rethrown. TryDelete swallows its own errors, so they cannot replace that
                // exception.
                TryDelete(tempDir);
                throw;
            }
        }

        public PackManifest CreateDerived(PackManifest basePack, string name, string sourceKind, string note, IDictionary<string, string> convarChanges, IDictionary<string, string> videoChanges)
        {
            string error;
            // The base pack must pass full validation first, so a base with a bad manifest hash or
            // altered files cannot seed a new pack.
            if (!Validate(basePack, out error)) throw new InvalidOperationException("原配置包校验失败：" + error);
            // A pack's files directory mirrors the source layout through the same relative paths,
            // so it can be passed to CreateFrom730 as if it were a 730 folder. The base Id becomes
            // the new ParentId.
            string src730 = Path.Combine(GetPackDir(basePack), "files");
            return CreateFrom730(src730, name, basePack.SourceAccount, basePack.SourceAccountName, sourceKind, note, convarChanges, videoChanges, basePack.Id, basePack.Source730Path);
        }

        private static void ApplyChanges(string tempDir, List<PackFile> files, IDictionary<string, string> convarChanges, IDictionary<string, string> videoChanges)
        {
            if (convarChanges != null && convarChanges.Count > 0)
            {
                // Convar changes are written to every convars file captured, local and remote
                // alike; it throws only when neither was captured.
                List<PackFile> convars = files.Where(f => string.Equals(f.Role, "user_convars", StringComparison.OrdinalIgnoreCase) || string.Equals(f.Role, "remote_convars", StringComparison.OrdinalIgnoreCase)).ToList();
                if (convars.Count == 0) throw new IOException("配置包没有 convars，无法写入参数");
                foreach (var file in convars)
                    RewriteFile(tempDir, file, text => VcfgWriter.Apply(text, "convars", convarChanges));
            }
            if (videoChanges != null && videoChanges.Count > 0)
            {
                // Only the first video-role file is rewritten. The string handed to
                // VcfgWriter.Apply differs by file kind: "convars" for convars files and
                // "video.cfg" for the video file.
                var video = files.FirstOrDefault(f => string.Equals(f.Role, "video", StringComparison.OrdinalIgnoreCase));
                if (video == null) throw new IOException("配置包没有 cs2_video.txt，无法写入画面参数");
                RewriteFile(tempDir, video, text => VcfgWriter.Apply(text, "video.cfg", videoChanges));
            }
        }

        private static void RewriteFile(string tempDir, PackFile file, Func<string, string> transform)
        {
            string path = Path.Combine(tempDir, "files", file.RelPath.Replace('/', Path.DirectorySeparatorChar));
            string text = File.ReadAllText(path);
            string next = transform(text);
            // The rewritten file is saved as UTF-8 without a byte order mark.
            File.WriteAllText(path, next, new global::System.Text.UTF8Encoding(false));
            // Size and hash are refreshed on the passed PackFile in place; this keeps the manifest
            // entries matching the bytes on disk.
            file.Size = new FileInfo(path).Length;
            file.Sha256 = Hash.Sha256File(path);
        }

        public List<PackManifest> List()
        {
            var outList = new List<PackManifest>();
            if (!Directory.Exists(Root)) return outList;
            // Directories are read newest-write first, but the Sort below sets the final order.
            foreach (var dir in Directory.GetDirectories(Root).OrderByDescending(Directory.GetLastWriteTimeUtc))
            {
                if (Path.GetFileName(dir).StartsWith(".tmp_", StringComparison.Ordinal)) continue;
                // Folders without a usable pack.json yield null and are skipped. A parse exception
                // drops only that one folder.
                try { var m = ReadManifest(dir); if (m != null) outList.Add(m); }
                catch { /* 单个包坏了不影响列表 */ }
            }
            // CreatedAt is written in the round-trip "o" format. Its fixed-width, year-first
            // layout makes a descending ordinal compare put the newest pack first when the offsets
            // match.
            outList.Sort((a, b) => string.CompareOrdinal(b.CreatedAt, a.CreatedAt));
            return outList;
        }

        public PackManifest Load(string id)
        {
            // Blank ids are rejected before the id is joined onto Root, and so are ids with
            // invalid file-name characters, "..", or either slash.
            if (string.IsNullOrWhiteSpace(id) || id.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || id.Contains("..") || id.IndexOf('\\') >= 0 || id.IndexOf('/') >= 0)
                throw new ArgumentException("非法配置包 id");
            string dir = Path.Combine(Root, id);
            var m = ReadManifest(dir);
            // A folder with no pack.json and a manifest with no Id are both reported as not found.
            if (m == null) throw new FileNotFoundException("配置包不存在：" + id);
            return m;
        }

        private string SettingsPath { get { return Path.Combine(Root, ".settings.json"); } }

        public string GetDefaultPackId()
        {
            string path = SettingsPath;
            if (!File.Exists(path)) return null;
            // Any read or parse failure is treated as "no default" instead of being thrown.
            try { var s = Json.Deserialize<PackSettings>(File.ReadAllText(path)); return s == null ? null : s.DefaultPackId; }
            catch { return null; }
        }

        public void SetDefault(string id)
        {
            // A non-blank id must load, or Load throws before the settings are touched; a null or
            // blank id clears the default.
            if (!string.IsNullOrWhiteSpace(id)) Load(id); // 校验存在
            Directory.CreateDirectory(Root);
            string path = SettingsPath;
            // The new content goes to a .tmp file first. File.Replace then swaps it in, with no
            // backup and metadata errors ignored, or File.Move is used when no settings file
            // exists yet. A failed write therefore leaves the old settings file whole.
            string tmp = path + ".tmp";
            File.WriteAllText(tmp, Json.Serialize(new PackSettings { DefaultPackId = id }));
            if (File.Exists(path)) File.Replace(tmp, path, null, true); else File.Move(tmp, path);
        }

        /// <summary>默认配置包；没有就取最新的；没有任何包时返回 null。</summary>
        public PackManifest Default()
        {
            string id = GetDefaultPackId();
            // A default id that no longer loads falls through silently to the newest pack from
            // List.
            if (!string.IsNullOrWhiteSpace(id)) { try { return Load(id); } catch { } }
            return List().FirstOrDefault();
        }

        public string GetPackDir(PackManifest pack) { return Path.Combine(Root, pack.Id); }

        public string GetFilePath(PackManifest pack, PackFile file)
        {
            string filesDir = Path.Combine(Root, pack.Id, "files");
            // A null result from ResolveUnderRoot is turned into an exception, so callers get
            // either a resolved path or a throw.
            var p = PathGuard.ResolveUnderRoot(filesDir, file.RelPath);
            if (p == null) throw new InvalidOperationException("配置包内路径越界：" + file.RelPath);
            return p;
        }

        public bool Validate(PackManifest pack, out string error)
        {
            if (pack == null) { error = "配置包为空"; return false; }
            // The manifest hash is enforced only when FormatVersion is 2 or higher; older
            // manifests go straight to the per-file checks.
            if (pack.FormatVersion >= 2 && !string.Equals(pack.ManifestHash, ComputeManifestHash(pack), StringComparison.OrdinalIgnoreCase))
            {
                error = "manifest 哈希不一致，包可能被改动"; return false;
            }
            // Roles are compared case-insensitively. A duplicate fails because role lookups such
            // as ApplyChanges pick files by role.
            var seenRoles = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var f in pack.Files)
            {
                if (!seenRoles.Add(f.Role)) { error = "重复的文件角色：" + f.Role; return false; }
                string p;
                // The message from GetFilePath's throw becomes the validation error.
                try { p = GetFilePath(pack, f); }
                catch (Exception e) { error = e.Message; return false; }
                if (!File.Exists(p)) { error = "缺少文件：" + f.RelPath; return false; }
                // Every file is re-hashed in full, and the first failure returns. An empty Files
                // list passes.
                if (!string.Equals(Hash.Sha256File(p), f.Sha256, StringComparison.OrdinalIgnoreCase)) { error = "文件哈希不一致：" + f.RelPath; return false; }
            }
            error = null;
            return true;
        }

        public void Delete(string id)
        {
            // Load throws for a malformed or unknown id before anything is changed.
            Load(id);
            // The default is cleared before the folder is deleted, and the id comparison ignores
            // case.
            if (string.Equals(GetDefaultPackId(), id, StringComparison.OrdinalIgnoreCase)) SetDefault(null);
            string dir = Path.Combine(Root, id);
            // A failed delete throws, so the caller never reports a pack as removed while its
            // folder remains.
            if (Directory.Exists(dir)) Directory.Delete(dir, true);
        }

        private PackManifest ReadManifest(string dir)
        {
            string file = Path.Combine(dir, "pack.json");
            if (!File.Exists(file)) return null;
            // Deserialization exceptions are not caught here: List catches them, while Load and
            // Default pass them on or catch them themselves.
            var m = Json.Deserialize<PackManifest>(File.ReadAllText(file));
            if (m == null || string.IsNullOrWhiteSpace(m.Id)) return null;
            return m;
        }

        private static string ComputeManifestHash(PackManifest manifest)
        {
            // ManifestHash is blanked so the hash covers every other field but not itself. The
            // finally block restores the previous value even if serialization throws, so the
            // caller's object comes back unchanged.
            string oldHash = manifest.ManifestHash;
            manifest.ManifestHash = null;
            try { return Hash.Sha256Hex(Json.Serialize(manifest)); }
            finally { manifest.ManifestHash = oldHash; }
        }

        /// <summary>
        /// Best effort: any error while deleting is ignored.
        /// </summary>
        private static void TryDelete(string dir) { try { if (Directory.Exists(dir)) Directory.Delete(dir, true); } catch { } }
    }
}
