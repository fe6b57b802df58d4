/*
 * Adds the AutoCAD commands for accounts and points: phone login, registration and logout, card
 * redemption, online payment, claiming points held for this machine, and confirming pending
 * write-back receipts. It also holds a direct chat-completion translation helper and the
 * MSTRANSLATE entry point. Each command takes the editor of the active document and reads the
 * stored token through DrarazoAuth. Before calling the server it sets that token on the shared
 * _apiClient, and it blocks on async API calls so the command itself stays synchronous. MSREDEEM
 * and MSPAY may run LoginAccount first, and MSREDEEM may hand off to PayOnline, so the token and
 * phone that LoginAccount saves are what the later steps read back. Server errors arrive as
 * DrarazoApiException and are printed to the command line instead of being rethrown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Autodesk.AutoCAD.ApplicationServices;
using System.Threading.Tasks;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Drarazo.Core.Network;
using System.Net.Http;
using System.Threading;

namespace Drarazo.AutoCAD.Legacy
{
    public partial class PluginCommands
    {
        /// <summary>
        /// Moves points the server holds for this device id into the logged-in account. Without a
        /// stored token the command stops before any request, because there is no account to
        /// receive the points.
        /// </summary>
        [CommandMethod("MSCLAIM")]
        public void ClaimDevicePoints()
        {
            Document doc = Autodesk.AutoCAD.ApplicationServices.Application.DocumentManager.MdiActiveDocument;
            if (doc == null || doc.Editor == null) return;
            Editor ed = doc.Editor;

            if (string.IsNullOrEmpty(DrarazoAuth.GetToken()))
            {
                ed.WriteMessage("\n[墨鼠CAD] 请先 MSLOGIN 登录账号，再认领本机历史积分。\n");
                return;
            }

            string deviceId = null;
            // The device id comes from the drawing identity when possible. Any exception from
            // resolving it is swallowed, and an empty result falls back to the machine
            // fingerprint, so the claim is still sent with some id.
            try { deviceId = CadDrawingIdentity.ResolveDrawingId(doc.Database, doc); } catch { }
            if (string.IsNullOrEmpty(deviceId)) deviceId = DrarazoAuth.DeviceFingerprint();

            try
            {
                // Task.Run starts the await without the command's synchronization context, so
                // blocking on GetResult here does not wait on a context the continuation would
                // need.
                ClaimDeviceResult result = Task.Run(async () =>
                {
                    return await _apiClient.ClaimDeviceAsync(deviceId);
                }).GetAwaiter().GetResult();

                // moved is the number of points transferred and points is the balance after the
                // call. For example, moved 30 with points 130 prints +30 and 130, while moved 0
                // prints the nothing-to-claim text with the balance.
                if (result.moved > 0)
                {
                    ed.WriteMessage($"\n[墨鼠CAD] ✅ 已认领本机历史积分 +{result.moved} 分，账号当前余额 {result.points} 分（一次性，不可重复）。\n");
                }
                else
                {
                    ed.WriteMessage($"\n[墨鼠CAD] 本机无历史积分可认领（账号余额 {result.points} 分）。\n");
                }
            }
            catch (DrarazoApiException apiEx)
            {
                // A 401 gets its own text saying the claim was not confirmed. It asks the user to
                // log in again and check the balance and history before retrying, instead of
                // simply reporting a failure.
                if (apiEx.StatusCode == 401)
                {
                    ed.WriteMessage($"\n[墨鼠CAD] ❌ 登录凭据无效或已过期，历史积分认领未获确认。请运行 MSLOGIN 重新登录，并先核对账号余额/流水，再决定是否重试。错误码: {apiEx.ErrorCode}, 信息: {apiEx.Message}\n");
                }
                else
                {
                    ed.WriteMessage($"\n[墨鼠CAD] ❌ 认领失败 [{apiEx.ErrorCode}]: {apiEx.Message}\n");
                }
            }
            catch (Exception ex)
            {
                // Non-API errors, such as network failures or timeouts from the blocked task,
                // print only their message.
                ed.WriteMessage($"\n[墨鼠CAD] ❌ 认领请求失败: {ex.Message}\n");
            }
        }
        /// <summary>
        /// Collects a redeem code in a modal window and sends it to the server. The window can
        /// divert to online payment or to login first, and only the server-side balance changes.
        /// </summary>
        [CommandMethod("MSREDEEM")]
        public void RedeemCard()
        {
            Document doc = Autodesk.AutoCAD.ApplicationServices.Application.DocumentManager.MdiActiveDocument;
            if (doc == null || doc.Editor == null) return;
            Editor ed = doc.Editor;

            string existingToken = DrarazoAuth.GetToken();
            // loggedInLabel stays null when no token is stored, which tells the window the user is
            // logged out. With a token but no saved email, a fixed label stands in.
            string loggedInLabel = string.IsNullOrEmpty(existingToken) ? null : (DrarazoAuth.GetEmail() ?? "已登录账号");

            RedeemWpfWindow win = new RedeemWpfWindow(loggedInLabel);
            try
            {
                bool? modalResult = Autodesk.AutoCAD.ApplicationServices.Application.ShowModalWindow(win);
                // Any result other than an explicit true, such as cancel or close, ends the
                // command without a request.
                if (modalResult != true) return;

                if (win.OpenOnlinePay)
                {
                    PayOnline();
                    return;
                }
                if (win.RequestLogin)
                {
                    // After a login request, the command stops if LoginAccount left no token.
                    // Otherwise the window is built again with the new label and shown a second
                    // time, and that window's result and payment choice are checked in the same
                    // way.
                    LoginAccount();
                    if (string.IsNullOrEmpty(DrarazoAuth.GetToken())) return;
                    // 若刚登录成功，重新打开充值窗口
                    win = new RedeemWpfWindow(DrarazoAuth.GetEmail() ?? "已登录账号");
                    modalResult = Autodesk.AutoCAD.ApplicationServices.Application.ShowModalWindow(win);
                    if (modalResult != true) return;
                    if (win.OpenOnlinePay)
                    {
                        PayOnline();
                        return;
                    }
                }
            }
            catch (Exception ex)
            {
                // This catch covers errors from showing the windows and from PayOnline or
                // LoginAccount themselves. No redeem request has been sent at that point.
                ed.WriteMessage($"\n[墨鼠CAD] 充值窗口打开失败: {ex.Message}\n");
                return;
            }

            // win now refers to the last window shown, so after a login the code comes from the
            // second window. An empty code ends the command quietly.
            if (string.IsNullOrEmpty(win.RedeemCode)) return;

            try
            {
                // The token is read again here because LoginAccount may have replaced it during
                // this command.
                _apiClient.AuthToken = DrarazoAuth.GetToken();
                
                // 仅调用云端余额 API，本地不写入任何额度
                RedeemResult result = Task.Run(async () =>
                {
                    return await _apiClient.RedeemAsync(win.RedeemCode);
                }).GetAwaiter().GetResult();

                // recharged is the amount just added and points is the new balance. For example,
                // recharged 100 with points 250 prints +100 and 250 on the command line and in the
                // dialog.
                string msg = $"充值成功：+{result.recharged} 积分，当前余额 {result.points} 积分。";
                ed.WriteMessage($"\n[墨鼠CAD] {msg}\n");

                BrandDialog.Show("墨鼠 CAD · 充值积分", msg);
            }
            catch (DrarazoApiException apiEx)
            {
                ed.WriteMessage($"\n[墨鼠CAD] 充值失败 [{apiEx.ErrorCode}]: {apiEx.Message}\n");
                // A 401 is shown in the dialog as an expired login, while the command line still
                // carries the error code and server message.
                BrandDialog.Show("墨鼠 CAD · 充值失败",
                    apiEx.StatusCode == 401 ? "登录已失效，请重新登录后再试。" : apiEx.Message);
            }
            catch (Exception ex)
            {
                ed.WriteMessage($"\n[墨鼠CAD] 充值请求失败: {ex.Message}\n");
                // Other errors leave the result unknown, so the dialog asks the user to check the
                // balance before retrying rather than reporting a plain failure.
                BrandDialog.Show("墨鼠 CAD · 充值失败", "充值结果暂未确认。请先核对积分余额，再决定是否重试。");
            }
        }

        /// <summary>
        /// Opens the payment window once a token exists. If none is stored, it offers the login
        /// dialog once before giving up with a message.
        /// </summary>
        [CommandMethod("MSPAY")]
        public void PayOnline()
        {
            Document doc = Autodesk.AutoCAD.ApplicationServices.Application.DocumentManager.MdiActiveDocument;
            if (doc == null || doc.Editor == null) return;
            Editor ed = doc.Editor;

            string token = DrarazoAuth.GetToken();
            if (string.IsNullOrEmpty(token))
            {
                // LoginAccount runs its own modal dialog and saves the token on success, so the
                // token is read again afterwards to see whether login happened.
                LoginAccount();
                token = DrarazoAuth.GetToken();
                if (string.IsNullOrEmpty(token))
                {
                    ed.WriteMessage("\n[墨鼠CAD] 请先 MSLOGIN 登录账号，再使用支付宝充值。\n");
                    return;
                }
            }

            try
            {
                // The window is given _apiClient itself, so the token has to be set on the client
                // before the window is created and shown.
                _apiClient.AuthToken = token;
                PayWpfWindow win = new PayWpfWindow(_apiClient, DrarazoAuth.GetEmail() ?? "已登录账号");
                // The modal result is not used. Only PaidOk decides whether a credit line is
                // printed, with PaidPoints as the amount.
                Autodesk.AutoCAD.ApplicationServices.Application.ShowModalWindow(win);
                if (win.PaidOk)
                {
                    ed.WriteMessage($"\n[墨鼠CAD] 支付宝充值到账：+{win.PaidPoints} 积分。\n");
                }
            }
            catch (Exception ex)
            {
                ed.WriteMessage($"\n[墨鼠CAD] 支付窗口打开失败: {ex.Message}\n");
            }
        }

        /// <summary>
        /// Shows what account is saved on this machine, runs the auth dialog, and sends one of
        /// three phone requests chosen by AuthMode. On success it stores the token and phone, sets
        /// the client token and marks the ribbon as logged in.
        /// </summary>
        [CommandMethod("MSLOGIN")]
        public void LoginAccount()
        {
            Document doc = Autodesk.AutoCAD.ApplicationServices.Application.DocumentManager.MdiActiveDocument;
            if (doc == null || doc.Editor == null) return;
            Editor ed = doc.Editor;

            string savedEmail = DrarazoAuth.GetEmail();
            // A stored token is only reported, not checked. The message says the server decides
            // whether it is still valid.
            if (!string.IsNullOrEmpty(DrarazoAuth.GetToken()))
            {
                ed.WriteMessage($"\n[墨鼠CAD] 本机保存的账号（登录状态以服务端校验为准）: {(string.IsNullOrEmpty(savedEmail) ? "(未知)" : savedEmail)}");
            }
            else
            {
                ed.WriteMessage("\n[墨鼠CAD] 本机未保存登录凭据；请先 MSLOGIN 登录，再使用云端翻译。");
            }

            AuthWpfWindow win = new AuthWpfWindow(savedEmail);
            // SmsSender lets the open dialog ask for an SMS code through the shared client without
            // closing.
            win.SmsSender = phone => _apiClient.RequestSmsCodeAsync(phone);
            bool? res = null;
            try
            {
                res = Autodesk.AutoCAD.ApplicationServices.Application.ShowModalWindow(win);
            }
            catch (Exception uiEx)
            {
                ed.WriteMessage($"\n[墨鼠CAD] ❌ 登录窗口打开失败: {uiEx.Message}\n");
                return;
            }

            // On cancel the window is closed if it is still visible, and errors from closing it
            // are ignored before the cancel message is printed.
            if (res != true)
            {
                try { if (win.IsVisible) win.Close(); } catch { }
                ed.WriteMessage("\n[墨鼠CAD] 已取消登录。\n");
                return;
            }

            string deviceId = null;
            // Same device id fallback as the claim command: drawing identity first, then the
            // machine fingerprint. It is sent with each of the three requests.
            try { deviceId = CadDrawingIdentity.ResolveDrawingId(doc.Database, doc); } catch { }
            if (string.IsNullOrEmpty(deviceId)) deviceId = DrarazoAuth.DeviceFingerprint();

            PhoneAccountData acct = null;
            try
            {
                // "Register" selects registration and "Sms" selects SMS-code login. Any other
                // AuthMode, including null, falls through to password login.
                if (win.AuthMode == "Register")
                {
                    acct = Task.Run(async () =>
                    {
                        // Registration sends no username. Every non-null account it returns is
                        // marked new, which later selects the registration wording and the
                        // referral report.
                        return await _apiClient.PhoneRegisterAsync(new PhoneRegisterRequest
                        {
                            phone = win.Phone,
                            username = null,
                            sms_code = win.SmsCode,
                            password = win.Password,
                            referral_code = win.ReferralCode,
                            device_id = deviceId
                        });
                    }).GetAwaiter().GetResult();
                    if (acct != null) acct.is_new = true;
                }
                else if (win.AuthMode == "Sms")
                {
                    acct = Task.Run(async () =>
                    {
                        return await _apiClient.PhoneSmsLoginAsync(new PhoneSmsLoginRequest
                        {
                            phone = win.Phone,
                            username = win.Username,
                            sms_code = win.SmsCode,
                            password = win.Password,
                            referral_code = win.ReferralCode,
                            device_id = deviceId
                        });
                    }).GetAwaiter().GetResult();
                }
                else
                {
                    // Password login sends no SMS code and no referral code, only phone or
                    // username, password and device id.
                    acct = Task.Run(async () =>
                    {
                        return await _apiClient.PhoneLoginAsync(new PhoneLoginRequest
                        {
                            phone = win.Phone,
                            username = win.Username,
                            password = win.Password,
                            device_id = deviceId
                        });
                    }).GetAwaiter().GetResult();
                }
            }
            catch (DrarazoApiException apiEx)
            {
                ed.WriteMessage($"\n[墨鼠CAD] ❌ 登录失败: [{apiEx.ErrorCode}] {apiEx.Message}\n");
                return;
            }
            catch (Exception ex)
            {
                ed.WriteMessage($"\n[墨鼠CAD] ❌ 登录请求失败: {ex.Message}\n请检查网络与当前业务服务地址，稍后重试；如已提交过请求，请先核对登录状态。\n");
                return;
            }

            // A response without an access token counts as a failed login even though the call
            // returned without an exception.
            if (acct == null || acct.tokens == null || string.IsNullOrEmpty(acct.tokens.access_token))
            {
                ed.WriteMessage("\n[墨鼠CAD] ❌ 服务端未返回有效 Token，登录未完成。\n");
                return;
            }

            // The client token is set before saving, so this session works even when SaveToken
            // returns false. The phone is stored through SaveEmail, and that is the value later
            // shown as the saved account.
            _apiClient.AuthToken = acct.tokens.access_token;
            bool persisted = DrarazoAuth.SaveToken(acct.tokens.access_token);
            DrarazoAuth.SaveEmail(acct.phone);
            DrarazoRibbonStatus.SetLoggedIn(true);

            // The display name prefers username and falls back to phone. points and referral_code
            // are printed as returned by the server.
            ed.WriteMessage($"\n[墨鼠CAD] ✅ {(acct.is_new ? "注册成功" : "登录成功")}: {(string.IsNullOrEmpty(acct.username) ? acct.phone : acct.username)}（积分 {acct.points}，推荐码 {acct.referral_code}）");
            if (!persisted)
            {
                ed.WriteMessage("\n  本次登录当前可用，但无法安全保存登录状态；关闭 CAD 后需要重新登录。请检查当前 Windows 用户配置目录的写入权限。\n");
            }
            // The referral result is printed only for new accounts that entered a referral code.
            // referral_applied chooses between the credited text and the not-applied text.
            if (acct.is_new && !string.IsNullOrEmpty(win.ReferralCode))
            {
                ed.WriteMessage($"\n  推荐码 {win.ReferralCode} 已绑定：{(acct.referral_applied ? "推荐人 +20 分已到账" : "未生效（码无效/已达上限/防自荐拦截）")}");
            }
            ed.WriteMessage("\n  现在可以正常使用 MSFY / MSTRANSLATE 云端翻译了。\n");
        }

        /// <summary>
        /// Logs out locally. It resets the client token and the ribbon and removes the stored
        /// token, and it makes no server request.
        /// </summary>
        [CommandMethod("MSLOGOUT")]
        public void LogoutAccount()
        {
            Document doc = Autodesk.AutoCAD.ApplicationServices.Application.DocumentManager.MdiActiveDocument;
            if (doc == null || doc.Editor == null) return;

            // The in-memory token and the ribbon are reset whether or not the stored token could
            // be deleted. cleared only chooses which message is shown.
            _apiClient.AuthToken = null;
            bool cleared = DrarazoAuth.ClearToken();
            DrarazoRibbonStatus.SetLoggedIn(false);
            if (cleared)
            {
                doc.Editor.WriteMessage("\n[墨鼠CAD] 已清除此 Windows 用户下的本地登录凭据。手机号仍保留用于下次登录；服务端 Token 在过期前可能仍有效。\n");
            }
            else
            {
                doc.Editor.WriteMessage("\n[墨鼠CAD] 当前 CAD 会话已退出，但本地 Token 文件无法删除；CAD 重启后可能仍保持登录。请检查 %APPDATA%\\Drarazo\\token.txt 的占用或权限。服务端 Token 未撤销。\n");
            }
        }

        /// <summary>
        /// Lists the write-back receipts saved on this machine, lets the user pick one, and asks
        /// the server to confirm that original job. The command only calls RecoverCommitAsync and
        /// does not translate or edit the drawing itself.
        /// </summary>
        [CommandMethod("MSRECOVER")]
        public void RecoverPendingWriteback()
        {
            Document doc = Autodesk.AutoCAD.ApplicationServices.Application.DocumentManager.MdiActiveDocument;
            if (doc == null || doc.Editor == null) return;
            Editor ed = doc.Editor;
            string token = DrarazoAuth.GetToken();
            if (string.IsNullOrWhiteSpace(token))
            {
                ed.WriteMessage("\n[墨鼠CAD] 请先运行 MSLOGIN 登录原账号，再恢复待确认的写回任务。\n");
                return;
            }
            _apiClient.AuthToken = token;
            // A null RecoveryManager stops the command before any request. After LoadAll, a false
            // LegacySensitiveValuesCleared also stops it, since that flag is checked only once the
            // records have been read.
            if (_apiClient.RecoveryManager == null)
            {
                ed.WriteMessage("\n[墨鼠CAD] 本地恢复记录无法安全读取，未发送任何请求。请保留图纸并联系支持处理。\n");
                return;
            }
            _apiClient.RecoveryManager.LoadAll();
            if (!_apiClient.RecoveryManager.LegacySensitiveValuesCleared)
            {
                ed.WriteMessage("\n[墨鼠CAD] 本地恢复记录无法安全读取，未发送任何请求。请保留图纸并联系支持处理。\n");
                return;
            }
            // Receipts are ordered by last update time, falling back to creation time when
            // UpdatedAtUtc is null, so the oldest activity is listed first.
            List<TaskRecoveryRecord> receipts = _apiClient.RecoveryManager.GetPendingCommitReceipts()
                .OrderBy(r => r.UpdatedAtUtc ?? r.CreatedAtUtc)
                .ToList();
            if (receipts.Count == 0)
            {
                ed.WriteMessage("\n[墨鼠CAD] 没有待恢复的 CAD 写回确认回执。\n");
                return;
            }
            ed.WriteMessage("\n[墨鼠CAD] 以下任务已在本机保存 CAD 写回回执；恢复只查询并确认原任务，不重翻译、不写图：\n");
            for (int i = 0; i < receipts.Count; i++)
            {
                // The list is numbered from 1 to match the prompt limits below.
                ed.WriteMessage($"  {i + 1}. 任务 {receipts[i].JobId}，已写回对象 {receipts[i].AppliedItemCount.Value} 个\n");
            }
            // AllowNone lets Enter cancel, and the limits 1..Count keep the input a valid index.
            // For example, with three receipts only 1, 2 or 3 are accepted, and 2 selects
            // receipts[1].
            PromptIntegerOptions prompt = new PromptIntegerOptions("\n输入要恢复的序号（回车取消）: ")
            {
                AllowNone = true,
                LowerLimit = 1,
                UpperLimit = receipts.Count
            };
            PromptIntegerResult selected = ed.GetInteger(prompt);
            if (selected.Status != PromptStatus.OK)
            {
                ed.WriteMessage("\n[墨鼠CAD] 已取消；本地回执保留。\n");
                return;
            }
            TaskRecoveryRecord record = receipts[selected.Value - 1];
            try
            {
                JobResponseData job = Task.Run(async () => await _apiClient.RecoverCommitAsync(record.JobId)).GetAwaiter().GetResult();
                // Only a job whose status is committed, compared case-insensitively, counts as
                // confirmed. A null job or any other status is reported as unconfirmed.
                if (job != null && string.Equals(job.status, "committed", StringComparison.OrdinalIgnoreCase))
                {
                    ed.WriteMessage($"\n[墨鼠CAD] ✅ 原任务 {record.JobId} 已由服务端确认；本机恢复回执已清除。没有重新翻译或写图。\n");
                }
                else
                {
                    ed.WriteMessage($"\n[墨鼠CAD] 服务端未确认原任务 {record.JobId}；本机回执继续保留。\n");
                }
            }
            catch (DrarazoApiException apiEx)
            {
                // LOCAL_COMMIT_RECEIPT_CLEANUP_FAILED means the server confirmed the job but the
                // local receipt was not removed. It gets its own message because running MSRECOVER
                // again only queries the confirmation.
                if (string.Equals(apiEx.ErrorCode, "LOCAL_COMMIT_RECEIPT_CLEANUP_FAILED", StringComparison.OrdinalIgnoreCase))
                    ed.WriteMessage($"\n[墨鼠CAD] 原任务 {record.JobId} 已由服务端确认，但本机回执暂未清理：{apiEx.Message}\n再次运行 MSRECOVER 会先查询确认状态，不会重翻译或重写图纸。\n");
                else
                    ed.WriteMessage($"\n[墨鼠CAD] 原任务 {record.JobId} 暂未恢复 [{apiEx.ErrorCode}]：{apiEx.Message}\n本机回执保留；不要重复翻译或重写图纸。\n");
            }
            catch (Exception ex)
            {
                ed.WriteMessage($"\n[墨鼠CAD] 原任务 {record.JobId} 的服务端确认暂未完成：{ex.Message}\n本机回执保留；不要重复翻译或重写图纸。\n");
            }
        }

        /// <summary>
        /// DeepSeek 客户端兜底翻译
        /// </summary>
        private static Dictionary<string, string> CallDeepSeekDirect(IEnumerable<ApiItemPayload> items, string apiKey, string targetLang = "zh-CN", string domain = "general")
        {
            // Sends all items in a single chat-completion request and returns translations keyed
            // by item id. A new HttpClient with a 30-second timeout and the given key as bearer
            // token is created and disposed on each call.
            using (HttpClient client = new HttpClient())
            {
                client.Timeout = TimeSpan.FromSeconds(30);
                client.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", apiKey);

                // Only id and text are serialized, so the model receives a compact JSON array of
                // objects with those two fields.
                List<object> promptList = new List<object>();
                foreach (var item in items)
                {
                    promptList.Add(new { id = item.item_id, text = item.text });
                }

                var serializer = new System.Web.Script.Serialization.JavaScriptSerializer();
                string inputJson = serializer.Serialize(promptList);

                // Domain values other than the four matched here, including the default general,
                // keep the general engineering description.
                string domainName = "general engineering";
                if (domain == "mechanical") domainName = "mechanical design, manufacturing and standard parts";
                else if (domain == "civil") domainName = "civil engineering, structural drawings and architectural";
                else if (domain == "hvac") domainName = "HVAC, piping, ductwork and plumbing";
                else if (domain == "electrical") domainName = "electrical engineering, circuit schematics and power distribution";

                string targetLangName = Drarazo.Core.Processing.LanguageDefinitions.MapCodeToEnglishName(targetLang);
                // {0} appears twice, so the domain description is used both in the context line
                // and in the terminology rule. {2} carries the serialized item array.
                string prompt = string.Format(
                    "You are a professional engineering CAD drawing translator.\n" +
                    "Engineering Domain Context: {0}.\n" +
                    "Translate each technical text accurately into {1}. Adhere strictly to industry terminology for {0}.\n" +
                    "If the text is already written in {1}, return it unchanged.\n" +
                    "Keep engineering abbreviations and special tags exact.\n" +
                    "Return strictly a JSON array of objects with 'id' and 'text'. Do not include markdown code block formatting or backticks.\nInput:\n{2}",
                    domainName, targetLangName, inputJson);

                var payloadObj = new
                {
                    model = "deepseek-chat",
                    messages = new object[]
                    {
                        new { role = "system", content = "You are a professional CAD drawing translator. Output only raw JSON array." },
                        new { role = "user", content = prompt }
                    }
                };

                var requestContent = new StringContent(serializer.Serialize(payloadObj), Encoding.UTF8, "application/json");
                // .Result blocks on the request. A non-success status throws with the numeric
                // status code and the response body.
                var response = client.PostAsync("https://api.deepseek.com/v1/chat/completions", requestContent).Result;
                
                if (!response.IsSuccessStatusCode)
                {
                    string errBody = response.Content.ReadAsStringAsync().Result;
                    throw new Exception($"HTTP {(int)response.StatusCode}: {errBody}");
                }

                string respBody = response.Content.ReadAsStringAsync().Result;
                var respDict = serializer.Deserialize<Dictionary<string, object>>(respBody);
                // Reads choices[0].message.content. A missing key or an empty choices list throws
                // out of this method, because nothing here catches it.
                var choices = respDict["choices"] as System.Collections.ArrayList;
                var message = (choices[0] as Dictionary<string, object>)["message"] as Dictionary<string, object>;
                string content = message["content"] as string ?? string.Empty;

                // 剥离非法格式标签
                int startIdx = content.IndexOf('[');
                // Content is cut from the first [ to the last ], which drops any text or code
                // fences the model puts around the array. If no such pair exists, the content is
                // parsed as it is.
                int endIdx = content.LastIndexOf(']');
                if (startIdx >= 0 && endIdx > startIdx)
                {
                    content = content.Substring(startIdx, endIdx - startIdx + 1);
                }

                // Entries without a string id, or with null text, are skipped. A repeated id keeps
                // the last text, and ordinal comparison makes id matching case-sensitive.
                var parsedArr = serializer.Deserialize<System.Collections.ArrayList>(content);
                var translatedById = new Dictionary<string, string>(StringComparer.Ordinal);
                foreach (Dictionary<string, object> transItem in parsedArr)
                {
                    string idVal = transItem["id"] as string;
                    string txtVal = transItem["text"] as string;
                    if (!string.IsNullOrEmpty(idVal) && txtVal != null)
                    {
                        translatedById[idVal] = txtVal;
                    }
                }
                return translatedById;
            }
        }
        /// <summary>
        /// Accepts a preselected set and passes control to the shared contract translation path
        /// with the cost notice turned on.
        /// </summary>
        [CommandMethod("MSTRANSLATE", CommandFlags.UsePickSet)]
        public void TranslateSelection()
        {
            ExecuteContractsTranslation(showCostNotification: true);
        }
    }
}
