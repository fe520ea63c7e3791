/*
 * Shows a searchable list of pro players from AppServices.Pros, fills a detail panel for the
 * chosen one, copies that player's crosshair code, crosshair command or viewmodel command to the
 * clipboard, and builds a derived pack on top of the current default pack. The Loaded event and
 * search edits call RefreshList, which rebuilds the items and sets SelectedIndex. That raises
 * SelectionChanged, which looks the player up by the Id in the item's Tag, stores it in _selected
 * and calls ShowPlayer. Every copy, open-source and generate handler reads _selected, and each one
 * stops early or shows a message when it is null or when the field it needs is blank.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using Cfg730.App.Services;
using Cfg730.Core.Pro;
using MessageBox = System.Windows.MessageBox;

namespace Cfg730.App.Pages
{
    // 职业选手配置：搜索 → 选人 → 核对参数 → 复制。
    // 唯一派生物仍是《我的 730》：这里只生成一份派生方案。
    public partial class ProsPage : Page
    {
        /// <summary>
        /// The player whose details are on screen. It is set by the selection handler and cleared
        /// when a search matches nobody, and the click handlers read it.
        /// </summary>
        private ProPlayer _selected;

        public ProsPage()
        {
            InitializeComponent();
            // 搜索框为空时显示 Placeholder。
            Loaded += (s, e) =>
            {
                SearchPlaceholder.Visibility = string.IsNullOrWhiteSpace(SearchBox.Text) ? Visibility.Visible : Visibility.Collapsed;
                // The first list build happens here, because SearchBox_TextChanged ignores edits
                // until the page reports IsLoaded.
                RefreshList();
            };
        }

        // ---- 列表 ----

        private void RefreshList()
        {
            var lib = AppServices.Pros;
            // On a load error only the count line changes, so the list and detail panel keep
            // whatever they showed before.
            if (lib.LoadError != null)
            {
                CountText.Text = "选手数据加载失败：" + lib.LoadError;
                return;
            }

            var query = SearchBox.Text.Trim();
            var list = lib.Search(query);
            // The count line shows matches over the whole library, for example "3 / 40".
            CountText.Text = list.Count + " / " + lib.Players.Count + " 位选手 · 全量核对 2026-12-09";
            SourceLine.Text = "来源：" + lib.Source + " · 未知字段显示「未公开」，不补默认值 · 启动项只展示，不写入 Steam。";

            // 重建列表保持选中，避免搜索一个字就把用户踢回首项。
            var selectedId = _selected?.Id;
            // Clearing the items drops the selection. The selection handler then sees no
            // ListBoxItem and returns, so _selected survives until the reselect below.
            PlayerList.Items.Clear();
            foreach (var p in list)
            {
                // Tag carries the player Id, so selection resolves the player by Id instead of by
                // list position.
                var item = new ListBoxItem
                {
                    Tag = p.Id,
                    Style = (Style)FindResource("NavItem")
                };
                var panel = new StackPanel();
                panel.Children.Add(new TextBlock { Text = p.Nickname, FontSize = 14, FontWeight = FontWeights.SemiBold, Foreground = (System.Windows.Media.Brush)FindResource("Ink") });
                panel.Children.Add(new TextBlock { Text = (p.Team ?? "未知战队") + " · " + (p.Country ?? "未知"), FontSize = 11, Foreground = (System.Windows.Media.Brush)FindResource("Muted"), Margin = new Thickness(0, 3, 0, 0) });
                item.Content = panel;
                PlayerList.Items.Add(item);
            }

            // With no matches the detail panel is blanked and Generate is disabled, so no handler
            // acts on a player that is no longer listed.
            if (list.Count == 0)
            {
                _selected = null;
                ShowEmpty("没有匹配的选手");
                return;
            }
            // If the previous Id now sits at index 2, index 2 is reselected. If it was filtered
            // out, or nothing was selected, index 0 is chosen. SelectedIndex is -1 after the
            // clear, so this assignment always raises SelectionChanged.
            var keep = selectedId == null ? -1 : list.FindIndex(p => p.Id == selectedId);
            PlayerList.SelectedIndex = keep < 0 ? 0 : keep; // 触发 SelectionChanged → 详情更新
        }

        private void PlayerList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!(PlayerList.SelectedItem is ListBoxItem item)) return;
            // If Get finds no player for the Tag, _selected becomes null and ShowPlayer falls back
            // to the "choose a player" empty state.
            _selected = AppServices.Pros.Get(item.Tag as string);
            ShowPlayer(_selected);
        }

        /// <summary>
        /// Every detail field is reset and Generate is disabled, but GenerateHint is left untouched
        /// and keeps its last text.
        /// </summary>
        private void ShowEmpty(string text)
        {
            DetailName.Text = text;
            StaleChip.Visibility = Visibility.Collapsed;
            DetailTeam.Text = "";
            RoleText.Text = "";
            DetailMeta.Text = "";
            SensText.Text = ResText.Text = CrosshairText.Text = ViewmodelText.Text = LaunchText.Text = GearText.Text = "";
            CodeText.Text = "";
            CrosshairCommandText.Text = "";
            GenerateButton.IsEnabled = false;
        }

        private void ShowPlayer(ProPlayer player)
        {
            if (player == null) { ShowEmpty("选择一位选手"); return; }

            DetailName.Text = player.Nickname;
            DetailTeam.Text = (player.Team ?? "未知战队") + " · " + (player.Country ?? "未知");
            RoleText.Text = string.IsNullOrWhiteSpace(player.Role) ? "位置未公开" : player.Role;
            // The stale chip depends on ProPlayer.IsStale, which is given the current local time
            // and 90.
            StaleChip.Visibility = player.IsStale(DateTime.Now, 90) ? Visibility.Visible : Visibility.Collapsed;
            DetailMeta.Text = "数据核对 " + (player.VerifiedAt ?? "未知")
                + (string.IsNullOrWhiteSpace(player.RealName) ? "" : " · " + player.RealName)
                + " · 来源 prosettings.net";

            SensText.Text = player.SensText;
            // Optional parts are added only when present, for example ResolutionText + " · " +
            // Scaling + " · fps_max 400".
            ResText.Text = player.ResolutionText
                + (string.IsNullOrWhiteSpace(player.Scaling) ? "" : " · " + player.Scaling)
                + (player.FpsMax.HasValue ? " · fps_max " + player.FpsMax : "");
            CrosshairText.Text = player.CrosshairText;
            ViewmodelText.Text = string.IsNullOrWhiteSpace(player.ViewmodelCommand) ? "未公开" : player.ViewmodelCommand;
            // Launch options are only displayed. Nothing on this page applies them.
            LaunchText.Text = string.IsNullOrWhiteSpace(player.LaunchOptions) ? "未设置（按平台默认）" : player.LaunchOptions + " · 仅展示，不写入 Steam";
            GearText.Text = (player.Mouse ?? "鼠标未公开") + " · " + (player.Monitor ?? "显示器未公开");
            CodeText.Text = string.IsNullOrWhiteSpace(player.CrosshairCode) ? "未收录公开分享码" : player.CrosshairCode;
            CrosshairCommandText.Text = string.IsNullOrWhiteSpace(player.CrosshairCommandText) ? "没有可复制的准星参数" : player.CrosshairCommandText;
            GenerateButton.IsEnabled = true;

            UpdateGenerateHint();
        }

        private void UpdateGenerateHint()
        {
            // The hint is rebuilt each time a player is shown, so it names whichever pack is the
            // default at that moment.
            var pack = AppServices.DefaultPack();
            GenerateHint.Text = pack != null
                ? "生成方式：以我的 730《" + DisplaySourceName(pack.Name) + "》为母本，写入选手的灵敏度/准星/持枪参数；只读派生，不改母本。"
                : "还没有我的 730：先回首页导入母本，再生成选手方案。";
        }

        // ---- 复制 ----

        private void CopyCode_Click(object sender, RoutedEventArgs e)
        {
            // Each copy handler checks its own field first and shows an information box rather
            // than copying an empty string.
            if (_selected == null || string.IsNullOrWhiteSpace(_selected.CrosshairCode))
            {
                MessageBox.Show(Window.GetWindow(this), "这位选手没有公开的准星分享码。\n请用下面的「复制准星参数」走控制台兜底。",
                    "CFG730", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            CopyText(_selected.CrosshairCode, "准星分享码", "已复制准星分享码。\n\n游戏内：设置 → 游戏 → 准星 → 分享或导入 → 粘贴。");
        }

        private void CopyCrosshairCommand_Click(object sender, RoutedEventArgs e)
        {
            if (_selected == null || string.IsNullOrWhiteSpace(_selected.CrosshairCommandText))
            {
                MessageBox.Show(Window.GetWindow(this), "这位选手的准星参数未公开。", "CFG730", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            CopyText(_selected.CrosshairCommandText, "准星控制台命令",
                "已复制准星控制台命令。\n\n打开 CS2 控制台（~），直接粘贴整行回车；命令用分号分隔，一次生效。");
        }

        private void CopyViewmodel_Click(object sender, RoutedEventArgs e)
        {
            if (_selected == null || string.IsNullOrWhiteSpace(_selected.ViewmodelCommand))
            {
                MessageBox.Show(Window.GetWindow(this), "这位选手的持枪参数未公开。", "CFG730", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            CopyText(_selected.ViewmodelCommand, "持枪参数", "已复制持枪参数，可在游戏控制台直接粘贴。");
        }

        private void CopyText(string text, string label, string successMessage)
        {
            // TryCopy reports failure through its return value and message. Both outcomes are
            // logged, and the failure box lists manual fallbacks and the log file path.
            if (ClipboardService.TryCopy(text, out var message))
            {
                AppLog.Info("复制成功：" + label + " · " + text.Length + " 字符 · 选手 " + (_selected?.Id ?? "?"));
                MessageBox.Show(Window.GetWindow(this), successMessage, "已复制", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            AppLog.Warn("复制失败：" + label + " · " + message);
            MessageBox.Show(Window.GetWindow(this),
                "复制失败：" + message + "\n\n备选：\n1. 在页面下方的参数框里手动选中文本，按 Ctrl+C\n2. 关闭占着剪贴板的程序（远程桌面/输入法/剪贴板工具）再点一次\n3. 仍不行，把下面的日志文件发回来：\n" + AppLog.CurrentFile,
                "复制失败", MessageBoxButton.OK, MessageBoxImage.Warning);
        }

        private void OpenSource_Click(object sender, RoutedEventArgs e)
        {
            if (_selected == null || string.IsNullOrWhiteSpace(_selected.SourceUrl)) return;
            // Any exception from starting the source link is shown as a warning instead of
            // escaping the handler.
            try { Process.Start(_selected.SourceUrl); }
            catch (Exception ex) { MessageBox.Show(Window.GetWindow(this), ex.Message, "无法打开来源", MessageBoxButton.OK, MessageBoxImage.Warning); }
        }

        // ---- 生成派生方案 ----

        private void Generate_Click(object sender, RoutedEventArgs e)
        {
            if (_selected == null) return;
            var parent = AppServices.DefaultPack();
            if (parent == null)
            {
                MessageBox.Show(Window.GetWindow(this),
                    "还没有我的 730。先回首页导入你之前保存的母本，再生成选手方案；不能拿网吧空白 730 当底包。",
                    "没有母本", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // 写内置视频参数前核对显示器；不兼容时由用户确认（saved settings 优先于 launch option）。
            var includeVideo = IncludeVideoCheck.IsChecked == true;
            // The monitor check runs only when both width and height are known. includeVideo is
            // still passed on as the checkbox stands.
            var wantVideo = includeVideo && _selected.ResolutionWidth.HasValue && _selected.ResolutionHeight.HasValue;
            // For example, if 1280×960 is not among the display modes, the user is asked, and any
            // answer other than Yes stops before a pack is created.
            if (wantVideo && !Core.System.DisplayInfo.Supports(_selected.ResolutionWidth.Value, _selected.ResolutionHeight.Value))
            {
                var keep = MessageBox.Show(Window.GetWindow(this),
                    "当前显示器枚举不到 " + _selected.ResolutionWidth + "×" + _selected.ResolutionHeight + "。\n\n仍要写入画面参数吗？写入后 CS2 可能把画面重置为默认。",
                    "分辨率不兼容", MessageBoxButton.YesNo, MessageBoxImage.Warning);
                if (keep != MessageBoxResult.Yes) return;
            }

            try
            {
                // The new pack becomes the default only after creation succeeds. A failure in
                // either step is logged, and the message includes the log path.
                var pack = AppServices.CreateProPack(_selected, includeVideo, parent);
                AppServices.Packs.SetDefault(pack.Id);
                AppLog.Info("生成选手方案：" + pack.Id + " · " + _selected.Id + " · includeVideo=" + includeVideo);
                MessageBox.Show(Window.GetWindow(this),
                    "已生成《" + pack.Name + "》，并设为我的 730。\n\n" + pack.FileCount + " 个文件 · " + pack.SourceKind
                    + "\n回到首页点「覆盖本机 730」即可写入当前机器；失败会自动回滚。", "方案已生成", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                AppLog.Error("生成选手方案失败：" + _selected.Id, ex);
                MessageBox.Show(Window.GetWindow(this), ex.Message + "\n\n日志：" + AppLog.CurrentFile, "无法生成方案", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        // ---- 搜索 ----

        private void SearchBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            // TextChanged can fire while the XAML is still loading, before the placeholder field
            // is assigned, hence the null check. The list waits for IsLoaded.
            if (SearchPlaceholder != null) SearchPlaceholder.Visibility = string.IsNullOrWhiteSpace(SearchBox.Text) ? Visibility.Visible : Visibility.Collapsed;
            if (!IsLoaded) return;
            RefreshList();
        }

        private static string DisplaySourceName(string name)
        {
            if (string.IsNullOrWhiteSpace(name)) return "我的 730";
            // The prefix match ignores case, so "本机 730 #2" is shown as "我的 730 #2". A blank name
            // becomes "我的 730", and other names pass through unchanged.
            if (name.StartsWith("本机 730", StringComparison.OrdinalIgnoreCase)) return "我的 730" + name.Substring("本机 730".Length);
            if (name.StartsWith("导入 730", StringComparison.OrdinalIgnoreCase)) return "我的 730" + name.Substring("导入 730".Length);
            return name;
        }
    }
}
