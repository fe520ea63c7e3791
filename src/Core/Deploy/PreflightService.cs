/*
 * Builds a pre-deploy checklist as a PreflightReport, where each item carries an id, title, status
 * (pass, warn, fail or info), detail and suggested fix. Run works through the environment
 * snapshot, the selected pack and the target platform in a fixed order. It checks Steam, the
 * account, the 730 folder and core files, the CS2 process, the pack, write access, disk space,
 * cloud sync, the platform client, launch options, display mode, virtualization, Insider builds
 * and cross-account use. The private Check* helpers and Add all append to the same report, so item
 * order follows call order and several items can share one id.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Cfg730.Core.Config;
using Cfg730.Core.Env;
using Cfg730.Core.Import;
using Cfg730.Core.Platform;
using Cfg730.Core.System;

namespace Cfg730.Core.Deploy
{
    public static class PreflightService
    {
        /// <summary>部署前自检：Steam、账号、730、文件锁、空间、平台进程与边界。</summary>
        public static PreflightReport Run(EnvironmentSnapshot env, PackStore store, PackManifest pack, PlatformProfile platform)
        {
            // A null platform is reported as "official"; this id is compared later against the
            // running platform client and against "fivee".
            var report = new PreflightReport { PlatformId = platform == null ? "official" : platform.Id, PlatformName = platform == null ? "官方匹配 / Steam 直启" : platform.Name };
            // A null snapshot becomes an empty one, so every later check reads default values
            // instead of failing.
            env = env ?? new EnvironmentSnapshot();

            Add(report, "steam", "Steam 安装", env.Found ? "pass" : "fail",
                env.Found ? env.SteamRoot : (env.Error ?? "未找到 Steam"),
                env.Found ? null : "在设置页手动指定 Steam 根目录（含 steam.exe 与 steamapps）。");

            var acc = env.ActiveAccount;
            if (acc == null)
            {
                Add(report, "account", "Steam 账号", "fail", "没有可用账号", "先登录 Steam，或在导入页手动选择 730 目录。");
            }
            else
            {
                Add(report, "account", "Steam 账号", "pass", acc.DisplayName + (acc.Has730 ? " · 已生成 730" : " · 没有 730"), null);
            }

            if (env.Has730)
            {
                Add(report, "730", "730 目录", "pass", env.Path730 + " · " + env.FileCount730 + " 个核心文件", null);
                // Only the slot 0 convars and keys files are required for a pass.
                bool hasConvars = File.Exists(Path.Combine(env.Path730, "local", "cfg", "cs2_user_convars_0_slot0.vcfg"));
                bool hasKeys = File.Exists(Path.Combine(env.Path730, "local", "cfg", "cs2_user_keys_0_slot0.vcfg"));
                Add(report, "core_files", "核心配置文件", (hasConvars && hasKeys) ? "pass" : "fail",
                    (hasConvars ? "convars ✓" : "convars ✗") + " · " + (hasKeys ? "keys ✓" : "keys ✗"),
                    (hasConvars && hasKeys) ? null : "先启动 CS2 进入一次主菜单，让游戏生成完整 730。");
            }
            else
            {
                Add(report, "730", "730 目录", "fail", env.Path730 ?? "没有 730", "启动 CS2 生成 730，或用导入页从别的机器导入。");
            }

            Add(report, "cs2", "CS2 进程", env.Cs2Running ? "fail" : "pass",
                env.Cs2Running ? "CS2 正在运行，配置文件会被占用" : "未运行",
                env.Cs2Running ? "关闭 CS2 后再部署。" : null);

            if (pack == null)
            {
                Add(report, "pack", "配置方案", "warn", "还没有选择方案", "在「我的配置」里选中一个方案，或先用当前 730 生成。");
            }
            else
            {
                string reason = "配置仓库不可用";
                // The preset reason stays in place when store is null, because the call is
                // skipped; otherwise Validate supplies it.
                bool packOk = store != null && store.Validate(pack, out reason);
                Add(report, "pack", "配置方案", packOk ? "pass" : "fail",
                    pack.Name + " · " + pack.FileCount + " 个文件 · " + (pack.SourceKind ?? "730"),
                    packOk ? null : reason);
            }

            if (env.Has730)
            {
                CheckWritable(report, env.Path730);
            }
            if (env.Has730)
            {
                CheckSpace(report, env.Path730, pack);
            }

            if (env.Has730 && pack != null)
            {
                CheckCloud(report, env.Path730);
            }

            // Scan runs even when there is no 730 folder, so the process and virtualization checks
            // still appear.
            PlatformSnapshot plat = PlatformDetector.Scan(env.Path730);
            var running = plat.Running;
            if (running != null)
            {
                bool conflict = string.Equals(running.Id, report.PlatformId, StringComparison.OrdinalIgnoreCase);
                Add(report, "platform_process", "平台客户端", conflict ? "warn" : "warn",
                    running.Name + " 正在运行",
                    "部署前先退出平台客户端，避免它把 cfg 回写或占用文件。");
            }
            else
            {
                Add(report, "platform_process", "平台客户端", "pass", "未检测到 5E/完美客户端进程", null);
            }
            if (plat.ProtectedFilesPresent.Count > 0)
            {
                // Distinct removes repeated file names from the listing.
                Add(report, "platform_files", "平台文件保护", "info", string.Join("、", plat.ProtectedFilesPresent.Distinct()),
                    "这些是平台写入的配置，本工具只读，不会覆盖或删除。");
            }

            CheckLaunchOptions(report, env, platform);

            if (pack != null && pack.Params != null && pack.Params.Video != null)
            {
                VideoParams v = pack.Params.Video;
                // The display check runs only when the pack has a positive width and height.
                if (v.Width.HasValue && v.Height.HasValue && v.Width.Value > 0 && v.Height.Value > 0)
                {
                    int w = v.Width.Value, h = v.Height.Value;
                    bool supported = DisplayInfo.Supports(w, h);
                    Add(report, "display", "显示模式", supported ? "pass" : "warn",
                        "方案 " + w + "×" + h + " · 当前显示器 " + (DisplayInfo.Current() == null ? "未知" : DisplayInfo.Current().Width + "×" + DisplayInfo.Current().Height),
                        supported ? null : "当前显示器枚举不到该分辨率，部署后 CS2 可能重置画面。");
                }
            }

            // A virtual machine counts when either the flag is set or a detail text is present,
            // with a generic label when the detail is empty.
            if (plat.LooksLikeVirtualMachine || !string.IsNullOrWhiteSpace(plat.VirtualizationDetail))
            {
                string vDetail = plat.VirtualizationDetail ?? "虚拟化环境";
                // The status becomes warn only when the target platform is "fivee"; other
                // platforms get info.
                Add(report, "virtualization", "虚拟化环境", string.Equals(report.PlatformId, "fivee", StringComparison.OrdinalIgnoreCase) ? "warn" : "info", vDetail,
                    "5E 官方不支持虚拟机 / Hyper-V / Windows Insider；平台报环境异常时先关闭 Hyper-V 或 VBS。");
            }
            if (plat.WindowsInsider)
            {
                Add(report, "insider", "Windows Insider", string.Equals(report.PlatformId, "fivee", StringComparison.OrdinalIgnoreCase) ? "warn" : "info", plat.InsiderDetail,
                    "5E 官方不支持预览版系统；竞技前建议退回正式版。");
            }

            // The cross-account warning needs both a pack source account and a current account,
            // compared case-insensitively.
            if (pack != null && acc != null &&
                !string.IsNullOrWhiteSpace(pack.SourceAccount) &&
                !string.Equals(pack.SourceAccount, acc.AccountId, StringComparison.OrdinalIgnoreCase))
            {
                Add(report, "cross_account", "跨账号", "warn", "方案来自账号 " + MaskAccount(pack.SourceAccount) + "，当前账号 " + MaskAccount(acc.AccountId),
                    "跨账号写 730 可能覆盖当前账号的按键/视频设置，确认后再部署。");
            }

            return report;
        }

        private static void CheckWritable(PreflightReport report, string path730)
        {
            // Each folder gets its own writable item, named after the folder's last segment.
            string[] dirs = new[]
            {
                Path.Combine(path730, "local", "cfg"),
                Path.Combine(path730, "remote")
            };
            foreach (string dir in dirs.Distinct(StringComparer.OrdinalIgnoreCase))
            {
                string name = Path.GetFileName(dir);
                if (!Directory.Exists(dir))
                {
                    // A missing folder is a warning, not a failure, and no probe is attempted for
                    // it.
                    Add(report, "writable", "写入权限 " + name, "warn", "目录不存在：" + dir, "部署时会创建（remote 可由游戏重新生成）。");
                    continue;
                }
                // A random GUID name combined with CreateNew means an existing file is never
                // overwritten, and DeleteOnClose removes the probe when the stream is disposed.
                string probe = Path.Combine(dir, ".cfg730_write_test_" + Guid.NewGuid().ToString("N") + ".tmp");
                try
                {
                    using (var fs = new FileStream(probe, FileMode.CreateNew, FileAccess.Write, FileShare.None, 1, FileOptions.DeleteOnClose))
                    {
                        fs.WriteByte(0);
                    }
                    // The detail shows the parent folder plus the folder name, for example
                    // local\cfg.
                    Add(report, "writable", "写入权限 " + name, "pass", "可写入 " + Path.GetFileName(Path.GetDirectoryName(dir)) + "\\" + name, null);
                }
                catch (Exception ex)
                {
                    // Any exception while creating or writing the probe becomes a fail item
                    // carrying the exception message.
                    Add(report, "writable", "写入权限 " + name, "fail", ex.Message, "检查 730 是否只读、被杀软锁定，或用管理员身份运行本工具。");
                }
            }
        }

        private static void CheckSpace(PreflightReport report, string path730, PackManifest pack)
        {
            try
            {
                string root = Path.GetPathRoot(path730);
                var drive = new DriveInfo(root);
                // Without a pack, 50 MiB is required; with a pack, three times its TotalBytes plus
                // 20 MiB, so a 10 MiB pack needs 50 MiB.
                long need = pack == null ? 50L * 1024 * 1024 : pack.TotalBytes * 3 + 20L * 1024 * 1024;
                long free = drive.AvailableFreeSpace;
                Add(report, "space", "磁盘空间", free >= need ? "pass" : "fail",
                    "剩余 " + PackImporter.FormatBytes(free) + " · 需要约 " + PackImporter.FormatBytes(need),
                    free >= need ? null : "清理 " + root + " 空间后再部署（部署会先做备份）。");
            }
            catch { }
        }

        private static void CheckCloud(PreflightReport report, string path730)
        {
            List<string> newer = new List<string>();
            // Each pair matches a slot 0 or video file with its _lastclouded copy in the same
            // folder.
            string[][] pairs = new[]
            {
                new[] { "local/cfg/cs2_user_convars_0_slot0.vcfg", "local/cfg/cs2_user_convars_0_slot0.vcfg_lastclouded" },
                new[] { "local/cfg/cs2_user_keys_0_slot0.vcfg", "local/cfg/cs2_user_keys_0_slot0.vcfg_lastclouded" },
                new[] { "local/cfg/cs2_video.txt", "local/cfg/cs2_video.txt_lastclouded" }
            };
            foreach (var pair in pairs)
            {
                string local = Path.Combine(path730, pair[0].Replace('/', Path.DirectorySeparatorChar));
                string cloud = Path.Combine(path730, pair[1].Replace('/', Path.DirectorySeparatorChar));
                // A pair is skipped when either file is missing, so an absent cloud copy never
                // triggers a warning.
                if (!File.Exists(local) || !File.Exists(cloud))
                {
                    continue;
                }
                // The cloud copy counts as newer only when it is more than 5 seconds newer: a
                // 3-second gap passes, a 10-second gap is listed.
                if (File.GetLastWriteTime(cloud) > File.GetLastWriteTime(local).AddSeconds(5))
                    newer.Add(Path.GetFileName(local));
            }
            Add(report, "cloud", "Steam 云同步", newer.Count == 0 ? "pass" : "warn",
                newer.Count == 0 ? "本地副本不比云端旧" : ("云端副本更新：" + string.Join("、", newer)),
                newer.Count == 0 ? null : "先启动 CS2 让 Steam 完成一次同步，再部署；否则云回写可能覆盖本次改动。");
        }

        private static void CheckLaunchOptions(PreflightReport report, EnvironmentSnapshot env, PlatformProfile platform)
        {
            var acc = env.ActiveAccount;
            // With no active account nothing is read, and the check passes as using platform
            // defaults.
            string raw = acc == null ? null : LaunchOptions.Read(env.SteamRoot, acc.AccountId);
            if (string.IsNullOrWhiteSpace(raw))
            {
                Add(report, "launch", "启动项", "pass", "未读取到自定义启动项（按平台默认）", null);
                return;
            }
            // Without a platform profile there is nothing to validate against, so any non-empty
            // launch string passes.
            List<PlatformIssue> issues = platform == null ? new List<PlatformIssue>() : platform.ValidateLaunchOptions(raw);
            if (issues.Count == 0)
            {
                Add(report, "launch", "启动项", "pass", raw, null);
                return;
            }
            foreach (PlatformIssue issue in issues)
            {
                // Each issue adds its own launch item, using the issue level as the status and its
                // evidence as the fix text.
                Add(report, "launch", "启动项", issue.Level, raw + " → " + issue.Text, issue.Evidence);
            }
        }

        private static void Add(PreflightReport report, string id, string title, string status, string detail, string fix)
        {
            report.Items.Add(new PreflightItem { Id = id, Title = title, Status = status, Detail = detail, Fix = fix });
        }

        private static string MaskAccount(string id)
        {
            if (string.IsNullOrWhiteSpace(id))
                return "-";
            // Ids longer than 4 characters show only their last 4, so "12345678" becomes "…5678";
            // shorter ids are shown whole.
            return id.Length <= 4 ? id : "…" + id.Substring(id.Length - 4);
        }
    }
}
