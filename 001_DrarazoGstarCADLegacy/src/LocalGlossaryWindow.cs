/*
 * A WPF window that shows the entries held by LocalGlossaryManager.Instance in a read-only table,
 * with search and filter controls, count badges, and buttons that add, edit, toggle, delete or
 * reload entries. The constructor calls builder methods that create the controls and store them in
 * fields. RefreshData later reads those fields to rebuild the table, the badges and the footer.
 * RefreshData runs when the window loads, whenever a filter changes, and after each action or
 * dialog that succeeds. Every change to the data goes through the manager or through
 * GlossaryEntryEditWindow; the window keeps no copy of its own between refreshes.
 */
namespace Drarazo.GstarCAD.Legacy
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Linq;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Media;
    using System.Windows.Input;
    using Drarazo.Core.Processing;

    /// <summary>
    /// The manager singleton is the only data source, so two open windows show the same entries but
    /// refresh separately.
    /// </summary>
    public class LocalGlossaryWindow : Window
    {
        // --- Brand Theme Definitions ---
        private static readonly SolidColorBrush AccentBrush = new SolidColorBrush(Color.FromRgb(255, 84, 10));
        /// <summary>
        /// These brushes are static, so every instance of this window shares the same brush
        /// objects. BorderBrushColor is used for the header, filter bar and footer borders, and for
        /// the text box, combo boxes and buttons.
        /// </summary>
        private static readonly SolidColorBrush BorderBrushColor = new SolidColorBrush(Color.FromRgb(213, 217, 205));
        private static readonly SolidColorBrush TextDarkBrush = new SolidColorBrush(Color.FromRgb(17, 20, 17));
        private static readonly SolidColorBrush TextMutedBrush = new SolidColorBrush(Color.FromRgb(104, 109, 104));
        private static readonly SolidColorBrush BgLightBrush = new SolidColorBrush(Color.FromRgb(246, 246, 242));

        // --- UI Controls ---
        private TextBox _txtSearch;
        /// <summary>
        /// Each combo item stores a lowercase key in its Tag, and that key is what RefreshData
        /// filters on. The domain list can grow at runtime through UpdateDomainFilterItems.
        /// </summary>
        private ComboBox _cboDomainFilter;
        private ComboBox _cboStatusFilter;
        private ComboBox _cboSyncFilter;
        private DataGrid _dataGrid;
        /// <summary>
        /// The four badge TextBlocks are created in BuildHeader with zero counts and rewritten by
        /// each RefreshData.
        /// </summary>
        private TextBlock _txtStatTotal;
        private TextBlock _txtStatEnabled;
        private TextBlock _txtStatDisabled;
        private TextBlock _txtStatUnsynced;
        /// <summary>
        /// Shows how many rows are visible against the whole glossary; it is rewritten on every
        /// refresh.
        /// </summary>
        private TextBlock _txtFooterCount;
        /// <summary>
        /// Set once in BuildFooter from the manager's StoragePath; RefreshData never updates it.
        /// </summary>
        private TextBlock _txtFooterPath;

        /// <summary>
        /// The builders must run before any refresh because they fill the control fields.
        /// RefreshData is attached to Loaded so the first query happens once the window is shown,
        /// not while it is still being built.
        /// </summary>
        public LocalGlossaryWindow()
        {
            Title = "青松CAD翻译 · 本地字库与专业术语可视化编辑器 (MSGL)";
            Width = 980;
            Height = 640;
            MinWidth = 800;
            MinHeight = 500;
            // CenterOwner places the window relative to Owner, so where it opens depends on the
            // caller setting Owner.
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            Background = BgLightBrush;

            // Root Grid
            var rootGrid = new Grid();
            // Five rows in total. Only the table row uses a star height, so it takes all space the
            // four auto-sized bars leave and grows with the window.
            rootGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto }); // Header & Stats
            rootGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto }); // Filter Bar
            rootGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) }); // DataGrid
            rootGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto }); // Actions Toolbar
            rootGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto }); // Footer / Status Bar

            // 1. Header Section
            var headerPanel = BuildHeader();
            rootGrid.Children.Add(headerPanel);
            // Children[Count - 1] is the element added on the line before, so each section lands
            // in the row its comment names.
            Grid.SetRow(rootGrid.Children[rootGrid.Children.Count - 1], 0);

            // 2. Search & Filter Bar
            var filterBar = BuildFilterBar();
            rootGrid.Children.Add(filterBar);
            Grid.SetRow(rootGrid.Children[rootGrid.Children.Count - 1], 1);

            // 3. DataGrid Table Area
            var dataGridSection = BuildDataGridSection();
            rootGrid.Children.Add(dataGridSection);
            Grid.SetRow(rootGrid.Children[rootGrid.Children.Count - 1], 2);

            // 4. Actions Toolbar
            var actionsToolbar = BuildActionToolbar();
            rootGrid.Children.Add(actionsToolbar);
            Grid.SetRow(rootGrid.Children[rootGrid.Children.Count - 1], 3);

            // 5. Footer Section
            var footer = BuildFooter();
            rootGrid.Children.Add(footer);
            Grid.SetRow(rootGrid.Children[rootGrid.Children.Count - 1], 4);

            // Content is assigned only after all five sections are in the grid.
            Content = rootGrid;
            BrandWindowStyle.Apply(this, true);

            // Load data on open
            Loaded += (s, e) => RefreshData();
        }

        // --- Layout Builders ---

        private UIElement BuildHeader()
        {
            // The header has only a bottom border, which separates it from the filter bar.
            var border = new Border
            {
                Background = Brushes.White,
                BorderBrush = BorderBrushColor,
                BorderThickness = new Thickness(0, 0, 0, 1),
                Padding = new Thickness(24, 16, 24, 16)
            };

            var dock = new DockPanel();

            // Statistics badges on the right
            var statsPanel = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            // In a DockPanel the last child added fills the remaining space. The badges are docked
            // right and added first, so the title panel added later takes the left side.
            DockPanel.SetDock(statsPanel, DockRightOrLeft(right: true));

            // The zero counts are placeholders until the first RefreshData. Each badge gets its
            // own colour, and CreateStatBadge derives a tinted background from it.
            _txtStatTotal = CreateStatBadge("总数: 0", Color.FromRgb(17, 20, 17));
            _txtStatEnabled = CreateStatBadge("已启用: 0", Color.FromRgb(56, 161, 105)); // Success green
            _txtStatDisabled = CreateStatBadge("已停用: 0", Color.FromRgb(160, 174, 192)); // Grey
            _txtStatUnsynced = CreateStatBadge("待同步: 0", Color.FromRgb(221, 107, 32)); // Warning Orange

            statsPanel.Children.Add(_txtStatTotal);
            statsPanel.Children.Add(_txtStatEnabled);
            statsPanel.Children.Add(_txtStatDisabled);
            statsPanel.Children.Add(_txtStatUnsynced);
            dock.Children.Add(statsPanel);

            // Title on the left
            var titlePanel = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            var txtTitle = new TextBlock
            {
                Text = "本地字库与专业术语编辑器 (MSGL)",
                FontSize = 18,
                FontWeight = FontWeights.Bold,
                Foreground = TextDarkBrush
            };
            var txtSubTitle = new TextBlock
            {
                Text = "0 毫秒极速匹配 · 0 积分消耗 · 停用条目自动忽略 · 编辑后标记待同步回流",
                FontSize = 12,
                Foreground = TextMutedBrush,
                Margin = new Thickness(0, 4, 0, 0)
            };
            titlePanel.Children.Add(txtTitle);
            titlePanel.Children.Add(txtSubTitle);
            // Added last, the title panel is the fill child and takes the width the badges leave.
            dock.Children.Add(titlePanel);

            border.Child = dock;
            return border;
        }

        /// <summary>
        /// The background reuses the text colour's RGB at alpha 28 of 255, about 11% opacity. For
        /// the green badge (56,161,105) this gives a pale green behind darker green text.
        /// </summary>
        private TextBlock CreateStatBadge(string text, Color color)
        {
            return new TextBlock
            {
                Text = text,
                FontSize = 12,
                FontWeight = FontWeights.SemiBold,
                Foreground = new SolidColorBrush(color),
                Background = new SolidColorBrush(Color.FromArgb(28, color.R, color.G, color.B)),
                Padding = new Thickness(10, 4, 10, 4),
                Margin = new Thickness(6, 0, 0, 0)
            };
        }

        /// <summary>
        /// Builds the row of search and filter controls. Each control is wired straight to
        /// RefreshData, so there is no apply button.
        /// </summary>
        private UIElement BuildFilterBar()
        {
            var border = new Border
            {
                Background = Brushes.White,
                BorderBrush = BorderBrushColor,
                BorderThickness = new Thickness(0, 0, 0, 1),
                Padding = new Thickness(24, 12, 24, 12)
            };

            // A WrapPanel moves controls onto a second line when the window is too narrow, such as
            // at the 800-pixel minimum width.
            var panel = new WrapPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };

            // Search keyword
            panel.Children.Add(new TextBlock { Text = "查找:", FontSize = 13, Foreground = TextDarkBrush, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0) });
            _txtSearch = new TextBox
            {
                Width = 220,
                Height = 32,
                VerticalContentAlignment = VerticalAlignment.Center,
                Padding = new Thickness(8, 0, 8, 0),
                FontSize = 13,
                BorderBrush = BorderBrushColor,
                Margin = new Thickness(0, 0, 16, 0)
            };
            // Each keystroke runs a full RefreshData, which reads all entries, recounts the badges
            // and searches again.
            _txtSearch.TextChanged += (s, e) => RefreshData();
            panel.Children.Add(_txtSearch);

            // Domain Filter
            panel.Children.Add(new TextBlock { Text = "行业:", FontSize = 13, Foreground = TextDarkBrush, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0) });
            _cboDomainFilter = new ComboBox
            {
                Width = 140,
                Height = 32,
                VerticalContentAlignment = VerticalAlignment.Center,
                FontSize = 13,
                BorderBrush = BorderBrushColor,
                Margin = new Thickness(0, 0, 16, 0)
            };
            // Content is only what the user sees; RefreshData passes the Tag string to the search,
            // including "all" for the first item.
            _cboDomainFilter.Items.Add(new ComboBoxItem { Content = "全部行业", Tag = "all" });
            _cboDomainFilter.Items.Add(new ComboBoxItem { Content = "通用工程 (general)", Tag = "general" });
            _cboDomainFilter.Items.Add(new ComboBoxItem { Content = "机械工程 (mechanical)", Tag = "mechanical" });
            _cboDomainFilter.Items.Add(new ComboBoxItem { Content = "土木建筑 (civil)", Tag = "civil" });
            _cboDomainFilter.Items.Add(new ComboBoxItem { Content = "暖通给排水 (hvac)", Tag = "hvac" });
            _cboDomainFilter.Items.Add(new ComboBoxItem { Content = "电气自动化 (electrical)", Tag = "electrical" });
            // The index is set before SelectionChanged is attached, so the default selection does
            // not trigger a refresh before the grid exists.
            _cboDomainFilter.SelectedIndex = 0;
            _cboDomainFilter.SelectionChanged += (s, e) => RefreshData();
            panel.Children.Add(_cboDomainFilter);

            // Status Filter
            panel.Children.Add(new TextBlock { Text = "状态:", FontSize = 13, Foreground = TextDarkBrush, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0) });
            _cboStatusFilter = new ComboBox
            {
                Width = 110,
                Height = 32,
                VerticalContentAlignment = VerticalAlignment.Center,
                FontSize = 13,
                BorderBrush = BorderBrushColor,
                Margin = new Thickness(0, 0, 16, 0)
            };
            _cboStatusFilter.Items.Add(new ComboBoxItem { Content = "全部状态", Tag = "all" });
            _cboStatusFilter.Items.Add(new ComboBoxItem { Content = "仅已启用", Tag = "enabled" });
            _cboStatusFilter.Items.Add(new ComboBoxItem { Content = "仅已停用", Tag = "disabled" });
            _cboStatusFilter.SelectedIndex = 0;
            _cboStatusFilter.SelectionChanged += (s, e) => RefreshData();
            panel.Children.Add(_cboStatusFilter);

            // Sync Filter
            panel.Children.Add(new TextBlock { Text = "同步:", FontSize = 13, Foreground = TextDarkBrush, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0) });
            _cboSyncFilter = new ComboBox
            {
                Width = 110,
                Height = 32,
                VerticalContentAlignment = VerticalAlignment.Center,
                FontSize = 13,
                BorderBrush = BorderBrushColor,
                Margin = new Thickness(0, 0, 16, 0)
            };
            _cboSyncFilter.Items.Add(new ComboBoxItem { Content = "全部同步", Tag = "all" });
            _cboSyncFilter.Items.Add(new ComboBoxItem { Content = "仅待同步", Tag = "unsynced" });
            _cboSyncFilter.Items.Add(new ComboBoxItem { Content = "仅已同步", Tag = "synced" });
            _cboSyncFilter.SelectedIndex = 0;
            _cboSyncFilter.SelectionChanged += (s, e) => RefreshData();
            panel.Children.Add(_cboSyncFilter);

            // Reset Button
            var btnReset = new Button
            {
                Content = "重置筛选",
                Width = 80,
                Height = 32,
                FontSize = 13,
                Background = Brushes.White,
                BorderBrush = BorderBrushColor,
                Foreground = TextDarkBrush,
                Cursor = Cursors.Hand
            };
            // Each assignment can fire its own handler (TextChanged only if the text was
            // non-empty, SelectionChanged only if the index changed). The final RefreshData covers
            // the case where no filter was set, so nothing fired.
            btnReset.Click += (s, e) =>
            {
                _txtSearch.Text = string.Empty;
                _cboDomainFilter.SelectedIndex = 0;
                _cboStatusFilter.SelectedIndex = 0;
                _cboSyncFilter.SelectedIndex = 0;
                RefreshData();
            };
            panel.Children.Add(btnReset);

            border.Child = panel;
            return border;
        }

        /// <summary>
        /// Wraps the table in a padded border on the light background. The padding has no bottom
        /// edge so the toolbar sits directly below.
        /// </summary>
        private UIElement BuildDataGridSection()
        {
            var wrap = new Border
            {
                Padding = new Thickness(24, 16, 24, 0),
                Background = BgLightBrush
            };

            // The grid is read-only with single selection, so SelectedItem is the only target for
            // edit, toggle and delete. Changes happen only through dialogs and toolbar actions.
            _dataGrid = new DataGrid
            {
                AutoGenerateColumns = false,
                CanUserAddRows = false,
                CanUserDeleteRows = false,
                IsReadOnly = true,
                SelectionMode = DataGridSelectionMode.Single,
                GridLinesVisibility = DataGridGridLinesVisibility.Horizontal,
                HorizontalGridLinesBrush = new SolidColorBrush(Color.FromRgb(237, 242, 247)),
                RowBackground = Brushes.White,
                AlternatingRowBackground = new SolidColorBrush(Color.FromRgb(247, 250, 252)),
                BorderBrush = BorderBrushColor,
                BorderThickness = new Thickness(1),
                RowHeight = 36,
                FontSize = 13,
                Foreground = TextDarkBrush,
                HeadersVisibility = DataGridHeadersVisibility.Column
            };

            // Double click to edit
            _dataGrid.MouseDoubleClick += (s, e) =>
            {
                // MouseDoubleClick fires for a double click anywhere on the grid, including the
                // header or empty space. A selected entry is therefore opened even if the click
                // was not on its row.
                if (_dataGrid.SelectedItem is LocalGlossaryEntry entry)
                {
                    OpenEditDialog(entry);
                }
            };

            // Columns
            // 1. Status
            _dataGrid.Columns.Add(new DataGridTextColumn
            {
                Header = "状态",
                Binding = new System.Windows.Data.Binding("StatusDisplay"),
                Width = new DataGridLength(65)
            });

            // 2. Source Text (Original)
            _dataGrid.Columns.Add(new DataGridTextColumn
            {
                Header = "原文 (Source Text)",
                Binding = new System.Windows.Data.Binding("SourceText"),
                Width = new DataGridLength(2, DataGridLengthUnitType.Star)
            });

            // 3. Translated Text
            _dataGrid.Columns.Add(new DataGridTextColumn
            {
                Header = "译文 (Translation)",
                Binding = new System.Windows.Data.Binding("TranslatedText"),
                Width = new DataGridLength(2, DataGridLengthUnitType.Star)
            });

            // 4. Language Direction
            _dataGrid.Columns.Add(new DataGridTextColumn
            {
                Header = "语言方向",
                Binding = new System.Windows.Data.Binding("LangDisplay"),
                Width = new DataGridLength(110)
            });

            // 5. Domain
            _dataGrid.Columns.Add(new DataGridTextColumn
            {
                Header = "行业领域",
                Binding = new System.Windows.Data.Binding("Domain"),
                Width = new DataGridLength(90)
            });

            // 6. Hit Count
            _dataGrid.Columns.Add(new DataGridTextColumn
            {
                Header = "命中",
                Binding = new System.Windows.Data.Binding("HitCount"),
                Width = new DataGridLength(55)
            });

            // 7. Sync Status
            _dataGrid.Columns.Add(new DataGridTextColumn
            {
                Header = "同步状态",
                Binding = new System.Windows.Data.Binding("SyncDisplay"),
                Width = new DataGridLength(80)
            });

            // 8. Updated At
            _dataGrid.Columns.Add(new DataGridTextColumn
            {
                Header = "最后更新",
                Binding = new System.Windows.Data.Binding("UpdatedAt"),
                Width = new DataGridLength(150)
            });

            // The columns bind to LocalGlossaryEntry properties by name. A misspelled name in a
            // Binding leaves that column empty instead of throwing.
            wrap.Child = _dataGrid;
            return wrap;
        }

        /// <summary>
        /// The right panel is docked right and added first, and the left panel, added last, fills
        /// the rest. This follows the same DockPanel rule as the header.
        /// </summary>
        private UIElement BuildActionToolbar()
        {
            var dock = new DockPanel
            {
                Margin = new Thickness(24, 12, 24, 12)
            };

            // Right side buttons
            var rightPanel = new StackPanel { Orientation = Orientation.Horizontal };
            DockPanel.SetDock(rightPanel, DockRightOrLeft(right: true));

            // The manager rereads its store, and the refresh then shows whatever it now holds,
            // including the counts and the domain list.
            var btnReload = CreateButton("↻ 重新加载", Color.FromRgb(104, 109, 104), Brushes.White);
            btnReload.Click += (s, e) =>
            {
                LocalGlossaryManager.Instance.ReloadFromDisk();
                RefreshData();
            };
            rightPanel.Children.Add(btnReload);

            var btnClose = CreateButton("关闭", Color.FromRgb(246, 246, 242), TextDarkBrush);
            btnClose.Click += (s, e) => Close();
            rightPanel.Children.Add(btnClose);

            dock.Children.Add(rightPanel);

            // Left side buttons
            var leftPanel = new StackPanel { Orientation = Orientation.Horizontal };

            // isPrimary makes this button bold and removes its border so it stands out from the
            // others.
            var btnAdd = CreateButton("+ 新增条目", Color.FromRgb(255, 84, 10), Brushes.White, isPrimary: true);
            btnAdd.Click += (s, e) => OpenAddDialog();
            leftPanel.Children.Add(btnAdd);

            var btnEdit = CreateButton("✏️ 编辑", Color.FromRgb(255, 84, 10), Brushes.White);
            btnEdit.Click += (s, e) =>
            {
                if (_dataGrid.SelectedItem is LocalGlossaryEntry entry)
                {
                    OpenEditDialog(entry);
                }
                else
                {
                    BrandMessageBox.Show("请先在列表中选中要编辑的词库条目。", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
                }
            };
            leftPanel.Children.Add(btnEdit);

            // Toggles the selected entry: it asks the manager to set the opposite of the IsEnabled
            // value shown in that row.
            var btnToggle = CreateButton("🔄 启用/停用", Color.FromRgb(104, 109, 104), Brushes.White);
            btnToggle.Click += (s, e) =>
            {
                if (_dataGrid.SelectedItem is LocalGlossaryEntry entry)
                {
                    bool newState = !entry.IsEnabled;
                    // The entry is identified by CompositeKey, not by the row object. The manager
                    // looks it up again, so a row left over from an earlier refresh still targets
                    // the right entry.
                    var result = LocalGlossaryManager.Instance.SetEntryEnabled(entry.CompositeKey, newState);
                    // On failure the manager's message is shown and no refresh happens, so the
                    // table keeps its old state.
                    if (!result.Success)
                    {
                        BrandMessageBox.Show(result.ErrorMessage, "切换状态失败", MessageBoxButton.OK, MessageBoxImage.Warning);
                    }
                    else
                    {
                        RefreshData();
                    }
                }
                else
                {
                    BrandMessageBox.Show("请先在列表中选中要切换状态的条目。", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
                }
            };
            leftPanel.Children.Add(btnToggle);

            var btnDelete = CreateButton("🗑️ 删除", Color.FromRgb(229, 62, 62), Brushes.White);
            btnDelete.Click += (s, e) =>
            {
                if (_dataGrid.SelectedItem is LocalGlossaryEntry entry)
                {
                    // Only an explicit Yes continues. No or closing the box leaves the entry and
                    // the table unchanged.
                    if (BrandMessageBox.Show($"确定要删除术语 \"{entry.SourceText}\" (译文: {entry.TranslatedText}) 吗？\n删除后无法撤销。", "确认删除", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                    {
                        // Deletes by CompositeKey, like the toggle, and refreshes only when the
                        // manager reports success.
                        var result = LocalGlossaryManager.Instance.DeleteEntry(entry.CompositeKey);
                        if (!result.Success)
                        {
                            BrandMessageBox.Show(result.ErrorMessage, "删除失败", MessageBoxButton.OK, MessageBoxImage.Warning);
                        }
                        else
                        {
                            RefreshData();
                        }
                    }
                }
                else
                {
                    BrandMessageBox.Show("请先在列表中选中要删除的条目。", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
                }
            };
            leftPanel.Children.Add(btnDelete);

            dock.Children.Add(leftPanel);

            return dock;
        }

        /// <summary>
        /// A top-bordered status bar: the visible and total counts on the right, the storage path
        /// on the left.
        /// </summary>
        private UIElement BuildFooter()
        {
            var border = new Border
            {
                Background = Brushes.White,
                BorderBrush = BorderBrushColor,
                BorderThickness = new Thickness(0, 1, 0, 0),
                Padding = new Thickness(24, 8, 24, 8)
            };

            var dock = new DockPanel();

            _txtFooterCount = new TextBlock
            {
                Text = "显示: 0 / 总计: 0",
                FontSize = 12,
                Foreground = TextMutedBrush,
                VerticalAlignment = VerticalAlignment.Center
            };
            // The count is docked right first, so the path added after it fills the rest of the
            // bar. CharacterEllipsis cuts a long path instead of letting it push the count away.
            DockPanel.SetDock(_txtFooterCount, DockRightOrLeft(right: true));
            dock.Children.Add(_txtFooterCount);

            _txtFooterPath = new TextBlock
            {
                Text = "字库文件: " + (LocalGlossaryManager.Instance.StoragePath ?? "默认路径"),
                FontSize = 12,
                Foreground = TextMutedBrush,
                VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            dock.Children.Add(_txtFooterPath);

            border.Child = dock;
            return border;
        }

        /// <summary>
        /// Each call builds a new background brush from bg. All buttons share the border brush and
        /// a 10-pixel right margin that spaces them in their panels.
        /// </summary>
        private Button CreateButton(string text, Color bg, Brush fg, bool isPrimary = false)
        {
            return new Button
            {
                Content = text,
                Height = 36,
                MinWidth = 88,
                Padding = new Thickness(12, 0, 12, 0),
                FontSize = 13,
                FontWeight = isPrimary ? FontWeights.Bold : FontWeights.Normal,
                Background = new SolidColorBrush(bg),
                Foreground = fg,
                BorderBrush = BorderBrushColor,
                BorderThickness = new Thickness(isPrimary ? 0 : 1),
                Cursor = Cursors.Hand,
                Margin = new Thickness(0, 0, 10, 0)
            };
        }

        /// <summary>
        /// Maps a flag to Dock.Right or Dock.Left. It is called only with right: true in this
        /// window.
        /// </summary>
        private static System.Windows.Controls.Dock DockRightOrLeft(bool right)
        {
            return right ? System.Windows.Controls.Dock.Right : System.Windows.Controls.Dock.Left;
        }

        // --- Action Handling & Data Refresh ---

        private void RefreshData()
        {
            // Handlers on the search box can fire while the controls are still being built. Until
            // the grid exists there is nothing to fill, so the method exits.
            if (_dataGrid == null) return;

            // Each input falls back to an "all" or empty value if its control is missing, so a
            // partly built window cannot cause a null error here.
            string keyword = _txtSearch != null ? _txtSearch.Text : string.Empty;
            string domain = GetSelectedTag(_cboDomainFilter);
            string status = GetSelectedTag(_cboStatusFilter);
            string sync = GetSelectedTag(_cboSyncFilter);

            // Three-state status filter: null means no filter, true means only enabled entries,
            // false means only disabled ones.
            bool? isEnabled = null;
            if (status == "enabled") isEnabled = true;
            else if (status == "disabled") isEnabled = false;

            // Query data from LocalGlossaryManager
            var allEntries = LocalGlossaryManager.Instance.GetAllEntries();
            // The domain list is extended from the full entry list, not the filtered one, so
            // choosing a filter does not hide the other domains.
            UpdateDomainFilterItems(allEntries);

            // Update Stats Headers
            int total = allEntries.Count;
            // The badges count the whole glossary and ignore the filters. Disabled is derived, not
            // counted: 10 entries with 7 enabled show 3 disabled.
            int enabledCount = allEntries.Count(e => e.IsEnabled);
            int disabledCount = total - enabledCount;
            int unsyncedCount = allEntries.Count(e => !e.SyncedToCloud);

            if (_txtStatTotal != null) _txtStatTotal.Text = "总数: " + total;
            if (_txtStatEnabled != null) _txtStatEnabled.Text = "已启用: " + enabledCount;
            if (_txtStatDisabled != null) _txtStatDisabled.Text = "已停用: " + disabledCount;
            if (_txtStatUnsynced != null) _txtStatUnsynced.Text = "待同步: " + unsyncedCount;

            // Search filtered entries
            var items = LocalGlossaryManager.Instance.SearchEntries(keyword, domain, null, null, isEnabled);

            // Filter sync status
            if (sync == "unsynced")
            {
                // The search call gets no sync argument, so the sync filter is applied here in
                // memory, and ToList makes a new list of the matches. With "all", the search
                // result is used as it is.
                items = items.Where(e => !e.SyncedToCloud).ToList();
            }
            else if (sync == "synced")
            {
                items = items.Where(e => e.SyncedToCloud).ToList();
            }

            // A new list is assigned on every refresh, so the table shows a fresh result each
            // time.
            _dataGrid.ItemsSource = items;
            // Shows the visible rows against the unfiltered total. For example, 8 matches in a
            // 120-entry glossary read 当前显示: 8 / 字库总计: 120.
            if (_txtFooterCount != null) _txtFooterCount.Text = $"当前显示: {items.Count} / 字库总计: {total}";
        }

        /// <summary>
        /// Returns "all" when the combo is missing, nothing is selected, or the selected item has
        /// no Tag, so callers see "all" whenever no choice can be read.
        /// </summary>
        private static string GetSelectedTag(ComboBox cbo)
        {
            if (cbo == null) return "all";
            var item = cbo.SelectedItem as ComboBoxItem;
            if (item == null || item.Tag == null) return "all";
            return item.Tag.ToString();
        }

        /// <summary>
        /// Adds a combo item for each domain found in the entries that has no item yet. The
        /// comparison ignores case, and new tags are trimmed and lowercased.
        /// </summary>
        private void UpdateDomainFilterItems(System.Collections.Generic.IEnumerable<LocalGlossaryEntry> entries)
        {
            if (_cboDomainFilter == null || entries == null) return;
            // Existing tags are gathered first, so the built-in domains such as "general" are
            // never added a second time.
            var existing = new System.Collections.Generic.HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (object item in _cboDomainFilter.Items)
            {
                if (item is ComboBoxItem cb && cb.Tag != null)
                    existing.Add(cb.Tag.ToString());
            }

            foreach (var entry in entries)
            {
                // Entries with a null, empty or whitespace-only Domain add nothing to the filter.
                if (string.IsNullOrWhiteSpace(entry.Domain)) continue;
                // " Mechanical " becomes "mechanical" and matches the built-in item. A new domain
                // "Piping" becomes tag "piping" with the label "Piping (现有)".
                string d = entry.Domain.Trim().ToLowerInvariant();
                if (!existing.Contains(d))
                {
                    // Adding to the set at once means several entries with the same domain give
                    // one item. The label uses the spelling of the first entry seen. Items are
                    // only ever added, so a domain stays in the list after its last entry is
                    // deleted, until the window is reopened.
                    existing.Add(d);
                    _cboDomainFilter.Items.Add(new ComboBoxItem { Content = entry.Domain.Trim() + " (现有)", Tag = d });
                }
            }
        }

        /// <summary>
        /// Passing null asks the dialog for a new entry. It opens modally with this window as
        /// owner, and only a true DialogResult refreshes the table.
        /// </summary>
        private void OpenAddDialog()
        {
            var dlg = new GlossaryEntryEditWindow(null) { Owner = this };
            if (dlg.ShowDialog() == true)
            {
                RefreshData();
            }
        }

        /// <summary>
        /// Opens the same dialog with the selected entry. Cancelling it returns without a refresh,
        /// so the table is redrawn only after a confirmed change.
        /// </summary>
        private void OpenEditDialog(LocalGlossaryEntry entry)
        {
            var dlg = new GlossaryEntryEditWindow(entry) { Owner = this };
            if (dlg.ShowDialog() == true)
            {
                RefreshData();
            }
        }
    }
}
