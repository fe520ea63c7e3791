/*
 * Describes the official mode and two third-party platforms as fixed data, and checks a
 * launch-options string against a profile's lists. ValidateLaunchOptions scans forbidden options
 * first, then caution options, and adds one PlatformIssue per matched option with the profile's
 * Source as evidence. PlatformProfiles exposes the three shared profile instances and resolves
 * them by id or by display name. Any unrecognized input falls back to the official profile.
 */
using System;
using System.Collections.Generic;

namespace Cfg730.Core.Platform
{
    // 第三方平台（5E / 完美）与官方模式的结构化画像。
    // 这里只放纯数据与判定逻辑，不触碰任何文件系统。
    public sealed class PlatformProfile
    {
        /// <summary>
        /// These ids are the same strings as the default entries in OptimizationItem.Platforms:
        /// official, fivee and perfectworld.
        /// </summary>
        public string Id { get; set; }
        public string Name { get; set; }
        public string ShortName { get; set; }

        // CS2 官方与平台的启动项判定依据；落入 UI 提示与诊断详情。
        public string Source { get; set; }

        // 平台明确禁止的启动项；-insecure 给出 fail，其余给 warn。
        public List<string> ForbiddenLaunchOptions { get; set; } = new List<string>();

        // 不推荐保留的启动项；出现则给 warn，详情里写清平台侧原因。
        public List<string> CautionLaunchOptions { get; set; } = new List<string>();

        // 730/local/cfg 下平台会生成或可能被云端同步覆盖的文件；应当只读保护。
        public List<string> ProtectedCfgFiles { get; set; } = new List<string>();

        public List<string> Notes { get; set; } = new List<string>();

        // 粗粒度判定：只要匹配到启动项字符串就能产生反馈，不做 CS2 启动项语义解析。
        public List<PlatformIssue> ValidateLaunchOptions(string launchOptions)
        {
            List<PlatformIssue> issues = new List<PlatformIssue>();
            // Null, empty or whitespace-only options produce an empty list rather than null.
            if (string.IsNullOrWhiteSpace(launchOptions)) return issues;

            foreach (string option in ForbiddenLaunchOptions)
            {
                if (!HasOption(launchOptions, option)) continue;
                // The "-insecure" comparison is exact and case-sensitive against the list entry.
                // An option listed in both lists would yield two issues, but no profile below
                // repeats one.
                issues.Add(new PlatformIssue
                {
                    Level = option == "-insecure" ? "fail" : "warn",
                    Text = Name + " 下不建议保留启动项 " + option + "，请从平台客户端启动并删除该参数。",
                    Evidence = Source
                });
            }

            foreach (string option in CautionLaunchOptions)
            {
                if (!HasOption(launchOptions, option)) continue;
                issues.Add(new PlatformIssue
                {
                    Level = "warn",
                    Text = Name + " 使用平台默认启动参数更稳；检测到 " + option + "，CS2 下可能无效或与平台冲突。",
                    Evidence = Source
                });
            }

            return issues;
        }

        /// <summary>
        /// The option must be preceded by the start of the string or whitespace, and followed by
        /// whitespace, '=' or the end; case is ignored. For example, -freq matches "-freq 144" and
        /// "-FREQ=144" but not "-freqx" or "x-freq". Regex.Escape keeps characters in the option
        /// literal.
        /// </summary>
        private static bool HasOption(string options, string option)
        {
            string pattern = "(^|\\s)" + global::System.Text.RegularExpressions.Regex.Escape(option) + "(\\s|=|$)";
            return global::System.Text.RegularExpressions.Regex.IsMatch(options, pattern,
                global::System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        }
    }

    public sealed class PlatformIssue
    {
        /// <summary>
        /// An issue built without a level counts as a warning.
        /// </summary>
        public string Level { get; set; } = "warn";
        public string Text { get; set; }
        public string Evidence { get; set; }
    }

    public static class PlatformProfiles
    {
        /// <summary>
        /// Official protects no cfg files, so it gets an empty list rather than null, and loops
        /// over it need no null check.
        /// </summary>
        public static readonly PlatformProfile Official = new PlatformProfile
        {
            Id = "official",
            Name = "官方匹配 / Steam 直启",
            ShortName = "官匹",
            Source = "Valve：CS2 启动项与 VAC 信任模式说明",
            ForbiddenLaunchOptions = new List<string> { "-insecure" },
            CautionLaunchOptions = new List<string> { "-allow_third_party_software", "-tickrate", "-freq" },
            ProtectedCfgFiles = new List<string>(),
            Notes = new List<string>
            {
                "官方服务器只接受 VAC 信任模式；-allow_third_party_software 会切到不受信任模式，联机匹配受限。",
                "CS2 已固定 64 tick，-tickrate 在 CS2 中无效；-freq 只是强制刷新率，可能被显示器/驱动重置。"
            }
        };

        public static readonly PlatformProfile FiveE = new PlatformProfile
        {
            Id = "fivee",
            Name = "5E 对战平台",
            ShortName = "5E",
            Source = "5E 官方帮助：5EBOX 0.302/244 与平台首页（2026）",
            ForbiddenLaunchOptions = new List<string> { "-insecure" },
            CautionLaunchOptions = new List<string> { "-tickrate", "-freq", "-trusted" },
            ProtectedCfgFiles = new List<string>
            {
                "5e_economy.cfg",
                "gamestate_integration_5e.cfg"
            },
            Notes = new List<string>
            {
                "5EBOX 自带一键优化（视频/游戏/电源）与云端 cfg 同步；部署前先退出平台客户端，避免平台回写。",
                "5E 官方建议启动项使用平台默认参数；不要额外加 -tickrate/-freq，国服/国际服由 5EBOX 的 -perfectworld/-worldwide 控制。",
                "5E 官方明确不支持虚拟机、Hyper-V、Windows Insider 环境；检测到这些环境时不在平台内排障。",
                "5E 会在 730/local/cfg 写入 5e_economy.cfg 与 gamestate_integration_5e.cfg，本工具只读保护，不覆盖、不删除。"
            }
        };

        public static readonly PlatformProfile PerfectWorld = new PlatformProfile
        {
            Id = "perfectworld",
            Name = "完美世界竞技平台",
            ShortName = "完美",
            Source = "完美官方帮助：启动失败排查（VAC 信任模式）与本机 730 平台文件（2026-12-08）",
            ForbiddenLaunchOptions = new List<string> { "-trusted", "-insecure" },
            CautionLaunchOptions = new List<string> { "-tickrate", "-freq" },
            ProtectedCfgFiles = new List<string>
            {
                "config.pro.pwa",
                "pwa_democonfig.cfg",
                "trustedlaunch.cfg"
            },
            Notes = new List<string>
            {
                "完美官方明确：必须从平台启动；启动项里如果有 -trusted 要去掉，否则可能无法连入服务器。",
                "完美会在 730/local/cfg 写入 config.pro.pwa、pwa_democonfig.cfg、trustedlaunch.cfg；这些是平台文件，本工具不覆盖。",
                "完美平台自带文件备份与一键优化；跨设备迁移优先用平台备份，本工具只负责 730 白名单文件。"
            }
        };

        /// <summary>
        /// A new list is built on every get, so reordering it affects no other caller. The profiles
        /// inside are still the shared static instances.
        /// </summary>
        public static List<PlatformProfile> All
        {
            get { return new List<PlatformProfile> { Official, FiveE, PerfectWorld }; }
        }

        /// <summary>
        /// Matching ignores case. Null, "official" and any unknown id all return Official.
        /// </summary>
        public static PlatformProfile Get(string id)
        {
            if (string.Equals(id, FiveE.Id, StringComparison.OrdinalIgnoreCase)) return FiveE;
            if (string.Equals(id, PerfectWorld.Id, StringComparison.OrdinalIgnoreCase)) return PerfectWorld;
            return Official;
        }

        /// <summary>
        /// The substring tests run in order, so a name containing both "5E" and "完美" resolves to
        /// FiveE. For example, "5E 对战平台" returns FiveE, "完美世界竞技平台" returns PerfectWorld, and
        /// "Steam" returns Official.
        /// </summary>
        public static PlatformProfile FromDisplayName(string name)
        {
            if (string.IsNullOrWhiteSpace(name)) return Official;
            if (name.IndexOf("5E", StringComparison.OrdinalIgnoreCase) >= 0) return FiveE;
            if (name.IndexOf("完美", StringComparison.OrdinalIgnoreCase) >= 0) return PerfectWorld;
            return Official;
        }
    }
}
