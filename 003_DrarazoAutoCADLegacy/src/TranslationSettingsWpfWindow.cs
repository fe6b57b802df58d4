/*
 * Builds and runs a modal WPF dialog that collects translation settings into the
 * TranslationOptions object exposed as Options. The constructor loads saved settings and consent
 * state from two JSON files under the roaming application-data folder, builds the whole control
 * tree in code, and then pushes the loaded values into the controls. That order matters because
 * ApplySettingsToUi writes to control fields that only BuildUi assigns. On confirm,
 * BtnConfirm_Click may first require consent to the embedded terms, then reads the controls back,
 * clamps the numeric input, maps indices to codes, optionally saves the options and closes with
 * DialogResult true. Each index-to-value mapping helper has a matching inverse, and the shared
 * combo box template and item style are parsed from XAML once and cached in static fields.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using Drarazo.Core.Network;
using Drarazo.Core.Processing;

namespace Drarazo.AutoCAD.Legacy
{
    // ==========================================================
    // WPF 现代化翻译设置面板
    // ==========================================================
    public class TranslationSettingsWpfWindow : Window
    {
        // --- 统一橙黑胶囊主题：背景 #F5F5F2 / 白卡 / 橙主色 / 深字 ---
        private static readonly Color ColorPageBg       = Color.FromRgb(245, 245, 242); // #F5F5F2
        private static readonly Color ColorCardBg       = Colors.White;                  // #FFFFFF
        private static readonly Color ColorPrimaryBlue  = Color.FromRgb(255, 77,  0);   // #FF4D00 主色调
        private static readonly Color ColorPrimaryBlueDeep = Color.FromRgb(217, 67,  0); // #D94300 hover/按下
        private static readonly Color ColorPrimaryBlueLight = Color.FromRgb(255, 241, 232); // #FFF1E8 柔底/选中
        /// <summary>
        /// Same RGB value as ColorPrimaryBlue; it is used for the header badge text and for the
        /// numeric spinner's focused border.
        /// </summary>
        private static readonly Color ColorCyanBrand    = Color.FromRgb(255, 77,  0);   // #FF4D00 品牌存量色（保持字段名）
        private static readonly Color ColorTitleText    = Color.FromRgb(22,  22,  26);  // #16161A
        private static readonly Color ColorSecondaryText = Color.FromRgb(104, 109, 104); // #686D68
        private static readonly Color ColorBorder       = Color.FromRgb(216, 214, 207); // #D8D6CF
        private static readonly Color ColorInputBg      = Colors.White;                  // #FFFFFF
        private static readonly Color ColorInfoBg       = Color.FromRgb(255, 241, 232); // #FFF1E8
        // 深色头栏取色
        private static readonly Color ColorHeaderLeft   = Color.FromRgb(10,  10,  11);
        private static readonly Color ColorHeaderMid    = Color.FromRgb(17,  20,  17);
        private static readonly Color ColorHeaderRight  = Color.FromRgb(27,  27,  32);

        // --- 控件引用 ---
        private ComboBox _cboSourceLang;
        /// <summary>
        /// These control fields stay null until BuildUi assigns them, and ApplySettingsToUi,
        /// SyncPosDetailEnabledState and BtnConfirm_Click read and write them afterwards; some of
        /// those readers null-check them and some do not.
        /// </summary>
        private ComboBox _cboTargetLang;
        private RadioButton _rbReplace;
        private RadioButton _rbBelow;
        private ComboBox _cboPosition;
        private TextBox _txtOffsetRatio;
        /// <summary>
        /// The border that wraps the offset spinner, recovered from the spinner TextBox's Tag, so
        /// SyncPosDetailEnabledState can swap its background between the normal and disabled input
        /// colours.
        /// </summary>
        private Border _offsetSpinnerBorder;
        /// <summary>
        /// Declared as UIElement but always holds a Border here, which SyncPosDetailEnabledState
        /// detects with a type pattern before restyling it.
        /// </summary>
        private UIElement _posDetailPanel;              // 定位细节面板（方位 + 间距）
        private Action _syncPosDetailState;             // 定位细节面板启停同步
        private TextBox _txtHeightScale;
        private ComboBox _cboColor;
        private ComboBox _cboDomain;
        private CheckBox _chkRemember;
        private CheckBox _chkGlossary;

        /// <summary>执行选项（对外可读结果）。</summary>
        public TranslationOptions Options { get; private set; }

        /// <summary>
        /// Fills Options before any UI exists, so BuildUi and ApplySettingsToUi always have a
        /// non-null options object to work from; LoadSettings falls back to defaults on any read or
        /// parse failure.
        /// </summary>
        public TranslationSettingsWpfWindow()
        {
            // 首先加载持久化的参数以及使用协议状态
            Options = LoadSettings();
            // Consent is read from its own file rather than trusted from the settings file,
            // because a saved settings object can carry an accepted flag from an older terms
            // version.
            Options.TermsAccepted = LoadTermsAccepted();
            // The version string is filled only when consent is current and is left empty
            // otherwise, so downstream code can check either field and reach the same answer.
            Options.TermsVersion = Options.TermsAccepted ? TermsVersion : string.Empty;

            // 构建并装配现代化 UI
            BuildUi();

            // 将读取到的参数初始化到 UI 控件上
            ApplySettingsToUi();

            // 启用橙黑现代胶囊窗口样式
            BrandWindowStyle.Apply(this, enableMinimize: false, enableMaximize: false);
        }

        // ==========================================================
        // 构建界面布局
        // ==========================================================
        private void BuildUi()
        {
            // Builds the full visual tree in code and assigns every control field used later; it
            // also wires the swap, radio, cancel and confirm handlers, and runs
            // SyncPosDetailEnabledState once so the placement panel starts dimmed while Replace is
            // checked.
            Title = "启图CAD翻译 · 参数设置";
            Width = 400;
            // Equal Min and Max pin the width at 400; the height follows the content through
            // SizeToContent, so adding a card makes the window taller.
            MinWidth = 400; MaxWidth = 400;
            SizeToContent = SizeToContent.Height;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            ResizeMode = ResizeMode.NoResize;
            // 无边框阴影窗
            WindowStyle = WindowStyle.None;
            // WPF accepts AllowsTransparency only together with WindowStyle.None, so these two
            // settings go as a pair; the transparent background lets the rounded, shadowed border
            // define the visible shape.
            AllowsTransparency = true;
            Background = Brushes.Transparent;
            // 中英文混排字体
            FontFamily = new FontFamily("Microsoft YaHei UI, Segoe UI");
            // Pixel snapping and layout rounding keep the 1-pixel borders and thin strokes from
            // blurring across two device pixels.
            SnapsToDevicePixels = true;
            UseLayoutRounding = true;

            // 外部容器（阴影边距）
            var outer = new Grid { Margin = new Thickness(4) };
            // The outer grid's 4-pixel margin keeps transparent space between the window edge and
            // the shadowed border inside it.
            Content = outer;

            // 外部阴影面板
            var shader = new Border
            {
                Background = new SolidColorBrush(ColorPageBg),
                BorderBrush = new SolidColorBrush(ColorBorder),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(10),
                ClipToBounds = true,
                Effect = new System.Windows.Media.Effects.DropShadowEffect
                {
                    Color = Colors.Black,
                    BlurRadius = 14,
                    ShadowDepth = 5,
                    Opacity = 0.26,
                    Direction = 270
                }
            };
            // ClipToBounds clips to the rectangular bounds and not to the rounded corners, which
            // is why the header and the bottom bar carry their own top and bottom corner radii.
            outer.Children.Add(shader);

            // 主卡片内容网格
            var grid = new Grid();
            // Row 0 is a fixed 52-pixel header, while the content and bottom rows size to their
            // children, so with SizeToContent the window height equals 52 plus both auto rows plus
            // the margins.
            grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(52) }); // 头部
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });    // 内容区
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });    // 底部操作栏
            shader.Child = grid;

            // 1. 深色头部 (可拖拽)
            var header = new Border
            {
                Background = new LinearGradientBrush(ColorHeaderLeft, ColorHeaderRight, new Point(0, 0), new Point(1, 0)),
                CornerRadius = new CornerRadius(10, 10, 0, 0),
                Padding = new Thickness(12, 0, 8, 0),
                ClipToBounds = true
            };
            // With no system title bar, dragging the header is the only way to move the window;
            // DragMove throws unless the left button is down, which is why the button state is
            // checked first.
            header.MouseDown += (s, e) => { if (e.LeftButton == MouseButtonState.Pressed) DragMove(); };
            Grid.SetRow(header, 0);
            grid.Children.Add(header);

            var headerGrid = new Grid();
            // Three header columns: the title block takes the remaining width, the slogan sizes to
            // its text, and the last 26-pixel column holds the 24-pixel close button.
            headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(26, GridUnitType.Pixel) });
            // The header content is whatever WithHeaderBrandMark returns for this grid, so the
            // grid is built fully before it is placed.
            header.Child = BrandWindowStyle.WithHeaderBrandMark(headerGrid);

            // 头部左侧：品牌徽标与产品名排列在同一行
            var titleStack = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            var brandRow = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };

            // The badge uses the brand orange at low alpha, 38 for the fill and 102 for the
            // outline, so the dark header shows through it.
            var aiBadgeBorder = new Border
            {
                Background = new SolidColorBrush(Color.FromArgb(38, 255, 77, 0)),
                BorderBrush = new SolidColorBrush(Color.FromArgb(102, 255, 77, 0)),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(5),
                Padding = new Thickness(5, 2, 5, 2),
                Margin = new Thickness(0, 0, 7, 0)
            };
            var aiBadge = new TextBlock
            {
                Text = "DRARAZO AI",
                FontSize = 9.0,
                FontWeight = FontWeights.Bold,
                Foreground = new SolidColorBrush(ColorCyanBrand),
                VerticalAlignment = VerticalAlignment.Center
            };
            aiBadgeBorder.Child = aiBadge;
            brandRow.Children.Add(aiBadgeBorder);

            var appName = new TextBlock
            {
                Text = "启图CAD翻译",
                FontSize = 13.5,
                FontWeight = FontWeights.Bold,
                Foreground = Brushes.White,
                VerticalAlignment = VerticalAlignment.Center
            };
            brandRow.Children.Add(appName);
            titleStack.Children.Add(brandRow);

            var version = new TextBlock
            {
                Text = "专业翻译大模型 V2.0",
                FontSize = 9.5,
                Foreground = new SolidColorBrush(Color.FromRgb(214, 210, 200)),
                Margin = new Thickness(0, 2, 0, 0)
            };
            titleStack.Children.Add(version);
            Grid.SetColumn(titleStack, 0);
            headerGrid.Children.Add(titleStack);

            // 头栏标语
            var slogan = new TextBlock
            {
                Text = "跨越语言边界",
                FontSize = 12.0,
                FontWeight = FontWeights.Bold,
                Foreground = new SolidColorBrush(ColorPrimaryBlue),
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(4, 0, 6, 0)
            };
            Grid.SetColumn(slogan, 1);
            headerGrid.Children.Add(slogan);

            // 关闭按钮
            var btnClose = new Button
            {
                Content = "✕",
                FontSize = 14.0,
                Width = 24,
                Height = 24,
                Foreground = new SolidColorBrush(Color.FromRgb(148, 163, 184)),
                Background = Brushes.Transparent,
                BorderThickness = new Thickness(0),
                Cursor = Cursors.Hand,
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Right
            };
            // A corner radius of 12 on a 24 by 24 button makes the hover background a full circle.
            btnClose.Template = CreateRoundedButtonTemplate(12);
            btnClose.Click += (s, e) =>
            {
                // A false DialogResult tells the caller the dialog was dismissed without
                // confirming, so Options is never read as a confirmed result on this path.
                DialogResult = false;
                Close();
            };
            // The hover colours are set in code; because the rounded template binds its background
            // layer to the button's Background, the change shows at once, on top of the template's
            // own dark hover overlay.
            btnClose.MouseEnter += (s, e) =>
            {
                btnClose.Foreground = Brushes.White;
                btnClose.Background = new SolidColorBrush(Color.FromArgb(40, 255, 255, 255));
            };
            btnClose.MouseLeave += (s, e) =>
            {
                // Leave restores the exact grey foreground and transparent background that the
                // button was created with.
                btnClose.Foreground = new SolidColorBrush(Color.FromRgb(148, 163, 184));
                btnClose.Background = Brushes.Transparent;
            };
            Grid.SetColumn(btnClose, 2);
            headerGrid.Children.Add(btnClose);

            // 2. 内部设置卡片面板
            var contentPanel = new StackPanel { Margin = new Thickness(8, 5, 8, 3) };
            // Cards are added to this panel in the order CreateSectionCard is called, so the call
            // sequence below sets the visual order from top to bottom.
            Grid.SetRow(contentPanel, 1);
            grid.Children.Add(contentPanel);

            // --- 模块 A：翻译语言设置 (双向切换) ---
            var langCard = CreateSectionCard(contentPanel, UiAssets.IconLanguage, "语言设置", subtitle: "双向翻译");

            // A 32-pixel middle column holds the swap button between two equal star columns, so
            // both language combos stay the same width.
            var langGrid = new Grid { Margin = new Thickness(0, 3, 0, 0) };
            langGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            langGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(32, GridUnitType.Pixel) });
            langGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            var leftCol = new StackPanel();
            leftCol.Children.Add(new TextBlock { Text = "源语言", FontSize = 10.5, Foreground = new SolidColorBrush(ColorSecondaryText), Margin = new Thickness(0, 0, 0, 2) });
            // The source list comes from LanguageDefinitions.SourceLanguages and starts on its
            // first entry; ApplySettingsToUi later replaces that selection with the saved
            // language.
            _cboSourceLang = CreateLangComboBox(LanguageDefinitions.SourceLanguages);
            _cboSourceLang.HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch;
            leftCol.Children.Add(_cboSourceLang);
            Grid.SetColumn(leftCol, 0);
            langGrid.Children.Add(leftCol);

            // The 16-pixel top margin pushes the swap button down past the small labels so it
            // lines up with the combo boxes rather than with the label row.
            var btnSwap = new Button
            {
                Content = "⇄",
                FontSize = 13,
                FontWeight = FontWeights.Bold,
                Width = 26,
                Height = 26,
                Margin = new Thickness(0, 16, 0, 0),
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Background = new SolidColorBrush(ColorPrimaryBlueLight),
                Foreground = new SolidColorBrush(ColorPrimaryBlue),
                BorderBrush = new SolidColorBrush(ColorBorder),
                BorderThickness = new Thickness(1),
                Cursor = Cursors.Hand,
                ToolTip = "一键对调源语言与目标语言"
            };
            btnSwap.Template = CreateRoundedButtonTemplate(8);
            btnSwap.Click += BtnSwap_Click;
            Grid.SetColumn(btnSwap, 1);
            langGrid.Children.Add(btnSwap);

            var rightCol = new StackPanel();
            rightCol.Children.Add(new TextBlock { Text = "目标语言", FontSize = 10.5, Foreground = new SolidColorBrush(ColorSecondaryText), Margin = new Thickness(0, 0, 0, 2) });
            // The target list is a separate array from the source list, so entries can differ
            // between the two, and the swap handler looks names up in each list instead of copying
            // indices.
            _cboTargetLang = CreateLangComboBox(LanguageDefinitions.TargetLanguages);
            _cboTargetLang.HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch;
            rightCol.Children.Add(_cboTargetLang);
            Grid.SetColumn(rightCol, 2);
            langGrid.Children.Add(rightCol);

            langCard.Children.Add(langGrid);

            // --- 模块 B：位置布局设置 (单选大胶囊) ---
            var layoutCard = CreateSectionCard(contentPanel, UiAssets.IconPlacement, "译文摆放位置");

            var radioPanel = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(0, 3, 0, 4) };
            // Neither radio sets a GroupName, so WPF groups them by their shared parent panel and
            // checking one unchecks the other; Replace starts checked until saved settings are
            // applied.
            _rbReplace = new RadioButton
            {
                Content = "原地替换",
                IsChecked = true,
                FontSize = 11.5,
                Foreground = new SolidColorBrush(ColorTitleText),
                Margin = new Thickness(0, 0, 14, 0),
                Cursor = Cursors.Hand,
                Template = CreateStyledRadioButtonTemplate()
            };
            _rbBelow = new RadioButton
            {
                Content = "双语对照",
                FontSize = 11.5,
                Foreground = new SolidColorBrush(ColorTitleText),
                Cursor = Cursors.Hand,
                Template = CreateStyledRadioButtonTemplate()
            };
            radioPanel.Children.Add(_rbReplace);
            radioPanel.Children.Add(_rbBelow);
            layoutCard.Children.Add(radioPanel);

            // 定位细节面板：相对排布方位 + 间距倍率
            var posDetailPanel = new Border();
            var posDetailGrid = new Grid();
            // The border is kept through _posDetailPanel so SyncPosDetailEnabledState can dim, pad
            // and disable the whole position and offset block in one place.
            _posDetailPanel = posDetailPanel;
            posDetailPanel.Child = posDetailGrid;
            // Column widths of 1.2 star, an 8-pixel gap and 1 star give the position combo a
            // little more room than the offset spinner.
            posDetailGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.2, GridUnitType.Star) });
            posDetailGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(8, GridUnitType.Pixel) });
            posDetailGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.0, GridUnitType.Star) });

            var posCol = new StackPanel();
            posCol.Children.Add(new TextBlock { Text = "相对排布方位", FontSize = 10.5, Foreground = new SolidColorBrush(ColorSecondaryText), Margin = new Thickness(0, 0, 0, 2) });
            // The order of these four strings is part of the data: MapIndexToPosition reads index
            // 0 as Below, 1 as Above, 2 as Right and 3 as Left, and MapPositionToIndex must match.
            _cboPosition = CreateModernComboBox(new string[] { "↓ 文本下方", "↑ 文本上方", "→ 文本右侧", "← 文本左侧" });
            _cboPosition.HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch;
            posCol.Children.Add(_cboPosition);
            Grid.SetColumn(posCol, 0);
            posDetailGrid.Children.Add(posCol);

            var offsetCol = new StackPanel();
            offsetCol.Children.Add(new TextBlock { Text = "间距倍率", FontSize = 10.5, Foreground = new SolidColorBrush(ColorSecondaryText), Margin = new Thickness(0, 0, 0, 2) });

            var offsetRow = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            // Spinner bounds of 0.1 to 5.0 in steps of 0.1 apply only to the arrow buttons; typed
            // text is not limited until BtnConfirm_Click clamps it to the same 0.1 to 5.0 range.
            _txtOffsetRatio = CreateNumericSpinner(offsetRow, "1.00", 0.1, 5.0, 0.1, "0.00");
            // CreateNumericSpinner stores its wrapping border in the TextBox's Tag, and this cast
            // recovers it for later enable and disable styling.
            _offsetSpinnerBorder = _txtOffsetRatio.Tag as Border;

            var offsetUnit = new TextBlock { Text = "倍字高", FontSize = 10, Foreground = new SolidColorBrush(ColorSecondaryText), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(5, 0, 0, 0) };
            offsetRow.Children.Add(offsetUnit);

            offsetCol.Children.Add(offsetRow);
            Grid.SetColumn(offsetCol, 2);
            posDetailGrid.Children.Add(offsetCol);

            layoutCard.Children.Add(posDetailPanel);

            _syncPosDetailState = SyncPosDetailEnabledState;
            // Only Checked needs a handler: checking one radio unchecks the other, and the radio
            // that becomes checked raises Checked, so every switch reaches
            // SyncPosDetailEnabledState.
            _rbReplace.Checked += (s, e) => SyncPosDetailEnabledState();
            _rbBelow.Checked += (s, e) => SyncPosDetailEnabledState();
            // The first sync runs while Replace is checked, so the placement panel starts dimmed
            // and disabled until Bilingual is chosen or loaded.
            SyncPosDetailEnabledState();

            // --- 模块 C：字体与颜色样式 ---
            var appearanceCard = CreateSectionCard(contentPanel, UiAssets.IconFontColor, "字体与颜色");

            var appGrid = new Grid { Margin = new Thickness(0, 3, 0, 0) };
            appGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            appGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(8, GridUnitType.Pixel) });
            // The colour column gets 1.2 star against 1 star for the scale spinner because the
            // colour names are longer than the spinner's fixed 80 pixels.
            appGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.2, GridUnitType.Star) });

            var scaleCol = new StackPanel();
            scaleCol.Children.Add(new TextBlock { Text = "字号缩放倍率", FontSize = 10.5, Foreground = new SolidColorBrush(ColorSecondaryText), Margin = new Thickness(0, 0, 0, 2) });

            var scaleRow = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            // Height scale spinner range 0.2 to 3.0 in steps of 0.05, which BtnConfirm_Click
            // repeats as its clamp range; the two must be changed together.
            _txtHeightScale = CreateNumericSpinner(scaleRow, "1.00", 0.2, 3.0, 0.05, "0.00");
            scaleRow.Children.Add(new TextBlock { Text = "倍", FontSize = 10, Foreground = new SolidColorBrush(ColorSecondaryText), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(5, 0, 0, 0) });

            scaleCol.Children.Add(scaleRow);
            Grid.SetColumn(scaleCol, 0);
            appGrid.Children.Add(scaleCol);

            var colorCol = new StackPanel();
            colorCol.Children.Add(new TextBlock { Text = "译文文字颜色", FontSize = 10.5, Foreground = new SolidColorBrush(ColorSecondaryText), Margin = new Thickness(0, 0, 0, 2) });
            _cboColor = CreateColorComboBox();
            _cboColor.HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch;
            colorCol.Children.Add(_cboColor);
            Grid.SetColumn(colorCol, 2);
            appGrid.Children.Add(colorCol);

            appearanceCard.Children.Add(appGrid);

            // --- 模块 D：专业工程行业 ---
            var domainCard = CreateSectionCard(contentPanel, UiAssets.IconIndustry, "专业工程行业");

            // Domain entries are added in a fixed order that MapDomainCode and MapDomainToIndex
            // rely on.
            _cboDomain = CreateDomainComboBox();
            _cboDomain.HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch;
            _cboDomain.Margin = new Thickness(0, 3, 0, 0);
            domainCard.Children.Add(_cboDomain);

            // --- 底部功能操作区 ---
            var bottomBar = new Border
            {
                Background = Brushes.White,
                BorderBrush = new SolidColorBrush(ColorBorder),
                BorderThickness = new Thickness(0, 1, 0, 0),
                CornerRadius = new CornerRadius(0, 0, 9, 9),
                Padding = new Thickness(8, 6, 8, 8)
            };
            // The bottom bar's bottom radius of 9 sits inside the outer border's radius of 10, so
            // the 1-pixel outer stroke does not leave a gap at the rounded corners.
            Grid.SetRow(bottomBar, 2);
            grid.Children.Add(bottomBar);

            var bottomStack = new StackPanel();
            bottomBar.Child = bottomStack;

            // 勾选项
            var checksStack = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 6) };
            // Remember starts unchecked on every opening and is not restored from settings, so a
            // choice is saved only when the box is ticked in that session.
            _chkRemember = new CheckBox
            {
                Content = "记住偏好",
                IsChecked = false,
                FontSize = 10.5,
                Foreground = new SolidColorBrush(ColorTitleText),
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 10, 0),
                Cursor = Cursors.Hand,
                Template = CreateStyledCheckBoxTemplate()
            };
            checksStack.Children.Add(_chkRemember);

            int glossaryCount = 0;
            // Any exception from the glossary manager leaves the count at 0, so the dialog still
            // opens; the count is read once here and shown in the label unchanged for the life of
            // the window.
            try { glossaryCount = LocalGlossaryManager.Instance.GetEntryCount(); } catch { }
            // Starts checked, but ApplySettingsToUi overwrites this with
            // Options.EnableLocalGlossary, so the visible default is the saved or default option
            // value.
            _chkGlossary = new CheckBox
            {
                Content = $"复用本地字库 ({glossaryCount})",
                IsChecked = true,
                FontSize = 10.5,
                Foreground = new SolidColorBrush(ColorPrimaryBlue),
                FontWeight = FontWeights.SemiBold,
                VerticalAlignment = VerticalAlignment.Center,
                ToolTip = "优先匹配本地已翻译过的工程技术词汇，0积分消耗极速写回",
                Cursor = Cursors.Hand,
                Template = CreateStyledCheckBoxTemplate()
            };
            checksStack.Children.Add(_chkGlossary);
            bottomStack.Children.Add(checksStack);

            // 确认按钮
            var btnGrid = new Grid();
            // Cancel gets a fixed 64-pixel column, then a 6-pixel gap, and the confirm button
            // stretches across the rest.
            btnGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(64, GridUnitType.Pixel) });
            btnGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(6, GridUnitType.Pixel) });
            btnGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            // IsCancel makes Escape raise this button's Click, so Escape follows the same path as
            // clicking Cancel and sets DialogResult false.
            var btnCancel = new Button
            {
                Content = "取消",
                Height = 28,
                FontSize = 11.0,
                Background = new SolidColorBrush(ColorPageBg),
                Foreground = new SolidColorBrush(ColorSecondaryText),
                BorderBrush = new SolidColorBrush(ColorBorder),
                BorderThickness = new Thickness(1),
                Cursor = Cursors.Hand,
                IsCancel = true
            };
            btnCancel.Template = CreateRoundedButtonTemplate(8);
            btnCancel.Click += (s, e) =>
            {
                DialogResult = false;
                Close();
            };
            Grid.SetColumn(btnCancel, 0);
            btnGrid.Children.Add(btnCancel);

            // IsDefault makes Enter raise this Click, so Enter goes through BtnConfirm_Click and
            // may open the terms window before the dialog closes.
            var btnOk = new Button
            {
                Content = "确定并开始框选 →",
                Height = 28,
                FontSize = 11.0,
                FontWeight = FontWeights.SemiBold,
                Background = new LinearGradientBrush(ColorPrimaryBlue, ColorPrimaryBlueDeep, new Point(0, 0), new Point(1, 0)),
                Foreground = Brushes.White,
                BorderThickness = new Thickness(0),
                Cursor = Cursors.Hand,
                Padding = new Thickness(8, 0, 8, 0),
                HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch,
                IsDefault = true
            };
            btnOk.Template = CreateRoundedButtonTemplate(8);
            btnOk.Click += BtnConfirm_Click;
            Grid.SetColumn(btnOk, 2);
            btnGrid.Children.Add(btnOk);

            bottomStack.Children.Add(btnGrid);
        }

        /// <summary>
        /// Shows and enables the position and spacing controls only in Bilingual mode; the null
        /// checks let it run before every control exists. In Replace mode the panel gets a grey
        /// backdrop, 4 by 3 padding and 0.4 opacity, and in Bilingual mode it becomes transparent
        /// with no padding at full opacity.
        /// </summary>
        private void SyncPosDetailEnabledState()
        {
            // A null IsChecked counts as not bilingual, so anything other than an explicit true
            // dims the panel.
            bool below = _rbBelow != null && _rbBelow.IsChecked == true;
            if (_posDetailPanel != null)
            {
                if (_posDetailPanel is Border posDetailBorder)
                {
                    posDetailBorder.Background = below
                        ? Brushes.Transparent
                        : new SolidColorBrush(Color.FromRgb(238, 239, 234));
                    posDetailBorder.CornerRadius = new CornerRadius(6);
                    posDetailBorder.Padding = below ? new Thickness(0) : new Thickness(4, 3, 4, 3);
                }

                // Opacity shows the state and IsEnabled blocks input; both follow the same flag so
                // the panel never looks active while it rejects clicks.
                _posDetailPanel.Opacity = below ? 1.0 : 0.4;
                _posDetailPanel.IsEnabled = below;
            }
            if (_cboPosition != null) _cboPosition.IsEnabled = below;
            if (_txtOffsetRatio != null) _txtOffsetRatio.IsEnabled = below;
            // The spinner border has a locally set Background that IsEnabled does not change, so
            // the disabled colour is swapped in by hand here.
            if (_offsetSpinnerBorder != null)
            {
                _offsetSpinnerBorder.Background = new SolidColorBrush(below ? ColorInputBg : ColorInputDisabledBg);
                _offsetSpinnerBorder.IsEnabled = below;
            }
        }

        // 禁用态输入框底色
        private static readonly Color ColorInputDisabledBg = Color.FromRgb(238, 239, 234);

        // ==========================================================
        // 辅助视图组件构建
        // ==========================================================
        private StackPanel CreateSectionCard(StackPanel parentContainer, ImageSource iconSource, string title, string subtitle = null)
        {
            // Creates one white card, adds it to parentContainer immediately and returns the inner
            // stack that already holds the header row, so callers append their controls under the
            // title. A null icon becomes a plain light-orange circle, and a null or empty subtitle
            // is left out.
            var cardBorder = new Border
            {
                Background = Brushes.White,
                BorderBrush = new SolidColorBrush(ColorBorder),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(7, 4, 7, 4),
                Margin = new Thickness(0, 0, 0, 3)
            };

            var innerStack = new StackPanel();

            var headerRow = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };

            // 图标
            var iconCircle = new Border
            {
                Width = 18,
                Height = 18,
                Margin = new Thickness(0, 0, 6, 0),
                VerticalAlignment = VerticalAlignment.Center
            };
            if (iconSource != null)
            {
                var imgControl = new Image
                {
                    Source = iconSource,
                    Width = 18,
                    Height = 18,
                    Stretch = Stretch.Uniform
                };
                // High-quality scaling is requested because icon bitmaps drawn into an 18-pixel
                // box would otherwise be resampled with the default, coarser mode.
                System.Windows.Media.RenderOptions.SetBitmapScalingMode(imgControl, System.Windows.Media.BitmapScalingMode.HighQuality);
                iconCircle.Child = imgControl;
            }
            else
            {
                iconCircle.Background = new SolidColorBrush(ColorPrimaryBlueLight);
                // A radius of 9 on an 18 by 18 border turns the placeholder into a full circle
                // when no icon is given.
                iconCircle.CornerRadius = new CornerRadius(9);
            }
            headerRow.Children.Add(iconCircle);

            headerRow.Children.Add(new TextBlock { Text = title, FontSize = 12, FontWeight = FontWeights.Bold, Foreground = new SolidColorBrush(ColorTitleText), VerticalAlignment = VerticalAlignment.Center });

            if (!string.IsNullOrEmpty(subtitle))
            {
                headerRow.Children.Add(new TextBlock { Text = subtitle, FontSize = 9.5, Foreground = new SolidColorBrush(ColorSecondaryText), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(6, 0, 0, 0) });
            }

            innerStack.Children.Add(headerRow);

            cardBorder.Child = innerStack;
            // The card is attached here instead of by the caller, which is why the order of
            // CreateSectionCard calls alone decides card order.
            parentContainer.Children.Add(cardBorder);

            return innerStack;
        }

        // 缓存自定义 ComboBox 模板、样式以提升速度
        private static ControlTemplate _cachedComboBoxTemplate = null;
        /// <summary>
        /// Static caches let every combo box in every instance of this window share one parsed
        /// template and one item style; null means not parsed yet in this process.
        /// </summary>
        private static Style _cachedComboBoxItemStyle = null;

        /// <summary>
        /// Returns the shared ComboBox template, parsing the XAML below only on the first call; a
        /// parse failure throws out of BuildUi and so out of the constructor.
        /// </summary>
        private static ControlTemplate GetModernComboBoxTemplate()
        {
            if (_cachedComboBoxTemplate != null) return _cachedComboBoxTemplate;

            // In the template, the ToggleButton's IsChecked binds two-way to IsDropDownOpen so a
            // click opens the popup. Its Tag carries the border colour, which the keyboard-focus
            // trigger turns orange. The ContentSite ignores hit testing so clicks reach the
            // toggle, and the StackPanel marked IsItemsHost receives the generated items.
            string xaml = @"
<ControlTemplate xmlns=""http://schemas.microsoft.com/winfx/2006/xaml/presentation""
                 xmlns:x=""http://schemas.microsoft.com/winfx/2006/xaml""
                 TargetType=""ComboBox"">
    <Grid>
        <ToggleButton Name=""ToggleButton""
                      Focusable=""false""
                      Tag=""#D5D9CD""
                      IsChecked=""{Binding Path=IsDropDownOpen, Mode=TwoWay, RelativeSource={RelativeSource TemplatedParent}}""
                      ClickMode=""Press"">
            <ToggleButton.Template>
                <ControlTemplate TargetType=""ToggleButton"">
                    <Border Name=""Border""
                            Background=""#FFFFFF""
                            BorderBrush=""{Binding Tag, RelativeSource={RelativeSource TemplatedParent}}""
                            BorderThickness=""1""
                            CornerRadius=""8"">
                        <Grid>
                            <Grid.ColumnDefinitions>
                                <ColumnDefinition Width=""*"" />
                                <ColumnDefinition Width=""24"" />
                            </Grid.ColumnDefinitions>
                            <!-- 优雅细线向下 Chevron 箭头 -->
                            <Path Name=""Arrow"" Grid.Column=""1""
                                  HorizontalAlignment=""Center""
                                  VerticalAlignment=""Center""
                                  Data=""M 0,0 L 4.5,4.5 L 9,0""
                                  Stroke=""#686D68""
                                  StrokeThickness=""1.4""
                                  StrokeStartLineCap=""Round""
                                  StrokeEndLineCap=""Round"" />
                        </Grid>
                    </Border>
                    <ControlTemplate.Triggers>
                        <Trigger Property=""IsMouseOver"" Value=""true"">
                            <Setter TargetName=""Border"" Property=""BorderBrush"" Value=""#FF540A"" />
                        </Trigger>
                        <Trigger Property=""IsChecked"" Value=""true"">
                            <Setter TargetName=""Border"" Property=""BorderBrush"" Value=""#FF540A"" />
                        </Trigger>
                        <DataTrigger Binding=""{Binding IsEnabled, RelativeSource={RelativeSource AncestorType=ComboBox}}"" Value=""False"">
                            <Setter TargetName=""Border"" Property=""Background"" Value=""#EEEFEA"" />
                            <Setter TargetName=""Border"" Property=""BorderBrush"" Value=""#D8D6CF"" />
                            <Setter TargetName=""Arrow"" Property=""Stroke"" Value=""#A8ACA8"" />
                        </DataTrigger>
                    </ControlTemplate.Triggers>
                </ControlTemplate>
            </ToggleButton.Template>
        </ToggleButton>
        <ContentPresenter Name=""ContentSite""
                          IsHitTestVisible=""False""
                          Content=""{TemplateBinding SelectionBoxItem}""
                          ContentTemplate=""{TemplateBinding SelectionBoxItemTemplate}""
                          ContentTemplateSelector=""{TemplateBinding ItemTemplateSelector}""
                          Margin=""8,0,24,0""
                          VerticalAlignment=""Center""
                          HorizontalAlignment=""Left"" />
        <Popup Name=""Popup""
               Placement=""Bottom""
               IsOpen=""{TemplateBinding IsDropDownOpen}""
               AllowsTransparency=""True""
               Focusable=""False""
               PopupAnimation=""Slide"">
            <Grid Name=""DropDown""
                  SnapsToDevicePixels=""True""
                  MinWidth=""{TemplateBinding ActualWidth}""
                  MaxHeight=""{TemplateBinding MaxDropDownHeight}"">
                <Border Name=""DropDownBorder""
                        Background=""White""
                        BorderThickness=""1""
                        BorderBrush=""#D5D9CD""
                        CornerRadius=""8""
                        Margin=""0,3,0,4"">
                    <Border.Effect>
                        <DropShadowEffect BlurRadius=""14"" ShadowDepth=""4"" Opacity=""0.12"" Color=""#111411"" />
                    </Border.Effect>
                    <ScrollViewer Margin=""4,4,4,4"" SnapsToDevicePixels=""True"">
                        <StackPanel IsItemsHost=""True"" KeyboardNavigation.DirectionalNavigation=""Contained"" />
                    </ScrollViewer>
                </Border>
            </Grid>
        </Popup>
    </Grid>
    <ControlTemplate.Triggers>
        <Trigger Property=""IsKeyboardFocusWithin"" Value=""true"">
            <Setter TargetName=""ToggleButton"" Property=""Tag"" Value=""#FF540A"" />
        </Trigger>
        <Trigger Property=""IsEnabled"" Value=""False"">
            <Setter Property=""Opacity"" Value=""0.85"" />
        </Trigger>
    </ControlTemplate.Triggers>
</ControlTemplate>";

            // XamlReader.Parse needs the presentation and XAML namespaces declared on the root
            // element, which is why the string carries its own xmlns attributes.
            var template = (ControlTemplate)System.Windows.Markup.XamlReader.Parse(xaml);
            // Stored only after a successful parse, so a failed parse leaves the cache null and
            // the next call tries again.
            _cachedComboBoxTemplate = template;
            return template;
        }

        // 统一下拉项目 ComboBoxItem 样式
        private static Style GetModernComboBoxItemStyle()
        {
            // Same parse-once caching as the template, shared by every combo box that uses this
            // item style.
            if (_cachedComboBoxItemStyle != null) return _cachedComboBoxItemStyle;

            // The IsSelected trigger comes after IsHighlighted, and WPF gives the later trigger
            // priority for the same property, so a selected item keeps its selected background
            // while hovered.
            string xaml = @"
<Style xmlns=""http://schemas.microsoft.com/winfx/2006/xaml/presentation""
       xmlns:x=""http://schemas.microsoft.com/winfx/2006/xaml""
       TargetType=""ComboBoxItem"">
    <Setter Property=""Padding"" Value=""9,7,9,7"" />
    <Setter Property=""FontSize"" Value=""12"" />
    <Setter Property=""Foreground"" Value=""#111411"" />
    <Setter Property=""Template"">
        <Setter.Value>
            <ControlTemplate TargetType=""ComboBoxItem"">
                <Border Name=""ItemBorder"" CornerRadius=""5"" Background=""Transparent"" Padding=""{TemplateBinding Padding}"" Margin=""2,1,2,1"">
                    <ContentPresenter />
                </Border>
                <ControlTemplate.Triggers>
                    <Trigger Property=""IsHighlighted"" Value=""true"">
                        <Setter TargetName=""ItemBorder"" Property=""Background"" Value=""#F6F6F2"" />
                    </Trigger>
                    <Trigger Property=""IsSelected"" Value=""true"">
                        <Setter TargetName=""ItemBorder"" Property=""Background"" Value=""#FFF1E8"" />
                        <Setter Property=""Foreground"" Value=""#D94300"" />
                    </Trigger>
                </ControlTemplate.Triggers>
            </ControlTemplate>
        </Setter.Value>
    </Setter>
</Style>";

            // The parsed style applies to ComboBoxItem containers and is assigned as
            // ItemContainerStyle by each combo factory below.
            var style = (Style)System.Windows.Markup.XamlReader.Parse(xaml);
            _cachedComboBoxItemStyle = style;
            return style;
        }

        /// <summary>
        /// Fills a language combo with LangOption wrappers built from the given definitions, shows
        /// each as a badge plus name through a parsed DataTemplate, and selects the first entry
        /// when the list is not empty.
        /// </summary>
        private ComboBox CreateLangComboBox(LanguageItem[] items)
        {
            var cbo = new ComboBox
            {
                Height = 26,
                FocusVisualStyle = null,
                FontSize = 11.5,
                Template = GetModernComboBoxTemplate(),
                ItemContainerStyle = GetModernComboBoxItemStyle(),
                Cursor = Cursors.Hand,
                MaxDropDownHeight = 280
            };

            // The template binds to Badge and Name, so those LangOption property names must match
            // these binding paths exactly.
            string dataTemplateXaml = @"
<DataTemplate xmlns=""http://schemas.microsoft.com/winfx/2006/xaml/presentation"">
    <StackPanel Orientation=""Horizontal"" VerticalAlignment=""Center"">
        <Border Width=""20"" Height=""20"" CornerRadius=""6""
                Background=""#FFF1E8"" BorderBrush=""#FF4D00"" BorderThickness=""1""
                Margin=""0,0,8,0"" VerticalAlignment=""Center"">
            <TextBlock Text=""{Binding Badge}"" FontSize=""11"" FontWeight=""Bold""
                       Foreground=""#FF4D00"" HorizontalAlignment=""Center"" VerticalAlignment=""Center"" />
        </Border>
        <TextBlock Text=""{Binding Name}"" FontSize=""12"" VerticalAlignment=""Center"" Foreground=""#16161A"" />
    </StackPanel>
</DataTemplate>";
            // Unlike the combo template, this DataTemplate is parsed again for each language combo
            // rather than cached.
            cbo.ItemTemplate = (DataTemplate)System.Windows.Markup.XamlReader.Parse(dataTemplateXaml);

            var options = new List<LangOption>();
            foreach (var it in items)
                options.Add(new LangOption { Badge = it.Badge, Name = it.DisplayName, Code = it.Code });
            foreach (var o in options) cbo.Items.Add(o);
            // An empty definition array leaves SelectedIndex at -1, and GetLangName then returns
            // null for this combo.
            if (options.Count > 0) cbo.SelectedIndex = 0;
            return cbo;
        }

        /// <summary>
        /// Wrapper for one language entry; selection, swap lookup and later code mapping all
        /// identify an entry by its Name, not by object identity.
        /// </summary>
        private sealed class LangOption
        {
            public string Badge { get; set; }
            public string Name { get; set; }
            public string Code { get; set; }
            /// <summary>
            /// ToString returns Name, so any place that renders the item as plain text shows the
            /// display name instead of the type name.
            /// </summary>
            public override string ToString() => Name;
        }

        /// <summary>
        /// Returns the selected LangOption's Name, falls back to the item itself if it is a string,
        /// and returns null when nothing is selected or the item is neither.
        /// </summary>
        private static string GetLangName(ComboBox cbo)
            => (cbo.SelectedItem as LangOption)?.Name ?? cbo.SelectedItem as string;
        /// <summary>
        /// Linear search by display name that returns the first matching index, or -1 when the name
        /// is absent or is null and no item name is null.
        /// </summary>
        private static int FindLangIndex(ComboBox cbo, string name)
        {
            for (int i = 0; i < cbo.Items.Count; i++)
            {
                var opt = cbo.Items[i] as LangOption;
                // String items are compared as well, so the lookup works for combos filled with
                // either LangOption objects or plain strings.
                if ((opt != null ? opt.Name : cbo.Items[i] as string) == name) return i;
            }
            return -1;
        }

        /// <summary>
        /// Plain-text combo factory used for the position list; it shares the cached template and
        /// item style and selects index 0 when any items exist.
        /// </summary>
        private ComboBox CreateModernComboBox(string[] items)
        {
            var cbo = new ComboBox
            {
                Height = 26,
                FontSize = 11.5,
                Template = GetModernComboBoxTemplate(),
                ItemContainerStyle = GetModernComboBoxItemStyle(),
                Cursor = Cursors.Hand
            };

            foreach (var it in items)
                cbo.Items.Add(it);

            if (items.Length > 0) cbo.SelectedIndex = 0;
            return cbo;
        }

        /// <summary>
        /// Builds a RadioButton template from FrameworkElementFactory parts: a 16-pixel ring
        /// holding a hidden 8-pixel dot, followed by the content. A trigger on IsChecked true
        /// colours the ring and shows the dot, and the parts are addressed by the names given to
        /// each factory.
        /// </summary>
        private static ControlTemplate CreateStyledRadioButtonTemplate()
        {
            var template = new ControlTemplate(typeof(RadioButton));
            
            var panel = new FrameworkElementFactory(typeof(StackPanel));
            panel.SetValue(StackPanel.OrientationProperty, System.Windows.Controls.Orientation.Horizontal);
            panel.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);

            // 外环正圆
            var outerCircle = new FrameworkElementFactory(typeof(Border), "outerCircle");
            outerCircle.SetValue(FrameworkElement.WidthProperty, 16.0);
            outerCircle.SetValue(FrameworkElement.HeightProperty, 16.0);
            outerCircle.SetValue(Border.CornerRadiusProperty, new CornerRadius(8.0));
            outerCircle.SetValue(Border.BorderThicknessProperty, new Thickness(1.5));
            outerCircle.SetValue(Border.BorderBrushProperty, new SolidColorBrush(ColorBorder));
            outerCircle.SetValue(Border.BackgroundProperty, Brushes.White);
            outerCircle.SetValue(FrameworkElement.MarginProperty, new Thickness(0, 0, 8, 0));
            outerCircle.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);

            // 内心圆圆点
            var innerDot = new FrameworkElementFactory(typeof(Border), "innerDot");
            innerDot.SetValue(FrameworkElement.WidthProperty, 8.0);
            innerDot.SetValue(FrameworkElement.HeightProperty, 8.0);
            innerDot.SetValue(Border.CornerRadiusProperty, new CornerRadius(4.0));
            innerDot.SetValue(Border.BackgroundProperty, new SolidColorBrush(ColorPrimaryBlue));
            // Hidden rather than Collapsed, so the dot keeps its space and the ring does not
            // change size when the state flips.
            innerDot.SetValue(UIElement.VisibilityProperty, Visibility.Hidden);
            innerDot.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
            innerDot.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            
            outerCircle.AppendChild(innerDot);
            panel.AppendChild(outerCircle);

            var contentPresenter = new FrameworkElementFactory(typeof(ContentPresenter));
            contentPresenter.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            panel.AppendChild(contentPresenter);

            template.VisualTree = panel;

            // RadioButton derives from ToggleButton, so the inherited IsCheckedProperty is the
            // correct trigger target; only the true value restyles, and false or null keep the
            // empty ring.
            var checkedTrigger = new Trigger { Property = ToggleButton.IsCheckedProperty, Value = true };
            checkedTrigger.Setters.Add(new Setter(Border.BorderBrushProperty, new SolidColorBrush(ColorPrimaryBlue), "outerCircle"));
            checkedTrigger.Setters.Add(new Setter(UIElement.VisibilityProperty, Visibility.Visible, "innerDot"));
            template.Triggers.Add(checkedTrigger);

            return template;
        }

        /// <summary>
        /// Same construction as the radio template, but with a 16-pixel rounded square and a white
        /// tick path; only IsChecked true fills the box, so an indeterminate null state looks the
        /// same as unchecked.
        /// </summary>
        private static ControlTemplate CreateStyledCheckBoxTemplate()
        {
            var template = new ControlTemplate(typeof(CheckBox));
            
            var panel = new FrameworkElementFactory(typeof(StackPanel));
            panel.SetValue(StackPanel.OrientationProperty, System.Windows.Controls.Orientation.Horizontal);
            panel.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);

            // 方形底框
            var checkBox = new FrameworkElementFactory(typeof(Border), "box");
            checkBox.SetValue(FrameworkElement.WidthProperty, 16.0);
            checkBox.SetValue(FrameworkElement.HeightProperty, 16.0);
            checkBox.SetValue(Border.CornerRadiusProperty, new CornerRadius(4.0));
            checkBox.SetValue(Border.BorderThicknessProperty, new Thickness(1.5));
            checkBox.SetValue(Border.BorderBrushProperty, new SolidColorBrush(ColorBorder));
            checkBox.SetValue(Border.BackgroundProperty, Brushes.White);
            checkBox.SetValue(FrameworkElement.MarginProperty, new Thickness(0, 0, 8, 0));
            checkBox.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);

            var checkPath = new FrameworkElementFactory(typeof(System.Windows.Shapes.Path), "checkPath");
            checkPath.SetValue(System.Windows.Shapes.Shape.StrokeProperty, Brushes.White);
            checkPath.SetValue(System.Windows.Shapes.Shape.StrokeThicknessProperty, 1.8);
            checkPath.SetValue(System.Windows.Shapes.Shape.StrokeStartLineCapProperty, PenLineCap.Round);
            checkPath.SetValue(System.Windows.Shapes.Shape.StrokeEndLineCapProperty, PenLineCap.Round);
            // 打钩曲线
            checkPath.SetValue(System.Windows.Shapes.Path.DataProperty, Geometry.Parse("M 3.5,8 L 6.5,11.5 L 12.5,4.5"));
            // The tick stays hidden until the checked trigger makes it visible, and Hidden keeps
            // the box size steady.
            checkPath.SetValue(UIElement.VisibilityProperty, Visibility.Hidden);
            checkPath.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
            checkPath.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);

            checkBox.AppendChild(checkPath);
            panel.AppendChild(checkBox);

            var contentPresenter = new FrameworkElementFactory(typeof(ContentPresenter));
            contentPresenter.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            panel.AppendChild(contentPresenter);

            template.VisualTree = panel;

            var checkedTrigger = new Trigger { Property = ToggleButton.IsCheckedProperty, Value = true };
            // Fill and border both turn brand orange when checked, so the white tick shows against
            // a solid background.
            checkedTrigger.Setters.Add(new Setter(Border.BackgroundProperty, new SolidColorBrush(ColorPrimaryBlue), "box"));
            checkedTrigger.Setters.Add(new Setter(Border.BorderBrushProperty, new SolidColorBrush(ColorPrimaryBlue), "box"));
            checkedTrigger.Setters.Add(new Setter(UIElement.VisibilityProperty, Visibility.Visible, "checkPath"));
            template.Triggers.Add(checkedTrigger);

            return template;
        }

        /// <summary>
        /// Builds a new Button template on each call, with three layers stacked in one grid cell: a
        /// border bound to the button's brushes, a transparent overlay that darkens on hover and
        /// press, and the content on top. Because the layers are bound rather than copied, later
        /// Background changes in code still show.
        /// </summary>
        private static ControlTemplate CreateRoundedButtonTemplate(double radius)
        {
            // 外层容器
            var gridFactory = new FrameworkElementFactory(typeof(Grid));
            
            // Border 1：底色层（绑定按钮的 Background / BorderBrush / BorderThickness）
            var outerBorderFactory = new FrameworkElementFactory(typeof(Border));
            outerBorderFactory.Name = "ButtonBorder";
            outerBorderFactory.SetValue(Border.CornerRadiusProperty, new CornerRadius(radius));
            // TemplatedParent bindings read the live Background, BorderBrush and BorderThickness
            // of each button using the template, so one template serves buttons with different
            // colours.
            outerBorderFactory.SetBinding(Border.BackgroundProperty, new System.Windows.Data.Binding("Background") { RelativeSource = new System.Windows.Data.RelativeSource(System.Windows.Data.RelativeSourceMode.TemplatedParent) });
            outerBorderFactory.SetBinding(Border.BorderBrushProperty, new System.Windows.Data.Binding("BorderBrush") { RelativeSource = new System.Windows.Data.RelativeSource(System.Windows.Data.RelativeSourceMode.TemplatedParent) });
            outerBorderFactory.SetBinding(Border.BorderThicknessProperty, new System.Windows.Data.Binding("BorderThickness") { RelativeSource = new System.Windows.Data.RelativeSource(System.Windows.Data.RelativeSourceMode.TemplatedParent) });

            // Border 2：透明反馈遮罩层（悬浮与按下时加深）
            var feedbackBorderFactory = new FrameworkElementFactory(typeof(Border));
            feedbackBorderFactory.Name = "FeedbackLayer";
            feedbackBorderFactory.SetValue(Border.CornerRadiusProperty, new CornerRadius(radius));
            feedbackBorderFactory.SetValue(Border.BackgroundProperty, Brushes.Transparent);
            // The overlay does not take hit tests, so mouse input passes through to the button and
            // IsMouseOver and IsPressed keep working.
            feedbackBorderFactory.SetValue(UIElement.IsHitTestVisibleProperty, false); // 穿透鼠标事件

            // 内容布局层
            var contentPresenterFactory = new FrameworkElementFactory(typeof(ContentPresenter));
            contentPresenterFactory.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
            contentPresenterFactory.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            contentPresenterFactory.SetBinding(ContentPresenter.ContentProperty, new System.Windows.Data.Binding("Content") { RelativeSource = new System.Windows.Data.RelativeSource(System.Windows.Data.RelativeSourceMode.TemplatedParent) });

            gridFactory.AppendChild(outerBorderFactory);
            gridFactory.AppendChild(feedbackBorderFactory);
            gridFactory.AppendChild(contentPresenterFactory);

            var controlTemplate = new ControlTemplate(typeof(Button))
            {
                VisualTree = gridFactory
            };

            // 悬浮时的半透明蒙版
            var mouseOverTrigger = new Trigger { Property = UIElement.IsMouseOverProperty, Value = true };
            // Hover adds black at alpha 26 over any background colour, which darkens orange and
            // transparent buttons alike without knowing their colours.
            mouseOverTrigger.Setters.Add(new Setter(Border.BackgroundProperty, new SolidColorBrush(Color.FromArgb(26, 0, 0, 0)), "FeedbackLayer"));
            controlTemplate.Triggers.Add(mouseOverTrigger);

            // 按下时加深蒙版
            var pressedTrigger = new Trigger { Property = ButtonBase.IsPressedProperty, Value = true };
            // The pressed trigger is added after the hover trigger, so while pressed (which also
            // means hovered) the darker alpha 46 overlay wins.
            pressedTrigger.Setters.Add(new Setter(Border.BackgroundProperty, new SolidColorBrush(Color.FromArgb(46, 0, 0, 0)), "FeedbackLayer"));
            controlTemplate.Triggers.Add(pressedTrigger);

            return controlTemplate;
        }

        /// <summary>
        /// Adds an 80 by 26 bordered text box with up and down arrows to parentRow and returns the
        /// TextBox, storing the border in its Tag. The arrows parse the text with the invariant
        /// culture, step by step, clamp to min and max and reformat with format; text that does not
        /// parse is left unchanged.
        /// </summary>
        private TextBox CreateNumericSpinner(StackPanel parentRow, string initialValue,
            double min, double max, double step, string format)
        {
            // The border colour comes from a style so its focus trigger can change it; a local
            // BorderBrush value would outrank the style trigger, which is why the Border below
            // sets none.
            var focusStyle = new Style(typeof(Border));
            focusStyle.Setters.Add(new Setter(Border.BorderBrushProperty, new SolidColorBrush(ColorBorder)));
            var focusTrigger = new Trigger { Property = UIElement.IsKeyboardFocusWithinProperty, Value = true };
            focusTrigger.Setters.Add(new Setter(Border.BorderBrushProperty, new SolidColorBrush(ColorCyanBrand)));
            focusStyle.Triggers.Add(focusTrigger);

            var spinnerBorder = new Border
            {
                Width = 80,
                Height = 26,
                Background = new SolidColorBrush(ColorInputBg),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(8),
                Style = focusStyle,
                VerticalAlignment = VerticalAlignment.Center
            };

            var innerGrid = new Grid();
            innerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            innerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(18, GridUnitType.Pixel) });

            // The TextBox has no border or background of its own, so the outer border's rounded
            // frame and colour act as the input's visible outline.
            var txt = new TextBox
            {
                Text = initialValue,
                BorderThickness = new Thickness(0),
                Background = Brushes.Transparent,
                VerticalContentAlignment = VerticalAlignment.Center,
                Padding = new Thickness(8, 0, 2, 0),
                FontSize = 12.0,
                FontWeight = FontWeights.Medium,
                Foreground = new SolidColorBrush(ColorTitleText),
                FontFamily = new FontFamily("Segoe UI, Microsoft YaHei UI"),
                Tag = spinnerBorder
            };
            Grid.SetColumn(txt, 0);
            innerGrid.Children.Add(txt);

            // Two equal star rows split the 26-pixel height between the up and down arrows.
            var btnStack = new Grid();
            btnStack.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            btnStack.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

            var btnUp = new Button
            {
                Content = "▲",
                FontSize = 6.5,
                Padding = new Thickness(0),
                Background = Brushes.Transparent,
                BorderThickness = new Thickness(0),
                Cursor = Cursors.Hand,
                Foreground = new SolidColorBrush(ColorSecondaryText)
            };
            btnUp.Template = CreateRoundedButtonTemplate(4);
            btnUp.Click += (s, e) =>
            {
                // Invariant parsing without thousands separators means text like "1,5" fails and
                // is left as typed; NaN and Infinity parse but are rejected so they cannot be
                // stepped.
                if (double.TryParse(txt.Text.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out double val) && !double.IsNaN(val) && !double.IsInfinity(val))
                {
                    // Example with max 5.0 and step 0.1: "4.95" becomes 5.05, Math.Min returns
                    // 5.0, and the box shows "5.00"; from "1.00" the result is "1.10".
                    val = Math.Min(max, val + step);
                    txt.Text = val.ToString(format, CultureInfo.InvariantCulture);
                }
            };
            Grid.SetRow(btnUp, 0);
            btnStack.Children.Add(btnUp);

            var btnDown = new Button
            {
                Content = "▼",
                FontSize = 6.5,
                Padding = new Thickness(0),
                Background = Brushes.Transparent,
                BorderThickness = new Thickness(0),
                Cursor = Cursors.Hand,
                Foreground = new SolidColorBrush(ColorSecondaryText)
            };
            btnDown.Template = CreateRoundedButtonTemplate(4);
            btnDown.Click += (s, e) =>
            {
                if (double.TryParse(txt.Text.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out double val) && !double.IsNaN(val) && !double.IsInfinity(val))
                {
                    // Example with min 0.1 and step 0.1: "0.15" becomes about 0.05, Math.Max
                    // returns 0.1, and the box shows "0.10".
                    val = Math.Max(min, val - step);
                    txt.Text = val.ToString(format, CultureInfo.InvariantCulture);
                }
            };
            Grid.SetRow(btnDown, 1);
            btnStack.Children.Add(btnDown);

            Grid.SetColumn(btnStack, 1);
            innerGrid.Children.Add(btnStack);

            spinnerBorder.Child = innerGrid;
            // The border is added to the caller's row right away, so a unit label added afterwards
            // appears to the right of the spinner.
            parentRow.Children.Add(spinnerBorder);

            return txt;
        }

        /// <summary>
        /// Builds the colour combo: each item shows a 9-pixel swatch and a label through a parsed
        /// DataTemplate bound to ColorItemModel, and the default selection is index 3.
        /// </summary>
        private ComboBox CreateColorComboBox()
        {
            var cbo = new ComboBox
            {
                Height = 26,
                Template = GetModernComboBoxTemplate(),
                ItemContainerStyle = GetModernComboBoxItemStyle(),
                Cursor = Cursors.Hand
            };

            string dataTemplateXaml = @"
<DataTemplate xmlns=""http://schemas.microsoft.com/winfx/2006/xaml/presentation"">
    <StackPanel Orientation=""Horizontal"" VerticalAlignment=""Center"">
        <Border Width=""9"" Height=""9"" CornerRadius=""4.5""
                Background=""{Binding Brush}""
                BorderBrush=""{Binding BorderBrush}""
                BorderThickness=""1""
                Margin=""0,0,8,0""
                VerticalAlignment=""Center"" />
        <TextBlock Text=""{Binding Name}"" FontSize=""12"" VerticalAlignment=""Center"" Foreground=""#111411"" />
    </StackPanel>
</DataTemplate>";
            cbo.ItemTemplate = (DataTemplate)System.Windows.Markup.XamlReader.Parse(dataTemplateXaml);

            // The list position doubles as the stored colour value, because MapColorIndex passes 0
            // to 7 straight through; each label's number prefix therefore equals its index, and
            // index 0 is the keep-original entry.
            var cList = new List<Tuple<string, Color>>
            {
                Tuple.Create("保持原色（随层）", Colors.Transparent),
                Tuple.Create("1 红色", Color.FromRgb(239, 68, 68)),
                Tuple.Create("2 黄色", Color.FromRgb(234, 179, 8)),
                Tuple.Create("3 绿色", Color.FromRgb(18, 185, 68)),
                Tuple.Create("4 青色", Color.FromRgb(6, 182, 212)),
                Tuple.Create("5 蓝色", Color.FromRgb(59, 130, 246)),
                Tuple.Create("6 洋红", Color.FromRgb(217, 70, 239)),
                Tuple.Create("7 白/黑", Color.FromRgb(17, 24, 39))
            };

            foreach (var item in cList)
            {
                cbo.Items.Add(new ColorItemModel
                {
                    Name = item.Item1,
                    Brush = new SolidColorBrush(item.Item2),
                    BorderBrush = new SolidColorBrush(item.Item2 == Colors.Transparent ? ColorSecondaryText : item.Item2)
                });
            }

            // Index 3 agrees with LoadSettings' default ColorIndex of 3 and with the fallback in
            // both colour mapping helpers.
            cbo.SelectedIndex = 3; // 默认绿色（Index=3）
            return cbo;
        }

        /// <summary>
        /// Builds the industry combo: each DomainItemModel shows a stroked path from IconData and a
        /// name, and the default selection is index 0.
        /// </summary>
        private ComboBox CreateDomainComboBox()
        {
            var cbo = new ComboBox
            {
                Height = 26,
                FocusVisualStyle = null,
                Template = GetModernComboBoxTemplate(),
                ItemContainerStyle = GetModernComboBoxItemStyle(),
                Cursor = Cursors.Hand
            };

            string dataTemplateXaml = @"
<DataTemplate xmlns=""http://schemas.microsoft.com/winfx/2006/xaml/presentation"">
    <StackPanel Orientation=""Horizontal"" VerticalAlignment=""Center"">
        <Path Data=""{Binding IconData}""
              Stroke=""#686D68""
              StrokeThickness=""1.3""
              StrokeLineJoin=""Round""
              StrokeStartLineCap=""Round""
              StrokeEndLineCap=""Round""
              Margin=""0,0,8,0""
              VerticalAlignment=""Center"" />
        <TextBlock Text=""{Binding Name}"" FontSize=""12"" VerticalAlignment=""Center"" Foreground=""#111411"" />
    </StackPanel>
</DataTemplate>";
            cbo.ItemTemplate = (DataTemplate)System.Windows.Markup.XamlReader.Parse(dataTemplateXaml);

            // 行业图标 Path 几何数据（不依赖图片文件）
            const string dwgData = "M 1.5,12.5 L 1.5,8 L 4.5,8 L 4.5,12.5 M 5.5,12.5 L 5.5,3.5 L 8.5,3.5 L 8.5,12.5 M 9.5,12.5 L 9.5,6 L 12.5,6 L 12.5,12.5";
            const string mechanicalData = "M 7,3 L 8,3 L 8.5,4.5 L 10,5 L 11.2,4.2 L 12,5 L 11.2,6.2 L 11.7,7.7 L 13,8.2 L 13,9.2 L 11.7,9.7 L 11.2,11.2 L 12,12 L 11.2,12.8 L 10,12 L 8.5,12.5 L 8,14 L 7,14 L 6.5,12.5 L 5,12 L 3.8,12.8 L 3,12 L 3.8,10.8 L 3.3,9.3 L 2,8.8 L 2,7.8 L 3.3,7.3 L 3.8,5.8 L 3,5 L 3.8,4.2 L 5,5 L 6.5,4.5 Z";
            const string civilData = "M 2,13 L 2,4 L 7,2 L 12,4 L 12,13 Z M 5,6 L 5,8 M 9,6 L 9,8 M 5,10 L 5,12 M 9,10 L 9,12";
            const string hvacData = "M 7,2 L 7,12 M 2,7 L 12,7 M 3.5,3.5 L 10.5,10.5 M 3.5,10.5 L 10.5,3.5";
            const string electricalData = "M 8,1 L 4,8 L 7,8 L 6,13 L 11,6 L 8,6 Z";

            // List order is the contract with MapDomainCode: indices 0 to 4 become general,
            // mechanical, civil, hvac and electrical.
            var items = new List<DomainItemModel>
            {
                new DomainItemModel { Name = "通用工程技术 (大模型自适应上下文)", IconData = dwgData },
                new DomainItemModel { Name = "机械制造与装配 (公差配合 / 传动机构 / 标准件)", IconData = mechanicalData },
                new DomainItemModel { Name = "建筑与土木结构 (结构配筋 / 梁柱标注 / 施工说明)", IconData = civilData },
                new DomainItemModel { Name = "暖通空调与给排水 MEP (管网 / 风道系统 / 阀门仪表)", IconData = hvacData },
                new DomainItemModel { Name = "电气工程与自动化 (供配电 / 控制原理 / 元器件代号)", IconData = electricalData }
            };

            foreach (var item in items) cbo.Items.Add(item);
            cbo.SelectedIndex = 0; // 默认选中【通用工程技术】
            return cbo;
        }

        // ==========================================================
        // 交互及事件处理
        // ==========================================================
        private void BtnSwap_Click(object sender, RoutedEventArgs e)
        {
            // Swaps by display name: each side searches the other list for the name, and a side
            // whose name is missing from the other list keeps its current selection.
            string src = GetLangName(_cboSourceLang);
            string tgt = GetLangName(_cboTargetLang);

            // The auto-detect source entry is replaced by the English name before the lookup, so
            // swapping from auto-detect into, say, a Chinese target leaves the target set to
            // English if that name is in the target list.
            if (src == "自动识别") src = "英语";

            int srcIdx = FindLangIndex(_cboSourceLang, tgt);
            int tgtIdx = FindLangIndex(_cboTargetLang, src);
            if (srcIdx >= 0) _cboSourceLang.SelectedIndex = srcIdx;
            if (tgtIdx >= 0) _cboTargetLang.SelectedIndex = tgtIdx;
        }

        /// <summary>
        /// Shows the terms text in a modal child window and returns true only when the accept
        /// button was clicked; decline, the close box or any other way of closing returns false.
        /// </summary>
        private bool ShowTermsWindow()
        {
            // Owner set to this dialog keeps the terms window above it and centred over it while
            // the settings dialog waits.
            var win = new Window
            {
                Title = "用户协议与隐私说明",
                Width = 520,
                Height = 440,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Owner = this,
                ResizeMode = ResizeMode.CanResizeWithGrip
            };

            var grid = new Grid();
            grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            // Read-only, wrapped and vertically scrollable, so the whole TermsText can be read at
            // any window size without being edited.
            var tb = new TextBox
            {
                Text = TermsText,
                IsReadOnly = true,
                TextWrapping = TextWrapping.Wrap,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                FontSize = 12,
                Padding = new Thickness(12),
                BorderThickness = new Thickness(0),
                Background = new SolidColorBrush(ColorPageBg)
            };
            Grid.SetRow(tb, 0);
            grid.Children.Add(tb);

            // The accept flag is captured by the button handler's closure and is still false
            // unless that handler ran before the window closed.
            bool accepted = false;
            var btnPanel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Right,
                Margin = new Thickness(0, 10, 16, 12)
            };

            var btnDecline = new Button
            {
                Content = "不同意",
                Width = 90,
                Height = 32,
                Margin = new Thickness(0, 0, 10, 0)
            };
            btnDecline.Click += (s, e) => win.Close();

            var btnAccept = new Button
            {
                Content = "同意并继续",
                Width = 110,
                Height = 32,
                FontWeight = FontWeights.SemiBold,
                Background = new SolidColorBrush(Color.FromRgb(255, 84, 10)),
                Foreground = Brushes.White,
                BorderThickness = new Thickness(0)
            };
            btnAccept.Click += (s, e) =>
            {
                accepted = true;
                win.Close();
            };

            btnPanel.Children.Add(btnDecline);
            btnPanel.Children.Add(btnAccept);
            Grid.SetRow(btnPanel, 1);
            grid.Children.Add(btnPanel);

            win.Content = grid;
            BrandWindowStyle.Apply(win, true);
            // ShowDialog blocks here until the terms window closes, so accepted holds its final
            // value on the next line.
            win.ShowDialog();
            return accepted;
        }

        /// <summary>
        /// Returns the consent JSON path inside the same application folder as the settings file
        /// and creates that folder on every call if it is missing; a failure to create it throws to
        /// the caller.
        /// </summary>
        private static string GetConsentFilePath()
        {
            var dir = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Drarazo");
            if (!System.IO.Directory.Exists(dir)) System.IO.Directory.CreateDirectory(dir);
            return System.IO.Path.Combine(dir, "consent.json");
        }

        /// <summary>
        /// Returns true only when the consent file exists, parses to a dictionary, has a true
        /// "accepted" value and a "version" equal to TermsVersion; any exception, including a
        /// missing folder or bad JSON, yields false.
        /// </summary>
        public static bool LoadTermsAccepted()
        {
            try
            {
                string path = GetConsentFilePath();
                if (System.IO.File.Exists(path))
                {
                    string json = System.IO.File.ReadAllText(path);
                    // JavaScriptSerializer maps JSON booleans to bool and strings to string inside
                    // the object dictionary, which is what the Convert calls below expect.
                    var dict = new System.Web.Script.Serialization.JavaScriptSerializer().Deserialize<System.Collections.Generic.Dictionary<string, object>>(json);
                    // Convert.ToBoolean accepts a bool or a "true"/"false" string; any other value
                    // throws and the catch turns it into false.
                    if (dict != null && dict.ContainsKey("accepted") && Convert.ToBoolean(dict["accepted"]))
                    {
                        // 协议版本未升级时复用既有同意；升级由内嵌 TermsVersion 不一致触发重新弹窗
                        if (dict.ContainsKey("version") && string.Equals(Convert.ToString(dict["version"]), TermsVersion, StringComparison.Ordinal))
                            return true;
                    }
                }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Overwrites the consent file with an accepted flag, the current TermsVersion and a UTC
        /// timestamp; write failures are swallowed, so callers confirm the result by reading it
        /// back.
        /// </summary>
        private static void SaveTermsAccepted()
        {
            try
            {
                string path = GetConsentFilePath();
                // The "o" format writes an ISO 8601 round-trip timestamp, and because the value
                // comes from UtcNow it ends in Z.
                string json = new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(new System.Collections.Generic.Dictionary<string, object>
                {
                    { "accepted", true },
                    { "version", TermsVersion },
                    { "accepted_at", DateTime.UtcNow.ToString("o") }
                });
                System.IO.File.WriteAllText(path, json);
            }
            catch { }
        }

        /// <summary>
        /// Handles confirm: it may require consent first, then copies control values into Options,
        /// saves them if Remember is ticked, and closes with DialogResult true. Returning early
        /// without a DialogResult keeps the settings dialog open.
        /// </summary>
        private void BtnConfirm_Click(object sender, RoutedEventArgs e)
        {
            // 企业内网/本地自管部署（LocalOnly）无需互联网与云端同意，跳过同意窗口
            var ent = EnterpriseSettings.Load();
            // Consent is skipped only when enterprise settings are both Enabled and LocalOnly;
            // Enabled with LocalOnly false, or LocalOnly with Enabled false, still goes through
            // the consent check.
            if (!ent.Enabled || !ent.LocalOnly)
            {
                // A current, matching consent file skips the terms window entirely, so it appears
                // at most once per TermsVersion for a working consent folder.
                if (!LoadTermsAccepted())
                {
                    if (!ShowTermsWindow())
                    {
                        // Declining returns without setting DialogResult, so the settings dialog
                        // stays open with the user's choices intact.
                        return;
                    }
                    // Save failures are silent, which is why the consent state is read back from
                    // disk just below instead of being assumed true.
                    SaveTermsAccepted();
                }
            }
            // 同意状态写入设置（从磁盘重读，覆盖构造时的旧值，确保版本升级被识别）
            Options.TermsAccepted = LoadTermsAccepted();
            // On the local-only path with no consent file, TermsAccepted is false and TermsVersion
            // is empty, yet the dialog still completes.
            Options.TermsVersion = Options.TermsAccepted ? TermsVersion : string.Empty;

            // 1. 间距倍率
            double downOffset = 1.0;
            // Examples: "7" gives 5.0 after clamping, "0.05" gives 0.1, and text that does not
            // parse, such as "abc" or "1,5", keeps the default 1.0.
            if (double.TryParse(_txtOffsetRatio.Text.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out double offsetVal) && !double.IsNaN(offsetVal) && !double.IsInfinity(offsetVal))
            {
                downOffset = Math.Max(0.1, Math.Min(5.0, offsetVal));
            }

            // 2. 字高倍率
            double heightScale = 1.0;
            if (double.TryParse(_txtHeightScale.Text.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out double scaleVal) && !double.IsNaN(scaleVal) && !double.IsInfinity(scaleVal))
            {
                // The same parse-and-clamp rule as the offset, with bounds 0.2 to 3.0 and a
                // default of 1.0.
                heightScale = Math.Max(0.2, Math.Min(3.0, scaleVal));
            }

            // 绑定收集
            Options.SourceLang = MapLangToCode(GetLangName(_cboSourceLang), true);
            // Languages are stored as codes produced from display names, so the display names in
            // LanguageDefinitions must stay consistent with its own code mapping.
            Options.TargetLang = MapLangToCode(GetLangName(_cboTargetLang), false);
            // Bilingual is chosen only when its radio is explicitly true; a null state falls back
            // to Replace.
            Options.WriteMode = (_rbBelow.IsChecked ?? false) ? WritebackMode.Bilingual : WritebackMode.Replace;
            // A missing position combo or no selection, index -1, falls through to Below in
            // MapIndexToPosition.
            Options.Position = MapIndexToPosition(_cboPosition != null ? _cboPosition.SelectedIndex : 0);
            Options.DownOffsetRatio = downOffset;
            Options.HeightScale = heightScale;
            Options.ColorIndex = MapColorIndex(_cboColor.SelectedIndex);
            Options.Domain = MapDomainCode(_cboDomain.SelectedIndex);
            Options.EnableLocalGlossary = _chkGlossary != null && _chkGlossary.IsChecked == true;
            // Both confirmation flags are forced off here and again in LoadSettings, so neither
            // value set elsewhere survives this dialog or a load.
            Options.AutoConfirmSmallJobs = false;
            Options.NeverPromptConfirm = false;

            // 持久化该次选择
            if (_chkRemember.IsChecked == true)
            {
                // The whole Options object is serialized, including TermsAccepted and
                // TermsVersion, but every load path recomputes those two fields from the consent
                // file.
                SaveSettings(Options);
            }

            // Setting DialogResult to true reports a confirmed result to the ShowDialog caller,
            // which can then read Options.
            DialogResult = true;
            Close();
        }

        // ==========================================================
        // UI 和存储映射辅助
        // ==========================================================
        private void ApplySettingsToUi()
        {
            // Pushes Options into the controls and relies on BuildUi having run; out-of-range
            // indices from the mapping helpers would be passed to SelectedIndex as they are.
            _cboSourceLang.SelectedIndex = MapCodeToSourceLangIndex(Options.SourceLang);
            _cboTargetLang.SelectedIndex = MapCodeToTargetLangIndex(Options.TargetLang);

            // Checking a radio raises Checked and runs SyncPosDetailEnabledState, but re-checking
            // Replace when it is already checked raises nothing, which is one reason for the
            // explicit call at the end.
            if (Options.WriteMode == WritebackMode.Bilingual)
                _rbBelow.IsChecked = true;
            else
                _rbReplace.IsChecked = true;

            if (_cboPosition != null)
                _cboPosition.SelectedIndex = MapPositionToIndex(Options.Position);
            // Loaded values are shown unclamped with two decimals; a saved 7 appears as "7.00" and
            // becomes 5.0 only when confirmed.
            _txtOffsetRatio.Text = Options.DownOffsetRatio.ToString("0.00", CultureInfo.InvariantCulture);
            _txtHeightScale.Text = Options.HeightScale.ToString("0.00", CultureInfo.InvariantCulture);
            _cboColor.SelectedIndex = MapColorToIndex(Options.ColorIndex);
            _cboDomain.SelectedIndex = MapDomainToIndex(Options.Domain);
            if (_chkGlossary != null)
                _chkGlossary.IsChecked = Options.EnableLocalGlossary;
            // Forces the placement panel state to match the loaded mode even when no Checked event
            // fired during the assignments above.
            SyncPosDetailEnabledState();
        }

        /// <summary>
        /// Inverse of MapPositionToIndex; index 0, -1 and any unknown index all map to Below.
        /// </summary>
        private static BilingualPosition MapIndexToPosition(int index)
        {
            switch (index)
            {
                case 1: return BilingualPosition.Above;
                case 2: return BilingualPosition.Right;
                case 3: return BilingualPosition.Left;
                case 0:
                default: return BilingualPosition.Below;
            }
        }

        /// <summary>
        /// Inverse of MapIndexToPosition; Below and any unlisted position map to index 0.
        /// </summary>
        private static int MapPositionToIndex(BilingualPosition pos)
        {
            switch (pos)
            {
                case BilingualPosition.Above: return 1;
                case BilingualPosition.Right: return 2;
                case BilingualPosition.Left: return 3;
                case BilingualPosition.Below:
                default: return 0;
            }
        }

        /// <summary>
        /// Same folder logic as the consent path but for settings.json, including creating the
        /// folder on each call.
        /// </summary>
        private static string GetConfigFilePath()
        {
            string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Drarazo");
            if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
            return Path.Combine(dir, "settings.json");
        }

        /// <summary>供无界面的一键翻译读取最近一次持久化的翻译设置。</summary>
        public static TranslationOptions LoadPersistedOptions()
        {
            // Gives non-UI callers the same values the dialog starts from, with consent freshly
            // read from disk, without opening any window.
            var opts = LoadSettings();
            opts.TermsAccepted = LoadTermsAccepted();
            opts.TermsVersion = opts.TermsAccepted ? TermsVersion : string.Empty;
            return opts;
        }

        /// <summary>
        /// Returns saved options, or a fresh object with ColorIndex 3 and the other
        /// TranslationOptions defaults when the file is missing, empty after parsing, or throws
        /// while reading or deserializing.
        /// </summary>
        private static TranslationOptions LoadSettings()
        {
            try
            {
                string path = GetConfigFilePath();
                if (File.Exists(path))
                {
                    string json = File.ReadAllText(path);
                    // JavaScriptSerializer fills matching public properties from the JSON, and
                    // properties missing from the file keep their TranslationOptions defaults.
                    var opts = new System.Web.Script.Serialization.JavaScriptSerializer().Deserialize<TranslationOptions>(json);
                    if (opts != null)
                    {
                        // Both confirmation flags are reset even when the file stored true, so
                        // loaded settings never carry them forward.
                        opts.AutoConfirmSmallJobs = false;
                        opts.NeverPromptConfirm = false;
                        return opts;
                    }
                }
            }
            catch { }

            // 默认初始值
            return new TranslationOptions
            {
                ColorIndex = 3
            };
        }

        /// <summary>
        /// Overwrites settings.json with the serialized options; any failure, such as a locked file
        /// or no folder access, is swallowed and the settings are simply not saved.
        /// </summary>
        private static void SaveSettings(TranslationOptions opts)
        {
            try
            {
                string path = GetConfigFilePath();
                string json = new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(opts);
                File.WriteAllText(path, json);
            }
            catch { }
        }

        /// <summary>
        /// Thin wrappers that forward to LanguageDefinitions, which owns the mapping between
        /// display names, codes and list indices.
        /// </summary>
        private static string MapLangToCode(string displayName, bool isSource) =>
            LanguageDefinitions.MapLangToCode(displayName, isSource);

        private static int MapCodeToSourceLangIndex(string code) =>
            LanguageDefinitions.MapCodeToSourceLangIndex(code);

        private static int MapCodeToTargetLangIndex(string code) =>
            LanguageDefinitions.MapCodeToTargetLangIndex(code);

        /// <summary>
        /// Passes 0 to 7 through unchanged and maps anything else, such as -1 for no selection or
        /// 8, to 3.
        /// </summary>
        private static int MapColorIndex(int selectedIndex)
        {
            if (selectedIndex >= 0 && selectedIndex <= 7) return selectedIndex;
            return 3; // 默认第3项绿色（Index=3）
        }

        /// <summary>
        /// Same 0 to 7 range check applied to a loaded value, so a corrupt saved ColorIndex such as
        /// 12 selects entry 3.
        /// </summary>
        private static int MapColorToIndex(int colorIndex)
        {
            if (colorIndex >= 0 && colorIndex <= 7) return colorIndex;
            return 3;
        }

        /// <summary>
        /// Index 0, -1 and any unlisted index all produce "general", matching the first domain
        /// entry.
        /// </summary>
        private static string MapDomainCode(int selectedIndex)
        {
            switch (selectedIndex)
            {
                case 1: return "mechanical";
                case 2: return "civil";
                case 3: return "hvac";
                case 4: return "electrical";
                default: return "general";
            }
        }

        /// <summary>
        /// Case-sensitive match; null, an empty string or an unknown code selects index 0.
        /// </summary>
        private static int MapDomainToIndex(string domainCode)
        {
            switch (domainCode)
            {
                case "mechanical": return 1;
                case "civil": return 2;
                case "hvac": return 3;
                case "electrical": return 4;
                default: return 0;
            }
        }

        // ==========================================================
        // 内部视图模型对象
        // ==========================================================
        public class ColorItemModel
        {
            /// <summary>
            /// These property names are the binding paths used by the colour DataTemplate, so
            /// renaming one breaks that binding without a compile error.
            /// </summary>
            public string Name { get; set; }
            public Brush Brush { get; set; }
            public Brush BorderBrush { get; set; }
        }

        public class DomainItemModel
        {
            /// <summary>
            /// IconData holds path markup that WPF's geometry conversion turns into Path.Data when
            /// the domain DataTemplate binds to it.
            /// </summary>
            public string Name { get; set; }
            public string IconData { get; set; }
        }

        // 协议/隐私说明文案。
        // TermsVersion 变更后旧同意记录失效，需重新弹窗同意。
        public const string TermsVersion = "2026-11-11-v2";
        /// <summary>
        /// Shown read-only in ShowTermsWindow; changing this text alone does not ask anyone to
        /// accept again, because consent is checked only against TermsVersion, so the two constants
        /// must be updated together.
        /// </summary>
        public const string TermsText =
            "启图CAD翻译《用户协议与隐私说明》(v2026-11-11-v2)\n\n" +
            "一、服务内容\n" +
            "1. 本插件提供 CAD 图纸文字云端翻译，按单次任务去重后的有效字符阶梯计价：同一任务内相同文字只计一次，前 3,000 字每 100 字 1 积分，3,000–20,000 字每 1,000 字 1 积分，20,000 字以上每 5,000 字 1 积分；批量翻译每张图纸为一次任务，按实际写回的文字结算。标准价为每 100 有效字符 1 积分，阶梯优惠后实扣更低。\n" +
            "2. 文件夹批量翻译每批最多 100 个 DWG，每批有效字符合计最多约 200 万；超出请分批或联系企业版。同一账号同时只运行 1 个批量任务，后续自动排队；点选/框选优先。\n" +
            "3. 本地字库命中与智能跳过不消耗积分。\n\n" +
            "二、上传内容（勾选即同意）\n" +
            "1. 翻译文本片段：框选的待翻译文字将上传云端翻译引擎，译文返回写回图纸。整张图纸文件不上传。\n" +
            "2. 匿名术语回流：翻译成功并写回的短术语，以及您在本地字库中新增/修改的术语，将在联网时匿名同步至云端，用于改进翻译质量。不含图纸文件名以外的身份信息。\n\n" +
            "三、积分与退款\n" +
            "1. 写回前多重安全校验，校验失败、写回失败均全额退还积分（fail-closed）。\n" +
            "2. 充值积分仅用于云端翻译消费，不兑现、不转让。\n\n" +
            "四、译文责任\n" +
            "1. 机翻译文仅供参考，正式出图前须经专业人员审校；因未审校直接出图造成的损失，本服务不承担责任。\n" +
            "2. 原文自动备份至备份图层，可 U 撤销恢复。\n\n" +
            "五、协议变更\n" +
            "协议版本升级时需重新勾选同意，否则无法使用云端翻译。";
    }
}
