/*
 * Main window with a custom title bar (minimise, maximise and close buttons), a navigation list
 * that loads pages into ContentFrame, and an environment status pill. The pill is refreshed once
 * during construction and again each time AppServices raises EnvironmentChanged. List indexes 0 to
 * 2 create a new page object on every selection, and the settings page is reached through its own
 * button, which clears the list selection. Once the native handle exists, DWM is asked for a dark
 * title bar and rounded corners, and any failure is ignored.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using Cfg730.App.Pages;
using Cfg730.App.Services;

namespace Cfg730.App
{
    /// <summary>
    /// 主窗口：自绘标题栏 + 左侧导航 + 右侧页面框架。
    /// </summary>
    public partial class MainWindow : Window
    {
        #region Win32 interop (DWM title bar)

        /// <summary>
        /// The return code is not checked; any exception from this call is caught in
        /// TryApplyDarkWindowChrome.
        /// </summary>
        [DllImport("dwmapi.dll")]
        private static extern int DwmSetWindowAttribute(IntPtr hwnd, int attr, ref int value, int size);

        #endregion

        #region Construction

        public MainWindow()
        {
            InitializeComponent();

            // The event is static, so it keeps a reference to this window. Removing the handler on
            // Closed stops the event from keeping a closed window alive.
            AppServices.EnvironmentChanged += UpdateEnvPill;
            Closed += (s, e) => AppServices.EnvironmentChanged -= UpdateEnvPill;

            // 默认页：首页
            NavList.SelectedIndex = 0;

            // Called directly so the pill shows the current snapshot before any change event has
            // fired.
            UpdateEnvPill();
        }

        #endregion

        #region Environment pill

        public void UpdateEnvPill()
        {
            Cfg730.Core.Env.EnvironmentSnapshot env = AppServices.Env;
            // Branches are tested in order: 730 present and CS2 not running means ready; 730
            // present with CS2 running; Steam found but no 730; anything else, including a null
            // snapshot, means Steam not found. Only the first branch uses the success brushes, and
            // FindResource throws if a brush key is missing.
            if (env != null && env.Has730 && !env.Cs2Running)
            {
                EnvPill.Background = (Brush)FindResource("SuccessSoft");
                EnvDot.Fill = (Brush)FindResource("Success");
                EnvText.Foreground = (Brush)FindResource("SuccessInk");
                EnvText.Text = "730 就绪";
            }
            else if (env != null && env.Has730 && env.Cs2Running)
            {
                EnvPill.Background = (Brush)FindResource("DangerSoft");
                EnvDot.Fill = (Brush)FindResource("Danger");
                EnvText.Foreground = (Brush)FindResource("Danger");
                EnvText.Text = "CS2 运行中";
            }
            else if (env != null && env.Found)
            {
                EnvPill.Background = (Brush)FindResource("DangerSoft");
                EnvDot.Fill = (Brush)FindResource("Danger");
                EnvText.Foreground = (Brush)FindResource("Danger");
                EnvText.Text = "未生成 730";
            }
            else
            {
                EnvPill.Background = (Brush)FindResource("DangerSoft");
                EnvDot.Fill = (Brush)FindResource("Danger");
                EnvText.Foreground = (Brush)FindResource("Danger");
                EnvText.Text = "未找到 Steam";
            }
        }

        #endregion

        #region Navigation

        /// <summary>截图/自检用：直接切到指定页，3 及以上走设置页按钮路径。</summary>
        public void NavTo(int index)
        {
            AppLog.Info("导航到页面 " + index);
            // Every index of 3 or more opens settings through the button handler, so the list
            // selection is cleared in the same way.
            if (index >= 3) { SettingsButton_Click(null, null); return; }
            NavList.SelectedIndex = index;
        }

        private void NavList_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            // ContentFrame （x:Name 字段）可能尚未赋值，必须先判空。
            if (ContentFrame == null) return;

            // Index -1, which is set when settings is shown, matches no case, so the settings page
            // stays in the frame.
            switch (NavList.SelectedIndex)
            {
                case 0: ContentFrame.Navigate(new HomePage()); break;
                case 1: ContentFrame.Navigate(new ParamsPage()); break;
                case 2: ContentFrame.Navigate(new ProsPage()); break;
            }
        }

        private void SettingsButton_Click(object sender, RoutedEventArgs e)
        {
            ContentFrame.Navigate(new SettingsPage());
            // The selection is cleared after navigating. The SelectionChanged event this raises
            // reaches the switch with -1, which does nothing, and choosing the home item later
            // counts as a real change again.
            NavList.SelectedIndex = -1;
        }

        #endregion

        #region Window chrome

        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);
            // This is the earliest point at which WindowInteropHelper returns a real handle.
            // Called from the constructor, the handle would be IntPtr.Zero and the method would
            // return early.
            TryApplyDarkWindowChrome();
        }

        private void MinButton_Click(object sender, RoutedEventArgs e)
        {
            WindowState = WindowState.Minimized;
        }

        private void MaxButton_Click(object sender, RoutedEventArgs e)
        {
            WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
            // The glyph is chosen after the state has flipped, so it matches the new state.
            MaxGlyph.Data = WindowState == WindowState.Maximized
                ? Geometry.Parse("M2.5,0.5 L9.5,0.5 L9.5,7.5 M0.5,2.5 L7.5,2.5 L7.5,9.5 L0.5,9.5 Z")
                : Geometry.Parse("M0.5,0.5 L9.5,0.5 L9.5,9.5 L0.5,9.5 Z");
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void TryApplyDarkWindowChrome()
        {
            try
            {
                IntPtr hwnd = new WindowInteropHelper(this).Handle;
                // There is no handle before the window source is created, so nothing can be sent
                // to DWM yet.
                if (hwnd == IntPtr.Zero) return;

                int darkMode = 1;
                // Both attribute values are 4-byte ints, which is why size is passed as 4.
                DwmSetWindowAttribute(hwnd, 20, ref darkMode, 4); // DWMWA_USE_IMMERSIVE_DARK_MODE

                // Win11：窗口圆角
                int cornerPreference = 2;
                DwmSetWindowAttribute(hwnd, 33, ref cornerPreference, 4); // DWMWA_WINDOW_CORNER_PREFERENCE = DWMWCP_ROUND
            }
            catch
            {
                // 窗口标题栏染色不是核心功能，异常直接忽略就行。
            }
        }

        #endregion
    }
}
