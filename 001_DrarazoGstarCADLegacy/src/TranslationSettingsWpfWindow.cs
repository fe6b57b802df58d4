/*
 * Builds a borderless, fixed-width WPF dialog entirely in code, where the user picks languages,
 * bilingual placement, text scale and color, and an engineering domain, and exposes the result as
 * Options. The constructor loads saved options and consent state from JSON files under the roaming
 * application-data folder, builds every control, and only then copies the loaded values into them.
 * On confirm, the user may first have to accept the terms in a child window. The control values
 * are then parsed, clamped and mapped back into Options, optionally saved, and the dialog closes
 * with DialogResult true.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Input;
using System.Web.Script.Serialization;

namespace Drarazo.GstarCAD.Legacy
{
    public class TranslationSettingsWpfWindow : Window
    {
        /// <summary>
        /// Palette for the controls built in code. Several colors are repeated as hex literals
        /// inside the XAML strings further down, and those parsed templates do not read these
        /// fields, so changing a value here leaves them unchanged. ColorCyanBrand and
        /// ColorPrimaryBlue hold the same value, so either name gives the same color.
        /// </summary>
        private static readonly Color ColorHeaderMid = Color.FromRgb(0x11, 0x14, 0x11);
        private static readonly Color ColorHeaderLeft = Color.FromRgb(0x0A, 0x0A, 0x0B);
        private static readonly Color ColorHeaderRight = Color.FromRgb(0x1B, 0x1B, 0x20);
        private static readonly Color ColorPageBg = Color.FromRgb(0xF5, 0xF5, 0xF2);
        private static readonly Color ColorCardBg = Colors.White;
        private static readonly Color ColorPrimaryBlue = Color.FromRgb(0xFF, 0x4D, 0x00);
        private static readonly Color ColorPrimaryBlueDeep = Color.FromRgb(0xD9, 0x43, 0x00);
        private static readonly Color ColorPrimaryBlueLight = Color.FromRgb(0xFF, 0xF1, 0xE8);
        private static readonly Color ColorCyanBrand = Color.FromRgb(0xFF, 0x4D, 0x00);
        private static readonly Color ColorTitleText = Color.FromRgb(0x16, 0x16, 0x1A);
        private static readonly Color ColorSecondaryText = Color.FromRgb(0x68, 0x6D, 0x68);
        private static readonly Color ColorBorder = Color.FromRgb(0xD8, 0xD6, 0xCF);
        private static readonly Color ColorInputBg = Colors.White;
        private static readonly Color ColorInfoBg = Color.FromRgb(0xFF, 0xF1, 0xE8);

        /// <summary>
        /// The input controls are fields because ApplySettingsToUi writes into them after BuildUi
        /// creates them, and BtnConfirm_Click reads them back. Both methods assume BuildUi has
        /// already run.
        /// </summary>
        private ComboBox _cboSourceLang;
        private ComboBox _cboTargetLang;
        private RadioButton _rbReplace;
        private RadioButton _rbBelow;
        private ComboBox _cboPosition;
        private TextBox _txtOffsetRatio;
        private TextBox _txtHeightScale;
        private ComboBox _cboColor;
        private ComboBox _cboDomain;
        private CheckBox _chkRemember;
        private CheckBox _chkGlossary;

        /// <summary>
        /// Process-wide caches for the parsed combo-box template and item style. They are filled on
        /// first request and then shared by every combo box in every instance of this window.
        /// </summary>
        private static ControlTemplate _cachedComboBoxTemplate = null;
        private static Style _cachedComboBoxItemStyle = null;

        /// <summary>
        /// Only the constructor and BtnConfirm_Click assign into this object. After a true dialog
        /// result it holds the confirmed choices; after cancel or close it still holds the values
        /// loaded at construction.
        /// </summary>
        public Drarazo.Core.Processing.TranslationOptions Options { get; private set; }

        public TranslationSettingsWpfWindow()
        {
            // Whatever TermsAccepted and TermsVersion the settings file carried are overwritten on
            // the next two lines, so consent is decided by the consent file alone.
            Options = LoadSettings();

            Options.TermsAccepted = LoadTermsAccepted();
            // TermsVersion is filled only when the consent file matches the current version;
            // otherwise it is an empty string.
            Options.TermsVersion = Options.TermsAccepted ? TermsVersion : string.Empty;

            // BuildUi must run before ApplySettingsToUi, which writes into the controls created
            // there. Setting the radio buttons in ApplySettingsToUi also raises the Checked
            // handlers that BuildUi attached.
            BuildUi();
            ApplySettingsToUi();
            BrandWindowStyle.Apply(this, false, false);
        }

        /// <summary>
        /// Builds the whole tree top to bottom and stores the input controls in fields. The layers
        /// are a transparent outer grid, a rounded shadowed card, and a three-row grid holding a
        /// draggable header, a stack of four section cards and a footer with checkboxes and
        /// buttons. Cards appear in the order of their CreateSectionCard calls.
        /// </summary>
        private void BuildUi()
        {
            Title = "墨鼠CAD翻译 · 参数设置";
            Width = 620;
            MinWidth = 620;
            MaxWidth = 620;
            // Width is pinned at 620 by equal Width, MinWidth and MaxWidth, while height follows
            // the content, so adding a card grows the window downward.
            SizeToContent = SizeToContent.Height;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            ResizeMode = ResizeMode.NoResize;
            // WPF throws when a window with AllowsTransparency true is shown with any WindowStyle
            // other than None, so these two settings must change together. The transparent
            // background is what lets the rounded corners and the drop shadow show.
            WindowStyle = WindowStyle.None;
            AllowsTransparency = true;
            Background = Brushes.Transparent; // 窗口外层透明, 内部卡片圆角
            FontFamily = new FontFamily("Microsoft YaHei UI, Segoe UI");
            SnapsToDevicePixels = true;
            UseLayoutRounding = true;

            // 最外层透明画布(8px边距给阴影留空间)
            var canvas = new Grid { Margin = new Thickness(8) };
            Content = canvas;

            // ClipToBounds clips to the rectangle, not to the rounded corners, which is why the
            // header and footer below set corner radii of their own.
            var shadow = new Border
            {
                Background = new SolidColorBrush(ColorPageBg),
                BorderBrush = new SolidColorBrush(ColorBorder),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(12),
                ClipToBounds = true,
                Effect = new System.Windows.Media.Effects.DropShadowEffect
                {
                    Color = Colors.Black,
                    BlurRadius = 30,
                    ShadowDepth = 10,
                    Opacity = 0.35,
                    Direction = 270
                }
            };
            canvas.Children.Add(shadow);

            var root = new Grid();
            // The header is fixed at 52 and the footer at 44, while the Auto middle row takes the
            // stacked cards' height; with SizeToContent.Height this sets the window height.
            root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(52) });
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(44) });
            shadow.Child = root;

            // The top radius of 11 is the card's 12 minus its 1-pixel border, so the header's
            // corners sit just inside the card's rounded outline.
            var pb = new Border
            {
                CornerRadius = new CornerRadius(11, 11, 0, 0),
                Padding = new Thickness(14, 0, 12, 0),
                ClipToBounds = true
            };
            pb.Background = new LinearGradientBrush(
                ColorHeaderLeft, ColorHeaderRight,
                new Point(0, 0), new Point(1, 0));
            // DragMove throws unless the left button is down, hence the check. This handler gives
            // the user a way to move the window now that WindowStyle None has removed the title
            // bar.
            pb.MouseDown += (s, e) => { if (e.LeftButton == MouseButtonState.Pressed) DragMove(); };
            Grid.SetRow(pb, 0);
            root.Children.Add(pb);

            var pbGrid = new Grid();
            // Three header columns: the title block takes all leftover width, the slogan takes its
            // natural width, and a 28-pixel column holds the close button.
            pbGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            pbGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            pbGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(28) });
            pb.Child = BrandWindowStyle.WithHeaderBrandMark(pbGrid);

            // 1. 左侧标题区
            var leftStack = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            var titleRow = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            var aiBadge = new Border
            {
                Background = new SolidColorBrush(Color.FromArgb(38, 255, 77, 0)), // 15% alpha CyanBrand
                BorderBrush = new SolidColorBrush(Color.FromArgb(102, 255, 77, 0)), // 40% alpha CyanBrand
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(5),
                Padding = new Thickness(6, 2, 6, 2),
                Margin = new Thickness(0, 0, 8, 0)
            };
            var aiText = new TextBlock
            {
                Text = "DRARAZO AI",
                FontSize = 9.5,
                FontWeight = FontWeights.Bold,
                Foreground = new SolidColorBrush(ColorCyanBrand),
                VerticalAlignment = VerticalAlignment.Center
            };
            aiBadge.Child = aiText;

            var titleText = new TextBlock
            {
                Text = "墨鼠CAD翻译",
                FontSize = 15,
                FontWeight = FontWeights.Bold,
                Foreground = Brushes.White,
                VerticalAlignment = VerticalAlignment.Center
            };

            titleRow.Children.Add(aiBadge);
            titleRow.Children.Add(titleText);
            leftStack.Children.Add(titleRow);

            var engineVersion = new TextBlock
            {
                Text = "专业翻译大模型 V2.0",
                FontSize = 10.5,
                Foreground = new SolidColorBrush(Color.FromRgb(214, 210, 200)),
                Margin = new Thickness(0, 2, 0, 0)
            };
            leftStack.Children.Add(engineVersion);
            Grid.SetColumn(leftStack, 0);
            pbGrid.Children.Add(leftStack);

            // 2. 右侧品牌区 (居中整组标题与弧线)
            var brandGrid = new Grid
            {
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(6, 2, 6, 0)
            };
            // The slogan goes in the Auto row; the 7-pixel row below it reserves space under the
            // text.
            brandGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            brandGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(7, GridUnitType.Pixel) });

            var titleRowStack = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                VerticalAlignment = VerticalAlignment.Bottom
            };
            titleRowStack.Children.Add(new TextBlock
            {
                Text = "让工程图纸",
                FontSize = 13,
                FontWeight = FontWeights.SemiBold,
                Foreground = Brushes.White,
                VerticalAlignment = VerticalAlignment.Bottom
            });

            // The highlighted phrase and the curve under it share this grid. Row 0 holds the text
            // and a 6-pixel row 1 holds the curve, so the curve spans only the phrase's width.
            var highlightGrid = new Grid
            {
                VerticalAlignment = VerticalAlignment.Bottom
            };
            highlightGrid.Children.Add(new TextBlock
            {
                Text = "跨越语言边界",
                FontSize = 14,
                FontWeight = FontWeights.Bold,
                Foreground = new SolidColorBrush(ColorPrimaryBlue),
                VerticalAlignment = VerticalAlignment.Bottom,
                Margin = new Thickness(5, 0, 0, 0)
            });
            titleRowStack.Children.Add(highlightGrid);
            Grid.SetRow(titleRowStack, 0);
            brandGrid.Children.Add(titleRowStack);

            // Stretch Fill scales the curve to the box its grid row gives it, so its drawn size
            // follows the highlighted text rather than the path's own coordinates. Hit testing is
            // off, so it takes no clicks.
            var swooshPath = new System.Windows.Shapes.Path
            {
                Data = Geometry.Parse("M 0,3 C 27,8 61,0 92,2 S 117,4 134,0"),
                Stroke = new SolidColorBrush(ColorPrimaryBlue),
                StrokeThickness = 1.6,
                Stretch = Stretch.Fill,
                Margin = new Thickness(2, 0, 1, 0),
                IsHitTestVisible = false
            };
            Grid.SetRow(swooshPath, 1);
            // The rows are added after the text child was inserted. SetRow then places that first
            // child in row 0, and the curve goes in the 6-pixel row 1 beneath it.
            highlightGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            highlightGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(6, GridUnitType.Pixel) });
            Grid.SetRow(highlightGrid.Children[0], 0);
            highlightGrid.Children.Add(swooshPath);
            Grid.SetRow(swooshPath, 1);

            Grid.SetColumn(brandGrid, 1);
            pbGrid.Children.Add(brandGrid);

            // 3. 右侧关闭按钮
            var btnClose = new Button
            {
                Content = "✕",
                FontSize = 17,
                Width = 26,
                Height = 26,
                Foreground = new SolidColorBrush(Color.FromRgb(148, 163, 184)),
                Background = Brushes.Transparent,
                BorderThickness = new Thickness(0),
                Cursor = Cursors.Hand,
                VerticalAlignment = VerticalAlignment.Top,
                HorizontalAlignment = HorizontalAlignment.Right,
                Margin = new Thickness(0, 7, 0, 0)
            };
            // A radius of 13 is half the 26-pixel size, so the hover fill drawn by the template is
            // a circle.
            btnClose.Template = CreateRoundedButtonTemplate(13);
            // WPF only allows DialogResult on a window opened with ShowDialog and throws
            // otherwise. The cancel and confirm handlers follow the same rule.
            btnClose.Click += (s, e) => { DialogResult = false; Close(); };
            // The hover colors are set as local values and take effect because the rounded
            // template binds its border to the button's Background. MouseLeave restores the same
            // gray and transparent values the button was created with.
            btnClose.MouseEnter += (s, e) =>
            {
                btnClose.Foreground = Brushes.White;
                btnClose.Background = new SolidColorBrush(Color.FromArgb(40, 255, 255, 255));
            };
            btnClose.MouseLeave += (s, e) =>
            {
                btnClose.Foreground = new SolidColorBrush(Color.FromRgb(148, 163, 184));
                btnClose.Background = Brushes.Transparent;
            };
            Grid.SetColumn(btnClose, 2);
            pbGrid.Children.Add(btnClose);

            // 2. 表单内容区
            var contentScroll = new StackPanel { Margin = new Thickness(10, 6, 10, 2) };
            // A plain StackPanel, not a scroll host. The cards stack in creation order and the
            // window's height grows with them.
            Grid.SetRow(contentScroll, 1);
            root.Children.Add(contentScroll);

            // --- 卡片 ①：翻译语言 ---
            var card1 = CreateSectionCard(contentScroll,
                UiAssets.IconLanguage,
                "语言设置",
                "双向翻译，一键切换方向");

            // The two star columns split the leftover width evenly around the swap column, and
            // each language box is also capped at 250 pixels.
            var langGrid = new Grid { Margin = new Thickness(0, 4, 0, 0) };
            langGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            langGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(40) }); // 40px 宽度容纳互换按钮
            langGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            // 源语言栏
            var srcStack = new StackPanel();
            srcStack.Children.Add(new TextBlock
            {
                Text = "源语言 (原文)",
                FontSize = 11,
                Foreground = new SolidColorBrush(ColorSecondaryText),
                Margin = new Thickness(0, 0, 0, 2)
            });
            // The source list comes from SourceLanguages and the target list from TargetLanguages,
            // so the two boxes can hold different entries. For that reason, the swap handler
            // matches entries by name in each box instead of exchanging indexes.
            _cboSourceLang = CreateLangComboBox(Drarazo.Core.Processing.LanguageDefinitions.SourceLanguages);
            _cboSourceLang.MaxWidth = 250;
            srcStack.Children.Add(_cboSourceLang);
            Grid.SetColumn(srcStack, 0);
            langGrid.Children.Add(srcStack);

            // 一键交叉互换按钮
            var btnSwap = new Button
            {
                Content = "⇄",
                FontSize = 14,
                FontWeight = FontWeights.Bold,
                Width = 28,
                Height = 28,
                Margin = new Thickness(0, 16, 0, 0),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Background = new SolidColorBrush(ColorPrimaryBlueLight),
                Foreground = new SolidColorBrush(ColorPrimaryBlue),
                BorderBrush = new SolidColorBrush(ColorBorder),
                BorderThickness = new Thickness(1),
                Cursor = Cursors.Hand,
                ToolTip = "一键对调源语言与目标语言"
            };
            // A radius of 8 on a 28-pixel square gives rounded corners rather than a circle.
            btnSwap.Template = CreateRoundedButtonTemplate(8);
            btnSwap.Click += BtnSwap_Click;
            Grid.SetColumn(btnSwap, 1);
            langGrid.Children.Add(btnSwap);

            // 目标语言栏
            var tgtStack = new StackPanel();
            tgtStack.Children.Add(new TextBlock
            {
                Text = "目标语言 (译文)",
                FontSize = 11,
                Foreground = new SolidColorBrush(ColorSecondaryText),
                Margin = new Thickness(0, 0, 0, 2)
            });
            _cboTargetLang = CreateLangComboBox(Drarazo.Core.Processing.LanguageDefinitions.TargetLanguages);
            _cboTargetLang.MaxWidth = 250;
            tgtStack.Children.Add(_cboTargetLang);
            Grid.SetColumn(tgtStack, 2);
            langGrid.Children.Add(tgtStack);

            card1.Children.Add(langGrid);

            // --- 卡片 ②：译文摆放位置 ---
            var card2 = CreateSectionCard(contentScroll,
                UiAssets.IconPlacement,
                "译文摆放位置",
                "选择覆盖原文或双语对照");

            var radioStack = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 4, 0, 4) };

            // The two radio buttons share a parent panel and set no GroupName, so WPF groups them
            // by parent and checking one clears the other. IsChecked true here is only the default
            // until ApplySettingsToUi runs.
            _rbReplace = new RadioButton
            {
                Content = "原地替换 (单译文覆盖)",
                IsChecked = true,
                FontSize = 12,
                Foreground = new SolidColorBrush(ColorTitleText),
                Margin = new Thickness(0, 0, 18, 0),
                Cursor = Cursors.Hand,
                Template = CreateStyledRadioButtonTemplate()
            };

            _rbBelow = new RadioButton
            {
                Content = "双语对照 (保留原文并追加排版)",
                FontSize = 12,
                Foreground = new SolidColorBrush(ColorTitleText),
                Cursor = Cursors.Hand,
                Template = CreateStyledRadioButtonTemplate()
            };

            radioStack.Children.Add(_rbReplace);
            radioStack.Children.Add(_rbBelow);
            card2.Children.Add(radioStack);

            // 双语对照详细排版附加项
            var posDetailGrid = new Grid { Margin = new Thickness(0, 0, 0, 0) };
            posDetailGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            posDetailGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(12) });
            posDetailGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            // 排布方位下拉
            var posGridStack = new StackPanel();
            posGridStack.Children.Add(new TextBlock
            {
                Text = "相对排布方位",
                FontSize = 11,
                Foreground = new SolidColorBrush(ColorSecondaryText),
                Margin = new Thickness(0, 0, 0, 2)
            });
            // The item order is the contract with MapIndexToPosition and MapPositionToIndex: index
            // 0 is below, 1 above, 2 right and 3 left. Reordering these strings means changing
            // both maps.
            _cboPosition = CreateModernComboBox(new string[] {
                "↓ 文本下方 (横排默认)", "↑ 文本上方 (上标/空间受限)",
                "→ 文本右侧 (竖排文字并列 / 同行)", "← 文本左侧 (竖排文字并列 / 同行)"
            });
            _cboPosition.MaxWidth = 260;
            posGridStack.Children.Add(_cboPosition);
            Grid.SetColumn(posGridStack, 0);
            posDetailGrid.Children.Add(posGridStack);

            // 间距倍率
            var offsetStack = new StackPanel();
            offsetStack.Children.Add(new TextBlock
            {
                Text = "间距倍率",
                FontSize = 11,
                Foreground = new SolidColorBrush(ColorSecondaryText),
                Margin = new Thickness(0, 0, 0, 2)
            });

            var ratioPanel = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            // The offset spinner starts at "1.00" and steps by 0.1 within 0.1 to 5.0.
            // BtnConfirm_Click enforces the same range again, because typing can put any text in
            // the box.
            _txtOffsetRatio = CreateNumericSpinner(ratioPanel, "1.00", 0.1, 5.0, 0.1, "0.00");
            ratioPanel.Children.Add(new TextBlock
            {
                Text = "倍字高间距",
                FontSize = 10.5,
                Foreground = new SolidColorBrush(ColorSecondaryText),
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(6, 0, 0, 0)
            });
            offsetStack.Children.Add(ratioPanel);
            Grid.SetColumn(offsetStack, 2);
            posDetailGrid.Children.Add(offsetStack);

            card2.Children.Add(posDetailGrid);

            // Dims and disables the position and spacing controls unless bilingual mode is
            // checked. The custom combo and spinner templates define no disabled appearance, so
            // the 0.42 opacity is the only visual cue.
            Action updatePosState = () =>
            {
                bool enable = _rbBelow.IsChecked == true;
                posDetailGrid.Opacity = enable ? 1.0 : 0.42;
                posDetailGrid.IsEnabled = enable;
                if (_cboPosition != null) _cboPosition.IsEnabled = enable;
                if (_txtOffsetRatio != null) _txtOffsetRatio.IsEnabled = enable;
            };

            // Only Checked is handled. That is enough, because checking one button of the group
            // unchecks the other, so every change raises Checked on one of them.
            _rbReplace.Checked += (s, e) => updatePosState();
            _rbBelow.Checked += (s, e) => updatePosState();
            // _rbReplace was already checked before these handlers were attached, so no Checked
            // event fired for it. This call sets the initial state, and later changes made by
            // ApplySettingsToUi go through the handlers.
            updatePosState();


            // --- 卡片 ③：译文样式 (高度 + 颜色) ---
            var card3 = CreateSectionCard(contentScroll,
                UiAssets.IconFontColor,
                "字体与颜色",
                "设置译文字号与颜色");

            var styleGrid = new Grid { Margin = new Thickness(0, 4, 0, 0) };
            styleGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            styleGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(12) });
            styleGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            // 高度倍增
            var heightStack = new StackPanel();
            heightStack.Children.Add(new TextBlock
            {
                Text = "字号缩放倍率",
                FontSize = 11,
                Foreground = new SolidColorBrush(ColorSecondaryText),
                Margin = new Thickness(0, 0, 0, 2)
            });

            var scalePanel = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            // The height-scale spinner works in 0.05 steps within 0.2 to 3.0. For example, "2.98"
            // pressed up gives min(3.0, 3.03) = 3.0, shown as "3.00".
            _txtHeightScale = CreateNumericSpinner(scalePanel, "1.00", 0.2, 3.0, 0.05, "0.00");
            scalePanel.Children.Add(new TextBlock
            {
                Text = "倍 (例如 0.8 或 1.0)",
                FontSize = 10.5,
                Foreground = new SolidColorBrush(ColorSecondaryText),
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(6, 0, 0, 0)
            });
            heightStack.Children.Add(scalePanel);
            Grid.SetColumn(heightStack, 0);
            styleGrid.Children.Add(heightStack);

            // 颜色
            var colorStack = new StackPanel();
            colorStack.Children.Add(new TextBlock
            {
                Text = "译文文字颜色",
                FontSize = 11,
                Foreground = new SolidColorBrush(ColorSecondaryText),
                Margin = new Thickness(0, 0, 0, 2)
            });
            // A row's position in this box is the value stored in Options.ColorIndex, checked by
            // MapColorIndex and MapColorToIndex.
            _cboColor = CreateColorComboBox();
            _cboColor.MaxWidth = 260;
            colorStack.Children.Add(_cboColor);
            Grid.SetColumn(colorStack, 2);
            styleGrid.Children.Add(colorStack);

            card3.Children.Add(styleGrid);

            // --- 卡片 ④：专业工程行业 ---
            var card4 = CreateSectionCard(contentScroll,
                UiAssets.IconIndustry,
                "专业工程行业",
                "按行业匹配专业术语");

            // The row order of the domain box must match MapDomainCode and MapDomainToIndex.
            _cboDomain = CreateDomainComboBox();
            _cboDomain.HorizontalAlignment = HorizontalAlignment.Stretch;
            _cboDomain.HorizontalAlignment = HorizontalAlignment.Left;
            card4.Children.Add(_cboDomain);

            // 3. 底部操作控制区
            var panelBottom = new Border
            {
                Background = new SolidColorBrush(Colors.White),
                BorderBrush = new SolidColorBrush(ColorBorder),
                BorderThickness = new Thickness(0, 1, 0, 0),
                Padding = new Thickness(12, 0, 12, 0),
                CornerRadius = new CornerRadius(0, 0, 13, 13)
            };
            Grid.SetRow(panelBottom, 2);
            root.Children.Add(panelBottom);

            var bottomGrid = new Grid { VerticalAlignment = VerticalAlignment.Center };
            bottomGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            bottomGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            panelBottom.Child = bottomGrid;

            // 左侧：记住偏好复选框 + 复用本地字库复选框（同一行）
            var chkStack = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                VerticalAlignment = VerticalAlignment.Center
            };

            // Starts unchecked and is not restored by ApplySettingsToUi, so settings are written
            // to disk only when the user ticks this box during the current session.
            _chkRemember = new CheckBox
            {
                Content = "记住偏好",
                IsChecked = false,
                FontSize = 11,
                Foreground = new SolidColorBrush(ColorTitleText),
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 12, 0),
                Cursor = Cursors.Hand,
                Template = CreateStyledCheckBoxTemplate()
            };
            chkStack.Children.Add(_chkRemember);

            int glossaryCount = 0;
            // Any exception from the glossary manager is swallowed, so the label reads a count of
            // 0 whenever the count cannot be read.
            try { glossaryCount = Drarazo.Core.Processing.LocalGlossaryManager.Instance.GetEntryCount(); } catch { }

            // Checked here by default, but ApplySettingsToUi then overwrites it with
            // Options.EnableLocalGlossary.
            _chkGlossary = new CheckBox
            {
                Content = string.Format("复用本地字库 ({0}条)", glossaryCount),
                IsChecked = true,
                FontSize = 11,
                Foreground = new SolidColorBrush(ColorPrimaryBlue),
                FontWeight = FontWeights.SemiBold,
                VerticalAlignment = VerticalAlignment.Center,
                ToolTip = "优先匹配本地已翻译过的工程技术词汇，0积分消耗极速写回",
                Cursor = Cursors.Hand,
                Template = CreateStyledCheckBoxTemplate()
            };
            chkStack.Children.Add(_chkGlossary);

            Grid.SetColumn(chkStack, 0);
            bottomGrid.Children.Add(chkStack);

            // 右侧：操作按钮
            var btnStack = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                VerticalAlignment = VerticalAlignment.Center
            };

            // IsCancel makes Escape click this button, and IsDefault on the confirm button makes
            // Enter click that one, so both keys run the same handlers as a mouse click.
            var btnCancel = new Button
            {
                Content = "取消",
                Width = 72,
                Height = 30,
                FontSize = 12,
                IsCancel = true,
                Margin = new Thickness(0, 0, 8, 0),
                Background = new SolidColorBrush(ColorPageBg),
                Foreground = new SolidColorBrush(ColorSecondaryText),
                BorderBrush = new SolidColorBrush(ColorBorder),
                BorderThickness = new Thickness(1),
                Cursor = Cursors.Hand
            };
            btnCancel.Template = CreateRoundedButtonTemplate(8);
            btnCancel.Click += (s, e) => { DialogResult = false; Close(); };
            btnStack.Children.Add(btnCancel);

            var btnConfirm = new Button
            {
                Content = "确定并开始框选 →",
                MinWidth = 148,
                Height = 30,
                Padding = new Thickness(12, 0, 12, 0),
                FontSize = 12,
                FontWeight = FontWeights.SemiBold,
                IsDefault = true,
                Background = new LinearGradientBrush(ColorPrimaryBlue, ColorPrimaryBlueDeep, new Point(0, 0), new Point(1, 0)),
                Foreground = Brushes.White,
                BorderThickness = new Thickness(0),
                Cursor = Cursors.Hand
            };
            // The rounded template draws this button's gradient through its Background binding,
            // and the shared hover and press overlay darkens it.
            btnConfirm.Template = CreateRoundedButtonTemplate(8);
            btnConfirm.Click += BtnConfirm_Click;
            btnStack.Children.Add(btnConfirm);

            Grid.SetColumn(btnStack, 1);
            bottomGrid.Children.Add(btnStack);
        }

        /// <summary>
        /// Adds a white bordered card to parentContainer as a side effect and returns the card's
        /// inner StackPanel, whose first child is the header; callers append their own controls
        /// after it. A null icon is replaced by a 22-pixel pale circle whose radius of 11 is half
        /// its size. A null or empty subtitle adds nothing.
        /// </summary>
        private StackPanel CreateSectionCard(StackPanel parentContainer, ImageSource iconSource, string title, string subtitle)
        {
            var card = new Border
            {
                Background = new SolidColorBrush(Colors.White),
                BorderBrush = new SolidColorBrush(ColorBorder),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(10),
                Padding = new Thickness(10, 6, 10, 6),
                Margin = new Thickness(0, 0, 0, 4),
                Effect = new System.Windows.Media.Effects.DropShadowEffect
                {
                    Color = Color.FromRgb(0x11, 0x14, 0x11),
                    BlurRadius = 8,
                    ShadowDepth = 1,
                    Opacity = 0.06
                }
            };

            var cardContent = new StackPanel();

            // Header: icon + title + subtitle
            var headerStack = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                VerticalAlignment = VerticalAlignment.Center
            };

            var iconBorder = new Border
            {
                Width = 22,
                Height = 22,
                Margin = new Thickness(0, 0, 7, 0),
                VerticalAlignment = VerticalAlignment.Center
            };
            if (iconSource != null)
            {
                var iconImg = new System.Windows.Controls.Image
                {
                    Source = iconSource,
                    Width = 22,
                    Height = 22,
                    Stretch = Stretch.Uniform
                };
                // High-quality scaling smooths the icon as it is drawn at 22 pixels.
                RenderOptions.SetBitmapScalingMode(iconImg, BitmapScalingMode.HighQuality);
                iconBorder.Child = iconImg;
            }
            else
            {
                iconBorder.Background = new SolidColorBrush(ColorPrimaryBlueLight);
                iconBorder.CornerRadius = new CornerRadius(11);
            }
            headerStack.Children.Add(iconBorder);

            headerStack.Children.Add(new TextBlock
            {
                Text = title,
                FontSize = 12.5,
                FontWeight = FontWeights.Bold,
                Foreground = new SolidColorBrush(ColorTitleText),
                VerticalAlignment = VerticalAlignment.Center
            });

            if (!string.IsNullOrEmpty(subtitle))
            {
                headerStack.Children.Add(new TextBlock
                {
                    Text = subtitle,
                    FontSize = 10,
                    Foreground = new SolidColorBrush(ColorSecondaryText),
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(7, 0, 0, 0)
                });
            }

            cardContent.Children.Add(headerStack);
            card.Child = cardContent;
            parentContainer.Children.Add(card);

            return cardContent;
        }

        /// <summary>
        /// The first call parses the XAML with XamlReader and caches it; later calls return the
        /// same instance. A ToggleButton whose IsChecked is bound two-way to IsDropDownOpen opens
        /// the Popup. Its inner border takes its BorderBrush from the ToggleButton's Tag, and the
        /// outer trigger switches that Tag to the accent color while keyboard focus is inside. The
        /// ContentPresenter shows SelectionBoxItem with a right margin of 28 that keeps the chevron
        /// column clear. The dropdown's MinWidth follows the box's ActualWidth.
        /// </summary>
        private static ControlTemplate GetModernComboBoxTemplate()
        {
            if (_cachedComboBoxTemplate != null) return _cachedComboBoxTemplate;

            _cachedComboBoxTemplate = (ControlTemplate)System.Windows.Markup.XamlReader.Parse(@"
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
                                <ColumnDefinition Width=""28"" />
                            </Grid.ColumnDefinitions>
                            <!-- 优雅细线向下 Chevron 箭头 -->
                            <Path Grid.Column=""1""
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
                    </ControlTemplate.Triggers>
                </ControlTemplate>
            </ToggleButton.Template>
        </ToggleButton>
        <ContentPresenter Name=""ContentSite""
                          IsHitTestVisible=""False""
                          Content=""{TemplateBinding SelectionBoxItem}""
                          ContentTemplate=""{TemplateBinding SelectionBoxItemTemplate}""
                          ContentTemplateSelector=""{TemplateBinding ItemTemplateSelector}""
                          Margin=""10,0,28,0""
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
    </ControlTemplate.Triggers>
</ControlTemplate>");

            return _cachedComboBoxTemplate;
        }

        /// <summary>
        /// Uses the same parse-once cache for the item container style. When an item is both
        /// highlighted and selected, the IsSelected trigger wins, because WPF applies the later of
        /// two triggers that set the same property.
        /// </summary>
        private static Style GetModernComboBoxItemStyle()
        {
            if (_cachedComboBoxItemStyle != null) return _cachedComboBoxItemStyle;

            _cachedComboBoxItemStyle = (Style)System.Windows.Markup.XamlReader.Parse(@"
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
</Style>");

            return _cachedComboBoxItemStyle;
        }

        /// <summary>
        /// Each LanguageItem becomes a LangOption carrying Badge, DisplayName as Name, and Code.
        /// The DataTemplate binds Badge and Name by property name, so renaming those properties
        /// breaks the display with no compile error.
        /// </summary>
        private ComboBox CreateLangComboBox(Drarazo.Core.Processing.LanguageItem[] items)
        {
            var cbo = new ComboBox
            {
                Height = 30,
                FocusVisualStyle = null,
                FontSize = 12,
                Template = GetModernComboBoxTemplate(),
                ItemContainerStyle = GetModernComboBoxItemStyle(),
                Cursor = Cursors.Hand,
                MaxDropDownHeight = 320
            };
            // Unlike the cached template and style, each box parses its own item template.
            cbo.ItemTemplate = (DataTemplate)System.Windows.Markup.XamlReader.Parse(@"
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
</DataTemplate>");
            foreach (var item in items)
            {
                cbo.Items.Add(new LangOption { Badge = item.Badge, Name = item.DisplayName, Code = item.Code });
            }
            // The first entry is selected when the list is non-empty; an empty list leaves
            // SelectedIndex at -1.
            if (items.Length > 0)
                cbo.SelectedIndex = 0;
            return cbo;
        }

        /// <summary>
        /// Returns the selected LangOption's Name, or the selected item itself when it is a string.
        /// With no selection, or an item of another type, it returns null.
        /// </summary>
        private static string GetLangName(ComboBox cbo)
        {
            var opt = cbo.SelectedItem as LangOption;
            if (opt != null) return opt.Name;
            return cbo.SelectedItem as string;
        }

        /// <summary>
        /// A linear scan comparing names with ordinal string equality. It returns the first
        /// matching index, or -1, which the swap handler treats as leaving that box alone.
        /// </summary>
        private static int FindLangIndex(ComboBox cbo, string name)
        {
            for (int i = 0; i < cbo.Items.Count; i++)
            {
                var opt = cbo.Items[i] as LangOption;
                string n = opt != null ? opt.Name : cbo.Items[i] as string;
                if (n == name) return i;
            }
            return -1;
        }

        /// <summary>
        /// Row model for the color box; the color DataTemplate binds these property names by
        /// string.
        /// </summary>
        public class ColorItemModel
        {
            public string Name { get; set; }
            public Brush Brush { get; set; }
            public Brush BorderBrush { get; set; }
        }

        /// <summary>
        /// IconData holds path markup that the domain DataTemplate binds to Path.Data; WPF converts
        /// the string to a geometry when it is bound.
        /// </summary>
        public class DomainItemModel
        {
            public string Name { get; set; }
            public string IconData { get; set; }
        }

        /// <summary>
        /// ToString returns Name, so the item reads as its display name wherever it is shown as
        /// plain text without the template.
        /// </summary>
        private sealed class LangOption
        {
            public string Badge { get; set; }
            public string Name { get; set; }
            public string Code { get; set; }
            public override string ToString() { return Name; }
        }

        /// <summary>
        /// Holds plain string items with no item template, and selects the first one when the array
        /// is non-empty.
        /// </summary>
        private ComboBox CreateModernComboBox(string[] items)
        {
            var cbo = new ComboBox
            {
                Height = 30,
                FontSize = 12,
                Template = GetModernComboBoxTemplate(),
                ItemContainerStyle = GetModernComboBoxItemStyle(),
                Cursor = Cursors.Hand
            };
            foreach (var item in items) cbo.Items.Add(item);
            if (items.Length > 0) cbo.SelectedIndex = 0;
            return cbo;
        }

        /// <summary>
        /// Returns a new template on each call, built from FrameworkElementFactory objects. It
        /// draws a 16-pixel ring of radius 8 around an 8-pixel dot of radius 4. The dot starts
        /// Hidden, and a trigger on IsChecked true shows it and recolors the ring, reaching both
        /// through the names given to their factories. RadioButton inherits
        /// ToggleButton.IsCheckedProperty, so a null IsChecked looks unchecked.
        /// </summary>
        private static ControlTemplate CreateStyledRadioButtonTemplate()
        {
            var template = new ControlTemplate(typeof(RadioButton));

            var sp = new FrameworkElementFactory(typeof(StackPanel));
            sp.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal);
            sp.SetValue(StackPanel.VerticalAlignmentProperty, VerticalAlignment.Center);

            // 圆形外环 (宽高16, 圆角8, 边框1.5, 白色背景)
            var outerCircle = new FrameworkElementFactory(typeof(Border), "outerCircle");
            outerCircle.SetValue(Border.WidthProperty, 16.0);
            outerCircle.SetValue(Border.HeightProperty, 16.0);
            outerCircle.SetValue(Border.CornerRadiusProperty, new CornerRadius(8));
            outerCircle.SetValue(Border.BorderThicknessProperty, new Thickness(1.5));
            outerCircle.SetValue(Border.BorderBrushProperty, new SolidColorBrush(ColorBorder));
            outerCircle.SetValue(Border.BackgroundProperty, Brushes.White);
            outerCircle.SetValue(Border.MarginProperty, new Thickness(0, 0, 8, 0));
            outerCircle.SetValue(Border.VerticalAlignmentProperty, VerticalAlignment.Center);

            // 内部实心圆点 (宽高8, 主题色)
            var innerDot = new FrameworkElementFactory(typeof(Border), "innerDot");
            innerDot.SetValue(Border.WidthProperty, 8.0);
            innerDot.SetValue(Border.HeightProperty, 8.0);
            innerDot.SetValue(Border.CornerRadiusProperty, new CornerRadius(4));
            innerDot.SetValue(Border.BackgroundProperty, new SolidColorBrush(ColorPrimaryBlue));
            innerDot.SetValue(Border.VisibilityProperty, Visibility.Hidden);
            innerDot.SetValue(Border.HorizontalAlignmentProperty, HorizontalAlignment.Center);
            innerDot.SetValue(Border.VerticalAlignmentProperty, VerticalAlignment.Center);
            outerCircle.AppendChild(innerDot);

            sp.AppendChild(outerCircle);

            var content = new FrameworkElementFactory(typeof(ContentPresenter));
            content.SetValue(ContentPresenter.VerticalAlignmentProperty, VerticalAlignment.Center);
            sp.AppendChild(content);

            template.VisualTree = sp;

            var trigger = new Trigger { Property = ToggleButton.IsCheckedProperty, Value = true };
            trigger.Setters.Add(new Setter(Border.BorderBrushProperty, new SolidColorBrush(ColorPrimaryBlue), "outerCircle"));
            trigger.Setters.Add(new Setter(Border.VisibilityProperty, Visibility.Visible, "innerDot"));
            template.Triggers.Add(trigger);

            return template;
        }

        /// <summary>
        /// Uses the same layout as the radio template, with a 16-pixel box of radius 4 holding a
        /// white check path. When IsChecked is true, the box fills and borders with the accent
        /// color and the check becomes visible; any other state keeps the white empty box.
        /// </summary>
        private static ControlTemplate CreateStyledCheckBoxTemplate()
        {
            var template = new ControlTemplate(typeof(CheckBox));

            var sp = new FrameworkElementFactory(typeof(StackPanel));
            sp.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal);
            sp.SetValue(StackPanel.VerticalAlignmentProperty, VerticalAlignment.Center);

            // 圆角小方框 (宽高16, 圆角4)
            var box = new FrameworkElementFactory(typeof(Border), "box");
            box.SetValue(Border.WidthProperty, 16.0);
            box.SetValue(Border.HeightProperty, 16.0);
            box.SetValue(Border.CornerRadiusProperty, new CornerRadius(4));
            box.SetValue(Border.BorderThicknessProperty, new Thickness(1.5));
            box.SetValue(Border.BorderBrushProperty, new SolidColorBrush(ColorBorder));
            box.SetValue(Border.BackgroundProperty, Brushes.White);
            box.SetValue(Border.MarginProperty, new Thickness(0, 0, 8, 0));
            box.SetValue(Border.VerticalAlignmentProperty, VerticalAlignment.Center);

            // 白色对勾路径
            var checkPath = new FrameworkElementFactory(typeof(System.Windows.Shapes.Path), "checkPath");
            checkPath.SetValue(System.Windows.Shapes.Path.StrokeProperty, Brushes.White);
            checkPath.SetValue(System.Windows.Shapes.Path.StrokeThicknessProperty, 1.8);
            checkPath.SetValue(System.Windows.Shapes.Path.StrokeStartLineCapProperty, System.Windows.Media.PenLineCap.Round);
            checkPath.SetValue(System.Windows.Shapes.Path.StrokeEndLineCapProperty, System.Windows.Media.PenLineCap.Round);
            checkPath.SetValue(System.Windows.Shapes.Path.DataProperty, Geometry.Parse("M 3.5,8 L 6.5,11.5 L 12.5,4.5"));
            checkPath.SetValue(System.Windows.Shapes.Path.VisibilityProperty, Visibility.Hidden);
            checkPath.SetValue(System.Windows.Shapes.Path.HorizontalAlignmentProperty, HorizontalAlignment.Center);
            checkPath.SetValue(System.Windows.Shapes.Path.VerticalAlignmentProperty, VerticalAlignment.Center);
            box.AppendChild(checkPath);

            sp.AppendChild(box);

            var content = new FrameworkElementFactory(typeof(ContentPresenter));
            content.SetValue(ContentPresenter.VerticalAlignmentProperty, VerticalAlignment.Center);
            sp.AppendChild(content);

            template.VisualTree = sp;

            // 选中时背景为主题色、对勾可见
            var trigger = new Trigger { Property = ToggleButton.IsCheckedProperty, Value = true };
            trigger.Setters.Add(new Setter(Border.BackgroundProperty, new SolidColorBrush(ColorPrimaryBlue), "box"));
            trigger.Setters.Add(new Setter(Border.BorderBrushProperty, new SolidColorBrush(ColorPrimaryBlue), "box"));
            trigger.Setters.Add(new Setter(System.Windows.Shapes.Path.VisibilityProperty, Visibility.Visible, "checkPath"));
            template.Triggers.Add(trigger);

            return template;
        }

        /// <summary>
        /// Stacks three layers in one grid cell: a border that takes Background, BorderBrush and
        /// BorderThickness from the button through TemplatedParent bindings, a transparent
        /// FeedbackLayer, and the centered content. Because the colors come through bindings, one
        /// template serves buttons of any color. Hover paints the overlay black at alpha 26 and
        /// pressing paints it at alpha 46; the press trigger is added last, so it wins while both
        /// apply.
        /// </summary>
        private static ControlTemplate CreateRoundedButtonTemplate(double radius)
        {
            var outerGrid = new FrameworkElementFactory(typeof(Grid));

            var normalBorder = new FrameworkElementFactory(typeof(Border));
            normalBorder.Name = "ButtonBorder";
            normalBorder.SetValue(Border.CornerRadiusProperty, new CornerRadius(radius));
            normalBorder.SetBinding(Border.BackgroundProperty, new System.Windows.Data.Binding("Background") { RelativeSource = new System.Windows.Data.RelativeSource(System.Windows.Data.RelativeSourceMode.TemplatedParent) });
            normalBorder.SetBinding(Border.BorderBrushProperty, new System.Windows.Data.Binding("BorderBrush") { RelativeSource = new System.Windows.Data.RelativeSource(System.Windows.Data.RelativeSourceMode.TemplatedParent) });
            normalBorder.SetBinding(Border.BorderThicknessProperty, new System.Windows.Data.Binding("BorderThickness") { RelativeSource = new System.Windows.Data.RelativeSource(System.Windows.Data.RelativeSourceMode.TemplatedParent) });
            outerGrid.AppendChild(normalBorder);

            var feedbackBorder = new FrameworkElementFactory(typeof(Border));
            feedbackBorder.Name = "FeedbackLayer";
            feedbackBorder.SetValue(Border.CornerRadiusProperty, new CornerRadius(radius));
            feedbackBorder.SetValue(Border.BackgroundProperty, Brushes.Transparent);
            feedbackBorder.SetValue(IsHitTestVisibleProperty, false);
            outerGrid.AppendChild(feedbackBorder);

            var content = new FrameworkElementFactory(typeof(ContentPresenter));
            content.SetValue(ContentPresenter.HorizontalAlignmentProperty, HorizontalAlignment.Center);
            content.SetValue(ContentPresenter.VerticalAlignmentProperty, VerticalAlignment.Center);
            // Only Content is bound, so the presenter shows the button's content centered in
            // whatever size the button gets.
            content.SetBinding(ContentPresenter.ContentProperty, new System.Windows.Data.Binding("Content") { RelativeSource = new System.Windows.Data.RelativeSource(System.Windows.Data.RelativeSourceMode.TemplatedParent) });
            outerGrid.AppendChild(content);

            var template = new ControlTemplate(typeof(Button)) { VisualTree = outerGrid };

            var hoverTrigger = new Trigger { Property = IsMouseOverProperty, Value = true };
            hoverTrigger.Setters.Add(new Setter(Border.BackgroundProperty, new SolidColorBrush(Color.FromArgb(26, 0, 0, 0)), "FeedbackLayer"));
            template.Triggers.Add(hoverTrigger);

            var pressTrigger = new Trigger { Property = Button.IsPressedProperty, Value = true };
            pressTrigger.Setters.Add(new Setter(Border.BackgroundProperty, new SolidColorBrush(Color.FromArgb(46, 0, 0, 0)), "FeedbackLayer"));
            template.Triggers.Add(pressTrigger);

            return template;
        }

        /// <summary>
        /// Wraps a borderless TextBox and a 20-pixel column of two arrow buttons in a bordered
        /// container, adds the container to parentRow, and returns the TextBox, so the caller
        /// handles the value as text. The arrows clamp only on click: a typed "9" in the 0.1 to 5.0
        /// offset box stays until "▲" turns it into "5.00" or "▼" gives max(0.1, 8.9) = "8.90".
        /// </summary>
        private TextBox CreateNumericSpinner(StackPanel parentRow, string initialValue, double min, double max, double step, string format)
        {
            // BorderBrush is set through the style, not locally, because a local value would
            // override the style's trigger. TextBox.IsKeyboardFocusWithinProperty is the UIElement
            // property, so the trigger fires while focus is anywhere inside the container.
            var style = new Style(typeof(Border));
            style.Setters.Add(new Setter(Border.BorderBrushProperty, new SolidColorBrush(ColorBorder)));
            var trigger = new Trigger { Property = TextBox.IsKeyboardFocusWithinProperty, Value = true };
            trigger.Setters.Add(new Setter(Border.BorderBrushProperty, new SolidColorBrush(ColorCyanBrand)));
            style.Triggers.Add(trigger);

            var container = new Border
            {
                Width = 86,
                Height = 30,
                Background = new SolidColorBrush(ColorInputBg),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(8),
                Style = style,
                VerticalAlignment = VerticalAlignment.Center
            };

            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(20) });

            var txt = new TextBox
            {
                Text = initialValue,
                BorderThickness = new Thickness(0),
                Background = Brushes.Transparent,
                VerticalContentAlignment = VerticalAlignment.Center,
                Padding = new Thickness(9, 0, 2, 0),
                FontSize = 12.5,
                FontWeight = FontWeights.Medium,
                Foreground = new SolidColorBrush(ColorTitleText),
                FontFamily = new FontFamily("Segoe UI, Microsoft YaHei UI")
            };
            Grid.SetColumn(txt, 0);
            grid.Children.Add(txt);

            // Two equal star rows split the 30-pixel height between the up and down arrows.
            var stepper = new Grid();
            stepper.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            stepper.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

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
                double val;
                // The arrows parse and format with the current culture, unlike BtnConfirm_Click,
                // which tries the invariant culture first. Text that fails to parse, or parses to
                // NaN or infinity, makes the click do nothing.
                if (double.TryParse(txt.Text.Trim(), out val))
                {
                    if (!double.IsNaN(val) && !double.IsInfinity(val))
                    {
                        // With step 0.1, "1.00" becomes 1.1 and is shown as "1.10" through the
                        // format string, while "5.00" stays at the 5.0 maximum.
                        val = Math.Min(max, val + step);
                        txt.Text = val.ToString(format);
                    }
                }
            };
            Grid.SetRow(btnUp, 0);
            stepper.Children.Add(btnUp);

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
                double val;
                if (double.TryParse(txt.Text.Trim(), out val))
                {
                    if (!double.IsNaN(val) && !double.IsInfinity(val))
                    {
                        // The mirror of the up arrow: with the 0.05 step and 0.2 minimum, "0.22"
                        // becomes max(0.2, 0.17) = 0.2, shown as "0.20".
                        val = Math.Max(min, val - step);
                        txt.Text = val.ToString(format);
                    }
                }
            };
            Grid.SetRow(btnDown, 1);
            stepper.Children.Add(btnDown);

            Grid.SetColumn(stepper, 1);
            grid.Children.Add(stepper);

            container.Child = grid;
            parentRow.Children.Add(container);

            return txt;
        }

        /// <summary>
        /// Builds eight rows whose positions are the values stored in ColorIndex. Row 0 keeps the
        /// original color, and rows 1 to 7 follow the numbers in their labels. The swatch in the
        /// item template binds Brush and BorderBrush by name.
        /// </summary>
        private ComboBox CreateColorComboBox()
        {
            var cbo = new ComboBox
            {
                Height = 30,
                Template = GetModernComboBoxTemplate(),
                ItemContainerStyle = GetModernComboBoxItemStyle(),
                Cursor = Cursors.Hand
            };

            cbo.ItemTemplate = (DataTemplate)System.Windows.Markup.XamlReader.Parse(@"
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
</DataTemplate>");

            var items = new Tuple<string, Color>[]
            {
                    Tuple.Create("保持原色（随层）", Colors.Transparent),
                    Tuple.Create("1 红色", Color.FromRgb(0xEF, 0x44, 0x44)),
                    Tuple.Create("2 黄色", Color.FromRgb(0xEA, 0xB3, 0x08)),
                    Tuple.Create("3 绿色", Color.FromRgb(0x12, 0xB9, 0x44)),
                    Tuple.Create("4 青色", Color.FromRgb(0x06, 0xB6, 0xD4)),
                    Tuple.Create("5 蓝色", Color.FromRgb(0x3B, 0x82, 0xF6)),
                    Tuple.Create("6 洋红", Color.FromRgb(0xD9, 0x46, 0xEF)),
                    Tuple.Create("7 白/黑", Color.FromRgb(0x11, 0x18, 0x27))
            };

            foreach (var item in items)
            {
                cbo.Items.Add(new ColorItemModel
                {
                    Name = item.Item1,
                    Brush = new SolidColorBrush(item.Item2),
                    BorderBrush = new SolidColorBrush(item.Item2 == Colors.Transparent ? ColorSecondaryText : item.Item2)
                });
            }
            // ApplySettingsToUi replaces this selection with the loaded ColorIndex.
            cbo.SelectedIndex = 3; // 默认绿色
            return cbo;
        }

        /// <summary>
        /// Builds five rows in the order MapDomainCode and MapDomainToIndex expect. Each row pairs
        /// a label with path markup drawn by the Path in the item template, stroked in gray with no
        /// fill.
        /// </summary>
        private ComboBox CreateDomainComboBox()
        {
            var cbo = new ComboBox
            {
                Height = 30,
                FocusVisualStyle = null,
                Template = GetModernComboBoxTemplate(),
                ItemContainerStyle = GetModernComboBoxItemStyle(),
                Cursor = Cursors.Hand
            };

            cbo.ItemTemplate = (DataTemplate)System.Windows.Markup.XamlReader.Parse(@"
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
</DataTemplate>");

            string iconGeneral = "M 1.5,12.5 L 1.5,8 L 4.5,8 L 4.5,12.5 M 5.5,12.5 L 5.5,3.5 L 8.5,3.5 L 8.5,12.5 M 9.5,12.5 L 9.5,6 L 12.5,6 L 12.5,12.5";
            string iconMech = "M 7,3 L 8,3 L 8.5,4.5 L 10,5 L 11.2,4.2 L 12,5 L 11.2,6.2 L 11.7,7.7 L 13,8.2 L 13,9.2 L 11.7,9.7 L 11.2,11.2 L 12,12 L 11.2,12.8 L 10,12 L 8.5,12.5 L 8,14 L 7,14 L 6.5,12.5 L 5,12 L 3.8,12.8 L 3,12 L 3.8,10.8 L 3.3,9.3 L 2,8.8 L 2,7.8 L 3.3,7.3 L 3.8,5.8 L 3,5 L 3.8,4.2 L 5,5 L 6.5,4.5 Z";
            string iconCivil = "M 2,13 L 2,4 L 7,2 L 12,4 L 12,13 Z M 5,6 L 5,8 M 9,6 L 9,8 M 5,10 L 5,12 M 9,10 L 9,12";
            string iconHvac = "M 7,2 L 7,12 M 2,7 L 12,7 M 3.5,3.5 L 10.5,10.5 M 3.5,10.5 L 10.5,3.5";
            string iconElec = "M 8,1 L 4,8 L 7,8 L 6,13 L 11,6 L 8,6 Z";

            var items = new Tuple<string, string>[]
            {
                    Tuple.Create("通用工程技术 (大模型自适应上下文)", iconGeneral),
                    Tuple.Create("机械制造与装配 (公差配合 / 传动机构 / 标准件)", iconMech),
                    Tuple.Create("建筑与土木结构 (结构配筋 / 梁柱标注 / 施工说明)", iconCivil),
                    Tuple.Create("暖通空调与给排水 MEP (管网 / 风道系统 / 阀门仪表)", iconHvac),
                    Tuple.Create("电气工程与自动化 (供配电 / 控制原理 / 元器件代号)", iconElec)
            };

            foreach (var item in items)
            {
                cbo.Items.Add(new DomainItemModel
                {
                    Name = item.Item1,
                    IconData = item.Item2
                });
            }
            // ApplySettingsToUi later replaces this selection with the row that matches
            // Options.Domain.
            cbo.SelectedIndex = 0;
            return cbo;
        }

        /// <summary>
        /// Both names are read before either selection changes, so the second lookup is not
        /// disturbed by the first assignment. When the source is 自动识别, 英语 is used instead for the
        /// target lookup, which only succeeds if the target list contains it.
        /// </summary>
        private void BtnSwap_Click(object sender, RoutedEventArgs e)
        {
            string srcName = GetLangName(_cboSourceLang);
            string tgtName = GetLangName(_cboTargetLang);

            // 如果当前源语言是“自动识别”，在此刻指定为英语作为交换目标
            if (srcName == "自动识别")
            {
                srcName = "英语";
            }

            // 在各列表内部索引中交互对应位置
            int newSrcIdx = FindLangIndex(_cboSourceLang, tgtName);
            int newTgtIdx = FindLangIndex(_cboTargetLang, srcName);

            // Each side moves only when its name was found. With source A and target B, the source
            // jumps to B's index in the source list and the target to A's index in the target
            // list; if B is absent from the source list, only the target side changes.
            if (newSrcIdx >= 0) _cboSourceLang.SelectedIndex = newSrcIdx;
            if (newTgtIdx >= 0) _cboTargetLang.SelectedIndex = newTgtIdx;
        }

        /// <summary>
        /// 弹出《用户协议》。返回 true 表示已同意继续使用; false 表示拒绝。
        /// </summary>
        private bool ShowTermsWindow()
        {
            // The child window is owned by this one and shown modally, so this method blocks until
            // it closes. The local accepted flag is set only by the accept button, so refusing or
            // closing the window frame returns false.
            var win = new Window
            {
                Title = "用户协议与隐私说明",
                Width = 520,
                Height = 440,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Owner = this,
                ResizeMode = ResizeMode.CanResize
            };

            var root = new Grid();
            root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            // The terms are shown in a read-only wrapping TextBox, so the text scrolls in the star
            // row and can still be selected.
            var doc = new TextBox
            {
                Text = TermsText,
                IsReadOnly = true,
                TextWrapping = TextWrapping.Wrap,
                VerticalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Auto,
                FontSize = 12,
                Padding = new Thickness(12),
                BorderThickness = new Thickness(0),
                Background = new SolidColorBrush(ColorPageBg)
            };
            Grid.SetRow(doc, 0);
            root.Children.Add(doc);

            bool accepted = false;
            var bottom = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Right,
                Margin = new Thickness(0, 10, 16, 12)
            };
            var btnRefuse = new Button
            {
                Content = "不同意",
                Width = 90,
                Height = 32,
                Margin = new Thickness(0, 0, 10, 0)
            };
            btnRefuse.Click += (s, e) => win.Close();

            var btnAccept = new Button
            {
                Content = "同意并继续",
                Width = 110,
                Height = 32,
                FontWeight = FontWeights.SemiBold,
                Background = new SolidColorBrush(Color.FromRgb(0xFF, 0x54, 0x0A)),
                Foreground = Brushes.White,
                BorderThickness = new Thickness(0)
            };
            btnAccept.Click += (s, e) => { accepted = true; win.Close(); };

            bottom.Children.Add(btnRefuse);
            bottom.Children.Add(btnAccept);
            Grid.SetRow(bottom, 1);
            root.Children.Add(bottom);

            win.Content = root;
            BrandWindowStyle.Apply(win, true);
            win.ShowDialog();
            return accepted;
        }

        private static string GetConsentFilePath()
        {
            // 同意状态写入 %APPDATA%\Drarazo\ 目录
            string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Drarazo");
            // Creates the folder if it is missing. Any I/O exception here propagates to the
            // caller, and both callers catch it.
            if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
            return Path.Combine(dir, "consent.json");
        }

        /// <summary>当前已签署的《用户协议与隐私说明》版本号。条款内容变更时递增此值，
        /// 已同意旧版的用户只缺对应版本的记录，启动时即被引导重新签署。</summary>
        public const string TermsVersion = "2026-11-11-v2";

        /// <summary>
        /// Returns true only when the consent file exists, parses as a JSON object, has an accepted
        /// value that converts to true, and has a version ordinally equal to TermsVersion. A record
        /// for another version, a missing key, a parse failure or any exception gives false.
        /// </summary>
        public static bool LoadTermsAccepted()
        {
            try
            {
                // 同意状态为 JSON 记录, 须匹配当前协议版本
                string cp = GetConsentFilePath();
                if (File.Exists(cp))
                {
                    string raw = File.ReadAllText(cp);
                    var cser = new JavaScriptSerializer();
                    var cd = cser.Deserialize<Dictionary<string, object>>(raw);
                    // Convert.ToBoolean accepts a JSON true as well as a string such as "True". A
                    // value it cannot convert throws and lands in the catch, which yields false.
                    if (cd != null && cd.ContainsKey("accepted") && Convert.ToBoolean(cd["accepted"])
                        && cd.ContainsKey("version")
                        && string.Equals(Convert.ToString(cd["version"]), TermsVersion, StringComparison.Ordinal))
                    { return true; }
                }
            }
            catch
            {
                // 文件缺失/解析失败按未同意处理(需重新同意)
            }
            return false;
        }

        /// <summary>
        /// Overwrites the whole consent file with accepted true, the current TermsVersion, and the
        /// UTC time in the round-trip "o" format. Any exception is swallowed, so LoadTermsAccepted
        /// will keep returning false until a write succeeds.
        /// </summary>
        private static void SaveTermsAccepted()
        {
            // 记录签署的版本, 供 LoadTermsAccepted 感知协议更新后的重新同意要求
            try
            {
                string cp = GetConsentFilePath();
                var cser = new JavaScriptSerializer();
                string json = cser.Serialize(new Dictionary<string, object>
                {
                    { "accepted", true },
                    { "version", TermsVersion },
                    { "accepted_at", DateTime.UtcNow.ToString("o") }
                });
                File.WriteAllText(cp, json);
            }
            catch
            {
                // 写入失败降级, 下次启动会再次弹出协议; 不影响翻译功能
            }
        }

        /// <summary>
        /// The text ShowTermsWindow displays. Its heading carries its own version label, separate
        /// from TermsVersion, so the two are kept in step by hand.
        /// </summary>
        public const string TermsText = "墨鼠CAD翻译《用户协议与隐私说明》(v2026-11-11-v2)\n\n" +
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

        /// <summary>
        /// Runs the consent gate, reads every control into Options, saves the options when asked,
        /// and closes with true. When the enterprise settings are both enabled and local-only, the
        /// consent check is skipped entirely. Otherwise, missing or outdated consent opens the
        /// terms window, and refusing returns without closing, so the user stays in this dialog.
        /// </summary>
        private void BtnConfirm_Click(object sender, RoutedEventArgs e)
        {
            var ent = Drarazo.Core.Network.EnterpriseSettings.Load();
            bool skipConsentCheck = ent.Enabled && ent.LocalOnly;

            // 未获得“离线（企业内网）”授权时强制签署《用户协议》
            if (!skipConsentCheck && !LoadTermsAccepted())
            {
                if (!ShowTermsWindow())
                {
                    return;
                }
                SaveTermsAccepted();
            }

            // 刷新协议同意状态与签署版本
            Options.TermsAccepted = LoadTermsAccepted();
            Options.TermsVersion = Options.TermsAccepted ? TermsVersion : string.Empty;

            // 提取输入框数值验证
            double offset = 1.0;
            double parsedOffset;
            // Parsing tries the invariant culture first and then the current culture, so the
            // separator the fields are formatted with is accepted. Text that fails to parse, or
            // parses to NaN or infinity, keeps the default 1.0. Parsed values are clamped to the
            // spinner's own 0.1–5.0 range: "7" becomes 5.0 and "0.05" becomes 0.1.
            if (double.TryParse(_txtOffsetRatio.Text.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out parsedOffset)
                || double.TryParse(_txtOffsetRatio.Text.Trim(), NumberStyles.Float, CultureInfo.CurrentCulture, out parsedOffset))
            {
                if (!double.IsNaN(parsedOffset) && !double.IsInfinity(parsedOffset))
                {
                    offset = Math.Max(0.1, Math.Min(5.0, parsedOffset));
                }
            }

            double heightScale = 1.0;
            double parsedScale;
            // Follows the same parse rule as the offset with the 0.2 to 3.0 range: "0" becomes
            // 0.2, "4" becomes 3.0, and unparsable text keeps 1.0.
            if (double.TryParse(_txtHeightScale.Text.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out parsedScale)
                || double.TryParse(_txtHeightScale.Text.Trim(), NumberStyles.Float, CultureInfo.CurrentCulture, out parsedScale))
            {
                if (!double.IsNaN(parsedScale) && !double.IsInfinity(parsedScale))
                {
                    heightScale = Math.Max(0.2, Math.Min(3.0, parsedScale));
                }
            }

            // Languages are mapped to codes through their display names by LanguageDefinitions,
            // not through LangOption.Code.
            Options.SourceLang = MapLangToCode(GetLangName(_cboSourceLang), true);
            Options.TargetLang = MapLangToCode(GetLangName(_cboTargetLang), false);
            // Only a checked bilingual radio selects BilingualStack; any other state, including
            // neither button checked, gives Replace.
            Options.WriteMode = _rbBelow.IsChecked == true ? Drarazo.Core.Processing.WritebackMode.BilingualStack : Drarazo.Core.Processing.WritebackMode.Replace;

            // 从下拉索引映射排布方位
            Options.Position = MapIndexToPosition(_cboPosition != null ? _cboPosition.SelectedIndex : 0);

            // Both ratios get the clamped values even when bilingual mode is off, because the
            // disabled controls still hold their text.
            Options.DownOffsetRatio = offset;
            Options.HeightScale = heightScale;
            // An index of -1, meaning nothing is selected, maps to row 3 in MapColorIndex and to
            // "general" in MapDomainCode.
            Options.ColorIndex = MapColorIndex(_cboColor.SelectedIndex);
            Options.Domain = MapDomainCode(_cboDomain.SelectedIndex);
            Options.EnableLocalGlossary = _chkGlossary != null && _chkGlossary.IsChecked == true;

            // 保存时强制关闭免弹选项
            Options.AutoConfirmSmallJobs = false;
            Options.NeverPromptConfirm = false;

            // Saving happens only after every field is filled and after both prompt flags were
            // cleared, so a file written here always stores them as false.
            if (_chkRemember.IsChecked == true)
            {
                SaveSettings(Options);
            }

            DialogResult = true;
            Close();
        }

        /// <summary>
        /// Reverses the read-back in BtnConfirm_Click: codes and enums go through the mapping
        /// helpers, and numbers are formatted as "0.00" in the current culture, so 1.5 shows as
        /// "1.50". Nothing is clamped here: a saved ratio of 7 shows as "7.00" and becomes 5.0 only
        /// on confirm.
        /// </summary>
        private void ApplySettingsToUi()
        {
            _cboSourceLang.SelectedIndex = MapCodeToSourceLangIndex(Options.SourceLang);
            _cboTargetLang.SelectedIndex = MapCodeToTargetLangIndex(Options.TargetLang);

            // Setting IsChecked raises Checked, which runs the placement-state action from BuildUi
            // and enables or dims the position controls to match.
            if (Options.WriteMode == Drarazo.Core.Processing.WritebackMode.BilingualStack)
                _rbBelow.IsChecked = true; else _rbReplace.IsChecked = true;

            // 恢复排布方位
            if (_cboPosition != null)
            {
                _cboPosition.SelectedIndex = MapPositionToIndex(Options.Position);
            }

            _txtOffsetRatio.Text = Options.DownOffsetRatio.ToString("0.00");
            _txtHeightScale.Text = Options.HeightScale.ToString("0.00");
            _cboColor.SelectedIndex = MapColorToIndex(Options.ColorIndex);
            _cboDomain.SelectedIndex = MapDomainToIndex(Options.Domain);

            if (_chkGlossary != null)
            {
                _chkGlossary.IsChecked = Options.EnableLocalGlossary;
            }
        }

        // 排布方位值与 ComboBox 索引的双向映射
        private static Drarazo.Core.Processing.BilingualPosition MapIndexToPosition(int index)
        {
            // Any index outside 1 to 3, including -1, falls to Below, which is also what index 0
            // means.
            switch (index)
            {
                case 1: return Drarazo.Core.Processing.BilingualPosition.Above;
                case 2: return Drarazo.Core.Processing.BilingualPosition.Right;
                case 3: return Drarazo.Core.Processing.BilingualPosition.Left;
                default: return Drarazo.Core.Processing.BilingualPosition.Below;
            }
        }

        private static int MapPositionToIndex(Drarazo.Core.Processing.BilingualPosition pos)
        {
            // Below and any value not listed map to 0, so the two maps round-trip for all four
            // positions.
            switch (pos)
            {
                case Drarazo.Core.Processing.BilingualPosition.Above: return 1;
                case Drarazo.Core.Processing.BilingualPosition.Right: return 2;
                case Drarazo.Core.Processing.BilingualPosition.Left: return 3;
                default: return 0;
            }
        }

        // 设置持久化文件 (%APPDATA%\Drarazo\settings.json)
        private static string GetConfigFilePath()
        {
            // Uses the same folder as the consent file and creates it on demand. An exception here
            // reaches LoadSettings or SaveSettings, which both catch it.
            string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Drarazo");
            if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
            return Path.Combine(dir, "settings.json");
        }

        /// <summary>
        /// Produces the same starting Options the constructor uses, without building any UI: saved
        /// settings with the prompt flags cleared, then consent state from the consent file.
        /// </summary>
        public static Drarazo.Core.Processing.TranslationOptions LoadPersistedOptions()
        {
            var options = LoadSettings();
            options.TermsAccepted = LoadTermsAccepted();
            options.TermsVersion = options.TermsAccepted ? TermsVersion : string.Empty;
            return options;
        }

        /// <summary>
        /// Deserializes the whole file into TranslationOptions with JavaScriptSerializer, so
        /// properties absent from the JSON keep the type's defaults. A missing file, a parse error,
        /// a null result or any exception yields a fresh object whose only set value is ColorIndex
        /// 3.
        /// </summary>
        private static Drarazo.Core.Processing.TranslationOptions LoadSettings()
        {
            try
            {
                string cfg = GetConfigFilePath();
                if (File.Exists(cfg))
                {
                    string rawJson = File.ReadAllText(cfg);

                    var serializer = new JavaScriptSerializer();
                    var opts = serializer.Deserialize<Drarazo.Core.Processing.TranslationOptions>(rawJson);
                    if (opts != null)
                    {
                        // 免弹选项不跨会话永驻
                        opts.AutoConfirmSmallJobs = false;
                        opts.NeverPromptConfirm = false;
                        return opts;
                    }
                }
            }
            catch
            {
                // Ignore reading or parse errors and fallback
            }
            return new Drarazo.Core.Processing.TranslationOptions { ColorIndex = 3 }; // ByColor Green
        }

        /// <summary>
        /// Serializes the options object and overwrites the file in one write. Failures are
        /// ignored, so the next load may return the previous file's values or the defaults.
        /// </summary>
        private static void SaveSettings(Drarazo.Core.Processing.TranslationOptions opts)
        {
            try
            {
                string cfg = GetConfigFilePath();
                var serializer = new JavaScriptSerializer();
                string json = serializer.Serialize(opts);
                File.WriteAllText(cfg, json);
            }
            catch
            {
                // Ignore save errors
            }
        }

        /// <summary>
        /// This method and the two after it forward to LanguageDefinitions, which owns the mapping
        /// between display names, codes and list indexes.
        /// </summary>
        private static string MapLangToCode(string displayName, bool isSource)
        {
            return Drarazo.Core.Processing.LanguageDefinitions.MapLangToCode(displayName, isSource);
        }

        private static int MapCodeToSourceLangIndex(string code)
        {
            return Drarazo.Core.Processing.LanguageDefinitions.MapCodeToSourceLangIndex(code);
        }

        private static int MapCodeToTargetLangIndex(string code)
        {
            return Drarazo.Core.Processing.LanguageDefinitions.MapCodeToTargetLangIndex(code);
        }

        private static int MapColorIndex(int selectedIndex)
        {
            // Indexes 0 to 7 match the eight color rows and pass through unchanged; -1 or any
            // other value becomes 3.
            if (selectedIndex >= 0 && selectedIndex <= 7)
            {
                return selectedIndex;
            }
            return 3; // ByColor Green
        }

        private static int MapColorToIndex(int colorIndex)
        {
            // Applies the same range check in reverse, so a saved ColorIndex outside 0 to 7, such
            // as 12, opens the box at row 3.
            if (colorIndex >= 0 && colorIndex <= 7)
            {
                return colorIndex;
            }
            return 3; // ByColor Green
        }

        private static string MapDomainCode(int selectedIndex)
        {
            // The returned code is what Options.Domain carries; index 0, -1 and any other unlisted
            // index give "general".
            switch (selectedIndex)
            {
                case 1: return "mechanical";
                case 2: return "civil";
                case 3: return "hvac";
                case 4: return "electrical";
                default: return "general";
            }
        }

        private static int MapDomainToIndex(string domainCode)
        {
            // A C# switch on a null string reaches the default case, so a null or unknown domain
            // code selects row 0.
            switch (domainCode)
            {
                case "mechanical": return 1;
                case "civil": return 2;
                case "hvac": return 3;
                case "electrical": return 4;
                default: return 0;
            }
        }


    }
}
