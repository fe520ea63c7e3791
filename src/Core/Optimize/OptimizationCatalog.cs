/*
 * Defines a fixed catalog of CS2 tweaks and turns a set of enabled ids plus chosen values into one
 * OptimizationPlan. An item can carry static cvars, cs2_video.txt settings, an optional dropdown
 * cvar whose value is looked up through ValueKey, and an optional system-action tag.
 * OptimizationEngine.Build walks the catalog in its own order and merges each enabled item into
 * the plan; manual-only items become text lines instead of settings. NormalizeValue range-checks
 * the two dropdown items by id and passes any other value through unchanged.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Microsoft.Win32;

namespace Cfg730.Core.Optimize
{
    // 可优化项目录：高频竞技 CS2 玩家常用、风险低、可撤销。
    // 条目只产出 cvar、cs2_video.txt 设置与 HKCU 系统动作，绝不碰平台保护文件。
    public sealed class OptimizationItem
    {
        /// <summary>
        /// Get matches this ignoring case, but Build matches enabled ids exactly, so callers of
        /// Build must use the same case.
        /// </summary>
        public string Id { get; set; }
        /// <summary>
        /// Groups() returns the distinct values of this in catalog order.
        /// </summary>
        public string Group { get; set; }
        public string Title { get; set; }
        public string Summary { get; set; }
        public string Detail { get; set; }

        // 要应用哪些 cvar。可调取值见下方 ValueOptions，引擎再校验合法值。
        public Dictionary<string, string> Convars { get; set; } = new Dictionary<string, string>();

        // 写入到 cs2_video.txt 等非 autoexec 文件的设置。
        public Dictionary<string, string> Video { get; set; } = new Dictionary<string, string>();

        // “下拉”型条目（如雷达缩放、帧率上限）。有些条目只是“开/关”一个开关。
        public string DynamicConvarKey { get; set; }

        /// <summary>
        /// These are the choices offered for a dropdown. Build does not check the chosen value
        /// against this list; only NormalizeValue's numeric ranges apply.
        /// </summary>
        public List<string> ValueOptions { get; set; } = new List<string>();
        /// <summary>
        /// This is the key read from the values dictionary passed to Build; when the key is absent,
        /// ValueDefault is used.
        /// </summary>
        public string ValueKey { get; set; }
        public string ValueLabel { get; set; }
        public string ValueDefault { get; set; }

        public string Risk { get; set; } = "low"; // low / medium / manual

        /// <summary>
        /// Every catalog entry below sets this to false.
        /// </summary>
        public bool DefaultOn { get; set; }

        // 要触发的系统动作标签，由运行器决定执行什么。
        public string SystemAction { get; set; }

        // 适用平台。
        public List<string> Platforms { get; set; } = new List<string> { "official", "fivee", "perfectworld" };

        // 只给手动操作指引，不自动执行。
        public bool ManualOnly { get; set; }
    }

    /// <summary>
    /// Holds Build's merged result. When two items set the same cvar or video key, the later item
    /// wins. SystemActions keeps tags in catalog order, and Items lists every enabled item,
    /// manual-only ones included.
    /// </summary>
    public sealed class OptimizationPlan
    {
        public Dictionary<string, string> Convars { get; set; } = new Dictionary<string, string>();
        public Dictionary<string, string> Video { get; set; } = new Dictionary<string, string>();
        public List<string> SystemActions { get; set; } = new List<string>();
        public List<string> Notes { get; set; } = new List<string>();
        public List<string> Warnings { get; set; } = new List<string>();
        public List<string> ManualActions { get; set; } = new List<string>();
        public List<OptimizationItem> Items { get; set; } = new List<OptimizationItem>();
    }

    public static class OptimizationCatalog
    {
        /// <summary>
        /// Build iterates this list rather than the enabled ids, so the order of plan entries and
        /// which item wins on a shared key both follow this order.
        /// </summary>
        private static readonly List<OptimizationItem> Catalog = new List<OptimizationItem>
        {
            new OptimizationItem
            {
                // No entry sets Platforms, so each keeps the default of all three platform ids and
                // ForPlatform returns every entry for any of those ids.
                Id = "static_crosshair",
                Group = "准星与视角",
                Title = "静态准星",
                Summary = "关闭后坐力跟随、动态分裂与扩散调整，准星始终一个样。",
                Detail = "写入 cl_crosshair_recoil=0、dynamic_splitdist=3、动态间距 0、扩散上限 227。只影响本地准星表现，不改变弹道。",
                Risk = "low",
                DefaultOn = false,
                Convars = new Dictionary<string, string>
                {
                    { "cl_crosshair_recoil", "0" },
                    { "cl_crosshair_dynamic_splitdist", "3" },
                    { "cl_crosshair_dynamic_splitalpha_innermod", "0" },
                    { "cl_crosshair_dynamic_splitalpha_outermod", "1" },
                    { "cl_crosshair_dynamic_maxdist_splitratio", "1" },
                    { "cl_crosshair_dynamic_spread_limit", "227" }
                }
            },
            new OptimizationItem
            {
                Id = "classic_viewmodel",
                Group = "准星与视角",
                Title = "经典持枪视角（68 / 2.5 / 0 / -1.5）",
                Summary = "主流职业选手使用的中置持枪视角，减少手臂遮挡。",
                Detail = "写入 viewmodel_fov=68、offset x=2.5、y=0、z=-1.5，并把预设位设为 2。只改视角，不改手感参数。",
                Risk = "low",
                DefaultOn = false,
                Convars = new Dictionary<string, string>
                {
                    { "viewmodel_fov", "68" },
                    { "viewmodel_offset_x", "2.5" },
                    { "viewmodel_offset_y", "0" },
                    { "viewmodel_offset_z", "-1.5" },
                    { "viewmodel_presetpos", "2" }
                }
            },
            new OptimizationItem
            {
                Id = "readable_radar",
                Group = "准星与视角",
                Title = "实战雷达",
                Summary = "雷达居中、随视角旋转，缩放按你的习惯设置。",
                Detail = "写入 cl_radar_always_centered=1、cl_radar_rotate=1，并按设置写 cl_radar_scale。缩放太小会看不清近点，太大看不到全图。",
                Risk = "low",
                DefaultOn = false,
                DynamicConvarKey = "cl_radar_scale",
                ValueKey = "radar_scale",
                ValueLabel = "雷达缩放",
                ValueDefault = "0.4",
                ValueOptions = new List<string> { "0.25", "0.3", "0.35", "0.4", "0.5", "0.6", "0.7" },
                Convars = new Dictionary<string, string>
                {
                    { "cl_radar_always_centered", "1" },
                    { "cl_radar_rotate", "1" }
                }
            },
            new OptimizationItem
            {
                Id = "stable_net",
                Group = "网络",
                Title = "稳定网络参数",
                Summary = "提高客户端上传速率、固定插值比例，减少抖动带来的命中误差。",
                Detail = "写入 rate=786432、cl_interp_ratio=1、cl_updaterate=128、cl_predict=1。平台服务器可能强制覆盖这些值；丢包严重的网络反而更依赖服务器插值。",
                Risk = "medium",
                DefaultOn = false,
                Convars = new Dictionary<string, string>
                {
                    { "rate", "786432" },
                    { "cl_interp_ratio", "1" },
                    { "cl_updaterate", "128" },
                    { "cl_predict", "1" },
                    { "cl_predictweapons", "1" }
                }
            },
            new OptimizationItem
            {
                Id = "fps_cap",
                Group = "帧率",
                Title = "帧率上限",
                Summary = "按显示器和散热能力设上限，避免无上限空转升温。",
                Detail = "写入 fps_max。0 表示不限制；网吧机建议 400/600，笔记本建议 240/360。帧率上限不等于刷新率，最终看显示器。",
                Risk = "medium",
                DefaultOn = false,
                DynamicConvarKey = "fps_max",
                ValueKey = "fps_max",
                ValueLabel = "fps_max",
                ValueDefault = "400",
                ValueOptions = new List<string> { "0", "240", "360", "400", "600", "999" }
            },
            new OptimizationItem
            {
                Id = "vsync_off",
                Group = "帧率",
                Title = "关闭垂直同步",
                Summary = "降低输入延迟；画面可能撕裂。",
                Detail = "写入 cs2_video.txt 的 setting.mat_vsync=0。竞技场景通常关闭；若撕裂明显可自行开回。",
                Risk = "low",
                DefaultOn = false,
                Video = new Dictionary<string, string>
                {
                    { "setting.mat_vsync", "0" }
                }
            },
            new OptimizationItem
            {
                Id = "fullscreen_optimization",
                Group = "系统",
                Title = "禁用 CS2 全屏优化",
                Summary = "给 cs2.exe 打 Windows 兼容性标记，减少全屏切换卡顿。",
                Detail = "只写 HKCU\\...\\AppCompatFlags\\Layers 下 cs2.exe 的 DISABLEDXMAXIMIZEDWINDOWEDMODE 标记，可随时撤销；不改系统全局设置。",
                Risk = "low",
                DefaultOn = false,
                SystemAction = "fullscreen_opt"
            },
            new OptimizationItem
            {
                Id = "mouse_acceleration",
                Group = "系统",
                Title = "关闭鼠标指针精确度",
                Summary = "去掉 Windows 鼠标加速，保证原始输入。",
                Detail = "读写 HKCU\\Control Panel\\Mouse 的 MouseSpeed/MouseThreshold1/MouseThreshold2。CS2 使用 raw input 时影响有限，但可避免桌面与游戏手感不一致。",
                Risk = "low",
                DefaultOn = false,
                SystemAction = "mouse_accel"
            },
            new OptimizationItem
            {
                Id = "nvidia_shader_cache",
                Group = "系统",
                Title = "NVIDIA 着色器缓存（手动）",
                Summary = "减少首次进图与换图卡顿；本工具只检测和指引，不写驱动配置。",
                Detail = "NVIDIA 控制面板 → 管理 3D 设置 → 着色器缓存大小 → 无限制。驱动配置是二进制格式，直接改写有蓝屏/掉驱风险，所以这里只给路径，不自动改。",
                Risk = "manual",
                DefaultOn = false,
                ManualOnly = true,
                SystemAction = "shader_cache"
            }
        };

        /// <summary>
        /// Returns this same list instance, not a copy.
        /// </summary>
        public static List<OptimizationItem> Items
        {
            get { return Catalog; }
        }

        /// <summary>
        /// Returns null when no entry's id matches.
        /// </summary>
        public static OptimizationItem Get(string id)
        {
            return Catalog.FirstOrDefault(i => string.Equals(i.Id, id, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// An item with an empty Platforms list counts as available everywhere; otherwise the id
        /// must match an entry exactly, case included.
        /// </summary>
        public static List<OptimizationItem> ForPlatform(string platformId)
        {
            return Catalog.Where(i => i.Platforms.Count == 0 || i.Platforms.Contains(platformId)).ToList();
        }

        public static List<string> Groups()
        {
            return Catalog.Select(i => i.Group).Distinct().ToList();
        }
    }

    public static class OptimizationEngine
    {
        /// <summary>
        /// A null enabledIds yields an empty plan. Duplicate ids don't add an item twice, because
        /// the loop runs over the catalog and not over the ids.
        /// </summary>
        public static OptimizationPlan Build(IEnumerable<string> enabledIds, IDictionary<string, string> values)
        {
            OptimizationPlan plan = new OptimizationPlan();
            List<string> enabled = enabledIds == null ? new List<string>() : enabledIds.ToList();

            foreach (OptimizationItem item in OptimizationCatalog.Items.Where(i => enabled.Contains(i.Id)))
            {
                plan.Items.Add(item);
                // A manual-only item contributes only a "title：detail" line. Its cvars, video
                // settings and SystemAction are all skipped, so shader_cache never reaches
                // SystemActions.
                if (item.ManualOnly)
                {
                    plan.ManualActions.Add(item.Title + "：" + item.Detail);
                    continue;
                }

                foreach (KeyValuePair<string, string> kv in item.Convars)
                {
                    // The indexer overwrites rather than throwing, which is what lets a later item
                    // replace an earlier value for the same key.
                    plan.Convars[kv.Key] = kv.Value;
                }
                foreach (KeyValuePair<string, string> kv in item.Video)
                {
                    plan.Video[kv.Key] = kv.Value;
                }

                if (!string.IsNullOrWhiteSpace(item.DynamicConvarKey))
                {
                    // If the key is present with a null value, null goes into NormalizeValue. For
                    // both dropdown items TryParse then fails, so a warning is added instead.
                    string raw = values != null && values.ContainsKey(item.ValueKey)
                        ? values[item.ValueKey]
                        : item.ValueDefault;
                    string normalized = NormalizeValue(item, raw);
                    if (normalized == null)
                    {
                        plan.Warnings.Add(item.Title + " 的取值「" + raw + "」无效，已跳过。");
                        // By this point the item's static cvars are already merged; for
                        // readable_radar, centered and rotate stay set and only cl_radar_scale is
                        // dropped. The continue also skips the SystemAction step.
                        continue;
                    }
                    plan.Convars[item.DynamicConvarKey] = normalized;
                }

                if (!string.IsNullOrWhiteSpace(item.SystemAction))
                {
                    plan.SystemActions.Add(item.SystemAction);
                }
            }

            return plan;
        }

        /// <summary>
        /// Dispatches on item id. For fps_cap, "600" returns "600" and "1200" returns null (range
        /// 0–1000). For readable_radar, "0.40" returns "0.4" and "2" returns null (range 0.1–1.5).
        /// Parsing uses the invariant culture, so "0,4" fails.
        /// </summary>
        private static string NormalizeValue(OptimizationItem item, string raw)
        {
            if (string.Equals(item.Id, "fps_cap", StringComparison.OrdinalIgnoreCase))
            {
                int v;
                if (!int.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out v)) return null;
                if (v < 0 || v > 1000) return null;
                return v.ToString(CultureInfo.InvariantCulture);
            }
            if (string.Equals(item.Id, "readable_radar", StringComparison.OrdinalIgnoreCase))
            {
                double v;
                if (!double.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out v)) return null;
                if (v < 0.1 || v > 1.5) return null;
                // The "0.###" format keeps at most three decimals and drops trailing zeros, so
                // "0.3333" becomes "0.333".
                return v.ToString("0.###", CultureInfo.InvariantCulture);
            }
            // Items without a special case get the raw value back unchanged, null included.
            return raw;
        }
    }
}
