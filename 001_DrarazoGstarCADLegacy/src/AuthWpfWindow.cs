/*
 * A modal phone-number sign-in dialog built entirely in code, with one shared form panel that
 * switches between a password login layout and an SMS-verified registration layout. The dialog
 * does not call any login service itself: on submit it validates the inputs, copies them into the
 * public properties, sets AuthMode and closes with DialogResult true, and the caller reads those
 * values. The only network step is requesting an SMS code, which goes through the injected
 * SmsSender delegate. A one-second timer counts down the resend cooldown, and the cooldown state
 * lives on the window, so it survives switching between the two layouts.
 */
using System;
using System.Diagnostics;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using Drarazo.Core.Network;
using FontFamily = System.Windows.Media.FontFamily;
using TextAlignment = System.Windows.TextAlignment;
using Path = System.Windows.Shapes.Path;

namespace Drarazo.GstarCAD.Legacy
{
    /// <summary>
    /// Before showing the dialog, the caller should assign SmsSender; otherwise "send code" only
    /// shows an unavailable message. Phone, Password, SmsCode and ReferralCode hold the submitted
    /// input only when DialogResult ends as true.
    /// </summary>
    public class AuthWpfWindow : Window
    {
        /// <summary>
        /// These are shared static brushes parsed from hex strings by Brush, so every control that
        /// uses them gets the same instance.
        /// </summary>
        private static readonly SolidColorBrush Accent = Brush("#FF540A");
        private static readonly SolidColorBrush Ink = Brush("#171918");
        private static readonly SolidColorBrush Muted = Brush("#686D68");
        private static readonly SolidColorBrush HintGray = Brush("#858A7E");
        private static readonly SolidColorBrush InputBorder = Brush("#D5D9CD");
        /// <summary>
        /// This is applied as a LayoutTransform on the root grid, so the whole layout is measured
        /// and drawn at 90%. Inside the 414-wide window, the content therefore has about 414 / 0.9
        /// = 460 units of layout width.
        /// </summary>
        private const double DialogScale = 0.9;

        /// <summary>
        /// Never null: the constructor replaces a null argument with an empty string, so the text
        /// checks in AddPhoneField stay simple.
        /// </summary>
        private readonly string _savedPhone;
        /// <summary>
        /// The form fields below are recreated each time the layout switches. In login mode,
        /// _referralBox and _smsSendButton are null, and every later use checks for that.
        /// </summary>
        private TextBlock _headerTitle;
        private StackPanel _form;
        private Border _benefitBar;
        private TextBox _phoneBox;
        private TextBox _smsCodeBox;
        private TextBox _referralBox;
        private PasswordBox _passwordBox;
        private Button _smsSendButton;
        private CheckBox _agreeBox;
        /// <summary>
        /// The cooldown timer and its remaining seconds are window-level, so a countdown keeps
        /// running after leaving the registration layout and is shown again on return.
        /// </summary>
        private DispatcherTimer _cooldownTimer;
        private int _cooldownLeft;

        public string Phone { get; private set; }
        public string SmsCode { get; private set; }
        public string Password { get; private set; }
        public string ReferralCode { get; private set; }
        public string Username { get; private set; }
        /// <summary>
        /// Holds either "Password" or "Register", matching the layout that was submitted.
        /// </summary>
        public string AuthMode { get; private set; }
        /// <summary>
        /// Takes the validated 11-digit phone number and returns the server's SMS response. A null
        /// result or a thrown exception is shown to the user as a failure.
        /// </summary>
        public Func<string, Task<SmsCodeResponseData>> SmsSender { get; set; }

        /// <summary>
        /// Converts a "#RRGGBB" string through BrushConverter; the cast assumes a solid-colour
        /// string is passed.
        /// </summary>
        private static SolidColorBrush Brush(string hex)
        {
            return (SolidColorBrush)new BrushConverter().ConvertFromString(hex);
        }

        public AuthWpfWindow(string savedPhone)
        {
            _savedPhone = savedPhone ?? string.Empty;
            BrandWindowStyle.Apply(this, false);
            Title = "墨鼠CAD翻译 · 登录";
            Width = 414;
            // Asks for 522 units but is clamped to the screen's work area by FitHeight.
            Height = FitHeight(522);
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            ResizeMode = ResizeMode.NoResize;
            // With no system title bar, the dark header provides dragging and the × button
            // provides closing.
            WindowStyle = WindowStyle.None;
            Background = Brush("#FFFEFC");
            FontFamily = new FontFamily("Microsoft YaHei");

            Grid root = new Grid { Background = Brush("#FFFEFC"), LayoutTransform = new ScaleTransform(DialogScale, DialogScale) };
            // The fixed 114-unit header row matches the 114-unit height of the motif canvas drawn
            // into it.
            root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(114) });
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

            Grid header = new Grid
            {
                Background = Brush("#111411"),
                ClipToBounds = true
            };
            // DragMove throws if the left button is no longer down when it runs, so the state is
            // checked first and any remaining exception is swallowed.
            header.MouseLeftButtonDown += (s, e) =>
            {
                if (e.ButtonState == MouseButtonState.Pressed)
                {
                    try { DragMove(); } catch { }
                }
            };
            // The decorative motif is optional; if building it throws, the header still gets its
            // text and close button.
            try
            {
                header.Children.Add(BuildHeaderMotif());
            }
            catch { }
            StackPanel brand = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(26, 17, 0, 0), VerticalAlignment = VerticalAlignment.Top };
            brand.Children.Add(new TextBlock { Text = "DRARAZO", Foreground = Brushes.White, FontSize = 20, FontWeight = FontWeights.Bold });
            brand.Children.Add(new TextBlock { Text = "|", Foreground = Brush("#5C605C"), FontSize = 12, Margin = new Thickness(8, 0, 8, 0) });
            brand.Children.Add(new TextBlock { Text = "墨鼠CAD翻译", Foreground = Accent, FontSize = 16, FontWeight = FontWeights.SemiBold });
            header.Children.Add(brand);
            _headerTitle = new TextBlock
            {
                Text = "手机号登录",
                Foreground = Brushes.White,
                FontSize = 30,
                FontWeight = FontWeights.SemiBold,
                Margin = new Thickness(26, 48, 52, 0),
                VerticalAlignment = VerticalAlignment.Top
            };
            header.Children.Add(_headerTitle);
            Button close = new Button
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
            close.Click += (s, e) => CancelAndClose();
            header.Children.Add(close);
            root.Children.Add(header);

            // Starts collapsed; ShowLoginForm makes it visible and ShowRegisterForm hides it again
            // to make room for the longer form.
            _benefitBar = BuildBenefitBar();
            Grid.SetRow(_benefitBar, 1);
            root.Children.Add(_benefitBar);

            Border body = new Border
            {
                Background = Brushes.White,
                BorderBrush = Brushes.Transparent,
                BorderThickness = new Thickness(0),
                CornerRadius = new CornerRadius(12),
                Margin = new Thickness(0, 0, 0, 14),
                Padding = new Thickness(34, 10, 34, 20)
            };
            Grid.SetRow(body, 2);
            Grid bodyGrid = new Grid();
            // The form takes the stretching top row and the agreement checkbox sits in an
            // auto-sized bottom row. Because the checkbox lives outside _form, clearing the form
            // on a layout switch keeps its checked state.
            bodyGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            bodyGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            _form = new StackPanel();
            bodyGrid.Children.Add(_form);
            _agreeBox = new CheckBox
            {
                Margin = new Thickness(0, 12, 0, 0),
                FontSize = 13,
                Foreground = Muted,
                Content = BuildAgreeText()
            };
            Grid.SetRow(_agreeBox, 1);
            bodyGrid.Children.Add(_agreeBox);
            body.Child = bodyGrid;
            root.Children.Add(body);

            Content = root;
            // PreviewKeyDown tunnels from the window down, so Escape cancels the dialog even while
            // a text box has focus. Marking it handled stops the focused control from also
            // reacting.
            PreviewKeyDown += (s, e) =>
            {
                if (e.Key == Key.Escape)
                {
                    e.Handled = true;
                    CancelAndClose();
                }
            };

            // The dialog always opens in the login layout, pre-filled with the saved phone if one
            // was given.
            ShowLoginForm(_savedPhone);
        }

        /// <summary>
        /// Draws a fixed 200×114 line drawing that is scaled uniformly into the header's
        /// bottom-right corner at 40% opacity. Hit testing is off on both the canvas and the
        /// Viewbox, so mouse presses fall through to the header's drag handler.
        /// </summary>
        private static Viewbox BuildHeaderMotif()
        {
            Canvas canvas = new Canvas { Width = 200, Height = 114, IsHitTestVisible = false };
            Pen pen = new Pen(Brush("#83908D"), 0.8);
            // A four-point polygon along the right edge, filled with a 45-degree gradient of the
            // same colour running from fully transparent to alpha 210.
            canvas.Children.Add(new Path
            {
                Data = Geometry.Parse("M 128,114 L 200,40 L 200,72 L 158,114 Z"),
                Fill = new LinearGradientBrush(
                    Color.FromArgb(0, 255, 84, 10),
                    Color.FromArgb(210, 255, 84, 10),
                    45)
            });
            // Three concentric rings, each 0.46 times as tall as it is wide and centred on (96,
            // 83). For w = 120, the left is 36, the top is 83 − 27.6 = 55.4, and the rotation
            // centre (60, 27.6) is the ring's own centre, so the −18° tilt turns it in place.
            foreach (double w in new[] { 120, 87, 53 })
            {
                Ellipse e = new Ellipse
                {
                    Width = w,
                    Height = w * 0.46,
                    Stroke = pen.Brush,
                    StrokeThickness = 0.8,
                    RenderTransform = new RotateTransform(-18, w / 2, w * 0.23)
                };
                Canvas.SetLeft(e, 96 - w / 2);
                Canvas.SetTop(e, 83 - w * 0.23);
                canvas.Children.Add(e);
            }
            // Six small ovals spaced every 60° (π·i/3) around an ellipse with radii 48 by 22,
            // centred near (92, 80). For i = 0 the oval's top-left is (140, 80); for i = 3 it is
            // (44, 80).
            for (int i = 0; i < 6; i++)
            {
                double angle = Math.PI * i / 3.0;
                Ellipse dot = new Ellipse
                {
                    Width = 9,
                    Height = 5,
                    Stroke = pen.Brush,
                    StrokeThickness = 0.7
                };
                Canvas.SetLeft(dot, 92 + Math.Cos(angle) * 48);
                Canvas.SetTop(dot, 80 + Math.Sin(angle) * 22);
                canvas.Children.Add(dot);
            }
            canvas.Children.Add(Line(26, 63, 169, 16, pen));
            canvas.Children.Add(Line(26, 56, 26, 110, pen));
            canvas.Children.Add(Line(169, 10, 169, 108, pen));
            canvas.Children.Add(Line(44, 105, 151, 71, pen));
            return new Viewbox
            {
                Width = 200,
                Height = 114,
                Stretch = Stretch.Uniform,
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Bottom,
                Margin = new Thickness(0, 0, 0, 0),
                IsHitTestVisible = false,
                Opacity = 0.4,
                Child = canvas
            };
        }

        /// <summary>
        /// Only the pen's brush and thickness are copied onto the Line shape; the Pen object itself
        /// is never drawn.
        /// </summary>
        private static Line Line(double x1, double y1, double x2, double y2, Pen pen)
        {
            return new Line { X1 = x1, Y1 = y1, X2 = x2, Y2 = y2, Stroke = pen.Brush, StrokeThickness = pen.Thickness };
        }

        /// <summary>
        /// The five grid columns alternate stretching and auto-sized widths. The three items
        /// therefore share the spare width equally, while the one-unit separators in columns 1 and
        /// 3 take only their own width.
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
            Grid g = new Grid { Margin = new Thickness(8, 12, 8, 12) };
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            g.Children.Add(BenefitItem("图纸翻译快", UiAssets.IconLanguage, 0));
            Border separatorOne = BenefitSeparator();
            Grid.SetColumn(separatorOne, 1);
            g.Children.Add(separatorOne);
            g.Children.Add(BenefitItem("术语更准确", UiAssets.IconPlacement, 2));
            Border separatorTwo = BenefitSeparator();
            Grid.SetColumn(separatorTwo, 3);
            g.Children.Add(separatorTwo);
            g.Children.Add(BenefitItem("翻后可编辑", UiAssets.IconFontColor, 4));
            bar.Child = g;
            return bar;
        }

        private static Border BenefitSeparator()
        {
            return new Border
            {
                Width = 1,
                Height = 14,
                Background = Brush("#E3D6C4"),
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(6, 0, 6, 0)
            };
        }

        /// <summary>
        /// The drawn glyph is chosen by column index: 0 gets a filled shape, 2 a stacked-layers
        /// outline, and any other column an edit-style outline. The column also places the panel in
        /// the grid, so callers must pass 0, 2 or 4 to match the layout.
        /// </summary>
        private static StackPanel BenefitItem(string text, ImageSource icon, int column)
        {
            StackPanel panel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            string pathData;
            switch (column)
            {
                case 0:
                    pathData = "M12,0 L2,13 L9,13 L6,24 L21,9 L13,9 Z";
                    break;
                case 2:
                    pathData = "M1,7 L12,1 L23,7 L12,13 Z M1,12 L12,18 L23,12 M1,17 L12,23 L23,17";
                    break;
                default:
                    pathData = "M15,3 L3,3 L3,22 L22,22 L22,12 M9,15 L11,9 L20,0 L24,4 L15,13 Z";
                    break;
            }
            panel.Children.Add(new Path
            {
                Data = Geometry.Parse(pathData),
                Stroke = Accent,
                Fill = column == 0 ? Accent : Brushes.Transparent,
                StrokeThickness = 1.8,
                Width = 22,
                Height = 24,
                Stretch = Stretch.Uniform,
                Margin = new Thickness(0, 0, 7, 0)
            });
            panel.Children.Add(new TextBlock { Text = text, FontSize = 13, FontWeight = FontWeights.Bold, Foreground = Brush("#171918"), VerticalAlignment = VerticalAlignment.Center });
            Grid.SetColumn(panel, column);
            return panel;
        }

        /// <summary>
        /// Clamps a requested height to the work area minus a 48-unit margin, but never below 320.
        /// For example, with a 1040-unit work area, 522 stays 522; with 500, it becomes 452; with
        /// 300, the 252 result is raised to 320.
        /// </summary>
        private static double FitHeight(double preferred)
        {
            return Math.Max(320, Math.Min(preferred, SystemParameters.WorkArea.Height - 48));
        }

        /// <summary>
        /// Builds the agreement label with an inline hyperlink. Clicking the link asks the shell's
        /// default handler to open the terms page, and if launching fails, a message box points to
        /// the bundled copy instead.
        /// </summary>
        private object BuildAgreeText()
        {
            TextBlock block = new TextBlock { TextWrapping = TextWrapping.Wrap };
            block.Inlines.Add(new Run("阅读并接受"));
            Hyperlink link = new Hyperlink(new Run("《墨鼠用户协议与隐私说明》"))
            {
                Foreground = Accent
            };
            link.Click += (s, e) =>
            {
                try { Process.Start(new ProcessStartInfo("https://cad-translator.example/terms") { UseShellExecute = true }); }
                catch { BrandMessageBox.Show("协议全文见安装包内的《墨鼠用户协议与隐私说明》。", "墨鼠CAD翻译"); }
            };
            block.Inlines.Add(link);
            return block;
        }

        /// <summary>
        /// Resets every piece of mode state before rebuilding the children, so nothing from the
        /// registration layout leaks into a login submit. Nulling _smsSendButton detaches the
        /// running cooldown timer from the button that was just removed.
        /// </summary>
        private void ShowLoginForm(string phone)
        {
            _headerTitle.Text = "手机号登录";
            AuthMode = "Password";
            // With no referral box, RealText returns an empty string for it in this mode.
            _referralBox = null;
            Height = FitHeight(522);
            if (_benefitBar != null) _benefitBar.Visibility = Visibility.Visible;
            _form.Margin = new Thickness(0);
            _form.Children.Clear();
            _smsSendButton = null;
            AddPhoneField(phone);
            _form.Children.Add(FieldLabel("密码"));
            _passwordBox = StyledPasswordBox("请输入密码");
            _form.Children.Add(_passwordBox);
            Button login = PrimaryButton("登录");
            login.Height = 52;
            login.FontSize = 22;
            login.Margin = new Thickness(0, 12, 0, 0);
            // These larger sizes are applied after AddPhoneField and StyledPasswordBox have
            // created the controls with their default 40-high, 14-point sizing.
            _phoneBox.Height = 44;
            _phoneBox.FontSize = 18;
            _passwordBox.Height = 44;
            _passwordBox.FontSize = 18;
            login.Click += (s, e) => SubmitLogin();
            _form.Children.Add(login);
            // The phone currently typed is passed to the other layout so the user does not have to
            // re-enter it.
            _form.Children.Add(LinkText("第一次使用？短信验证注册", () => ShowRegisterForm(CurrentPhone())));
        }

        /// <summary>
        /// Rebuilds the form as the registration layout: phone, SMS code with send button,
        /// password, and optional referral code. The taller requested height goes through the same
        /// work-area clamp.
        /// </summary>
        private void ShowRegisterForm(string phone)
        {
            _headerTitle.Text = "创建账号";
            AuthMode = "Register";
            Height = FitHeight(558);
            if (_benefitBar != null) _benefitBar.Visibility = Visibility.Collapsed;
            _form.Margin = new Thickness(0);
            _form.Children.Clear();
            _smsSendButton = null;
            _referralBox = null;
            AddPhoneField(phone);
            _form.Children.Add(FieldLabel("短信验证码"));
            Grid codeGrid = new Grid { Margin = new Thickness(0, 0, 0, 9) };
            codeGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            codeGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            _smsCodeBox = HintedTextBox("输入短信验证码", 40);
            _smsCodeBox.Margin = new Thickness(0, 0, 8, 0);
            Grid.SetColumn(_smsCodeBox, 0);
            codeGrid.Children.Add(_smsCodeBox);
            _smsSendButton = new Button
            {
                Content = "获取验证码",
                Width = 104,
                Height = 40,
                Background = Brush("#FFF4EC"),
                Foreground = Brush("#D94300"),
                BorderBrush = Brush("#FFD1B8"),
                BorderThickness = new Thickness(1),
                FontSize = 12,
                Template = RoundedButtonTemplate()
            };
            // The async lambda is fire-and-forget. SendSmsCodeAsync catches its own exceptions, so
            // no exception escapes to the dispatcher.
            _smsSendButton.Click += async (s, e) => await SendSmsCodeAsync();
            Grid.SetColumn(_smsSendButton, 1);
            codeGrid.Children.Add(_smsSendButton);
            _form.Children.Add(codeGrid);
            _form.Children.Add(FieldLabel("设置密码"));
            _passwordBox = StyledPasswordBox("密码不少于 6 位");
            _form.Children.Add(_passwordBox);
            _form.Children.Add(new TextBlock
            {
                Text = "手机号就是登录账号，请设置 6 位以上密码。",
                Foreground = Muted,
                FontSize = 11,
                Margin = new Thickness(0, -4, 0, 8),
                TextWrapping = TextWrapping.Wrap
            });
            _form.Children.Add(FieldLabel("邀请码（选填）"));
            // The box uppercases typed letters and caps input at six characters. The placeholder
            // is set as Text, so the cap does not apply to it.
            _referralBox = HintedTextBox("有朋友邀请时填写 6 位邀请码", 38);
            _referralBox.MaxLength = 6;
            _referralBox.CharacterCasing = CharacterCasing.Upper;
            _referralBox.Margin = new Thickness(0, 0, 0, 7);
            _form.Children.Add(_referralBox);
            Button register = PrimaryButton("注册并登录");
            register.Click += (s, e) => SubmitRegistration();
            _form.Children.Add(register);
            _form.Children.Add(LinkText("已有账号？返回登录", () => ShowLoginForm(CurrentPhone())));
            // A new button starts enabled, so if a countdown is already running, it is immediately
            // switched to the disabled "seconds left" state.
            if (_cooldownLeft > 0) UpdateCooldownButton();
        }

        /// <summary>
        /// Creates a fresh phone box each time. A non-blank phone replaces the placeholder and is
        /// drawn in ink colour, because HintedTextBox starts in the grey placeholder colour.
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

        private string CurrentPhone()
        {
            return RealText(_phoneBox);
        }

        /// <summary>
        /// Checks the agreement first, then copies the inputs into the public properties before
        /// validating them. On a failed check, the properties stay populated but DialogResult is
        /// left unset, so the dialog stays open.
        /// </summary>
        private void SubmitLogin()
        {
            if (!CheckAgreed()) return;
            Phone = CurrentPhone();
            Password = _passwordBox.Password ?? string.Empty;
            SmsCode = string.Empty;
            ReferralCode = string.Empty;
            _referralBox = null;
            Username = string.Empty;
            if (!IsValidPhone(Phone) || Password.Length < 6)
            {
                BrandMessageBox.Show("请输入正确的手机号和不少于 6 位的密码。", "墨鼠CAD翻译");
                return;
            }
            AuthMode = "Password";
            // For a modally shown window, setting DialogResult already closes it; the explicit
            // Close follows.
            DialogResult = true;
            Close();
        }

        /// <summary>
        /// Checks run in a fixed order (phone, SMS code, password length, referral code), and only
        /// the first failure is reported.
        /// </summary>
        private void SubmitRegistration()
        {
            if (!CheckAgreed()) return;
            Phone = CurrentPhone();
            SmsCode = RealText(_smsCodeBox);
            Password = _passwordBox.Password ?? string.Empty;
            ReferralCode = RealText(_referralBox).ToUpperInvariant();
            Username = string.Empty;
            if (!IsValidPhone(Phone))
            {
                BrandMessageBox.Show("请输入正确的 11 位手机号。", "墨鼠CAD翻译");
                return;
            }
            if (SmsCode.Length == 0)
            {
                BrandMessageBox.Show("请输入短信验证码。", "墨鼠CAD翻译");
                return;
            }
            // Registration also enforces a 72-character maximum, which the login path does not
            // check.
            if (Password.Length < 6 || Password.Length > 72)
            {
                BrandMessageBox.Show("密码长度需要为 6 到 72 位。", "墨鼠CAD翻译");
                return;
            }
            if (ReferralCode.Length > 0 && !Regex.IsMatch(ReferralCode, "^[A-HJ-NP-Z2-9]{6}$"))
            {
                BrandMessageBox.Show("邀请码应为 6 位字母或数字；没有邀请码可以留空。", "墨鼠CAD翻译");
                return;
            }
            AuthMode = "Register";
            DialogResult = true;
            Close();
        }

        /// <summary>
        /// Accepts exactly 11 ASCII digits with a leading '1'. For example, "12345678901" passes,
        /// while "1234567890" fails on length and "1234567890a" fails on the last character.
        /// </summary>
        private static bool IsValidPhone(string phone)
        {
            if (string.IsNullOrWhiteSpace(phone) || phone.Length != 11 || phone[0] != '1') return false;
            for (int i = 0; i < phone.Length; i++)
            {
                if (phone[i] < '0' || phone[i] > '9') return false;
            }
            return true;
        }

        /// <summary>
        /// Validates the phone and the delegate, disables the button while the request is in
        /// flight, and then reports the outcome. Each exit path ends in the finally block, which
        /// restores the button unless a cooldown has taken it over.
        /// </summary>
        private async Task SendSmsCodeAsync()
        {
            string phone = CurrentPhone();
            if (!IsValidPhone(phone))
            {
                BrandMessageBox.Show("请先填写正确的 11 位手机号。", "墨鼠CAD翻译");
                return;
            }
            if (SmsSender == null)
            {
                BrandMessageBox.Show("短信服务暂不可用，请稍后重试。", "墨鼠CAD翻译");
                return;
            }
            // The field is read again after the await instead of being captured here, because the
            // user may switch layouts while waiting; by then it can be null or a different button.
            _smsSendButton.IsEnabled = false;
            _smsSendButton.Content = "发送中...";
            try
            {
                SmsCodeResponseData result = await SmsSender(phone);
                // The window may have been closed during the await. This early return still runs
                // the finally block, which skips the button because IsVisible is false.
                if (!IsVisible) return;
                if (result == null)
                {
                    BrandMessageBox.Show("短信服务暂未返回结果，请稍后重试。", "墨鼠CAD翻译");
                    return;
                }
                // Even in simulated mode, a positive cooldown from the response starts the
                // countdown, so resends are throttled the same way.
                if (result.mocked)
                {
                    BrandMessageBox.Show("当前为模拟模式，没有发送真实短信。", "墨鼠CAD翻译");
                    if (result.cooldown_seconds > 0) StartCooldown(result.cooldown_seconds);
                    return;
                }
                if (!result.sent)
                {
                    BrandMessageBox.Show("短信发送未成功，请稍后重试。", "墨鼠CAD翻译");
                    return;
                }
                BrandMessageBox.Show("验证码已发送，请查看手机短信。", "墨鼠CAD翻译");
                if (result.cooldown_seconds > 0) StartCooldown(result.cooldown_seconds);
            }
            catch (DrarazoApiException ex)
            {
                if (!IsVisible) return;
                BrandMessageBox.Show("验证码发送失败：" + ex.Message, "墨鼠CAD翻译");
                // Only a 429 response with a positive retry delay starts a cooldown; other API
                // errors leave the button re-enabled by the finally block.
                if (ex.StatusCode == 429 && ex.RetryAfterSeconds.HasValue && ex.RetryAfterSeconds.Value > 0)
                {
                    StartCooldown(ex.RetryAfterSeconds.Value);
                }
            }
            catch (Exception ex)
            {
                if (IsVisible) BrandMessageBox.Show("验证码发送失败：" + ex.Message, "墨鼠CAD翻译");
            }
            finally
            {
                // When a cooldown is running, the timer owns the button's state, so it is left
                // disabled here.
                if (IsVisible && _smsSendButton != null && _cooldownLeft <= 0)
                {
                    _smsSendButton.IsEnabled = true;
                    _smsSendButton.Content = "获取验证码";
                }
            }
        }

        /// <summary>
        /// Clamps the countdown to at least one second, so a zero or negative value still disables
        /// the button briefly. The timer is created once and reused by later cooldowns. With
        /// seconds = 60, the button shows 60, counts down through each tick, and is re-enabled on
        /// the 60th tick when the count reaches 0.
        /// </summary>
        private void StartCooldown(int seconds)
        {
            _cooldownLeft = Math.Max(1, seconds);
            UpdateCooldownButton();
            if (_cooldownTimer == null)
            {
                _cooldownTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
                _cooldownTimer.Tick += (s, e) =>
                {
                    // The tick reads _smsSendButton each time, so it updates whichever button is
                    // current and does nothing to the button while the login layout is shown.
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

        /// <summary>
        /// Does nothing in login mode, where there is no send button.
        /// </summary>
        private void UpdateCooldownButton()
        {
            if (_smsSendButton == null) return;
            _smsSendButton.IsEnabled = false;
            _smsSendButton.Content = string.Format("{0} 秒后重发", _cooldownLeft);
        }

        private bool CheckAgreed()
        {
            // IsChecked is a nullable bool, so only an explicit true counts as agreement.
            if (_agreeBox.IsChecked == true) return true;
            BrandMessageBox.Show("请先勾选并阅读《墨鼠用户协议与隐私说明》。", "墨鼠CAD翻译");
            return false;
        }

        /// <summary>
        /// Setting DialogResult throws unless the window was shown as a dialog, and Close can throw
        /// if the window is already closing. Both are guarded so that Escape and the × button never
        /// raise an exception.
        /// </summary>
        private void CancelAndClose()
        {
            try
            {
                if (IsLoaded) DialogResult = false;
            }
            catch { }
            try { Close(); }
            catch { }
        }

        /// <summary>
        /// Builds a centred hyperlink that runs the given action on click; the form switches use
        /// it.
        /// </summary>
        private static TextBlock LinkText(string label, Action action)
        {
            TextBlock block = new TextBlock
            {
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 12, 0, 0),
                FontSize = 14,
                TextAlignment = TextAlignment.Center
            };
            Hyperlink link = new Hyperlink(new Run(label))
            {
                Foreground = Accent
            };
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

        /// <summary>
        /// Puts the hint into Text in grey and also stores it in Tag. On focus, matching hint text
        /// is cleared; on losing focus, an empty box gets the hint back. A value that exactly
        /// equals the hint is therefore treated as empty.
        /// </summary>
        private static TextBox HintedTextBox(string hint, double height)
        {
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
            box.GotFocus += (s, e) =>
            {
                TextBox current = s as TextBox;
                if (current != null && current.Text == (string)current.Tag)
                {
                    current.Text = string.Empty;
                    current.Foreground = Ink;
                }
            };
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

        /// <summary>
        /// Returns the trimmed user input, or an empty string when the box is null or still shows
        /// its hint from Tag.
        /// </summary>
        private static string RealText(TextBox textBox)
        {
            if (textBox == null) return string.Empty;
            string text = (textBox.Text ?? string.Empty).Trim();
            return text == textBox.Tag as string ? string.Empty : text;
        }

        /// <summary>
        /// A PasswordBox cannot display placeholder text through Text, so the hint is shown only as
        /// a tooltip.
        /// </summary>
        private static PasswordBox StyledPasswordBox(string hint)
        {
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

        /// <summary>
        /// TextBox and PasswordBox look for a template part named PART_ContentHost to host their
        /// editable text, so the ScrollViewer must keep that name. The focus trigger recolours the
        /// border named "InputBorder" to the accent colour.
        /// </summary>
        private static ControlTemplate RoundedInputTemplate(Type controlType)
        {
            ControlTemplate template = new ControlTemplate(controlType);
            FrameworkElementFactory border = new FrameworkElementFactory(typeof(Border));
            border.Name = "InputBorder";
            border.SetValue(Border.CornerRadiusProperty, new CornerRadius(8));
            border.SetBinding(Border.BackgroundProperty, new System.Windows.Data.Binding("Background") { RelativeSource = System.Windows.Data.RelativeSource.TemplatedParent });
            border.SetBinding(Border.BorderBrushProperty, new System.Windows.Data.Binding("BorderBrush") { RelativeSource = System.Windows.Data.RelativeSource.TemplatedParent });
            border.SetBinding(Border.BorderThicknessProperty, new System.Windows.Data.Binding("BorderThickness") { RelativeSource = System.Windows.Data.RelativeSource.TemplatedParent });
            FrameworkElementFactory presenter = new FrameworkElementFactory(typeof(ScrollViewer));
            presenter.Name = "PART_ContentHost";
            border.AppendChild(presenter);
            template.VisualTree = border;
            Trigger focus = new Trigger { Property = IsKeyboardFocusWithinProperty, Value = true };
            focus.Setters.Add(new Setter(Border.BorderBrushProperty, Accent, "InputBorder"));
            template.Triggers.Add(focus);
            return template;
        }

        /// <summary>
        /// Layers a bound background border, a transparent feedback overlay, and centred content in
        /// one grid. Hover and press tint only the overlay with translucent black (alpha 26 and
        /// 46), so any background colour gets the same feedback.
        /// </summary>
        private static ControlTemplate RoundedButtonTemplate()
        {
            FrameworkElementFactory grid = new FrameworkElementFactory(typeof(Grid));
            FrameworkElementFactory border = new FrameworkElementFactory(typeof(Border));
            border.Name = "ButtonBorder";
            border.SetValue(Border.CornerRadiusProperty, new CornerRadius(8));
            border.SetBinding(Border.BackgroundProperty, new System.Windows.Data.Binding("Background") { RelativeSource = System.Windows.Data.RelativeSource.TemplatedParent });
            border.SetBinding(Border.BorderBrushProperty, new System.Windows.Data.Binding("BorderBrush") { RelativeSource = System.Windows.Data.RelativeSource.TemplatedParent });
            border.SetBinding(Border.BorderThicknessProperty, new System.Windows.Data.Binding("BorderThickness") { RelativeSource = System.Windows.Data.RelativeSource.TemplatedParent });
            FrameworkElementFactory feedback = new FrameworkElementFactory(typeof(Border));
            feedback.Name = "FeedbackLayer";
            feedback.SetValue(Border.CornerRadiusProperty, new CornerRadius(8));
            feedback.SetValue(Border.BackgroundProperty, Brushes.Transparent);
            // The overlay ignores the mouse so that hover and clicks still reach the button
            // itself.
            feedback.SetValue(IsHitTestVisibleProperty, false);
            FrameworkElementFactory content = new FrameworkElementFactory(typeof(ContentPresenter));
            content.SetValue(HorizontalAlignmentProperty, HorizontalAlignment.Center);
            content.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);
            grid.AppendChild(border);
            grid.AppendChild(feedback);
            grid.AppendChild(content);
            ControlTemplate template = new ControlTemplate(typeof(Button))
            {
                VisualTree = grid
            };
            Trigger hover = new Trigger { Property = IsMouseOverProperty, Value = true };
            hover.Setters.Add(new Setter(Border.BackgroundProperty, new SolidColorBrush(Color.FromArgb(26, 0, 0, 0)), "FeedbackLayer"));
            template.Triggers.Add(hover);
            // This trigger is added after the hover trigger, so when both apply, the darker
            // pressed tint wins.
            Trigger pressed = new Trigger { Property = System.Windows.Controls.Primitives.ButtonBase.IsPressedProperty, Value = true };
            pressed.Setters.Add(new Setter(Border.BackgroundProperty, new SolidColorBrush(Color.FromArgb(46, 0, 0, 0)), "FeedbackLayer"));
            template.Triggers.Add(pressed);
            return template;
        }
    }
}
