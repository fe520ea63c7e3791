/*
 * Turns a per-executable compatibility flag on or off by editing a string value under the current
 * user's AppCompatFlags Layers key, named after the executable's path. Apply keeps any other
 * tokens already in that value and rewrites it, or deletes it when no tokens remain. It then reads
 * the value back through IsApplied to confirm, and reports the before and after text in a
 * ToggleState.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Win32;

namespace Cfg730.Core.System
{
    public sealed class ToggleState
    {
        public bool Applied { get; set; }
        public string Before { get; set; }
        public string After { get; set; }
        public string Error { get; set; }
    }

    /// <summary>
    /// 全屏优化开关（AppCompat 兼容层），对应 DISABLEDXMAXIMIZEDWINDOWEDMODE 标记。
    /// 本键在 HKCU 下按“用户 + 可执行文件”存放。
    /// </summary>
    public static class FullscreenOptimization
    {
        private const string LayersKey = @"Software\Microsoft\Windows NT\CurrentVersion\AppCompatFlags\Layers";
        private const string Token = "DISABLEDXMAXIMIZEDWINDOWEDMODE";

        public static bool IsApplied(string cs2Exe)
        {
            string v = ReadValue(cs2Exe);
            return v != null && v.IndexOf(Token, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        public static ToggleState Apply(string cs2Exe, bool enabled)
        {
            ToggleState st = new ToggleState();
            // The executable must exist on disk before the registry is touched; otherwise only
            // Error is set.
            if (string.IsNullOrWhiteSpace(cs2Exe) || !File.Exists(cs2Exe))
            {
                st.Error = "没有找到 cs2.exe，无法写全屏优化标记";
                return st;
            }
            try
            {
                // CreateSubKey opens the key or creates it when absent, so a first write on a
                // clean profile still works.
                using (RegistryKey k = Registry.CurrentUser.CreateSubKey(LayersKey))
                {
                    if (k == null) { st.Error = "无法打开 AppCompatFlags\\Layers"; return st; }
                    string cur = k.GetValue(cs2Exe) as string;
                    st.Before = cur;
                    List<string> tokens = SplitTokens(cur);
                    if (enabled)
                    {
                        if (!tokens.Contains(Token)) tokens.Add(Token);
                    }
                    else
                    {
                        tokens.RemoveAll(t => string.Equals(t, Token, StringComparison.OrdinalIgnoreCase));
                    }
                    // The value is written as a leading tilde followed by space-separated tokens;
                    // e.g. an existing "~ A" plus enabling gives "~ A
                    // DISABLEDXMAXIMIZEDWINDOWEDMODE", and disabling when the flag is the only
                    // token removes the value entirely.
                    if (tokens.Count == 0) k.DeleteValue(cs2Exe, false);
                    else k.SetValue(cs2Exe, "~ " + string.Join(" ", tokens), RegistryValueKind.String);
                    st.After = k.GetValue(cs2Exe) as string;
                    // Applied means the read-back state matches the request, not that the flag is
                    // on.
                    st.Applied = IsApplied(cs2Exe) == enabled;
                    if (!st.Applied) st.Error = "写入后回读不一致";
                }
            }
            catch (Exception ex) { st.Error = ex.Message; }
            return st;
        }

        private static string ReadValue(string cs2Exe)
        {
            try
            {
                using (RegistryKey k = Registry.CurrentUser.OpenSubKey(LayersKey))
                    return k == null ? null : k.GetValue(cs2Exe) as string;
            }
            catch { return null; }
        }

        private static List<string> SplitTokens(string value)
        {
            List<string> list = new List<string>();
            if (string.IsNullOrWhiteSpace(value)) return list;
            foreach (string t in value.Trim().Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries))
            {
                // The tilde marker is dropped here and re-added on write, so it never appears
                // twice.
                if (t == "~") continue;
                list.Add(t);
            }
            return list;
        }
    }
}
