/*
 * Collects translation options in a borderless WPF dialog built entirely in code, seeds them from
 * a JSON settings file and hands them back through the Options property. The constructor loads the
 * saved options and the stored consent state, builds every control in BuildUi, then copies the
 * options into the controls with ApplySettingsToUi; that call must come second because it
 * dereferences the control fields. On confirm, BtnConfirm_Click asks for agreement to the
 * versioned terms unless enterprise local-only mode is on. It then parses, clamps and maps the
 * control values back into Options, optionally saves them, and closes with DialogResult true.
 * Static caches share one parsed combo template and item style across instances.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Markup;
using System.Windows.Media;
using Drarazo.Core.Processing;

namespace Drarazo.ZWCAD.Legacy
{
    /// <summary>
    /// 墨鼠CAD翻译参数设置窗口。
    /// 纯代码构建的 WPF 参数面板。
    /// </summary>
    public class TranslationSettingsWpfWindow : Window
    {
        // 主题配色
        private static readonly Color ColorHeaderMid  = Color.FromRgb(0x11, 0x14, 0x11);  // #111411 Ink
        /// <summary>
        /// The header gradient runs from ColorHeaderLeft on the left to ColorHeaderRight on the
        /// right, through a LinearGradientBrush from (0,0) to (1,0) in BuildUi.
        /// </summary>
        private static readonly Color ColorHeaderLeft = Color.FromRgb(0x0A, 0x0A, 0x0B);  // #0A0A0B
        private static readonly Color ColorHeaderRight = Color.FromRgb(0x1B, 0x1B, 0x20); // #1B1B20
        private static readonly Color ColorPageBg      = Color.FromRgb(0xF5, 0xF5, 0xF2);  // #F5F5F2
        private static readonly Color ColorCardBg      = Color.FromRgb(0xFF, 0xFF, 0xFF);  // White cards
        /// <summary>
        /// Main accent colour. It fills the radio dot and the checked box, colours the slogan text
        /// and its underline, and starts the confirm button's gradient, which ends at
        /// ColorPrimaryBlueDeep.
        /// </summary>
        private static readonly Color ColorPrimaryBlue = Color.FromRgb(0xFF, 0x4D, 0x00);  // #FF4D00 Orange
        private static readonly Color ColorPrimaryBlueDeep = Color.FromRgb(0xD9, 0x43, 0x00); // #D94300
        /// <summary>
        /// Light tint behind the swap button, and behind the icon placeholder when a section card
        /// gets no icon.
        /// </summary>
        private static readonly Color ColorPrimaryBlueLight= Color.FromRgb(0xFF, 0xF1, 0xE8); // #FFF1E8
        /// <summary>
        /// Holds the same colour value as ColorPrimaryBlue but is a separate field, used for the
        /// header badge text and the spinner's focused border; changing one leaves the other
        /// unchanged.
        /// </summary>
        private static readonly Color ColorCyanBrand   = Color.FromRgb(0xFF, 0x4D, 0x00);  // #FF4D00
        private static readonly Color ColorTitleText   = Color.FromRgb(0x16, 0x16, 0x1A);  // #16161A
        /// <summary>
        /// Used for captions, unit labels, spinner arrows and subtitles, and as the border of the
        /// transparent "keep original" colour swatch so that swatch stays visible.
        /// </summary>
        private static readonly Color ColorSecondaryText = Color.FromRgb(0x68, 0x6D, 0x68); // #686D68
        /// <summary>
        /// Default border for cards, spinners, radio rings and check boxes; the focus and checked
        /// triggers replace it with the accent colour.
        /// </summary>
        private static readonly Color ColorBorder      = Color.FromRgb(0xD8, 0xD6, 0xCF);  // #D8D6CF
        private static readonly Color ColorInputBg     = Color.FromRgb(0xFF, 0xFF, 0xFF); // #FFFFFF
        private static readonly Color ColorInfoBg      = Color.FromRgb(0xFF, 0xF1, 0xE8); // #FFF1E8

        // 缓存模板和样式，防止重回窗体时重复解析造成性能瓶颈
        private static ControlTemplate _cachedComboBoxTemplate = null;
        /// <summary>
        /// Both caches are filled on the first call to GetModernComboBoxTemplate or
        /// GetModernComboBoxItemStyle and are then shared by every combo box in every window
        /// instance for the rest of the process. WPF seals a Style once it is applied, so
        /// per-control changes have to be set on the control itself, not on this shared instance.
        /// </summary>
        private static Style _cachedComboBoxItemStyle = null;

        /// <summary>
        /// 语言项显示模型（包含徽章缩写、完整名称和底层 API 代码）
        /// </summary>
        private sealed class LangOption
        {
            /// <summary>
            /// Badge is the short text drawn inside the 20px square of the language item template;
            /// Name is shown beside it.
            /// </summary>
            public string Badge { get; set; }
            public string Name { get; set; }
            /// <summary>
            /// Code is filled from LanguageItem.Code, but the confirm path does not read it:
            /// GetLangName returns Name and MapLangToCode turns that display name back into a code,
            /// so Name must match what LanguageDefinitions expects.
            /// </summary>
            public string Code { get; set; }
            /// <summary>
            /// Returning Name gives the combo box readable text for keyboard text search and for
            /// any place the item is shown without the data template.
            /// </summary>
            public override string ToString() => Name;
        }

        // 控件引用
        private ComboBox _cboSourceLang;
        private ComboBox _cboTargetLang;
        private RadioButton _rbReplace;
        private RadioButton _rbBelow;
        private ComboBox _cboPosition;
        /// <summary>
        /// Free text with no input filter. Values are parsed with the invariant culture, so a
        /// decimal point is required and a comma makes the parse fail.
        /// </summary>
        private TextBox _txtOffsetRatio;  // 数值步进框
        private TextBox _txtHeightScale;  // 数值步进框
        private ComboBox _cboColor;
        private ComboBox _cboDomain;
        private CheckBox _chkRemember;
        /// <summary>
        /// Its label shows the glossary entry count, read once in BuildUi; the count does not
        /// refresh while the window is open.
        /// </summary>
        private CheckBox _chkGlossary;    // 本地字库复用开关

        // 公开配置属性
        public TranslationOptions Options { get; private set; }

        // ----------------------------------------------------------------
        //  协议同意相关常量
        // ----------------------------------------------------------------
        public const string TermsVersion = "2026-11-11-v2"; // 协议版本号
        /// <summary>
        /// TermsVersion is the value SaveTermsAccepted writes to consent.json and LoadTermsAccepted
        /// compares ordinally. Changing the constant therefore makes every stored consent stale,
        /// and outside local-only mode the terms window appears again on the next confirm.
        /// TermsText is only displayed, read-only, in ShowTermsWindow.
        /// </summary>
        public const string TermsText =
            "墨鼠CAD翻译《用户协议与隐私说明》(v2026-11-11-v2)\n\n" +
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
        /// Construction already touches the disk: it reads settings.json and consent.json and may
        /// create the settings folder, all before the window is shown.
        /// </summary>
        public TranslationSettingsWpfWindow()
        {
            // LoadSettings swallows read and parse errors and falls back to a fresh
            // TranslationOptions with ColorIndex 3, so construction does not fail on a missing or
            // corrupt settings.json.
            Options = LoadSettings();
            
            // 加载翻译协议同意状态
            Options.TermsAccepted = LoadTermsAccepted();
            // Any TermsAccepted or TermsVersion read from settings.json is overwritten here,
            // making the consent file the sole source of consent state for this window.
            Options.TermsVersion = Options.TermsAccepted ? TermsVersion : string.Empty;

            // BuildUi must run before ApplySettingsToUi, which sets SelectedIndex and Text on
            // fields that stay null until BuildUi assigns them. When ApplySettingsToUi changes the
            // checked radio button, the Checked handler also refreshes the bilingual options
            // panel.
            BuildUi();
            ApplySettingsToUi();

            // 统一窗口品牌外观
            BrandWindowStyle.Apply(this, false, false);
        }

        /// <summary>
        /// Lays out a three-row grid inside a rounded, shadowed border: a 52px header, an
        /// auto-height body of section cards and a 44px footer. Every control field is assigned
        /// along the way.
        /// </summary>
        private void BuildUi()
        {
            Title = "墨鼠CAD翻译 · 参数设置";
            // Width, MinWidth and MaxWidth are all 620, so the width is fixed. With
            // SizeToContent.Height only the height follows the content, and adding a section card
            // makes the window taller.
            Width = 620;
            MinWidth = 620;
            MaxWidth = 620;
            SizeToContent = SizeToContent.Height;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            ResizeMode = ResizeMode.NoResize;
            // WPF accepts AllowsTransparency true only together with WindowStyle.None. The
            // transparent background lets the rounded corners and the drop shadow show instead of
            // a rectangular frame.
            WindowStyle = WindowStyle.None;
            AllowsTransparency = true;
            Background = Brushes.Transparent;
            FontFamily = new FontFamily("Microsoft YaHei UI, Segoe UI");
            SnapsToDevicePixels = true;
            UseLayoutRounding = true;

            // The 8px margin leaves a band inside the transparent window where part of the main
            // border's drop shadow can render.
            Grid outerGrid = new Grid
            {
                Margin = new Thickness(8)
            };
            Content = outerGrid;

            // ClipToBounds clips to the rectangular bounds, not to the rounded corners, so the
            // inner header and footer borders carry their own radii. The header's top radius of 11
            // is this outer radius of 12 minus the 1px border.
            Border mainBorder = new Border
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
            outerGrid.Children.Add(mainBorder);

            Grid mainStackGrid = new Grid();
            mainStackGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(52) }); // 精致头部标题栏
            mainStackGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });   // 主体设计文本区
            mainStackGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(44) }); // 完美浮动式底部按钮栏
            mainBorder.Child = mainStackGrid;

            // -----------------------------------------------------------------
            // 1. 顶部渐变 Header 区域
            // -----------------------------------------------------------------
            Border headerBorder = new Border
            {
                CornerRadius = new CornerRadius(11, 11, 0, 0),
                Padding = new Thickness(14, 0, 12, 0),
                ClipToBounds = true,
                Background = new LinearGradientBrush(ColorHeaderLeft, ColorHeaderRight, new Point(0, 0), new Point(1, 0))
            };
            // With no system title bar, dragging the header is the only way to move the window.
            // DragMove throws InvalidOperationException unless the left button is down, so right
            // or middle presses are ignored.
            headerBorder.MouseDown += (s, e) =>
            {
                if (e.LeftButton == System.Windows.Input.MouseButtonState.Pressed) this.DragMove();
            };
            Grid.SetRow(headerBorder, 0);
            mainStackGrid.Children.Add(headerBorder);

            Grid headerGrid = new Grid();
            // Three header columns: the title takes the remaining width, the slogan sizes to its
            // text, and the last 28px column holds the close button.
            headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(28) });
            headerBorder.Child = BrandWindowStyle.WithHeaderBrandMark(headerGrid);

            StackPanel titleStack = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            StackPanel titleLine = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };

            // Alpha 0x26 (38/255, about 15%) and 0x66 (102/255, 40%) give the badge a faint accent
            // fill with a stronger accent outline.
            Border aiBadge = new Border
            {
                Background = new SolidColorBrush(Color.FromArgb(0x26, 0xFF, 0x4D, 0x00)),
                BorderBrush = new SolidColorBrush(Color.FromArgb(0x66, 0xFF, 0x4D, 0x00)),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(5),
                Padding = new Thickness(6, 2, 6, 2),
                Margin = new Thickness(0, 0, 8, 0)
            };
            aiBadge.Child = new TextBlock
            {
                Text = "DRARAZO AI",
                FontSize = 9.5,
                FontWeight = FontWeights.Bold,
                Foreground = new SolidColorBrush(ColorCyanBrand),
                VerticalAlignment = VerticalAlignment.Center
            };

            titleLine.Children.Add(aiBadge);
            titleLine.Children.Add(new TextBlock
            {
                Text = "墨鼠CAD翻译",
                FontSize = 15,
                FontWeight = FontWeights.Bold,
                Foreground = Brushes.White,
                VerticalAlignment = VerticalAlignment.Center
            });

            titleStack.Children.Add(titleLine);
            titleStack.Children.Add(new TextBlock
            {
                Text = "专业翻译大模型 V2.0",
                FontSize = 10.5,
                Foreground = new SolidColorBrush(Color.FromRgb(0xD6, 0xD2, 0xC8)),
                Margin = new Thickness(0, 2, 0, 0)
            });
            Grid.SetColumn(titleStack, 0);
            headerGrid.Children.Add(titleStack);

            // Two rows: the first is sized to the slogan text and the second is a fixed 7px band
            // below it.
            Grid brandGrid = new Grid
            {
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(6, 2, 6, 0)
            };
            brandGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            brandGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(7) });

            StackPanel brandTextRow = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                VerticalAlignment = VerticalAlignment.Bottom
            };
            brandTextRow.Children.Add(new TextBlock
            {
                Text = "让工程图纸",
                FontSize = 13,
                FontWeight = FontWeights.SemiBold,
                Foreground = Brushes.White,
                VerticalAlignment = VerticalAlignment.Bottom
            });

            // Holds the highlighted slogan text and, once its rows are added below, the drawn
            // underline stacked beneath that text.
            Grid blueTextGrid = new Grid { VerticalAlignment = VerticalAlignment.Bottom };
            blueTextGrid.Children.Add(new TextBlock
            {
                Text = "跨越语言边界",
                FontSize = 14,
                FontWeight = FontWeights.Bold,
                Foreground = new SolidColorBrush(ColorPrimaryBlue),
                VerticalAlignment = VerticalAlignment.Bottom,
                Margin = new Thickness(5, 0, 0, 0)
            });
            brandTextRow.Children.Add(blueTextGrid);
            Grid.SetRow(brandTextRow, 0);
            brandGrid.Children.Add(brandTextRow);

            // Stretch.Fill scales the curve to the width of its text cell, so the underline
            // follows the text length whatever the font. IsHitTestVisible false lets presses pass
            // through to the elements beneath.
            System.Windows.Shapes.Path underlinePath = new System.Windows.Shapes.Path
            {
                Data = Geometry.Parse("M 0,3 C 27,8 61,0 92,2 S 117,4 134,0"),
                Stroke = new SolidColorBrush(ColorPrimaryBlue),
                StrokeThickness = 1.6,
                Stretch = Stretch.Fill,
                Margin = new Thickness(2, 0, 1, 0),
                IsHitTestVisible = false
            };
            Grid.SetRow(underlinePath, 1);
            // The rows are added after the text child is already in the grid, so the text is
            // assigned to row 0 explicitly; the 6px second row holds the underline.
            blueTextGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            blueTextGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(6) });
            Grid.SetRow(blueTextGrid.Children[0], 0);
            blueTextGrid.Children.Add(underlinePath);
            Grid.SetRow(underlinePath, 1);

            Grid.SetColumn(brandGrid, 1);
            headerGrid.Children.Add(brandGrid);

            Button btnClose = new Button
            {
                Content = "✕",
                FontSize = 17,
                Width = 26,
                Height = 26,
                Foreground = new SolidColorBrush(Color.FromRgb(0x94, 0xA3, 0xB8)),
                Background = Brushes.Transparent,
                BorderThickness = new Thickness(0),
                Cursor = System.Windows.Input.Cursors.Hand,
                VerticalAlignment = VerticalAlignment.Top,
                HorizontalAlignment = HorizontalAlignment.Right,
                Margin = new Thickness(0, 7, 0, 0)
            };
            // Radius 13 is half of the 26px button size, so the hover overlay of the close button
            // is a full circle.
            btnClose.Template = CreateRoundedButtonTemplate(13);
            // Setting DialogResult closes a window opened with ShowDialog, and it is the value the
            // caller reads. WPF throws InvalidOperationException if DialogResult is set on a
            // window that was not shown modally, so this window has to be opened with ShowDialog.
            btnClose.Click += (s, e) =>
            {
                this.DialogResult = false;
                this.Close();
            };
            // The rounded template only darkens its overlay, so the close button swaps its own
            // Foreground and Background on hover. The template binds its bottom border to
            // Background, and that binding is what makes the light fill appear.
            btnClose.MouseEnter += (s, e) =>
            {
                btnClose.Foreground = Brushes.White;
                btnClose.Background = new SolidColorBrush(Color.FromArgb(0x28, 0xFF, 0xFF, 0xFF));
            };
            btnClose.MouseLeave += (s, e) =>
            {
                btnClose.Foreground = new SolidColorBrush(Color.FromRgb(0x94, 0xA3, 0xB8));
                btnClose.Background = Brushes.Transparent;
            };
            Grid.SetColumn(btnClose, 2);
            headerGrid.Children.Add(btnClose);

            // -----------------------------------------------------------------
            // 2. 中部设计参数分区阵列
            // -----------------------------------------------------------------
            StackPanel bodyStack = new StackPanel
            {
                Margin = new Thickness(10, 6, 10, 2)
            };
            Grid.SetRow(bodyStack, 1);
            mainStackGrid.Children.Add(bodyStack);

            // ① 语言设置
            StackPanel groupLang = CreateSectionCard(bodyStack, UiAssets.IconLanguage, "语言设置", "双向翻译，一键切换方向");
            Grid langGrid = new Grid { Margin = new Thickness(0, 4, 0, 0) };
            langGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            // A fixed 40px middle column for the swap button sits between two equal star columns,
            // so both language boxes get the same width, up to their 250px MaxWidth.
            langGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(40) });
            langGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            StackPanel panelSource = new StackPanel();
            panelSource.Children.Add(new TextBlock
            {
                Text = "源语言 (原文)",
                FontSize = 11,
                Foreground = new SolidColorBrush(ColorSecondaryText),
                Margin = new Thickness(0, 0, 0, 2)
            });
            // Starts on item 0; ApplySettingsToUi then moves it to the saved source language.
            _cboSourceLang = CreateLangComboBox(LanguageDefinitions.SourceLanguages);
            _cboSourceLang.MaxWidth = 250;
            panelSource.Children.Add(_cboSourceLang);
            Grid.SetColumn(panelSource, 0);
            langGrid.Children.Add(panelSource);

            // The 16px top margin lowers the button below the caption line of the neighbouring
            // columns. Its Click handler, BtnSwap_Click, matches languages across the two lists by
            // display name.
            Button btnSwap = new Button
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
                Cursor = System.Windows.Input.Cursors.Hand,
                ToolTip = "一键对调源语言与目标语言"
            };
            btnSwap.Template = CreateRoundedButtonTemplate(8);
            btnSwap.Click += BtnSwap_Click;
            Grid.SetColumn(btnSwap, 1);
            langGrid.Children.Add(btnSwap);

            StackPanel panelTarget = new StackPanel();
            panelTarget.Children.Add(new TextBlock
            {
                Text = "目标语言 (译文)",
                FontSize = 11,
                Foreground = new SolidColorBrush(ColorSecondaryText),
                Margin = new Thickness(0, 0, 0, 2)
            });
            // The target list comes from its own array. A language whose display name is missing
            // from the other list cannot be carried across by the swap button.
            _cboTargetLang = CreateLangComboBox(LanguageDefinitions.TargetLanguages);
            _cboTargetLang.MaxWidth = 250;
            panelTarget.Children.Add(_cboTargetLang);
            Grid.SetColumn(panelTarget, 2);
            langGrid.Children.Add(panelTarget);

            groupLang.Children.Add(langGrid);

            // ② 译文摆放位置
            StackPanel groupPlacement = CreateSectionCard(bodyStack, UiAssets.IconPlacement, "译文摆放位置", "选择覆盖原文或双语对照");
            StackPanel modeRow = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Margin = new Thickness(0, 4, 0, 4)
            };
            // Replace is checked by default. With no GroupName set, WPF groups the two radio
            // buttons by their shared parent panel, so checking one unchecks the other.
            _rbReplace = new RadioButton
            {
                Content = "原地替换 (单译文覆盖)",
                IsChecked = true,
                FontSize = 12,
                Foreground = new SolidColorBrush(ColorTitleText),
                Margin = new Thickness(0, 0, 18, 0),
                Cursor = System.Windows.Input.Cursors.Hand,
                Template = CreateStyledRadioButtonTemplate()
            };
            _rbBelow = new RadioButton
            {
                Content = "双语对照 (保留原文并追加排版)",
                FontSize = 12,
                Foreground = new SolidColorBrush(ColorTitleText),
                Cursor = System.Windows.Input.Cursors.Hand,
                Template = CreateStyledRadioButtonTemplate()
            };
            modeRow.Children.Add(_rbReplace);
            modeRow.Children.Add(_rbBelow);
            groupPlacement.Children.Add(modeRow);

            // 双语对照参数条
            Grid posDetailGrid = new Grid { Margin = new Thickness(0, 0, 0, 0) }; // 变灰也保持行高以防组件挤压跳变
            posDetailGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            posDetailGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(12) });
            posDetailGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            StackPanel panelPos = new StackPanel();
            panelPos.Children.Add(new TextBlock
            {
                Text = "相对排布方位",
                FontSize = 11,
                Foreground = new SolidColorBrush(ColorSecondaryText),
                Margin = new Thickness(0, 0, 0, 2)
            });
            // The entry order is fixed. MapIndexToPosition and MapPositionToIndex map 0 to Below,
            // 1 to Above, 2 to Right and 3 to Left, so inserting or reordering entries here needs
            // the same change in both methods.
            _cboPosition = CreateModernComboBox(new string[]
            {
                "↓ 文本下方 (横排默认)",
                "↑ 文本上方 (上标/空间受限)",
                "→ 文本右侧 (竖排文字并列 / 同行)",
                "← 文本左侧 (竖排文字并列 / 同行)"
            });
            _cboPosition.MaxWidth = 260;
            panelPos.Children.Add(_cboPosition);
            Grid.SetColumn(panelPos, 0);
            posDetailGrid.Children.Add(panelPos);

            StackPanel panelOffset = new StackPanel();
            panelOffset.Children.Add(new TextBlock
            {
                Text = "间距倍率",
                FontSize = 11,
                Foreground = new SolidColorBrush(ColorSecondaryText),
                Margin = new Thickness(0, 0, 0, 2)
            });
            StackPanel spinnerRow = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            // The range 0.1 to 5.0 with step 0.1 matches the clamp in BtnConfirm_Click. The arrow
            // buttons keep stepped values inside it, while typed text is only clamped on confirm.
            _txtOffsetRatio = CreateNumericSpinner(spinnerRow, "1.00", 0.1, 5.0, 0.1, "0.00");
            spinnerRow.Children.Add(new TextBlock
            {
                Text = "倍字高间距",
                FontSize = 10.5,
                Foreground = new SolidColorBrush(ColorSecondaryText),
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(6, 0, 0, 0)
            });
            panelOffset.Children.Add(spinnerRow);
            Grid.SetColumn(panelOffset, 2);
            posDetailGrid.Children.Add(panelOffset);

            groupPlacement.Children.Add(posDetailGrid);

            // 联动状态控制
            Action updatePosState = () =>
            {
                // Only Checked is handled, not Unchecked. Checking either radio button raises
                // Checked on the newly checked one, and that is enough to recompute the state from
                // _rbBelow. For example, clicking Replace raises Checked on _rbReplace; _rbBelow
                // is now unchecked, so the panel drops to 0.42 opacity and is disabled.
                bool enabled = _rbBelow.IsChecked == true;
                // Dimming through Opacity keeps the panel in the layout, so the card's height does
                // not change when the mode changes.
                posDetailGrid.Opacity = enabled ? 1.0 : 0.42;
                posDetailGrid.IsEnabled = enabled;
                if (_cboPosition != null) _cboPosition.IsEnabled = enabled;
                if (_txtOffsetRatio != null) _txtOffsetRatio.IsEnabled = enabled;
            };
            // The handlers are attached once both buttons exist, and the direct call sets the
            // initial state. ApplySettingsToUi runs the handler again only if it actually changes
            // which button is checked.
            _rbReplace.Checked += (s, e) => updatePosState();
            _rbBelow.Checked += (s, e) => updatePosState();
            updatePosState();

            // ③ 字体与颜色
            StackPanel groupFont = CreateSectionCard(bodyStack, UiAssets.IconFontColor, "字体与颜色", "设置译文字号与颜色");
            Grid fontGrid = new Grid { Margin = new Thickness(0, 4, 0, 0) };
            fontGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            fontGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(12) });
            fontGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            StackPanel panelScale = new StackPanel();
            panelScale.Children.Add(new TextBlock
            {
                Text = "字号缩放倍率",
                FontSize = 11,
                Foreground = new SolidColorBrush(ColorSecondaryText),
                Margin = new Thickness(0, 0, 0, 2)
            });
            StackPanel scaleRow = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            // Font scale spinner: 0.2 to 3.0 in 0.05 steps, the same range BtnConfirm_Click clamps
            // to.
            _txtHeightScale = CreateNumericSpinner(scaleRow, "1.00", 0.2, 3.0, 0.05, "0.00");
            scaleRow.Children.Add(new TextBlock
            {
                Text = "倍 (例如 0.8 或 1.0)",
                FontSize = 10.5,
                Foreground = new SolidColorBrush(ColorSecondaryText),
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(6, 0, 0, 0)
            });
            panelScale.Children.Add(scaleRow);
            Grid.SetColumn(panelScale, 0);
            fontGrid.Children.Add(panelScale);

            StackPanel panelColor = new StackPanel();
            panelColor.Children.Add(new TextBlock
            {
                Text = "译文文字颜色",
                FontSize = 11,
                Foreground = new SolidColorBrush(ColorSecondaryText),
                Margin = new Thickness(0, 0, 0, 2)
            });
            _cboColor = CreateColorComboBox();
            _cboColor.MaxWidth = 260;
            panelColor.Children.Add(_cboColor);
            Grid.SetColumn(panelColor, 2);
            fontGrid.Children.Add(panelColor);

            groupFont.Children.Add(fontGrid);

            // ④ 专业工程行业
            StackPanel groupDomain = CreateSectionCard(bodyStack, UiAssets.IconIndustry, "专业工程行业", "按行业匹配专业术语");
            // The index order of the domain entries is tied to MapDomainCode and MapDomainToIndex.
            _cboDomain = CreateDomainComboBox();
            _cboDomain.HorizontalAlignment = HorizontalAlignment.Stretch;
            _cboDomain.HorizontalAlignment = HorizontalAlignment.Left; // 选择框靠左填充即可，不要强制 Stretch 拉伸
            groupDomain.Children.Add(_cboDomain);

            // -----------------------------------------------------------------
            // 3. 底部工具栏按钮区
            // -----------------------------------------------------------------
            Border bottomBar = new Border
            {
                Background = Brushes.White,
                BorderBrush = new SolidColorBrush(ColorBorder),
                BorderThickness = new Thickness(0, 1, 0, 0),
                CornerRadius = new CornerRadius(0, 0, 13, 13),
                Padding = new Thickness(12, 0, 12, 0)
            };
            Grid.SetRow(bottomBar, 2);
            mainStackGrid.Children.Add(bottomBar);

            Grid bottomGrid = new Grid
            {
                VerticalAlignment = VerticalAlignment.Center
            };
            bottomGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            bottomGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            bottomBar.Child = bottomGrid;

            StackPanel chkLeftPanel = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            // Not restored from settings: it starts unticked every time the window opens, so
            // saving again needs the box ticked on that run.
            _chkRemember = new CheckBox
            {
                Content = "记住偏好",
                IsChecked = false,
                FontSize = 11,
                Foreground = new SolidColorBrush(ColorTitleText),
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 12, 0),
                Cursor = System.Windows.Input.Cursors.Hand,
                Template = CreateStyledCheckBoxTemplate()
            };
            chkLeftPanel.Children.Add(_chkRemember);

            int termCount = 0;
            // Any exception from the glossary lookup is swallowed, so the window still opens and
            // shows a count of 0.
            try { termCount = LocalGlossaryManager.Instance.GetEntryCount(); } catch { }
            // Ticked by default, but ApplySettingsToUi replaces the state with
            // Options.EnableLocalGlossary.
            _chkGlossary = new CheckBox
            {
                Content = $"复用本地字库 ({termCount}条)",
                IsChecked = true,
                FontSize = 11,
                Foreground = new SolidColorBrush(ColorPrimaryBlue),
                FontWeight = FontWeights.SemiBold,
                VerticalAlignment = VerticalAlignment.Center,
                ToolTip = "优先匹配本地已翻译过的工程技术词汇，0积分消耗极速写回",
                Cursor = System.Windows.Input.Cursors.Hand,
                Template = CreateStyledCheckBoxTemplate()
            };
            chkLeftPanel.Children.Add(_chkGlossary);

            Grid.SetColumn(chkLeftPanel, 0);
            bottomGrid.Children.Add(chkLeftPanel);

            StackPanel assemblyRightPanel = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            // IsCancel makes Esc click this button. IsDefault on the confirm button makes Enter
            // run BtnConfirm_Click, including from a single-line spinner text box.
            Button btnCancel = new Button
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
                Cursor = System.Windows.Input.Cursors.Hand
            };
            btnCancel.Template = CreateRoundedButtonTemplate(8);
            // Closes by the same rule as the header ✕ button: DialogResult false and a modal
            // window.
            btnCancel.Click += (s, e) =>
            {
                this.DialogResult = false;
                this.Close();
            };
            assemblyRightPanel.Children.Add(btnCancel);

            Button btnConfirm = new Button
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
                Cursor = System.Windows.Input.Cursors.Hand
            };
            btnConfirm.Template = CreateRoundedButtonTemplate(8);
            // Confirm does not always close the window: BtnConfirm_Click returns early and leaves
            // the dialog open when the terms are declined.
            btnConfirm.Click += BtnConfirm_Click;
            assemblyRightPanel.Children.Add(btnConfirm);

            Grid.SetColumn(assemblyRightPanel, 1);
            bottomGrid.Children.Add(assemblyRightPanel);
        }

        // ----------------------------------------------------------------
        // 纯白底 + 纤细边框 Section 卡片容器工厂
        // ----------------------------------------------------------------
        private StackPanel CreateSectionCard(StackPanel parentContainer, ImageSource iconSource, string title, string subtitle)
        {
            // The 4px bottom margin is the only spacing between stacked cards, and the faint
            // shadow uses the ink colour at 6% opacity.
            Border card = new Border
            {
                Background = Brushes.White,
                BorderBrush = new SolidColorBrush(ColorBorder),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(10), // 区块圆角
                Padding = new Thickness(10, 6, 10, 6), // 让分区卡片紧凑一点
                Margin = new Thickness(0, 0, 0, 4), // 大幅压缩了区块卡片之间的上下间距
                Effect = new System.Windows.Media.Effects.DropShadowEffect
                {
                    Color = System.Windows.Media.Color.FromRgb(0x11, 0x14, 0x11),
                    BlurRadius = 8,
                    ShadowDepth = 1,
                    Opacity = 0.06
                }
            };

            StackPanel cardStack = new StackPanel();

            StackPanel titleRow = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                VerticalAlignment = VerticalAlignment.Center
            };

            Border iconBorder = new Border
            {
                Width = 22,
                Height = 22,
                Margin = new Thickness(0, 0, 7, 0),
                VerticalAlignment = VerticalAlignment.Center
            };
            // Without an icon, the 22px slot becomes a filled circle (radius 11 is half of 22), so
            // titles stay aligned across cards.
            if (iconSource != null)
            {
                Image iconImage = new Image
                {
                    Source = iconSource,
                    Width = 22,
                    Height = 22,
                    Stretch = Stretch.Uniform
                };
                // High-quality scaling smooths bitmap icons that are drawn reduced to 22px.
                RenderOptions.SetBitmapScalingMode(iconImage, BitmapScalingMode.HighQuality);
                iconBorder.Child = iconImage;
            }
            else
            {
                iconBorder.Background = new SolidColorBrush(ColorPrimaryBlueLight);
                iconBorder.CornerRadius = new CornerRadius(11);
            }
            titleRow.Children.Add(iconBorder);

            titleRow.Children.Add(new TextBlock
            {
                Text = title,
                FontSize = 12.5,
                FontWeight = FontWeights.Bold,
                Foreground = new SolidColorBrush(ColorTitleText),
                VerticalAlignment = VerticalAlignment.Center
            });

            // A null or empty subtitle adds no second text block.
            if (!string.IsNullOrEmpty(subtitle))
            {
                titleRow.Children.Add(new TextBlock
                {
                    Text = subtitle,
                    FontSize = 10,
                    Foreground = new SolidColorBrush(ColorSecondaryText),
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(7, 0, 0, 0)
                });
            }

            cardStack.Children.Add(titleRow);
            card.Child = cardStack;
            // The card is added to parentContainer here as a side effect, and the caller gets back
            // the inner stack, not the border.
            parentContainer.Children.Add(card);

            return cardStack;
        }

        // ----------------------------------------------------------------
        // 风格化文字输入框及上下数值微调按钮步进器工厂
        // ----------------------------------------------------------------
        private TextBox CreateNumericSpinner(StackPanel parentRow, string initialValue, double min, double max, double step, string format)
        {
            // Each spinner gets a new Style. Its trigger can recolour the border only because the
            // Border's BorderBrush is never set locally; a local value would take precedence over
            // style setters and triggers.
            Style focusStyle = new Style(typeof(Border));
            focusStyle.Setters.Add(new Setter(Border.BorderBrushProperty, new SolidColorBrush(ColorBorder)));
            Trigger focusTrigger = new Trigger { Property = Control.IsKeyboardFocusWithinProperty, Value = true };
            focusTrigger.Setters.Add(new Setter(Border.BorderBrushProperty, new SolidColorBrush(ColorCyanBrand)));
            focusStyle.Triggers.Add(focusTrigger);

            // 86px wide in total: the 20px right column of the inner grid holds the arrows and the
            // text box takes the rest.
            Border border = new Border
            {
                Width = 86,
                Height = 30,
                Background = new SolidColorBrush(ColorInputBg),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(8),
                Style = focusStyle,
                VerticalAlignment = VerticalAlignment.Center
            };

            Grid innerGrid = new Grid();
            innerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            innerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(20) });

            // initialValue is shown only until ApplySettingsToUi overwrites Text with the saved
            // value.
            TextBox txt = new TextBox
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
            innerGrid.Children.Add(txt);

            Grid gridBtns = new Grid();
            gridBtns.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            gridBtns.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

            Button btnUp = new Button
            {
                Content = "▲",
                FontSize = 6.5,
                Padding = new Thickness(0),
                Background = Brushes.Transparent,
                BorderThickness = new Thickness(0),
                Cursor = System.Windows.Input.Cursors.Hand,
                Foreground = new SolidColorBrush(ColorSecondaryText)
            };
            btnUp.Template = CreateRoundedButtonTemplate(4);
            btnUp.Click += (s, e) =>
            {
                // Each click re-parses the text and formats the result to two decimals, so
                // rounding error does not accumulate across clicks. With max 5.0 and step 0.1,
                // "4.95" becomes 5.05, is clamped to 5 and shows "5.00"; a typed "7" also becomes
                // "5.00". Text that does not parse, such as "abc" or "1,5", leaves the box
                // unchanged.
                if (double.TryParse(txt.Text.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out double val) && !double.IsNaN(val) && !double.IsInfinity(val))
                {
                    val = Math.Min(max, val + step);
                    txt.Text = val.ToString(format, CultureInfo.InvariantCulture);
                }
            };
            Grid.SetRow(btnUp, 0);
            gridBtns.Children.Add(btnUp);

            Button btnDown = new Button
            {
                Content = "▼",
                FontSize = 6.5,
                Padding = new Thickness(0),
                Background = Brushes.Transparent,
                BorderThickness = new Thickness(0),
                Cursor = System.Windows.Input.Cursors.Hand,
                Foreground = new SolidColorBrush(ColorSecondaryText)
            };
            btnDown.Template = CreateRoundedButtonTemplate(4);
            btnDown.Click += (s, e) =>
            {
                // Mirrors the up button, using Math.Max against min. With min 0.1, "0.15" becomes
                // 0.05, is raised to 0.1 and shows "0.10". A typed value above max, such as "7",
                // steps down to "6.90" and stays out of range until BtnConfirm_Click clamps it.
                if (double.TryParse(txt.Text.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out double val) && !double.IsNaN(val) && !double.IsInfinity(val))
                {
                    val = Math.Max(min, val - step);
                    txt.Text = val.ToString(format, CultureInfo.InvariantCulture);
                }
            };
            Grid.SetRow(btnDown, 1);
            gridBtns.Children.Add(btnDown);

            Grid.SetColumn(gridBtns, 1);
            innerGrid.Children.Add(gridBtns);

            border.Child = innerGrid;
            parentRow.Children.Add(border);
            return txt;
        }

        // ----------------------------------------------------------------
        // 带色块圆点前景说明的现代化颜色选单工厂
        // ----------------------------------------------------------------
        private ComboBox CreateColorComboBox()
        {
            ComboBox cbo = new ComboBox
            {
                Height = 30,
                Template = GetModernComboBoxTemplate(),
                ItemContainerStyle = GetModernComboBoxItemStyle(),
                Cursor = System.Windows.Input.Cursors.Hand
            };

            // 左侧颜色实心圆点作为 CellTemplate 画刷
            string templateXaml = @"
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
            // The item template is parsed on every call, unlike the cached combo template. It
            // binds the swatch fill, the swatch border and the label to ColorItemModel's Brush,
            // BorderBrush and Name.
            cbo.ItemTemplate = (DataTemplate)XamlReader.Parse(templateXaml);

            // A colour's position in this list is its stored colour index. MapColorIndex passes
            // SelectedIndex 0–7 straight through, so entry 0 is the keep-original choice and
            // entries 1–7 carry the number shown in their label.
            var colors = new List<Tuple<string, Color>>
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

            foreach (var color in colors)
            {
                // A transparent swatch would be invisible, so entry 0 gets a secondary-text border
                // while every other entry uses its own colour for the border.
                cbo.Items.Add(new ColorItemModel
                {
                    Name = color.Item1,
                    Brush = new SolidColorBrush(color.Item2),
                    BorderBrush = new SolidColorBrush(color.Item2 == Colors.Transparent
                        ? ColorSecondaryText
                        : color.Item2)
                });
            }

            // Index 3 matches the fallback used by LoadSettings, MapColorIndex and
            // MapColorToIndex; ApplySettingsToUi then replaces it with the saved value.
            cbo.SelectedIndex = 3;
            return cbo;
        }
        /// <summary>
        /// Binding model for the colour entries. It holds display data only; the choice is read
        /// back through SelectedIndex.
        /// </summary>
        public class ColorItemModel
        {
            public string Name { get; set; }
            public Brush Brush { get; set; }
            public Brush BorderBrush { get; set; }
        }

        // ----------------------------------------------------------------
        // 纤细极简 Chevron 箭头 ComboBox 控件工厂
        // ----------------------------------------------------------------
        // 现代化且极简的跨语言转换器，提取语言显示徽章(Badge)、中文语言名称(Name)和底层 API 代码/缩写(Code)。
        private ComboBox CreateLangComboBox(LanguageItem[] items)
        {
            // MaxDropDownHeight 320 makes a long language list scroll inside the popup's
            // ScrollViewer.
            ComboBox cbo = new ComboBox
            {
                Height = 30,
                FocusVisualStyle = null,
                FontSize = 12,
                Template = GetModernComboBoxTemplate(),
                ItemContainerStyle = GetModernComboBoxItemStyle(),
                Cursor = System.Windows.Input.Cursors.Hand,
                MaxDropDownHeight = 320
            };

            // The badge sits in a 20px rounded square in the accent colours, followed by the
            // display name.
            string itemTemplateXaml = @"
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
            cbo.ItemTemplate = (DataTemplate)XamlReader.Parse(itemTemplateXaml);

            // Each LanguageItem is copied into a LangOption; DisplayName becomes Name, the value
            // that GetLangName and FindLangIndex compare.
            foreach (var item in items)
            {
                cbo.Items.Add(new LangOption
                {
                    Badge = item.Badge,
                    Name = item.DisplayName,
                    Code = item.Code
                });
            }
            // An empty array leaves SelectedIndex at -1, and GetLangName then returns null for
            // this box.
            if (items.Length > 0)
                cbo.SelectedIndex = 0;

            return cbo;
        }

        // 辅助获取下拉框视觉显示的中文名称
        private static string GetLangName(ComboBox cbo)
        {
            // Handles LangOption items and plain strings alike; with nothing selected,
            // SelectedItem is null and so is the result.
            if (cbo.SelectedItem is LangOption opt) return opt.Name;
            return cbo.SelectedItem as string;
        }

        // 辅助高亮显示某个语言选项
        private static int FindLangIndex(ComboBox cbo, string name)
        {
            // Linear search that compares display names with ordinal string equality. It returns
            // the first matching index, or -1 when the name is not in the list.
            for (int i = 0; i < cbo.Items.Count; i++)
            {
                object item = cbo.Items[i];
                string itemName = item is LangOption opt ? opt.Name : item as string;
                if (itemName == name) return i;
            }
            return -1;
        }

        /// <summary>
        /// For plain string items. It is used for the position list, whose order MapIndexToPosition
        /// depends on.
        /// </summary>
        private ComboBox CreateModernComboBox(string[] items)
        {
            ComboBox cbo = new ComboBox
            {
                Height = 30,
                FontSize = 12,
                Template = GetModernComboBoxTemplate(),
                ItemContainerStyle = GetModernComboBoxItemStyle(),
                Cursor = System.Windows.Input.Cursors.Hand
            };
            foreach (string item in items) cbo.Items.Add(item);
            if (items.Length > 0) cbo.SelectedIndex = 0;
            return cbo;
        }

        /// <summary>
        /// Parses the XAML once and keeps it in the static cache. Later calls return the same
        /// instance, which works because a template is shareable once sealed.
        /// </summary>
        private static ControlTemplate GetModernComboBoxTemplate()
        {
            if (_cachedComboBoxTemplate != null) return _cachedComboBoxTemplate;

            // A ToggleButton bound two-way to IsDropDownOpen opens and closes the popup, and
            // ClickMode Press makes it react on mouse down. The ContentPresenter is not
            // hit-testable, so clicks on the selected text still reach the toggle. The outer focus
            // trigger writes the accent colour into the toggle's Tag, and the inner template binds
            // its border to Tag. The StackPanel marked IsItemsHost inside the popup holds the
            // items.
            string templateXaml = @"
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
</ControlTemplate>";

            // The first call pays the parse cost; every later combo box reuses this parsed
            // instance.
            _cachedComboBoxTemplate = (ControlTemplate)XamlReader.Parse(templateXaml);
            return _cachedComboBoxTemplate;
        }

        private static Style GetModernComboBoxItemStyle()
        {
            if (_cachedComboBoxItemStyle != null) return _cachedComboBoxItemStyle;

            // Replaces the default item look. When two triggers set the same property, the later
            // one wins, so an item that is both highlighted and selected shows the selected
            // background.
            string styleXaml = @"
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

            // Cached the same way as the combo template, so every combo box in the process shares
            // this one Style.
            _cachedComboBoxItemStyle = (Style)XamlReader.Parse(styleXaml);
            return _cachedComboBoxItemStyle;
        }

        // ----------------------------------------------------------------
        // 纯白底 + 选中实心小圆盘的 RadioButton 模板工厂
        // ----------------------------------------------------------------
        private static ControlTemplate CreateStyledRadioButtonTemplate()
        {
            // Builds the radio look from FrameworkElementFactory parts: a 16px ring with an 8px
            // dot centred in it. The trigger setters target the parts by the names "outerCircle"
            // and "innerDot", so renaming a part means renaming the setter target too.
            ControlTemplate template = new ControlTemplate(typeof(RadioButton));
            FrameworkElementFactory sp = new FrameworkElementFactory(typeof(StackPanel));
            sp.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal);
            sp.SetValue(StackPanel.VerticalAlignmentProperty, VerticalAlignment.Center);

            FrameworkElementFactory outerCircle = new FrameworkElementFactory(typeof(Border), "outerCircle");
            outerCircle.SetValue(Border.WidthProperty, 16.0);
            outerCircle.SetValue(Border.HeightProperty, 16.0);
            outerCircle.SetValue(Border.CornerRadiusProperty, new CornerRadius(8));
            outerCircle.SetValue(Border.BorderThicknessProperty, new Thickness(1.5));
            outerCircle.SetValue(Border.BorderBrushProperty, new SolidColorBrush(ColorBorder));
            outerCircle.SetValue(Border.BackgroundProperty, Brushes.White);
            outerCircle.SetValue(Border.MarginProperty, new Thickness(0, 0, 8, 0));
            outerCircle.SetValue(Border.VerticalAlignmentProperty, VerticalAlignment.Center);

            FrameworkElementFactory innerDot = new FrameworkElementFactory(typeof(Border), "innerDot");
            innerDot.SetValue(Border.WidthProperty, 8.0);
            innerDot.SetValue(Border.HeightProperty, 8.0);
            innerDot.SetValue(Border.CornerRadiusProperty, new CornerRadius(4));
            innerDot.SetValue(Border.BackgroundProperty, new SolidColorBrush(ColorPrimaryBlue));
            // The dot starts collapsed and only the IsChecked-true trigger shows it, so an
            // IsChecked of null also leaves it hidden.
            innerDot.SetValue(Border.VisibilityProperty, Visibility.Collapsed);
            innerDot.SetValue(Border.HorizontalAlignmentProperty, HorizontalAlignment.Center);
            innerDot.SetValue(Border.VerticalAlignmentProperty, VerticalAlignment.Center);
            outerCircle.AppendChild(innerDot);

            sp.AppendChild(outerCircle);

            // In a ContentControl template, a ContentPresenter with its default ContentSource
            // picks up the RadioButton's Content without an explicit binding.
            FrameworkElementFactory cp = new FrameworkElementFactory(typeof(ContentPresenter));
            cp.SetValue(ContentPresenter.VerticalAlignmentProperty, VerticalAlignment.Center);
            sp.AppendChild(cp);

            template.VisualTree = sp;

            // A new template is built on every call, so each radio button gets its own instance.
            Trigger checkTrigger = new Trigger { Property = ToggleButton.IsCheckedProperty, Value = true };
            checkTrigger.Setters.Add(new Setter(Border.BorderBrushProperty, new SolidColorBrush(ColorPrimaryBlue), "outerCircle"));
            checkTrigger.Setters.Add(new Setter(Border.VisibilityProperty, Visibility.Visible, "innerDot"));
            template.Triggers.Add(checkTrigger);

            return template;
        }

        // ----------------------------------------------------------------
        // 现代化且极简的 CheckBox 控件工厂
        // ----------------------------------------------------------------
        private static ControlTemplate CreateStyledCheckBoxTemplate()
        {
            // Same structure as the radio template, with a 16px rounded square and a check-mark
            // path in place of the ring and dot.
            ControlTemplate template = new ControlTemplate(typeof(CheckBox));
            FrameworkElementFactory sp = new FrameworkElementFactory(typeof(StackPanel));
            sp.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal);
            sp.SetValue(StackPanel.VerticalAlignmentProperty, VerticalAlignment.Center);

            FrameworkElementFactory box = new FrameworkElementFactory(typeof(Border), "box");
            box.SetValue(Border.WidthProperty, 16.0);
            box.SetValue(Border.HeightProperty, 16.0);
            box.SetValue(Border.CornerRadiusProperty, new CornerRadius(4));
            box.SetValue(Border.BorderThicknessProperty, new Thickness(1.5));
            box.SetValue(Border.BorderBrushProperty, new SolidColorBrush(ColorBorder));
            box.SetValue(Border.BackgroundProperty, Brushes.White);
            box.SetValue(Border.MarginProperty, new Thickness(0, 0, 8, 0));
            box.SetValue(Border.VerticalAlignmentProperty, VerticalAlignment.Center);

            FrameworkElementFactory checkPath = new FrameworkElementFactory(typeof(System.Windows.Shapes.Path), "checkPath");
            checkPath.SetValue(System.Windows.Shapes.Path.StrokeProperty, Brushes.White);
            checkPath.SetValue(System.Windows.Shapes.Path.StrokeThicknessProperty, 1.8);
            checkPath.SetValue(System.Windows.Shapes.Path.StrokeStartLineCapProperty, PenLineCap.Round);
            checkPath.SetValue(System.Windows.Shapes.Path.StrokeEndLineCapProperty, PenLineCap.Round);
            // The check-mark coordinates lie inside the 16px box. The white stroke is visible only
            // against the accent fill the trigger sets, and the path stays collapsed until the box
            // is checked.
            checkPath.SetValue(System.Windows.Shapes.Path.DataProperty, Geometry.Parse("M 3.5,8 L 6.5,11.5 L 12.5,4.5"));
            checkPath.SetValue(System.Windows.Shapes.Path.VisibilityProperty, Visibility.Collapsed);
            checkPath.SetValue(System.Windows.Shapes.Path.HorizontalAlignmentProperty, HorizontalAlignment.Center);
            checkPath.SetValue(System.Windows.Shapes.Path.VerticalAlignmentProperty, VerticalAlignment.Center);
            box.AppendChild(checkPath);

            sp.AppendChild(box);

            FrameworkElementFactory cp = new FrameworkElementFactory(typeof(ContentPresenter));
            cp.SetValue(ContentPresenter.VerticalAlignmentProperty, VerticalAlignment.Center);
            sp.AppendChild(cp);

            template.VisualTree = sp;

            // Only IsChecked true is handled, so an indeterminate (null) check box looks
            // unchecked.
            Trigger checkTrigger = new Trigger { Property = ToggleButton.IsCheckedProperty, Value = true };
            checkTrigger.Setters.Add(new Setter(Border.BackgroundProperty, new SolidColorBrush(ColorPrimaryBlue), "box"));
            checkTrigger.Setters.Add(new Setter(Border.BorderBrushProperty, new SolidColorBrush(ColorPrimaryBlue), "box"));
            checkTrigger.Setters.Add(new Setter(System.Windows.Shapes.Path.VisibilityProperty, Visibility.Visible, "checkPath"));
            template.Triggers.Add(checkTrigger);

            return template;
        }

        // ----------------------------------------------------------------
        // 带有圆角反馈鼠标悬停暗化层的按钮模板
        // ----------------------------------------------------------------
        private static ControlTemplate CreateRoundedButtonTemplate(double radius)
        {
            // Stacks three layers in one Grid: a border bound to the button's Background,
            // BorderBrush and BorderThickness, a transparent overlay, and the content. Hover and
            // press tint only the overlay, so the button's own Background, gradient included,
            // stays visible underneath.
            FrameworkElementFactory factory = new FrameworkElementFactory(typeof(Grid));

            // 底层：BackgroundBorder (绑定按钮原生的属性背景/边框)
            FrameworkElementFactory backgroundBorder = new FrameworkElementFactory(typeof(Border));
            backgroundBorder.Name = "ButtonBorder";
            backgroundBorder.SetValue(Border.CornerRadiusProperty, new CornerRadius(radius));
            backgroundBorder.SetBinding(Border.BackgroundProperty, new System.Windows.Data.Binding("Background") { RelativeSource = new System.Windows.Data.RelativeSource(System.Windows.Data.RelativeSourceMode.TemplatedParent) });
            backgroundBorder.SetBinding(Border.BorderBrushProperty, new System.Windows.Data.Binding("BorderBrush") { RelativeSource = new System.Windows.Data.RelativeSource(System.Windows.Data.RelativeSourceMode.TemplatedParent) });
            backgroundBorder.SetBinding(Border.BorderThicknessProperty, new System.Windows.Data.Binding("BorderThickness") { RelativeSource = new System.Windows.Data.RelativeSource(System.Windows.Data.RelativeSourceMode.TemplatedParent) });
            factory.AppendChild(backgroundBorder);

            // 中间层：FeedbackLayer (鼠标悬停/按下的暗化反馈层)
            FrameworkElementFactory feedbackLayer = new FrameworkElementFactory(typeof(Border));
            feedbackLayer.Name = "FeedbackLayer";
            feedbackLayer.SetValue(Border.CornerRadiusProperty, new CornerRadius(radius));
            feedbackLayer.SetValue(Border.BackgroundProperty, Brushes.Transparent);
            // The overlay ignores hit testing, so it never takes mouse input meant for the button.
            feedbackLayer.SetValue(Border.IsHitTestVisibleProperty, false);
            factory.AppendChild(feedbackLayer);

            // 上层：Content (内容文字)
            FrameworkElementFactory contentPresenter = new FrameworkElementFactory(typeof(ContentPresenter));
            contentPresenter.SetValue(ContentPresenter.HorizontalAlignmentProperty, HorizontalAlignment.Center);
            contentPresenter.SetValue(ContentPresenter.VerticalAlignmentProperty, VerticalAlignment.Center);
            contentPresenter.SetBinding(ContentPresenter.ContentProperty, new System.Windows.Data.Binding("Content") { RelativeSource = new System.Windows.Data.RelativeSource(System.Windows.Data.RelativeSourceMode.TemplatedParent) });
            factory.AppendChild(contentPresenter);

            ControlTemplate template = new ControlTemplate(typeof(Button)) { VisualTree = factory };

            // 为按钮添加悬停反馈触发器
            Trigger mouseOverTrigger = new Trigger { Property = UIElement.IsMouseOverProperty, Value = true };
            // Hover tint is black at alpha 0x1A (26/255, about 10%).
            mouseOverTrigger.Setters.Add(new Setter(Border.BackgroundProperty, new SolidColorBrush(Color.FromArgb(0x1A, 0x00, 0x00, 0x00)), "FeedbackLayer"));
            template.Triggers.Add(mouseOverTrigger);

            // Added after the hover trigger, so during a press, when both are true, this darker
            // 0x2E (46/255, about 18%) tint wins.
            Trigger pressedTrigger = new Trigger { Property = Button.IsPressedProperty, Value = true };
            pressedTrigger.Setters.Add(new Setter(Border.BackgroundProperty, new SolidColorBrush(Color.FromArgb(0x2E, 0x00, 0x00, 0x00)), "FeedbackLayer"));
            template.Triggers.Add(pressedTrigger);

            return template;
        }

        // ----------------------------------------------------------------
        // 用户协议确认子窗口
        // ----------------------------------------------------------------
        private bool ShowTermsWindow()
        {
            // A plain child window owned by the settings dialog and centred on it; as an owned
            // window it stays above its owner.
            Window win = new Window
            {
                Title = "用户协议与隐私说明",
                Width = 520,
                Height = 440,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Owner = this,
                ResizeMode = ResizeMode.CanResize
            };

            Grid grid = new Grid();
            grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            // 协议详情 TextBox
            TextBox txtTerms = new TextBox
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
            Grid.SetRow(txtTerms, 0);
            grid.Children.Add(txtTerms);

            // 底部操作区栏
            bool accepted = false;
            StackPanel stackButtons = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Right,
                Margin = new Thickness(0, 10, 16, 12)
            };

            // The captured local accepted starts false and only the accept handler sets it, so
            // closing with "不同意" or with the window's own close button returns false.
            Button btnCancel = new Button { Content = "不同意", Width = 90, Height = 32, Margin = new Thickness(0, 0, 10, 0) };
            btnCancel.Click += (s, e) => win.Close();

            Button btnAccept = new Button
            {
                Content = "同意并继续",
                Width = 110,
                Height = 32,
                FontWeight = FontWeights.SemiBold,
                Background = new SolidColorBrush(Color.FromRgb(0xFF, 0x54, 0x0A)),
                Foreground = Brushes.White,
                BorderThickness = new Thickness(0)
            };
            btnAccept.Click += (s, e) =>
            {
                accepted = true;
                win.Close();
            };

            stackButtons.Children.Add(btnCancel);
            stackButtons.Children.Add(btnAccept);
            Grid.SetRow(stackButtons, 1);
            grid.Children.Add(stackButtons);

            win.Content = grid;
            BrandWindowStyle.Apply(win, true);
            // ShowDialog blocks until the terms window closes; after that, accepted holds the
            // choice.
            win.ShowDialog();
            return accepted;
        }

        /// <summary>
        /// Creates the Drarazo folder under the roaming ApplicationData folder on every call.
        /// consent.json sits beside settings.json, which GetConfigFilePath builds the same way.
        /// </summary>
        private static string GetConsentFilePath()
        {
            string dir = System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData), "Drarazo");
            if (!System.IO.Directory.Exists(dir)) System.IO.Directory.CreateDirectory(dir);
            return System.IO.Path.Combine(dir, "consent.json");
        }

        /// <summary>
        /// Returns true only when consent.json parses to an object whose "accepted" converts to
        /// true and whose "version" equals TermsVersion ordinally. A missing file, bad JSON, a
        /// value Convert.ToBoolean cannot read, or any IO error gives false. For example,
        /// {"accepted":true,"version":"old"} fails the version check, so the user is asked again.
        /// </summary>
        public static bool LoadTermsAccepted()
        {
            try
            {
                string filePath = GetConsentFilePath();
                if (System.IO.File.Exists(filePath))
                {
                    string json = System.IO.File.ReadAllText(filePath);
                    var js = new System.Web.Script.Serialization.JavaScriptSerializer();
                    var d = js.Deserialize<Dictionary<string, object>>(json);
                    if (d != null && d.ContainsKey("accepted") && Convert.ToBoolean(d["accepted"]) &&
                        d.ContainsKey("version") && string.Equals(Convert.ToString(d["version"]), TermsVersion, System.StringComparison.Ordinal))
                    {
                        return true;
                    }
                }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Writes accepted, TermsVersion and a UTC round-trip ("o") timestamp, replacing the whole
        /// file. Write errors are swallowed, and the caller re-reads the file afterwards, so a
        /// failed write leaves Options.TermsAccepted false.
        /// </summary>
        private static void SaveTermsAccepted()
        {
            try
            {
                string filePath = GetConsentFilePath();
                var js = new System.Web.Script.Serialization.JavaScriptSerializer();
                string json = js.Serialize(new Dictionary<string, object>
                {
                    { "accepted", true },
                    { "version", TermsVersion },
                    { "accepted_at", System.DateTime.UtcNow.ToString("o") }
                });
                System.IO.File.WriteAllText(filePath, json);
            }
            catch { }
        }

        // 执行确认动作
        private void BtnConfirm_Click(object sender, RoutedEventArgs e)
        {
            // 非纯本地模式下须先同意用户协议
            var entSettings = Drarazo.Core.Network.EnterpriseSettings.Load();
            // The terms check is skipped only when the enterprise settings are both enabled and
            // local-only; every other combination runs it.
            bool isLocalOnly = entSettings.Enabled && entSettings.LocalOnly;

            // In local-only mode the consent file is not checked here. TermsAccepted below still
            // comes from the file, so it can be false while confirm goes ahead.
            if (!isLocalOnly && !LoadTermsAccepted())
            {
                bool accepted = ShowTermsWindow();
                if (!accepted)
                {
                    return; // 用户取消，保持弹窗不关闭
                }
                SaveTermsAccepted(); // 写本地同意标志位
            }

            // Consent is read from disk again instead of being inferred from the dialog result, so
            // Options reflects what was actually stored.
            Options.TermsAccepted = LoadTermsAccepted();
            Options.TermsVersion = Options.TermsAccepted ? TermsVersion : string.Empty;

            // A failed parse falls back to 1.0, and parsed values are clamped to the spinner range
            // 0.1–5.0. NumberStyles.Float allows a sign, a decimal point and an exponent, but not
            // thousands separators. So "7.5" gives 5.0, "-2" gives 0.1 and "1e0" gives 1.0, while
            // "1,5" or an empty box gives 1.0.
            double parsedOffsetRatio = 1.0;
            if (double.TryParse(_txtOffsetRatio.Text.Trim(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double oVal) && !double.IsNaN(oVal) && !double.IsInfinity(oVal))
                parsedOffsetRatio = Math.Max(0.1, Math.Min(5.0, oVal));

            // The font scale follows the same rule with range 0.2–3.0: "0.05" gives 0.2, and "2.5"
            // stays 2.5.
            double parsedHeightScale = 1.0;
            if (double.TryParse(_txtHeightScale.Text.Trim(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double hVal) && !double.IsNaN(hVal) && !double.IsInfinity(hVal))
                parsedHeightScale = Math.Max(0.2, Math.Min(3.0, hVal));

            // The display name is resolved by LanguageDefinitions; isSource tells it which list
            // the name came from.
            Options.SourceLang = MapLangToCode(GetLangName(_cboSourceLang), true);
            Options.TargetLang = MapLangToCode(GetLangName(_cboTargetLang), false);
            // Position and offset are written even when Replace is selected, taking whatever the
            // disabled panel still shows.
            Options.WriteMode = _rbBelow.IsChecked == true ? WritebackMode.BilingualBelow : WritebackMode.ReplaceOriginal;
            // With no selection, SelectedIndex is -1, which falls into MapIndexToPosition's
            // default and becomes Below.
            Options.Position = MapIndexToPosition(_cboPosition != null ? _cboPosition.SelectedIndex : 0);
            Options.DownOffsetRatio = parsedOffsetRatio;
            Options.HeightScale = parsedHeightScale;
            // A colour index of 0–7 passes through unchanged; -1 from an empty selection becomes
            // 3.
            Options.ColorIndex = MapColorIndex(_cboColor.SelectedIndex);
            // An index of -1, or any index outside 1–4, becomes "general".
            Options.Domain = MapDomainCode(_cboDomain.SelectedIndex);
            Options.EnableLocalGlossary = _chkGlossary != null && _chkGlossary.IsChecked == true;
            // Both flags are forced false on every confirm, and LoadSettings forces them false
            // too, so a saved true never takes effect through this window.
            Options.AutoConfirmSmallJobs = false;
            Options.NeverPromptConfirm = false;

            // Without the tick, nothing is written and settings.json keeps its earlier content;
            // Options still carries this run's values back to the caller. The saved data includes
            // the consent fields, but every load overwrites those from consent.json.
            if (_chkRemember.IsChecked == true)
            {
                SaveSettings(Options);
            }

            // Setting DialogResult true closes the modal dialog, and the caller reads Options
            // after ShowDialog returns true.
            this.DialogResult = true;
            this.Close();
        }

        // 交换源语言与目标语言
        private void BtnSwap_Click(object sender, RoutedEventArgs e)
        {
            // The swap works on display names, so a language moves across only if both lists use
            // the same name for it. An auto-detect source is replaced by English before the
            // lookup: with source auto-detect and target Chinese, the source becomes Chinese and
            // the target English, provided each name exists in the other list.
            string currentSrc = GetLangName(_cboSourceLang);
            string currentTgt = GetLangName(_cboTargetLang);

            // 跳过“自动识别”源语言项
            if (currentSrc == "自动识别") currentSrc = "英语";

            // 探测交换后的索引
            int srcIndexForTarget = FindLangIndex(_cboSourceLang, currentTgt);
            int tgtIndexForSource = FindLangIndex(_cboTargetLang, currentSrc);

            // A side whose name is missing from the other list keeps its current selection, so a
            // swap can be one-sided or leave both sides showing the same language.
            if (srcIndexForTarget >= 0) _cboSourceLang.SelectedIndex = srcIndexForTarget;
            if (tgtIndexForSource >= 0) _cboTargetLang.SelectedIndex = tgtIndexForSource;
        }

        // 载入当前设置到界面控件
        private void ApplySettingsToUi()
        {
            // The index lookups are delegated to LanguageDefinitions, and the results are assigned
            // to the combo boxes directly.
            _cboSourceLang.SelectedIndex = MapCodeToSourceLangIndex(Options.SourceLang);
            _cboTargetLang.SelectedIndex = MapCodeToTargetLangIndex(Options.TargetLang);

            // Changing which radio button is checked raises Checked, which reruns updatePosState
            // and enables or dims the bilingual panel.
            if (Options.WriteMode == WritebackMode.BilingualBelow)
                _rbBelow.IsChecked = true;
            else
                _rbReplace.IsChecked = true;

            if (_cboPosition != null)
            {
                _cboPosition.SelectedIndex = MapPositionToIndex(Options.Position);
            }

            // Formatted with the same invariant "0.00" format the spinners and the confirm parser
            // use. Loaded values are not clamped here, so an out-of-range saved value shows as it
            // is until confirm clamps it.
            _txtOffsetRatio.Text = Options.DownOffsetRatio.ToString("0.00", CultureInfo.InvariantCulture);
            _txtHeightScale.Text = Options.HeightScale.ToString("0.00", CultureInfo.InvariantCulture);

            // A saved colour index outside 0–7 is shown as entry 3.
            _cboColor.SelectedIndex = MapColorToIndex(Options.ColorIndex);
            _cboDomain.SelectedIndex = MapDomainToIndex(Options.Domain);

            if (_chkGlossary != null)
            {
                _chkGlossary.IsChecked = Options.EnableLocalGlossary;
            }
        }

        // 双语对照位置序号映射
        private static BilingualPosition MapIndexToPosition(int index)
        {
            // Inverse of MapPositionToIndex. The indexes follow the order of the _cboPosition
            // entries, and anything outside 1–3, including -1, means Below.
            switch (index)
            {
                case 1: return BilingualPosition.Above;
                case 2: return BilingualPosition.Right;
                case 3: return BilingualPosition.Left;
                default: return BilingualPosition.Below;
            }
        }

        /// <summary>
        /// Any position other than Above, Right or Left, Below included, maps to index 0, the first
        /// entry.
        /// </summary>
        private static int MapPositionToIndex(BilingualPosition pos)
        {
            switch (pos)
            {
                case BilingualPosition.Above: return 1;
                case BilingualPosition.Right: return 2;
                case BilingualPosition.Left: return 3;
                default: return 0;
            }
        }

        // ----------------------------------------------------------------
        // 持久化设置：使用统一的 settings.json 存储路径
        // ----------------------------------------------------------------
        private static string GetConfigFilePath()
        {
            // The folder is created on each call if it is absent, so SaveSettings can write
            // without creating it.
            string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Drarazo");
            if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
            return Path.Combine(dir, "settings.json");
        }

        // 返回持久化加载的参数用于自动化执行
        public static TranslationOptions LoadPersistedOptions()
        {
            // Gives callers the saved options plus the current consent state without showing the
            // window, matching what the constructor assembles before it builds the UI. Nothing is
            // clamped or checked here, so the values are exactly as stored in settings.json.
            var opts = LoadSettings();
            opts.TermsAccepted = LoadTermsAccepted();
            opts.TermsVersion = opts.TermsAccepted ? TermsVersion : string.Empty;
            return opts;
        }

        /// <summary>
        /// JavaScriptSerializer creates TranslationOptions with its parameterless constructor and
        /// sets only the public properties present in the JSON; missing keys keep their constructor
        /// values. A file holding JSON null deserializes to null and falls through to the default
        /// below.
        /// </summary>
        private static TranslationOptions LoadSettings()
        {
            try
            {
                string filePath = GetConfigFilePath();
                if (File.Exists(filePath))
                {
                    string json = File.ReadAllText(filePath);
                    var js = new JavaScriptSerializer();
                    var opt = js.Deserialize<TranslationOptions>(json);
                    if (opt != null)
                    {
                        opt.AutoConfirmSmallJobs = false;
                        opt.NeverPromptConfirm = false;
                        return opt;
                    }
                }
            }
            catch { }

            // The default for a missing, unreadable or null file: a new TranslationOptions with
            // ColorIndex 3, the same default the colour box starts on.
            return new TranslationOptions { ColorIndex = 3 };
        }

        /// <summary>
        /// Serializes every public property of opts and overwrites the file. IO and serialization
        /// errors are swallowed, so a failed save goes unreported.
        /// </summary>
        private static void SaveSettings(TranslationOptions opts)
        {
            try
            {
                string filePath = GetConfigFilePath();
                var js = new JavaScriptSerializer();
                string json = js.Serialize(opts);
                File.WriteAllText(filePath, json);
            }
            catch { }
        }

        // ----------------------------------------------------------------
        // 辅助映射函数
        // ----------------------------------------------------------------
        private static string MapLangToCode(string displayName, bool isSource)
        {
            // Thin wrappers that keep this window's calls into LanguageDefinitions in one place.
            return LanguageDefinitions.MapLangToCode(displayName, isSource);
        }

        private static int MapCodeToSourceLangIndex(string code)
        {
            return LanguageDefinitions.MapCodeToSourceLangIndex(code);
        }

        private static int MapCodeToTargetLangIndex(string code)
        {
            return LanguageDefinitions.MapCodeToTargetLangIndex(code);
        }

        private static int MapColorIndex(int selectedIndex)
        {
            // The eight colour entries give the valid range 0–7; any other index becomes the
            // default 3.
            return (selectedIndex >= 0 && selectedIndex <= 7) ? selectedIndex : 3;
        }

        private static int MapColorToIndex(int colorIndex)
        {
            return (colorIndex >= 0 && colorIndex <= 7) ? colorIndex : 3;
        }

        private static string MapDomainCode(int selectedIndex)
        {
            // The order must match the entries in CreateDomainComboBox: 0 general, 1 mechanical, 2
            // civil, 3 hvac, 4 electrical.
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
            // Inverse of MapDomainCode. A null or unknown code falls to the default and selects
            // the general entry at index 0.
            switch (domainCode)
            {
                case "mechanical": return 1;
                case "civil": return 2;
                case "hvac": return 3;
                case "electrical": return 4;
                default: return 0;
            }
        }

        // 行业专业下拉条目模型
        public class DomainItemModel
        {
            /// <summary>
            /// Bound by the domain item template: Name feeds the label and IconData feeds a Path's
            /// Data.
            /// </summary>
            public string Name { get; set; }
            public string IconData { get; set; }
        }

        // 专业行业下拉框工厂：纯图形化响应式矢量专业图标
        private ComboBox CreateDomainComboBox()
        {
            ComboBox cbo = new ComboBox
            {
                Height = 30,
                FocusVisualStyle = null,
                Template = GetModernComboBoxTemplate(),
                ItemContainerStyle = GetModernComboBoxItemStyle(),
                Cursor = System.Windows.Input.Cursors.Hand
            };

            // Binding a string to Path.Data relies on WPF's Geometry type converter, so IconData
            // must be valid path markup. No Stretch is set, so each icon draws at its own
            // coordinates, which stay within about 14 units.
            string templateXaml = @"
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
            cbo.ItemTemplate = (DataTemplate)XamlReader.Parse(templateXaml);

            // 专业几何矢量图形: 柱状 / 齿轮 / 建筑 / 风向 / 闪电
            string iconGeneral = "M 1.5,12.5 L 1.5,8 L 4.5,8 L 4.5,12.5 M 5.5,12.5 L 5.5,3.5 L 8.5,3.5 L 8.5,12.5 M 9.5,12.5 L 9.5,6 L 12.5,6 L 12.5,12.5";
            string iconMech = "M 7,3 L 8,3 L 8.5,4.5 L 10,5 L 11.2,4.2 L 12,5 L 11.2,6.2 L 11.7,7.7 L 13,8.2 L 13,9.2 L 11.7,9.7 L 11.2,11.2 L 12,12 L 11.2,12.8 L 10,12 L 8.5,12.5 L 8,14 L 7,14 L 6.5,12.5 L 5,12 L 3.8,12.8 L 3,12 L 3.8,10.8 L 3.3,9.3 L 2,8.8 L 2,7.8 L 3.3,7.3 L 3.8,5.8 L 3,5 L 3.8,4.2 L 5,5 L 6.5,4.5 Z";
            string iconCivil = "M 2,13 L 2,4 L 7,2 L 12,4 L 12,13 Z M 5,6 L 5,8 M 9,6 L 9,8 M 5,10 L 5,12 M 9,10 L 9,12";
            string iconHVAC = "M 7,2 L 7,12 M 2,7 L 12,7 M 3.5,3.5 L 10.5,10.5 M 3.5,10.5 L 10.5,3.5";
            string iconElec = "M 8,1 L 4,8 L 7,8 L 6,13 L 11,6 L 8,6 Z";

            // An entry's position in this list is the domain index read by MapDomainCode and
            // MapDomainToIndex.
            var items = new List<Tuple<string, string>>
            {
                Tuple.Create("通用工程技术 (大模型自适应上下文)", iconGeneral),
                Tuple.Create("机械制造与装配 (公差配合 / 传动机构 / 标准件)", iconMech),
                Tuple.Create("建筑与土木结构 (结构配筋 / 梁柱标注 / 施工说明)", iconCivil),
                Tuple.Create("暖通空调与给排水 MEP (管网 / 风道系统 / 阀门仪表)", iconHVAC),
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
            // Starts on the general entry; ApplySettingsToUi then selects the saved domain.
            cbo.SelectedIndex = 0;
            return cbo;
        }
    }
}
