/*
 * Shows a modal, borderless sign-in dialog built entirely in code. It collects a phone number plus
 * either a password (login) or an SMS code, a new password and an optional referral code
 * (registration). The constructor builds a fixed shell: a draggable dark header, a benefit strip,
 * and a white card holding a swappable form panel and an agreement checkbox. ShowLoginForm and
 * ShowRegisterForm clear and refill that panel and replace the field references each time. The
 * submit methods validate input, copy it into the public properties, set AuthMode and close with
 * DialogResult true. The caller supplies SmsSender, and a shared one-second DispatcherTimer with
 * _cooldownLeft keeps the send button locked across form switches.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using Drarazo.Core.Network;

namespace Drarazo.ZWCAD.Legacy
{
    /// <summary>
    /// 嵌入 ZWCAD 的原生 WPF 登录窗，界面全部用 WPF 自绘。
    /// - 只提供手机号登录；
    /// - 登录 / 注册共用一套手机号账户；
    /// - 每一步只保留一个主操作按钮，文案分别是「登录」和「注册并登录」。
    /// </summary>
    public class AuthWpfWindow : Window
    {
        /// <summary>整体缩放 0.9 倍，保持控件比例不变。</summary>
        private const double DialogScale = 0.9;

        /// <summary>
        /// Shared static brushes, parsed once through Brush and reused by every instance and every
        /// rebuilt form.
        /// </summary>
        private static readonly SolidColorBrush Accent = Brush("#FF540A");
        private static readonly SolidColorBrush Ink = Brush("#171918");
        private static readonly SolidColorBrush Muted = Brush("#686D68");
        private static readonly SolidColorBrush HintGray = Brush("#858A7E");
        private static readonly SolidColorBrush InputBorder = Brush("#D5D9CD");

        /// <summary>
        /// Normalised to empty so that AddPhoneField can test it without a null check; it is only
        /// used to prefill the first login form.
        /// </summary>
        private readonly string _savedPhone;
        private TextBlock _headerTitle;                 // 头部标题：登录 / 创建账号
        private StackPanel _form;
        private Border _benefitBar;                     // 登录页的功能光带，注册时隐藏

        /// <summary>
        /// These point at the controls of the form currently shown; each form rebuild replaces
        /// them, and controls that the other form lacks are set to null so that RealText and the
        /// cooldown code skip them.
        /// </summary>
        private TextBox _phoneBox;
        private TextBox _smsCodeBox;
        private TextBox _referralBox;
        private PasswordBox _passwordBox;
        private Button _smsSendButton;
        private CheckBox _agreeBox;                     // 协议勾选框

        /// <summary>
        /// Created lazily by the first StartCooldown and then reused; _cooldownLeft lives on the
        /// window rather than the form, so a countdown survives switching between login and
        /// registration.
        /// </summary>
        private System.Windows.Threading.DispatcherTimer _cooldownTimer;
        private int _cooldownLeft;

        /// <summary>
        /// Results for the caller to read after the dialog returns true; the submit methods fill
        /// them, and Username is always left empty by this code.
        /// </summary>
        public string Phone { get; private set; }
        public string SmsCode { get; private set; }
        public string Password { get; private set; }
        public string ReferralCode { get; private set; }
        public string Username { get; private set; }
        /// <summary>
        /// Holds "Password" or "Register"; each form builder sets it when shown, and each
        /// successful submit sets it again before closing.
        /// </summary>
        public string AuthMode { get; private set; }

        /// <summary>发送短信验证码（注册流程）。</summary>
        public Func<string, System.Threading.Tasks.Task<SmsCodeResponseData>> SmsSender { get; set; }

        /// <summary>
        /// Parses a colour string through BrushConverter and casts the result, so only strings that
        /// convert to a solid colour are valid here; a bad string throws while the static fields
        /// initialise.
        /// </summary>
        private static SolidColorBrush Brush(string hex)
        {
            return (SolidColorBrush)new BrushConverter().ConvertFromString(hex);
        }

        public AuthWpfWindow(string savedPhone)
        {
            // A null saved phone becomes empty, so the login form just shows the hint text.
            _savedPhone = savedPhone ?? string.Empty;

            BrandWindowStyle.Apply(this, false);
            Title = "青石CAD翻译 · 登录";

            Width = 414;
            // The height is fitted to the screen work area by FitHeight; the form builders later
            // refit it to their own preferred height.
            Height = FitHeight(522);
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            ResizeMode = ResizeMode.NoResize;
            // With no system title bar, dragging and closing are provided by the header's mouse
            // handler, the × button and the Escape handler below.
            WindowStyle = WindowStyle.None;
            Background = Brush("#FFFEFC");
            FontFamily = new FontFamily("Microsoft YaHei");

            // The LayoutTransform takes part in measuring, so the content is laid out in a space
            // 1/0.9 larger and then shrunk to fit the window; the 114-unit header row ends up
            // about 102.6 units tall on screen.
            Grid root = new Grid
            {
                Background = Brush("#FFFEFC"),
                LayoutTransform = new ScaleTransform(DialogScale, DialogScale)
            };
            // Three rows: a fixed-height header, an Auto benefit strip that takes no space while
            // Collapsed, and a star row where the card takes whatever height is left.
            root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(114) });
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

            // 暗色品牌头
            Grid brandBar = new Grid { Background = Brush("#111411"), ClipToBounds = true };
            // Clicking anywhere on the header, apart from the close button, drags the window.
            brandBar.MouseLeftButtonDown += (s, e) =>
            {
                if (e.ButtonState == MouseButtonState.Pressed)
                {
                    // DragMove throws InvalidOperationException when the left button is no longer
                    // down, so any failure just cancels the drag.
                    try { DragMove(); } catch { }
                }
            };
            // 右侧品牌暗纹用矢量路径绘制
            try { brandBar.Children.Add(BuildHeaderMotif()); } catch { }
            StackPanel nameStack = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Margin = new Thickness(26, 17, 0, 0),
                VerticalAlignment = VerticalAlignment.Top
            };
            nameStack.Children.Add(new TextBlock
            {
                Text = "DRARAZO", Foreground = Brushes.White, FontSize = 20, FontWeight = FontWeights.Bold
            });
            nameStack.Children.Add(new TextBlock
            {
                Text = "|", Foreground = Brush("#5C605C"), FontSize = 12,
                Margin = new Thickness(8, 0, 8, 0)
            });
            nameStack.Children.Add(new TextBlock
            {
                Text = "青石CAD翻译", Foreground = Accent, FontSize = 16, FontWeight = FontWeights.SemiBold
            });
            brandBar.Children.Add(nameStack);
            // Kept in a field because each form builder rewrites this title.
            _headerTitle = new TextBlock
            {
                Text = "手机号登录", Foreground = Brushes.White, FontSize = 30,
                FontWeight = FontWeights.SemiBold,
                // 右侧留出空间给品牌暗纹
                Margin = new Thickness(26, 48, 52, 0),
                VerticalAlignment = VerticalAlignment.Top
            };
            brandBar.Children.Add(_headerTitle);
            // 右上角关闭按钮直接留在暗色头部里，不再单独多出一行白色标题栏
            Button closeButton = new Button
            {
                Content = "×",
                Width = 34,
                Height = 34,
                FontSize = 26,
                Foreground = Brushes.White,
                Background = Brushes.Transparent,
                BorderThickness = new Thickness(0),
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(0, 12, 14, 0),
                Template = RoundedButtonTemplate(),
                FocusVisualStyle = null
            };
            // Closing goes through CancelAndClose so that a caller using ShowDialog gets false
            // rather than an unset result.
            closeButton.Click += (s, e) => CancelAndClose();
            brandBar.Children.Add(closeButton);
            root.Children.Add(brandBar);

            // The strip is built Collapsed, and ShowLoginForm makes it visible; row 1 is Auto, so
            // hiding it pulls the card up.
            _benefitBar = BuildBenefitBar();
            Grid.SetRow(_benefitBar, 1);
            root.Children.Add(_benefitBar);

            Border card = new Border
            {
                Background = Brushes.White,
                BorderBrush = Brushes.Transparent,
                BorderThickness = new Thickness(0),
                CornerRadius = new CornerRadius(12),
                Margin = new Thickness(0, 0, 0, 14),
                Padding = new Thickness(34, 10, 34, 20)
            };
            Grid.SetRow(card, 2);
            // The form panel sits in the star row and the agreement checkbox in the Auto row under
            // it, so the checkbox stays at the bottom of the card whatever form is shown.
            Grid cardGrid = new Grid();
            cardGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            cardGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            _form = new StackPanel();
            cardGrid.Children.Add(_form);
            // The checkbox is created once and is never rebuilt, so its ticked state carries over
            // when the user switches between login and registration.
            _agreeBox = new CheckBox
            {
                Margin = new Thickness(0, 12, 0, 0),
                FontSize = 13,
                Foreground = Muted,
                Content = BuildAgreeText()
            };
            Grid.SetRow(_agreeBox, 1);
            cardGrid.Children.Add(_agreeBox);
            card.Child = cardGrid;
            root.Children.Add(card);

            Content = root;
            // PreviewKeyDown tunnels down from the window, so Escape is caught before the focused
            // text box sees it; Handled stops it from going further.
            PreviewKeyDown += (s, e) =>
            {
                if (e.Key != Key.Escape) return;
                e.Handled = true;
                CancelAndClose();
            };
            // This must run last, because it fills _form and updates _headerTitle and _benefitBar,
            // which are all created above.
            ShowLoginForm(_savedPhone);
        }

        // ── 右下角品牌暗纹 ───────────────────────────────────────
        private static Viewbox BuildHeaderMotif()
        {
            // The canvas is the same height as the header row; hit testing is off, together with
            // the Viewbox below, so mouse clicks over the motif still reach the header and start a
            // drag.
            Canvas canvas = new Canvas { Width = 200, Height = 114, IsHitTestVisible = false };
            // The Pen only carries a brush and a thickness for the Line helper and the strokes; it
            // is never used to draw.
            Pen guide = new Pen(Brush("#83908D"), 0.8);

            // A four-point polygon along the right and bottom edges, filled with a 45-degree
            // gradient of one colour that runs from alpha 0 to alpha 210.
            Path flash = new Path
            {
                Data = Geometry.Parse("M 128,114 L 200,40 L 200,72 L 158,114 Z"),
                Fill = new LinearGradientBrush(Color.FromArgb(0, 255, 84, 10), Color.FromArgb(210, 255, 84, 10), 45)
            };
            canvas.Children.Add(flash);

            // Three ellipses with a shared centre, each 0.46 times as tall as wide and turned -18
            // degrees about its own centre. For 120: the size is 120×55.2, the left edge is
            // 96−60=36, the top is 83−27.6=55.4 and the rotation centre is (60, 27.6), so the
            // centre lands on (96, 83).
            foreach (double diameter in new[] { 120, 87, 53 })
            {
                Ellipse ellipse = new Ellipse
                {
                    Width = diameter,
                    Height = diameter * 0.46,
                    Stroke = guide.Brush,
                    StrokeThickness = 0.8,
                    RenderTransform = new RotateTransform(-18, diameter / 2, diameter * 0.23)
                };
                Canvas.SetLeft(ellipse, 96 - diameter / 2);
                Canvas.SetTop(ellipse, 83 - diameter * 0.23);
                canvas.Children.Add(ellipse);
            }

            // Six small rings at 60-degree steps on an ellipse with radii 48 and 22. For i=0 the
            // position is (140, 80) and for i=3 it is (44, 80); those are top-left corners, so
            // with the 9×5 ring the real centres sit about (4.5, 2.5) further on.
            for (int i = 0; i < 6; i++)
            {
                double angle = Math.PI * i / 3;
                Ellipse dot = new Ellipse { Width = 9, Height = 5, Stroke = guide.Brush, StrokeThickness = 0.7 };
                Canvas.SetLeft(dot, 92 + Math.Cos(angle) * 48);
                Canvas.SetTop(dot, 80 + Math.Sin(angle) * 22);
                canvas.Children.Add(dot);
            }

            canvas.Children.Add(Line(26, 63, 169, 16, guide));
            canvas.Children.Add(Line(26, 56, 26, 110, guide));
            canvas.Children.Add(Line(169, 10, 169, 108, guide));
            canvas.Children.Add(Line(44, 105, 151, 71, guide));

            // The canvas is 200×114, so Uniform stretch keeps it at full size unless the header
            // gives it less room, and then the whole motif shrinks evenly; it is pinned to the
            // bottom-right corner at 40% opacity.
            return new Viewbox
            {
                Width = 200,
                Height = 114,
                Stretch = Stretch.Uniform,
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Bottom,
                Margin = new Thickness(0, 0, 0, 0),
                IsHitTestVisible = false,
                Opacity = 0.40,
                Child = canvas
            };
        }

        /// <summary>
        /// Copies the pen's brush and thickness onto a Shape line, because Line takes Stroke and
        /// StrokeThickness rather than a Pen.
        /// </summary>
        private static Line Line(double x1, double y1, double x2, double y2, Pen pen)
        {
            return new Line { X1 = x1, Y1 = y1, X2 = x2, Y2 = y2, Stroke = pen.Brush, StrokeThickness = pen.Thickness };
        }

        /// <summary>
        /// 登录页白卡顶部的功能光带，注册时隐藏。
        /// </summary>
        private Border BuildBenefitBar()
        {
            Border bar = new Border
            {
                Background = Brush("#FBF4EA"),
                BorderBrush = Brush("#EFE6D8"),
                BorderThickness = new Thickness(0),
                CornerRadius = new CornerRadius(16),
                Margin = new Thickness(14, 14, 14, 8),
                Visibility = Visibility.Collapsed
            };
            // Five columns: the star columns 0, 2 and 4 hold the three items at equal widths, and
            // the Auto columns 1 and 3 hold the thin separators between them.
            Grid grid = new Grid { Margin = new Thickness(8, 12, 8, 12) };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            grid.Children.Add(BenefitItem("图纸翻译快", UiAssets.IconLanguage, 0));
            Border firstSeparator = BenefitSeparator();
            Grid.SetColumn(firstSeparator, 1);
            grid.Children.Add(firstSeparator);
            grid.Children.Add(BenefitItem("术语更准确", UiAssets.IconPlacement, 2));
            Border secondSeparator = BenefitSeparator();
            Grid.SetColumn(secondSeparator, 3);
            grid.Children.Add(secondSeparator);
            grid.Children.Add(BenefitItem("翻后可编辑", UiAssets.IconFontColor, 4));

            bar.Child = grid;
            return bar;
        }

        /// <summary>功能光带里相邻功能之间的竖线，给三个利益点一点呼吸感。</summary>
        private static Border BenefitSeparator()
        {
            return new Border
            {
                Width = 1, Height = 14,
                Background = Brush("#E3D6C4"),
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(6, 0, 6, 0)
            };
        }

        /// <summary>
        /// The icon geometry is chosen from the column index: column 0 draws the lightning shape,
        /// column 2 the layered shape, and any other column the paper-and-pen shape.
        /// </summary>
        private static StackPanel BenefitItem(string text, ImageSource icon, int column)
        {
            StackPanel panel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            // 功能图标用矢量路径绘制，缩放后依然清晰。
            string iconData;
            switch (column)
            {
                case 0:
                    // 闪电（图纸翻译快）：作为强调，首图走主题色填充，其余两个是描边。
                    iconData = "M12,0 L2,13 L9,13 L6,24 L21,9 L13,9 Z";
                    break;
                case 2:
                    // 层叠（术语更准确）。
                    iconData = "M1,7 L12,1 L23,7 L12,13 Z M1,12 L12,18 L23,12 M1,17 L12,23 L23,17";
                    break;
                default:
                    // 纸与笔（翻后可编辑）。
                    iconData = "M15,3 L3,3 L3,22 L22,22 L22,12 M9,15 L11,9 L20,0 L24,4 L15,13 Z";
                    break;
            }
            // Only the column-0 icon is filled with the accent brush, while the others are outline
            // only; Uniform stretch fits each 24-unit path data into the 22×24 box.
            Path pathIcon = new Path
            {
                Data = Geometry.Parse(iconData),
                Stroke = Accent,
                Fill = column == 0 ? Accent : Brushes.Transparent,
                StrokeThickness = 1.8,
                Width = 22, Height = 24, Stretch = Stretch.Uniform,
                Margin = new Thickness(0, 0, 7, 0)
            };
            panel.Children.Add(pathIcon);
            panel.Children.Add(new TextBlock
            {
                Text = text,
                FontSize = 13,
                FontWeight = FontWeights.Bold,
                Foreground = Brush("#171918"),
                VerticalAlignment = VerticalAlignment.Center
            });
            // The item positions itself in the parent grid, so BuildBenefitBar only adds it.
            Grid.SetColumn(panel, column);
            return panel;
        }

        /// <summary>根据屏幕工作区收缩窗口高度，避免验证码注册页在小分辨率显示器上落到屏幕外。</summary>
        private static double FitHeight(double preferred)
        {
            // Clamped between a floor of 320 and the work-area height minus 48. For 558: a
            // 1040-unit work area gives 558, a 560-unit one gives 512, and a 300-unit one gives
            // 320.
            return Math.Max(320, Math.Min(preferred, SystemParameters.WorkArea.Height - 48));
        }

        /// <summary>协议句子里的链接：用浏览器打开在线协议，打不开时提示查看安装包内的全文。</summary>
        private object BuildAgreeText()
        {
            // The returned TextBlock becomes the checkbox's Content, so the sentence wraps inside
            // the card width.
            TextBlock text = new TextBlock { TextWrapping = TextWrapping.Wrap };
            text.Inlines.Add(new Run("阅读并接受"));
            Hyperlink link = new Hyperlink(new Run("《青石用户协议与隐私说明》"))
            {
                Foreground = Accent
            };
            // Any exception from Process.Start opening the link falls back to a message box that
            // points to the full text shipped with the installer.
            link.Click += (s, e) =>
            {
                try { System.Diagnostics.Process.Start("https://cad-translator.example/terms"); }
                catch { BrandMessageBox.Show("协议全文见安装包内的《青石用户协议与隐私说明》。", "青石CAD翻译", MessageBoxButton.OK, MessageBoxImage.None); }
            };
            text.Inlines.Add(link);
            return text;
        }

        // ── 阶段 1：手机号 + 密码登录 ───────────────────────────
        private void ShowLoginForm(string phone)
        {
            // The header title and AuthMode are set first, so the dialog shows the login state
            // even before any field exists.
            _headerTitle.Text = "手机号登录";
            AuthMode = "Password";
            // The login form has no referral box, and nulling it makes RealText return empty for
            // any later read.
            _referralBox = null;
            Height = FitHeight(522);
            if (_benefitBar != null)
            {
                _benefitBar.Visibility = Visibility.Visible;
            }
            _form.Margin = new Thickness(0);
            // Clearing the panel drops the previous form's controls; the references are replaced
            // below, and _smsSendButton is nulled so that cooldown ticks stop touching a button
            // that is no longer shown.
            _form.Children.Clear();
            _smsSendButton = null;

            // AddPhoneField creates a new _phoneBox, so the size changes further down must come
            // after this call.
            AddPhoneField(phone);
            _form.Children.Add(FieldLabel("密码"));
            _passwordBox = StyledPasswordBox("请输入密码");
            _form.Children.Add(_passwordBox);

            // The login button and inputs are enlarged after creation, while the shared helpers
            // keep the smaller registration sizes.
            Button primary = PrimaryButton("登录");
            primary.Height = 52;
            primary.FontSize = 22;
            primary.Margin = new Thickness(0, 12, 0, 0);
            _phoneBox.Height = 44;
            _phoneBox.FontSize = 18;
            _passwordBox.Height = 44;
            _passwordBox.FontSize = 18;
            primary.Click += (s, e) => SubmitLogin();
            _form.Children.Add(primary);

            // CurrentPhone is read at click time, so a number typed here carries into the
            // registration form; hint text passes as empty.
            _form.Children.Add(LinkText("第一次使用？短信验证注册", () => ShowRegisterForm(CurrentPhone())));
        }

        // ── 阶段 2：创建账号（短信验证码 + 密码）───────────────────
        private void ShowRegisterForm(string phone)
        {
            _headerTitle.Text = "创建账号";
            AuthMode = "Register";
            // The registration form is taller than the login one, so the window is refitted to the
            // screen again.
            Height = FitHeight(558);
            if (_benefitBar != null)
            {
                _benefitBar.Visibility = Visibility.Collapsed;
            }
            _form.Margin = new Thickness(0);
            _form.Children.Clear();
            _smsSendButton = null;
            _referralBox = null;

            AddPhoneField(phone);

            // 短信验证码行：输入框 + 重发按钮
            _form.Children.Add(FieldLabel("短信验证码"));
            // The code box takes the star column and the fixed-width send button the Auto column
            // beside it.
            Grid smsRow = new Grid { Margin = new Thickness(0, 0, 0, 9) };
            smsRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            smsRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            _smsCodeBox = HintedTextBox("输入短信验证码", 40);
            _smsCodeBox.Margin = new Thickness(0, 0, 8, 0);
            Grid.SetColumn(_smsCodeBox, 0);
            smsRow.Children.Add(_smsCodeBox);
            _smsSendButton = new Button
            {
                Content = "获取验证码", Width = 104, Height = 40,
                Background = Brush("#FFF4EC"), Foreground = Brush("#D94300"),
                BorderBrush = Brush("#FFD1B8"), BorderThickness = new Thickness(1),
                FontSize = 12, Template = RoundedButtonTemplate()
            };
            // The async lambda awaits SendSmsCodeAsync, which catches its own exceptions and
            // resets the button in its finally block.
            _smsSendButton.Click += async (s, e) => await SendSmsCodeAsync();
            Grid.SetColumn(_smsSendButton, 1);
            smsRow.Children.Add(_smsSendButton);
            _form.Children.Add(smsRow);

            _form.Children.Add(FieldLabel("设置密码"));
            _passwordBox = StyledPasswordBox("密码不少于 6 位");
            _form.Children.Add(_passwordBox);
            _form.Children.Add(new TextBlock
            {
                Text = "手机号就是登录账号，请设置 6 位以上密码。",
                Foreground = Muted, FontSize = 11, Margin = new Thickness(0, -4, 0, 8),
                TextWrapping = TextWrapping.Wrap
            });

            _form.Children.Add(FieldLabel("邀请码（选填）"));
            // MaxLength and CharacterCasing limit only what the user types; the hint text, set in
            // code, is longer and stays as written.
            _referralBox = HintedTextBox("有朋友邀请时填写 6 位邀请码", 38);
            _referralBox.MaxLength = 6;
            _referralBox.CharacterCasing = CharacterCasing.Upper;
            _referralBox.Margin = new Thickness(0, 0, 0, 7);
            _form.Children.Add(_referralBox);

            Button primary = PrimaryButton("注册并登录");
            primary.Click += (s, e) => SubmitRegistration();
            _form.Children.Add(primary);

            _form.Children.Add(LinkText("已有账号？返回登录", () => ShowLoginForm(CurrentPhone())));

            // 重建表单（例如切流程）时，若仍在冷却中，按钮状态要跟着倒数恢复一下
            if (_cooldownLeft > 0)
            {
                // A rebuilt button starts enabled with its default text, so a cooldown still
                // running must disable it and show the seconds left; later ticks update it because
                // they read _smsSendButton on each tick.
                UpdateCooldownButton();
            }
        }

        /// <summary>
        /// HintedTextBox starts in its gray hint state, so a prefilled number also switches the
        /// foreground to the normal ink colour.
        /// </summary>
        private void AddPhoneField(string phone)
        {
            _form.Children.Add(FieldLabel("手机号"));
            _phoneBox = HintedTextBox("请输入手机号", 40);
            if (!string.IsNullOrWhiteSpace(phone))
            {
                _phoneBox.Text = phone;
                _phoneBox.Foreground = Ink;
            }
            _form.Children.Add(_phoneBox);
        }

        /// <summary>
        /// Returns the trimmed text, or empty while the hint is still shown.
        /// </summary>
        private string CurrentPhone()
        {
            return RealText(_phoneBox);
        }

        // ── 提交 ───────────────────────────────────────────────
        private void SubmitLogin()
        {
            // The agreement check comes first, so an unticked box blocks the submit before any
            // field is read or validated.
            if (!CheckAgreed()) return;
            // The properties are written before validation; on failure they keep these values, but
            // DialogResult stays unset and the dialog stays open.
            Phone = CurrentPhone();
            Password = _passwordBox.Password ?? string.Empty;
            SmsCode = string.Empty;
            ReferralCode = string.Empty;
            _referralBox = null;
            Username = string.Empty;

            // Login needs an 11-digit number that starts with 1, and a password of at least 6
            // characters with no upper limit.
            if (!IsValidPhone(Phone) || Password.Length < 6)
            {
                BrandMessageBox.Show("请输入正确的手机号和不少于 6 位的密码。", "青石CAD翻译", MessageBoxButton.OK, MessageBoxImage.None);
                return;
            }
            AuthMode = "Password";
            // Setting DialogResult on a dialog shown with ShowDialog already closes it; the caller
            // then reads the properties set above.
            DialogResult = true;
            Close();
        }

        private void SubmitRegistration()
        {
            if (!CheckAgreed()) return;
            Phone = CurrentPhone();
            SmsCode = RealText(_smsCodeBox);
            Password = _passwordBox.Password ?? string.Empty;
            // Upper-casing here also covers text that bypassed CharacterCasing. The code only
            // checks length 6 to 72 inclusive, so a 72-character password passes and a
            // 73-character one does not.
            ReferralCode = RealText(_referralBox).ToUpperInvariant();
            Username = string.Empty;

            if (!IsValidPhone(Phone))
            {
                BrandMessageBox.Show("请输入正确的 11 位手机号。", "青石CAD翻译", MessageBoxButton.OK, MessageBoxImage.None);
                return;
            }
            if (SmsCode.Length == 0)
            {
                BrandMessageBox.Show("请输入短信验证码。", "青石CAD翻译", MessageBoxButton.OK, MessageBoxImage.None);
                return;
            }
            if (Password.Length < 6 || Password.Length > 72)
            {
                BrandMessageBox.Show("密码长度需要为 6 到 72 位。", "青石CAD翻译", MessageBoxButton.OK, MessageBoxImage.None);
                return;
            }
            if (ReferralCode.Length != 0 && !System.Text.RegularExpressions.Regex.IsMatch(ReferralCode, "^[A-HJ-NP-Z2-9]{6}$"))
            {
                BrandMessageBox.Show("邀请码应为 6 位字母或数字；没有邀请码可以留空。", "青石CAD翻译", MessageBoxButton.OK, MessageBoxImage.None);
                return;
            }
            AuthMode = "Register";
            DialogResult = true;
            Close();
        }

        /// <summary>
        /// For example, "12345678901" passes; "+8612345678" fails the first-character test, and
        /// "1234567890" fails on length. Callers pass trimmed text from RealText.
        /// </summary>
        private static bool IsValidPhone(string phone)
        {
            if (string.IsNullOrWhiteSpace(phone) || phone.Length != 11 || phone[0] != '1')
            {
                return false;
            }

            for (int i = 0; i < phone.Length; i++)
            {
                if (phone[i] < '0' || phone[i] > '9')
                {
                    return false;
                }
            }
            return true;
        }

        // ── 短信验证码冷却 ─────────────────────────────────────
        private async System.Threading.Tasks.Task SendSmsCodeAsync()
        {
            // The number and the delegate are checked before the button is touched, so a rejected
            // attempt leaves it enabled.
            string phone = CurrentPhone();
            if (!IsValidPhone(phone))
            {
                BrandMessageBox.Show("请先填写正确的 11 位手机号。", "青石CAD翻译", MessageBoxButton.OK, MessageBoxImage.None);
                return;
            }
            if (SmsSender == null)
            {
                BrandMessageBox.Show("短信服务暂不可用，请稍后重试。", "青石CAD翻译", MessageBoxButton.OK, MessageBoxImage.None);
                return;
            }

            // The button is disabled and relabelled while the request is pending, which stops
            // repeat clicks from sending twice.
            _smsSendButton.IsEnabled = false;
            _smsSendButton.Content = "发送中...";
            try
            {
                SmsCodeResponseData result = await SmsSender(phone);
                // The dialog may have been closed while awaiting; the IsVisible check keeps a
                // closed window from popping message boxes or starting a cooldown.
                if (!IsVisible) return;
                if (result == null)
                {
                    BrandMessageBox.Show("短信服务暂未返回结果，请稍后重试。", "青石CAD翻译", MessageBoxButton.OK, MessageBoxImage.None);
                    return;
                }
                // A mocked response still starts the cooldown it reports, so the UI behaves as it
                // does after a real send.
                if (result.mocked)
                {
                    BrandMessageBox.Show("当前为模拟模式，没有发送真实短信。", "青石CAD翻译", MessageBoxButton.OK, MessageBoxImage.None);
                    if (result.cooldown_seconds > 0)
                    {
                        StartCooldown(result.cooldown_seconds);
                    }
                    return;
                }
                if (!result.sent)
                {
                    BrandMessageBox.Show("短信发送未成功，请稍后重试。", "青石CAD翻译", MessageBoxButton.OK, MessageBoxImage.None);
                    return;
                }

                BrandMessageBox.Show("验证码已发送，请查看手机短信。", "青石CAD翻译", MessageBoxButton.OK, MessageBoxImage.None);
                // The cooldown starts only when the server gives a positive number of seconds;
                // otherwise the finally block re-enables the button at once.
                if (result.cooldown_seconds > 0)
                {
                    StartCooldown(result.cooldown_seconds);
                }
            }
            catch (DrarazoApiException ex)
            {
                if (!IsVisible) return;
                BrandMessageBox.Show("验证码发送失败：" + ex.Message, "青石CAD翻译", MessageBoxButton.OK, MessageBoxImage.None);
                // Only a 429 response with a positive retry-after value locks the button; other
                // API errors leave it free for another try.
                if (ex.StatusCode == 429 && ex.RetryAfterSeconds.HasValue && ex.RetryAfterSeconds.Value > 0)
                {
                    StartCooldown(ex.RetryAfterSeconds.Value);
                }
            }
            catch (Exception ex)
            {
                if (IsVisible)
                {
                    BrandMessageBox.Show("验证码发送失败：" + ex.Message, "青石CAD翻译", MessageBoxButton.OK, MessageBoxImage.None);
                }
            }
            finally
            {
                // The button is re-enabled only when no cooldown is running; during a cooldown the
                // timer owns its state. It may be null if the login form was shown while the
                // request was pending.
                if (IsVisible && _smsSendButton != null && _cooldownLeft <= 0)
                {
                    _smsSendButton.IsEnabled = true;
                    _smsSendButton.Content = "获取验证码";
                }
            }
        }

        private void StartCooldown(int seconds)
        {
            // Values below 1 are raised to 1. For 60: the label shows 60 at once, the ticks count
            // down through 59…1, and on the sixtieth tick the count reaches 0, so the timer stops
            // and the button is enabled again.
            _cooldownLeft = Math.Max(1, seconds);
            UpdateCooldownButton();
            // The timer and its Tick handler are created only once, so repeated cooldowns do not
            // attach extra handlers.
            if (_cooldownTimer == null)
            {
                _cooldownTimer = new System.Windows.Threading.DispatcherTimer
                {
                    Interval = TimeSpan.FromSeconds(1)
                };
                _cooldownTimer.Tick += (s, e) =>
                {
                    // Each tick reads the current _smsSendButton, so the count keeps running while
                    // the login form is shown (null button) and is shown again after switching
                    // back.
                    _cooldownLeft--;
                    if (_cooldownLeft <= 0)
                    {
                        _cooldownTimer.Stop();
                        if (_smsSendButton != null)
                        {
                            _smsSendButton.IsEnabled = true;
                            _smsSendButton.Content = "获取验证码";
                        }
                    }
                    else
                    {
                        UpdateCooldownButton();
                    }
                };
            }
            _cooldownTimer.Start();
        }

        private void UpdateCooldownButton()
        {
            // Nothing happens while the login form is shown; ShowRegisterForm calls this again
            // when it rebuilds the button.
            if (_smsSendButton == null) return;
            _smsSendButton.IsEnabled = false;
            _smsSendButton.Content = string.Format("{0} 秒后重发", _cooldownLeft);
        }

        private bool CheckAgreed()
        {
            // IsChecked is a nullable bool, so comparing it with true also treats the
            // indeterminate null state as not agreed.
            if (_agreeBox.IsChecked == true)
            {
                return true;
            }
            BrandMessageBox.Show("请先勾选并阅读《青石用户协议与隐私说明》。", "青石CAD翻译", MessageBoxButton.OK, MessageBoxImage.None);
            return false;
        }

        private void CancelAndClose()
        {
            // 只有窗口真正 Show 过之后才能设 DialogResult，否则 InvalidOperation；
            // 再套一层异常壳，保证任何 WPF 版本下这个按钮都只会关窗、不会爆炸。
            try
            {
                if (IsLoaded)
                {
                    DialogResult = false;
                }
            }
            catch { }
            // Close still runs when DialogResult was skipped or failed, for example when the
            // window was shown without ShowDialog.
            try { Close(); } catch { }
        }

        // ── 控件样式 ─────────────────────────────────────────────
        private static TextBlock LinkText(string label, Action action)
        {
            // The action runs on each click of the link; the two forms use this to swap to each
            // other.
            TextBlock block = new TextBlock
            {
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 12, 0, 0),
                FontSize = 14,
                TextAlignment = TextAlignment.Center
            };
            Hyperlink link = new Hyperlink(new Run(label)) { Foreground = Accent };
            link.Click += (s, e) => action();
            block.Inlines.Add(link);
            return block;
        }

        private static TextBlock FieldLabel(string label)
        {
            return new TextBlock
            {
                Text = label,
                Foreground = Ink,
                FontSize = 16,
                FontWeight = FontWeights.Bold,
                Margin = new Thickness(0, 8, 0, 7)
            };
        }

        private static TextBox HintedTextBox(string hint, double height)
        {
            // A placeholder is imitated by storing the hint in both Tag and Text; the gray
            // foreground marks the hint state, and RealText compares against Tag to ignore it.
            TextBox box = new TextBox
            {
                Height = height,
                Margin = new Thickness(0, 0, 0, 9),
                Padding = new Thickness(10, 7, 10, 7),
                FontSize = 14,
                Foreground = HintGray,
                Background = Brushes.White,
                BorderBrush = InputBorder,
                BorderThickness = new Thickness(1),
                Tag = hint,
                Text = hint,
                Template = RoundedInputTemplate(typeof(TextBox))
            };
            // On focus, the box is cleared only when it still holds exactly the hint, so text the
            // user typed is kept.
            box.GotFocus += (s, e) =>
            {
                TextBox current = s as TextBox;
                if (current != null && current.Text == (string)current.Tag)
                {
                    current.Text = string.Empty;
                    current.Foreground = Ink;
                }
            };
            // On blur, the hint comes back only when the text is fully empty; text made only of
            // spaces stays and is trimmed to empty by RealText.
            box.LostFocus += (s, e) =>
            {
                TextBox current = s as TextBox;
                if (current != null && current.Text.Length == 0)
                {
                    current.Text = (string)current.Tag;
                    current.Foreground = HintGray;
                }
            };
            return box;
        }

        private static string RealText(TextBox textBox)
        {
            // A null box gives empty, which is how the login form, with no referral box, yields an
            // empty referral code.
            if (textBox == null) return string.Empty;
            string text = (textBox.Text ?? string.Empty).Trim();
            // The comparison is made after trimming, so the hint, or a value that equals the
            // trimmed hint, counts as no input.
            return text == (textBox.Tag as string) ? string.Empty : text;
        }

        private static PasswordBox StyledPasswordBox(string hint)
        {
            // PasswordBox has no Text property that could hold a placeholder, so the hint is shown
            // as a ToolTip instead.
            return new PasswordBox
            {
                Height = 40,
                Margin = new Thickness(0, 0, 0, 9),
                Padding = new Thickness(10, 7, 10, 7),
                FontSize = 14,
                Foreground = Ink,
                Background = Brushes.White,
                BorderBrush = InputBorder,
                BorderThickness = new Thickness(1),
                ToolTip = hint,
                Template = RoundedInputTemplate(typeof(PasswordBox))
            };
        }

        private static Button PrimaryButton(string label)
        {
            // Callers set the size and wire up Click afterwards; the login form enlarges its
            // button.
            return new Button
            {
                Content = label,
                Height = 42,
                FontSize = 14,
                FontWeight = FontWeights.SemiBold,
                Foreground = Brushes.White,
                Background = Accent,
                BorderThickness = new Thickness(0),
                Template = RoundedButtonTemplate()
            };
        }

        /// <summary>输入框圆角模板：统一接管整个输入控件视觉，避免原生边框与圆角叠加后伪影。</summary>
        private static ControlTemplate RoundedInputTemplate(Type controlType)
        {
            // The template replaces the whole look of the input. The border's background, brush
            // and thickness are bound to the control's own values, so setting them on the TextBox
            // or PasswordBox still takes effect.
            ControlTemplate template = new ControlTemplate(controlType);
            FrameworkElementFactory border = new FrameworkElementFactory(typeof(Border));
            border.Name = "InputBorder";
            border.SetValue(Border.CornerRadiusProperty, new CornerRadius(8));
            border.SetBinding(Border.BackgroundProperty, new System.Windows.Data.Binding("Background") { RelativeSource = System.Windows.Data.RelativeSource.TemplatedParent });
            border.SetBinding(Border.BorderBrushProperty, new System.Windows.Data.Binding("BorderBrush") { RelativeSource = System.Windows.Data.RelativeSource.TemplatedParent });
            border.SetBinding(Border.BorderThicknessProperty, new System.Windows.Data.Binding("BorderThickness") { RelativeSource = System.Windows.Data.RelativeSource.TemplatedParent });
            // TextBox and PasswordBox place their editable text host into the element named
            // PART_ContentHost; without it the control would show no text.
            FrameworkElementFactory host = new FrameworkElementFactory(typeof(ScrollViewer));
            host.Name = "PART_ContentHost";
            border.AppendChild(host);
            template.VisualTree = border;

            // While keyboard focus is inside the input, the named border switches to the accent
            // brush, and it goes back to the bound brush when focus leaves.
            Trigger focus = new Trigger { Property = UIElement.IsKeyboardFocusWithinProperty, Value = true };
            focus.Setters.Add(new Setter(Border.BorderBrushProperty, Accent, "InputBorder"));
            template.Triggers.Add(focus);
            return template;
        }

        /// <summary>圆角按钮模板：给主按钮、获取验证码按钮和右上角关闭按钮统一补上圆角。</summary>
        private static ControlTemplate RoundedButtonTemplate()
        {
            // Three layers in one grid cell: the bound background border, a transparent feedback
            // overlay that ignores hit testing, and the content on top, so the tint darkens the
            // background but not the label.
            FrameworkElementFactory grid = new FrameworkElementFactory(typeof(Grid));
            FrameworkElementFactory border = new FrameworkElementFactory(typeof(Border));
            border.Name = "ButtonBorder";
            border.SetValue(Border.CornerRadiusProperty, new CornerRadius(8));
            border.SetBinding(Border.BackgroundProperty,
                new System.Windows.Data.Binding("Background") { RelativeSource = System.Windows.Data.RelativeSource.TemplatedParent });
            border.SetBinding(Border.BorderBrushProperty,
                new System.Windows.Data.Binding("BorderBrush") { RelativeSource = System.Windows.Data.RelativeSource.TemplatedParent });
            border.SetBinding(Border.BorderThicknessProperty,
                new System.Windows.Data.Binding("BorderThickness") { RelativeSource = System.Windows.Data.RelativeSource.TemplatedParent });
            FrameworkElementFactory feedback = new FrameworkElementFactory(typeof(Border));
            feedback.Name = "FeedbackLayer";
            feedback.SetValue(Border.CornerRadiusProperty, new CornerRadius(8));
            feedback.SetValue(Border.BackgroundProperty, Brushes.Transparent);
            feedback.SetValue(UIElement.IsHitTestVisibleProperty, false);
            FrameworkElementFactory presenter = new FrameworkElementFactory(typeof(ContentPresenter));
            presenter.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
            presenter.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            grid.AppendChild(border);
            grid.AppendChild(feedback);
            grid.AppendChild(presenter);
            ControlTemplate template = new ControlTemplate(typeof(Button)) { VisualTree = grid };

            // Hover tints the overlay with black at alpha 26 (about 10%), and pressing uses alpha
            // 46 (about 18%).
            Trigger hover = new Trigger { Property = UIElement.IsMouseOverProperty, Value = true };
            hover.Setters.Add(new Setter(Border.BackgroundProperty,
                new SolidColorBrush(Color.FromArgb(26, 0, 0, 0)), "FeedbackLayer"));
            template.Triggers.Add(hover);

            // The pressed trigger is added after the hover trigger, and a later trigger wins when
            // both set the same property, so pressing shows the darker tint.
            Trigger pressed = new Trigger { Property = Button.IsPressedProperty, Value = true };
            pressed.Setters.Add(new Setter(Border.BackgroundProperty,
                new SolidColorBrush(Color.FromArgb(46, 0, 0, 0)), "FeedbackLayer"));
            template.Triggers.Add(pressed);

            return template;
        }
    }
}
