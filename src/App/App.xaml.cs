/*
 * Initialises logging, shows the main window, and can run a screenshot self-check from
 * command-line arguments. --page= selects a page through MainWindow.NavTo. --shot= starts a
 * one-shot timer that renders the window to a PNG file and then shuts the application down.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Cfg730.App.Services;

namespace Cfg730.App
{
    /// <summary>
    /// App.xaml 的交互逻辑
    /// </summary>
    public partial class App : Application
    {
        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            // Logging is set up before anything else, so the argument list and the later
            // navigation calls can be written to the log.
            AppLog.Init();
            AppLog.Info("参数 " + string.Join(" ", e.Args));

            MainWindow win = new MainWindow();
            win.Show();
            AppLog.Info("主窗口已显示");

            // 截图自检：--page=序号 切页，--shot=路径 → 渲染主窗口到 png 后退出。
            string page = e.Args.FirstOrDefault(a => a.StartsWith("--page=", StringComparison.OrdinalIgnoreCase));
            // A value that is not a number, such as --page=abc, fails TryParse and is skipped.
            // Only the first --page= argument is looked at.
            if (page != null && int.TryParse(page.Substring("--page=".Length), out int pageIndex))
                win.NavTo(pageIndex);

            string shotArg = e.Args.FirstOrDefault(a => a.StartsWith("--shot=", StringComparison.OrdinalIgnoreCase));
            if (shotArg == null) return;
            string path = shotArg.Substring("--shot=".Length).Trim('"');

            // The capture runs 900 ms later, on the UI thread, after the window has been shown and
            // any page switch requested. The timer stops on its first tick, so it fires only once.
            DispatcherTimer timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(900) };
            timer.Tick += (sender, args) =>
            {
                timer.Stop();
                // Shutdown is in the finally block, so a failed save still ends the app while the
                // exception still leaves the tick handler.
                try { SaveShot(win, path); }
                finally { Shutdown(); }
            };
            timer.Start();
        }

        private static void SaveShot(Window win, string path)
        {
            win.UpdateLayout();
            DpiScale dpi = VisualTreeHelper.GetDpi(win);
            // Device-independent size is converted to physical pixels. For example, a 1000x700
            // window at 150% scaling gives 1500x1050. Ceiling rounds fractional pixels up.
            int w = (int)Math.Ceiling(win.ActualWidth * dpi.DpiScaleX);
            int h = (int)Math.Ceiling(win.ActualHeight * dpi.DpiScaleY);
            if (w <= 0 || h <= 0) throw new InvalidOperationException("窗口尺寸为 0，无法截图");

            // The bitmap uses the monitor's DPI, so rendering fills the scaled pixel size worked
            // out above.
            RenderTargetBitmap rtb = new RenderTargetBitmap(w, h, dpi.PixelsPerInchX, dpi.PixelsPerInchY,
                PixelFormats.Pbgra32);
            rtb.Render(win);

            PngBitmapEncoder encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(rtb));
            string dir = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir)) Directory.CreateDirectory(dir);
            using (FileStream fs = File.Create(path))
                encoder.Save(fs);
        }
    }
}
