/*
 * A static hub that holds the app's shared state: the current Steam environment snapshot, the pack
 * store, the deployment service and the pro library. The static constructor creates all of them
 * once, and pages read them from here. Its methods wrap Core operations: rediscovering the
 * environment and raising EnvironmentChanged, turning the live 730 folder, an import candidate, a
 * pro template or an optimization plan into a pack, applying system tweaks, locating cs2.exe, and
 * running preflight before deployment. Pack creation either layers changes onto a given base pack
 * or, with no base pack, snapshots the live 730 folder, which requires Env.Has730.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Cfg730.Core.Config;
using Cfg730.Core.Deploy;
using Cfg730.Core.Env;
using Cfg730.Core.Import;
using Cfg730.Core.Optimize;
using Cfg730.Core.Platform;
using Cfg730.Core.Pro;
using Cfg730.Core.Settings;

namespace Cfg730.App.Services
{
    public static class AppServices
    {
        public static EnvironmentSnapshot Env { get; private set; }
        public static PackStore Packs { get; private set; }
        public static DeploymentService Deployments { get; private set; }
        public static ProLibrary Pros { get; private set; }
        public static event Action EnvironmentChanged;

        /// <summary>
        /// Order matters here: Packs must exist before Deployments, because DeploymentService is
        /// built from it. Env is discovered from the saved settings at first use of the class.
        /// </summary>
        static AppServices()
        {
            Packs = new PackStore(null);
            Pros = ProLibrary.LoadDefault();
            Env = Discover();
            Deployments = new DeploymentService(Packs, null, null);
        }

        /// <summary>
        /// Replaces Env wholesale, notifies subscribers, and returns true only when the new
        /// snapshot has a 730 folder. Callers such as the settings page redraw afterwards.
        /// </summary>
        public static bool RefreshEnvironment()
        {
            var snapshot = Discover();
            Env = snapshot;
            // Copying the delegate to a local before the null check keeps an unsubscribe between
            // the check and the call from causing a null invocation.
            var handler = EnvironmentChanged;
            if (handler != null) handler();
            return snapshot != null && snapshot.Has730;
        }

        /// <summary>
        /// Passes the saved Steam override and the preferred account to SteamLocator exactly as
        /// stored. It is the single place where both startup and refresh read these settings.
        /// </summary>
        static EnvironmentSnapshot Discover()
        {
            var settings = SettingsStore.Current;
            return SteamLocator.Discover(settings.SteamRootOverride, settings.PreferredAccountId);
        }

        // ---- 平台配置 ----

        public static PlatformProfile Platform =>
            PlatformProfiles.Get(SettingsStore.Current.DefaultPlatform);

        /// <summary>
        /// The setting is written and saved at once. Because Platform re-reads it on every access,
        /// no cached profile needs updating. Save exceptions reach the caller.
        /// </summary>
        public static void SetPlatform(string id)
        {
            SettingsStore.Current.DefaultPlatform = id;
            SettingsStore.Save(SettingsStore.Current);
        }

        public static PlatformSnapshot ScanPlatforms()
        {
            // A missing environment passes a null 730 path to the scanner.
            return PlatformDetector.Scan(Env?.Path730);
        }

        public static PackManifest DefaultPack() => Packs.Default();

        public static void ReloadPros() => Pros = ProLibrary.LoadDefault();

        /// <summary>把当前 730 保存成一个包，并设为默认。</summary>
        public static PackManifest ImportCurrent730(string name = null)
        {
            // Unlike ImportPack, this always makes the new pack the default, replacing any
            // existing default.
            if (Env == null || !Env.Has730) throw new InvalidOperationException("没找到 730。请先启动 CS2 并完成平台初始化。");
            // With no name given, the pack is named with a month-day hour:minute timestamp, so two
            // imports in the same minute get the same name.
            var packName = string.IsNullOrWhiteSpace(name) ? "我的 730 · " + DateTime.Now.ToString("MM-dd HH:mm") : name;
            var pack = Packs.CreateFrom730(Env.Path730, packName, Env.ActiveAccount?.AccountId, Env.ActiveAccount?.DisplayName,
                "730", "从本机 Steam 730 生成");
            Packs.SetDefault(pack.Id);
            return pack;
        }

        public static PackManifest ImportPack(ImportCandidate candidate, string name = null)
        {
            if (candidate == null) throw new ArgumentNullException(nameof(candidate));
            var packName = string.IsNullOrWhiteSpace(name) ? "我的 730 · " + DateTime.Now.ToString("MM-dd HH:mm") : name;
            var pack = Packs.CreateFrom730(candidate.Path730, packName, candidate.AccountId, candidate.AccountName, "import", candidate.Note);
            // Cleanup is reached only after the pack has been created; if CreateFrom730 throws,
            // the candidate is left as it is.
            candidate.Cleanup();
            return MakeDefaultIfNone(pack);
        }

        /// <summary>
        /// An imported pack becomes the default only when no default id is set yet, so importing
        /// never replaces the user's chosen default.
        /// </summary>
        static PackManifest MakeDefaultIfNone(PackManifest pack)
        {
            if (pack != null && string.IsNullOrWhiteSpace(Packs.GetDefaultPackId())) Packs.SetDefault(pack.Id);
            return pack;
        }

        /// <summary>
        /// 把选手数据应用到一个配置包上。
        /// 没有底包且没有可用 730 时，会明确报错而不是悄悄成功。
        /// </summary>
        public static PackManifest CreateProPack(ProPlayer player, bool includeVideo, PackManifest basePack)
        {
            if (player == null) throw new ArgumentNullException(nameof(player));
            // includeVideo decides whether the template's video settings are part of the change
            // set applied below.
            var changes = player.BuildChanges(includeVideo);
            var suggestion = "选手模板：" + player.Nickname + " · 来源 " + player.SourceUrl + " · 核对 " + player.VerifiedAt;
            var name = player.Nickname + " 模板 · " + DateTime.Now.ToString("MM-dd HH:mm");

            if (basePack != null)
            {
                // 有底包就走覆盖叠加，不依赖本机这一刻有没有 730。
                return Packs.CreateDerived(basePack, name, "pro", suggestion, changes.Convars, changes.Video);
            }
            // With no base pack, the live 730 folder is the only source, so its absence is an
            // error instead of producing an empty pack.
            if (Env == null || !Env.Has730) throw new InvalidOperationException("当前没有可用 730。请先导入一个 730 作为底包，或启动 CS2 生成。");
            return Packs.CreateFrom730(Env.Path730, name, Env.ActiveAccount?.AccountId, Env.ActiveAccount?.DisplayName, "pro", suggestion,
                changes.Convars, changes.Video);
        }

        /// <summary>
        /// 生成"优化方案"：把优化项作为变更集，叠加到底包上。
        /// </summary>
        /// <returns>生成的配置包。</returns>
        public static PackManifest CreateOptimizedPack(PackManifest basePack, OptimizationPlan plan, PlatformProfile platform)
        {
            // A null plan or a plan with no items is rejected before anything is created.
            if (plan == null || plan.Items.Count == 0) throw new InvalidOperationException("至少勾选一个优化项");
            // The source note lists every item title and the platform name, with a fixed default
            // label when no platform is given.
            var sourceNote = "优化项：" + string.Join("、", plan.Items.Select(i => i.Title)) +
                " · 平台：" + (platform == null ? "官匹" : platform.Name);
            var name = "优化方案 · " + DateTime.Now.ToString("MM-dd HH:mm");

            if (basePack != null)
            {
                // 有底包就叠加覆盖；这样不依赖本机这一刻有没有 730。
                return Packs.CreateDerived(basePack, name, "optimize", sourceNote, plan.Convars, plan.Video);
            }
            if (Env == null || !Env.Has730) throw new InvalidOperationException("当前没有底包：先到「我的配置」打包或导入一个 730。");
            return Packs.CreateFrom730(Env.Path730, name, Env.ActiveAccount?.AccountId, Env.ActiveAccount?.DisplayName, "optimize", sourceNote,
                plan.Convars, plan.Video);
        }

        /// <summary>
        /// 执行方案里的系统级动作（关闭指针精确度、禁用全屏优化）。
        /// </summary>
        public static List<string> ApplySystemActions(OptimizationPlan plan)
        {
            // Returns one human-readable line per action handled. A null plan yields an empty
            // list.
            var results = new List<string>();
            if (plan == null) return results;
            // Duplicate ids are removed case-insensitively, so each action runs at most once. Ids
            // other than the two matched below add no line.
            foreach (var action in plan.SystemActions.Distinct(StringComparer.OrdinalIgnoreCase))
            {
                if (action == "mouse_accel")
                {
                    var r = Cfg730.Core.System.MouseAccel.ApplyOff();
                    results.Add(r.Success ? "已关闭鼠标指针精确度（原 " + r.Before.Speed + "/" + r.Before.Threshold1 + "/" + r.Before.Threshold2 + "）" : "关闭指针精确度失败：" + r.Error);
                }
                else if (action == "fullscreen_opt")
                {
                    var cs2 = FindCs2Exe();
                    // A missing cs2.exe is reported as skipped, and the loop moves on to the
                    // remaining actions.
                    if (cs2 == null) { results.Add("没找到 cs2.exe，跳过全屏优化标记"); continue; }
                    var r = Cfg730.Core.System.FullscreenOptimization.Apply(cs2, true);
                    results.Add(r.Applied ? "已给 cs2.exe 打禁用全屏优化标记" : "全屏优化标记失败：" + r.Error);
                }
            }
            return results;
        }

        /// <summary>
        /// Candidates are tried in order, and the first file that exists wins. The result is null
        /// when the environment has no CS2 root or none of the three exist.
        /// </summary>
        public static string FindCs2Exe()
        {
            if (Env == null || string.IsNullOrWhiteSpace(Env.Cs2Root)) return null;
            var candidates = new[]
            {
                Path.Combine(Env.Cs2Root, "game", "bin", "win64", "cs2.exe"),
                Path.Combine(Env.Cs2Root, "game", "csgo.exe"),
                Path.Combine(Env.Cs2Root, "cs2.exe")
            };
            return candidates.FirstOrDefault(File.Exists);
        }

        public static PreflightReport Preflight(PackManifest pack)
        {
            // Uses the current Env and the saved platform profile, so a stale snapshot gives a
            // stale report until RefreshEnvironment runs.
            return PreflightService.Run(Env, Packs, pack, Platform);
        }

        /// <summary>
        /// A report passed in is trusted as it is; only a null report triggers a fresh preflight.
        /// CanDeploy and a live 730 folder are both checked before writing into Env.Path730.
        /// </summary>
        public static DeployResult DeployOneClick(PackManifest pack, PreflightReport report)
        {
            if (pack == null) throw new InvalidOperationException("没有选择方案");
            if (report == null) report = Preflight(pack);
            if (!report.CanDeploy) throw new InvalidOperationException("预检未通过：" + report.Summary);
            if (Env == null || !Env.Has730) throw new InvalidOperationException("没有可写入的 730");
            return Deployments.Deploy(pack, Env.Path730);
        }

        /// <summary>
        /// Lists only the values that are present, joined with " · ". For example, sensitivity 2.50
        /// with video 1920×1080 and no refresh gives a sensitivity "2.5" part followed by
        /// "1920×1080". An empty ParamSet gives an empty string.
        /// </summary>
        public static string ParamLine(ParamSet p)
        {
            if (p == null) return "参数尚未解析";
            var items = new List<string>();
            if (p.Sensitivity.HasValue) items.Add("灵敏度 " + p.Sensitivity.Value.ToString("0.##"));
            if (p.Video != null && p.Video.Width.HasValue && p.Video.Height.HasValue)
                items.Add(p.Video.Width + "×" + p.Video.Height + (p.Video.Refresh.HasValue ? "@" + p.Video.Refresh : ""));
            if (p.Crosshair != null)
            {
                var c = p.Crosshair;
                var text = "准星";
                if (c.Style.HasValue) text += " 样式" + c.Style;
                if (c.Length.HasValue) text += " · 长" + c.Length.Value.ToString("0.##");
                if (c.Gap.HasValue) text += " · 间隙" + c.Gap.Value.ToString("0.##");
                // RGB is shown only when all three channels are set.
                if (c.R.HasValue && c.G.HasValue && c.B.HasValue) text += " · RGB " + c.R + "/" + c.G + "/" + c.B;
                items.Add(text);
            }
            if (p.BindCount > 0) items.Add(p.BindCount + " 个键位");
            return string.Join(" · ", items);
        }

        /// <summary>
        /// Expects a non-null pack. CreatedAt is reformatted when it parses and shown raw
        /// otherwise. The account name falls back to the account id and then to an unknown-account
        /// label, and an empty kind shows as 730.
        /// </summary>
        public static string PackMeta(PackManifest pack)
        {
            var created = pack.CreatedAt;
            DateTime dt;
            if (DateTime.TryParse(created, out dt)) created = dt.ToString("MM-dd HH:mm");
            var who = string.IsNullOrWhiteSpace(pack.SourceAccountName) ? pack.SourceAccount : pack.SourceAccountName;
            var kind = string.IsNullOrWhiteSpace(pack.SourceKind) ? "730" : pack.SourceKind;
            return (who ?? "未知账号") + " · " + created + " 保存 · " + pack.FileCount + " 个文件 · " + kind;
        }
    }
}
