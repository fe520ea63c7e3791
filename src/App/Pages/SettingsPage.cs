/*
 * A WPF settings page that shows where Steam, the 730 folder, the pack data and the log are, and
 * lets the user override the Steam root, export a diagnostics ZIP, open those folders, and switch
 * two per-user system tweaks: pointer acceleration and a fullscreen-optimization flag on cs2.exe.
 * RefreshUi redraws every label and button from the shared static state in AppServices and
 * SettingsStore, plus fresh system reads. It runs on Loaded and again after each action that
 * changes that state. Handlers that change the Steam root save settings first, then call
 * AppServices.RefreshEnvironment, and only then RefreshUi, so the page shows the newly discovered
 * snapshot.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms;
using Cfg730.App.Services;
using Cfg730.Core.Settings;
using MessageBox = System.Windows.MessageBox;

namespace Cfg730.App.Pages
{
    public partial class SettingsPage : Page
    {
        /// <summary>
        /// Filling the page on Loaded rather than in the constructor means it is re-read every time
        /// WPF loads the page, including when the user navigates back to it.
        /// </summary>
        public SettingsPage() { InitializeComponent(); Loaded += (s, e) => RefreshUi(); }

        void RefreshUi()
        {
            var env = AppServices.Env;
            var settings = SettingsStore.Current;
            LogPathText.Text = AppLog.CurrentFile + "（目录 " + AppLog.Root + "）";
            // The detected root wins. With no root detected, a stored override means discovery
            // failed for that path, so the override is shown as an invalid manual path. With no
            // override, the page shows "not found".
            SteamPathText.Text = env != null && !string.IsNullOrEmpty(env.SteamRoot) ? env.SteamRoot
                : (string.IsNullOrWhiteSpace(settings.SteamRootOverride) ? "未找到" : "手动路径无效：" + settings.SteamRootOverride);
            // The label follows the two modes of SteamOverride_Click: with an override stored, a
            // click clears it; without one, a click opens the folder picker.
            SteamOverrideButton.Content = string.IsNullOrWhiteSpace(settings.SteamRootOverride) ? "手动指定" : "恢复自动";
            ConfigPathText.Text = env != null && !string.IsNullOrEmpty(env.Path730) ? env.Path730 : "未生成";
            DataPathText.Text = AppServices.Packs.Root;
            // The account line needs a successful discovery and an active account. PersonaName is
            // preferred, with DisplayName as the fallback.
            if (env != null && env.Found && env.ActiveAccount != null)
            {
                var acc = env.ActiveAccount;
                AccountText.Text = (string.IsNullOrWhiteSpace(acc.PersonaName) ? acc.DisplayName : acc.PersonaName) + " · " + acc.AccountId + " · 共 " + env.Accounts.Count + " 个账号 · " + (acc.Has730 ? "730 已生成" : "730 未生成");
            }
            else AccountText.Text = "未识别到 Steam 账号";

            // Mouse settings are read from the system on each refresh rather than cached, so the
            // button reflects what ApplyOff actually left behind. The button stays enabled only
            // while acceleration is on.
            var mouse = Cfg730.Core.System.MouseAccel.Read();
            MouseStateText.Text = "当前 " + mouse.Speed + "/" + mouse.Threshold1 + "/" + mouse.Threshold2 + (mouse.Accelerated ? " · 开启" : " · 已关闭") + "（" + mouse.Source + "）";
            MouseFixButton.IsEnabled = mouse.Accelerated;
            MouseFixButton.Content = mouse.Accelerated ? "关闭并验证" : "已关闭";

            var cs2 = AppServices.FindCs2Exe();
            // FindCs2Exe returns null when there is no environment, no CS2 root or no candidate
            // file, so the fullscreen toggle is disabled in all three cases.
            if (string.IsNullOrWhiteSpace(cs2))
            {
                FullscreenStateText.Text = "未找到 cs2.exe：需要先安装 CS2 并至少启动过一次";
                FullscreenButton.IsEnabled = false;
                FullscreenButton.Content = "不可用";
            }
            else
            {
                var applied = Cfg730.Core.System.FullscreenOptimization.IsApplied(cs2);
                FullscreenStateText.Text = (applied ? "已写入标记" : "未写入标记") + " · " + cs2;
                FullscreenButton.IsEnabled = true;
                FullscreenButton.Content = applied ? "移除标记" : "写入标记";
            }
        }

        /// <summary>
        /// Works in two modes, decided by whether an override is stored: clear it and return to
        /// auto-detection, or pick and validate a new folder.
        /// </summary>
        void SteamOverride_Click(object sender, RoutedEventArgs e)
        {
            var settings = SettingsStore.Current;
            if (!string.IsNullOrWhiteSpace(settings.SteamRootOverride))
            {
                settings.SteamRootOverride = null;
                // A failed save shows a warning and returns before rediscovery, so Env and the
                // labels stay as they were.
                try { SettingsStore.Save(settings); }
                catch (Exception ex) { MessageBox.Show(Window.GetWindow(this), "保存设置失败：" + ex.Message, "CFG730", MessageBoxButton.OK, MessageBoxImage.Warning); return; }
                AppServices.RefreshEnvironment();
                RefreshUi();
                MessageBox.Show(Window.GetWindow(this), "已恢复自动检测 Steam。", "CFG730", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            using (var dialog = new FolderBrowserDialog
            {
                Description = "选择 Steam 安装目录（必须包含 steam.exe 和 steamapps）",
                ShowNewFolderButton = false
            })
            {
                if (dialog.ShowDialog() != DialogResult.OK) return;
                var selected = dialog.SelectedPath.TrimEnd(Path.DirectorySeparatorChar);
                // The chosen folder is checked by running discovery against it, with no preferred
                // account, before anything is saved. Only a snapshot with Found set is stored as
                // the override.
                var snapshot = Cfg730.Core.Env.SteamLocator.Discover(selected, null);
                if (!snapshot.Found)
                {
                    // Falls back to a generic requirement message when discovery gives no Error.
                    // It also points users who picked a 730 folder to the import feature instead.
                    MessageBox.Show(Window.GetWindow(this), "这个目录不能作为 Steam 根目录：\n" + (snapshot.Error ?? "需要 steam.exe 和 steamapps") + "\n\n如果你选的是 730 文件夹，请改用「我的配置 → 导入 730」。",
                        "路径无效", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
                settings.SteamRootOverride = selected;
                try { SettingsStore.Save(settings); }
                catch (Exception ex) { MessageBox.Show(Window.GetWindow(this), "保存设置失败：" + ex.Message, "CFG730", MessageBoxButton.OK, MessageBoxImage.Warning); return; }
                AppServices.RefreshEnvironment();
                RefreshUi();
                MessageBox.Show(Window.GetWindow(this), "已使用手动 Steam 目录：\n" + selected, "CFG730", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        void Diagnostics_Click(object sender, RoutedEventArgs e)
        {
            // The wait cursor covers the blocking export. The finally block resets it on both
            // success and failure.
            System.Windows.Input.Mouse.OverrideCursor = System.Windows.Input.Cursors.Wait;
            try
            {
                var zip = BackupService.ExportDiagnostics();
                MessageBox.Show(Window.GetWindow(this), "诊断包已导出。\n\n" + zip + "\n\n直接把这个 ZIP 发回来即可。", "诊断包",
                    MessageBoxButton.OK, MessageBoxImage.Information);
                // Opens Explorer with the ZIP selected. A failure to launch Explorer is swallowed
                // because the export already succeeded and its path has been shown.
                try { System.Diagnostics.Process.Start("explorer.exe", "/select,\"" + zip + "\""); }
                catch { }
            }
            catch (Exception ex)
            {
                AppLog.Error("导出诊断包失败", ex);
                MessageBox.Show(Window.GetWindow(this), ex.Message, "CFG730", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                System.Windows.Input.Mouse.OverrideCursor = null;
            }
        }

        void OpenLogs_Click(object sender, RoutedEventArgs e)
        {
            // The log directory is created first, so Explorer has a folder to open even before any
            // log exists.
            try { Directory.CreateDirectory(AppLog.Root); System.Diagnostics.Process.Start("explorer.exe", AppLog.Root); }
            catch (Exception ex) { MessageBox.Show(Window.GetWindow(this), ex.Message, "CFG730", MessageBoxButton.OK, MessageBoxImage.Warning); }
        }

        void Fullscreen_Click(object sender, RoutedEventArgs e)
        {
            var cs2 = AppServices.FindCs2Exe();
            if (string.IsNullOrWhiteSpace(cs2))
            {
                MessageBox.Show(Window.GetWindow(this), "没找到 cs2.exe，无法写全屏优化标记。", "CFG730", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            // The direction is decided from the flag's state read just now, not from the button
            // label, so a state changed outside the page is still toggled correctly.
            var currentlyApplied = Cfg730.Core.System.FullscreenOptimization.IsApplied(cs2);
            var apply = !currentlyApplied;
            var confirm = MessageBox.Show(Window.GetWindow(this),
                (apply ? "给 cs2.exe 写入“禁用全屏优化”标记？" : "移除 cs2.exe 的全屏优化标记？") +
                "\n\n只改 HKCU\\...\\AppCompatFlags\\Layers，可随时撤销，不影响其他程序。\n目标：" + cs2,
                apply ? "写入全屏优化标记" : "移除全屏优化标记", MessageBoxButton.OKCancel, MessageBoxImage.Question);
            if (confirm != MessageBoxResult.OK) return;
            var state = Cfg730.Core.System.FullscreenOptimization.Apply(cs2, apply);
            // The UI is refreshed before the result box, so the labels already show the re-read
            // state whatever the outcome.
            RefreshUi();
            if (state.Applied)
                MessageBox.Show(Window.GetWindow(this), apply ? "已写入并回读验证。" : "已移除并回读验证。", "已完成", MessageBoxButton.OK, MessageBoxImage.Information);
            else
                MessageBox.Show(Window.GetWindow(this), "操作未生效：" + (state.Error ?? "回读不一致"), "失败", MessageBoxButton.OK, MessageBoxImage.Error);
        }

        void Refresh_Click(object sender, RoutedEventArgs e)
        {
            AppServices.RefreshEnvironment();
            RefreshUi();
        }

        /// <summary>
        /// The null-conditional turns a missing environment into a null path, which OpenPath
        /// reports as not found.
        /// </summary>
        void OpenSteam_Click(object sender, RoutedEventArgs e) => OpenPath(AppServices.Env?.SteamRoot, "Steam 目录");
        void OpenConfig_Click(object sender, RoutedEventArgs e) => OpenPath(AppServices.Env?.Path730, "730 目录");
        void OpenData_Click(object sender, RoutedEventArgs e)
        {
            // Unlike OpenPath, the data root is created on demand instead of being required to
            // exist. A creation failure stops here with a warning.
            try { Directory.CreateDirectory(AppServices.Packs.Root); }
            catch (Exception ex) { MessageBox.Show(Window.GetWindow(this), ex.Message, "CFG730", MessageBoxButton.OK, MessageBoxImage.Warning); return; }
            System.Diagnostics.Process.Start("explorer.exe", AppServices.Packs.Root);
        }
        /// <summary>
        /// Rejects a blank path or a directory that does not exist with a warning that names the
        /// label, and otherwise opens it in Explorer.
        /// </summary>
        void OpenPath(string path, string label)
        {
            if (string.IsNullOrWhiteSpace(path) || !Directory.Exists(path))
            {
                MessageBox.Show(Window.GetWindow(this), "没有找到" + label + "。", "CFG730", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            System.Diagnostics.Process.Start("explorer.exe", path);
        }

        /// <summary>关闭指针精确度。不需要管理员身份：只改当前用户的鼠标设置。</summary>
        void MouseFix_Click(object sender, RoutedEventArgs e)
        {
            var confirm = MessageBox.Show(Window.GetWindow(this),
                "把 Windows 指针精确度的三个值写成 0，并调用 SPI_SETMOUSE 让系统立即生效？\n\n只改当前用户的 HKCU\\Control Panel\\Mouse，不需要管理员。\n注意：这不会改变 CS2 的 Raw Input 手感。",
                "关闭指针精确度", MessageBoxButton.OKCancel, MessageBoxImage.Question);
            if (confirm != MessageBoxResult.OK) return;
            // ApplyOff returns the settings read before the change in Before, which the success
            // message uses to say whether acceleration had been on.
            var result = Cfg730.Core.System.MouseAccel.ApplyOff();
            RefreshUi();
            if (result.Success)
                MessageBox.Show(Window.GetWindow(this), "已关闭并回读验证：0/0/0。\n\n" +
                    (result.Before.Accelerated ? "修改前为开启状态。" : "修改前已是关闭状态。"),
                    "已完成", MessageBoxButton.OK, MessageBoxImage.Information);
            else
                MessageBox.Show(Window.GetWindow(this), "未能确认关闭：" + (result.Error ?? "未知错误"), "失败", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }
}
