/*
 * Builds a fixed-width window entirely in code that shows the user's referral code, referral link,
 * point totals and up to five successful invitees, all fetched through the API client.
 * RefreshAsync fills the text boxes, summary line and invitee list; it runs once when the window
 * loads and again on each press of the refresh button. The `_refreshing` flag drops any call that
 * arrives while another is still awaiting the server. The two copy buttons read whatever
 * RefreshAsync last wrote into the boxes, so before the first successful refresh they report that
 * nothing is available.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Drarazo.Core.Network;
namespace Drarazo.GstarCAD.Legacy
{
    internal sealed class ReferralWpfWindow : Window
    {
        /// <summary>
        /// Used only by RefreshAsync; the constructor rejects null, so it is never null afterwards.
        /// </summary>
        private readonly DrarazoApiClient _apiClient;
        private readonly TextBox _codeBox;
        private readonly TextBox _linkBox;
        private readonly TextBlock _summaryText;
        private readonly TextBlock _statusText;
        private readonly StackPanel _referrals;
        private readonly Button _refreshButton;
        /// <summary>
        /// Re-entrancy guard shared by the Loaded handler and the refresh button. It is set at the
        /// start of RefreshAsync and cleared in its finally block, so a second call made during the
        /// await returns immediately instead of racing the first.
        /// </summary>
        private bool _refreshing;

        public ReferralWpfWindow(DrarazoApiClient apiClient)
        {
            if (apiClient == null) throw new ArgumentNullException("apiClient");
            _apiClient = apiClient;
            Title = "邀请好友";
            Width = 500d;
            // Only the height follows the content, so the window grows as invitee rows and the
            // overflow note are added, while the width stays at 500.
            SizeToContent = SizeToContent.Height;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            ResizeMode = ResizeMode.NoResize;
            Background = Brush("#F5F5F2");
            FontFamily = new FontFamily("Microsoft YaHei");
            var panel = new StackPanel { Margin = new Thickness(20d, 16d, 20d, 18d) };
            _summaryText = new TextBlock
            {
                Text = "正在查询邀请信息…",
                FontSize = 15d,
                FontWeight = FontWeights.SemiBold,
                Foreground = Ink,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0d, 0d, 0d, 12d)
            };
            panel.Children.Add(_summaryText);
            panel.Children.Add(Label("我的邀请码"));
            var codeRow = new Grid { Margin = new Thickness(0d, 0d, 0d, 10d) };
            codeRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1d, GridUnitType.Star) });
            codeRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            // Read-only but focusable, so the user can still select the text and copy it by hand
            // when clipboard access fails.
            _codeBox = ReadOnlyInput(14d);
            _codeBox.FontWeight = FontWeights.SemiBold;
            _codeBox.Margin = new Thickness(6d, 0d, 6d, 0d);
            var codeFrame = InputFrame(_codeBox);
            codeFrame.Margin = new Thickness(0d, 0d, 8d, 0d);
            Grid.SetColumn(codeFrame, 0);
            codeRow.Children.Add(codeFrame);
            var copyCode = Button("复制邀请码");
            // Reads the box at click time rather than capturing a value, so it always copies the
            // latest refreshed code.
            copyCode.Click += delegate { CopyText(_codeBox.Text, "邀请码"); };
            Grid.SetColumn(copyCode, 1);
            codeRow.Children.Add(copyCode);
            panel.Children.Add(codeRow);
            panel.Children.Add(Label("邀请链接"));
            var linkRow = new Grid { Margin = new Thickness(0d, 0d, 0d, 10d) };
            linkRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1d, GridUnitType.Star) });
            linkRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            _linkBox = ReadOnlyInput(12d);
            _linkBox.Margin = new Thickness(6d, 0d, 6d, 0d);
            var linkFrame = InputFrame(_linkBox);
            linkFrame.Margin = new Thickness(0d, 0d, 8d, 0d);
            Grid.SetColumn(linkFrame, 0);
            linkRow.Children.Add(linkFrame);
            var copyLink = Button("复制链接");
            copyLink.Click += delegate { CopyText(_linkBox.Text, "邀请链接"); };
            Grid.SetColumn(copyLink, 1);
            linkRow.Children.Add(copyLink);
            panel.Children.Add(linkRow);
            panel.Children.Add(new TextBlock
            {
                Text = "把链接或邀请码发给朋友。朋友首次注册时填写邀请码；成功邀请 1 人，你得 20 分，最多邀请 10 人。新用户注册赠送 50 分。",
                FontSize = 11d,
                Foreground = Muted,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0d, 0d, 0d, 12d)
            });
            panel.Children.Add(Label("成功邀请记录"));
            _referrals = new StackPanel { Margin = new Thickness(0d, 0d, 0d, 8d) };
            panel.Children.Add(_referrals);
            var bottom = new Grid { Margin = new Thickness(0d, 2d, 0d, 0d) };
            bottom.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1d, GridUnitType.Star) });
            bottom.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            _statusText = new TextBlock
            {
                Text = "",
                FontSize = 11d,
                Foreground = Muted,
                TextWrapping = TextWrapping.Wrap,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0d, 0d, 8d, 0d)
            };
            Grid.SetColumn(_statusText, 0);
            bottom.Children.Add(_statusText);
            _refreshButton = Button("刷新");
            // RefreshAsync catches every exception inside its try block, so this async void
            // handler does not surface failures from the API call.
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
            // Loading waits until the window is shown, so until the first response arrives the
            // placeholder summary and empty boxes are visible.
            Loaded += async delegate { await RefreshAsync(); };
        }

        private async Task RefreshAsync()
        {
            if (_refreshing) return;
            _refreshing = true;
            _refreshButton.IsEnabled = false;
            _statusText.Text = "正在更新…";
            try
            {
                // Without ConfigureAwait(false) the continuation resumes on the WPF UI thread,
                // which is what allows the following lines to update controls directly.
                var summary = await _apiClient.GetReferralSummaryAsync();
                // A null summary is turned into an exception so that it lands in the general catch
                // and shows the same retry message as a network failure.
                if (summary == null) throw new InvalidOperationException("服务暂未返回邀请信息。");
                // Null fields become empty strings, which CopyText treats as unavailable.
                _codeBox.Text = summary.referral_code ?? string.Empty;
                _linkBox.Text = summary.referral_url ?? string.Empty;
                _linkBox.ToolTip = _linkBox.Text;
                _summaryText.Text = string.Format("当前积分：{0} 分     已成功邀请：{1} / {2} 人",
                    summary.current_points, summary.invited_count, summary.max_invites);
                // Old rows are cleared first so that repeated refreshes replace the list instead
                // of appending duplicates.
                _referrals.Children.Clear();
                var referrals = summary.referrals ?? new System.Collections.Generic.List<ReferralInviteeData>();
                if (referrals.Count == 0)
                {
                    _referrals.Children.Add(new TextBlock { Text = "还没有成功邀请记录。", FontSize = 12d, Foreground = Muted, Margin = new Thickness(0d, 2d, 0d, 4d) });
                }
                else
                {
                    // Shows the first five entries in the order the server returned them.
                    foreach (var invitee in referrals.Take(5))
                    {
                        // Turns an ISO-style timestamp such as yyyy-MM-ddTHH:mm:ssZ into
                        // yyyy-MM-dd HH:mm. The T becomes a space, the trailing Z is trimmed, and
                        // the text is cut to 16 characters, which drops the seconds. Shorter or
                        // missing values pass through unchanged or become empty.
                        var invitedAt = (invitee.invited_at ?? string.Empty).Replace('T', ' ').TrimEnd('Z');
                        if (invitedAt.Length > 16) invitedAt = invitedAt.Substring(0, 16);
                        _referrals.Children.Add(new TextBlock
                        {
                            Text = string.Format("{0}  ·  {1}  ·  +{2} 分", invitee.masked_phone, invitedAt, invitee.points_awarded),
                            FontSize = 11d,
                            Foreground = Ink,
                            TextTrimming = TextTrimming.CharacterEllipsis,
                            Margin = new Thickness(0d, 2d, 0d, 3d)
                        });
                    }
                    // The overflow note appears only when at least one entry was left out by
                    // Take(5).
                    if (referrals.Count > 5)
                        _referrals.Children.Add(new TextBlock { Text = "仅显示最近 5 条。", FontSize = 10d, Foreground = Muted, Margin = new Thickness(0d, 1d, 0d, 0d) });
                }
                _statusText.Text = "邀请信息已更新；邀请成功后积分自动到账。";
            }
            catch (DrarazoApiException ex)
            {
                _summaryText.Text = "暂时无法查询邀请信息。";
                // HTTP 401 and 403 are reported as an expired login; every other status code gets
                // the generic network message.
                _statusText.Text = ex.StatusCode == 401 || ex.StatusCode == 403 ? "登录状态已失效，请重新登录。" : "请检查网络后重试。";
            }
            catch
            {
                _summaryText.Text = "暂时无法查询邀请信息。";
                _statusText.Text = "请检查网络后重试。";
            }
            finally
            {
                // The flag is reset even after a failure, so the next refresh can run. The button
                // is re-enabled only if the window is still loaded, which covers the case where it
                // closed during the await.
                _refreshing = false;
                if (IsLoaded) _refreshButton.IsEnabled = true;
            }
        }

        private void CopyText(string value, string label)
        {
            // Empty or whitespace-only text means no successful refresh has filled the box yet, or
            // the server returned no value.
            if (string.IsNullOrWhiteSpace(value))
            {
                _statusText.Text = label + "暂不可用，请点“刷新”重试。";
                return;
            }
            try
            {
                // Clipboard.SetText can throw when another process holds the clipboard; the catch
                // then points the user to manual selection instead.
                Clipboard.SetText(value);
                _statusText.Text = label + "已复制，可以发给朋友。";
            }
            catch
            {
                _statusText.Text = "复制失败，请选中内容后手动复制。";
            }
        }

        /// <summary>
        /// Static brushes shared by every instance and created once from their hex values.
        /// </summary>
        private static readonly SolidColorBrush Ink = Brush("#171918");
        private static readonly SolidColorBrush Muted = Brush("#686D68");
        private static TextBox ReadOnlyInput(double fontSize)
        {
            return new TextBox
            {
                Padding = new Thickness(10d, 0d, 10d, 0d),
                FontSize = fontSize,
                IsReadOnly = true,
                Background = Brushes.Transparent,
                Foreground = Ink,
                BorderThickness = new Thickness(0d),
                VerticalContentAlignment = VerticalAlignment.Center,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
                TextWrapping = TextWrapping.NoWrap,
                Focusable = true
            };
        }
        /// <summary>
        /// Wraps an input in a rounded border 42 units high. The focus handlers capture `frame` and
        /// switch its border to the accent colour while the input has keyboard focus, then back to
        /// the neutral colour.
        /// </summary>
        private static Border InputFrame(TextBox input)
        {
            var frame = new Border
            {
                Height = 42d,
                Background = Brush("#F7F8F5"),
                BorderBrush = Brush("#D8D6CF"),
                BorderThickness = new Thickness(1d),
                CornerRadius = new CornerRadius(8d),
                Child = input
            };
            input.GotKeyboardFocus += delegate { frame.BorderBrush = Brush("#FF4D00"); };
            input.LostKeyboardFocus += delegate { frame.BorderBrush = Brush("#D8D6CF"); };
            return frame;
        }
        private static TextBlock Label(string value) => new TextBlock { Text = value, FontSize = 12d, FontWeight = FontWeights.SemiBold, Foreground = Ink, Margin = new Thickness(0d, 0d, 0d, 4d) };
        private static Button Button(string value) => new Button
        {
            Content = value,
            Height = 38d,
            Padding = new Thickness(12d, 5d, 12d, 5d),
            FontSize = 12d,
            Foreground = Ink,
            Background = Brush("#F5F5F2"),
            BorderBrush = Brush("#D8D6CF"),
            BorderThickness = new Thickness(1d),
            Cursor = System.Windows.Input.Cursors.Hand
        };
        /// <summary>
        /// BrushConverter parses a "#RRGGBB" string into a solid colour brush, so the cast holds
        /// for the hex values used in this class.
        /// </summary>
        private static SolidColorBrush Brush(string hex) => (SolidColorBrush)new BrushConverter().ConvertFromString(hex);
    }
}
