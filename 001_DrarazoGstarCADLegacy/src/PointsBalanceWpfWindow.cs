using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Drarazo.Core.Network;
namespace Drarazo.GstarCAD.Legacy
{
    /// <summary>
    /// Shows the wallet balance of the signed-in account. The recharge button closes the window with
    /// OpenRechargeRequested set, and the caller then opens the payment window.
    /// </summary>
    internal sealed class PointsBalanceWpfWindow : Window
    {
        private readonly DrarazoApiClient _apiClient;
        private readonly TextBlock _availableText;
        private readonly TextBlock _detailText;
        private readonly TextBlock _statusText;
        private readonly Button _refreshButton;
        /// <summary>
        /// Prevents the load-time refresh and a click on Refresh from overlapping.
        /// </summary>
        private bool _refreshing;

        public bool OpenRechargeRequested { get; private set; }

        public PointsBalanceWpfWindow(DrarazoApiClient apiClient)
        {
            if (apiClient == null) throw new ArgumentNullException("apiClient");
            _apiClient = apiClient;
            Title = "积分余额";
            Width = 420d;
            SizeToContent = SizeToContent.Height;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            ResizeMode = ResizeMode.NoResize;
            Background = Brush("#F5F5F2");
            FontFamily = new FontFamily("Microsoft YaHei");
            var panel = new StackPanel { Margin = new Thickness(20d, 16d, 20d, 18d) };
            panel.Children.Add(new TextBlock { Text = "可用积分", FontSize = 12d, FontWeight = FontWeights.SemiBold, Foreground = Ink });
            _availableText = new TextBlock { Text = "—", FontSize = 34d, FontWeight = FontWeights.SemiBold, Foreground = Brush("#FF4D00"), Margin = new Thickness(0d, 2d, 0d, 6d) };
            panel.Children.Add(_availableText);
            _detailText = new TextBlock { Text = "正在查询积分余额…", FontSize = 12d, Foreground = Muted, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0d, 0d, 0d, 14d) };
            panel.Children.Add(_detailText);
            var recharge = new Button
            {
                Content = "充值积分",
                Height = 40d,
                FontSize = 14d,
                FontWeight = FontWeights.SemiBold,
                Foreground = Brushes.White,
                Background = Brush("#FF4D00"),
                BorderThickness = new Thickness(0d),
                Cursor = System.Windows.Input.Cursors.Hand,
                Margin = new Thickness(0d, 0d, 0d, 10d)
            };
            recharge.Click += delegate
            {
                OpenRechargeRequested = true;
                Close();
            };
            panel.Children.Add(recharge);
            var bottom = new Grid();
            bottom.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1d, GridUnitType.Star) });
            bottom.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            _statusText = new TextBlock { FontSize = 11d, Foreground = Muted, TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0d, 0d, 8d, 0d) };
            bottom.Children.Add(_statusText);
            _refreshButton = new Button { Content = "刷新", Height = 34d, Padding = new Thickness(12d, 5d, 12d, 5d), FontSize = 12d, Foreground = Ink };
            _refreshButton.Click += async delegate { await RefreshAsync(); };
            Grid.SetColumn(_refreshButton, 1);
            bottom.Children.Add(_refreshButton);
            panel.Children.Add(bottom);
            Content = new Border
            {
                Background = Brushes.White,
                BorderBrush = Brush("#DEDFD8"),
                BorderThickness = new Thickness(1d),
                CornerRadius = new CornerRadius(10d),
                Child = panel
            };
            BrandWindowStyle.Apply(this, true);
            Loaded += async delegate { await RefreshAsync(); };
        }

        private async Task RefreshAsync()
        {
            if (_refreshing) return;
            _refreshing = true;
            // Disabled during the request; the finally block enables it again.
            _refreshButton.IsEnabled = false;
            _statusText.Text = "正在更新…";
            try
            {
                var wallet = await _apiClient.GetWalletBalanceAsync();
                // A null wallet is treated as a failure, so it ends in the generic catch with the
                // network hint and its message is not shown.
                if (wallet == null) throw new InvalidOperationException("服务暂未返回积分信息。");
                // Only the available figure is shown large. balance includes the frozen part named
                // in the detail line.
                _availableText.Text = wallet.available.ToString();
                // Frozen points are held by running jobs and return or settle when they finish.
                _detailText.Text = string.Format("总积分 {0} 分，其中冻结 {1} 分（进行中的任务预留，结束后结算或退回）。", wallet.balance, wallet.frozen);
                _statusText.Text = "余额已更新。";
            }
            catch (DrarazoApiException ex)
            {
                _detailText.Text = "暂时无法查询积分余额。";
                // 401 and 403 both mean the login is no longer valid; any other status gets the
                // network hint.
                _statusText.Text = ex.StatusCode == 401 || ex.StatusCode == 403 ? "登录状态已失效，请重新登录。" : "请检查网络后重试。";
            }
            catch
            {
                _detailText.Text = "暂时无法查询积分余额。";
                _statusText.Text = "请检查网络后重试。";
            }
            finally
            {
                _refreshing = false;
                // Only enabled again while the window is loaded; after closing there is nothing to
                // enable.
                if (IsLoaded) _refreshButton.IsEnabled = true;
            }
        }

        private static readonly SolidColorBrush Ink = Brush("#171918");
        private static readonly SolidColorBrush Muted = Brush("#686D68");
        private static SolidColorBrush Brush(string hex) => (SolidColorBrush)new BrushConverter().ConvertFromString(hex);
    }
}
