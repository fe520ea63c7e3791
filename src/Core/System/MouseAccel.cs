/*
 * Reads pointer acceleration for the current user and turns it off. Reading uses
 * SystemParametersInfo first and falls back to the Control Panel Mouse registry values. ApplyOff
 * writes zeros to the registry, pushes zeros through SPI_SETMOUSE so the change takes effect at
 * once, and reads the state back to judge success. If the SPI call fails, Restore writes the
 * values captured beforehand back to both places, and the returned After shows the state read
 * before that restore.
 */
using System;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace Cfg730.Core.System
{
    public sealed class MouseState
    {
        public int Speed { get; set; }       // MouseSpeed
        public int Threshold1 { get; set; }  // MouseThreshold1
        public int Threshold2 { get; set; }  // MouseThreshold2
        public string Source { get; set; }   // SPI_GETMOUSE / Registry / Unavailable

        /// <summary>
        /// True unless all three values are zero; e.g. 6/10/0 gives true, and 0/0/0 is the only
        /// state counted as off.
        /// </summary>
        public bool Accelerated { get { return !(Speed == 0 && Threshold1 == 0) || Threshold2 != 0; } }
    }

    public sealed class MouseApplyResult
    {
        public bool Success { get; set; }
        public MouseState Before { get; set; }
        public MouseState After { get; set; }
        public string Error { get; set; }
    }

    /// <summary>
    /// 指针精确性（增强指针）。
    /// MouseSpeed=0 / MouseThreshold1=0 / MouseThreshold2=0 即关闭 Enhance Pointer Precision。
    /// 写入同时更新 HKCU\Control Panel\Mouse 与 SPI_SETMOUSE，以便立即生效；
    /// SPI_SETMOUSE 失败时恢复写入前的值。
    /// </summary>
    public static class MouseAccel
    {
        private const string KeyPath = @"Control Panel\Mouse";
        private const uint SPI_GETMOUSE = 0x0003;
        private const uint SPI_SETMOUSE = 0x0004;
        private const uint SPIF_UPDATEINIFILE = 0x01;
        private const uint SPIF_SENDCHANGE = 0x02;

        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool SystemParametersInfo(uint action, uint param, int[] value, uint winIni);

        public static MouseState Read()
        {
            int[] buf = new int[3];
            string src = "SPI_GETMOUSE";
            bool ok;
            // An exception from the call, like a false return, sends reading to the registry.
            try { ok = SystemParametersInfo(SPI_GETMOUSE, 0, buf, 0); }
            catch { ok = false; }
            if (!ok)
            {
                src = "Registry";
                try
                {
                    // A missing key gives null here, which ReadInt turns into 0 for each value.
                    using (RegistryKey k = Registry.CurrentUser.OpenSubKey(KeyPath, false))
                    {
                        buf[0] = ReadInt(k, "MouseSpeed");
                        buf[1] = ReadInt(k, "MouseThreshold1");
                        buf[2] = ReadInt(k, "MouseThreshold2");
                    }
                }
                catch { src = "Unavailable"; }
            }
            return new MouseState { Speed = buf[0], Threshold1 = buf[1], Threshold2 = buf[2], Source = src };
        }

        public static MouseApplyResult ApplyOff()
        {
            MouseState before = Read();
            MouseApplyResult r = new MouseApplyResult { Before = before };
            try
            {
                using (RegistryKey k = Registry.CurrentUser.OpenSubKey(KeyPath, true))
                {
                    if (k == null) throw new InvalidOperationException("无法打开 HKCU\\Control Panel\\Mouse");
                    // Values are stored as strings, the same type Restore writes and ReadInt
                    // parses.
                    k.SetValue("MouseSpeed", "0", RegistryValueKind.String);
                    k.SetValue("MouseThreshold1", "0", RegistryValueKind.String);
                    k.SetValue("MouseThreshold2", "0", RegistryValueKind.String);
                }
                int[] v = new int[3];
                // UPDATEINIFILE persists the change, and SENDCHANGE broadcasts it so running
                // programs pick it up.
                bool ok = SystemParametersInfo(SPI_SETMOUSE, 0, v, SPIF_UPDATEINIFILE | SPIF_SENDCHANGE);
                MouseState after = Read();
                r.After = after;
                if (!ok)
                {
                    r.Error = "SPI_SETMOUSE 调用失败，注册表已写入但系统可能未刷新";
                    // 失败时恢复写入前的值
                    Restore(before);
                    // Success stays false, and After holds the state read before Restore ran.
                    return r;
                }
                r.Success = !after.Accelerated;
                if (!r.Success) r.Error = "写入后回读仍非 0/0/0";
                return r;
            }
            catch (Exception ex)
            {
                r.Error = ex.Message;
                // After is read again so the caller sees whatever the partial write left behind.
                r.After = Read();
                return r;
            }
        }

        private static void Restore(MouseState state)
        {
            // Every error is swallowed here; the caller's result already carries the SPI failure
            // message.
            try
            {
                using (RegistryKey k = Registry.CurrentUser.OpenSubKey(KeyPath, true))
                {
                    if (k == null) return;
                    k.SetValue("MouseSpeed", state.Speed.ToString(), RegistryValueKind.String);
                    k.SetValue("MouseThreshold1", state.Threshold1.ToString(), RegistryValueKind.String);
                    k.SetValue("MouseThreshold2", state.Threshold2.ToString(), RegistryValueKind.String);
                }
                int[] v = new int[] { state.Speed, state.Threshold1, state.Threshold2 };
                SystemParametersInfo(SPI_SETMOUSE, 0, v, SPIF_UPDATEINIFILE | SPIF_SENDCHANGE);
            }
            catch { }
        }

        private static int ReadInt(RegistryKey key, string name)
        {
            if (key == null) return 0;
            object v = key.GetValue(name);
            if (v == null) return 0;
            int i;
            // Values are converted to text before parsing, so a string "6" and a DWORD 6 both give
            // 6, while an absent or unparsable value gives 0.
            return int.TryParse(Convert.ToString(v), out i) ? i : 0;
        }
    }
}
