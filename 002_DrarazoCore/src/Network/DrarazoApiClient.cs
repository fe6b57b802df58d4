/*
 * Client for the translation service's JSON API: accounts, wallet, payments, quotes, interactive
 * translation, translation jobs and OCR-correction jobs, plus an enterprise mode that checks a
 * signed grant and sends text to a configured chat-completion endpoint. Cloud calls go through
 * GetAsync, PostAsync or the SSE reader, which unwrap a success/data/error envelope and raise
 * DrarazoApiException on failure. Job-creating calls follow a fixed order: check the recovery
 * journal, record a pending entry under an idempotency key, post, link the returned job id, poll
 * while the status is queued, and throw unless a final status arrives. Commits store a local
 * receipt before posting and drop it only after the server echoes the same receipt. Enterprise
 * quotes and jobs live only in memory, under ids that start with "enterprise-".
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Collections.Generic;
using System.Linq;

namespace Drarazo.Core.Network
{
    /// <summary>
    /// One instance holds the base address, bearer token, recovery journal and enterprise cache
    /// state. The static HTTP clients and serializer are shared by every instance.
    /// </summary>
    public class DrarazoApiClient
    {
        /// <summary>
        /// Shared by GetAsync, PostAsync and the interactive SSE path for all instances. The
        /// 60-second timeout applies to every cloud call except the enterprise lease and
        /// chat-completion requests, which use their own clients.
        /// </summary>
        private static readonly HttpClient _httpClient;
        /// <summary>
        /// A limit of 32 * 1024 * 1024 = 33,554,432 characters. It applies both when parsing a
        /// response envelope and when re-serializing its data node for typed deserialization.
        /// </summary>
        private static readonly JavaScriptSerializer _json;
        /// <summary>
        /// Per-instance client for the enterprise chat-completion endpoint, with a 90-second
        /// timeout. A caller-supplied handler replaces the default one, and the default handler
        /// does not follow redirects.
        /// </summary>
        private readonly HttpClient _enterpriseHttp;
        private readonly string _enterpriseSession = Guid.NewGuid().ToString("N");
        /// <summary>
        /// Holds at most one enterprise quote at a time, because EnterpriseQuoteAsync clears it
        /// before adding a new one. Every access locks on the dictionary itself.
        /// </summary>
        private readonly Dictionary<string, QuoteRequestPayload> _enterpriseQuotes = new Dictionary<string, QuoteRequestPayload>();
        /// <summary>
        /// Expiry for the single stored enterprise quote, checked in EnterpriseTranslateAsync.
        /// </summary>
        private DateTime _enterpriseQuoteExpiresAt;
        /// <summary>
        /// Enterprise translation results waiting for CommitJobAsync, CancelJobAsync or
        /// ReportTranslationScopeOutcomeAsync. Each entry is removed by CompleteEnterpriseJob.
        /// </summary>
        private readonly Dictionary<string, JobResponseData> _enterpriseJobs = new Dictionary<string, JobResponseData>();
        /// <summary>
        /// Until this time, a matching online grant is reused without contacting the lease server.
        /// MinValue forces the next check to go online.
        /// </summary>
        private DateTime _enterpriseNextCheck = DateTime.MinValue;
        /// <summary>
        /// The grant trusted by the short-term cache in CheckEnterpriseAsync, matched by signature
        /// against the grant stored in the settings.
        /// </summary>
        private EnterpriseGrant _lastOnlineGrant;
        /// <summary>
        /// Runs once per process. The |= adds TLS 1.2 to the process-wide protocol flags without
        /// removing any already enabled, and a failure to set it is ignored.
        /// </summary>
        static DrarazoApiClient()
        {
            try { System.Net.ServicePointManager.SecurityProtocol |= System.Net.SecurityProtocolType.Tls12; } catch { }
            _httpClient = new HttpClient();
            _httpClient.Timeout = TimeSpan.FromSeconds(60);
            _json = new JavaScriptSerializer();
            _json.MaxJsonLength = 32 * 1024 * 1024;
        }

        /// <summary>
        /// The constructor trims trailing slashes so that relative paths starting with "/" join
        /// cleanly. A value assigned later through the property is not trimmed.
        /// </summary>
        public string BaseUrl { get; set; }
        public string AuthToken { get; set; }
        /// <summary>
        /// May be replaced or set to null after construction. With null, EnsureRecoveryJournalSafe
        /// throws and CommitJobAsync refuses to post, so no cloud job or commit can start.
        /// </summary>
        public LocalTaskRecoveryManager RecoveryManager { get; set; }
        /// <summary>
        /// Used only for the enterprise lease request. The short 8-second timeout and disabled
        /// redirects make an unreachable or redirecting server fail fast, which feeds the
        /// network-error fallback in CheckEnterpriseAsync.
        /// </summary>
        private static readonly HttpClient EnterpriseLicenseHttp = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }) { Timeout = TimeSpan.FromSeconds(8) };

        public DrarazoApiClient(string baseUrl = null, string authToken = null, HttpMessageHandler enterpriseTransport = null)
            : this(baseUrl, authToken, enterpriseTransport, null)
        {
        }

        /// <summary>
        /// Loads the journal immediately, so recovery entries from earlier sessions are in memory
        /// before any call. Without a supplied manager, one is built with a null argument.
        /// </summary>
        public DrarazoApiClient(string baseUrl, string authToken, HttpMessageHandler enterpriseTransport, LocalTaskRecoveryManager recoveryManager)
        {
            _enterpriseHttp = new HttpClient(enterpriseTransport ?? new HttpClientHandler { AllowAutoRedirect = false });
            _enterpriseHttp.Timeout = TimeSpan.FromSeconds(90);
            BaseUrl = !string.IsNullOrEmpty(baseUrl) ? baseUrl.TrimEnd('/') : GetDefaultBaseUrl();
            AuthToken = authToken;
            RecoveryManager = recoveryManager ?? new LocalTaskRecoveryManager(null);
            RecoveryManager.LoadAll();
        }

        private static string GetDefaultBaseUrl()
        {
            // A non-empty DRARAZO_API_URL overrides the built-in address and is trimmed the same
            // way as a constructor argument.
            string envUrl = Environment.GetEnvironmentVariable("DRARAZO_API_URL");
            if (!string.IsNullOrEmpty(envUrl)) return envUrl.TrimEnd('/');
            return "https://api.cad-translate.example";
        }

        /// <summary>
        /// Each of these thin wrappers returns the deserialized "data" node, or null when the
        /// envelope has none.
        /// </summary>
        public async Task<AuthResponseData> LoginAsync(AuthRequestPayload request) { return await PostAsync<AuthResponseData>("/v1/auth/login", request); }
        public async Task<AuthResponseData> RegisterAsync(AuthRequestPayload request) { return await PostAsync<AuthResponseData>("/v1/auth/register", request); }
        /// <summary>
        /// The bare phone string is wrapped in an SmsCodeRequest so that it serializes as a "phone"
        /// field.
        /// </summary>
        public async Task<SmsCodeResponseData> RequestSmsCodeAsync(string phone) { return await PostAsync<SmsCodeResponseData>("/v1/auth/sms-code", new SmsCodeRequest { phone = phone }); }
        /// <summary>
        /// Posts to the same route as RegisterAsync, but with a phone payload and a different
        /// response type.
        /// </summary>
        public async Task<PhoneAccountData> PhoneRegisterAsync(PhoneRegisterRequest request) { return await PostAsync<PhoneAccountData>("/v1/auth/register", request); }
        public async Task<PhoneAccountData> PhoneLoginAsync(PhoneLoginRequest request) { return await PostAsync<PhoneAccountData>("/v1/auth/login", request); }
        public async Task<PhoneAccountData> PhoneSmsLoginAsync(PhoneSmsLoginRequest request) { return await PostAsync<PhoneAccountData>("/v1/auth/sms-login", request); }
        public async Task<WalletBalanceData> GetWalletBalanceAsync() { return await GetAsync<WalletBalanceData>("/v1/wallet"); }
        public async Task<ReferralSummaryData> GetReferralSummaryAsync() { return await GetAsync<ReferralSummaryData>("/v1/account/referrals"); }

        /// <summary>
        /// The device id is sent in the body as device_id.
        /// </summary>
        public async Task<ClaimDeviceResult> ClaimDeviceAsync(string deviceId)
        {
            return await PostAsync<ClaimDeviceResult>("/v1/account/claim-device",
                new ClaimDeviceRequest { device_id = deviceId });
        }

        public async Task<RedeemResult> RedeemAsync(string code)
        {
            return await PostAsync<RedeemResult>("/v1/redeem", new RedeemRequest { code = code });
        }

        public async Task<List<PaymentPackage>> GetPackagesAsync() { return await GetAsync<List<PaymentPackage>>("/v1/payments/packages"); }
        /// <summary>
        /// The key is sent twice, in the body and in the Idempotency-Key header. Retrying with the
        /// same key therefore lets the server match the repeat order.
        /// </summary>
        public async Task<PaymentOrder> CreateOrderAsync(string packageId, string idempotencyKey)
        {
            // A whitespace-only key is rejected as well as an empty one, so no order is posted
            // without a usable key.
            if (string.IsNullOrWhiteSpace(idempotencyKey)) throw new ArgumentException("下单请求标识不能为空", "idempotencyKey");
            return await PostAsync<PaymentOrder>(
                "/v1/payments/orders",
                new CreateOrderRequest { package_id = packageId, idempotency_key = idempotencyKey },
                idempotencyKey);
        }
        public async Task<PaymentOrderStatus> GetOrderStatusAsync(string orderId)
        {
            // Only null or empty is checked here. The id is appended to the path as given, unlike
            // in the refresh and cancel calls.
            if (string.IsNullOrEmpty(orderId)) throw new ArgumentNullException("orderId");
            return await GetAsync<PaymentOrderStatus>("/v1/payments/orders/" + orderId);
        }

        /// <summary>
        /// Asks the server to refresh an order's status, after checking that the id has the fixed
        /// 32-character form.
        /// </summary>
        public async Task<PaymentOrderStatus> RefreshOrderStatusAsync(string orderId)
        {
            if (string.IsNullOrEmpty(orderId)) throw new ArgumentNullException("orderId");
            // The id must be exactly 32 lowercase hex characters, which matches a Guid formatted
            // with "N". An uppercase 'A' or a 31-character id throws before any request.
            if (orderId.Length != 32) throw new ArgumentException("订单号格式无效", "orderId");
            foreach (char c in orderId)
                if (!((c >= '0' && c <= '9') || (c >= 'a' && c <= 'f'))) throw new ArgumentException("订单号格式无效", "orderId");
            // The empty dictionary serializes to "{}", so the POST carries a valid JSON body.
            return await PostAsync<PaymentOrderStatus>(
                "/v1/payments/orders/" + orderId + "/refresh",
                new Dictionary<string, object>());
        }

        public async Task<List<PaymentOrderStatus>> GetRecentPaymentOrdersAsync()
        {
            return await GetAsync<List<PaymentOrderStatus>>("/v1/payments/orders");
        }

        /// <summary>
        /// Uses the same 32-character lowercase hex check as RefreshOrderStatusAsync before posting
        /// the cancel request.
        /// </summary>
        public async Task<PaymentOrderStatus> CancelPaymentOrderAsync(string orderId)
        {
            if (string.IsNullOrEmpty(orderId)) throw new ArgumentNullException("orderId");
            if (orderId.Length != 32) throw new ArgumentException("订单号格式无效", "orderId");
            foreach (char c in orderId)
                if (!((c >= '0' && c <= '9') || (c >= 'a' && c <= 'f')))
                    throw new ArgumentException("订单号格式无效", "orderId");
            return await PostAsync<PaymentOrderStatus>(
                "/v1/payments/orders/" + orderId + "/cancel",
                new Dictionary<string, object>());
        }

        /// <summary>翻译额度预估，永不扣费、永不写入正式账本。</summary>
        public async Task<QuoteResponseData> GetQuoteAsync(QuoteRequestPayload request)
        {
            // A null request, null items or zero items are all rejected before any network or
            // enterprise check.
            if (request == null || request.items == null || request.items.Count == 0)
            {
                throw new ArgumentException("报价请求条目不能为空", "request");
            }
            // In enterprise mode the measured time includes the grant check. In cloud mode it is
            // the full POST round trip.
            var timer = System.Diagnostics.Stopwatch.StartNew();
            // Settings are re-read on every call, so turning enterprise mode on or off takes
            // effect for the next quote without rebuilding the client.
            var quote = GetEnterpriseSettings().Enabled
                ? await EnterpriseQuoteAsync(request)
                : await PostAsync<QuoteResponseData>("/v1/translation-quotes", request);
            // The wait is measured on the client and written into the returned quote; a null quote
            // is passed through unchanged.
            if (quote != null) quote.client_elapsed_ms = timer.ElapsedMilliseconds;
            return quote;
        }

        /// <summary>
        /// 用户主动选区的低延迟翻译。服务器要求完整、可匹配的本地缓存；
        /// 文本体积和扣费口径与正常翻译完全相同。优先按 SSE 接收已完成增量；
        /// 中间代理不返回事件流时自动降级为同一幂等键的即时 JSON 结果。
        /// </summary>
        public async Task<JobResponseData> TranslateInteractiveAsync(
            InteractiveTranslateRequestPayload request,
            Action<TranslatedItemData> onItem = null)
        {
            // An empty selection is rejected before any journal access or network call.
            if (request == null || request.items == null || request.items.Count == 0)
            {
                throw new ArgumentException("交互快译条目不能为空", "request");
            }
            // Rejected with 403 before the journal is touched, so enterprise users leave no
            // pending interactive entry.
            if (GetEnterpriseSettings().Enabled)
            {
                throw new DrarazoApiException("INTERACTIVE_UNAVAILABLE", "企业模式请使用常规翻译流程。", 403);
            }

            // Must come before RecordPending. It reloads the journal and blocks the call if legacy
            // sensitive values were not cleared.
            EnsureRecoveryJournalSafe();
            // A caller-supplied key is kept, so repeating the same payload reuses the server's
            // idempotent result. Otherwise a fresh 32-character key is generated and written back
            // into the request.
            string idempotencyKey = !string.IsNullOrEmpty(request.idempotency_key)
                ? request.idempotency_key : Guid.NewGuid().ToString("N");
            request.idempotency_key = idempotencyKey;
            // Streaming is used when the request asked for it or a per-item callback is given. For
            // example, stream=false with a callback becomes stream=true in the posted body.
            bool wantStream = request.stream || onItem != null;
            request.stream = wantStream;

            // The pending entry uses the placeholder quote id "interactive-pending" and the item
            // count. A journal I/O failure becomes a 500 and a key conflict becomes a 409, both
            // before any request is sent.
            if (RecoveryManager != null)
            {
                try
                {
                    RecoveryManager.RecordPending("translation", "interactive-pending", idempotencyKey,
                        request.drawing_fingerprint, null, request.items.Count, 0);
                }
                catch (System.IO.IOException ex)
                { throw new DrarazoApiException("LOCAL_RECOVERY_JOURNAL_SAVE_FAILED", ex.Message, 500); }
                catch (InvalidOperationException ex)
                { throw new DrarazoApiException("LOCAL_RECOVERY_IDEMPOTENCY_CONFLICT", ex.Message, 409); }
            }

            var timer = System.Diagnostics.Stopwatch.StartNew();
            JobResponseData job;
            if (wantStream)
            {
                // Despite the await, this runs synchronously on the calling thread; see
                // PostInteractiveSseAsync.
                job = await PostInteractiveSseAsync(request, idempotencyKey, onItem).ConfigureAwait(false);
            }
            else
            {
                job = await PostAsync<JobResponseData>(
                    "/v1/translation-interactive", request, idempotencyKey).ConfigureAwait(false);
            }
            // The wait includes the whole stream or the JSON round trip.
            if (job != null) job.client_wait_ms = timer.ElapsedMilliseconds;

            // The server's job id is linked to the idempotency key before the status is checked,
            // so even a not-ready result stays recoverable.
            if (RecoveryManager != null && job != null && !string.IsNullOrEmpty(job.id))
            {
                SaveReturnedJobReference(idempotencyKey, job.id, job.status);
            }

            // Only "translated" counts as usable. Any other status, or no job at all, throws a 409
            // naming the job id, or the key when there is no id.
            if (job == null || !string.Equals(job.status, "translated", StringComparison.OrdinalIgnoreCase))
            {
                throw new DrarazoApiException("INTERACTIVE_NOT_READY",
                    "交互快译未返回可写回结果：" + (job == null ? idempotencyKey : (job.id ?? idempotencyKey)),
                    409);
            }
            return job;
        }

        /// <summary>
        /// Runs the blocking SSE reader to completion and wraps its result in an already-completed
        /// task.
        /// </summary>
        private Task<JobResponseData> PostInteractiveSseAsync(
            InteractiveTranslateRequestPayload request, string idempotencyKey,
            Action<TranslatedItemData> onItem)
        {
            return System.Threading.Tasks.Task.FromResult(
                PostInteractiveSseSync(request, idempotencyKey, onItem));
        }

        /// <summary>
        /// Posts the request asking for an event stream. It streams items while the response is
        /// text/event-stream or has no content type, and otherwise falls back to the JSON envelope
        /// returned under the same idempotency key.
        /// </summary>
        private JobResponseData PostInteractiveSseSync(
            InteractiveTranslateRequestPayload request, string idempotencyKey,
            Action<TranslatedItemData> onItem)
        {
            var url = BaseUrl + "/v1/translation-interactive";
            var json = _json.Serialize(request);
            using (var requestMessage = new HttpRequestMessage(HttpMethod.Post, url))
            {
                requestMessage.Content = new StringContent(json, Encoding.UTF8, "application/json");
                // The Accept header is cleared so that only text/event-stream is requested.
                requestMessage.Headers.Accept.Clear();
                requestMessage.Headers.Accept.Add(
                    new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("text/event-stream"));
                if (!string.IsNullOrEmpty(AuthToken))
                {
                    requestMessage.Headers.Authorization = new AuthenticationHeaderValue("Bearer", AuthToken);
                }
                if (!string.IsNullOrEmpty(idempotencyKey))
                {
                    requestMessage.Headers.Add("Idempotency-Key", idempotencyKey);
                }

                System.Net.Http.HttpResponseMessage response;
                try
                {
                    // ResponseHeadersRead returns as soon as headers arrive, so the body can be
                    // read line by line as events come in.
                    response = _httpClient.SendAsync(
                        requestMessage, System.Net.Http.HttpCompletionOption.ResponseHeadersRead).GetAwaiter().GetResult();
                }
                catch (System.Threading.Tasks.TaskCanceledException timeoutEx)
                {
                    throw new DrarazoApiException("NETWORK_TIMEOUT",
                        "网络请求超时，请检查服务连接: " + timeoutEx.Message, 504);
                }
                catch (Exception ex)
                {
                    throw new DrarazoApiException("NETWORK_ERROR",
                        "网络通信异常: " + ex.Message, 500);
                }

                using (response)
                {
                    string contentType = response.Content.Headers.ContentType != null
                        ? response.Content.Headers.ContentType.MediaType : null;
                    // Only a success status counts as a stream. For example, 200 with
                    // application/json takes the JSON fallback, and a 4xx always goes through the
                    // envelope and error path below.
                    bool sse = response.IsSuccessStatusCode
                        && (contentType == null
                        || contentType.IndexOf("event-stream", StringComparison.OrdinalIgnoreCase) >= 0);
                    if (!sse)
                    {
                        // This is the same envelope handling as PostAsync, kept inline because
                        // this method uses its own request message and response mode.
                        string text = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                        Dictionary<string, object> envJson;
                        try { envJson = _json.Deserialize<Dictionary<string, object>>(text); }
                        catch { throw new DrarazoApiException("INVALID_JSON", "服务端返回非合法 JSON: " + text, (int)response.StatusCode, ReadRetryAfterSeconds(response)); }
                        string errCode = "UNKNOWN_ERROR", errMsg = "请求失败";
                        Dictionary<string, object> err = envJson != null && envJson.ContainsKey("error")
                            ? envJson["error"] as Dictionary<string, object> : null;
                        if (err != null)
                        {
                            if (err.ContainsKey("code")) errCode = Convert.ToString(err["code"]);
                            if (err.ContainsKey("message")) errMsg = Convert.ToString(err["message"]);
                        }
                        // A 200 response whose envelope has success=false, or has no success key,
                        // is still an error and carries the server's code and message when
                        // present.
                        if (!response.IsSuccessStatusCode || envJson == null ||
                            !envJson.ContainsKey("success") || !Convert.ToBoolean(envJson["success"]))
                        {
                            throw new DrarazoApiException(errCode, errMsg, (int)response.StatusCode, ReadRetryAfterSeconds(response));
                        }
                        if (envJson.ContainsKey("data") && envJson["data"] != null)
                        {
                            // The untyped data node is serialized again and then deserialized as
                            // JobResponseData to get a typed object.
                            var dataStr = _json.Serialize(envJson["data"]);
                            return _json.Deserialize<JobResponseData>(dataStr);
                        }
                        // A success envelope with no data returns null, and
                        // TranslateInteractiveAsync then throws INTERACTIVE_NOT_READY.
                        return null;
                    }

                    // -------- SSE 解析（event: / data:，事件以空行边界）--------
                    var items = new List<TranslatedItemData>();
                    // Parser state kept across lines: the completion event, the current event
                    // name, and the data lines gathered since the last blank line.
                    JobResponseData done = null;
                    string curEvent = null;
                    var dataBuf = new System.Text.StringBuilder();
                    using (var stream = response.Content.ReadAsStreamAsync().GetAwaiter().GetResult())
                    using (var reader = new System.IO.StreamReader(stream, Encoding.UTF8))
                    {
                        string line;
                        while ((line = reader.ReadLine()) != null)
                        {
                            // A blank line ends an event. If no data lines were gathered, nothing
                            // is dispatched and the event name is kept for the next block.
                            if (line.Length == 0)
                            {
                                if (dataBuf.Length > 0)
                                {
                                    var payload = dataBuf.ToString();
                                    dataBuf.Clear();
                                    // An event without an "event:" line is named "message" and is
                                    // ignored, like any other unrecognized name.
                                    var current = curEvent ?? "message";
                                    curEvent = null;
                                    // Each item is kept in arrival order and handed to the
                                    // callback at once, before the stream finishes.
                                    if (string.Equals(current, "item", StringComparison.OrdinalIgnoreCase))
                                    {
                                        var item = _json.Deserialize<TranslatedItemData>(payload);
                                        if (item != null)
                                        {
                                            items.Add(item);
                                            if (onItem != null) onItem(item);
                                        }
                                    }
                                    else if (string.Equals(current, "done", StringComparison.OrdinalIgnoreCase))
                                    {
                                        // If several done events arrive, the last one wins, and
                                        // reading continues until the stream closes.
                                        done = _json.Deserialize<JobResponseData>(payload);
                                    }
                                    else if (string.Equals(current, "error", StringComparison.OrdinalIgnoreCase))
                                    {
                                        // A streamed error ends the call with code 502 regardless
                                        // of the HTTP status, using the server's code and message
                                        // when present.
                                        var err = _json.Deserialize<Dictionary<string, object>>(payload);
                                        var c = err != null && err.ContainsKey("code") ? Convert.ToString(err["code"]) : "INTERACTIVE_FAILED";
                                        var m = err != null && err.ContainsKey("message") ? Convert.ToString(err["message"]) : "交互快译失败";
                                        throw new DrarazoApiException(c, m, 502);
                                    }
                                }
                                continue;
                            }
                            // For example, "event: item" gives "item" after the six-character
                            // prefix is removed and the rest is trimmed.
                            if (line.StartsWith("event:", StringComparison.OrdinalIgnoreCase))
                            {
                                curEvent = line.Substring(6).Trim();
                            }
                            else if (line.StartsWith("data:", StringComparison.OrdinalIgnoreCase))
                            {
                                // Several data lines in one event are joined with newlines. For
                                // example, "data: {" and "data: }" become "{\n}". Lines with any
                                // other prefix, such as ids or comments, are ignored.
                                if (dataBuf.Length > 0) dataBuf.Append('\n');
                                dataBuf.Append(line.Substring(5).TrimStart());
                            }
                        }
                    }

                    // A done event that is not followed by a blank line is never dispatched, so a
                    // stream that ends mid-event lands here too.
                    if (done == null)
                    {
                        throw new DrarazoApiException("INTERACTIVE_NOT_READY", "交互快译流未收到完成事件", 409);
                    }
                    // Items from the stream fill in when the done payload has none. A done payload
                    // with its own items keeps them.
                    if (done.items == null || done.items.Count == 0) done.items = items;
                    if (string.IsNullOrEmpty(done.status)) done.status = "translated";
                    // Marks the result as coming from the streaming path; a missing status was
                    // already defaulted to "translated" above.
                    done.interactive_fast_path = true;
                    return done;
                }
            }
        }

        /// <summary>
        /// OCR 固定白名单找补定价。网络、扣费、认证在 Core；CAD 层必须保存候选快照并由用户确认。
        /// </summary>
        public async Task<QuoteResponseData> GetOcrCorrectionQuoteAsync(OcrCorrectionQuoteRequestPayload request)
        {
            // A null request, null items or an empty candidate list are rejected before any mode
            // check.
            if (request == null || request.items == null || request.items.Count == 0)
                throw new ArgumentException("OCR 找补候选不能为空", "request");
            // Enterprise mode refuses with 403 before any request, so nothing is sent or charged.
            if (GetEnterpriseSettings().Enabled)
                throw new DrarazoApiException("OCR_CORRECTION_UNAVAILABLE",
                    "当前企业离线/直连模式尚未接入 OCR 找补，未调用、未收费。", 403);
            // Only prices the candidates. No journal entry or idempotency key is involved here.
            return await PostAsync<QuoteResponseData>("/v1/ocr-correction-quotes", request);
        }

        /// <summary>创建 OCR 找补冻结任务。仅在条件性 commit 成功并回读确认后才计费。</summary>
        public async Task<OcrCorrectionJobResponseData> CreateOcrCorrectionJobAsync(OcrCorrectionJobRequestPayload request)
        {
            // A job needs the quote id returned by GetOcrCorrectionQuoteAsync.
            if (request == null || string.IsNullOrEmpty(request.quote_id))
                throw new ArgumentException("OCR 找补任务缺少报价编号", "request");
            if (GetEnterpriseSettings().Enabled)
                throw new DrarazoApiException("OCR_CORRECTION_UNAVAILABLE",
                    "当前企业离线/直连模式尚未接入 OCR 找补，未调用、未收费。", 403);
            // Must pass before the pending entry is written, in the same order as CreateJobAsync.
            EnsureRecoveryJournalSafe();
            // An empty key is replaced with a new 32-character Guid and written back into the
            // request, so a retry of the same request object reuses it.
            string idempotencyKey = string.IsNullOrEmpty(request.idempotency_key) ? Guid.NewGuid().ToString("N") : request.idempotency_key;
            request.idempotency_key = idempotencyKey;
            // The entry is recorded under kind "ocr_correction" with zero counts, and the same
            // exception mapping as the translation paths.
            if (RecoveryManager != null)
            {
                try
                {
                    RecoveryManager.RecordPending("ocr_correction", request.quote_id, idempotencyKey,
                        request.drawing_fingerprint, null, 0, 0);
                }
                catch (System.IO.IOException ex)
                { throw new DrarazoApiException("LOCAL_RECOVERY_JOURNAL_SAVE_FAILED", ex.Message, 500); }
                catch (InvalidOperationException ex)
                { throw new DrarazoApiException("LOCAL_RECOVERY_IDEMPOTENCY_CONFLICT", ex.Message, 409); }
            }
            // 声明支持队列轮询；服务端返回排队状态时由客户端轮询结果。
            var extraHeaders = new Dictionary<string, string>
            {
                { "X-Drarazo-Queue-Capability", "poll-v1" }
            };
            // The queue-capability header tells the server this client can poll, so it may answer
            // with a queued status instead of a final one.
            var job = await PostAsync<OcrCorrectionJobResponseData>(
                "/v1/ocr-correction-jobs", request, idempotencyKey, extraHeaders);
            if (RecoveryManager != null && job != null && !string.IsNullOrEmpty(job.id))
            {
                SaveReturnedJobReference(idempotencyKey, job.id, job.status);
            }
            // Polls using the server's retry_after_seconds, or 2 seconds when absent, for at most
            // 120 seconds. If the reply has no id, the idempotency key is used as the id.
            if (job != null && IsJobInProgress(job.status))
            {
                job = await this.PollOcrCorrectionJobAsync(
                    job.id ?? idempotencyKey,
                    job.retry_after_seconds.GetValueOrDefault(2),
                    120);
                // The polled final status is copied into the journal entry under the job id.
                if (RecoveryManager != null && job != null && !string.IsNullOrEmpty(job.id))
                {
                    RecoveryManager.UpdateStatus(job.id, job.status);
                }
            }
            // committed 和审计性 failed_charged 都是终局；CAD 层根据状态与 OCR 动作继续决定是否写回。
            if (job == null || (!string.Equals(job.status, "committed", StringComparison.OrdinalIgnoreCase)
                && !string.Equals(job.status, "failed_charged", StringComparison.OrdinalIgnoreCase)))
                throw new DrarazoApiException("OCR_JOB_NOT_READY", "找补任务尚未返回最终结果，未改动确认文字。请用原任务编号查询或恢复：" + (job == null ? idempotencyKey : (job.id ?? idempotencyKey)), 409);
            // Only "committed" or "failed_charged" reach the caller; every other outcome threw
            // above.
            return job;
        }
        /// <summary>
        /// Tells whether a status still needs polling. Null or empty counts as finished, so it
        /// never triggers polling.
        /// </summary>
        private static bool IsJobInProgress(string status)
        {
            if (string.IsNullOrEmpty(status))
                return false;
            return string.Equals(status, "queued", StringComparison.OrdinalIgnoreCase)
                || string.Equals(status, "dispatch_pending", StringComparison.OrdinalIgnoreCase)
                || string.Equals(status, "requesting", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>查询任务状态（用于网络波动恢复与写回前二次校验）。</summary>
        public async Task<JobResponseData> GetJobAsync(string jobId)
        {
            if (string.IsNullOrEmpty(jobId))
            {
                throw new ArgumentNullException("jobId");
            }
            // The job id is appended to the path unchanged.
            return await GetAsync<JobResponseData>("/v1/translation-jobs/" + jobId);
        }

        /// <summary>查询 OCR 找补任务状态（用于本地恢复；不复制固定白名单逻辑）。</summary>
        public async Task<OcrCorrectionJobResponseData> GetOcrCorrectionJobAsync(string jobId)
        {
            if (string.IsNullOrEmpty(jobId))
            {
                throw new ArgumentNullException("jobId");
            }
            // Same lookup for OCR-correction jobs, on their own route.
            return await GetAsync<OcrCorrectionJobResponseData>("/v1/ocr-correction-jobs/" + jobId);
        }

        /// <summary>按本地恢复记录查询翻译任务；队列中时继续等待，绝不自动重新翻译或重写图纸。</summary>
        public async Task<JobResponseData> RecoverJobAsync(string jobId)
        {
            if (string.IsNullOrEmpty(jobId)) throw new ArgumentNullException("jobId");
            // A fresh server read. Recovery never reposts the original request.
            var job = await GetJobAsync(jobId).ConfigureAwait(false);
            // Polls with the default 1800-second limit while the job is still queued or
            // dispatching.
            if (job != null && IsJobInProgress(job.status))
                job = await PollTranslationJobAsync(job.id).ConfigureAwait(false);
            // The journal takes whatever final status the server reports, without re-posting or
            // rewriting anything.
            if (RecoveryManager != null && job != null) RecoveryManager.UpdateStatus(job.id, job.status);
            return job;
        }

        /// <summary>按本地恢复记录查询 OCR 找补任务。</summary>
        public async Task<OcrCorrectionJobResponseData> RecoverOcrCorrectionJobAsync(string jobId)
        {
            if (string.IsNullOrEmpty(jobId)) throw new ArgumentNullException("jobId");
            var job = await GetOcrCorrectionJobAsync(jobId).ConfigureAwait(false);
            if (job != null && IsJobInProgress(job.status))
                job = await PollOcrCorrectionJobAsync(job.id, job.retry_after_seconds ?? 2).ConfigureAwait(false);
            if (RecoveryManager != null && job != null) RecoveryManager.UpdateStatus(job.id, job.status);
            return job;
        }

        /// <summary>
        /// Waits before each read. The interval grows 250, 500, ... up to 2000 ms; the first seven
        /// waits add up to 7 seconds, and each later one is 2 seconds.
        /// </summary>
        private async Task<JobResponseData> PollTranslationJobAsync(string jobId, int maxWaitSeconds = 1800)
        {
            var deadline = DateTime.UtcNow.AddSeconds(maxWaitSeconds);
            int intervalMs = 250;
            while (DateTime.UtcNow < deadline)
            {
                await Task.Delay(intervalMs).ConfigureAwait(false);
                var job = await GetJobAsync(jobId).ConfigureAwait(false);
                // A null job leaves the loop and ends in JOB_POLL_TIMEOUT, the same as running out
                // of time.
                if (job == null) break;
                if (!IsJobInProgress(job.status))
                {
                    // request_unknown means the server cannot tell whether the model request ran,
                    // so the caller must not resubmit.
                    if (string.Equals(job.status, "request_unknown", StringComparison.OrdinalIgnoreCase))
                        throw new DrarazoApiException("TASK_RECOVERY_REQUIRED", "翻译任务状态待核查，请勿重复提交或扣费。任务编号：" + jobId, 409);
                    if (string.Equals(job.status, "cancelled", StringComparison.OrdinalIgnoreCase))
                        throw new DrarazoApiException("JOB_CANCELLED", "翻译任务已被取消", 409);
                    // Any other finished status, including failures, is returned for the caller to
                    // judge.
                    return job;
                }
                // The deadline is checked only before each wait, so the last wait can run past it
                // by up to 2 seconds.
                intervalMs = Math.Min(intervalMs + 250, 2000);
            }
            throw new DrarazoApiException("JOB_POLL_TIMEOUT", "云端翻译排队等待超时，任务仍在服务端执行中，请稍后用原任务编号恢复，未写回图纸。任务编号：" + jobId, 504);
        }

        private async Task<OcrCorrectionJobResponseData> PollOcrCorrectionJobAsync(
            string jobId, int initialIntervalSeconds, int maxWaitSeconds = 120)
        {
            var deadline = DateTime.UtcNow.AddSeconds(maxWaitSeconds);
            // The interval is never below one second. For example, a hint of 0 gives 1000 ms and a
            // hint of 3 gives 3000 ms.
            int intervalMs = Math.Max(1000, initialIntervalSeconds * 1000);
            while (DateTime.UtcNow < deadline)
            {
                await Task.Delay(intervalMs).ConfigureAwait(false);
                var job = await GetOcrCorrectionJobAsync(jobId).ConfigureAwait(false);
                // A null reply ends polling, and the method then throws OCR_POLL_TIMEOUT.
                if (job == null)
                    break;
                if (!IsJobInProgress(job.status))
                {
                    if (string.Equals(job.status, "request_unknown", StringComparison.OrdinalIgnoreCase))
                    {
                        throw new DrarazoApiException(
                            "OCR_TASK_RECOVERY_REQUIRED",
                            "OCR 找补任务状态待核查，请勿重复提交或扣费。任务编号：" + jobId,
                            409);
                    }
                    // Finished statuses, including failures other than request_unknown, are
                    // returned for CreateOcrCorrectionJobAsync to check.
                    return job;
                }
                // A positive hint from the server replaces the interval. A missing or zero hint
                // keeps the previous one.
                if (job.retry_after_seconds.HasValue && job.retry_after_seconds.Value > 0)
                    intervalMs = Math.Max(1000, job.retry_after_seconds.Value * 1000);
            }
            throw new DrarazoApiException(
                "OCR_POLL_TIMEOUT",
                "云端 OCR 找补排队等待超时，任务仍在服务端执行中，请稍后用原任务编号恢复。任务编号：" + jobId,
                504);
        }

        public async Task<JobResponseData> CreateJobAsync(CreateJobRequestPayload request)
        {
            // Every job needs a quote id, from the cloud or from EnterpriseQuoteAsync.
            if (request == null || string.IsNullOrEmpty(request.quote_id))
            {
                throw new ArgumentException("任务请求参数不完整", "request");
            }
            // 企业报价走用户自己的 OpenAI 兼容接口，不经云端翻译任务。
            if (request.quote_id.StartsWith("enterprise-", StringComparison.Ordinal))
            {
                // This branch runs before the journal check, so enterprise jobs never reach the
                // recovery journal or the cloud job route.
                return await EnterpriseTranslateAsync(request);
            }
            // Must run before RecordPending; it reloads the journal and blocks new jobs if cleanup
            // of legacy values is incomplete.
            EnsureRecoveryJournalSafe();
            // Keeping a caller-supplied key lets a retried call reach the same server job instead
            // of creating a second one.
            string idempotencyKey = !string.IsNullOrEmpty(request.idempotency_key) ? request.idempotency_key : Guid.NewGuid().ToString("N");
            request.idempotency_key = idempotencyKey;
            // 企业报价编号不进入本地恢复记录；云端任务先写恢复记录。
            if (RecoveryManager != null && !request.quote_id.StartsWith("enterprise-", StringComparison.Ordinal))
            {
                // The pending entry is written before the POST, so a crash during the request
                // still leaves the key on disk. A null item list is recorded as zero items.
                try
                {
                    RecoveryManager.RecordPending("translation", request.quote_id, idempotencyKey,
                        request.drawing_fingerprint, null, request.items != null ? request.items.Count : 0, 0);
                }
                catch (System.IO.IOException ex)
                {
                    throw new DrarazoApiException("LOCAL_RECOVERY_JOURNAL_SAVE_FAILED", ex.Message, 500);
                }
                catch (InvalidOperationException ex)
                {
                    throw new DrarazoApiException("LOCAL_RECOVERY_IDEMPOTENCY_CONFLICT", ex.Message, 409);
                }
            }
            // Measures the whole wait including polling, and is written into client_wait_ms only
            // on success.
            var clientTimer = System.Diagnostics.Stopwatch.StartNew();
            var extraHeaders = new Dictionary<string, string>
            {
                { "X-Drarazo-Queue-Capability", "poll-v1" }
            };
            // Sent with both the Idempotency-Key header and the queue-capability header.
            var job = await PostAsync<JobResponseData>("/v1/translation-jobs", request, idempotencyKey, extraHeaders);
            if (RecoveryManager != null && job != null && !string.IsNullOrEmpty(job.id))
            {
                // Links the job id to the key at once; a failure here throws before polling.
                SaveReturnedJobReference(idempotencyKey, job.id, job.status);
            }
            if (job != null && IsJobInProgress(job.status))
            {
                // Polls with the 1800-second default. If the reply had no id, the idempotency key
                // is used as the job id.
                job = await this.PollTranslationJobAsync(job.id ?? idempotencyKey);
                if (RecoveryManager != null && job != null && !string.IsNullOrEmpty(job.id))
                    RecoveryManager.UpdateStatus(job.id, job.status);
            }
            // Both "translated" and "committed" count as final. Anything else throws a 409 naming
            // the job id, or the key when there is no id.
            if (job == null || (!string.Equals(job.status, "translated", StringComparison.OrdinalIgnoreCase)
                && !string.Equals(job.status, "committed", StringComparison.OrdinalIgnoreCase)))
                throw new DrarazoApiException("TRANSLATION_JOB_NOT_READY", "翻译任务尚未返回最终译文，未进入图纸写回。请用原任务编号查询或恢复：" + (job == null ? idempotencyKey : (job.id ?? idempotencyKey)), 409);
            if (job != null) job.client_wait_ms = clientTimer.ElapsedMilliseconds;
            return job;
        }

        /// <summary>
        /// 写回后向服务端确认任务：先在本机保存写回回执，再请求服务端标记为已提交，并核对服务端回显的回执。
        /// 不可用则抛出带任务编号的错误，本机回执保留以便之后重试确认。
        /// </summary>
        public async Task<JobResponseData> CommitJobAsync(string jobId, CommitJobRequestPayload request)
        {
            if (string.IsNullOrEmpty(jobId)) throw new ArgumentNullException("jobId");
            // 企业任务仅在本机完成，不上报。
            if (jobId.StartsWith("enterprise-", StringComparison.Ordinal)) return CompleteEnterpriseJob(jobId, "committed");
            if (request == null) throw new ArgumentNullException("request");
            // A receipt must be saved locally before the POST. Without a journal, nothing is sent.
            if (RecoveryManager == null)
                throw new DrarazoApiException("LOCAL_COMMIT_RECEIPT_UNAVAILABLE", "本地写回回执管理器不可用，未发送云端确认。", 500);
            EnsureRecoveryJournalSafe();

            // A missing commit id is generated in "D" format, with hyphens. RecordCommitReceipt
            // may still replace it with a stored one.
            if (string.IsNullOrWhiteSpace(request.client_commit_id))
                request.client_commit_id = Guid.NewGuid().ToString("D");
            // A negative count or a blank fingerprint is rejected with 400 before the journal is
            // touched.
            if (request.applied_item_count < 0 || string.IsNullOrWhiteSpace(request.drawing_fingerprint))
                throw new DrarazoApiException("INVALID_COMMIT_RECEIPT", "CAD 写回确认缺少有效的写回数量或图纸指纹，未发送服务端请求。任务编号：" + jobId, 400);

            TaskRecoveryRecord receipt;
            try
            {
                // Returns the receipt actually stored. A conflict (409), invalid item ids (400) or
                // a save failure (500) each stops the POST.
                receipt = RecoveryManager.RecordCommitReceipt(jobId, request.client_commit_id,
                    request.applied_item_count, request.drawing_fingerprint, request.applied_item_ids);
            }
            catch (InvalidOperationException ex)
            { throw new DrarazoApiException("LOCAL_COMMIT_RECEIPT_CONFLICT", "本机已有不同或不完整的写回回执，未发送服务端确认。请保留原图与任务编号并联系支持。任务编号：" + jobId + "；" + ex.Message, 409); }
            catch (ArgumentException ex)
            { throw new DrarazoApiException("INVALID_COMMIT_RECEIPT", "实际写回条目回执无效，未发送服务端确认。任务编号：" + jobId + "；" + ex.Message, 400); }
            catch (System.IO.IOException ex)
            { throw new DrarazoApiException("LOCAL_COMMIT_RECEIPT_SAVE_FAILED", "本地写回回执未能可靠保存，因此未发送服务端确认。图纸已完成本地写回；请保留任务编号并勿重复翻译。任务编号：" + jobId + "；" + ex.Message, 500); }

            // 重试沿用首次保存的回执 ID 与写回数据。
            request.client_commit_id = receipt.CommitReceiptId;
            // AppliedItemCount is read with .Value, so the stored receipt is expected to always
            // carry a count.
            request.applied_item_count = receipt.AppliedItemCount.Value;
            request.applied_item_ids = receipt.CommitAppliedItemIds;
            request.drawing_fingerprint = receipt.CommitDrawingFingerprint;

            string path = string.Format("/v1/translation-jobs/{0}/commit", jobId);
            // No Idempotency-Key header is sent here; the stored client_commit_id identifies a
            // repeated commit.
            var job = await PostAsync<JobResponseData>(path, request);
            // The reply must name the same job with status "committed". Otherwise the local
            // receipt stays for a later retry.
            if (job == null || !string.Equals(job.id, jobId, StringComparison.Ordinal)
                || !string.Equals(job.status, "committed", StringComparison.OrdinalIgnoreCase))
                throw new DrarazoApiException("COMMIT_NOT_CONFIRMED", "服务端没有返回已确认状态；原写回回执已保存在本机，可运行 MSRECOVER 重试确认。任务编号：" + jobId, 502);
            // 只有服务端回显的是同一回执时才可继续，不能因为状态已提交就直接相信。
            if (!string.Equals(job.cad_writeback_receipt_id, receipt.CommitReceiptId, StringComparison.Ordinal)
                || job.cad_applied_item_count != receipt.AppliedItemCount
                || !string.Equals(job.cad_drawing_fingerprint, receipt.CommitDrawingFingerprint, StringComparison.Ordinal))
                throw new DrarazoApiException("COMMIT_RECEIPT_NOT_VERIFIED", "服务端未回显匹配的写回回执；本机回执保留，请先升级服务端再运行 MSRECOVER。任务编号：" + jobId, 409);
            // Item ids are compared without regard to order, using ordinal comparison. ["b","a"]
            // matches ["a","b"], while ["a","a"] does not match ["a"]. This check is skipped when
            // the receipt holds no ids.
            if (receipt.CommitAppliedItemIds != null
                && (job.cad_applied_item_ids == null || !receipt.CommitAppliedItemIds.OrderBy(id => id, StringComparer.Ordinal).SequenceEqual(job.cad_applied_item_ids.OrderBy(id => id, StringComparer.Ordinal), StringComparer.Ordinal)))
                throw new DrarazoApiException("COMMIT_ITEM_RECEIPT_NOT_VERIFIED", "服务端没有回显相同的逐项写回回执；本机回执已保留，请运行 MSRECOVER 核对。任务编号：" + jobId, 409);

            // Remove only after the authoritative server has confirmed the receipt. Cleanup failure is retryable.
            if (!RecoveryManager.TryRemove(jobId))
                throw new DrarazoApiException("LOCAL_COMMIT_RECEIPT_CLEANUP_FAILED", "服务端已确认原写回，但本机暂时未能清理恢复回执。再次运行 MSRECOVER 会先查询已确认状态，不会重翻译或重写图纸。任务编号：" + jobId, 500);
            // Returned only after the receipt is verified and the journal entry removed.
            return job;
        }

        /// <summary>
        /// 根据本机已可靠保存的写回回执恢复确认。绝不重新翻译、绝不重写图纸；
        /// 服务端权威状态仍是唯一终局。缺少完整回执时不发送确认。
        /// </summary>
        public async Task<JobResponseData> RecoverCommitAsync(string jobId)
        {
            // A whitespace-only id is rejected here, unlike the null-or-empty checks elsewhere.
            if (string.IsNullOrWhiteSpace(jobId)) throw new ArgumentNullException("jobId");
            if (RecoveryManager == null)
                throw new DrarazoApiException("LOCAL_COMMIT_RECEIPT_UNAVAILABLE", "本地写回回执管理器不可用。", 500);
            EnsureRecoveryJournalSafe();

            // Only a receipt holding an id, a count and a fingerprint allows a retry; one with
            // just a pending entry does not.
            var receipt = RecoveryManager.Find(jobId);
            if (receipt == null || string.IsNullOrWhiteSpace(receipt.CommitReceiptId)
                || receipt.AppliedItemCount == null || string.IsNullOrWhiteSpace(receipt.CommitDrawingFingerprint))
                throw new DrarazoApiException("LOCAL_COMMIT_RECEIPT_NOT_FOUND", "找不到该任务完整的本地写回回执；未重翻、未重写图纸，也未发送确认。任务编号：" + jobId, 404);

            // The server's current status decides the path: committed or translated retries the
            // commit, and any other status throws.
            var job = await GetJobAsync(jobId).ConfigureAwait(false);
            // A reply for a different id counts as unavailable, and the receipt stays.
            if (job == null || !string.Equals(job.id, jobId, StringComparison.Ordinal))
                throw new DrarazoApiException("JOB_STATUS_UNAVAILABLE", "未取得原任务状态；回执保留在本机，未重翻或改图。任务编号：" + jobId, 503);

            // committed 时只重试确认；translated 时仅补做一次完整幂等的确认。
            if (string.Equals(job.status, "committed", StringComparison.OrdinalIgnoreCase))
                return await CommitJobAsync(jobId,
                    new CommitJobRequestPayload { client_commit_id = receipt.CommitReceiptId,
                        applied_item_count = receipt.AppliedItemCount.Value,
                        applied_item_ids = receipt.CommitAppliedItemIds,
                        drawing_fingerprint = receipt.CommitDrawingFingerprint }).ConfigureAwait(false);
            // Both branches send the stored receipt values unchanged, so the POST is identical to
            // the first attempt.
            if (string.Equals(job.status, "translated", StringComparison.OrdinalIgnoreCase))
                return await CommitJobAsync(jobId,
                    new CommitJobRequestPayload { client_commit_id = receipt.CommitReceiptId,
                        applied_item_count = receipt.AppliedItemCount.Value,
                        applied_item_ids = receipt.CommitAppliedItemIds,
                        drawing_fingerprint = receipt.CommitDrawingFingerprint }).ConfigureAwait(false);
            // request_unknown stops recovery without any repost or commit.
            if (string.Equals(job.status, "request_unknown", StringComparison.OrdinalIgnoreCase))
                throw new DrarazoApiException("TASK_RECOVERY_REQUIRED", "原任务处于待核查状态，未重发模型请求或提交写回确认。请保留图纸与本地回执并联系支持。任务编号：" + jobId, 409);
            // Any other status, including a missing one shown as the placeholder text, is reported
            // as a conflict with the local receipt.
            throw new DrarazoApiException("COMMIT_RECOVERY_STATE_CONFLICT", "原任务状态为 " + (job.status ?? "未知") + "，与本地已写回回执不匹配；回执已保留，未重翻或改图。任务编号：" + jobId, 409);
        }

        /// <summary>
        /// Reloads the journal on every call and allows new cloud work only when
        /// LegacySensitiveValuesCleared is true after loading.
        /// </summary>
        private void EnsureRecoveryJournalSafe()
        {
            if (RecoveryManager == null)
                throw new DrarazoApiException("LOCAL_RECOVERY_JOURNAL_UNAVAILABLE", "本地任务恢复管理器不可用，未发起云端任务。请重新打开 CAD 后重试。", 500);
            RecoveryManager.LoadAll();
            if (RecoveryManager.LegacySensitiveValuesCleared)
                return;
            throw new DrarazoApiException("LOCAL_RECOVERY_CREDENTIAL_SCRUB_FAILED", "本地任务恢复记录读取或敏感字段清理未完成，已阻止新的云端任务。请先联系支持处理恢复记录，不要删除可能包含未完成任务的记录。", 500);
        }

        /// <summary>
        /// Links a server job id to the pending entry. An I/O failure (500) or a link conflict
        /// (409) is reported with the job id so the user does not resubmit.
        /// </summary>
        private void SaveReturnedJobReference(string idempotencyKey, string jobId, string status)
        {
            try
            {
                RecoveryManager.RecordJobId(idempotencyKey, jobId, status);
            }
            catch (System.IO.IOException ex)
            {
                throw new DrarazoApiException("LOCAL_RECOVERY_JOB_LINK_SAVE_FAILED", "服务端可能已接单，但本地任务号保存失败；请勿重新提交。任务编号：" + jobId + "；" + ex.Message, 500);
            }
            catch (InvalidOperationException ex)
            {
                throw new DrarazoApiException("LOCAL_RECOVERY_JOB_LINK_CONFLICT", "服务端任务与本地恢复记录冲突；请勿重新提交。任务编号：" + jobId + "；" + ex.Message, 409);
            }
        }

        /// <summary>
        /// Cancels a job on the server and removes its journal entry only after the server confirms
        /// the cancellation.
        /// </summary>
        public async Task<JobResponseData> CancelJobAsync(string jobId, string reason)
        {
            if (string.IsNullOrEmpty(jobId))
            {
                throw new ArgumentNullException("jobId");
            }
            // Enterprise jobs are only marked cancelled in memory.
            if (jobId.StartsWith("enterprise-", StringComparison.Ordinal)) return CompleteEnterpriseJob(jobId, "cancelled");

            string path = string.Format("/v1/translation-jobs/{0}/cancel", jobId);
            // A null reason is replaced with a fixed default.
            var body = new CancelJobRequestPayload { reason = reason ?? "CAD写回异常自动取消" };
            var job = await PostAsync<JobResponseData>(path, body);
            // The reply must name the same job with status "cancelled". Otherwise the journal
            // entry is kept.
            if (job == null || !string.Equals(job.id, jobId, StringComparison.Ordinal) || !string.Equals(job.status, "cancelled", StringComparison.OrdinalIgnoreCase))
                throw new DrarazoApiException("CANCEL_NOT_CONFIRMED", "服务端未确认取消，原任务恢复记录已保留。请先核对任务与积分状态；任务编号：" + jobId, 502);
            // Without a journal there is nothing to remove. A failed removal throws even though
            // the server did cancel.
            if (RecoveryManager != null && !RecoveryManager.TryRemove(jobId))
                throw new DrarazoApiException("LOCAL_CANCEL_CLEANUP_FAILED", "服务端已确认取消，但本地恢复记录暂未清理。请勿重新提交原任务；任务编号：" + jobId, 500);
            return job;
        }

        /// <summary>交互/排队任务未写回时上报结果（api_rejected / user_cancelled），服务端据此释放预留积分。</summary>
        public async Task<JobResponseData> ReportTranslationScopeOutcomeAsync(string jobId, string reservationId, string outcome)
        {
            // Reports an unapplied scope's outcome so the server can release reserved points.
            if (string.IsNullOrEmpty(jobId)) throw new ArgumentNullException("jobId");
            if (jobId.StartsWith("enterprise-", StringComparison.Ordinal)) return CompleteEnterpriseJob(jobId, "cancelled");
            // The anonymous object serializes to reservation_id and outcome fields.
            var job = await PostAsync<JobResponseData>(string.Format("/v1/translation-jobs/{0}/scope-outcome", jobId),
                new { reservation_id = reservationId, outcome = outcome });
            // The journal is updated with whatever status comes back, without checking it against
            // an expected value.
            if (RecoveryManager != null && job != null) RecoveryManager.UpdateStatus(jobId, job.status);
            return job;
        }

        /// <summary>
        /// Sends a GET with the bearer token when one is set and returns the envelope's data as T.
        /// It throws DrarazoApiException for network, parse or envelope failures.
        /// </summary>
        private async Task<T> GetAsync<T>(string relativePath)
        {
            var url = BaseUrl + relativePath;
            using (var requestMessage = new HttpRequestMessage(HttpMethod.Get, url))
            {
                if (!string.IsNullOrEmpty(AuthToken))
                {
                    requestMessage.Headers.Authorization = new AuthenticationHeaderValue("Bearer", AuthToken);
                }
                HttpResponseMessage response;
                try
                {
                    response = await _httpClient.SendAsync(requestMessage).ConfigureAwait(false);
                }
                catch (System.Threading.Tasks.TaskCanceledException timeoutEx)
                {
                    throw new DrarazoApiException("NETWORK_TIMEOUT", "网络请求超时，请检查服务连接: " + timeoutEx.Message, 504);
                }
                catch (Exception ex)
                {
                    throw new DrarazoApiException("NETWORK_ERROR", "网络通信异常: " + ex.Message, 500);
                }

                // The body is read even on an error status, because the error code and message
                // live in the envelope.
                string content = await response.Content.ReadAsStringAsync().ConfigureAwait(false);

                Dictionary<string, object> apiResponse;
                try
                {
                    apiResponse = _json.Deserialize<Dictionary<string, object>>(content);
                }
                catch (Exception)
                {
                    // A non-JSON body, such as a proxy's HTML page, becomes INVALID_JSON with the
                    // HTTP status and any Retry-After.
                    throw new DrarazoApiException("INVALID_JSON", "服务端返回非合法 JSON: " + content, (int)response.StatusCode, ReadRetryAfterSeconds(response));
                }

                // Success needs all four conditions. For example, HTTP 200 with {"success":false}
                // still throws with the server's error code.
                if (!response.IsSuccessStatusCode || apiResponse == null || !apiResponse.ContainsKey("success") || !Convert.ToBoolean(apiResponse["success"]))
                {
                    string errCode = "UNKNOWN_ERROR";
                    string errMsg = "请求失败";
                    Dictionary<string, object> err = apiResponse != null && apiResponse.ContainsKey("error") ? apiResponse["error"] as Dictionary<string, object> : null;
                    if (err != null)
                    {
                        if (err.ContainsKey("code")) errCode = Convert.ToString(err["code"]);
                        if (err.ContainsKey("message")) errMsg = Convert.ToString(err["message"]);
                    }
                    throw new DrarazoApiException(errCode, errMsg, (int)response.StatusCode, ReadRetryAfterSeconds(response));
                }

                // A missing or null data node gives default(T), which is null for the class and
                // list types used here.
                if (!apiResponse.ContainsKey("data") || apiResponse["data"] == null)
                {
                    return default(T);
                }

                // The dictionary-typed data node is serialized again and then deserialized as T to
                // get a typed object.
                var dataStr = _json.Serialize(apiResponse["data"]);
                return _json.Deserialize<T>(dataStr);
            }
        }

        /// <summary>
        /// Sends a JSON POST with optional Idempotency-Key and extra headers, then returns the
        /// envelope's data or throws with the same rules as GetAsync.
        /// </summary>
        private async Task<T> PostAsync<T>(
            string relativePath, object body, string idempotencyKey = null,
            IDictionary<string, string> extraHeaders = null)
        {
            var url = BaseUrl + relativePath;
            var json = _json.Serialize(body);
            using (var requestMessage = new HttpRequestMessage(HttpMethod.Post, url))
            {
                requestMessage.Content = new StringContent(json, Encoding.UTF8, "application/json");
                if (!string.IsNullOrEmpty(AuthToken))
                {
                    requestMessage.Headers.Authorization = new AuthenticationHeaderValue("Bearer", AuthToken);
                }
                if (!string.IsNullOrEmpty(idempotencyKey))
                {
                    // Headers.Add throws for a duplicate name, so extraHeaders must not repeat
                    // Idempotency-Key.
                    requestMessage.Headers.Add("Idempotency-Key", idempotencyKey);
                }
                if (extraHeaders != null)
                {
                    foreach (var header in extraHeaders)
                        requestMessage.Headers.Add(header.Key, header.Value);
                }

                HttpResponseMessage response;
                try
                {
                    response = await _httpClient.SendAsync(requestMessage).ConfigureAwait(false);
                }
                catch (System.Threading.Tasks.TaskCanceledException timeoutEx)
                {
                    throw new DrarazoApiException("NETWORK_TIMEOUT", "网络请求超时，请检查服务连接: " + timeoutEx.Message, 504);
                }
                catch (Exception ex)
                {
                    throw new DrarazoApiException("NETWORK_ERROR", "网络通信异常: " + ex.Message, 500);
                }

                string content = await response.Content.ReadAsStringAsync().ConfigureAwait(false);

                Dictionary<string, object> apiResponse;
                try
                {
                    apiResponse = _json.Deserialize<Dictionary<string, object>>(content);
                }
                catch (Exception)
                {
                    throw new DrarazoApiException("INVALID_JSON", "服务端返回非合法 JSON: " + content, (int)response.StatusCode, ReadRetryAfterSeconds(response));
                }

                // Same success rule as GetAsync: the HTTP status, a parsed envelope and a true
                // success flag are all required.
                if (!response.IsSuccessStatusCode || apiResponse == null || !apiResponse.ContainsKey("success") || !Convert.ToBoolean(apiResponse["success"]))
                {
                    string errCode = "UNKNOWN_ERROR";
                    string errMsg = "请求失败";
                    Dictionary<string, object> err = apiResponse != null && apiResponse.ContainsKey("error") ? apiResponse["error"] as Dictionary<string, object> : null;
                    if (err != null)
                    {
                        if (err.ContainsKey("code")) errCode = Convert.ToString(err["code"]);
                        if (err.ContainsKey("message")) errMsg = Convert.ToString(err["message"]);
                    }
                    throw new DrarazoApiException(errCode, errMsg, (int)response.StatusCode, ReadRetryAfterSeconds(response));
                }

                if (!apiResponse.ContainsKey("data") || apiResponse["data"] == null)
                {
                    return default(T);
                }

                var dataStr = _json.Serialize(apiResponse["data"]);
                return _json.Deserialize<T>(dataStr);
            }
        }


        /// <summary>
        /// Reads Retry-After as whole seconds or as a date. "120" gives 120 and "-5" gives 0. A
        /// date 30.2 seconds ahead gives 31 after rounding up, and a past date gives 0. The first
        /// value that parses wins; no header, or nothing parseable, gives null.
        /// </summary>
        private static int? ReadRetryAfterSeconds(HttpResponseMessage response)
        {
            if (response == null) return null;
            IEnumerable<string> values;
            if (!response.Headers.TryGetValues("Retry-After", out values) || values == null) return null;
            foreach (var raw in values)
            {
                int seconds;
                if (int.TryParse(raw, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out seconds))
                    return Math.Max(0, seconds);
                DateTimeOffset retryAt;
                if (DateTimeOffset.TryParse(raw, System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal,
                    out retryAt))
                {
                    var delta = Math.Ceiling((retryAt - DateTimeOffset.UtcNow).TotalSeconds);
                    return delta <= 0 ? 0 : (delta >= int.MaxValue ? int.MaxValue : (int)delta);
                }
            }
            return null;
        }

        /// <summary>
        /// Data classes bound by JavaScriptSerializer through property names, so the lowercase
        /// names must match the JSON keys exactly.
        /// </summary>
        public class PaymentPackage
        {
            public string id { get; set; }
            public int amount_fen { get; set; }
            public int points { get; set; }
            public string title { get; set; }
        }

        public class PaymentOrder
        {
            public string order_id { get; set; }
            public string package_id { get; set; }
            public int amount_fen { get; set; }
            public int points { get; set; }
            public string checkout_form { get; set; }
        }

        public class PaymentOrderStatus
        {
            public string order_id { get; set; }
            public string package_id { get; set; }
            public int amount_fen { get; set; }
            public int points { get; set; }
            public int bonus_points { get; set; }
            public int total_points { get; set; }
            public string status { get; set; }
            public string created_at { get; set; }
            public string paid_at { get; set; }
        }

        public class CreateOrderRequest
        {
            public string package_id { get; set; }
            public string idempotency_key { get; set; }
        }


        /// <summary>
        /// When null, settings are loaded from storage on every call and enterprise changes are
        /// saved back. When set, changes stay on this object and are not saved.
        /// </summary>
        public EnterpriseSettings EnterpriseConfiguration { get; set; }
        private EnterpriseSettings GetEnterpriseSettings() { return EnterpriseConfiguration ?? EnterpriseSettings.Load(); }
        public string CadVersion { get; set; }
        public string MachineCode { get { return EnterpriseOffline.MachineId; } }
        /// <summary>
        /// Lease returned to callers. Leases built from a local grant fill only name, expiry and
        /// the offline flag.
        /// </summary>
        public class EnterpriseLease
        {
            public string name { get; set; }
            public string expires_at { get; set; }
            public int seats { get; set; }
            public int active_seats { get; set; }
            public int bound_seats { get; set; }
            public bool offline { get; set; }
            public EnterpriseGrant grant { get; set; }
        }

        /// <summary>
        /// Enterprise lease envelope, deserialized directly into typed classes rather than through
        /// the generic envelope path.
        /// </summary>
        public class EnterpriseLicenseReply
        {
            public bool success { get; set; }
            public EnterpriseLease data { get; set; }
            public EnterpriseLicenseError error { get; set; }
        }

        public class EnterpriseLicenseError
        {
            public string code { get; set; }
            public string message { get; set; }
        }

        /// <summary>校验企业授权：本机离线授权或近期在线授权有效时直接使用，否则向授权服务器续期。</summary>
        public async Task<EnterpriseLease> CheckEnterpriseAsync(EnterpriseSettings settings, bool release = false)
        {
            // A release request returns an empty lease with no validation or network call.
            if (release) return new EnterpriseLease();
            settings.Validate();
            // A local grant is checked only when its key id matches the fixed value. An
            // online-mode grant is dropped if its license hash differs from the hash of the
            // current key. Verification failures are swallowed unless the server is
            // "offline-file", where they are rethrown.
            EnterpriseGrantData local=null; if (settings.SignedAuthorization != null && settings.SignedAuthorization.key_id == "acf34f025c677ece") { try { local=EnterpriseOffline.Verify(settings.SignedAuthorization, MachineCode, CadVersion, settings.LastObservedUtc); if (local.mode=="online" && local.license_hash!=EnterpriseOffline.LicenseHash(settings.LicenseKey)) local=null; } catch { if (settings.AuthorizationServer=="offline-file") throw; } }
            // The local grant is used without a network call when it is offline-mode, or when it
            // matches the last online grant's signature within the check window and came from this
            // same BaseUrl.
            if ((local != null && local.mode == "offline") || (local!=null && _lastOnlineGrant!=null && _lastOnlineGrant.signature == settings.SignedAuthorization.signature && DateTime.UtcNow < _enterpriseNextCheck && settings.AuthorizationServer == BaseUrl.TrimEnd('/'))) { RecordEnterpriseTime(settings); return LeaseFromGrant(local); }
            // Plain http is allowed only on a loopback host; any other non-https address throws
            // before a request is made.
            Uri parsed; if (!Uri.TryCreate(BaseUrl, UriKind.Absolute, out parsed) || (parsed.Scheme != "https" && !parsed.IsLoopback)) throw new ArgumentException("企业授权服务器必须使用 HTTPS（本机测试除外）。");
            // The new grant must verify as online-mode for this license key, then it is stored and
            // trusted for five minutes. On a network error or timeout, a verified local grant from
            // this same server is reused for one minute. Any other failure clears the stored
            // grant, saves settings when loaded from storage, and rethrows.
            try { var result=await PostEnterpriseAuthorizationAsync(new { license_code=settings.LicenseKey, machine_code=MachineCode, machine_name=Environment.MachineName }).ConfigureAwait(false); var issued=EnterpriseOffline.Verify(result.grant, MachineCode, CadVersion, settings.LastObservedUtc); if (issued.mode!="online" || issued.license_hash!=EnterpriseOffline.LicenseHash(settings.LicenseKey)) throw new InvalidOperationException("服务器授权与企业激活码不符。"); settings.SignedAuthorization=result.grant; settings.AuthorizationServer=BaseUrl.TrimEnd('/'); _lastOnlineGrant=result.grant; _enterpriseNextCheck=DateTime.UtcNow.AddMinutes(5); RecordEnterpriseTime(settings); return result; }
            catch (DrarazoApiException ex) { if ((ex.ErrorCode=="NETWORK_ERROR" || ex.ErrorCode=="NETWORK_TIMEOUT") && local!=null && settings.AuthorizationServer==BaseUrl.TrimEnd('/')) { _lastOnlineGrant=settings.SignedAuthorization; _enterpriseNextCheck=DateTime.UtcNow.AddMinutes(1); RecordEnterpriseTime(settings); return LeaseFromGrant(local); } settings.SignedAuthorization=null; _lastOnlineGrant=null; if (EnterpriseConfiguration==null) settings.Save(); throw; }
            catch { settings.SignedAuthorization=null; _lastOnlineGrant=null; if (EnterpriseConfiguration==null) settings.Save(); throw; }
        }
        /// <summary>按当前企业设置取得（或续期）授权租约。</summary>
        public async Task<EnterpriseLease> AcquireEnterpriseLeaseAsync() { return await CheckEnterpriseAsync(GetEnterpriseSettings()); }
        /// <summary>
        /// Posts the license and machine codes to the lease route through EnterpriseLicenseHttp.
        /// Timeouts and connection failures map to the NETWORK_TIMEOUT and NETWORK_ERROR codes that
        /// CheckEnterpriseAsync treats as retryable.
        /// </summary>
        private async Task<EnterpriseLease> PostEnterpriseAuthorizationAsync(object body)
        {
            try {
                // Because redirects are disabled, a 3xx reply fails as not successful. A rejected
                // reply carries the server's error code, or AUTHORIZATION_REJECTED when none is
                // given.
                var json = new JavaScriptSerializer(); using (var message = new HttpRequestMessage(HttpMethod.Post, BaseUrl.TrimEnd('/') + "/v1/enterprise/lease")) { message.Content = new StringContent(json.Serialize(body), Encoding.UTF8, "application/json"); using (var response = await EnterpriseLicenseHttp.SendAsync(message).ConfigureAwait(false)) { var text = await response.Content.ReadAsStringAsync().ConfigureAwait(false); EnterpriseLicenseReply reply; try { reply=json.Deserialize<EnterpriseLicenseReply>(text); } catch { throw new DrarazoApiException("INVALID_AUTHORIZATION_RESPONSE", "授权服务响应无效，不使用旧缓存绕过。", (int)response.StatusCode); } if (reply==null || !response.IsSuccessStatusCode || !reply.success || reply.data==null) throw new DrarazoApiException(reply!=null && reply.error!=null?reply.error.code:"AUTHORIZATION_REJECTED", reply!=null && reply.error!=null?reply.error.message:"授权校验失败", (int)response.StatusCode); return reply.data; } } }
            catch (TaskCanceledException) { throw new DrarazoApiException("NETWORK_TIMEOUT", "授权服务连接超时。", 504); }
            catch (HttpRequestException) { throw new DrarazoApiException("NETWORK_ERROR", "无法连接授权服务。", 503); }
        }
        /// <summary>
        /// Stores milliseconds since 1970 and never moves backwards. For example, a stored 1000
        /// with a current 900 stays 1000. Settings are saved only when they were loaded from
        /// storage.
        /// </summary>
        private void RecordEnterpriseTime(EnterpriseSettings settings) { settings.LastObservedUtc=Math.Max(settings.LastObservedUtc,(long)(DateTime.UtcNow-new DateTime(1970,1,1)).TotalMilliseconds); if (EnterpriseConfiguration==null) settings.Save(); }
        /// <summary>
        /// expires_at is milliseconds since 1970. The base DateTime has no UTC kind, so "o" prints
        /// no offset and "Z" is appended. Seat counts stay zero, and offline is always true.
        /// </summary>
        private static EnterpriseLease LeaseFromGrant(EnterpriseGrantData data) { return new EnterpriseLease { name=data.name, expires_at=new DateTime(1970,1,1).AddMilliseconds(data.expires_at).ToString("o")+"Z", offline=true }; }
        /// <summary>
        /// Files over 100000 bytes are refused. Verify must pass before the settings change. An
        /// offline grant binds to "offline-file", otherwise to this BaseUrl, and the cache is reset
        /// so the next check goes online. The settings are not saved here.
        /// </summary>
        public void ImportEnterpriseFile(EnterpriseSettings settings, string path)
        { var file=new System.IO.FileInfo(path); if (file.Length>100000) throw new ArgumentException("授权文件过大。");
          var grant=new JavaScriptSerializer().Deserialize<EnterpriseGrant>(System.IO.File.ReadAllText(path));
          var data=EnterpriseOffline.Verify(grant,MachineCode,CadVersion,settings.LastObservedUtc);
          settings.SignedAuthorization=grant; settings.AuthorizationServer=data.mode=="offline" ? "offline-file" : BaseUrl.TrimEnd('/'); _enterpriseNextCheck=DateTime.MinValue; _lastOnlineGrant=null; }
        private async Task<QuoteResponseData> EnterpriseQuoteAsync(QuoteRequestPayload request)
        {
            // The grant is checked before a quote is issued, and a failure stops quoting.
            await CheckEnterpriseAsync(GetEnterpriseSettings()).ConfigureAwait(false);
            var token = "enterprise-" + Guid.NewGuid().ToString("N");
            // Any earlier quote is discarded, so only the newest one can be used. The serialize
            // round trip stores a separate copy, unaffected by later changes to the caller's
            // request.
            lock (_enterpriseQuotes) { _enterpriseQuotes.Clear(); _enterpriseQuoteExpiresAt = DateTime.UtcNow.AddMinutes(5); _enterpriseQuotes[token] = new JavaScriptSerializer().Deserialize<QuoteRequestPayload>(new JavaScriptSerializer().Serialize(request)); }
            // Enterprise quotes cost zero points and expire after five minutes, matching the
            // stored expiry.
            return new QuoteResponseData { quote_id = token, item_count = request.items.Count, quoted_points = 0, pricing_version = "enterprise-annual", expires_at = DateTime.UtcNow.AddMinutes(5).ToString("o") };
        }
        private async Task<JobResponseData> EnterpriseTranslateAsync(CreateJobRequestPayload request)
        {
            // Checks that enterprise mode is still on, renews the grant, refuses local-only mode,
            // and checks that the configured model is permitted by the verified grant.
            var settings=GetEnterpriseSettings(); if (!settings.Enabled) throw new InvalidOperationException("企业版已关闭，请重新获取报价。"); await CheckEnterpriseAsync(settings).ConfigureAwait(false); if (settings.LocalOnly) throw new InvalidOperationException("本地术语库模式不能调用大模型。"); EnterpriseOffline.VerifyModel(EnterpriseOffline.Verify(settings.SignedAuthorization,MachineCode,CadVersion,settings.LastObservedUtc),settings.Model);
            // The quote is removed before the API call, so it can be used only once; a failed call
            // needs a new quote.
            QuoteRequestPayload quote; lock (_enterpriseQuotes) { if (!_enterpriseQuotes.TryGetValue(request.quote_id, out quote) || DateTime.UtcNow >= _enterpriseQuoteExpiresAt) throw new InvalidOperationException("企业报价已失效，请重新选择文字。"); _enterpriseQuotes.Remove(request.quote_id); }
            // Temperature 0 and a system prompt that asks for a bare JSON array of item_id and
            // translated_text objects. The user message is the serialized source items.
            var json = new JavaScriptSerializer(); var payload = new { model = settings.Model, temperature = 0, messages = new[] {
                    new { role = "system", content = "Translate CAD engineering text from " + quote.source_lang + " to " + quote.target_lang + ". Domain: " + quote.domain + ". Preserve formatting placeholders and numbers. Return ONLY a JSON array of objects with item_id and translated_text. No markdown." },
                    new { role = "user", content = json.Serialize(quote.items) }
                } };
            // The model's reply must parse as an array with the same number of entries as the
            // quote, each with non-blank text and an id removed from the expected set. For ids
            // a,b, a reply of a,a fails on the second a. The grant and model are then checked
            // again before the ready job is stored.
            using(var message=new HttpRequestMessage(HttpMethod.Post,settings.Endpoint)){ message.Headers.Authorization = new AuthenticationHeaderValue("Bearer", settings.ApiKey); message.Content = new StringContent(json.Serialize(payload), Encoding.UTF8, "application/json"); using (var response = await _enterpriseHttp.SendAsync(message).ConfigureAwait(false)) { if (!response.IsSuccessStatusCode) throw new DrarazoApiException("ENTERPRISE_API_ERROR", "企业 API 调用失败，状态码 " + (int)response.StatusCode + "，请检查接口、密钥和额度。", (int)response.StatusCode); var completion = json.Deserialize<Completion>(await response.Content.ReadAsStringAsync().ConfigureAwait(false)); if (completion == null || completion.choices == null || completion.choices.Count == 0 || completion.choices[0].message == null) throw new InvalidOperationException("企业 API 响应缺少译文。"); var items = json.Deserialize<List<TranslatedItemData>>(completion.choices[0].message.content); var expectedIds = new HashSet<string>(); foreach (var source in quote.items) expectedIds.Add(source.item_id); if (items == null || items.Count != quote.items.Count) throw new InvalidOperationException("企业 API 返回条目数量不匹配，未写入图纸。"); foreach (var translated in items) { if (translated == null || string.IsNullOrWhiteSpace(translated.translated_text) || !expectedIds.Remove(translated.item_id)) throw new InvalidOperationException("企业 API 返回条目编号或译文无效，未写入图纸。"); } _enterpriseNextCheck=DateTime.MinValue; await CheckEnterpriseAsync(settings).ConfigureAwait(false); EnterpriseOffline.VerifyModel(EnterpriseOffline.Verify(settings.SignedAuthorization,MachineCode,CadVersion,settings.LastObservedUtc),settings.Model); var result = new JobResponseData { id = "enterprise-" + Guid.NewGuid().ToString("N"), status = "ready", engine = settings.Model, items = items }; lock (_enterpriseJobs) { _enterpriseJobs[result.id] = result; } return result; } } }
        /// <summary>
        /// Sets the final status and removes the job, so a second commit or cancel for the same id
        /// throws.
        /// </summary>
        private JobResponseData CompleteEnterpriseJob(string id, string status) { lock (_enterpriseJobs) { JobResponseData job; if (!_enterpriseJobs.TryGetValue(id, out job)) throw new InvalidOperationException("企业翻译任务不存在。"); job.status=status; _enterpriseJobs.Remove(id); return job; } }
        /// <summary>
        /// Only the fields read from a chat-completion reply: the first choice's message content.
        /// </summary>
        public class Completion { public List<Choice> choices { get; set; } }
        public class Choice { public CompletionMessage message { get; set; } }
        public class CompletionMessage { public string content { get; set; } }
    }
}
