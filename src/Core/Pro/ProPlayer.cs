/*
 * Describes one professional player's published gear and game settings and turns them into display
 * text and into a ProChangeSet. Numeric and switch settings are nullable, so an unpublished value
 * stays apart from zero. ResolutionText, SensText and CrosshairText print a placeholder for
 * missing data, while GetConvarValue, GetVideoValue and BuildChanges skip it. The Convars and
 * Video dictionaries hold extra keys that override the named properties, both in the getters and
 * when BuildChanges merges them last. Integers are formatted with the invariant culture and
 * doubles through VcfgWriter.FormatNumber.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Cfg730.Core.Config;

namespace Cfg730.Core.Pro
{
    // 一个职业选手的“器材 + 游戏设置”记录。
    public sealed class ProPlayer
    {
        public string Id { get; set; }
        public string Nickname { get; set; }
        public string RealName { get; set; }
        public string Team { get; set; }
        public string Country { get; set; }
        public string Role { get; set; }
        /// <summary>
        /// Both dates are kept as text and parsed only in IsStale, with the invariant culture.
        /// </summary>
        public string UpdatedAt { get; set; }
        public string VerifiedAt { get; set; }
        public string SourceUrl { get; set; }

        // 硬件（只展示，不写进游戏配置——写鼠标/显示器型号没有意义，也会误导）
        public string Mouse { get; set; }
        public string Monitor { get; set; }
        public int? Dpi { get; set; }
        /// <summary>
        /// Stored as published; nothing in this class computes it from Dpi and Sensitivity.
        /// </summary>
        public int? Edpi { get; set; }
        public int? PollingRate { get; set; }
        public int? WindowsSensitivity { get; set; }

        // 视角
        public double? Sensitivity { get; set; }
        public double? ZoomSensitivity { get; set; }
        public double? ViewmodelFov { get; set; }
        public double? ViewmodelX { get; set; }
        public double? ViewmodelY { get; set; }
        public double? ViewmodelZ { get; set; }
        /// <summary>
        /// Not read by any method in this class, so it is shown only and never turned into a
        /// change.
        /// </summary>
        public bool? ViewmodelBob { get; set; }
        /// <summary>
        /// Not read by any method in this class; BuildChanges writes the separate offset and FOV
        /// values instead.
        /// </summary>
        public string ViewmodelCommand { get; set; }

        // 准星
        public int? CrosshairStyle { get; set; }
        public double? CrosshairLength { get; set; }
        public double? CrosshairThickness { get; set; }
        public double? CrosshairGap { get; set; }
        public bool? CrosshairDot { get; set; }
        public bool? CrosshairT { get; set; }
        public bool? CrosshairOutline { get; set; }
        public double? CrosshairAlpha { get; set; }
        public int? CrosshairR { get; set; }
        public int? CrosshairG { get; set; }
        public int? CrosshairB { get; set; }
        public int? CrosshairScreenHeight { get; set; }
        public bool? CrosshairRecoil { get; set; }
        public string CrosshairCode { get; set; }   // 游戏内分享码，原样返还给选手

        // 画面
        public int? ResolutionWidth { get; set; }
        public int? ResolutionHeight { get; set; }
        /// <summary>
        /// Free text: only the substrings 4:3, 16:9 and 16:10 are mapped to an aspect mode, checked
        /// in that order, while ResolutionText appends the text as written.
        /// </summary>
        public string Aspect { get; set; }
        public string Scaling { get; set; }
        /// <summary>
        /// Free text matched only by the words Fullscreen and Windowed, ignoring case.
        /// </summary>
        public string DisplayMode { get; set; }
        public int? FpsMax { get; set; }
        public bool? Vsync { get; set; }
        public bool? Reflex { get; set; }
        /// <summary>
        /// Not read by any method in this class, so it never reaches the change set.
        /// </summary>
        public bool? Gsync { get; set; }

        // 启动项 —— 只提示，不写入
        public string LaunchOptions { get; set; }

        // 额外的配置键，优先于上面的具名属性。
        public Dictionary<string, string> Convars { get; set; } =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Keys here use the same setting.* names that GetVideoValue and BuildChanges use, and
        /// BuildChanges writes them only when asked for video.
        /// </summary>
        public Dictionary<string, string> Video { get; set; } =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Needs both width and height, so with only one of them the placeholder is shown; width
        /// 1280, height 960 and Aspect 4:3 give 1280×960 · 4:3.
        /// </summary>
        public string ResolutionText => !ResolutionWidth.HasValue || !ResolutionHeight.HasValue
            ? "未公开"
            : ResolutionWidth + "×" + ResolutionHeight + (string.IsNullOrWhiteSpace(Aspect) ? "" : " · " + Aspect);

        public string SensText
        {
            get
            {
                // The sensitivity keeps at most three decimals, rounded. DPI goes in front and
                // eDPI at the end, each only when known, so Dpi 400, Sensitivity 2 and Edpi 800
                // give 400 DPI · 2 · eDPI 800. Without a sensitivity the placeholder stays in the
                // middle.
                var text = Sensitivity.HasValue
                    ? Sensitivity.Value.ToString("0.###", CultureInfo.InvariantCulture)
                    : "未公开";
                if (Dpi.HasValue) text = Dpi + " DPI · " + text;
                if (Edpi.HasValue) text = text + " · eDPI " + Edpi;
                return text;
            }
        }

        public string CrosshairText
        {
            get
            {
                // Without a style nothing else is shown, even when length or colour are known; the
                // dot, T and alpha values are never part of this summary.
                if (!CrosshairStyle.HasValue) return "未公开";
                var parts = new List<string> { "样式 " + CrosshairStyle };
                if (CrosshairLength.HasValue) parts.Add("长 " + CrosshairLength.Value.ToString("0.##", CultureInfo.InvariantCulture));
                if (CrosshairThickness.HasValue) parts.Add("粗 " + CrosshairThickness.Value.ToString("0.##", CultureInfo.InvariantCulture));
                if (CrosshairGap.HasValue) parts.Add("隙 " + CrosshairGap.Value.ToString("0.##", CultureInfo.InvariantCulture));
                // The colour appears only when all three channels are known.
                if (CrosshairR.HasValue && CrosshairG.HasValue && CrosshairB.HasValue)
                    parts.Add("RGB " + CrosshairR + "/" + CrosshairG + "/" + CrosshairB);
                if (CrosshairOutline.HasValue) parts.Add(CrosshairOutline.Value ? "有描边" : "无描边");
                if (CrosshairRecoil.HasValue) parts.Add(CrosshairRecoil.Value ? "跟随后坐力" : "不跟随后坐力");
                return string.Join(" · ", parts);
            }
        }

        // 让选手一眼能核对“工具到底会替我写进游戏什么”的原始命令串。
        public string CrosshairCommandText
        {
            get
            {
                // Lists the crosshair commands with the same value formats as BuildChanges and
                // with both names for length, thickness and gap. Unlike BuildChanges it needs a
                // style, writes colour channels only as a full set, and ignores the Convars
                // overrides.
                if (!CrosshairStyle.HasValue) return null;
                var cmds = new List<string> { "cl_crosshairstyle " + CrosshairStyle.Value.ToString(CultureInfo.InvariantCulture) };
                if (CrosshairLength.HasValue)
                { var v = VcfgWriter.FormatNumber(CrosshairLength.Value); cmds.Add("cl_crosshair_length " + v); cmds.Add("cl_crosshairsize " + v); }
                if (CrosshairThickness.HasValue)
                { var v = VcfgWriter.FormatNumber(CrosshairThickness.Value); cmds.Add("cl_crosshair_thickness " + v); cmds.Add("cl_crosshairthickness " + v); }
                if (CrosshairGap.HasValue)
                { var v = VcfgWriter.FormatNumber(CrosshairGap.Value); cmds.Add("cl_crosshair_gap " + v); cmds.Add("cl_crosshairgap " + v); }
                if (CrosshairDot.HasValue) cmds.Add("cl_crosshairdot " + (CrosshairDot.Value ? "1" : "0"));
                if (CrosshairT.HasValue) cmds.Add("cl_crosshair_t " + (CrosshairT.Value ? "1" : "0"));
                if (CrosshairOutline.HasValue) cmds.Add("cl_crosshair_drawoutline " + (CrosshairOutline.Value ? "1" : "0"));
                if (CrosshairR.HasValue && CrosshairG.HasValue && CrosshairB.HasValue)
                {
                    // The mode value and the three channels are emitted together, only when all
                    // three are known, the same condition BuildChanges uses for the mode key.
                    cmds.Add("cl_crosshaircolor 5");
                    cmds.Add("cl_crosshaircolor_r " + CrosshairR.Value.ToString(CultureInfo.InvariantCulture));
                    cmds.Add("cl_crosshaircolor_g " + CrosshairG.Value.ToString(CultureInfo.InvariantCulture));
                    cmds.Add("cl_crosshaircolor_b " + CrosshairB.Value.ToString(CultureInfo.InvariantCulture));
                }
                if (CrosshairAlpha.HasValue) cmds.Add("cl_crosshaircolor_a " + VcfgWriter.FormatNumber(CrosshairAlpha.Value));
                if (CrosshairScreenHeight.HasValue) cmds.Add("cl_crosshair_screen_height " + CrosshairScreenHeight.Value.ToString(CultureInfo.InvariantCulture));
                if (CrosshairRecoil.HasValue) cmds.Add("cl_crosshair_recoil " + (CrosshairRecoil.Value ? "1" : "0"));
                // Joining with a semicolon and a space keeps the whole command list on one line.
                return string.Join("; ", cmds);
            }
        }
        // 是否已经久到值得提示“建议核对”。
        public bool IsStale(DateTime now, int days = 90)
        {
            DateTime d;
            // UpdatedAt wins when it is not blank, and VerifiedAt is used only as a fallback.
            var s = !string.IsNullOrWhiteSpace(UpdatedAt) ? UpdatedAt : VerifiedAt;
            // A missing or unparsable date counts as not stale, and the age must exceed days
            // strictly: with the default 90, a record 91 days old is stale and one exactly 90 days
            // old is not. A date after now gives a negative age and is never stale.
            return DateTime.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.None, out d)
                && (now - d).TotalDays > days;
        }
        // 有效配置键值：先查 Convars，再回落到具名属性。
        public string GetConvarValue(string key)
        {
            if (string.IsNullOrWhiteSpace(key)) return null;
            // An explicit entry wins even when it is an empty string, because only null falls
            // through to the named properties.
            var mapped = Lookup(Convars, key);
            if (mapped != null) return mapped;
            // The key is trimmed and lowercased first, so SENSITIVITY and sensitivity reach the
            // same case; unknown keys give null.
            switch (key.Trim().ToLowerInvariant())
            {
                case "sensitivity": return Number(Sensitivity);
                case "zoom_sensitivity_ratio": return Number(ZoomSensitivity);
                case "cl_crosshairstyle": return Number(CrosshairStyle);
                // Old and new crosshair names map to the same property, mirroring the pairs
                // BuildChanges writes.
                case "cl_crosshair_length": case "cl_crosshairsize": return Number(CrosshairLength);
                case "cl_crosshair_thickness": case "cl_crosshairthickness": return Number(CrosshairThickness);
                case "cl_crosshair_gap": case "cl_crosshairgap": return Number(CrosshairGap);
                case "cl_crosshairdot": return BoolText(CrosshairDot);
                case "cl_crosshair_t": return BoolText(CrosshairT);
                case "cl_crosshair_drawoutline": return BoolText(CrosshairOutline);
                // cl_crosshairalpha reads the same value, though BuildChanges writes only
                // cl_crosshaircolor_a.
                case "cl_crosshairalpha": case "cl_crosshaircolor_a": return Number(CrosshairAlpha);
                case "cl_crosshaircolor_r": return Number(CrosshairR);
                case "cl_crosshaircolor_g": return Number(CrosshairG);
                case "cl_crosshaircolor_b": return Number(CrosshairB);
                // Returns display text rather than a raw value: R 0, G 255 and B 0 give 5（RGB
                // 0/255/0）.
                case "cl_crosshaircolor":
                    return CrosshairR.HasValue && CrosshairG.HasValue && CrosshairB.HasValue
                        ? "5（RGB " + CrosshairR + "/" + CrosshairG + "/" + CrosshairB + "）" : null;
                case "cl_crosshair_screen_height": return Number(CrosshairScreenHeight);
                case "cl_crosshair_recoil": return BoolText(CrosshairRecoil);
                case "viewmodel_fov": return Number(ViewmodelFov);
                case "viewmodel_offset_x": return Number(ViewmodelX);
                case "viewmodel_offset_y": return Number(ViewmodelY);
                case "viewmodel_offset_z": return Number(ViewmodelZ);
                case "fps_max": return Number(FpsMax);
                default: return null;
            }
        }

        // 有效视频设置值（游戏编码）：先查 Video，再回落到具名属性。
        public string GetVideoValue(string key)
        {
            if (string.IsNullOrWhiteSpace(key)) return null;
            // As with convars, an explicit Video entry, even an empty one, overrides the named
            // properties.
            var mapped = Lookup(Video, key);
            if (mapped != null) return mapped;
            switch (key.Trim().ToLowerInvariant())
            {
                // Width and height are separate keys and each is returned on its own, even when
                // the other is unknown.
                case "setting.defaultres": return Number(ResolutionWidth);
                case "setting.defaultresheight": return Number(ResolutionHeight);
                case "setting.fullscreen":
                    if (string.IsNullOrWhiteSpace(DisplayMode)) return null;
                    // A mode with "Fullscreen" and without "Windowed" yields "1"; any other non-blank
                    // mode yields "0" here. BuildChanges writes "0" only when "Windowed" is present.
                    return DisplayMode.IndexOf("Fullscreen", StringComparison.OrdinalIgnoreCase) >= 0 && DisplayMode.IndexOf("Windowed", StringComparison.OrdinalIgnoreCase) < 0 ? "1" : "0";
                case "setting.mat_vsync": return BoolText(Vsync);
                case "setting.r_low_latency": return BoolText(Reflex);
                case "setting.aspectratiomode":
                    if (string.IsNullOrWhiteSpace(Aspect)) return null;
                    // Checked in the order 4:3, 16:9, 16:10, the same order BuildChanges uses, and
                    // unmatched text returns null.
                    if (Aspect.IndexOf("4:3", StringComparison.OrdinalIgnoreCase) >= 0) return "0";
                    if (Aspect.IndexOf("16:9", StringComparison.OrdinalIgnoreCase) >= 0) return "1";
                    if (Aspect.IndexOf("16:10", StringComparison.OrdinalIgnoreCase) >= 0) return "2";
                    return null;
                default: return null;
            }
        }

        /// <summary>
        /// Tries an exact lookup with the trimmed key, then a case-insensitive scan; the scan
        /// matters only when a dictionary with a case-sensitive comparer was assigned through the
        /// public setters.
        /// </summary>
        static string Lookup(Dictionary<string, string> map, string key)
        {
            if (map == null || string.IsNullOrWhiteSpace(key)) return null;
            string v;
            if (map.TryGetValue(key.Trim(), out v)) return v;
            foreach (var kv in map)
                if (string.Equals(kv.Key, key.Trim(), StringComparison.OrdinalIgnoreCase)) return kv.Value;
            return null;
        }

        /// <summary>
        /// Doubles go through VcfgWriter.FormatNumber, the same formatting BuildChanges uses, so
        /// the getters return the text that would be written.
        /// </summary>
        static string Number(double? value)
        {
            return value.HasValue ? VcfgWriter.FormatNumber(value.Value) : null;
        }

        static string Number(int? value)
        {
            return value.HasValue ? value.Value.ToString(CultureInfo.InvariantCulture) : null;
        }

        /// <summary>
        /// True becomes 1 and false 0, the form every switch convar uses here, and null stays null
        /// so callers can skip it.
        /// </summary>
        static string BoolText(bool? value)
        {
            return value.HasValue ? (value.Value ? "1" : "0") : null;
        }

        // 把这个选手的设置折算成 runtime 可执行的改动。
        public ProChangeSet BuildChanges(bool includeVideo)
        {
            // Starts empty and adds only known values, so a player with no data yields an empty
            // change set carrying just the no-convar warning.
            var set = new ProChangeSet();
            if (Sensitivity.HasValue) set.Convars["sensitivity"] = VcfgWriter.FormatNumber(Sensitivity.Value);
            if (ZoomSensitivity.HasValue) set.Convars["zoom_sensitivity_ratio"] = VcfgWriter.FormatNumber(ZoomSensitivity.Value);
            if (ViewmodelFov.HasValue) set.Convars["viewmodel_fov"] = VcfgWriter.FormatNumber(ViewmodelFov.Value);
            if (ViewmodelX.HasValue) set.Convars["viewmodel_offset_x"] = VcfgWriter.FormatNumber(ViewmodelX.Value);
            if (ViewmodelY.HasValue) set.Convars["viewmodel_offset_y"] = VcfgWriter.FormatNumber(ViewmodelY.Value);
            if (ViewmodelZ.HasValue) set.Convars["viewmodel_offset_z"] = VcfgWriter.FormatNumber(ViewmodelZ.Value);

            if (CrosshairStyle.HasValue) set.Convars["cl_crosshairstyle"] = CrosshairStyle.Value.ToString(CultureInfo.InvariantCulture);
            // Each of length, thickness and gap is written under both of its names with the same
            // formatted value.
            if (CrosshairLength.HasValue)
            {
                set.Convars["cl_crosshair_length"] = VcfgWriter.FormatNumber(CrosshairLength.Value);
                set.Convars["cl_crosshairsize"] = VcfgWriter.FormatNumber(CrosshairLength.Value);
            }
            if (CrosshairThickness.HasValue)
            {
                set.Convars["cl_crosshair_thickness"] = VcfgWriter.FormatNumber(CrosshairThickness.Value);
                set.Convars["cl_crosshairthickness"] = VcfgWriter.FormatNumber(CrosshairThickness.Value);
            }
            if (CrosshairGap.HasValue)
            {
                set.Convars["cl_crosshair_gap"] = VcfgWriter.FormatNumber(CrosshairGap.Value);
                set.Convars["cl_crosshairgap"] = VcfgWriter.FormatNumber(CrosshairGap.Value);
            }
            if (CrosshairDot.HasValue) set.Convars["cl_crosshairdot"] = CrosshairDot.Value ? "1" : "0";
            if (CrosshairT.HasValue) set.Convars["cl_crosshair_t"] = CrosshairT.Value ? "1" : "0";
            if (CrosshairOutline.HasValue) set.Convars["cl_crosshair_drawoutline"] = CrosshairOutline.Value ? "1" : "0";
            if (CrosshairAlpha.HasValue) set.Convars["cl_crosshaircolor_a"] = VcfgWriter.FormatNumber(CrosshairAlpha.Value);
            // Channels are written one by one, but the colour mode key needs all three; with only
            // R known, cl_crosshaircolor_r is set and cl_crosshaircolor is left out.
            if (CrosshairR.HasValue) set.Convars["cl_crosshaircolor_r"] = CrosshairR.Value.ToString(CultureInfo.InvariantCulture);
            if (CrosshairG.HasValue) set.Convars["cl_crosshaircolor_g"] = CrosshairG.Value.ToString(CultureInfo.InvariantCulture);
            if (CrosshairB.HasValue) set.Convars["cl_crosshaircolor_b"] = CrosshairB.Value.ToString(CultureInfo.InvariantCulture);
            if (CrosshairR.HasValue && CrosshairG.HasValue && CrosshairB.HasValue)
                set.Convars["cl_crosshaircolor"] = "5";
            if (CrosshairScreenHeight.HasValue) set.Convars["cl_crosshair_screen_height"] = CrosshairScreenHeight.Value.ToString(CultureInfo.InvariantCulture);
            if (CrosshairRecoil.HasValue) set.Convars["cl_crosshair_recoil"] = CrosshairRecoil.Value ? "1" : "0";

            if (FpsMax.HasValue) set.Convars["fps_max"] = FpsMax.Value.ToString(CultureInfo.InvariantCulture);

            // Explicit convars are merged last and override the named properties, including keys
            // that differ only in case, because the target dictionary ignores case; blank keys and
            // null values are skipped.
            if (Convars != null)
                foreach (var kv in Convars)
                    if (!string.IsNullOrWhiteSpace(kv.Key) && kv.Value != null)
                        set.Convars[kv.Key] = kv.Value;

            // Video keys and the resolution and scaling notes are produced only on request, while
            // the crosshair-code note and the warnings below are added either way.
            if (includeVideo)
            {
                if (ResolutionWidth.HasValue) set.Video["setting.defaultres"] = ResolutionWidth.Value.ToString(CultureInfo.InvariantCulture);
                if (ResolutionHeight.HasValue) set.Video["setting.defaultresheight"] = ResolutionHeight.Value.ToString(CultureInfo.InvariantCulture);
                // An aspect text matching none of the three ratios writes no aspect key.
                if (!string.IsNullOrWhiteSpace(Aspect))
                {
                    if (Aspect.IndexOf("4:3", StringComparison.OrdinalIgnoreCase) >= 0) set.Video["setting.aspectratiomode"] = "0";
                    else if (Aspect.IndexOf("16:9", StringComparison.OrdinalIgnoreCase) >= 0) set.Video["setting.aspectratiomode"] = "1";
                    else if (Aspect.IndexOf("16:10", StringComparison.OrdinalIgnoreCase) >= 0) set.Video["setting.aspectratiomode"] = "2";
                }
                if (!string.IsNullOrWhiteSpace(DisplayMode))
                {
                    // A windowed-fullscreen (borderless) mode holds both words and is written as
                    // windowed, not as exclusive fullscreen.
                    if (DisplayMode.IndexOf("Fullscreen", StringComparison.OrdinalIgnoreCase) >= 0 && DisplayMode.IndexOf("Windowed", StringComparison.OrdinalIgnoreCase) < 0) set.Video["setting.fullscreen"] = "1";
                    else if (DisplayMode.IndexOf("Windowed", StringComparison.OrdinalIgnoreCase) >= 0) set.Video["setting.fullscreen"] = "0";
                }
                if (Vsync.HasValue) set.Video["setting.mat_vsync"] = Vsync.Value ? "1" : "0";
                if (Reflex.HasValue) set.Video["setting.r_low_latency"] = Reflex.Value ? "1" : "0";

                // As with convars, explicit video entries override the derived ones.
                if (Video != null)
                    foreach (var kv in Video)
                        if (!string.IsNullOrWhiteSpace(kv.Key) && kv.Value != null)
                            set.Video[kv.Key] = kv.Value;

                // The note needs both dimensions, and its text comes from ResolutionText.
                if (ResolutionWidth.HasValue && ResolutionHeight.HasValue)
                    set.Notes.Add("分辨率 " + ResolutionText + " 会随配置包写入；目标显示器不支持时游戏会重置或黑屏。");
                if (!string.IsNullOrWhiteSpace(Scaling))
                    set.Notes.Add("缩放模式 " + Scaling + " 属于显卡/显示器设置，本工具不写驱动配置。");
            }

            if (!string.IsNullOrWhiteSpace(CrosshairCode))
                set.Notes.Add("准星分享码可在游戏内「设置 → 游戏 → 准星 → 分享或导入」直接粘贴。");
            // Launch-option text containing the phrase Does not use, ignoring case, is treated as
            // no options and gives no warning.
            if (!string.IsNullOrWhiteSpace(LaunchOptions) && LaunchOptions.IndexOf("Does not use", StringComparison.OrdinalIgnoreCase) < 0)
                set.Warnings.Add("选手启动项：" + LaunchOptions + "。平台不同，启动项可能不适用，本工具不写 Steam 启动项。");
            // Counted after the merge, so this warning appears only when neither the named
            // properties nor the extra entries produced a convar; an empty video set does not
            // trigger it.
            if (set.Convars.Count == 0)
                set.Warnings.Add("该选手没有可写入的 convar 公开值。");
            return set;
        }
    }
}
