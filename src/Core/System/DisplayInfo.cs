/*
 * Queries Windows for the video modes of the current display device through EnumDisplaySettings
 * with a null device name. Current reads the active mode. Modes walks mode indexes until the call
 * fails and keeps unique width, height and refresh triples, which Supports and MaxRefresh then
 * filter. Each of those calls enumerates again, so results reflect the driver's list at call time.
 */
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

namespace Cfg730.Core.System
{
    public sealed class DisplayMode
    {
        public int Width { get; set; }
        public int Height { get; set; }
        public int Refresh { get; set; }
    }

    /// <summary>读取当前显示器作用域的视频模式列表。</summary>
    public static class DisplayInfo
    {
        /// <summary>
        /// Passing -1 as the mode index asks for the mode in use instead of an entry from the list.
        /// </summary>
        private const int ENUM_CURRENT_SETTINGS = -1;

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        private struct DEVMODE
        {
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string dmDeviceName;
            public short dmSpecVersion;
            public short dmDriverVersion;
            public short dmSize;
            public short dmDriverExtra;
            public int dmFields;
            public int dmPositionX;
            public int dmPositionY;
            public int dmDisplayOrientation;
            public int dmDisplayFixedOutput;
            public short dmColor;
            public short dmDuplex;
            public short dmYResolution;
            public short dmTTOption;
            public short dmCollate;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string dmFormName;
            public short dmLogPixels;
            public int dmBitsPerPel;
            public int dmPelsWidth;
            public int dmPelsHeight;
            public int dmDisplayFlags;
            public int dmDisplayFrequency;
            public int dmICMMethod;
            public int dmICMIntent;
            public int dmMediaType;
            public int dmDitherType;
            public int dmReserved1;
            public int dmReserved2;
            public int dmPanningWidth;
            public int dmPanningHeight;
        }

        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        private static extern bool EnumDisplaySettings(string deviceName, int modeNum, ref DEVMODE devMode);

        public static DisplayMode Current()
        {
            // dmSize must carry the struct's marshaled size so the API knows which layout it is
            // filling.
            DEVMODE dm = new DEVMODE { dmSize = (short)Marshal.SizeOf(typeof(DEVMODE)) };
            if (!EnumDisplaySettings(null, ENUM_CURRENT_SETTINGS, ref dm)) return null;
            return new DisplayMode { Width = dm.dmPelsWidth, Height = dm.dmPelsHeight, Refresh = dm.dmDisplayFrequency };
        }

        public static List<DisplayMode> Modes()
        {
            List<DisplayMode> list = new List<DisplayMode>();
            // The loop stops at the first index the API rejects, and 512 caps the number of
            // queries.
            for (int i = 0; i < 512; i++)
            {
                DEVMODE dm = new DEVMODE { dmSize = (short)Marshal.SizeOf(typeof(DEVMODE)) };
                if (!EnumDisplaySettings(null, i, ref dm)) break;
                DisplayMode m = new DisplayMode { Width = dm.dmPelsWidth, Height = dm.dmPelsHeight, Refresh = dm.dmDisplayFrequency };
                if (m.Width <= 0 || m.Height <= 0) continue;
                // Modes that differ only in other fields, such as color depth, collapse to one
                // entry; e.g. 1920x1080 at 60 Hz reported for both 32 and 16 bits is kept once.
                if (!list.Any(x => x.Width == m.Width && x.Height == m.Height && x.Refresh == m.Refresh)) list.Add(m);
            }
            return list;
        }

        public static bool Supports(int width, int height)
        {
            return Modes().Any(m => m.Width == width && m.Height == height);
        }

        public static int MaxRefresh(int width, int height)
        {
            List<DisplayMode> same = Modes().Where(m => m.Width == width && m.Height == height).ToList();
            // Returns 0 when the size is not listed; e.g. 1920x1080 listed at 60 and 144 gives
            // 144.
            return same.Count == 0 ? 0 : same.Max(m => m.Refresh);
        }
    }
}
