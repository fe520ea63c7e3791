/*
 * Shows a read-only table of CS2 parameters parsed from a 730 config folder, next to reference
 * values from a chosen pro player. Reload picks the source folder, parses it, and flattens
 * convars, binds and video settings into _rows. It then builds the category list and the pro
 * buttons from those rows. RenderRows rebuilds the visible table from _rows whenever the category,
 * search text, pro selection or pro-only checkbox changes. _loading keeps the event handlers quiet
 * while controls are being refilled. The first render comes from selecting the first category at
 * the end of Reload.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Cfg730.App.Services;
using Cfg730.Core.Config;
using Cfg730.Core.Pro;

namespace Cfg730.App.Pages
{
    public partial class ParamsPage : Page
    {
        /// <summary>
        /// Folder that was parsed for the current view. It is null when neither a pack nor a local
        /// 730 exists, and then parsing is skipped.
        /// </summary>
        private string _sourcePath;
        /// <summary>
        /// Selected pro player, read by ProValue, the header, the summary and the pro-only filter.
        /// When it is null, the reference column shows dashes and the pro-only filter has no
        /// effect.
        /// </summary>
        private ProPlayer _pro;
        /// <summary>
        /// True while Reload rebuilds the controls. Selection, text and checkbox handlers return
        /// early so they never render against a half-filled _rows or CategoryList.
        /// </summary>
        private bool _loading;
        /// <summary>
        /// Every parsed row, unfiltered. It is cleared and refilled on each Reload and feeds every
        /// render, count and coverage figure.
        /// </summary>
        private readonly List<ParamRow> _rows = new List<ParamRow>();
        /// <summary>
        /// Category that rows must match, with "全部" meaning no category filter. Reload resets it
        /// indirectly, because selecting list index 0 runs the selection handler.
        /// </summary>
        private string _filter = "全部";

        public ParamsPage()
        {
            InitializeComponent();
            // Loaded can fire again when the page is shown again, so the source and the pro list
            // are re-read each time.
            Loaded += (s, e) => Reload();
        }

        /// <summary>
        /// The steps run in a fixed order: clear, choose the source, parse, show counts, build
        /// rows, build categories, then build pros. BuildCategories counts _rows, and BuildPros
        /// computes coverage over _rows, so both need the rows first.
        /// </summary>
        private void Reload()
        {
            // Set before clearing CategoryList, because clearing a list with a selection raises
            // SelectionChanged.
            _loading = true;
            _rows.Clear();
            RowsPanel.Children.Clear();
            CategoryList.Items.Clear();
            ProPanel.Children.Clear();

            // An imported default pack takes precedence over the local 730 folder.
            var pack = AppServices.DefaultPack();
            ParamSet parsed = null;
            var sourceName = "";
            var sourceMeta = "";
            var warning = "";

            try
            {
                if (pack != null)
                {
                    _sourcePath = System.IO.Path.Combine(AppServices.Packs.GetPackDir(pack), "files");
                    sourceName = DisplaySourceName(pack.Name);
                    var time = FormatTime(pack.CreatedAt);
                    // The account display name is preferred and the raw account is the fallback.
                    // When both are null, "未知账号" is shown.
                    var account = string.IsNullOrWhiteSpace(pack.SourceAccountName) ? pack.SourceAccount : pack.SourceAccountName;
                    // Builds text such as "name · MM-dd HH:mm · 5 个文件 · 只读解析", using CountFiles on
                    // the pack's files folder.
                    sourceMeta = (account ?? "未知账号") + " · " + time + " · " + CountFiles(_sourcePath) + " 个文件 · 只读解析";
                }
                else if (AppServices.Env != null && AppServices.Env.Has730)
                {
                    // Fallback source: the local game folder, which is shown with a warning that
                    // it is an overwrite target.
                    _sourcePath = AppServices.Env.Path730;
                    sourceName = "本机目标 730 · " + (AppServices.Env.ActiveAccount == null ? "当前账号" : AppServices.Env.ActiveAccount.DisplayName);
                    sourceMeta = _sourcePath + " · " + CountFiles(_sourcePath) + " 个文件 · 只读解析";
                    warning = "注意：这是覆盖目标，不是母本；参数页只读取，不会写入。";
                }
                else
                {
                    // The previous source is dropped, so nothing stale is parsed below.
                    _sourcePath = null;
                    sourceName = "没有可分析的 730";
                    sourceMeta = "先回首页导入我的 730，或启动一次 CS2 生成本机 730。";
                }

                SourceName.Text = sourceName;
                SourceMeta.Text = sourceMeta;
                SourceWarning.Text = warning;
                SourceWarning.Visibility = string.IsNullOrWhiteSpace(warning) ? Visibility.Collapsed : Visibility.Visible;

                if (!string.IsNullOrWhiteSpace(_sourcePath))
                {
                    try
                    {
                        // A parse failure is caught here, separately from source selection, so the
                        // source name stays visible and only the error is appended to the meta
                        // text. parsed then stays null, which leads to zero counts and an empty
                        // table.
                        parsed = Cs2ConfigParser.Parse730(_sourcePath);
                    }
                    catch (Exception ex)
                    {
                        sourceMeta = sourceMeta + " · 解析失败：" + ex.Message;
                        SourceMeta.Text = sourceMeta;
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure while choosing or describing the source replaces the header text
                // with the exception message.
                sourceName = "读取失败";
                sourceMeta = ex.Message;
                SourceName.Text = sourceName;
                SourceMeta.Text = sourceMeta;
                SourceWarning.Visibility = Visibility.Collapsed;
            }

            // The counts come straight from the parser result and show 0 when nothing was parsed.
            ConvarCountText.Text = parsed == null ? "0" : parsed.Convars.Count.ToString();
            BindCountText.Text = parsed == null ? "0" : parsed.Binds.Count.ToString();
            VideoCountText.Text = parsed == null ? "0" : parsed.VideoRaw.Count.ToString();

            BuildRows(parsed);
            BuildCategories();
            BuildPros();

            _loading = false;
            // Clearing _loading first lets this selection reach CategoryList_SelectionChanged,
            // which sets _filter to "全部" and renders.
            if (CategoryList.Items.Count > 0) CategoryList.SelectedIndex = 0;
            else RenderRows();
        }

        /// <summary>
        /// Flattens the parse result into rows of three kinds. Convar rows take their category from
        /// the catalog. Bind rows always get "键位". Video rows always get "画面", and the catalog
        /// category is kept as SubCategory for grouping. A null result adds nothing.
        /// </summary>
        private void BuildRows(ParamSet parsed)
        {
            if (parsed == null) return;

            if (parsed.Convars != null)
            {
                foreach (var convar in parsed.Convars)
                {
                    // The catalog lookup supplies the title, description and category for display
                    // and search.
                    var info = ParamCatalog.ForConvar(convar.Key);
                    _rows.Add(new ParamRow
                    {
                        Kind = "cvar",
                        Key = convar.Key,
                        Title = info.Title,
                        Description = info.Description,
                        Value = convar.Value,
                        Category = info.Category
                    });
                }
            }

            foreach (var bind in parsed.Binds)
            {
                var info = ParamCatalog.DescribeBinding(bind.Command);
                _rows.Add(new ParamRow
                {
                    Kind = "bind",
                    Key = bind.Key.ToUpperInvariant(),
                    Title = info.Title,
                    Description = info.Description,
                    Value = bind.Command,
                    Category = "键位"
                });
            }

            if (parsed.VideoRaw != null)
            {
                foreach (var video in parsed.VideoRaw)
                {
                    var info = ParamCatalog.ForVideo(video.Key);
                    // Video rows share one list category; their catalog category becomes the
                    // sub-group shown under "画面".
                    _rows.Add(new ParamRow
                    {
                        Kind = "video",
                        Key = video.Key,
                        Title = info.Title,
                        Description = info.Description,
                        Value = video.Value,
                        Category = "画面",
                        SubCategory = info.Category
                    });
                }
            }
        }

        /// <summary>
        /// Builds the category list in this order: "全部" first, then other categories by
        /// CategoryRank and then by name, then "键位" and "画面" only if rows exist for them. Each
        /// item's Tag holds the category name for the selection handler, and a count is shown
        /// beside it. For example, 3 准星 rows and 2 bind rows give 全部 5, 准星 3, 键位 2.
        /// </summary>
        private void BuildCategories()
        {
            var all = new List<string> { "全部" };
            var categories = _rows.Select(r => r.Category).Distinct()
                .Where(c => !string.Equals(c, "键位", StringComparison.Ordinal)
                         && !string.Equals(c, "画面", StringComparison.Ordinal))
                .OrderBy(CategoryRank)
                .ThenBy(c => c);
            all.AddRange(categories);
            if (_rows.Any(r => r.Category == "键位")) all.Add("键位");
            if (_rows.Any(r => r.Category == "画面")) all.Add("画面");

            foreach (var category in all)
            {
                var count = category == "全部" ? _rows.Count : _rows.Count(r => r.Category == category);
                var item = new ListBoxItem { Tag = category };
                var panel = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
                panel.Children.Add(new TextBlock { Text = category, FontSize = 12, Foreground = (System.Windows.Media.Brush)FindResource("Ink") });
                panel.Children.Add(new TextBlock { Text = count.ToString(), FontSize = 10, Foreground = (System.Windows.Media.Brush)FindResource("Muted"), Margin = new Thickness(8, 1, 0, 0) });
                item.Content = panel;
                CategoryList.Items.Add(item);
            }

            // The hint shows the total row count, or a notice when nothing was parsed.
            CategoryHint.Text = _rows.Count == 0 ? "没有解析到参数。" : "共 " + _rows.Count + " 条；只解析 730 的 5 个核心文件，不含 machine_convars / autoexec。";
        }

        /// <summary>
        /// Adds one button per player, with the player stored in its Tag, and preselects the first
        /// player. It does not render; Reload's category selection does that afterwards.
        /// </summary>
        private void BuildPros()
        {
            // A null pro service is treated as an empty player list.
            var players = AppServices.Pros == null ? new List<ProPlayer>() : AppServices.Pros.Players;

            // With no players the checkbox is disabled and unchecked, and the previous player is
            // dropped. Its Unchecked event is ignored while _loading is set.
            if (players.Count == 0)
            {
                _pro = null;
                ProSummary.Text = "没有职业选手数据；把 pros.json 放到 %AppData%\\CFG730 后点「重新读取」。";
                ProOnlyCheck.IsEnabled = false;
                ProOnlyCheck.IsChecked = false;
                return;
            }

            ProOnlyCheck.IsEnabled = true;
            foreach (var player in players)
            {
                var button = new Button
                {
                    Tag = player,
                    Content = player.Nickname,
                    Style = (Style)FindResource("SecondaryButton"),
                    Padding = new Thickness(10, 5, 10, 5),
                    Margin = new Thickness(0, 0, 6, 5),
                    FontSize = 11
                };
                button.Click += ProButton_Click;
                ProPanel.Children.Add(button);
            }

            // The first player becomes the default reference. The summary and button highlights
            // are refreshed here because no click has happened yet.
            _pro = players[0];
            UpdateProSummary();
            UpdateProButtons();
        }

        /// <summary>
        /// Reads the player back from the clicked button's Tag. The table is re-rendered because
        /// the reference column, the coverage figures and the pro-only filter all depend on _pro.
        /// </summary>
        private void ProButton_Click(object sender, RoutedEventArgs e)
        {
            var button = sender as Button;
            _pro = button == null ? null : button.Tag as ProPlayer;
            UpdateProSummary();
            UpdateProButtons();
            RenderRows();
        }

        /// <summary>
        /// Highlights the button whose player Id equals the selected player's Id, ignoring case,
        /// and resets all other buttons to the normal brushes.
        /// </summary>
        private void UpdateProButtons()
        {
            foreach (var child in ProPanel.Children)
            {
                var button = child as Button;
                if (button == null) continue;
                var player = button.Tag as ProPlayer;
                var active = player != null && _pro != null && string.Equals(player.Id, _pro.Id, StringComparison.OrdinalIgnoreCase);
                button.Background = active ? (System.Windows.Media.Brush)FindResource("AccentSoft") : (System.Windows.Media.Brush)FindResource("Surface2");
                button.Foreground = active ? (System.Windows.Media.Brush)FindResource("Accent") : (System.Windows.Media.Brush)FindResource("Ink");
                button.BorderBrush = active ? new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(102, 0x4C, 0x8D, 0xFF)) : (System.Windows.Media.Brush)FindResource("Line");
            }
        }

        /// <summary>
        /// Rebuilds the table from _rows. A row shows when it matches the category, when pro-only
        /// is off or the player has a value for it, and when the search text matches. After that
        /// come the summary line, the header, the sorted rows with group headers, and an
        /// empty-match notice.
        /// </summary>
        private void RenderRows()
        {
            RowsPanel.Children.Clear();

            if (_rows.Count == 0)
            {
                RowsPanel.Children.Add(new TextBlock
                {
                    Text = "没有参数可显示。",
                    FontSize = 13,
                    Foreground = (System.Windows.Media.Brush)FindResource("Muted"),
                    Margin = new Thickness(12, 18, 12, 18)
                });
                FilterSummary.Text = "";
                return;
            }

            // Empty search text, after trimming, disables text matching.
            var query = SearchBox == null ? "" : SearchBox.Text.Trim();
            // Pro-only filtering needs both a selected player and a checked box. Bind rows never
            // pass it, because ProValue returns null for them.
            var proOnly = _pro != null && ProOnlyCheck != null && ProOnlyCheck.IsChecked == true;
            var filtered = _rows.Where(row =>
                (_filter == "全部" || row.Category == _filter) &&
                (!proOnly || !string.IsNullOrWhiteSpace(ProValue(row))) &&
                (query.Length == 0 || Matches(row, query))).ToList();

            // Coverage is counted over the filtered rows only. For example, 40 shown rows with 12
            // pro values give "· name 有值 12/40".
            var coveredCount = _pro == null ? 0 : filtered.Count(row => !string.IsNullOrWhiteSpace(ProValue(row)));
            var proSummary = _pro == null ? "" : " · " + _pro.Nickname + " 有值 " + coveredCount + "/" + filtered.Count;
            FilterSummary.Text = (_filter == "全部" ? "全部" : _filter) + " · " + filtered.Count + " 项 · 当前 730 只读" + proSummary;
            AddTableHeader();

            var lastGroup = "";
            // Sorts by CategoryRank and then by GroupRank, so video sub-groups cluster in rank
            // order. OrderBy is stable, so rows inside a group keep their parse order.
            foreach (var row in filtered.OrderBy(r => CategoryRank(r.Category)).ThenBy(r => GroupRank(r)))
            {
                var group = DisplayGroup(row);
                // A header is emitted each time the display group changes from the previous row.
                // This relies on the sort keeping each group together. The header count covers the
                // filtered rows in that group.
                if (ShowGroupHeader() && group != lastGroup)
                {
                    RowsPanel.Children.Add(new TextBlock
                    {
                        Text = group + " · " + filtered.Count(r => DisplayGroup(r) == group),
                        FontSize = 10,
                        FontWeight = FontWeights.SemiBold,
                        Foreground = (System.Windows.Media.Brush)FindResource("Accent"),
                        Margin = new Thickness(10, 14, 0, 4)
                    });
                    lastGroup = group;
                }
                RowsPanel.Children.Add(BuildRow(row));
            }

            // Shown below the table header when filters exclude every row.
            if (filtered.Count == 0)
            {
                RowsPanel.Children.Add(new TextBlock
                {
                    Text = "没有匹配的参数。",
                    FontSize = 12,
                    Foreground = (System.Windows.Media.Brush)FindResource("Muted"),
                    Margin = new Thickness(12, 18, 12, 18)
                });
            }
        }

        /// <summary>
        /// The header columns use the same widths as BuildRow (240, star, 150), so the labels line
        /// up with the row cells.
        /// </summary>
        private void AddTableHeader()
        {
            var grid = new Grid
            {
                Margin = new Thickness(10, 6, 10, 6)
            };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(240) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(150) });

            var name = new TextBlock { Text = "参数", FontSize = 9, Foreground = (System.Windows.Media.Brush)FindResource("Muted") };
            grid.Children.Add(name);

            var current = new TextBlock { Text = "当前 730", FontSize = 9, Foreground = (System.Windows.Media.Brush)FindResource("Muted") };
            Grid.SetColumn(current, 1);
            grid.Children.Add(current);

            var reference = new TextBlock
            {
                Text = _pro == null ? "职业参考" : _pro.Nickname + " 参考",
                FontSize = 9,
                Foreground = (System.Windows.Media.Brush)FindResource("Muted")
            };
            Grid.SetColumn(reference, 2);
            grid.Children.Add(reference);

            RowsPanel.Children.Add(grid);
        }

        /// <summary>
        /// Builds one table row in three columns. The first holds the title, mono key and
        /// description. The second holds the current value, with a dash for null, and a "bind" or
        /// "current" label. The third holds the pro reference with the player's name.
        /// </summary>
        private Border BuildRow(ParamRow row)
        {
            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(240) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(150) });

            var left = new StackPanel();
            left.Children.Add(new TextBlock
            {
                Text = row.Title,
                FontSize = 12.5,
                FontWeight = FontWeights.SemiBold,
                Foreground = (System.Windows.Media.Brush)FindResource("Ink"),
                TextWrapping = TextWrapping.Wrap
            });
            left.Children.Add(new TextBlock
            {
                Text = row.Key,
                Style = (Style)FindResource("Mono"),
                FontSize = 9,
                Foreground = (System.Windows.Media.Brush)FindResource("Muted"),
                Margin = new Thickness(0, 3, 0, 0),
                TextTrimming = TextTrimming.CharacterEllipsis
            });
            left.Children.Add(new TextBlock
            {
                Text = row.Description,
                FontSize = 10,
                Foreground = (System.Windows.Media.Brush)FindResource("Muted"),
                Margin = new Thickness(0, 3, 0, 0),
                TextWrapping = TextWrapping.Wrap
            });
            grid.Children.Add(left);

            var middle = new StackPanel { Margin = new Thickness(12, 1, 12, 0) };
            middle.Children.Add(new TextBlock
            {
                Text = row.Value ?? "—",
                FontSize = 12,
                FontWeight = FontWeights.SemiBold,
                Foreground = (System.Windows.Media.Brush)FindResource("Ink"),
                TextWrapping = TextWrapping.Wrap
            });
            middle.Children.Add(new TextBlock
            {
                Text = row.Kind == "bind" ? "bind 命令" : "当前值",
                FontSize = 9,
                Foreground = (System.Windows.Media.Brush)FindResource("Muted"),
                Margin = new Thickness(0, 3, 0, 0)
            });
            Grid.SetColumn(middle, 1);
            grid.Children.Add(middle);

            var right = new StackPanel();
            var proValue = ProValue(row);
            // The placeholder shows "—" when no player is selected and "未公开" when a player is
            // selected but has no value for this key.
            var empty = _pro == null ? "—" : "未公开";
            right.Children.Add(new TextBlock
            {
                Text = string.IsNullOrWhiteSpace(proValue) ? empty : proValue,
                FontSize = 11,
                Foreground = string.IsNullOrWhiteSpace(proValue) ? (System.Windows.Media.Brush)FindResource("Muted") : (System.Windows.Media.Brush)FindResource("Accent"),
                TextWrapping = TextWrapping.Wrap
            });
            right.Children.Add(new TextBlock
            {
                Text = _pro == null ? "未选择" : _pro.Nickname,
                FontSize = 9,
                Foreground = (System.Windows.Media.Brush)FindResource("Muted"),
                Margin = new Thickness(0, 3, 0, 0)
            });
            Grid.SetColumn(right, 2);
            grid.Children.Add(right);

            return new Border
            {
                BorderBrush = (System.Windows.Media.Brush)FindResource("Line"),
                BorderThickness = new Thickness(0, 0, 0, 1),
                Padding = new Thickness(10, 9, 10, 9),
                Child = grid
            };
        }

        /// <summary>
        /// Only convar and video rows can have pro values. Bind rows always return null, so they
        /// never count toward coverage.
        /// </summary>
        private string ProValue(ParamRow row)
        {
            if (_pro == null) return null;
            if (row.Kind == "cvar") return _pro.GetConvarValue(row.Key);
            if (row.Kind == "video") return _pro.GetVideoValue(row.Key);
            return null;
        }

        /// <summary>
        /// Coverage across all of _rows, whatever the filters, for the pro summary; RenderRows
        /// counts only the filtered rows.
        /// </summary>
        private int ProCoverage()
        {
            return _pro == null ? 0 : _rows.Count(row => !string.IsNullOrWhiteSpace(ProValue(row)));
        }

        /// <summary>
        /// The item's Tag carries the category name. With no selection, the filter falls back to
        /// "全部".
        /// </summary>
        private void CategoryList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_loading) return;
            var item = CategoryList.SelectedItem as ListBoxItem;
            _filter = item == null ? "全部" : (string)item.Tag;
            RenderRows();
        }

        /// <summary>
        /// Writes a four-line summary: identity, crosshair, coverage against all rows with player
        /// count, source host and verification date, and a note that unpublished items are left
        /// blank.
        /// </summary>
        private void UpdateProSummary()
        {
            if (_pro == null)
            {
                ProSummary.Text = "未选择职业选手";
                return;
            }
            // Reads AppServices.Pros directly; a selected player implies a non-empty list from
            // that service.
            ProSummary.Text = _pro.Nickname + " · " + _pro.Team + " · " + _pro.SensText + " · " + _pro.ResolutionText
                + "\n准星 " + _pro.CrosshairText
                + "\n覆盖 " + ProCoverage() + "/" + _rows.Count + " 项 · " + AppServices.Pros.Players.Count + " 名 · " + SourceHost(AppServices.Pros.Source) + " · 核对 " + ShortDate(_pro.VerifiedAt)
                + "\n职业选手只公开常用项；HUD / 键位 / 购买菜单多为未公开，不补默认。";
        }

        /// <summary>
        /// The placeholder is updated even during loading. Rendering is skipped during Reload and
        /// before the page has loaded.
        /// </summary>
        private void SearchBox_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            if (SearchPlaceholder != null)
                SearchPlaceholder.Visibility = string.IsNullOrWhiteSpace(SearchBox.Text) ? Visibility.Visible : Visibility.Collapsed;
            if (_loading || !IsLoaded) return;
            RenderRows();
        }

        private void ProOnlyCheck_Changed(object sender, RoutedEventArgs e)
        {
            // The same guard means changes BuildPros makes to the checkbox during Reload do not
            // trigger a render.
            if (_loading || !IsLoaded) return;
            RenderRows();
        }

        private void RefreshButton_Click(object sender, RoutedEventArgs e)
        {
            // The pro list is re-read before Reload, so BuildPros sees the new players.
            AppServices.ReloadPros();
            Reload();
        }

        /// <summary>
        /// Case-insensitive substring search over the key, title, description and value. The query
        /// is lowered once. For example, "SENS" matches a key containing "sensitivity".
        /// </summary>
        private static bool Matches(ParamRow row, string query)
        {
            var q = query.ToLowerInvariant();
            return Contains(row.Key, q)
                || Contains(row.Title, q)
                || Contains(row.Description, q)
                || Contains(row.Value, q);
        }

        private static bool Contains(string text, string q)
        {
            // Null or blank fields never match.
            return !string.IsNullOrWhiteSpace(text) && text.ToLowerInvariant().Contains(q);
        }

        /// <summary>
        /// Replaces either known prefix with "我的 730" and keeps the suffix, so "本机 730 (2)" becomes
        /// "我的 730 (2)". A blank name becomes "我的 730".
        /// </summary>
        private static string DisplaySourceName(string name)
        {
            if (string.IsNullOrWhiteSpace(name)) return "我的 730";
            if (name.StartsWith("本机 730", StringComparison.OrdinalIgnoreCase)) return "我的 730" + name.Substring("本机 730".Length);
            if (name.StartsWith("导入 730", StringComparison.OrdinalIgnoreCase)) return "我的 730" + name.Substring("导入 730".Length);
            return name;
        }

        /// <summary>
        /// Text that cannot be parsed as a date is returned unchanged, and null stays null.
        /// </summary>
        private static string FormatTime(string iso)
        {
            DateTime dt;
            return DateTime.TryParse(iso, out dt) ? dt.ToString("MM-dd HH:mm") : iso;
        }

        /// <summary>
        /// Null becomes "未标注"; non-null text that cannot be parsed is returned as-is.
        /// </summary>
        private static string ShortDate(string iso)
        {
            DateTime dt;
            return DateTime.TryParse(iso, out dt) ? dt.ToString("MM-dd") : (iso ?? "未标注");
        }

        /// <summary>
        /// Shows only the host of an absolute URI. The Uri constructor throws on anything else, and
        /// then the raw string is shown.
        /// </summary>
        private static string SourceHost(string source)
        {
            if (string.IsNullOrWhiteSpace(source)) return "未知来源";
            try { return new Uri(source).Host; }
            catch { return source; }
        }

        /// <summary>
        /// Counts files in all subfolders. A missing folder or any IO error gives 0 instead of an
        /// exception.
        /// </summary>
        private static int CountFiles(string path)
        {
            try
            {
                return System.IO.Directory.Exists(path) ? System.IO.Directory.GetFiles(path, "*", System.IO.SearchOption.AllDirectories).Length : 0;
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// Fixed display order of categories. Unknown categories get 11, which places them before
        /// 键位 and 画面 in the category list but after them in the sorted table.
        /// </summary>
        private static int CategoryRank(string category)
        {
            switch (category)
            {
                case "准星": return 0;
                case "准星动态": return 1;
                case "投掷物准星": return 2;
                case "瞄准/输入": return 3;
                case "鼠标/灵敏度": return 4;
                case "持枪视角": return 5;
                case "HUD/界面": return 6;
                case "购买菜单": return 7;
                case "摇杆/手柄": return 8;
                case "键位": return 9;
                case "画面": return 10;
                default: return 11;
            }
        }

        /// <summary>
        /// Secondary sort key: video rows use their sub-group rank, and bind rows use 0. Other rows
        /// repeat CategoryRank, which is constant within a category, so their parse order is kept.
        /// </summary>
        private static int GroupRank(ParamRow row)
        {
            if (row.Category == "画面") return VideoGroupRank(row.SubCategory);
            return row.Category == "键位" ? 0 : CategoryRank(row.Category);
        }

        private static int VideoGroupRank(string group)
        {
            // Ranks 10 to 14 order the known video sub-groups; any other sub-group gets 15 and
            // sorts last.
            if (group == "画面/分辨率") return 10;
            if (group == "画面/显示") return 11;
            if (group == "画面/画质") return 12;
            if (group == "画面/性能") return 13;
            if (group == "画面/机器标识") return 14;
            return 15;
        }

        /// <summary>
        /// Group headers appear only in views where more than one group can appear.
        /// </summary>
        private bool ShowGroupHeader()
        {
            return _filter == "全部" || _filter == "画面";
        }

        private static string DisplayGroup(ParamRow row)
        {
            // For example, SubCategory "画面/画质" gives "画面 · 画质", and a null SubCategory gives "画面 ·
            // 其他". Non-video rows group by their category.
            return row.Category == "画面" ? "画面 · " + (row.SubCategory ?? "其他").Replace("画面/", "") : row.Category;
        }

        /// <summary>
        /// One table entry. Kind is "cvar", "bind" or "video", and only video rows set SubCategory.
        /// </summary>
        private sealed class ParamRow
        {
            public string Kind { get; set; }
            public string Key { get; set; }
            public string Title { get; set; }
            public string Description { get; set; }
            public string Value { get; set; }
            public string Category { get; set; }
            public string SubCategory { get; set; }
        }
    }
}
