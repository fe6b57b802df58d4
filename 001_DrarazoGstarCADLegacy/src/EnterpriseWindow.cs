/*
 * Builds and runs a WPF settings window for enterprise licensing and translation-API
 * configuration, driven by an EnterpriseSettings snapshot loaded at startup. Controls are bound to
 * local lambdas: read() turns the current control values into a fresh EnterpriseSettings object,
 * and the button handlers validate, check, import, export or test that object through the supplied
 * DrarazoApiClient. The captured settings variable holds the last saved or imported authorization
 * state, and read() carries that state forward. Nothing reaches disk until Save succeeds.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Drarazo.Core.Network;

namespace Drarazo.GstarCAD.Legacy {
    public class EnterpriseWindow : Window {
        public EnterpriseWindow(DrarazoApiClient client) {
            var settings = EnterpriseSettings.Load();
            Title = "墨鼠企业版 · 设备授权与 API";
            Width = 640; Height = 920; MinWidth = 480; MinHeight = 480;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            FontFamily = new FontFamily("Microsoft YaHei UI");
            FontSize = 14;
            var panel = new StackPanel { Margin = new Thickness(24) }; Content = new ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
            panel.Children.Add(new TextBlock { Text = "企业版 · 绑定本机的一年授权", FontSize = 22, Margin = new Thickness(0,0,0,10) });
            panel.Children.Add(new TextBlock { Text = "席位由企业管理员分配，退出 CAD 不释放。联网激活后可离线使用30天，最长不超过年度到期日。", TextWrapping = TextWrapping.Wrap });
            var enabled = new CheckBox { Content = "启用企业版", IsChecked = settings.Enabled, Margin = new Thickness(0,12,0,4) };
            var localOnly = new CheckBox { Content = "仅使用本地/共享术语库（不调用模型，无需 API Key）", IsChecked = settings.LocalOnly, Margin = new Thickness(0,4,0,4) };
            panel.Children.Add(enabled); panel.Children.Add(localOnly);
            // The machine code comes from the client and is read-only, so users can copy it but
            // not change it.
            var machine = Field(panel, "本机机器码（可复制给管理员签发授权文件）", client.MachineCode); machine.IsReadOnly = true;
            var license = Secret(panel, "企业授权码（已导入独立离线文件时可留空）", settings.LicenseKey);
            panel.Children.Add(new TextBlock { Text = "翻译平台", Margin = new Thickness(0,10,0,5) });
            var provider = new ComboBox { MinHeight = 36, IsEditable = false };
            foreach (var item in new[] { "DeepSeek", "豆包（北京）", "通义千问（中国内地）", "百度千帆", "自行配置" }) {
                provider.Items.Add(item);
            }
            panel.Children.Add(provider);
            var api = Secret(panel, "API 密钥（仅保存到本机）", settings.ApiKey);
            var advanced = new Expander { Header = "接口和模型（自动预填，可按企业账号修改）", IsExpanded = false, Margin = new Thickness(0, 10, 0, 0) };
            var advancedPanel = new StackPanel(); advanced.Content = advancedPanel; panel.Children.Add(advanced);
            var endpoint = Field(advancedPanel, "API 完整接口地址", settings.Endpoint);
            var model = Field(advancedPanel, "模型名称 / 接入点编号", settings.Model);
            var hint = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0,6,0,0) }; advancedPanel.Children.Add(hint);
            Action applyProvider = () => {
                var selected = provider.SelectedIndex;
                // Every provider switch clears the API key field, so a key typed for one provider
                // is never kept for another.
                api.Password = string.Empty;
                // These preset arrays line up with the first four combo entries. The fifth entry,
                // index 4, has no preset, so choosing it leaves the endpoint and model text as
                // they are.
                var endpoints = new[] { "https://api.deepseek.com/chat/completions", "https://ark.cn-beijing.volces.com/api/v3/chat/completions", "https://dashscope.aliyuncs.com/compatible-mode/v1/chat/completions", "https://qianfan.baidubce.com/v2/chat/completions" };
                var models = new[] { "deepseek-flash", "doubao-seed-2-0-mini-260428", "qwen-plus", "ernie-4.5-turbo-128k" };
                if (selected >= 0 && selected < 4) { endpoint.Text = endpoints[selected]; model.Text = models[selected]; }
                // The advanced panel opens automatically for index 4 and index 1, whose model ID
                // may have to be edited by hand.
                advanced.IsExpanded = selected == 4 || selected == 1;
                hint.Text = selected == 1 ? "豆包模型须在企业账号开通；如使用专属接入点，请改成对应 Model ID 或接入点编号。" : "预设为平台标准按量接口；不同地域、套餐和专属接入点请按企业控制台修改。";
            };
            var selectedIndex = Array.IndexOf(new[] { "DeepSeek", "豆包（北京）", "通义千问（中国内地）", "百度千帆", "自行配置" }, settings.Provider);
            // An unknown or empty saved provider falls back to index 4. This is set before the
            // SelectionChanged handler is attached, so loading does not overwrite the saved
            // endpoint, model or key.
            provider.SelectedIndex = selectedIndex >= 0 ? selectedIndex : 4;
            provider.SelectionChanged += (s, e) => applyProvider();
            // If the index was already 0, assigning 0 raises no SelectionChanged, so the explicit
            // applyProvider call is what makes sure the presets are filled in.
            if (string.IsNullOrWhiteSpace(settings.Endpoint)) { provider.SelectedIndex = 0; applyProvider(); }
            else { advanced.IsExpanded = provider.SelectedIndex == 4; }
            var glossary = Field(panel, "共享术语库文件路径（可选，成员只读）", settings.SharedGlossaryPath);
            var status = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 10, 0, 10) };
            panel.Children.Add(status);
            var buttons = new WrapPanel(); panel.Children.Add(buttons);
            var save = new Button { Content = "验证授权并保存", Background = new SolidColorBrush(BrandWindowStyle.ColorBrand), Foreground = Brushes.White, Margin = new Thickness(0, 0, 8, 8) };
            var import = new Button { Content = "导入授权文件", Margin = new Thickness(0,0,8,8) };
            var export = new Button { Content = "导出本机授权", Margin = new Thickness(0,0,8,8) };
            var test = new Button { Content = "测试 API（少量调用）", Margin = new Thickness(0,0,8,8) };
            var close = new Button { Content = "关闭", Margin = new Thickness(0,0,0,8) };
            buttons.Children.Add(save); buttons.Children.Add(import); buttons.Children.Add(export); buttons.Children.Add(test); buttons.Children.Add(close);
            close.Click += (s,e) => Close();
            // The three authorization fields are copied from the captured settings rather than
            // from any control, so they reflect the latest import, test or save.
            Func<EnterpriseSettings> read = () => new EnterpriseSettings {
                Enabled = enabled.IsChecked == true, LocalOnly = localOnly.IsChecked == true, Provider = Convert.ToString(provider.SelectedItem), LicenseKey = license.Password.Trim(),
                Endpoint = endpoint.Text.Trim(), ApiKey = api.Password.Trim(), Model = model.Text.Trim(), SharedGlossaryPath = glossary.Text.Trim(),
                SignedAuthorization = settings.SignedAuthorization, AuthorizationServer = settings.AuthorizationServer, LastObservedUtc = settings.LastObservedUtc
            };
            // This toggles every button, including Close, while an async action runs.
            Action<bool> busy = value => { foreach (UIElement child in buttons.Children) child.IsEnabled = !value; };
            // Local-only mode disables everything that would call a remote model. Because
            // busy(false) re-enables all buttons, each async handler calls updateMode afterwards
            // to turn Test back off when needed.
            Action updateMode = () => { var remote = localOnly.IsChecked != true; advanced.IsEnabled = remote; api.IsEnabled = remote; provider.IsEnabled = remote; test.IsEnabled = remote; };
            localOnly.Checked += (s,e) => updateMode(); localOnly.Unchecked += (s,e) => updateMode(); updateMode();
            save.Click += async (s,e) => {
                busy(true);
                try {
                    // Validate runs before any network call, so invalid input never reaches the
                    // server.
                    var value = read(); value.Validate();
                    // The server check runs only when enterprise mode is enabled. The lease
                    // decides which message appears: offline leases get a generic message, online
                    // leases show the name, expiry and bound/total seats.
                    if (value.Enabled) { var lease = await client.CheckEnterpriseAsync(value, false); status.Text = lease.offline ? "本机签名授权验证通过。离线使用仅在文件有效期内可用。" : $"{lease.name} · 年度到期 {lease.expires_at} · 已绑定 {lease.bound_seats}/{lease.seats} 台。API 请单独测试。"; }
                    else status.Text = "已关闭企业模式。本机绑定仍保留，释放须由企业管理员操作。";
                    // This is only reached when validation and the check both succeed. Any
                    // exception skips saving and leaves settings unchanged.
                    value.Save(); settings = value;
                } catch (Exception ex) { status.Text = "未保存：" + ex.Message; }
                finally { busy(false); updateMode(); }
            };
            import.Click += (s,e) => { try { var dialog = new Microsoft.Win32.OpenFileDialog { Filter = "墨鼠授权文件|*.license|所有文件|*.*" }; if (dialog.ShowDialog(this) != true) return; var pending = read(); client.ImportEnterpriseFile(pending, dialog.FileName); settings.SignedAuthorization = pending.SignedAuthorization; settings.AuthorizationServer = pending.AuthorizationServer; if (pending.SignedAuthorization != null && EnterpriseOffline.Verify(pending.SignedAuthorization, client.MachineCode, client.CadVersion, 0L).mode == "offline") localOnly.IsChecked = true; status.Text = "本机授权文件校验通过，请勾选启用并保存。"; } catch (Exception ex) { status.Text = "导入失败：" + ex.Message; } };
            // Export needs an existing signed authorization and writes it as JSON via
            // JavaScriptSerializer. Cancelling the dialog returns without touching the status
            // text.
            export.Click += (s,e) => { try { if (settings.SignedAuthorization == null) throw new InvalidOperationException("请先激活或导入授权。"); var dialog = new Microsoft.Win32.SaveFileDialog { Filter = "墨鼠授权文件|*.license", FileName = $"Drarazo-{Environment.MachineName}.license" }; if (dialog.ShowDialog(this) != true) return; File.WriteAllText(dialog.FileName, new JavaScriptSerializer().Serialize(settings.SignedAuthorization)); status.Text = "已导出绑定本机的签名授权。文件中的离线截止时间不会因导出而延长。"; } catch (Exception ex) { status.Text = ex.Message; } };
            test.Click += async (s,e) => {
                busy(true);
                try {
                    // Enabled is forced to true here so Validate and the temporary client treat
                    // the draft as an enterprise configuration even when the checkbox is off.
                    var value = read(); value.Enabled = true; value.Validate();
                    // A separate client is used so the unsaved draft is never attached to the main
                    // client.
                    var tester = new DrarazoApiClient(client.BaseUrl) { EnterpriseConfiguration = value, CadVersion = client.CadVersion };
                    // The test makes a real round trip with one tiny item: get a quote, create a
                    // job from it, then cancel the job.
                    var quote = await tester.GetQuoteAsync(new QuoteRequestPayload { source_lang = "en", target_lang = "zh-cn", domain = "general", items = new List<ApiItemPayload> { new ApiItemPayload { item_id = "api-test", text = "engineering beam" } } });
                    var result = await tester.CreateJobAsync(new CreateJobRequestPayload { quote_id = quote.quote_id, terms_accepted = true });
                    await tester.CancelJobAsync(result.id, "API连接测试完成");
                    // This assumes the created job returns at least one item. If it returns none,
                    // the indexer throws and the catch reports the test as failed.
                    status.Text = "API 测试成功，示例译文：" + result.items[0].translated_text + "。本次可能产生少量供应商费用；配置仍需保存。";
                    // Authorization data returned during the test is kept in memory, so a later
                    // Save or Export uses it.
                    settings.SignedAuthorization = value.SignedAuthorization; settings.AuthorizationServer = value.AuthorizationServer;
                } catch (Exception ex) { status.Text = "API 测试失败：" + ex.Message; }
                finally { busy(false); updateMode(); }
            };
            BrandWindowStyle.Apply(this, true, true);
            // MaxHeight is the work-area height minus 24, but never below 480. For example, a work
            // area of 864 gives a MaxHeight of 840, so the initial 920 height is clamped to 840. A
            // work area of 400 still gives 480.
            MaxHeight = Math.Max(480, SystemParameters.WorkArea.Height - 24);
            Height = Math.Min(Height, MaxHeight);
        }

        /// <summary>
        /// Each field adds a label and then its box to the given panel and returns the box. A null
        /// value is shown as an empty string.
        /// </summary>
        private static TextBox Field(Panel panel, string label, string value) { panel.Children.Add(new TextBlock { Text = label, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0,10,0,5) }); var box = new TextBox { Text = value ?? "", Padding = new Thickness(10,7,10,7), MinHeight = 36 }; panel.Children.Add(box); return box; }
        /// <summary>
        /// Same layout as Field, but it uses a PasswordBox so the license key and API key are
        /// masked.
        /// </summary>
        private static PasswordBox Secret(Panel panel, string label, string value) { panel.Children.Add(new TextBlock { Text = label, Margin = new Thickness(0,10,0,5) }); var box = new PasswordBox { Password = value ?? "", Padding = new Thickness(10,7,10,7), MinHeight = 36 }; panel.Children.Add(box); return box; }
    }
}
