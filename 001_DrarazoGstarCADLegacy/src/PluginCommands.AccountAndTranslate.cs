/*
 * Account and translation commands for the CAD plugin. Each command takes the active document's
 * editor, returns silently when there is none, and reads the saved token from DrarazoAuth before
 * calling the shared _apiClient. Async API calls run through Task.Run and are blocked on with
 * GetAwaiter().GetResult(), so the CAD command waits until the server answers. Login puts the
 * token into _apiClient.AuthToken, local storage and the ribbon status, and logout resets all
 * three. MSREDEEM and MSPAY call LoginAccount or PayOnline directly when needed, MSRECOVER only
 * confirms stored write-back receipts, and CallDeepSeekDirect maps item ids to translations
 * returned by a chat completions endpoint.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Timers;
using Gssoft.Gscad.ApplicationServices;
using Gssoft.Gscad.DatabaseServices;
using Gssoft.Gscad.EditorInput;
using Gssoft.Gscad.Geometry;
using Gssoft.Gscad.Runtime;
using Gssoft.Gscad.Colors;
using Drarazo.Core.Network;
using Application = Gssoft.Gscad.ApplicationServices.Core.Application;
using Exception = System.Exception;
using Drarazo.Core.Processing;
using Point3d = Gssoft.Gscad.Geometry.Point3d;
using Vector3d = Gssoft.Gscad.Geometry.Vector3d;
using System.Threading.Tasks;

namespace Drarazo.GstarCAD.Legacy
{
    public partial class PluginCommands
    {
        /// <summary>历史设备积分一次性认领</summary>
        [Gssoft.Gscad.Runtime.CommandMethod("MSCLAIM")]
        public void ClaimDevicePoints()
        {
            var doc = Application.DocumentManager.MdiActiveDocument;
            if (doc == null || doc.Editor == null) return;
            var ed = doc.Editor;
            // Only the presence of a locally saved token is checked here; whether it is still
            // valid is decided by the server, which shows up as the 401 branch below.
            if (string.IsNullOrEmpty(DrarazoAuth.GetToken()))
            {
                ed.WriteMessage("\n[墨鼠CAD] 请先 MSLOGIN 登录账号，再认领本机历史积分。\n");
                return;
            }
            string deviceId = null;
            // The drawing identity is tried first, and any exception from it is swallowed, so a
            // throw or an empty result both fall back to the machine fingerprint.
            try { deviceId = CadDrawingIdentity.ResolveDrawingId(doc.Database, doc); } catch { }
            if (string.IsNullOrEmpty(deviceId)) deviceId = DrarazoAuth.DeviceFingerprint();
            try
            {
                // Task.Run moves the async call off the CAD thread, and GetAwaiter().GetResult()
                // blocks this command until it finishes. GetResult rethrows the original exception
                // rather than an AggregateException, so the DrarazoApiException catch below still
                // matches.
                var r = Task.Run(async () => await _apiClient.ClaimDeviceAsync(deviceId)).GetAwaiter().GetResult();
                // A positive moved count means points were transferred to the account; zero is
                // reported as nothing to claim, together with the current balance.
                if (r.moved > 0)
                    ed.WriteMessage($"\n[墨鼠CAD] ✅ 已认领本机历史积分 +{r.moved} 分，账号当前余额 {r.points} 分（一次性，不可重复）。\n");
                else
                    ed.WriteMessage($"\n[墨鼠CAD] 本机无历史积分可认领（账号余额 {r.points} 分）。\n");
            }
            catch (DrarazoApiException ex)
            {
                // On 401 the claim's outcome is unconfirmed, and because the claim is one-time the
                // user is told to check the balance before retrying rather than simply run it
                // again.
                if (ex.StatusCode == 401)
                    ed.WriteMessage($"\n[墨鼠CAD] ❌ 登录凭据无效或已过期，历史积分认领未获确认。请运行 MSLOGIN 重新登录，并先核对账号余额/流水，再决定是否重试。错误码: {ex.ErrorCode}, 信息: {ex.Message}\n");
                else
                    ed.WriteMessage($"\n[墨鼠CAD] ❌ 认领失败 [{ex.ErrorCode}]: {ex.Message}\n");
            }
            catch (Exception ex) { ed.WriteMessage($"\n[墨鼠CAD] ❌ 认领请求失败: {ex.Message}\n"); }
        }

        /// <summary>卡密兑换积分（WPF 窗口输入卡密）</summary>
        [Gssoft.Gscad.Runtime.CommandMethod("MSREDEEM")]
        public void RedeemCard()
        {
            var doc = Application.DocumentManager.MdiActiveDocument;
            if (doc == null || doc.Editor == null) return;
            var ed = doc.Editor;
            var token = DrarazoAuth.GetToken();
            // accountInfo is null when no token is saved, otherwise the saved email or a generic
            // logged-in label, so the window can tell the two states apart.
            string accountInfo = string.IsNullOrEmpty(token) ? null : DrarazoAuth.GetEmail() ?? "已登录账号";
            var win = new RedeemWpfWindow(accountInfo);
            try
            {
                // ShowModalWindow returns bool?, so both false and null count as a cancel.
                if (Application.ShowModalWindow(win) != true) return;
                if (win.OpenOnlinePay)
                {
                    PayOnline();
                    return;
                }
                // The first window is closed by now, so after a successful login a fresh window is
                // built and shown. From here on, win refers to this second window, and its
                // RedeemCode is the one used below.
                if (win.RequestLogin)
                {
                    // 登录完成后重新打开充值窗口
                    LoginAccount();
                    // If the login was cancelled or failed, no token exists and the command ends
                    // without a message of its own.
                    if (string.IsNullOrEmpty(DrarazoAuth.GetToken())) return;
                    win = new RedeemWpfWindow(DrarazoAuth.GetEmail() ?? "已登录账号");
                    if (Application.ShowModalWindow(win) != true) return;
                    if (win.OpenOnlinePay)
                    {
                        PayOnline();
                        return;
                    }
                }
            }
            catch (Exception ex)
            {
                ed.WriteMessage($"\n[墨鼠CAD] 充值窗口打开失败: {ex.Message}\n");
                return;
            }
            // An empty code means nothing was entered for redemption, so no request is sent.
            if (string.IsNullOrEmpty(win.RedeemCode)) return;
            try
            {
                // The token is copied onto the client again here because LoginAccount may have
                // replaced it during this command.
                _apiClient.AuthToken = DrarazoAuth.GetToken();
                var r = Task.Run(async () => await _apiClient.RedeemAsync(win.RedeemCode)).GetAwaiter().GetResult();
                var okMsg = $"充值成功：+{r.recharged} 积分，当前余额 {r.points} 积分。";
                ed.WriteMessage($"\n[墨鼠CAD] {okMsg}\n");
                BrandDialog.Show("墨鼠 CAD · 充值积分", okMsg);
            }
            catch (DrarazoApiException ex)
            {
                ed.WriteMessage($"\n[墨鼠CAD] 充值失败 [{ex.ErrorCode}]: {ex.Message}\n");
                BrandDialog.Show("墨鼠 CAD · 充值失败", ex.StatusCode == 401 ? "登录已失效，请重新登录后再试。" : ex.Message);
            }
            catch (Exception ex)
            {
                ed.WriteMessage($"\n[墨鼠CAD] 充值请求失败: {ex.Message}\n");
                // A non-API exception may occur after the server has already applied the card, so
                // the dialog asks the user to check the balance instead of reporting a plain
                // failure.
                BrandDialog.Show("墨鼠 CAD · 充值失败", "充值结果暂未确认。请先核对积分余额，再决定是否重试。");
            }
        }

        /// <summary>支付宝扫码充值（WPF 支付窗口）。须先 MSLOGIN 登录。</summary>
        [Gssoft.Gscad.Runtime.CommandMethod("MSPAY")]
        public void PayOnline()
        {
            var doc = Application.DocumentManager.MdiActiveDocument;
            if (doc == null || doc.Editor == null) return;
            var ed = doc.Editor;
            var token = DrarazoAuth.GetToken();
            // With no saved token, login is started inline. If it still yields no token, the user
            // is told to log in and no payment window opens.
            if (string.IsNullOrEmpty(token))
            {
                LoginAccount();
                token = DrarazoAuth.GetToken();
                if (string.IsNullOrEmpty(token)) { ed.WriteMessage("\n[墨鼠CAD] 请先 MSLOGIN 登录账号，再使用支付宝充值。\n"); return; }
            }
            try
            {
                _apiClient.AuthToken = token;
                // The window receives the shared client with its token already set and makes its
                // own payment calls. PaidOk and PaidPoints are read only after it closes.
                var win = new PayWpfWindow(_apiClient, DrarazoAuth.GetEmail() ?? "已登录账号");
                Application.ShowModalWindow(win);
                if (win.PaidOk) ed.WriteMessage($"\n[墨鼠CAD] 支付宝充值到账：+{win.PaidPoints} 积分。\n");
            }
            catch (Exception ex) { ed.WriteMessage($"\n[墨鼠CAD] 支付窗口打开失败: {ex.Message}\n"); }
        }

        /// <summary>账号认证：手机号登录/注册（验证码/密码）。</summary>
        [Gssoft.Gscad.Runtime.CommandMethod("MSLOGIN")]
        public void LoginAccount()
        {
            var doc = Application.DocumentManager.MdiActiveDocument;
            if (doc == null || doc.Editor == null) return;
            var ed = doc.Editor;

            var existingEmail = DrarazoAuth.GetEmail();
            // The message only reflects whether a token is stored locally; the text itself says
            // the server decides the real login state.
            if (!string.IsNullOrEmpty(DrarazoAuth.GetToken()))
                ed.WriteMessage($"\n[墨鼠CAD] 本机保存的账号（登录状态以服务端校验为准）: {(string.IsNullOrEmpty(existingEmail) ? "(未知)" : existingEmail)}");
            else
                ed.WriteMessage("\n[墨鼠CAD] 本机未保存登录凭据；请先 MSLOGIN 登录，再使用云端翻译。");

            var win = new AuthWpfWindow(existingEmail);
            // The window requests SMS codes through this delegate, so it uses the same client and
            // service address as the login calls below.
            win.SmsSender = phone => _apiClient.RequestSmsCodeAsync(phone);
            bool? dlgOk;
            try { dlgOk = Application.ShowModalWindow(win); }
            catch (Exception ex)
            {
                ed.WriteMessage($"\n[墨鼠CAD] ❌ 登录窗口打开失败: {ex.Message}\n");
                return;
            }
            if (dlgOk != true)
            {
                // On cancel the window is closed if it is still visible; errors while closing are
                // ignored so the cancel message is always written.
                try { if (win.IsVisible) win.Close(); } catch { }
                ed.WriteMessage("\n[墨鼠CAD] 已取消登录。\n");
                return;
            }

            // 设备指纹
            string deviceId = null;
            try { deviceId = CadDrawingIdentity.ResolveDrawingId(doc.Database, doc); } catch { }
            if (string.IsNullOrEmpty(deviceId)) deviceId = DrarazoAuth.DeviceFingerprint();

            PhoneAccountData acct = null;
            try
            {
                // AuthMode selects the call. "Register" creates an account without a username,
                // "Sms" logs in with a code, and any other value, including null, falls through to
                // password login.
                if (win.AuthMode == "Register")
                {
                    // 手机号注册（短信验证码 + 密码，含推荐码与设备指纹）
                    acct = Task.Run(async () => await _apiClient.PhoneRegisterAsync(new PhoneRegisterRequest
                    {
                        phone = win.Phone, username = null, sms_code = win.SmsCode,
                        password = win.Password, referral_code = win.ReferralCode,
                        device_id = deviceId
                    })).GetAwaiter().GetResult();
                    // is_new is forced true on the register path, which drives the success wording
                    // and the referral message further down.
                    if (acct != null) acct.is_new = true;
                }
                else if (win.AuthMode == "Sms")
                {
                    // 短信验证码登录
                    acct = Task.Run(async () => await _apiClient.PhoneSmsLoginAsync(new PhoneSmsLoginRequest
                    {
                        phone = win.Phone, username = win.Username, sms_code = win.SmsCode,
                        password = win.Password, referral_code = win.ReferralCode,
                        device_id = deviceId
                    })).GetAwaiter().GetResult();
                }
                else
                {
                    acct = Task.Run(async () => await _apiClient.PhoneLoginAsync(new PhoneLoginRequest
                    {
                        phone = win.Phone, username = win.Username,
                        password = win.Password, device_id = deviceId
                    })).GetAwaiter().GetResult();
                }
            }
            catch (DrarazoApiException ex)
            {
                ed.WriteMessage($"\n[墨鼠CAD] ❌ 登录失败: [{ex.ErrorCode}] {ex.Message}\n");
                return;
            }
            catch (Exception ex)
            {
                ed.WriteMessage($"\n[墨鼠CAD] ❌ 登录请求失败: {ex.Message}\n请检查网络与当前业务服务地址，稍后重试；如已提交过请求，请先核对登录状态。\n");
                return;
            }

            // A response without an access token is treated as a failed login, and nothing is
            // saved in that case.
            if (acct == null || acct.tokens == null || string.IsNullOrEmpty(acct.tokens.access_token))
            { ed.WriteMessage("\n[墨鼠CAD] ❌ 服务端未返回有效 Token，登录未完成。\n"); return; }

            // The client token is set before persisting, so the current session works even when
            // SaveToken returns false. The phone number is stored through SaveEmail, so later
            // "email" reads return it.
            _apiClient.AuthToken = acct.tokens.access_token;
            bool persisted = DrarazoAuth.SaveToken(acct.tokens.access_token);
            DrarazoAuth.SaveEmail(acct.phone);
            DrarazoRibbonStatus.SetLoggedIn(true);
            ed.WriteMessage($"\n[墨鼠CAD] ✅ {(acct.is_new ? "注册成功" : "登录成功")}: {(string.IsNullOrEmpty(acct.username) ? acct.phone : acct.username)}（积分 {acct.points}，推荐码 {acct.referral_code}）");
            if (!persisted)
                ed.WriteMessage("\n  本次登录当前可用，但无法安全保存登录状态；关闭 CAD 后需要重新登录。请检查当前 Windows 用户配置目录的写入权限。\n");
            // The referral result is reported only for new accounts where a code was entered;
            // referral_applied selects between the credited and not-applied texts.
            if (acct.is_new && !string.IsNullOrEmpty(win.ReferralCode))
                ed.WriteMessage($"\n  推荐码 {win.ReferralCode} 已绑定：{(acct.referral_applied ? "推荐人 +20 分已到账" : "未生效（码无效/已达上限/防自荐拦截）")}");
            ed.WriteMessage("\n  现在可以正常使用 MSFY / MSTRANSLATE 云端翻译了。\n");
        }

        /// <summary>退出登录（清除本机凭据）</summary>
        [Gssoft.Gscad.Runtime.CommandMethod("MSLOGOUT")]
        public void LogoutAccount()
        {
            var doc = Application.DocumentManager.MdiActiveDocument;
            if (doc == null || doc.Editor == null) return;
            // The in-memory token is cleared and the ribbon is reset whether or not the local file
            // could be removed; only the message differs.
            _apiClient.AuthToken = null;
            bool tokenRemoved = DrarazoAuth.ClearToken();
            DrarazoRibbonStatus.SetLoggedIn(false);
            if (tokenRemoved)
            {
                doc.Editor.WriteMessage("\n[墨鼠CAD] 已清除此 Windows 用户下的本地登录凭据。手机号仍保留用于下次登录；服务端 Token 在过期前可能仍有效。\n");
            }
            else
            {
                doc.Editor.WriteMessage("\n[墨鼠CAD] 当前 CAD 会话已退出，但本地 Token 文件无法删除；CAD 重启后可能仍保持登录。请检查 %APPDATA%\\Drarazo\\token.txt 的占用或权限。服务端 Token 未撤销。\n");
            }
        }

        [Gssoft.Gscad.Runtime.CommandMethod("MSRECOVER")]
        public void RecoverPendingWriteback()
        {
            var doc = Application.DocumentManager.MdiActiveDocument;
            if (doc == null || doc.Editor == null) return;
            var ed = doc.Editor;

            var token = DrarazoAuth.GetToken();
            if (string.IsNullOrWhiteSpace(token))
            {
                ed.WriteMessage("\n[墨鼠CAD] 请先运行 MSLOGIN 登录原账号，再恢复待确认的写回任务。\n");
                return;
            }
            _apiClient.AuthToken = token;

            // With no recovery manager, the command stops before any request so that receipts are
            // never sent on the basis of unreadable records.
            if (_apiClient.RecoveryManager == null)
            {
                ed.WriteMessage("\n[墨鼠CAD] 本地恢复记录无法安全读取，未发送任何请求。请保留图纸并联系支持处理。\n");
                return;
            }

            // Records are loaded from disk before the check. If legacy sensitive values were not
            // cleared, the command also aborts without sending anything.
            _apiClient.RecoveryManager.LoadAll();
            if (!_apiClient.RecoveryManager.LegacySensitiveValuesCleared)
            {
                ed.WriteMessage("\n[墨鼠CAD] 本地恢复记录无法安全读取，未发送任何请求。请保留图纸并联系支持处理。\n");
                return;
            }
            // Oldest receipts come first, using UpdatedAtUtc when present and CreatedAtUtc
            // otherwise, and the printed numbers follow this order.
            var pending = _apiClient.RecoveryManager.GetPendingCommitReceipts()
                .OrderBy(r => r.UpdatedAtUtc ?? r.CreatedAtUtc)
                .ToList();
            if (pending.Count == 0)
            {
                ed.WriteMessage("\n[墨鼠CAD] 没有待恢复的 CAD 写回确认回执。\n");
                return;
            }

            ed.WriteMessage("\n[墨鼠CAD] 以下任务已在本机保存 CAD 写回回执；恢复只查询并确认原任务，不重翻译、不写图：\n");
            for (int i = 0; i < pending.Count; i++)
            {
                ed.WriteMessage($"  {i + 1}. 任务 {pending[i].JobId}，已写回对象 {pending[i].AppliedItemCount.Value} 个\n");
            }

            // AllowNone lets Enter return a non-OK status, which is treated as cancel. The limits
            // keep the input between 1 and the list size, so with three receipts an input of 2
            // selects pending[1].
            var pickOptions = new PromptIntegerOptions("\n输入要恢复的序号（回车取消）: ")
            {
                AllowNone = true,
                LowerLimit = 1,
                UpperLimit = pending.Count
            };
            var pick = ed.GetInteger(pickOptions);
            if (pick.Status != PromptStatus.OK)
            {
                ed.WriteMessage("\n[墨鼠CAD] 已取消；本地回执保留。\n");
                return;
            }

            var record = pending[pick.Value - 1];
            try
            {
                var job = Task.Run(async () => await _apiClient.RecoverCommitAsync(record.JobId)).GetAwaiter().GetResult();
                // Only a job whose status is "committed", in any letter case, counts as confirmed;
                // a null job or any other status leaves the receipt in place.
                if (job != null && string.Equals(job.status, "committed", StringComparison.OrdinalIgnoreCase))
                {
                    ed.WriteMessage($"\n[墨鼠CAD] ✅ 原任务 {record.JobId} 已由服务端确认；本机恢复回执已清除。没有重新翻译或写图。\n");
                }
                else
                {
                    ed.WriteMessage($"\n[墨鼠CAD] 服务端未确认原任务 {record.JobId}；本机回执继续保留。\n");
                }
            }
            catch (DrarazoApiException ex)
            {
                // This error code means the server confirmed the job but the local receipt could
                // not be deleted. Running the command again only queries the job status.
                if (string.Equals(ex.ErrorCode, "LOCAL_COMMIT_RECEIPT_CLEANUP_FAILED", StringComparison.OrdinalIgnoreCase))
                    ed.WriteMessage($"\n[墨鼠CAD] 原任务 {record.JobId} 已由服务端确认，但本机回执暂未清理：{ex.Message}\n再次运行 MSRECOVER 会先查询确认状态，不会重翻译或重写图纸。\n");
                else
                    ed.WriteMessage($"\n[墨鼠CAD] 原任务 {record.JobId} 暂未恢复 [{ex.ErrorCode}]：{ex.Message}\n本机回执保留；不要重复翻译或重写图纸。\n");
            }
            catch (Exception ex)
            {
                ed.WriteMessage($"\n[墨鼠CAD] 原任务 {record.JobId} 的服务端确认暂未完成：{ex.Message}\n本机回执保留；不要重复翻译或重写图纸。\n");
            }
        }

        /// <summary>
        /// Sends all items in one chat request with the given key and returns a map from item id to
        /// translated text. Every failure surfaces as an exception to the caller.
        /// </summary>
        private static Dictionary<string, string> CallDeepSeekDirect(
            IEnumerable<Drarazo.Core.Network.ApiItemPayload> items,
            string apiKey,
            string targetLang = "zh-CN",
            string domain = "general")
        {
            // A new HttpClient is created and disposed on every call, and each request has a
            // 30-second timeout.
            using (var client = new System.Net.Http.HttpClient())
            {
                client.Timeout = TimeSpan.FromSeconds(30);
                client.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", apiKey);

                // Only item_id and text are serialized, as id/text pairs, and this JSON is
                // embedded directly in the prompt.
                var reqList = new List<object>();
                foreach (var it in items)
                {
                    reqList.Add(new { id = it.item_id, text = it.text });
                }

                var serializer = new System.Web.Script.Serialization.JavaScriptSerializer();
                string reqJson = serializer.Serialize(reqList);

                // 领域描述
                string domainName = "general engineering";
                // Any domain value not listed here, including "general", keeps the generic
                // "general engineering" description.
                if (domain == "mechanical") domainName = "mechanical design, manufacturing and standard parts";
                else if (domain == "civil") domainName = "civil engineering, structural drawings and architectural";
                else if (domain == "hvac") domainName = "HVAC, piping, ductwork and plumbing";
                else if (domain == "electrical") domainName = "electrical engineering, circuit schematics and power distribution";

                // 目标语言的英文名称
                string targetName = Drarazo.Core.Processing.LanguageDefinitions.MapCodeToEnglishName(targetLang);

                string prompt = $@"You are a professional engineering CAD drawing translator.
Engineering Domain Context: {domainName}.
Translate each technical text accurately into {targetName}. Adhere strictly to industry terminology for {domainName}.
If the text is already written in {targetName}, return it unchanged.
Keep engineering abbreviations and special tags exact.
Return strictly a JSON array of objects with 'id' and 'text'. Do not include markdown code block formatting or backticks.
Input:
{reqJson}";

                var chatRequest = new
                {
                    model = "deepseek-chat",
                    messages = new object[]
                    {
                        new { role = "system", content = "You are a professional CAD drawing translator. Output only raw JSON array." },
                        new { role = "user", content = prompt }
                    }
                };

                var content = new System.Net.Http.StringContent(serializer.Serialize(chatRequest), System.Text.Encoding.UTF8, "application/json");
                // .Result blocks the calling thread until the HTTP response arrives.
                var response = client.PostAsync("https://api.deepseek.com/v1/chat/completions", content).Result;
                if (!response.IsSuccessStatusCode)
                {
                    string err = response.Content.ReadAsStringAsync().Result;
                    // A non-success status throws with the numeric code and the response body, so
                    // the caller can show what the service returned.
                    throw new Exception($"HTTP {((int)response.StatusCode)}: {err}");
                }

                string resBody = response.Content.ReadAsStringAsync().Result;
                var chatResult = serializer.Deserialize<Dictionary<string, object>>(resBody);
                // JavaScriptSerializer yields nested Dictionary and ArrayList objects. A missing
                // key throws KeyNotFoundException, and an empty choices list throws on index 0.
                var choices = chatResult["choices"] as System.Collections.ArrayList;
                var firstChoice = choices[0] as Dictionary<string, object>;
                var message = firstChoice["message"] as Dictionary<string, object>;
                string textContent = message["content"] as string ?? string.Empty;

                // The model may wrap the array in extra text or code fences, so only the span from
                // the first '[' to the last ']' is kept. For example, "```json [..] ```" becomes
                // "[..]". Without a valid pair of brackets, the whole text is parsed as is.
                int startIdx = textContent.IndexOf('[');
                int endIdx = textContent.LastIndexOf(']');
                if (startIdx >= 0 && endIdx > startIdx)
                {
                    textContent = textContent.Substring(startIdx, endIdx - startIdx + 1);
                }

                var translatedList = serializer.Deserialize<System.Collections.ArrayList>(textContent);
                var mapping = new Dictionary<string, string>(StringComparer.Ordinal);

                // Entries with an empty id or a null text are skipped, a repeated id keeps its
                // last text, and ids the model did not return are simply missing from the map.
                foreach (Dictionary<string, object> item in translatedList)
                {
                    var id = item["id"] as string;
                    var text = item["text"] as string;
                    if (!string.IsNullOrEmpty(id) && text != null)
                    {
                        mapping[id] = text;
                    }
                }
                return mapping;
            }
        }

        [Gssoft.Gscad.Runtime.CommandMethod("MSTRANSLATE", Gssoft.Gscad.Runtime.CommandFlags.UsePickSet)]
        public void TranslateSelection()
        {
            // UsePickSet lets the command use objects selected before it was started. The work
            // itself is done by ExecuteContractsTranslation with the argument true.
            ExecuteContractsTranslation(true);
        }
    }
}
