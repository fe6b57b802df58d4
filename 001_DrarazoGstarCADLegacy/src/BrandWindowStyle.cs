/*
 * Gives top-level WPF dialogs a branded, borderless look. Apply merges a parsed XAML dictionary of
 * control templates into the window and can wrap the existing content under a dark header with a
 * title and a close button. It then removes the system frame through WindowChrome and hooks window
 * events. When the floating shell is requested, Apply chooses transparency up front, and
 * EnsureFloatingShell wraps the content in a rounded card on Loaded, adding a shadow margin if the
 * window is transparent. RoundShell clips the native window to a rounded GDI region once the
 * handle exists and again on load, first render and every resize.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Shell;

namespace Drarazo.GstarCAD.Legacy
{
    /// <summary>只处理顶层 WPF 弹窗的外壳与控件模板；业务 DataTemplate 与标签容器继承 Window 资源。</summary>
    internal static class BrandWindowStyle
    {
        /// <summary>Drarazo 暖白卡片的轮廓色，供弹窗外壳套用。</summary>
        internal static readonly Color ColorOutline = Color.FromRgb(0xD8, 0xD6, 0xCF);

        /// <summary>Drarazo 弹窗的深色标题栏背景色。</summary>
        internal static readonly Color ColorHeader = Color.FromRgb(0x0A, 0x0A, 0x0B);

        /// <summary>Drarazo 弹窗的正文区背景色（暖白）。</summary>
        internal static readonly Color ColorBody = Color.FromRgb(0xF5, 0xF5, 0xF2);

        /// <summary>Drarazo 品牌色（印记橙红）。</summary>
        internal static readonly Color ColorBrand = Color.FromRgb(0xFF, 0x4D, 0x00);

        /// <summary>
        /// Card corner radius in device-independent pixels; RoundShell also derives the native
        /// region's corner size from it.
        /// </summary>
        const double CornerRadiusPx = 12;
        /// <summary>
        /// Space kept on each side of the card for the drop shadow in transparent mode;
        /// Manual-sized windows grow by twice this, e.g. 400 wide becomes 428.
        /// </summary>
        const double ShadowMargin = 14;
        /// <summary>
        /// Marks the outermost shell element, so EnsureFloatingShell can detect an already wrapped
        /// window and return without nesting a second card.
        /// </summary>
        const string ShellTag = "DrarazoDialogShell";
        /// <summary>
        /// A window whose Tag equals this string opts out of transparency and gets the opaque card
        /// without a shadow.
        /// </summary>
        const string SkipTransparentTag = "DrarazoNoTransparentShell";

        /// <summary>
        /// Keyless styles for Button, TextBox, PasswordBox, ComboBox and ComboBoxItem, so they
        /// apply implicitly to every such control under the window that sets no Style of its own.
        /// Each template draws a rounded Border named Frame (ItemFrame for items) whose outline
        /// turns to the brand color on hover or focus. The TextBox, PasswordBox and ComboBox
        /// templates keep the PART_ names those controls look up, and the ComboBox text box stays
        /// hidden unless IsEditable is true.
        /// </summary>
        const string Resources =
            "<ResourceDictionary xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml'>\r\n" +
            " <Style TargetType='Button'>\r\n" +
            "  <Setter Property='Background' Value='#F5F5F2'/><Setter Property='Foreground' Value='#111411'/><Setter Property='BorderBrush' Value='#D8D6CF'/><Setter Property='BorderThickness' Value='1'/><Setter Property='Padding' Value='10,5'/>\r\n" +
            "  <Setter Property='Template'><Setter.Value><ControlTemplate TargetType='Button'>\r\n" +
            "   <Border x:Name='Frame' CornerRadius='8' Background='{TemplateBinding Background}' BorderBrush='{TemplateBinding BorderBrush}' BorderThickness='{TemplateBinding BorderThickness}' Padding='{TemplateBinding Padding}'>\r\n" +
            "    <ContentPresenter HorizontalAlignment='Center' VerticalAlignment='Center' RecognizesAccessKey='True'/>\r\n" +
            "   </Border><ControlTemplate.Triggers>\r\n" +
            "    <Trigger Property='IsMouseOver' Value='True'><Setter TargetName='Frame' Property='BorderBrush' Value='#FF4D00'/></Trigger>\r\n" +
            "    <Trigger Property='IsKeyboardFocused' Value='True'><Setter TargetName='Frame' Property='BorderBrush' Value='#FF4D00'/><Setter TargetName='Frame' Property='BorderThickness' Value='2'/></Trigger>\r\n" +
            "    <Trigger Property='IsEnabled' Value='False'><Setter TargetName='Frame' Property='Opacity' Value='0.55'/></Trigger>\r\n" +
            "   </ControlTemplate.Triggers>\r\n" +
            "  </ControlTemplate></Setter.Value></Setter>\r\n" +
            " </Style>\r\n" +
            " <Style TargetType='TextBox'><Setter Property='Background' Value='White'/><Setter Property='BorderBrush' Value='#D8D6CF'/><Setter Property='BorderThickness' Value='1'/><Setter Property='Template'><Setter.Value><ControlTemplate TargetType='TextBox'>\r\n" +
            "  <Border x:Name='Frame' CornerRadius='8' Background='{TemplateBinding Background}' BorderBrush='{TemplateBinding BorderBrush}' BorderThickness='{TemplateBinding BorderThickness}'>\r\n" +
            "   <ScrollViewer x:Name='PART_ContentHost' Margin='{TemplateBinding Padding}'/>\r\n" +
            "  </Border><ControlTemplate.Triggers><Trigger Property='IsKeyboardFocusWithin' Value='True'><Setter TargetName='Frame' Property='BorderBrush' Value='#FF4D00'/></Trigger><Trigger Property='IsEnabled' Value='False'><Setter TargetName='Frame' Property='Background' Value='#F1F2EE'/></Trigger></ControlTemplate.Triggers>\r\n" +
            " </ControlTemplate></Setter.Value></Setter></Style>\r\n" +
            " <Style TargetType='PasswordBox'><Setter Property='Background' Value='White'/><Setter Property='BorderBrush' Value='#D8D6CF'/><Setter Property='BorderThickness' Value='1'/><Setter Property='Template'><Setter.Value><ControlTemplate TargetType='PasswordBox'>\r\n" +
            "  <Border x:Name='Frame' CornerRadius='8' Background='{TemplateBinding Background}' BorderBrush='{TemplateBinding BorderBrush}' BorderThickness='{TemplateBinding BorderThickness}'>\r\n" +
            "   <ScrollViewer x:Name='PART_ContentHost' Margin='{TemplateBinding Padding}'/>\r\n" +
            "  </Border><ControlTemplate.Triggers><Trigger Property='IsKeyboardFocusWithin' Value='True'><Setter TargetName='Frame' Property='BorderBrush' Value='#FF4D00'/></Trigger><Trigger Property='IsEnabled' Value='False'><Setter TargetName='Frame' Property='Background' Value='#F1F2EE'/></Trigger></ControlTemplate.Triggers>\r\n" +
            " </ControlTemplate></Setter.Value></Setter></Style>\r\n" +
            " <Style TargetType='ComboBox'><Setter Property='Background' Value='White'/><Setter Property='Foreground' Value='#111411'/><Setter Property='BorderBrush' Value='#D8D6CF'/><Setter Property='BorderThickness' Value='1'/><Setter Property='Template'><Setter.Value><ControlTemplate TargetType='ComboBox'>\r\n" +
            "  <Grid><Border x:Name='Frame' CornerRadius='8' Background='{TemplateBinding Background}' BorderBrush='{TemplateBinding BorderBrush}' BorderThickness='{TemplateBinding BorderThickness}'/>\r\n" +
            "   <ToggleButton x:Name='DropToggle' Focusable='False' IsChecked='{Binding IsDropDownOpen, RelativeSource={RelativeSource TemplatedParent}, Mode=TwoWay}' ClickMode='Press'>\r\n" +
            "    <ToggleButton.Template><ControlTemplate TargetType='ToggleButton'><Border Background='Transparent'><TextBlock Text='⌄' Foreground='#111411' HorizontalAlignment='Right' VerticalAlignment='Center' Margin='0,0,10,0'/></Border></ControlTemplate></ToggleButton.Template>\r\n" +
            "   </ToggleButton>\r\n" +
            "   <ContentPresenter x:Name='Selected' Content='{TemplateBinding SelectionBoxItem}' ContentTemplate='{TemplateBinding SelectionBoxItemTemplate}' Margin='10,3,30,3' VerticalAlignment='Center' IsHitTestVisible='False'/>\r\n" +
            "   <TextBox x:Name='PART_EditableTextBox' Visibility='Hidden' Margin='10,3,30,3' Background='Transparent' BorderThickness='0' IsReadOnly='{TemplateBinding IsReadOnly}' VerticalContentAlignment='Center'/>\r\n" +
            "   <Popup x:Name='PART_Popup' Placement='Bottom' IsOpen='{TemplateBinding IsDropDownOpen}' AllowsTransparency='True' Focusable='False' PopupAnimation='Slide'>\r\n" +
            "    <Border Background='White' BorderBrush='#D8D6CF' BorderThickness='1' CornerRadius='8' MinWidth='{Binding ActualWidth,RelativeSource={RelativeSource TemplatedParent}}' MaxHeight='{TemplateBinding MaxDropDownHeight}' Padding='4'><ScrollViewer CanContentScroll='True'><ItemsPresenter KeyboardNavigation.DirectionalNavigation='Contained'/></ScrollViewer></Border>\r\n" +
            "   </Popup>\r\n" +
            "  </Grid><ControlTemplate.Triggers>\r\n" +
            "   <Trigger Property='IsEditable' Value='True'><Setter TargetName='PART_EditableTextBox' Property='Visibility' Value='Visible'/><Setter TargetName='Selected' Property='Visibility' Value='Hidden'/></Trigger>\r\n" +
            "   <Trigger Property='IsKeyboardFocusWithin' Value='True'><Setter TargetName='Frame' Property='BorderBrush' Value='#FF4D00'/></Trigger>\r\n" +
            "   <Trigger Property='IsEnabled' Value='False'><Setter TargetName='Frame' Property='Background' Value='#F1F2EE'/></Trigger>\r\n" +
            "  </ControlTemplate.Triggers>\r\n" +
            " </ControlTemplate></Setter.Value></Setter></Style>\r\n" +
            " <Style TargetType='ComboBoxItem'><Setter Property='Foreground' Value='#111411'/><Setter Property='Padding' Value='8,5'/><Setter Property='Template'><Setter.Value><ControlTemplate TargetType='ComboBoxItem'>\r\n" +
            "  <Border x:Name='ItemFrame' CornerRadius='6' Background='Transparent' Padding='{TemplateBinding Padding}'><ContentPresenter/></Border>\r\n" +
            "  <ControlTemplate.Triggers><Trigger Property='IsHighlighted' Value='True'><Setter TargetName='ItemFrame' Property='Background' Value='#FFF1E8'/></Trigger><Trigger Property='IsSelected' Value='True'><Setter TargetName='ItemFrame' Property='Background' Value='#FFF1E8'/><Setter Property='Foreground' Value='#D94300'/></Trigger></ControlTemplate.Triggers>\r\n" +
            " </ControlTemplate></Setter.Value></Setter></Style>\r\n" +
            "</ResourceDictionary>";

        /// <summary>
        /// 品牌标记接入入口：不再包裹 header，直接透传返回原 header。
        /// </summary>
        internal static UIElement WithHeaderBrandMark(UIElement headerBody)
        {
            // Rejects null, so a caller never gets a null element back; otherwise the same
            // instance is returned unchanged.
            if (headerBody == null)
            {
                throw new ArgumentNullException(nameof(headerBody));
            }

            return headerBody;
        }

        /// <summary>
        /// 品牌顶边入口（历史兼容保留）：透传到 <see cref="WithHeaderBrandMark"/>。
        /// </summary>
        internal static UIElement WithHeaderTopAccent(UIElement headerBody)
        {
            // Behaves exactly like WithHeaderBrandMark, including the null check.
            return WithHeaderBrandMark(headerBody);
        }

        /// <summary>
        /// 应用暖色浅色弹窗壳。需要弹窗自身提供 Header 时传 addHeader=true；已经有 Header 的窗口传 false。
        /// wrapFloatingShell=false 时只替换资源/外观，不包裹浮动卡片外壳。
        /// </summary>
        internal static void Apply(Window window, bool addHeader = false) => Apply(window, addHeader, true);
        internal static void Apply(Window window, bool addHeader, bool wrapFloatingShell)
        {
            // The XAML is parsed again on every call, so each window gets its own dictionary
            // instance; merged dictionaries sit below the window's own Resources, so keys defined
            // directly on the window still win.
            window.Resources.MergedDictionaries.Add((ResourceDictionary)XamlReader.Parse(Resources));
            // Layout rounding and pixel snapping keep the 1 px outlines and rounded borders
            // aligned to whole device pixels at fractional DPI.
            window.UseLayoutRounding = true;
            window.SnapsToDevicePixels = true;
            if (addHeader)
            {
                // The existing content is detached before being re-parented into the new page,
                // because a UIElement can have only one logical parent.
                UIElement? content = window.Content as UIElement;
                window.Content = null;
                DockPanel page = new()
                {
                    Background = new SolidColorBrush(ColorBody)
                };
                // The header height of 52 must match the amount added to the window Height further
                // down.
                DockPanel headerBody = new()
                {
                    Background = new SolidColorBrush(ColorHeader),
                    Height = 52
                };
                // Close is added first and docked right, so the title TextBlock, added last, fills
                // the remaining width of the DockPanel and trims with an ellipsis.
                Button close = new()
                {
                    Content = "×",
                    Width = 40,
                    Margin = new Thickness(0, 8, 10, 8),
                    Background = Brushes.Transparent,
                    Foreground = new SolidColorBrush(Color.FromRgb(200, 200, 200)),
                    FontSize = 20,
                    BorderThickness = new Thickness(0)
                };
                close.Click += (_, _) => window.Close();
                DockPanel.SetDock(close, Dock.Right);
                headerBody.Children.Add(close);
                headerBody.Children.Add(new TextBlock
                {
                    Text = window.Title,
                    Foreground = Brushes.White,
                    Margin = new Thickness(18, 0, 8, 0),
                    VerticalAlignment = VerticalAlignment.Center,
                    TextTrimming = TextTrimming.CharacterEllipsis,
                    FontSize = 14
                });
                // Dragging starts only when the press lands on the title text or the bare header
                // panel, so pressing the close button doesn't move the window; DragMove throws if
                // the left button is no longer down, and that exception is swallowed.
                headerBody.MouseLeftButtonDown += (_, e) =>
                {
                    if (e.OriginalSource is TextBlock || ReferenceEquals(e.OriginalSource, headerBody))
                    {
                        try { window.DragMove(); } catch { }
                    }
                };
                // Whatever WithHeaderBrandMark returns, which is the panel itself, is docked at
                // the top, and the old content fills the rest of the page.
                UIElement header = WithHeaderBrandMark(headerBody);
                DockPanel.SetDock(header, Dock.Top);
                page.Children.Add(header);
                if (content != null) { page.Children.Add(content); }
                window.Content = page;
                // With manual sizing, the window grows by the header height so the original
                // content keeps its space, e.g. Height 300 becomes 352; auto-sized windows and NaN
                // heights are left to layout.
                if (window.SizeToContent == SizeToContent.Manual && !double.IsNaN(window.Height)) { window.Height += 52; }
            }

            // WindowStyle=None + WindowChrome：去掉系统标题栏，可调整大小的窗口保留 4px 拖拽边框。
            window.WindowStyle = WindowStyle.None;
            // With CaptionHeight 0 no area acts as a system caption, so moving the window relies
            // on the header handler above. Resize borders of 4 px exist only for CanResize and
            // CanResizeWithGrip; other modes get 0.
            WindowChrome.SetWindowChrome(window, new WindowChrome
            {
                CaptionHeight = 0,
                GlassFrameThickness = new Thickness(0),
                ResizeBorderThickness = new Thickness(window.ResizeMode == ResizeMode.CanResize
                    || window.ResizeMode == ResizeMode.CanResizeWithGrip ? 4 : 0),
                CornerRadius = new CornerRadius(0),
                UseAeroCaptionButtons = false
            });
            if (wrapFloatingShell)
            {
                // Decided here because AllowsTransparency can't change once the native window
                // exists, so Apply must run before the window is shown. Content hosting WebView2,
                // or a window tagged with SkipTransparentTag, stays opaque.
                window.AllowsTransparency = !Equals(window.Tag, SkipTransparentTag)
                    && !ContainsWebView2(window.Content as DependencyObject);
                // Wrapping waits until Loaded, so content assigned after Apply but before showing
                // is wrapped as well.
                window.Loaded += (_, _) => EnsureFloatingShell(window);
            }
            // RoundShell is hooked to several events because the handle only exists from
            // SourceInitialized on, and the window's pixel size settles through loading, resizing
            // and the first render; each call replaces the previous region.
            window.SourceInitialized += (_, _) => RoundShell(window);
            window.SizeChanged += (_, _) => RoundShell(window);
            window.Loaded += (_, _) => RoundShell(window);
            window.ContentRendered += (_, _) => RoundShell(window);
        }

        static void EnsureFloatingShell(Window window)
        {
            FrameworkElement? existing = window.Content as FrameworkElement;
            // Two forms count as already wrapped: the content itself carries ShellTag (the opaque
            // card or the transparent host), or the content is a Grid whose single child carries
            // it.
            if (existing != null && Equals(existing.Tag, ShellTag)) { return; }
            Grid? alreadyHost = window.Content as Grid;
            if (alreadyHost != null && alreadyHost.Children.Count == 1
                && alreadyHost.Children[0] is FrameworkElement child && Equals(child.Tag, ShellTag)) { return; }
            UIElement? content = window.Content as UIElement;
            // A window with no content, or with content that isn't a UIElement such as a plain
            // string, is left unwrapped.
            if (content == null) { return; }
            // Reads the mode Apply chose earlier, which decides between the shadowed host and the
            // plain card.
            bool transparent = window.AllowsTransparency;
            window.Content = null;
            Grid contentHost = new();
            contentHost.Children.Add(content);
            // The clip is rebuilt on every size change so it matches the host's current
            // ActualWidth and ActualHeight, rounding the content's corners at 11 px.
            contentHost.SizeChanged += (_, _) => contentHost.Clip = new RectangleGeometry(
                new System.Windows.Rect(0, 0, contentHost.ActualWidth, contentHost.ActualHeight), 11, 11);
            Border card = new()
            {
                Tag = ShellTag,
                Background = new SolidColorBrush(ColorBody),
                BorderBrush = new SolidColorBrush(ColorOutline),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(CornerRadiusPx),
                SnapsToDevicePixels = true,
                ClipToBounds = true,
                Child = contentHost
            };
            // In transparent mode the window background is cleared so only the card and its shadow
            // paint, and the card sits inside a margin-padded host Grid.
            if (transparent)
            {
                window.Background = Brushes.Transparent;
                card.Effect = new System.Windows.Media.Effects.DropShadowEffect
                {
                    Color = System.Windows.Media.Colors.Black,
                    BlurRadius = 30, ShadowDepth = 10, Opacity = .35, Direction = 270
                };
                Grid host = new() { Tag = ShellTag, Margin = new Thickness(ShadowMargin) };
                host.Children.Add(card);
                // Only the outer host keeps ShellTag and the card gets a different tag, so the
                // first check in this method recognises the host on a later call.
                card.Tag = "DrarazoDialogCard";
                window.Content = host;
                // Manual-sized windows grow by ShadowMargin on both sides so the card keeps the
                // original size, e.g. Height 300 becomes 328.
                if (window.SizeToContent == SizeToContent.Manual)
                {
                    if (!double.IsNaN(window.Width)) { window.Width += ShadowMargin * 2; }
                    if (!double.IsNaN(window.Height)) { window.Height += ShadowMargin * 2; }
                }
            }
            else
            {
                // In opaque mode there is no shadow or margin; the window itself paints the body
                // color behind the card.
                window.Background = new SolidColorBrush(ColorBody);
                window.Content = card;
            }
        }

        /// <summary>
        /// 检测 UI 元素树中是否含有内嵌 WebView2（递归遍历视觉树与逻辑树）。
        /// WebView2 渲染为独立子窗口，不被 WPF 透明合成支持（AllowsTransparency 下会渲染为空白），
        /// 因此含 WebView2 的窗口不启用透明合成。
        /// </summary>
        static bool ContainsWebView2(DependencyObject? root)
        {
            if (root == null) { return false; }
            try
            {
                // Matching on the type's full name finds the WebView2 control without a
                // compile-time reference to its assembly, and also matches any other type whose
                // full name contains that text.
                if ((root.GetType().FullName ?? string.Empty).IndexOf("WebView2", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return true;
                }

                // 先遍历视觉树（含模板实例化的子元素，如 Border 包裹的 WebView2）。
                if (root is System.Windows.Media.Visual || root is System.Windows.Media.Media3D.Visual3D)
                {
                    int count = System.Windows.Media.VisualTreeHelper.GetChildrenCount(root);
                    for (int i = 0; i < count; i++)
                    {
                        if (ContainsWebView2(System.Windows.Media.VisualTreeHelper.GetChild(root, i))) { return true; }
                    }
                }

                // 次遍历逻辑树（覆盖未实例化模板内容中的逻辑子）。
                foreach (object child in System.Windows.LogicalTreeHelper.GetChildren(root))
                {
                    if (child is DependencyObject childDo && ContainsWebView2(childDo)) { return true; }
                }
            }
            catch
            {
                // 安全降级：遍历失败时视为不含 WebView2。
            }

            return false;
        }

        static void RoundShell(Window window)
        {
            // The handle is zero until the native window exists, so calls from events before
            // SourceInitialized do nothing.
            System.IntPtr handle = new System.Windows.Interop.WindowInteropHelper(window).Handle;
            if (handle == System.IntPtr.Zero || !GetWindowRect(handle, out Rect rect)) { return; }
            // TransformToDevice.M11 is the horizontal DPI scale, falling back to 1.0 when the
            // window has no presentation source yet.
            double dpi = System.Windows.PresentationSource.FromVisual(window)?.CompositionTarget?.TransformToDevice.M11 ?? 1.0;
            // CreateRoundRectRgn takes the corner ellipse's width and height, which is twice the
            // radius, in device pixels: at 150 % scale round(12 × 2 × 1.5) = 36, and the value
            // never drops below 2.
            int radius = Math.Max(2, (int)Math.Round(CornerRadiusPx * 2 * dpi));
            // Region coordinates are relative to the window's top-left corner and sized from its
            // screen rectangle plus one pixel in each direction.
            System.IntPtr region = CreateRoundRectRgn(0, 0, rect.R - rect.L + 1, rect.B - rect.T + 1, radius, radius);
            // After a successful SetWindowRgn the system owns the region, so it is deleted only
            // when the call returns 0.
            if (region != System.IntPtr.Zero && SetWindowRgn(handle, region, true) == 0) { DeleteObject(region); }
        }

        [System.Runtime.InteropServices.DllImport("gdi32.dll")]
        static extern System.IntPtr CreateRoundRectRgn(int l, int t, int r, int b, int w, int h);
        [System.Runtime.InteropServices.DllImport("gdi32.dll")]
        static extern bool DeleteObject(System.IntPtr h);
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        static extern int SetWindowRgn(System.IntPtr h, System.IntPtr r, bool redraw);
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        static extern bool GetWindowRect(System.IntPtr h, out Rect rect);
        /// <summary>
        /// Field order matches the Win32 RECT layout: left, top, right, bottom, in screen pixels.
        /// </summary>
        struct Rect { public int L, T, R, B; }

    }
}
