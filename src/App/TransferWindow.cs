/*
 * Exports the default pack to a ZIP chosen by the user and shows either a result panel or an error
 * panel. Full_Click runs BackupService.ExportPack on a worker thread while SetBusy disables the
 * buttons, and the finally block re-enables them. ShowResult and ShowError set _openPath and
 * _copyText, which the Open and Copy buttons then act on. _busy blocks a second export while one
 * is running.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using Microsoft.Win32;
using Cfg730.Core.Backup;
using Cfg730.App.Services;

namespace Cfg730.App
{
    public partial class TransferWindow : Window
    {
        /// <summary>
        /// True while an export runs; Full_Click returns at once while it is set.
        /// </summary>
        private bool _busy;
        /// <summary>
        /// Cached by RefreshState and used for button state; Full_Click fetches the pack again
        /// rather than relying on this copy.
        /// </summary>
        private Cfg730.Core.Config.PackManifest _pack;
        private string _openPath;
        private string _copyText;

        public TransferWindow()
        {
            InitializeComponent();
            Loaded += (s, e) => RefreshState();
        }

        private void Border_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ButtonState == MouseButtonState.Pressed)
                DragMove();
        }

        private void RefreshState()
        {
            // Called only on Loaded, so the hint and buttons reflect the pack as it was when the
            // window opened.
            _pack = AppServices.DefaultPack();
            var hasPack = _pack != null;
            FullButton.IsEnabled = !_busy && hasPack;
            DoneButton.IsEnabled = !_busy;
            FullHint.Text = hasPack
                ? "参数、键位、画面设置共 " + _pack.FileCount + " 个文件；不含平台配置、缓存和机器参数。"
                : "还没有我的 730。先回首页导入母本，再导出携带包。";
        }

        private void SetBusy(bool busy, string message)
        {
            _busy = busy;
            // Uses the cached _pack, so Export is re-enabled only if a pack existed at load.
            FullButton.IsEnabled = !busy && _pack != null;
            DoneButton.IsEnabled = !busy;
            StatusText.Foreground = (System.Windows.Media.Brush)FindResource(busy ? "Sub" : "Muted");
            StatusText.Text = message;
        }

        /// <summary>
        /// async void as an event handler; each exception inside the try is caught, logged and
        /// shown rather than escaping.
        /// </summary>
        private async void Full_Click(object sender, RoutedEventArgs e)
        {
            if (_busy) return;
            var pack = AppServices.DefaultPack();
            if (pack == null)
            {
                MessageBox.Show(this, "还没有我的 730。先导入一份母本，再导出。", "CFG730",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            var dialog = new SaveFileDialog
            {
                Title = "导出我的 730",
                Filter = "ZIP 压缩包|*.zip|所有文件|*.*",
                FileName = "CFG730-my730-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".zip",
                DefaultExt = ".zip",
                AddExtension = true
            };
            if (dialog.ShowDialog(this) != true) return;

            SetBusy(true, "正在导出我的 730…");
            Mouse.OverrideCursor = Cursors.Wait;
            try
            {
                // ExportPack runs off the UI thread; the code after await touches controls again,
                // which needs a return to the dispatcher thread.
                var result = await Task.Run(() => BackupService.ExportPack(pack, dialog.FileName));
                ShowResult("我的 730 已导出", result.ZipPath,
                    result.FileCount + " 个文件 · "
                    + FormatBytes(result.ZipBytes)
                    + "\nSHA256 " + result.Sha256);
                // Written after ShowResult so that the finally block carries this text into
                // SetBusy.
                StatusText.Text = "已导出；到网吧导入后覆盖本机 730。";
            }
            catch (Exception ex)
            {
                AppLog.Error("导出我的 730 失败", ex);
                ShowError("导出失败", ex.Message);
                StatusText.Text = "导出失败。";
            }
            finally
            {
                Mouse.OverrideCursor = null;
                // Passes the current status text back in, so clearing the busy state keeps the
                // success or failure message.
                SetBusy(false, StatusText.Text);
            }
        }

        private void ShowResult(string title, string localPath, string meta)
        {
            // For an export, both Open and Copy act on the ZIP path.
            _openPath = localPath;
            _copyText = localPath;

            ResultPanel.Visibility = Visibility.Visible;
            ResultTitle.Text = title;
            ResultTitle.Foreground = (System.Windows.Media.Brush)FindResource("SuccessInk");
            ResultPath.Text = localPath ?? "";
            ResultMeta.Text = meta ?? "";
            ResultOpenButton.Content = "打开文件位置";
            // Open is enabled only if the ZIP exists on disk.
            ResultOpenButton.IsEnabled = localPath != null && File.Exists(localPath);
            ResultCopyButton.Content = "复制路径";
            ResultCopyButton.IsEnabled = !string.IsNullOrWhiteSpace(localPath);
        }

        private void ShowError(string title, string error)
        {
            // On error, Open and Copy point at the log file instead of the export.
            _openPath = AppLog.CurrentFile;
            _copyText = AppLog.CurrentFile;

            ResultPanel.Visibility = Visibility.Visible;
            ResultTitle.Text = title;
            ResultTitle.Foreground = (System.Windows.Media.Brush)FindResource("Danger");
            ResultPath.Text = error ?? "未知错误";
            ResultMeta.Text = "详细日志：" + AppLog.CurrentFile;
            ResultOpenButton.Content = "打开日志位置";
            ResultOpenButton.IsEnabled = File.Exists(AppLog.CurrentFile);
            ResultCopyButton.Content = "复制日志路径";
            ResultCopyButton.IsEnabled = true;
        }

        private void Open_Click(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrWhiteSpace(_openPath)) return;
            try
            {
                // A file opens Explorer with it selected, a directory opens it directly, and any
                // other path does nothing.
                if (File.Exists(_openPath))
                    System.Diagnostics.Process.Start("explorer.exe", "/select,\"" + _openPath + "\"");
                else if (Directory.Exists(_openPath))
                    System.Diagnostics.Process.Start("explorer.exe", _openPath);
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, ex.Message, "CFG730", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        private void Copy_Click(object sender, RoutedEventArgs e)
        {
            // A failed copy shows the reason and suggests selecting the path text by hand.
            if (ClipboardService.TryCopy(_copyText, out var copyError))
                StatusText.Text = "已复制路径。";
            else
                MessageBox.Show(this, "复制失败：" + copyError
                    + "\n可以手动选中路径文本。", "CFG730",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
        }

        private void Done_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
            Close();
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        private static string FormatBytes(long bytes)
        {
            // 1536 bytes gives "1.5 KB", 3145728 gives "3.0 MB", and 1023 stays "1023 B".
            if (bytes >= 1024 * 1024) return (bytes / 1024.0 / 1024.0).ToString("0.0") + " MB";
            if (bytes >= 1024) return (bytes / 1024.0).ToString("0.0") + " KB";
            return bytes + " B";
        }
    }
}
