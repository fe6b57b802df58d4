/*
 * Builds a fixed-size borderless dialog, entirely in code, that offers three ways to add points:
 * pay online, redeem a code, or go log in first. The constructor creates the whole element tree.
 * The caller reads the outcome from three public properties after the dialog closes. Each action
 * sets one of them and then sets DialogResult to true, which ends a ShowDialog call with true.
 * Whether the account text is blank decides which actions work: when logged out, the code box is
 * disabled and the redeem button becomes a login request.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
namespace Drarazo.GstarCAD.Legacy;

public sealed class RedeemWpfWindow : Window
{
    /// <summary>
    /// Static brushes are created once and shared by every instance of the dialog.
    /// </summary>
    private static readonly Brush Accent = MakeBrush("#FF540A");
    private static readonly Brush Ink = MakeBrush("#111411");
    private static readonly Brush Muted = MakeBrush("#687068");
    private static readonly Brush Outline = MakeBrush("#D5D9CD");
    /// <summary>
    /// Kept as a field because the redeem click handler reads its text after construction.
    /// </summary>
    private readonly TextBox _codeBox;
    /// <summary>
    /// The caller reads these after ShowDialog returns. Each handler sets one of them and then
    /// closes the dialog, so a single use of the dialog yields at most one of them.
    /// </summary>
    public bool RequestLogin { get; private set; }
    public string? RedeemCode { get; private set; }
    public bool OpenOnlinePay { get; private set; }

    public RedeemWpfWindow(string account)
    {
        BrandWindowStyle.Apply(this, false);
        // Null, empty or whitespace-only text counts as logged out, so an account of "  " gives
        // false.
        var loggedIn = !string.IsNullOrWhiteSpace(account);
        Title = "墨鼠CAD翻译 · 充值积分";
        Width = 450;
        Height = 550;
        MinWidth = 450;
        MinHeight = 550;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        ResizeMode = ResizeMode.NoResize;
        WindowStyle = WindowStyle.None;
        Background = MakeBrush("#F6F6F2");
        FontFamily = new FontFamily("Microsoft YaHei");
        var root = new Grid();
        // The header row is fixed at 100 pixels and the panel row takes all remaining height.
        root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(100) });
        root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

        var header = new Grid { Background = Ink };
        // With WindowStyle set to None there is no system title bar, so dragging the header moves
        // the window. DragMove throws InvalidOperationException if the left button is no longer
        // down, and that exception is swallowed here.
        header.MouseLeftButtonDown += (_, e) =>
        {
            try { DragMove(); } catch { }
        };
        header.Children.Add(new TextBlock
        {
            Text = "墨鼠CAD翻译",
            Foreground = Accent,
            FontSize = 13,
            FontWeight = FontWeights.SemiBold,
            Margin = new Thickness(28, 16, 0, 0),
            VerticalAlignment = VerticalAlignment.Top,
        });
        header.Children.Add(new TextBlock
        {
            Text = "充值积分",
            Foreground = Brushes.White,
            FontSize = 23,
            FontWeight = FontWeights.SemiBold,
            Margin = new Thickness(28, 47, 0, 0),
            VerticalAlignment = VerticalAlignment.Top,
        });
        var close = new Button
        {
            Content = "×",
            Width = 36,
            Height = 36,
            FontSize = 22,
            Foreground = Brushes.White,
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, 9, 14, 0),
        };
        // Close without DialogResult makes ShowDialog return false and leaves all three result
        // properties at their defaults.
        close.Click += (_, _) => Close();
        header.Children.Add(close);
        root.Children.Add(BrandWindowStyle.WithHeaderTopAccent(header));

        var panel = new Border
        {
            Background = Brushes.White,
            BorderBrush = Outline,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(10),
            Margin = new Thickness(22, 18, 22, 22),
            Padding = new Thickness(22, 17, 22, 17),
        };
        // The panel goes in the star-sized second row, under the header.
        Grid.SetRow(panel, 1);
        var stack = new StackPanel();
        stack.Children.Add(new TextBlock
        {
            Text = loggedIn ? "当前账号：" + account : "当前未登录",
            FontSize = 14,
            FontWeight = FontWeights.SemiBold,
            Foreground = Ink,
            Margin = new Thickness(0, 0, 0, 10),
        });
        stack.Children.Add(new TextBlock
        {
            Text = "在线充值",
            FontSize = 15,
            FontWeight = FontWeights.SemiBold,
            Foreground = Ink,
            Margin = new Thickness(0, 0, 0, 4),
        });
        stack.Children.Add(new TextBlock
        {
            Text = "支付宝付款，成功后积分自动到账。",
            FontSize = 12,
            Foreground = Muted,
            Margin = new Thickness(0, 0, 0, 9),
        });
        var online = new Button
        {
            Content = "支付宝在线充值",
            Height = 44,
            Foreground = Brushes.White,
            Background = Accent,
            BorderThickness = new Thickness(0),
            FontSize = 15,
            FontWeight = FontWeights.SemiBold,
            Cursor = Cursors.Hand,
            Template = RoundedButtonTemplate(),
        };
        online.Click += (_, _) =>
        {
            // The flag is set before DialogResult, because assigning DialogResult closes the
            // dialog and the caller then reads the flag.
            OpenOnlinePay = true;
            DialogResult = true;
        };
        stack.Children.Add(online);
        stack.Children.Add(InvoiceContactText());
        stack.Children.Add(new Border
        {
            Height = 1,
            Background = Outline,
            Margin = new Thickness(0, 12, 0, 10),
        });
        stack.Children.Add(new TextBlock
        {
            Text = "兑换充值码",
            FontSize = 13,
            FontWeight = FontWeights.SemiBold,
            Foreground = Ink,
            Margin = new Thickness(0, 0, 0, 5),
        });
        stack.Children.Add(new TextBlock
        {
            Text = loggedIn ? "已有充值码？输入后兑换到当前账号。" : "请先登录，再兑换充值码。",
            FontSize = 12,
            Foreground = Muted,
            Margin = new Thickness(0, 0, 0, 8),
        });
        stack.Children.Add(new TextBlock { Text = "充值码", FontSize = 12, Foreground = Ink, Margin = new Thickness(0, 0, 0, 5) });
        var inputBorder = new Border
        {
            BorderBrush = Outline,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Background = loggedIn ? Brushes.White : MakeBrush("#F1F2EE"),
            Height = 40,
            Margin = new Thickness(0, 0, 0, 9),
        };
        _codeBox = new TextBox
        {
            BorderThickness = new Thickness(0),
            Background = Brushes.Transparent,
            Foreground = Ink,
            FontSize = 15,
            Padding = new Thickness(11, 9, 11, 7),
            IsEnabled = loggedIn,
            MaxLength = 100,
        };
        // The border highlight follows keyboard focus, because the TextBox draws no border of its
        // own.
        _codeBox.GotKeyboardFocus += (_, _) => inputBorder.BorderBrush = Accent;
        _codeBox.LostKeyboardFocus += (_, _) => inputBorder.BorderBrush = Outline;
        inputBorder.Child = _codeBox;
        stack.Children.Add(inputBorder);
        var redeem = new Button
        {
            Content = loggedIn ? "兑换积分" : "去登录",
            Height = 38,
            Foreground = Accent,
            Background = MakeBrush("#FFF4EC"),
            BorderBrush = MakeBrush("#FFD1B8"),
            BorderThickness = new Thickness(1),
            FontSize = 13,
            FontWeight = FontWeights.SemiBold,
            Template = RoundedButtonTemplate(),
        };
        redeem.Click += (_, _) =>
        {
            // When logged out, the box is disabled and its content is ignored; the click only asks
            // the caller to start a login.
            if (!loggedIn)
            {
                RequestLogin = true;
                DialogResult = true;
                return;
            }
            // The null guard and Trim mean whitespace-only input counts as empty, so " ab12 "
            // becomes "ab12".
            var code = (_codeBox.Text ?? string.Empty).Trim();
            if (code.Length == 0)
            {
                // Empty input keeps the dialog open and returns focus to the box instead of
                // closing.
                BrandMessageBox.Show("请输入充值码。", "墨鼠CAD翻译", MessageBoxButton.OK, MessageBoxImage.None);
                _codeBox.Focus();
                return;
            }
            // Upper-casing with the invariant culture makes letter case irrelevant, so "ab12" is
            // returned as "AB12".
            RedeemCode = code.ToUpperInvariant();
            DialogResult = true;
        };
        stack.Children.Add(redeem);
        stack.Children.Add(new TextBlock
        {
            Text = "充值码用于活动赠送与批量发放。",
            FontSize = 11,
            Foreground = Muted,
            Margin = new Thickness(0, 6, 0, 0),
            TextWrapping = TextWrapping.Wrap,
        });
        panel.Child = stack;
        root.Children.Add(panel);
        Content = root;
    }

    /// <summary>
    /// BrushConverter parses the hex colour text. The null-forgiving cast assumes each literal
    /// passed in parses.
    /// </summary>
    private static Brush MakeBrush(string hex)
        => (Brush)new BrushConverter().ConvertFromString(hex)!;

    /// <summary>
    /// Builds a sentence with a clickable hyperlink run between two plain runs.
    /// </summary>
    private static TextBlock InvoiceContactText()
    {
        var text = new TextBlock
        {
            FontSize = 11,
            Foreground = Muted,
            Margin = new Thickness(0, 6, 0, 0),
            TextWrapping = TextWrapping.Wrap,
        };
        text.Inlines.Add(new Run("需要发票？请点击官网“"));
        var link = new Hyperlink(new Run("联系我们")) { Foreground = Accent };
        link.Click += (_, _) =>
        {
            // UseShellExecute hands the address to the shell, which opens it in the default
            // browser. If the start fails, a message tells the user how to find the contact page
            // by hand.
            try { Process.Start(new ProcessStartInfo("https://cadtranslator.example/#contact") { UseShellExecute = true }); }
            catch { BrandMessageBox.Show("请打开 cadtranslator.example 官网，在页面底部选择“联系我们”联系客服。", "墨鼠CAD翻译", MessageBoxButton.OK, MessageBoxImage.None); }
        };
        text.Inlines.Add(link);
        text.Inlines.Add(new Run("”，向客服提交订单号和开票信息。"));
        return text;
    }

    /// <summary>
    /// Each call builds a new template that replaces the default button chrome. Only Background is
    /// bound to the button, so the look comes from the rounded border and the centred content
    /// alone.
    /// </summary>
    private static ControlTemplate RoundedButtonTemplate()
    {
        var template = new ControlTemplate(typeof(Button));
        var border = new FrameworkElementFactory(typeof(Border));
        border.SetValue(Border.CornerRadiusProperty, new CornerRadius(8));
        // The TemplatedParent binding makes the border show whatever Background the button using
        // this template sets.
        border.SetBinding(Border.BackgroundProperty, new System.Windows.Data.Binding("Background") { RelativeSource = System.Windows.Data.RelativeSource.TemplatedParent });
        var content = new FrameworkElementFactory(typeof(ContentPresenter));
        content.SetValue(ContentPresenter.HorizontalAlignmentProperty, HorizontalAlignment.Center);
        content.SetValue(ContentPresenter.VerticalAlignmentProperty, VerticalAlignment.Center);
        // The ContentPresenter inside the border shows the button's Content, centred both ways.
        border.AppendChild(content);
        template.VisualTree = border;
        return template;
    }
}
