/*
 * Deploys a validated configuration pack into a target game data folder (the 730 root) and keeps a
 * checkpoint so the deployment can be rolled back or restored later. Deploy first builds an
 * in-memory plan of target paths and final bytes, then backs up every original into a checkpoint
 * folder, writes record.json, and writes each file atomically with a hash check after each write.
 * If any step throws, Rollback puts the written files back from the checkpoint and checks them by
 * hash. Restore and History later read the same record.json files under the checkpoints root.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Cfg730.Core.Config;
using Cfg730.Core.Infra;

namespace Cfg730.Core.Deploy
{
    /// <summary>
    /// Holds no mutable state besides the values set in the constructor, so each call works only
    /// from its arguments and the files on disk.
    /// </summary>
    public sealed class DeploymentService
    {
        /// <summary>
        /// Maps each pack file role, in any letter case, to its path relative to the target root;
        /// any role not listed here makes BuildPlan reject the whole pack.
        /// </summary>
        private static readonly Dictionary<string, string> RoleTargets = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "user_convars", "local/cfg/cs2_user_convars_0_slot0.vcfg" },
            { "user_keys", "local/cfg/cs2_user_keys_0_slot0.vcfg" },
            { "video", "local/cfg/cs2_video.txt" },
            { "remote_convars", "remote/cs2_user_convars.vcfg" },
            { "remote_keys", "remote/cs2_user_keys.vcfg" },
        };

        private readonly PackStore _packs;
        private readonly string _checkpointsRoot;
        /// <summary>
        /// Optional callback run with the relative path just before each target file is written;
        /// Deploy never reads anything back from it.
        /// </summary>
        private readonly Action<string> _beforeWrite;

        /// <summary>
        /// The checkpoints root is the argument if given, else CFG730_DATA_DIR plus checkpoints,
        /// else the roaming application data folder plus CFG730 and checkpoints.
        /// </summary>
        public DeploymentService(PackStore packs, string checkpointsRoot = null,
                                 Action<string> beforeWrite = null)
        {
            _packs = packs ?? throw new ArgumentNullException("packs");
            _beforeWrite = beforeWrite;
            string dataDir = Environment.GetEnvironmentVariable("CFG730_DATA_DIR");
            // An environment variable that is set but blank counts as unset and falls back to the
            // application data folder.
            string fallback = string.IsNullOrWhiteSpace(dataDir)
                ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "CFG730", "checkpoints")
                : Path.Combine(dataDir, "checkpoints");
            _checkpointsRoot = PathGuard.NormalizeRoot(checkpointsRoot ?? fallback);
        }

        public string CheckpointsRoot { get { return _checkpointsRoot; } }

        /// <summary>
        /// Returns a DeployResult instead of throwing for expected failures; every check before the
        /// checkpoint folder is created returns early with only Error set and nothing on disk
        /// changed.
        /// </summary>
        public DeployResult Deploy(PackManifest pack, string target730)
        {
            var result = new DeployResult();
            var warnings = result.Warnings;

            string error;
            // Pack validation runs first, so BuildPlan can assume a well-formed manifest.
            if (!_packs.Validate(pack, out error))
            {
                result.Error = "配置包校验失败：" + error;
                return result;
            }

            string target = PathGuard.NormalizeRoot(target730);
            string convars = Path.Combine(target, "local", "cfg", "cs2_user_convars_0_slot0.vcfg");
            string keys = Path.Combine(target, "local", "cfg", "cs2_user_keys_0_slot0.vcfg");
            // Both the local/cfg folder and the convars and keys files must already exist on the
            // target; the game creates them on first launch, so a fresh target is refused.
            if (!Directory.Exists(Path.Combine(target, "local", "cfg")))
            {
                result.Error = "目标机 730 尚未生成：请先启动 CS2 并完成平台初始化";
                return result;
            }
            if (!File.Exists(convars) || !File.Exists(keys))
            {
                result.Error = "目标机 730 缺少 convars/keys，请先启动游戏生成";
                return result;
            }
            // A running game process blocks deployment, while a running Steam client only adds a
            // warning; if the process query throws, IsProcessRunning treats the process as not
            // running.
            if (IsProcessRunning("cs2"))
            {
                result.Error = "CS2 正在运行，拒绝写入 730；请先完全退出游戏";
                return result;
            }
            if (IsProcessRunning("steam"))
            {
                warnings.Add("Steam 正在运行：退出 Steam 时可能触发云同步回写，部署后建议先确认本地文件仍生效。");
            }

            // Build the plan fully before any disk write: if anything fails, nothing was touched.
            var plan = BuildPlan(pack, target, warnings, out error);
            if (plan == null) { result.Error = error; return result; }

            // Account comparison only warns: it runs when the pack names a source account and the
            // parent folder of the target is an all-digit name that differs.
            if (!string.IsNullOrWhiteSpace(pack.SourceAccount))
            {
                string targetAccountId = TargetAccountId(target);
                if (targetAccountId != null && targetAccountId != pack.SourceAccount)
                    warnings.Add("配置包来自账号 " + pack.SourceAccount + "，当前 730 属于账号 " + targetAccountId + "：跨账号部署不会复制 Steam 登录态。");
            }

            // Ids look like deploy_, then the local yyyyMMdd_HHmmss time, then four hex digits
            // from a new GUID, so two deployments in the same second still get distinct folders.
            string checkpointId = "deploy_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + "_" + Guid.NewGuid().ToString("N").Substring(0, 4);
            string checkpointDir = Path.Combine(_checkpointsRoot, checkpointId);
            // Warnings is the same list as result.Warnings, so warnings added before this point
            // appear in both the record and the result.
            var record = new DeployRecord
            {
                Id = checkpointId,
                PackId = pack.Id,
                PackName = pack.Name,
                SourceAccount = pack.SourceAccount,
                SourceAccountName = pack.SourceAccountName,
                Target730 = target,
                StartedAt = DateTime.Now.ToString("o"),
                Warnings = warnings,
            };
            // CheckpointId is set before the try block so a failed deployment still reports which
            // checkpoint folder it used.
            result.CheckpointId = checkpointId;

            try
            {
                Directory.CreateDirectory(Path.Combine(checkpointDir, "files"));

                // Snapshot every original to the checkpoint, recording hashes.
                foreach (var item in plan)
                {
                    // Every plan item gets a file record, including targets that did not exist
                    // yet; BeforeExists tells Rollback and Restore whether to copy back or delete.
                    var fileRecord = new DeployFileRecord { Role = item.Role, RelPath = item.RelPath, BeforeExists = File.Exists(item.TargetPath) };
                    if (fileRecord.BeforeExists)
                    {
                        // A read-only target aborts the run during the snapshot, before any target
                        // file has been written.
                        if ((File.GetAttributes(item.TargetPath) & FileAttributes.ReadOnly) != 0)
                            throw new IOException("目标文件只读，拒绝写入：" + item.RelPath);
                        fileRecord.BeforeSha256 = Hash.Sha256File(item.TargetPath);
                        string backup = Path.Combine(checkpointDir, "files", item.RelPath.Replace('/', Path.DirectorySeparatorChar));
                        Directory.CreateDirectory(Path.GetDirectoryName(backup));
                        // Overwrite is false, so a backup path that already exists throws instead
                        // of being silently replaced.
                        File.Copy(item.TargetPath, backup, false);
                        // The copy is hashed again and compared with the original hash, so a
                        // checkpoint with a bad backup is never used to start writing.
                        if (!string.Equals(Hash.Sha256File(backup), fileRecord.BeforeSha256, StringComparison.OrdinalIgnoreCase))
                            throw new IOException("还原点复制校验失败：" + item.RelPath);
                    }
                    record.Files.Add(fileRecord);
                }
                // Persist the record up-front so a crash mid-deploy is still restorable, then the final apply step rewrites it.
                WriteRecord(checkpointDir, record);

                foreach (var item in plan)
                {
                    // Items are matched to their records by role with an exact ordinal comparison;
                    // the record list was built from the same plan in the same order.
                    var fileRecord = record.Files.First(f => f.Role == item.Role);
                    Directory.CreateDirectory(Path.GetDirectoryName(item.TargetPath));
                    if (_beforeWrite != null) _beforeWrite(item.RelPath);
                    // Written is set before the write so that, if AtomicWrite throws midway,
                    // Rollback still treats this file as touched and restores or deletes it.
                    fileRecord.Written = true;
                    AtomicWrite(item.TargetPath, item.Bytes);
                    // The file is read back and hashed; ExpectedSha256 is the hash of the final
                    // bytes, which for video are the merged bytes rather than the pack file.
                    string actual = Hash.Sha256File(item.TargetPath);
                    if (!string.Equals(actual, item.ExpectedSha256, StringComparison.OrdinalIgnoreCase))
                        throw new IOException("写入后校验失败：" + item.RelPath);
                    fileRecord.AfterSha256 = actual;
                }
                record.Success = true;
                record.CompletedAt = DateTime.Now.ToString("o");
                // The record is written again with Success, CompletedAt and the AfterSha256 values
                // that Restore later checks against.
                WriteRecord(checkpointDir, record);

                result.Success = true;
                result.Files = record.Files;
                result.RecordPath = Path.Combine(checkpointDir, "record.json");
            }
            catch (Exception ex)
            {
                result.Error = ex.Message;
                record.Error = ex.Message;
                // Rollback returns null on success, so RolledBack is true only when every written
                // file was restored and every file passed the verification pass.
                string rollbackError = Rollback(checkpointDir, record);
                record.RolledBack = rollbackError == null;
                record.CompletedAt = DateTime.Now.ToString("o");
                if (rollbackError != null) record.Error += "；回滚失败：" + rollbackError;
                // Saving the record after a failure is best effort; an exception here is swallowed
                // so the original error still reaches the caller.
                try { WriteRecord(checkpointDir, record); } catch { }
                result.RolledBack = record.RolledBack;
                result.Files = record.Files;
                // RecordPath stays null when the failure happened before record.json was ever
                // written, such as while creating the folder or taking the snapshot.
                result.RecordPath = File.Exists(Path.Combine(checkpointDir, "record.json")) ? Path.Combine(checkpointDir, "record.json") : null;
            }
            return result;
        }

        /// <summary>Merges the pack's video block, preserving the target machine's hardware identity.</summary>
        private static byte[] MergeVideoHardwareIds(byte[] sourceBytes, string targetVideoPath, List<string> warnings, out string error)
        {
            // Video can only be deployed over an existing target video file, because the target
            // hardware values are read from it.
            if (!File.Exists(targetVideoPath))
            {
                error = "目标机缺少 cs2_video.txt，拒绝部署 video";
                return null;
            }
            string source = global::System.Text.Encoding.UTF8.GetString(sourceBytes);
            var targetRoot = Vdf.Parse(File.ReadAllText(targetVideoPath));
            // Values are read from the video.cfg node when present, otherwise from the parsed root
            // itself.
            var targetVideo = targetRoot == null ? null : (targetRoot.GetNode("video.cfg") ?? targetRoot);
            if (targetVideo == null) { error = "目标机 cs2_video.txt 解析失败"; return null; }

            string vendor = targetVideo.GetValue("VendorID");
            string device = targetVideo.GetValue("DeviceID");
            string known = targetVideo.GetValue("setting.knowndevice");
            // Each of the three keys is handled the same way; a key missing or empty on the target
            // is skipped and keeps the pack's value.
            foreach (var pair in new[] { new[] { "VendorID", vendor }, new[] { "DeviceID", device }, new[] { "setting.knowndevice", known } })
            {
                if (string.IsNullOrEmpty(pair[1])) continue;
                // The pattern captures the quoted key and the whitespace after it, then matches
                // the quoted value; for example "VendorID"  "111" with a target value of 222
                // becomes "VendorID"  "222".
                string pattern = "(\"" + global::System.Text.RegularExpressions.Regex.Escape(pair[0]) + "\"\\s*)\"[^\"]*\"";
                if (!global::System.Text.RegularExpressions.Regex.IsMatch(source, pattern, global::System.Text.RegularExpressions.RegexOptions.IgnoreCase))
                {
                    error = "配置包 video 缺少 " + pair[0] + "，无法保留目标机硬件标识";
                    return null;
                }
                // Replace rewrites every match in the pack text, in any letter case, and escapes
                // double quotes in the target value so the quoted string stays closed.
                source = global::System.Text.RegularExpressions.Regex.Replace(
                    source, pattern, "$1\"" + pair[1].Replace("\"", "\\\"") + "\"",
                    global::System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            }
            // Resolution is not kept from the target; when the target has both values the user is
            // only warned that the pack's resolution will replace them.
            string res = targetVideo.GetValue("setting.defaultres");
            string resH = targetVideo.GetValue("setting.defaultresheight");
            if (!string.IsNullOrEmpty(res) && !string.IsNullOrEmpty(resH))
                warnings.Add("目标机 video 分辨率 " + res + "×" + resH + " 将按所选配置包覆盖；若显示器不支持可能被游戏重置。");
            error = null;
            // The merged text is encoded back as UTF-8, so its hash differs from the manifest hash
            // and BuildPlan computes ExpectedSha256 from these bytes.
            return global::System.Text.Encoding.UTF8.GetBytes(source);
        }

        /// <summary>Restores every file this deployment wrote. Returns null on success, otherwise a description of all problems found.</summary>
        private static string Rollback(string checkpointDir, DeployRecord record)
        {
            var problems = new List<string>();
            // Files are processed longest relative path first, and a failure on one file is
            // recorded and does not stop the others.
            foreach (var file in record.Files.OrderByDescending(f => f.RelPath.Length))
            {
                // Files never reached by the write loop are left alone here, since their targets
                // still hold the originals.
                if (!file.Written) continue;
                // The relative path is resolved again under the recorded target root; a path that
                // resolves outside it is reported and skipped.
                string target = PathGuard.ResolveUnderRoot(record.Target730, file.RelPath);
                if (target == null) { problems.Add("路径越界：" + file.RelPath); continue; }
                try
                {
                    if (file.BeforeExists)
                    {
                        string backup = Path.Combine(checkpointDir, "files", file.RelPath.Replace('/', Path.DirectorySeparatorChar));
                        if (!File.Exists(backup)) { problems.Add("缺少还原文件：" + file.RelPath); continue; }
                        AtomicWrite(target, File.ReadAllBytes(backup));
                    }
                    else if (File.Exists(target))
                    {
                        File.Delete(target);
                    }
                }
                catch (Exception ex)
                {
                    problems.Add(file.RelPath + "：" + ex.Message);
                }
            }
            // The verification pass covers every file record, written or not: originals must hash
            // to BeforeSha256 and files that did not exist before must be gone.
            foreach (var file in record.Files)
            {
                string target = PathGuard.ResolveUnderRoot(record.Target730, file.RelPath);
                if (target == null) continue;
                if (file.BeforeExists)
                {
                    if (!File.Exists(target) || !string.Equals(Hash.Sha256File(target), file.BeforeSha256, StringComparison.OrdinalIgnoreCase))
                        problems.Add("回滚校验失败：" + file.RelPath);
                }
                else if (File.Exists(target))
                {
                    problems.Add("回滚未删除新文件：" + file.RelPath);
                }
            }
            // All problems are joined with a full-width semicolon into one message that Deploy
            // appends to the record error.
            return problems.Count == 0 ? null : string.Join("；", problems);
        }

        /// <summary>Atomically replaces <paramref name="path"/>. Creates when missing, replaces when present.</summary>
        private static void AtomicWrite(string path, byte[] bytes)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // The temporary file sits next to the target with a random eight-hex-digit suffix, so
            // it is on the same volume and Replace or Move only renames it.
            string temp = path + ".cfg730-" + Guid.NewGuid().ToString("N").Substring(0, 8) + ".tmp";
            try
            {
                // CreateNew makes a name clash throw rather than overwrite an unrelated file, and
                // FileShare.None keeps other readers out while the bytes are written.
                using (var temporary = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                {
                    temporary.Write(bytes, 0, bytes.Length);
                    // Flush(true) pushes the data to disk before the rename, so the target never
                    // points at bytes still only in a buffer.
                    temporary.Flush(true);
                }
                // File.Replace swaps in the temporary file when the target exists, with no backup
                // file and with metadata errors ignored; otherwise a plain Move creates it.
                if (File.Exists(path)) File.Replace(temp, path, null, true);
                else File.Move(temp, path);
            }
            finally
            {
                // Removes a temporary file left behind when the write or rename threw; a failure
                // while deleting it is ignored so the original exception still propagates.
                try { if (File.Exists(temp)) File.Delete(temp); } catch { }
            }
        }

        /// <summary>
        /// Serializes the record to record.json.tmp and then renames it over record.json, so
        /// readers see either the old or the new record, never a partial file.
        /// </summary>
        private static void WriteRecord(string checkpointDir, DeployRecord record)
        {
            Directory.CreateDirectory(checkpointDir);
            string path = Path.Combine(checkpointDir, "record.json");
            string temp = path + ".tmp";
            File.WriteAllText(temp, Json.Serialize(record));
            if (File.Exists(path)) File.Replace(temp, path, null, true);
            else File.Move(temp, path);
        }

        /// <summary>
        /// Reads and checks everything without writing to disk, returning null and setting error on
        /// the first problem, so Deploy can stop before touching the target.
        /// </summary>
        private List<PlanItem> BuildPlan(PackManifest pack, string target, List<string> warnings, out string error)
        {
            var plan = new List<PlanItem>();
            foreach (var file in pack.Files)
            {
                string relative;
                // Roles are looked up in any letter case; an unknown role rejects the whole pack
                // instead of skipping that file.
                if (!RoleTargets.TryGetValue(file.Role, out relative)) { error = "配置包含未知文件角色：" + file.Role; return null; }
                string targetPath = PathGuard.ResolveUnderRoot(target, relative);
                // A target path must both resolve under the root and pass IsSafe; failing either
                // check rejects the pack.
                if (targetPath == null || !PathGuard.IsSafe(target, relative)) { error = "目标路径不安全：" + relative; return null; }
                byte[] bytes = File.ReadAllBytes(_packs.GetFilePath(pack, file));
                // The bytes on disk are hashed and compared with the manifest hash, so a pack file
                // changed after packing is refused.
                if (!string.Equals(Hash.Sha256Bytes(bytes), file.Sha256, StringComparison.OrdinalIgnoreCase)) { error = "配置包文件哈希不一致：" + file.RelPath; return null; }
                if (string.Equals(file.Role, "video", StringComparison.OrdinalIgnoreCase))
                {
                    byte[] merged = MergeVideoHardwareIds(bytes, targetPath, warnings, out error);
                    if (merged == null) return null;
                    bytes = merged;
                }
                // ExpectedSha256 is computed from the final bytes, so for video it is the hash
                // after the hardware values were merged.
                plan.Add(new PlanItem { Role = file.Role, RelPath = relative, TargetPath = targetPath, Bytes = bytes, ExpectedSha256 = Hash.Sha256Bytes(bytes) });
            }
            // A plan without both user_convars and user_keys is refused, even when every file in
            // it is valid.
            if (!plan.Exists(p => string.Equals(p.Role, "user_convars", StringComparison.OrdinalIgnoreCase)) || !plan.Exists(p => string.Equals(p.Role, "user_keys", StringComparison.OrdinalIgnoreCase)))
            { error = "配置包缺少核心 convars/keys"; return null; }
            error = null;
            return plan;
        }

        /// <summary>Restores a previous checkpoint. First checks every file still matches what this deployment
        /// wrote, so a file changed afterwards (e.g. by Steam cloud sync) is not silently overwritten.</summary>
        public RestoreResult Restore(string checkpointId, string target730)
        {
            var result = new RestoreResult();
            // Invalid file-name characters include path separators, so a checkpoint id cannot
            // point outside the checkpoints root.
            if (string.IsNullOrWhiteSpace(checkpointId) || checkpointId.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
            {
                result.Error = "非法还原点 id";
                return result;
            }
            string checkpointDir = Path.Combine(_checkpointsRoot, checkpointId);
            string recordPath = Path.Combine(checkpointDir, "record.json");
            if (!File.Exists(recordPath)) { result.Error = "还原点不存在"; return result; }
            var record = Json.Deserialize<DeployRecord>(File.ReadAllText(recordPath));
            // A record that parses to null or has no file list counts as damaged, and nothing is
            // restored.
            if (record == null || record.Files == null) { result.Error = "还原点损坏"; return result; }

            // The target root comes from the caller, not from the record, and every relative path
            // is resolved under it.
            string target = PathGuard.NormalizeRoot(target730);
            // Every written file is checked against AfterSha256 before anything is restored, so a
            // single changed file makes the whole restore refuse with nothing touched. Files that
            // were never written are neither checked nor restored.
            foreach (var file in record.Files)
            {
                // A path outside the root stops the whole restore before any file is changed.
                string path = PathGuard.ResolveUnderRoot(target, file.RelPath);
                if (path == null || !PathGuard.IsSafe(target, file.RelPath)) { result.Error = "还原路径越界：" + file.RelPath; return result; }
                if (file.Written)
                {
                    if (!File.Exists(path)) { result.Error = "目标文件已被移动或删除：" + file.RelPath; return result; }
                    if (!string.Equals(Hash.Sha256File(path), file.AfterSha256, StringComparison.OrdinalIgnoreCase))
                    { result.Error = "目标文件在部署后又被修改，拒绝自动还原：" + file.RelPath; return result; }
                }
            }

            try
            {
                // Restore the longest paths first.
                foreach (var file in record.Files.OrderByDescending(f => f.RelPath.Length))
                {
                    string path = PathGuard.ResolveUnderRoot(target, file.RelPath);
                    // Only written files are touched: those that existed before are copied back
                    // from the backup and the others are deleted if still there.
                    if (file.Written && file.BeforeExists)
                    {
                        string backup = Path.Combine(checkpointDir, "files", file.RelPath.Replace('/', Path.DirectorySeparatorChar));
                        if (!File.Exists(backup)) throw new IOException("缺少还原文件：" + file.RelPath);
                        // The backup is hashed against BeforeSha256 both before the write and
                        // after it, so a damaged backup stops the restore at that file.
                        if (!string.Equals(Hash.Sha256File(backup), file.BeforeSha256, StringComparison.OrdinalIgnoreCase))
                            throw new IOException("还原文件哈希不一致：" + file.RelPath);
                        Directory.CreateDirectory(Path.GetDirectoryName(path));
                        AtomicWrite(path, File.ReadAllBytes(backup));
                        if (!string.Equals(Hash.Sha256File(path), file.BeforeSha256, StringComparison.OrdinalIgnoreCase))
                            throw new IOException("还原后校验失败：" + file.RelPath);
                    }
                    else if (file.Written && File.Exists(path))
                    {
                        File.Delete(path);
                    }
                    result.Restored++;
                }
                result.Success = true;
                record.RestoredAt = DateTime.Now.ToString("o");
                // RestoredAt is saved only on success; if a later file throws, files already
                // restored stay restored and only Error is returned.
                WriteRecord(checkpointDir, record);
            }
            catch (Exception ex)
            {
                result.Error = ex.Message;
            }
            return result;
        }

        /// <summary>
        /// Reads every checkpoint folder that has a record.json, skips records that fail to parse,
        /// and returns at most max of them.
        /// </summary>
        public List<DeployRecord> History(int max = 50)
        {
            var records = new List<DeployRecord>();
            if (!Directory.Exists(_checkpointsRoot)) return records;
            // Folders are read newest first by last write time; the final sort below decides the
            // returned order, with ties keeping this order because LINQ ordering is stable.
            foreach (var dir in Directory.GetDirectories(_checkpointsRoot).OrderByDescending(d => Directory.GetLastWriteTimeUtc(d)))
            {
                string path = Path.Combine(dir, "record.json");
                if (!File.Exists(path)) continue;
                try
                {
                    var record = Json.Deserialize<DeployRecord>(File.ReadAllText(path));
                    if (record != null) records.Add(record);
                }
                catch { }
            }
            // Records are sorted by CompletedAt, or StartedAt when that is unset, compared as
            // ordinal strings of the round-trip "o" timestamps, newest first.
            return records.OrderByDescending(r => r.CompletedAt ?? r.StartedAt, StringComparer.Ordinal).Take(max).ToList();
        }

        /// <summary>
        /// One planned write: role, path relative to the target root, resolved absolute path, the
        /// final bytes and their SHA-256.
        /// </summary>
        private sealed class PlanItem
        {
            public string Role;
            public string RelPath;
            public string TargetPath;
            public byte[] Bytes;
            public string ExpectedSha256;
        }

        /// <summary>
        /// Matches processes by name without extension; any exception from the query is treated as
        /// no such process.
        /// </summary>
        private static bool IsProcessRunning(string name)
        {
            try { return Process.GetProcessesByName(name).Length > 0; }
            catch { return false; }
        }

        /// <summary>
        /// Returns the target folder's parent name when every character is a digit, otherwise null,
        /// and also null when reading the parent throws.
        /// </summary>
        private static string TargetAccountId(string target730)
        {
            try
            {
                var accountDir = Directory.GetParent(target730);
                if (accountDir != null && accountDir.Name.All(char.IsDigit)) return accountDir.Name;
            }
            catch { }
            return null;
        }
    }

    /// <summary>
    /// Status is compared with exact lower-case strings, so IsFail and IsWarn are false for any
    /// other spelling.
    /// </summary>
    public sealed class PreflightItem
    {
        public string Id { get; set; }
        public string Status { get; set; } = "info"; // pass | warn | fail | info
        public string Title { get; set; }
        public string Detail { get; set; }
        public string Fix { get; set; }
        public bool IsFail { get { return Status == "fail"; } }
        public bool IsWarn { get { return Status == "warn"; } }
    }

    public sealed class PreflightReport
    {
        public DateTime CheckedAt { get; set; } = DateTime.Now;
        public string PlatformId { get; set; }
        public string PlatformName { get; set; }
        public List<PreflightItem> Items { get; set; } = new List<PreflightItem>();

        /// <summary>
        /// Deployment is allowed only when there is at least one item, none has failed, and an item
        /// with id pack has passed; an empty report is never deployable.
        /// </summary>
        public bool CanDeploy { get { return Items.Count > 0 && !Items.Any(i => i.IsFail) && Items.Any(i => i.Id == "pack" && i.Status == "pass"); } }
        public int PassCount { get { return Items.Count(i => i.Status == "pass"); } }
        public int WarnCount { get { return Items.Count(i => i.Status == "warn"); } }
        public int FailCount { get { return Items.Count(i => i.Status == "fail"); } }
        /// <summary>
        /// The message depends on the counts: any failure gives the failure count, otherwise any
        /// warning gives the warning count, otherwise all checks passed.
        /// </summary>
        public string Summary { get { return FailCount > 0 ? "发现 " + FailCount + " 项必须修复的问题" : (WarnCount > 0 ? "可以部署，但有 " + WarnCount + " 项提醒" : "全部通过，可以部署"); } }
    }
}
