using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using Drarazo.Core.Network;
using Microsoft.Web.WebView2.Core;
namespace Drarazo.GstarCAD.Legacy
{
    /// <summary>
    /// Alipay top-up. The user picks a package, the service creates an order whose checkout form is
    /// shown in the embedded browser, and the order status is polled until it is paid. Read PaidOk
    /// and PaidPoints after the window closes.
    /// </summary>
    internal sealed class PayWpfWindow : Window
    {
        private readonly DrarazoApiClient _apiClient;
        private readonly StackPanel _packages;
        private readonly TextBlock _statusText;
        private readonly Microsoft.Web.WebView2.Wpf.WebView2 _web;
        private readonly Button _checkButton;
        private readonly DispatcherTimer _pollTimer;
        private string _orderId;
        /// <summary>
        /// Guards against overlapping checks: the poll timer and the button can both fire while a
        /// request is still awaiting.
        /// </summary>
        private bool _checking;

        public bool PaidOk { get; private set; }
        public int PaidPoints { get; private set; }

        public PayWpfWindow(DrarazoApiClient apiClient, string accountLabel)
        {
            if (apiClient == null) throw new ArgumentNullException("apiClient");
            _apiClient = apiClient;
            Title = "支付宝充值积分";
            Width = 560d;
            Height = 720d;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            ResizeMode = ResizeMode.CanResize;
            FontFamily = new FontFamily("Microsoft YaHei");
            var root = new DockPanel { Margin = new Thickness(20d, 14d, 20d, 16d) };
            var top = new StackPanel();
            top.Children.Add(new TextBlock { Text = "当前账号：" + accountLabel, FontSize = 13d, FontWeight = FontWeights.SemiBold, Foreground = Ink, Margin = new Thickness(0d, 0d, 0d, 8d) });
            top.Children.Add(new TextBlock { Text = "选择充值套餐：", FontSize = 12d, Foreground = Muted, Margin = new Thickness(0d, 0d, 0d, 6d) });
            _packages = new StackPanel();
            top.Children.Add(_packages);
            DockPanel.SetDock(top, Dock.Top);
            root.Children.Add(top);
            var bottom = new Grid { Margin = new Thickness(0d, 10d, 0d, 0d) };
            bottom.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1d, GridUnitType.Star) });
            bottom.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            _statusText = new TextBlock { Text = "正在读取充值套餐…", FontSize = 12d, Foreground = Muted, TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0d, 0d, 8d, 0d) };
            bottom.Children.Add(_statusText);
            _checkButton = new Button { Content = "我已完成支付", Height = 36d, Padding = new Thickness(12d, 5d, 12d, 5d), IsEnabled = false };
            // The refresh asks the service to query the payment gateway now rather than wait for
            // its notification.
            _checkButton.Click += async delegate { await CheckOrderAsync(true); };
            Grid.SetColumn(_checkButton, 1);
            bottom.Children.Add(_checkButton);
            DockPanel.SetDock(bottom, Dock.Bottom);
            root.Children.Add(bottom);
            // The browser is in the content before Apply, so the shell stays opaque; a transparent
            // window would render it blank.
            _web = new Microsoft.Web.WebView2.Wpf.WebView2 { Visibility = Visibility.Collapsed, Margin = new Thickness(0d, 10d, 0d, 0d) };
            root.Children.Add(_web);
            Content = root;
            BrandWindowStyle.Apply(this, true);
            // Polls every 3 seconds, but only once an order exists, because CreateOrderAsync is
            // what starts the timer.
            _pollTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(3) };
            _pollTimer.Tick += async delegate { await CheckOrderAsync(false); };
            // Stops the timer on close so that no poll runs against a window that is gone.
            Closed += delegate { _pollTimer.Stop(); };
            Loaded += async delegate { await LoadPackagesAsync(); };
        }

        private async Task LoadPackagesAsync()
        {
            try
            {
                var packages = await _apiClient.GetPackagesAsync();
                _packages.Children.Clear();
                if (packages == null || packages.Count == 0)
                {
                    _statusText.Text = "暂无可购买的充值套餐，请稍后重试。";
                    return;
                }
                foreach (var package in packages)
                {
                    // Amounts are in fen and divided by 100m to show yuan, e.g. 990 becomes ¥9.90.
                    var pick = new Button
                    {
                        Content = string.Format("{0}   ¥{1:0.00}   {2} 积分", package.title, package.amount_fen / 100m, package.points),
                        Height = 38d,
                        HorizontalContentAlignment = HorizontalAlignment.Left,
                        Margin = new Thickness(0d, 0d, 0d, 6d)
                    };
                    // Keeps each button's handler bound to its own package.
                    var chosen = package;
                    pick.Click += async delegate { await CreateOrderAsync(chosen); };
                    _packages.Children.Add(pick);
                }
                _statusText.Text = "选择套餐后在下方页面完成支付宝付款，到账后窗口自动关闭。";
            }
            catch (DrarazoApiException ex)
            {
                // 401 and 403 both mean the login is no longer valid.
                _statusText.Text = ex.StatusCode == 401 || ex.StatusCode == 403 ? "登录状态已失效，请重新登录。" : "读取套餐失败：" + ex.Message;
            }
            catch (Exception ex)
            {
                _statusText.Text = "读取套餐失败，请检查网络后重试：" + ex.Message;
            }
        }

        private async Task CreateOrderAsync(DrarazoApiClient.PaymentPackage package)
        {
            // Blocks a second order while this one is being created. The list is enabled again
            // only if no order came into existence.
            _packages.IsEnabled = false;
            _statusText.Text = "正在创建订单…";
            try
            {
                // A fresh key per click: a retried request is answered with the same order, a new
                // click makes a new one.
                var order = await _apiClient.CreateOrderAsync(package.id, Guid.NewGuid().ToString("N"));
                if (order == null || string.IsNullOrEmpty(order.order_id) || string.IsNullOrEmpty(order.checkout_form))
                    throw new InvalidOperationException("服务未返回支付页面。");
                // The order id is kept before the page is shown, so polling continues even if the
                // page fails to load.
                _orderId = order.order_id;
                _checkButton.IsEnabled = true;
                _pollTimer.Start();
                _statusText.Text = string.Format("订单 {0}：请在页面中完成支付（¥{1:0.00}，{2} 积分）。", order.order_id, order.amount_fen / 100m, order.points);
                await ShowCheckoutAsync(order.checkout_form);
            }
            catch (DrarazoApiException ex)
            {
                _packages.IsEnabled = true;
                _statusText.Text = ex.StatusCode == 401 || ex.StatusCode == 403 ? "登录状态已失效，请重新登录。" : "创建订单失败：" + ex.Message;
            }
            catch (Exception ex)
            {
                // If the order exists and only its page failed, the packages stay disabled because
                // that order is live and still polled.
                _packages.IsEnabled = _orderId == null;
                _statusText.Text = (_orderId == null ? "创建订单失败：" : "支付页面加载失败：") + ex.Message;
            }
        }

        /// <summary>
        /// The checkout form submits itself to the gateway. The browser keeps its data under the
        /// user's profile, since the CAD program folder is not writable. Without the WebView2
        /// runtime the form opens in the default browser and the order is still polled here.
        /// </summary>
        private async Task ShowCheckoutAsync(string checkoutForm)
        {
            try
            {
                string dataDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Drarazo", "WebView2");
                await _web.EnsureCoreWebView2Async(await CoreWebView2Environment.CreateAsync(null, dataDir));
                _web.Visibility = Visibility.Visible;
                _web.NavigateToString(checkoutForm);
            }
            catch
            {
                // The order id is part of the file name, so pages for different orders do not
                // overwrite each other.
                string page = Path.Combine(Path.GetTempPath(), "drarazo-pay-" + _orderId + ".html");
                File.WriteAllText(page, checkoutForm);
                Process.Start(new ProcessStartInfo(page) { UseShellExecute = true });
                _statusText.Text = "已在浏览器中打开支付页面，付款后回到此窗口等待到账。";
            }
        }

        private async Task CheckOrderAsync(bool refresh)
        {
            // The PaidOk check stops a late tick or click after success from showing the message
            // and closing the window a second time.
            if (_checking || _orderId == null || PaidOk) return;
            _checking = true;
            try
            {
                var status = refresh
                    ? await _apiClient.RefreshOrderStatusAsync(_orderId)
                    : await _apiClient.GetOrderStatusAsync(_orderId);
                // An order counts as paid by its status or by a payment time.
                if (status != null && (string.Equals(status.status, "paid", StringComparison.OrdinalIgnoreCase) || !string.IsNullOrEmpty(status.paid_at)))
                {
                    _pollTimer.Stop();
                    PaidOk = true;
                    // total_points is preferred. When it is zero or less, the sum of base and
                    // bonus is used, e.g. 100 + 20 = 120.
                    PaidPoints = status.total_points > 0 ? status.total_points : status.points + status.bonus_points;
                    BrandMessageBox.Show(string.Format("支付成功，+{0} 积分已到账。", PaidPoints), "墨鼠CAD翻译", MessageBoxButton.OK, MessageBoxImage.Information);
                    // PaidOk and PaidPoints are set before closing, so the caller reads final
                    // values.
                    Close();
                }
                else if (refresh)
                {
                    _statusText.Text = "暂未查到付款结果。如已付款，请稍候，到账后窗口会自动关闭。";
                }
            }
            catch (Exception ex)
            {
                // A failed poll is retried on the next tick; only a manual check reports it.
                if (refresh) _statusText.Text = "查询订单失败：" + ex.Message;
            }
            finally
            {
                // Reset in finally, so a failed request does not block every later check.
                _checking = false;
            }
        }

        private static readonly SolidColorBrush Ink = Brush("#171918");
        private static readonly SolidColorBrush Muted = Brush("#686D68");
        private static SolidColorBrush Brush(string hex) => (SolidColorBrush)new BrushConverter().ConvertFromString(hex);
    }
}
