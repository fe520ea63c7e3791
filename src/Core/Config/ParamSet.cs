/*
 * Holds cfg parameter data in plain property classes (ParamSet with its crosshair, video, bind and
 * per-slot count parts) and edits Valve-style quoted key/value text in place through VcfgWriter.
 * Apply passes each pair to SetValue and feeds each result into the next call, so later pairs see
 * earlier edits. SetValue searches only the brace-matched body of the named section that FindBlock
 * locates, or the whole text when there is none. It replaces the first quoted value after the key,
 * or inserts a new line before the closing brace. FormatNumber and FormatBool build the value
 * strings.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace Cfg730.Core.Config
{
    /// <summary>
    /// 从 cfg 里读出来的“参数面板”数据。
    ///
    /// 这里没有硬编码任何默认值，所有值都来自读到的配置文件。
    /// </summary>
    public sealed class ParamSet
    {
        /// <summary>配置参数是从哪份 cfg 里读出来的，便于界面告诉用户“你现在看的是哪份”。</summary>
        public string ConvarSource { get; set; }

        /// <summary>
        /// JavaScriptSerializer skips members marked ScriptIgnore, so this full table is left out
        /// of serialized output. Keys match regardless of case.
        /// </summary>
        [ScriptIgnore]
        public Dictionary<string, string> Convars { get; set; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public int ConvarCount { get; set; }

        // 常用快捷字段：避免再去 Convars 字典里逐个翻
        public double? Sensitivity { get; set; }
        public double? MYaw { get; set; }
        public double? MPitch { get; set; }
        public double? ZoomSensitivity { get; set; }
        public double? ViewmodelFov { get; set; }
        public bool? ClRighthand { get; set; }

        public CrosshairParams Crosshair { get; set; }

        /// <summary>
        /// Also skipped by JavaScriptSerializer; only the typed Video object is serialized.
        /// </summary>
        [ScriptIgnore]
        public Dictionary<string, string> VideoRaw { get; set; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        public VideoParams Video { get; set; }

        /// <summary>绑定命令，按键名后面跟 bind 命令。</summary>
        public List<BindingParam> Binds { get; set; } = new List<BindingParam>();
        public int BindCount { get; set; }

        public List<SlotCount> BindsBySlot { get; set; } = new List<SlotCount>();

        public List<SlotCount> ConvarsBySlot { get; set; } = new List<SlotCount>();
    }

    public sealed class CrosshairParams
    {
        public int? Style { get; set; }
        public double? Length { get; set; }
        public double? Thickness { get; set; }
        public double? Gap { get; set; }
        public bool? Dot { get; set; }
        public bool? T { get; set; }
        public double? Alpha { get; set; }
        public bool? Outline { get; set; }
        public int? OutlineMode { get; set; }
        public double? OutlineSize { get; set; }
        public int? R { get; set; }
        public int? G { get; set; }
        public int? B { get; set; }
        /// <summary>0 红 / 1 绿 / 2 黄 / 3 蓝 / 4 青 / 5 自定义 RGB。</summary>
        public int? ColorIndex { get; set; }
        public int? ScreenHeight { get; set; }
    }

    public sealed class VideoParams
    {
        public int? Width { get; set; }
        public int? Height { get; set; }
        public int? Refresh { get; set; }
        public bool? Fullscreen { get; set; }
        public bool? Vsync { get; set; }
        public int? Aspect { get; set; }
        public int? GpuLevel { get; set; }
        // 显卡标识：每台机器自己的硬件 ID。
        public string VendorId { get; set; }
        public string DeviceId { get; set; }
        public string KnownDevice { get; set; }
    }

    public sealed class BindingParam
    {
        public string Key { get; set; }
        public string Command { get; set; }
        public int Slot { get; set; }
    }

    public sealed class SlotCount
    {
        public int Slot { get; set; }
        public int Count { get; set; }
    }

    /// <summary>
    /// 修改键值：把单个参数改到或插进一份 Valve 块内，
    /// 不重排、不改动其他任何内容。
    /// </summary>
    public static class VcfgWriter
    {
        /// <summary>
        /// Returns text unchanged when text is null or empty, or when values is null or empty. Keys
        /// that are blank or whitespace are skipped. Dictionary enumeration order decides the order
        /// in which missing keys are inserted.
        /// </summary>
        public static string Apply(string text, string sectionKey, IDictionary<string, string> values)
        {
            if (string.IsNullOrEmpty(text) || values == null || values.Count == 0) return text;

            var updated = text;
            foreach (var pair in values)
            {
                if (string.IsNullOrWhiteSpace(pair.Key)) continue;
                updated = SetValue(updated, sectionKey, pair.Key, pair.Value);
            }
            return updated;
        }

        /// <summary>
        /// 把 key 的值改成 value。改到指定块（sectionKey）的子层里；找不到该 key 时，
        /// 单独成行插到块内右花括号之前，缩进固定用两个 Tab。
        /// 不重排、不改动其他任何内容。
        /// </summary>
        public static string SetValue(string text, string sectionKey, string key, string value)
        {
            if (string.IsNullOrEmpty(text) || string.IsNullOrWhiteSpace(key)) return text;

            // Group 1 is the quoted key plus any spaces or tabs after it, and the tail matches a
            // quoted value that may contain backslash escapes. Matching ignores case. For example,
            // `"sensitivity"  "2.5"` with value 1.8 becomes `"sensitivity"  "1.8"`, with the
            // spacing kept.
            var pattern = "(\"" + Regex.Escape(key) + "\"[ \t]*)([ \t]*)\"(?:\\\\.|[^\"])*\"";
            var valueRegex = new Regex(pattern, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

            string escapedValue = EscapeValue(value ?? "");

            Block block = FindBlock(text, sectionKey);

            int regionStart = block == null ? 0 : block.ContentStart;
            int regionEnd = block == null ? text.Length : block.ContentEnd;

            // When a block is found, the region lies strictly between its braces, so the braces
            // themselves are never rewritten.
            string region = text.Substring(regionStart, regionEnd - regionStart);

            if (valueRegex.IsMatch(region))
            {
                // The count of 1 limits the change to the first match in the region, even if the
                // key repeats.
                string replaced = valueRegex.Replace(region, m => m.Groups[1].Value + m.Groups[2].Value + "\"" + escapedValue + "\"", 1);
                return text.Substring(0, regionStart) + replaced + text.Substring(regionEnd);
            }

            // Without a section block, the entry goes before the last '}' in the text, or at the
            // very end if the text has no brace.
            int insertPos = block == null ? LastClosingBrace(text) : block.ContentEnd;
            if (insertPos < 0) insertPos = text.Length;

            // Back up over the whitespace before the brace so the new entry goes on its own line
            // above it. A brace that shares its line with other text, e.g. a one-line block, gets a
            // line break before the entry so the entry stays inside the block.
            int lineStart = insertPos;
            while (lineStart > 0 && text[lineStart - 1] != '\n' && char.IsWhiteSpace(text[lineStart - 1])) lineStart--;
            // For a one-line block such as `{ "a" "1" }`, the backup stops after `"1"`, which is
            // not a newline, so a CRLF is added and the entry still lands before the brace.
            string lead = lineStart > 0 && text[lineStart - 1] != '\n' ? "\r\n" : "";

            string indent = "\t\t";
            // Only the value is escaped; the key is written as given. Lines always end in CRLF.
            string newLine = indent + "\"" + key + "\"\t\t\"" + escapedValue + "\"\r\n";

            return text.Substring(0, lineStart) + lead + newLine + text.Substring(lineStart);
        }

        /// <summary>数值统一用不带千分位的点小数风格，1 显示为 "1"，不再是 "1.000000"。</summary>
        public static string FormatNumber(double value) =>
            value.ToString("0.############", global::System.Globalization.CultureInfo.InvariantCulture);

        /// <summary>
        /// Bools are written as "1" or "0".
        /// </summary>
        public static string FormatBool(bool value) => value ? "1" : "0";

        // 只转义引号和反斜杠。
        private static string EscapeValue(string value)
        {
            // The extra 8 characters of capacity leave room for a few escape backslashes.
            var sb = new global::System.Text.StringBuilder(value.Length + 8);
            foreach (var c in value)
            {
                if (c == '\\') sb.Append("\\\\");
                else if (c == '"') sb.Append("\\\"");
                else sb.Append(c);
            }
            return sb.ToString();
        }

        /// <summary>
        /// ContentStart is the index just after '{' and ContentEnd is the index of the matching
        /// '}', so Substring over them gives only the inside.
        /// </summary>
        private sealed class Block
        {
            public int ContentStart;
            public int ContentEnd;
        }

        /// <summary>
        /// 找到指定 section（如 "convars"）的子块内容范围：从 `"section"` 后的左花括号配对到右花括号
        /// 之间的字符。sectionKey 为 null/空或没找到时返回 null（表示直接改整份文本）。
        /// 只忽略被引号包住的字符串里的花括号，配对计数本身不做容错。
        /// </summary>
        private static Block FindBlock(string text, string sectionKey)
        {
            if (string.IsNullOrEmpty(sectionKey)) return null;

            var token = "\"" + sectionKey + "\"";
            // Takes the first quoted occurrence of the name anywhere in the text, ignoring case,
            // whether it is a key, a value or nested.
            int nameIndex = text.IndexOf(token, StringComparison.OrdinalIgnoreCase);
            if (nameIndex < 0) return null;

            // Uses the first '{' after the name, whatever text lies between them.
            int open = text.IndexOf('{', nameIndex + token.Length);
            if (open < 0) return null;

            int depth = 0;
            bool inString = false;

            for (int i = open; i < text.Length; i++)
            {
                char c = text[i];

                if (inString)
                {
                    // A backslash inside a string skips the next character, so `\"` does not end
                    // the string and braces inside strings are never counted.
                    if (c == '\\') i++;
                    else if (c == '"') inString = false;
                    continue;
                }

                if (c == '"') { inString = true; continue; }
                if (c == '{') { depth++; continue; }
                if (c == '}')
                {
                    depth--;
                    if (depth == 0)
                    {
                        // depth returns to 0 only at the '}' that pairs with the opening brace,
                        // because that brace raised depth to 1 on the first pass.
                        return new Block { ContentStart = open + 1, ContentEnd = i };
                    }
                }
            }
            // Unbalanced braces give null, and the caller then edits the whole text.
            return null;
        }

        private static int LastClosingBrace(string text)
        {
            // Scans backward without regard to quotes, so a '}' inside a trailing string value
            // also counts.
            for (int i = text.Length - 1; i >= 0; i--)
            {
                if (text[i] == '}') return i;
            }
            return -1;
        }
    }
}
