/*
 * Home page for a WPF app that saves this machine's 730 files as a read-only source pack ("my
 * 730") and later copies that pack over the 730 of another machine. RefreshUi reads shared
 * AppServices state (environment scan, default pack, deployment history) and derives every label,
 * status dot and button state from it, and each click handler calls it again after acting. Deploy
 * runs a preflight report, blocks on failures, asks for confirmation and then calls
 * Deployments.Deploy. Undo restores the checkpoint of the last recorded deployment. The create and
 * deploy handlers rescan the environment and re-check it rather than relying on button state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Cfg730.App.Services;
using Cfg730.Core.Config;
using Cfg730.Core.Deploy;
using Cfg730.Core.Env;
using Microsoft.Win32;

namespace Cfg730.App.Pages
{
    public partial class HomePage : Page
    {
        /// <summary>
        /// Reassigned from AppServices.DefaultPack on every RefreshUi; null means no source pack
        /// exists yet, which turns the deploy button into an import action.
        /// </summary>
        private PackManifest _pack;
        /// <summary>
        /// First entry of History(5), shown as the last deployment; UndoButton_Click restores by
        /// its Id, and null disables undo.
        /// </summary>
        private DeployRecord _last;
        /// <summary>
        /// Preflight report from the latest deploy attempt; cleared when a new pack is imported,
        /// because it described the previous pack.
        /// </summary>
        private PreflightReport _report;

        public HomePage()
        {
            InitializeComponent();
            // Refreshing on Loaded instead of in the constructor rebuilds the status each time the
            // page enters the visual tree.
            Loaded += (s, e) => RefreshUi();
        }

        /// <summary>
        /// Status block checks in priority order: no Steam, no local 730, no pack, CS2 running,
        /// ready. Example: pack present, 730 present, cs2 running gives the "exit CS2" title with a
        /// Danger dot, deploy disabled and create disabled.
        /// </summary>
        private void RefreshUi()
        {
            var env = AppServices.Env;
            // A null environment counts as not running and as having no 730, so later branches
            // never dereference it.
            var running = env != null && env.Cs2Running;
            var has730 = env != null && env.Found && env.Has730;
            _pack = AppServices.DefaultPack();
            var hasPack = _pack != null;
            if (env == null || !env.Found)
            {
                StatusTitle.Text = "未找到 Steam";
                StatusLine.Text = env != null ? (env.Error ?? "请确认 Steam 已安装") : "检测失败";
                StatusFiles.Text = "";
                StatusDot.Fill = Brush("Danger");
            }
            else if (!has730)
            {
                // With a pack but no local 730, launching CS2 is the next step; without a pack,
                // importing comes first.
                StatusTitle.Text = hasPack ? "先启动一次 CS2" : "先导入我的 730";
                StatusLine.Text = "本机 730 尚未生成 · 先启动一次 CS2，让目标机完成初始化";
                StatusFiles.Text = "";
                StatusDot.Fill = Brush("Danger");
            }
            else if (!hasPack)
            {
                StatusTitle.Text = "先导入我的 730";
                StatusLine.Text = "本机 730 已生成，是覆盖目标" + (running ? " · CS2 运行中，导入母本不受影响，覆盖前要先退出" : "");
                StatusFiles.Text = env.FileCount730 + " 个核心文件";
                StatusDot.Fill = Brush("Accent");
            }
            else if (running)
            {
                StatusTitle.Text = "先退出 CS2";
                StatusLine.Text = "检测到 cs2.exe 正在运行，覆盖会被硬阻断";
                StatusFiles.Text = env.FileCount730 + " 个核心文件";
                StatusDot.Fill = Brush("Danger");
            }
            else
            {
                StatusTitle.Text = "可以覆盖本机 730";
                StatusLine.Text = "Steam · " + (env.ActiveAccount != null ? env.ActiveAccount.DisplayName : "未知账号") + " · 730 已生成 · 平台 " + AppServices.Platform.ShortName;
                StatusFiles.Text = env.FileCount730 + " 个核心文件";
                StatusDot.Fill = Brush("Success");
            }

            // The button uses a different order from the status block: a missing pack is checked
            // first, so the button stays enabled as "import" even when Steam or 730 is missing.
            if (!hasPack)
            {
                DeployButton.Content = "导入我的 730";
                DeployButton.IsEnabled = true;
                DeployButton.ToolTip = "先选择你之前保存的 730 母本；网吧空白 730 不要当母本";
            }
            else if (!has730)
            {
                DeployButton.Content = "先启动一次 CS2";
                DeployButton.IsEnabled = false;
                DeployButton.ToolTip = "本机 730 还没生成，先启动一次 CS2";
            }
            else if (running)
            {
                DeployButton.Content = "先退出 CS2";
                DeployButton.IsEnabled = false;
                DeployButton.ToolTip = "CS2 运行中，覆盖会被硬阻断";
            }
            else
            {
                DeployButton.Content = "覆盖本机 730";
                DeployButton.IsEnabled = true;
                DeployButton.ToolTip = "用我的 730 母本覆盖当前机器的 730";
            }

            TransferButton.Content = "导出我的 730";
            TransferButton.IsEnabled = hasPack;
            TransferButton.Visibility = hasPack ? Visibility.Visible : Visibility.Collapsed;
            // Mirrors the two checks CreateSourceButton_Click repeats after rescanning.
            CreateSourceButton.IsEnabled = has730 && !running;

            if (!hasPack)
            {
                PackName.Text = "还没有我的 730";
                PackParams.Text = "先导入你之前保存的 730 母本；不要把网吧刚生成的空白 730 当母本";
                PackMeta.Text = "母本只读；覆盖前会备份本机 730 的 5 个文件";
            }
            else
            {
                PackName.Text = DisplaySourceName(_pack.Name);
                PackParams.Text = AppServices.ParamLine(_pack.Params);
                PackMeta.Text = AppServices.PackMeta(_pack);
            }

            var history = AppServices.Deployments.History(5);
            // Only the first record is used; the other four are not shown.
            _last = history.Count > 0 ? history[0] : null;
            if (_last == null)
            {
                LastDeployLine.Text = "还没有覆盖记录";
                LastDot.Fill = Brush("Muted");
                UndoButton.IsEnabled = false;
            }
            else
            {
                var when = FormatTime(_last.CompletedAt);
                if (_last.Success)
                {
                    // A successful deployment whose RestoredAt is set is marked as restored, which
                    // also disables undo below.
                    LastDeployLine.Text = "上次覆盖 " + when + " · 成功 · " + _last.Files.Count + " 个文件" + (string.IsNullOrEmpty(_last.RestoredAt) ? "" : " · 已还原");
                    LastDot.Fill = Brush("Success");
                }
                else
                {
                    LastDeployLine.Text = "上次覆盖 " + when + " · 失败" + (_last.RolledBack ? " · 已回滚" : "");
                    LastDot.Fill = Brush("Danger");
                }
                // Undo needs a successful, not yet restored deployment, a local 730 to write into,
                // and CS2 stopped.
                UndoButton.IsEnabled = _last.Success && string.IsNullOrEmpty(_last.RestoredAt) && env != null && env.Has730 && !running;
            }
        }

        private void RefreshButton_Click(object sender, RoutedEventArgs e)
        {
            // Rescan first so Steam or CS2 changes made since the page loaded show up.
            AppServices.RefreshEnvironment();
            RefreshUi();
        }

        // 从本机已生成的 730 建「我的 730」。
        private void CreateSourceButton_Click(object sender, RoutedEventArgs e)
        {
            // Rescan so the 730 and running checks use the current machine state, not what the
            // page last showed.
            AppServices.RefreshEnvironment();
            var env = AppServices.Env;
            if (env == null || !env.Has730)
            {
                MessageBox.Show(Window.GetWindow(this), "本机还没有生成 730。先启动一次 CS2，等 730 生成后再创建母本。", "没有本机 730", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            if (env.Cs2Running)
            {
                MessageBox.Show(Window.GetWindow(this), "CS2 正在运行。请完全退出游戏后再创建母本。", "无法创建", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            // Asks for confirmation because a freshly generated 730 on a shared machine is a blank
            // target and would make a useless source.
            var confirm = MessageBox.Show(Window.GetWindow(this),
                "只在你自己的电脑上这样操作。\n\n如果这是网吧机器，刚生成的 730 是空白目标，不要保存成母本。\n\n继续把本机 730 创建为「我的 730」？",
                "创建我的 730", MessageBoxButton.OKCancel, MessageBoxImage.Question);
            if (confirm != MessageBoxResult.OK) return;
            try
            {
                // The name is a fixed prefix plus local time as MM-dd HH:mm, so two packs created
                // in the same minute get the same name.
                var pack = AppServices.ImportCurrent730("我的 730 · " + DateTime.Now.ToString("MM-dd HH:mm"));
                AppLog.Info("创建我的 730：" + pack.Id);
                // Refresh before the message so the page already shows the new pack behind the
                // dialog.
                RefreshUi();
                MessageBox.Show(Window.GetWindow(this),
                    "已创建《" + pack.Name + "》，并设为我的 730。\n\n"
                    + "共 " + pack.FileCount + " 个文件，原 730 未被修改。\n"
                    + "到网吧时用它覆盖本机 730。",
                    "CFG730", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                // Failures are logged and shown with the log file path; the page is not refreshed,
                // so it keeps its previous state.
                AppLog.Error("创建我的 730 失败", ex);
                MessageBox.Show(Window.GetWindow(this), ex.Message + "\n\n详细日志：" + AppLog.CurrentFile, "无法创建", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        private void TransferButton_Click(object sender, RoutedEventArgs e)
        {
            var w = new TransferWindow { Owner = Window.GetWindow(this) };
            // Modal; the page refreshes once the dialog closes, whatever its result.
            w.ShowDialog();
            RefreshUi();
        }

        private void Import730Button_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new ImportWindow { Owner = Window.GetWindow(this) };
            // Cancelling leaves packs and page untouched.
            if (dlg.ShowDialog() != true) return;
            AppServices.RefreshEnvironment();
            // The pack with the newest CreatedAt becomes the default; with an empty list the
            // default is left as it was.
            var latest = AppServices.Packs.List().OrderByDescending(p => p.CreatedAt).FirstOrDefault(); if (latest != null) AppServices.Packs.SetDefault(latest.Id);
            RefreshUi();
            _report = null;
            PreflightPanel.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Rebuilds the preflight panel from scratch; a null report hides it. Summary colour: any
        /// failure gives Danger, otherwise any warning gives Accent, otherwise Success.
        /// </summary>
        private void ShowReport(PreflightReport report)
        {
            if (report == null)
            {
                PreflightPanel.Visibility = Visibility.Collapsed;
                return;
            }
            PreflightPanel.Visibility = Visibility.Visible;
            DetectSummary.Text = report.Summary + " · " + report.PlatformName;
            DetectSummary.Foreground = Brush(report.FailCount > 0 ? "Danger" : report.WarnCount > 0 ? "Accent" : "Success");
            DetectItems.Children.Clear();
            foreach (var it in report.Items)
            {
                var row = new Grid { Margin = new Thickness(0, 0, 0, 9) };
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                // Item status strings "fail", "warn" and "pass" map to colours; any other value is
                // shown as information in Muted.
                var dot = new System.Windows.Shapes.Ellipse { Width = 6, Height = 6, Fill = Brush(it.Status == "fail" ? "Danger" : it.Status == "warn" ? "Accent" : it.Status == "pass" ? "Success" : "Muted"), VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(0, 5, 10, 0) };
                row.Children.Add(dot);
                var texts = new StackPanel();
                texts.Children.Add(new TextBlock { Text = it.Title, FontSize = 12, FontWeight = FontWeights.SemiBold, Foreground = Brush("Ink") });
                texts.Children.Add(new TextBlock { Text = it.Detail, FontSize = 11, Foreground = Brush("Muted"), Margin = new Thickness(0, 3, 0, 0), TextWrapping = TextWrapping.Wrap });
                // The fix line is added only when the item carries non-blank fix text.
                if (!string.IsNullOrWhiteSpace(it.Fix))
                {
                    texts.Children.Add(new TextBlock { Text = "处理：" + it.Fix, FontSize = 10, Foreground = Brush("Sub"), Margin = new Thickness(0, 3, 0, 0), TextWrapping = TextWrapping.Wrap });
                }
                Grid.SetColumn(texts, 1);
                row.Children.Add(texts);
                var status = new TextBlock
                {
                    Text = it.Status == "fail" ? "必须修复" : it.Status == "warn" ? "提醒" : it.Status == "pass" ? "通过" : "信息",
                    FontSize = 10,
                    Foreground = Brush(it.Status == "fail" ? "Danger" : it.Status == "warn" ? "Accent" : it.Status == "pass" ? "SuccessInk" : "Muted"),
                    Margin = new Thickness(12, 2, 0, 0), VerticalAlignment = VerticalAlignment.Top
                };
                Grid.SetColumn(status, 2);
                row.Children.Add(status);
                DetectItems.Children.Add(row);
            }
        }

        /// <summary>
        /// Checks run in order: no pack opens the import dialog before any environment check, then
        /// missing 730, then running CS2, then preflight.
        /// </summary>
        private void DeployButton_Click(object sender, RoutedEventArgs e)
        {
            AppServices.RefreshEnvironment();
            var env = AppServices.Env;
            // The || short-circuits, so Has730 is never read on a null environment.
            var startupMissing = (env == null || !env.Found) || !env.Has730;
            var running = env != null && env.Cs2Running;
            var usablePack = AppServices.DefaultPack();
            if (usablePack == null)
            {
                Import730Button_Click(sender, e);
                return;
            }
            if (startupMissing)
            {
                MessageBox.Show(Window.GetWindow(this), "本机还没有生成 730。先启动一次 CS2，等目标机完成初始化并退出游戏后再覆盖。", "没有本机 730", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            if (running)
            {
                MessageBox.Show(Window.GetWindow(this), "CS2 正在运行。请完全退出游戏后再覆盖。", "无法覆盖", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            _pack = usablePack;
            // Refresh so the page shows the pack about to be deployed.
            RefreshUi();
            var report = AppServices.Preflight(_pack);
            _report = report;
            ShowReport(report);
            if (!report.CanDeploy)
            {
                // At most four failures are listed and the rest are counted: with FailCount 6,
                // four lines plus "remaining 2 items" appear.
                var blockers = report.Items.Where(i => i.IsFail).Select(i => "· " + i.Title + "：" + i.Detail).Take(4).ToList();
                MessageBox.Show(Window.GetWindow(this),
                    "覆盖前检测未通过，已阻止：\n\n" + string.Join("\n", blockers)
                    + (report.FailCount > blockers.Count ? "\n· 其余 " + (report.FailCount - blockers.Count) + " 项见下方检测结果" : ""),
                    "检测未通过", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            // At most three warnings are listed, though the dialog shows the full WarnCount.
            var warnLines = report.Items.Where(i => i.IsWarn).Select(i => "· " + i.Title + "：" + i.Detail).Take(3).ToList();
            var confirm = MessageBox.Show(Window.GetWindow(this),
                "用《" + DisplaySourceName(_pack.Name) + "》覆盖本机 730？\n\n"
                + "我的 730：" + AppServices.ParamLine(_pack.Params) + "\n"
                + "覆盖：" + _pack.FileCount + " 个白名单文件\n"
                + "目标：" + env.Path730 + "\n"
                + "平台：" + AppServices.Platform.Name + "\n"
                + (report.WarnCount > 0 ? "检测提醒 " + report.WarnCount + " 项：\n" + string.Join("\n", warnLines) + "\n\n" : "检测全部通过。\n\n")
                + "会先备份本机 730 的 5 个文件；写入失败自动回滚。",
                "确认覆盖", MessageBoxButton.OKCancel, MessageBoxImage.Question);
            if (confirm != MessageBoxResult.OK) return;
            // The finally block restores the cursor even if Deploy throws.
            Mouse.OverrideCursor = Cursors.Wait;
            try
            {
                var result = AppServices.Deployments.Deploy(_pack, env.Path730);
                if (result.Success)
                {
                    var extra = (result.Warnings.Count > 0 ? "\n\n注意：" + string.Join("\n", result.Warnings) : "");
                    MessageBox.Show(Window.GetWindow(this), "已用我的 730 覆盖本机 730。\n\n已写入 " + result.Files.Count + " 个文件，还原点 " + result.CheckpointId + "。" + extra,
                        "覆盖完成", MessageBoxButton.OK, MessageBoxImage.Information);
                    // A new preflight shows the machine's state after the write.
                    ShowReport(AppServices.Preflight(_pack));
                }
                else
                {
                    MessageBox.Show(Window.GetWindow(this), "覆盖失败：" + result.Error + "\n\n" + (result.RolledBack ? "已回滚到覆盖前状态。" : "回滚未完成，请检查还原点。"),
                        "覆盖失败", MessageBoxButton.OK, MessageBoxImage.Error);
                }
                // Refresh in both outcomes so the history line and undo button reflect the new
                // record.
                RefreshUi();
            }
            finally { Mouse.OverrideCursor = null; }
        }

        /// <summary>
        /// Uses AppServices.Env as of the last scan, without rescanning; the running check comes
        /// only from the button's IsEnabled set in RefreshUi.
        /// </summary>
        private void UndoButton_Click(object sender, RoutedEventArgs e)
        {
            if (_last == null) return;
            var env = AppServices.Env;
            if (env == null || !env.Has730) return;
            var confirm = MessageBox.Show(Window.GetWindow(this), "撤销这次覆盖，恢复到覆盖前的本机 730？\n\n还原点：" + _last.Id,
                "撤销覆盖", MessageBoxButton.OKCancel, MessageBoxImage.Question);
            if (confirm != MessageBoxResult.OK) return;
            // Restores the files saved in the checkpoint named by the last record's Id into the
            // current 730 path.
            var r = AppServices.Deployments.Restore(_last.Id, env.Path730);
            RefreshUi();
            // After a successful restore, preflight is rerun against the default pack to show the
            // restored state.
            if (r.Success) ShowReport(AppServices.Preflight(AppServices.DefaultPack()));
            MessageBox.Show(Window.GetWindow(this), r.Success ? "已还原 " + r.Restored + " 个文件。" : "还原失败：" + r.Error,
                r.Success ? "已还原" : "还原失败", MessageBoxButton.OK, r.Success ? MessageBoxImage.Information : MessageBoxImage.Error);
        }

        /// <summary>
        /// Names starting with "本机 730" or "导入 730" keep their suffix under "我的 730"; for example,
        /// "本机 730 · A" becomes "我的 730 · A". Blank names become just "我的 730".
        /// </summary>
        private static string DisplaySourceName(string name)
        {
            if (string.IsNullOrWhiteSpace(name)) return "我的 730";
            if (name.StartsWith("本机 730", StringComparison.OrdinalIgnoreCase)) return "我的 730" + name.Substring("本机 730".Length);
            if (name.StartsWith("导入 730", StringComparison.OrdinalIgnoreCase)) return "我的 730" + name.Substring("导入 730".Length);
            return name;
        }

        private Brush Brush(string key)
        {
            // FindResource throws if the key is missing, and the cast fails if the resource is not
            // a Brush.
            return (Brush)FindResource(key);
        }

        private static string FormatTime(string iso)
        {
            DateTime dt;
            // Parses with the current culture; null or unparseable input gives "未知时间" instead of
            // throwing.
            if (DateTime.TryParse(iso, out dt)) return dt.ToString("MM-dd HH:mm");
            return "未知时间";
        }
    }
}
