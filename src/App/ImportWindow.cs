/*
 * Lets the user choose a saved master copy, either a folder or a ZIP, and import one of the 730
 * candidates found in it. Scan passes the path to PackImporter.Normalize and lists every candidate
 * except one whose Path730 matches the active account's 730 on this machine. Import_Click hands
 * the selected candidate and the typed name to AppServices.ImportPack. The candidates from the
 * latest scan are cleaned up on rescan or on close, unless an import has succeeded.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Cfg730.Core.Config;
using Cfg730.Core.Import;
using Forms = System.Windows.Forms;

namespace Cfg730.App
{
    public partial class ImportWindow : Window
    {
        /// <summary>
        /// Candidates from the latest scan; CleanupUnused walks this list, so Scan clears it only
        /// after that call.
        /// </summary>
        private readonly List<ImportCandidate> _candidates = new List<ImportCandidate>();
        /// <summary>
        /// Set once an import succeeds. From then on CleanupUnused does nothing, so no candidate
        /// from that scan is cleaned up, including ones that were not chosen.
        /// </summary>
        private bool _imported;

        public ImportWindow()
        {
            InitializeComponent();
            // The default name is a fixed prefix plus the current time formatted MM-dd HH:mm; the
            // user can edit it before importing.
            NameBox.Text = "我的 730 · " + DateTime.Now.ToString("MM-dd HH:mm");
            Loaded += (s, e) =>
            {
                PathBox.Text = "";
                var env = Services.AppServices.Env;
                // A null Env is treated the same as a machine without a 730.
                StatusText.Text = env == null || !env.Has730
                    ? "本机还没有生成 730。请选择你之前保存的母本 ZIP 或文件夹。"
                    : "本机已生成 730，它只是覆盖目标。请选择你之前保存的母本 ZIP 或文件夹。";
            };
            // Runs on every close, including the Close after a successful import, where _imported
            // makes it a no-op.
            Closing += (s, e) => CleanupUnused();
        }

        private void Border_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ButtonState == MouseButtonState.Pressed) DragMove();
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        private void Folder_Click(object sender, RoutedEventArgs e)
        {
            using (var dialog = new Forms.FolderBrowserDialog
            {
                Description = "选择我的 730 文件夹（含 local\\cfg 的 convars/keys）",
                ShowNewFolderButton = false
            })
            {
                // Cancelling returns early, so the previous scan and its list stay as they were.
                if (dialog.ShowDialog() != Forms.DialogResult.OK) return;
                PathBox.Text = dialog.SelectedPath;
                Scan(dialog.SelectedPath);
            }
        }

        private void Zip_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new Microsoft.Win32.OpenFileDialog
            {
                Title = "选择我的 730 压缩包",
                Filter = "ZIP 压缩包|*.zip|所有文件|*.*",
                CheckFileExists = true
            };
            if (dialog.ShowDialog(this) != true) return;
            PathBox.Text = dialog.FileName;
            Scan(dialog.FileName);
        }

        private void PathBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Return) return;
            // Enter scans the trimmed typed path; marking the key handled keeps it from being
            // processed further.
            Scan(PathBox.Text.Trim());
            e.Handled = true;
        }

        private void Scan(string path)
        {
            // Old candidates must be cleaned up before the list that references them is cleared,
            // or they could no longer be reached.
            CleanupUnused();
            _candidates.Clear();
            CandidateList.Items.Clear();
            ImportButton.IsEnabled = false;

            var result = PackImporter.Normalize(path);
            // On failure the list stays empty and Import stays disabled.
            if (!result.Success)
            {
                StatusText.Text = "无法导入：" + result.Error;
                StatusText.Foreground = (System.Windows.Media.Brush)FindResource("Danger");
                return;
            }

            // Read once per scan; null means nothing can match, so no candidate is skipped.
            var activePath = CurrentTarget730();
            int skippedActive = 0;
            foreach (var candidate in result.Candidates)
            {
                // The target 730 of this machine is not a master copy; never offer it for import.
                if (IsSamePath(candidate.Path730, activePath))
                {
                    skippedActive++;
                    continue;
                }
                _candidates.Add(candidate);
                var item = new ListBoxItem
                {
                    Tag = candidate,
                    Style = (Style)FindResource("NavItem")
                };
                var panel = new StackPanel();
                panel.Children.Add(new TextBlock
                {
                    Text = string.IsNullOrWhiteSpace(candidate.Note) ? "730" : candidate.Note,
                    FontSize = 13,
                    FontWeight = FontWeights.SemiBold,
                    Foreground = (System.Windows.Media.Brush)FindResource("Ink")
                });
                panel.Children.Add(new TextBlock
                {
                    Text = candidate.Path730,
                    FontSize = 10,
                    FontFamily = new System.Windows.Media.FontFamily("Cascadia Mono, Consolas"),
                    Foreground = (System.Windows.Media.Brush)FindResource("Muted"),
                    Margin = new Thickness(0, 3, 0, 0),
                    TextTrimming = TextTrimming.CharacterEllipsis
                });
                item.Content = panel;
                CandidateList.Items.Add(item);
            }

            // The message tells apart a source whose only matches were this machine's target from
            // one with no 730 at all.
            if (_candidates.Count == 0)
            {
                ImportButton.IsEnabled = false;
                StatusText.Foreground = (System.Windows.Media.Brush)FindResource("Danger");
                StatusText.Text = skippedActive > 0
                    ? "这是本机 730 目标，不是母本。要创建母本，请回首页点「从本机 730 创建母本」，并确认只在自己的电脑上操作。"
                    : "没有找到可导入的 730。";
                return;
            }

            // Selecting the first item also raises SelectionChanged, which enables Import on its
            // own.
            CandidateList.SelectedIndex = 0;
            ImportButton.IsEnabled = true;
            StatusText.Foreground = (System.Windows.Media.Brush)FindResource("SuccessInk");
            // If Normalize returns three candidates and one is the active target, the status
            // reports 2 found and 1 skipped, plus the temp-folder note when the path ends in .zip.
            StatusText.Text = "找到 " + _candidates.Count + " 个可用 730。"
                + (skippedActive > 0 ? "已跳过 " + skippedActive + " 个本机目标。" : "")
                + (path.EndsWith(".zip", StringComparison.OrdinalIgnoreCase)
                    ? "解压在临时目录，导入后自动清理。"
                    : "");
        }

        private void CandidateList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            ImportButton.IsEnabled = CandidateList.SelectedItem != null;
        }

        private void Import_Click(object sender, RoutedEventArgs e)
        {
            // Tag holds the candidate attached in Scan; a missing selection or tag returns
            // silently.
            var item = CandidateList.SelectedItem as ListBoxItem;
            var candidate = item == null ? null : item.Tag as ImportCandidate;
            if (candidate == null) return;

            // Defensive: check again that the selection is not the active 730.
            if (IsSamePath(candidate.Path730, CurrentTarget730()))
            {
                MessageBox.Show(this,
                    "这是本机 730 目标，不是母本。\n\n" +
                    "母本应该是你之前保存好的 730；要创建母本，请回首页点「从本机 730 创建母本」，" +
                    "并确认只在自己的电脑上操作。",
                    "不能把本机目标当母本", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // The finally block restores the cursor even when ImportPack throws.
            Mouse.OverrideCursor = Cursors.Wait;
            try
            {
                var manifest = Services.AppServices.ImportPack(candidate, NameBox.Text.Trim());
                // Set before the message box and Close, so the Closing handler skips cleanup.
                _imported = true;
                MessageBox.Show(this,
                    "已导入《" + manifest.Name + "》，共 " + manifest.FileCount + " 个文件。\n\n" +
                    "回首页后它会作为我的 730；点「覆盖本机 730」写入当前机器。",
                    "导入完成", MessageBoxButton.OK, MessageBoxImage.Information);
                DialogResult = true;
                Close();
            }
            catch (Exception ex)
            {
                // On failure the window stays open with its list and selection, so the user can
                // retry; cleanup waits for a rescan or for close.
                MessageBox.Show(this, ex.Message, "导入失败", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            finally
            {
                Mouse.OverrideCursor = null;
            }
        }

        private void CleanupUnused()
        {
            if (_imported) return;
            foreach (var candidate in _candidates) candidate.Cleanup();
        }

        private static string CurrentTarget730()
        {
            var env = Services.AppServices.Env;
            // Null when there is no Env or no active account.
            return env == null || env.ActiveAccount == null ? null : env.ActiveAccount.Path730;
        }

        private static bool IsSamePath(string a, string b)
        {
            // Blank input never counts as a match.
            if (string.IsNullOrWhiteSpace(a) || string.IsNullOrWhiteSpace(b)) return false;
            try
            {
                // GetFullPath resolves relative parts, and trailing backslashes are trimmed with
                // case ignored, so "C:\Games\730\" equals "c:\games\730"; a path GetFullPath
                // rejects throws, which the catch turns into no match.
                return string.Equals(
                    Path.GetFullPath(a).TrimEnd('\\'),
                    Path.GetFullPath(b).TrimEnd('\\'),
                    StringComparison.OrdinalIgnoreCase);
            }
            catch { return false; }
        }
    }
}
