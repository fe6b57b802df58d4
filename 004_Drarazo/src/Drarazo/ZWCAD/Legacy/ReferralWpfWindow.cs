/*
 * Shows the signed-in user's referral code, invite link, points summary and up to five successful
 * referral rows, all filled from one API summary request. The constructor builds the whole layout
 * in code. Both the Loaded event and the refresh button call RefreshAsync, and the _refreshing
 * flag keeps those calls from overlapping. The copy buttons read whatever the read-only boxes hold
 * at click time, so until a refresh succeeds they report the value as unavailable.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Drarazo.Core.Network;

namespace Drarazo.ZWCAD.Legacy
{
    internal sealed class ReferralWpfWindow : Window
    {
        /// <summary>
        /// Shared brushes for the main text and the secondary hint text, reused by the static
        /// element factories below.
        /// </summary>
        private static readonly SolidColorBrush Ink = Brush("#171918");
        private static readonly SolidColorBrush Muted = Brush("#686D68");
        private readonly DrarazoApiClient _apiClient;
        private readonly TextBox _codeBox;
        private readonly TextBox _linkBox;
        private readonly TextBlock _summaryText;
        private readonly TextBlock _statusText;
        private readonly StackPanel _referrals;
        private readonly Button _refreshButton;
        /// <summary>
        /// True while a fetch is in flight. RefreshAsync returns at once while it is set, so a
        /// click during the load-time fetch does not start a second request.
        /// </summary>
        private bool _refreshing;

        /// <summary>
        /// Builds the layout top to bottom: summary line, code row, link row, help text, referral
        /// list, and a footer with the status text and refresh button. A null client throws before
        /// any UI is created.
        /// </summary>
        public ReferralWpfWindow(DrarazoApiClient apiClient)
        {
            if (apiClient == null) throw new ArgumentNullException("apiClient");
            _apiClient = apiClient;
            Title = "邀请好友"; Width = 500; SizeToContent = SizeToContent.Height;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            ResizeMode = ResizeMode.NoResize; Background = Brush("#F5F5F2");
            FontFamily = new FontFamily("Microsoft YaHei");
            StackPanel root = new StackPanel { Margin = new Thickness(20, 16, 20, 18) };
            _summaryText = new TextBlock { Text = "正在查询邀请信息…", FontSize = 15, FontWeight = FontWeights.SemiBold, Foreground = Ink, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0,0,0,12) };
            root.Children.Add(_summaryText);
            root.Children.Add(Label("我的邀请码"));
            Grid codeRow = new Grid { Margin = new Thickness(0,0,0,10) };
            // The star column takes the remaining width for the framed box, and the auto column
            // fits the copy button.
            codeRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            codeRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            _codeBox = ReadOnlyInput(14); _codeBox.FontWeight = FontWeights.SemiBold;
            _codeBox.Margin = new Thickness(6,0,6,0);
            Border codeFrame = InputFrame(_codeBox); codeFrame.Margin = new Thickness(0,0,8,0);
            Grid.SetColumn(codeFrame, 0); codeRow.Children.Add(codeFrame);
            Button codeCopy = Button("复制邀请码");
            // The lambda reads _codeBox.Text when clicked, so it copies the value from the latest
            // refresh rather than the empty text present at construction.
            codeCopy.Click += (s,e) => CopyText(_codeBox.Text, "邀请码");
            Grid.SetColumn(codeCopy, 1); codeRow.Children.Add(codeCopy);
            root.Children.Add(codeRow);
            root.Children.Add(Label("邀请链接"));
            Grid linkRow = new Grid { Margin = new Thickness(0,0,0,10) };
            linkRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            linkRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            _linkBox = ReadOnlyInput(12); _linkBox.Margin = new Thickness(6,0,6,0);
            Border linkFrame = InputFrame(_linkBox); linkFrame.Margin = new Thickness(0,0,8,0);
            Grid.SetColumn(linkFrame,0); linkRow.Children.Add(linkFrame);
            Button linkCopy = Button("复制链接");
            linkCopy.Click += (s,e) => CopyText(_linkBox.Text, "邀请链接");
            Grid.SetColumn(linkCopy,1); linkRow.Children.Add(linkCopy);
            root.Children.Add(linkRow);
            root.Children.Add(new TextBlock { Text = "把链接或邀请码发给朋友。朋友首次注册时填写邀请码；成功邀请 1 人，你得 20 分，最多邀请 10 人。新用户注册赠送 50 分。", FontSize = 11, Foreground = Muted, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0,0,0,12) });
            root.Children.Add(Label("成功邀请记录"));
            _referrals = new StackPanel { Margin = new Thickness(0,0,0,8) }; root.Children.Add(_referrals);
            Grid footer = new Grid { Margin = new Thickness(0,2,0,0) };
            footer.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            footer.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            _statusText = new TextBlock { Text = "", FontSize = 11, Foreground = Muted, TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0,0,8,0) };
            Grid.SetColumn(_statusText,0); footer.Children.Add(_statusText);
            _refreshButton = Button("刷新");
            // Exceptions from the request are caught inside RefreshAsync, so this async void
            // handler does not rethrow them.
            _refreshButton.Click += async (s,e)=>await RefreshAsync();
            Grid.SetColumn(_refreshButton,1); footer.Children.Add(_refreshButton);
            root.Children.Add(footer);
            Content = new Border { Background = Brushes.White, BorderBrush = Brush("#DEDFD8"), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(10), Child = root };
            BrandWindowStyle.Apply(this, true);
            // The first fetch starts only once the window is loaded, after the layout and styling
            // above are in place.
            Loaded += async (s,e)=>await RefreshAsync();
        }
        /// <summary>
        /// On success it replaces the code, link, summary and rows. On failure only the summary and
        /// status change, so code and link text from an earlier success stay copyable. A 401 or 403
        /// DrarazoApiException asks the user to log in again. Any other failure, including a null
        /// response turned into InvalidOperationException, shows the network message. The finally
        /// block always clears _refreshing, but it re-enables the button only while the window is
        /// still loaded.
        /// </summary>
        private async System.Threading.Tasks.Task RefreshAsync()
        {
            if (_refreshing) return; _refreshing = true; _refreshButton.IsEnabled = false; _statusText.Text = "正在更新…";
            try {
                ReferralSummaryData data = await _apiClient.GetReferralSummaryAsync();
                if (data == null) throw new InvalidOperationException("服务暂未返回邀请信息。");
                // Null code or URL becomes an empty string, which CopyText then treats as
                // unavailable.
                _codeBox.Text = data.referral_code ?? ""; _linkBox.Text = data.referral_url ?? ""; _linkBox.ToolTip = _linkBox.Text;
                _summaryText.Text = string.Format("当前积分：{0} 分     已成功邀请：{1} / {2} 人", data.current_points, data.invited_count, data.max_invites);
                _referrals.Children.Clear();
                // A null referral list is treated as empty and shows the no-records line.
                List<ReferralInviteeData> attempts = data.referrals ?? new List<ReferralInviteeData>();
                if (attempts.Count == 0) _referrals.Children.Add(new TextBlock { Text = "还没有成功邀请记录。", FontSize = 12, Foreground = Muted, Margin = new Thickness(0,2,0,4) });
                else {
                    // Takes the first five rows in server order. A sixth or later row is not shown
                    // and adds the trailing note instead.
                    foreach (ReferralInviteeData row in attempts.Take(5)) {
                        // The timestamp becomes readable text. An input shaped like
                        // yyyy-MM-ddTHH:mm:ssZ loses its T and trailing Z, and is then cut to 16
                        // characters, giving yyyy-MM-dd HH:mm.
                        string when = (row.invited_at ?? "").Replace('T',' ').TrimEnd('Z'); if (when.Length > 16) when = when.Substring(0,16);
                        _referrals.Children.Add(new TextBlock { Text = string.Format("{0}  ·  {1}  ·  +{2} 分", row.masked_phone, when, row.points_awarded), FontSize = 11, Foreground = Ink, TextTrimming = TextTrimming.CharacterEllipsis, Margin = new Thickness(0,2,0,3) });
                    }
                    if (attempts.Count > 5) _referrals.Children.Add(new TextBlock { Text = "仅显示最近 5 条。", FontSize = 10, Foreground = Muted, Margin = new Thickness(0,1,0,0) });
                }
                _statusText.Text = "邀请信息已更新；邀请成功后积分自动到账。";
            } catch (DrarazoApiException ex) { _summaryText.Text = "暂时无法查询邀请信息。"; _statusText.Text = ex.StatusCode == 401 || ex.StatusCode == 403 ? "登录状态已失效，请重新登录。" : "请检查网络后重试。"; } catch { _summaryText.Text = "暂时无法查询邀请信息。"; _statusText.Text = "请检查网络后重试。"; } finally { _refreshing = false; if (IsLoaded) _refreshButton.IsEnabled = true; }
        }
        /// <summary>
        /// Blank or whitespace-only values are never placed on the clipboard; the status asks for a
        /// refresh instead. A clipboard exception is caught and turned into a manual-copy hint.
        /// </summary>
        private void CopyText(string value,string label){
            if(string.IsNullOrWhiteSpace(value)){_statusText.Text=label+"暂不可用，请点“刷新”重试。";return;}
            try{Clipboard.SetText(value);_statusText.Text=label+"已复制，可以发给朋友。";}catch{_statusText.Text="复制失败，请选中内容后手动复制。";}
        }
        /// <summary>
        /// The box is read-only but stays focusable, so text can still be selected by hand when
        /// clipboard copying fails.
        /// </summary>
        private static TextBox ReadOnlyInput(double fontSize) { return new TextBox { Padding=new Thickness(10,0,10,0), FontSize=fontSize, IsReadOnly=true, Background=Brushes.Transparent, Foreground=Ink, BorderThickness=new Thickness(0), VerticalContentAlignment=VerticalAlignment.Center, HorizontalScrollBarVisibility=ScrollBarVisibility.Auto, TextWrapping=TextWrapping.NoWrap, Focusable=true }; }
        /// <summary>
        /// The frame's border changes colour while its box has keyboard focus and returns to the
        /// neutral colour when focus leaves.
        /// </summary>
        private static Border InputFrame(TextBox input) { Border frame=new Border { Height=42, Background=Brush("#F7F8F5"), BorderBrush=Brush("#D8D6CF"), BorderThickness=new Thickness(1), CornerRadius=new CornerRadius(8), Child=input }; input.GotKeyboardFocus += (s,e)=>frame.BorderBrush=Brush("#FF4D00"); input.LostKeyboardFocus += (s,e)=>frame.BorderBrush=Brush("#D8D6CF"); return frame; }
        private static TextBlock Label(string value){return new TextBlock{Text=value,FontSize=12,FontWeight=FontWeights.SemiBold,Foreground=Ink,Margin=new Thickness(0,0,0,4)};}
        private static Button Button(string value){return new Button{Content=value,Height=38,Padding=new Thickness(12,5,12,5),FontSize=12,Foreground=Ink,Background=Brush("#F5F5F2"),BorderBrush=Brush("#D8D6CF"),BorderThickness=new Thickness(1),Cursor=Cursors.Hand};}
        /// <summary>
        /// Parses the hex colour on every call and returns a new brush each time.
        /// </summary>
        private static SolidColorBrush Brush(string hex){return (SolidColorBrush)new BrushConverter().ConvertFromString(hex);}
    }
}
