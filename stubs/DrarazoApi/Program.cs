// Stand-in for the plug-in's remote service (the endpoints DrarazoApiClient and ClientUpdateService
// call): a plain in-memory HTTP server on 127.0.0.1. Accounts hold no points and orders stay unpaid;
// only POST /test/grant-points, enabled by --allow-test-grants, gives an account points. Translations
// are "[<target_lang>] " + the item's own text. The enterprise licence lease always refuses.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Web.Script.Serialization;
using Drarazo.Core.Network;
using Drarazo.Core.Processing;

namespace DrarazoApi
{
    class Account { public string Id, Phone, Username, Password, ReferralCode; public int Balance, Frozen, Version; public List<ReferralInviteeData> Invitees = new List<ReferralInviteeData>(); }
    class Quote { public string Id, Owner, Lang; public bool Ocr, Used; public List<ApiItemPayload> Items; public QuoteEstimateResult Est; public DateTime Expires; }
    class Job { public string Id, Owner, Status, ReservationId, Lang; public List<ApiItemPayload> Items; public QuoteEstimateResult Est; public int Reserved, Committed; public CommitJobRequestPayload Receipt; }
    class Order { public string Id, Owner, PackageId, CreatedAt; public int AmountFen, Points; }
    class GrantRequest { public string phone { get; set; } public string token { get; set; } public int points { get; set; } }
    class ScopeOutcomeRequest { public string reservation_id { get; set; } public string outcome { get; set; } }

    class ApiError : Exception
    {
        public readonly int Status; public readonly string Code;
        public ApiError(int status, string code, string message) : base(message) { Status = status; Code = code; }
    }

    static class Program
    {
        const string SmsCode = "123456";
        static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = 32 * 1024 * 1024 };
        static readonly Dictionary<string, Account> ByPhone = new Dictionary<string, Account>(), ByToken = new Dictionary<string, Account>();
        static readonly HashSet<string> SmsRequested = new HashSet<string>();
        static readonly Dictionary<string, Quote> Quotes = new Dictionary<string, Quote>();
        static readonly Dictionary<string, Job> Jobs = new Dictionary<string, Job>(), JobsByKey = new Dictionary<string, Job>();
        static readonly Dictionary<string, Order> Orders = new Dictionary<string, Order>(), OrdersByKey = new Dictionary<string, Order>();
        static readonly object[][] Packages = { new object[] { "pkg_small", 990, 1000, "1000 积分" }, new object[] { "pkg_large", 4990, 6000, "6000 积分" } };
        static bool AllowGrants;
        static string ReleaseVersion = "2.0.3", BaseUrl;
        static int AccountCount;

        static int Main(string[] args)
        {
            int port;
            if (args.Length == 0 || !int.TryParse(args[0], out port))
            {
                Console.Error.WriteLine("usage: mono DrarazoApi.exe PORT [--allow-test-grants] [--release-version=VERSION|none]");
                return 2;
            }
            foreach (var a in args.Skip(1))
            {
                if (a == "--allow-test-grants") AllowGrants = true;
                else if (a.StartsWith("--release-version=")) ReleaseVersion = a.Substring(18) == "none" ? null : a.Substring(18);
                else { Console.Error.WriteLine("unknown option " + a); return 2; }
            }
            BaseUrl = "http://127.0.0.1:" + port;
            var listener = new HttpListener();
            listener.Prefixes.Add(BaseUrl + "/");
            listener.Start();
            Console.WriteLine("DrarazoApi stand-in listening on " + BaseUrl + "/ (sms code " + SmsCode + ", test grants " + (AllowGrants ? "on" : "off") + ")");
            Console.Out.Flush();
            while (true) Handle(listener.GetContext());
        }

        static void Handle(HttpListenerContext ctx)
        {
            int status = 200;
            object reply;
            try { reply = new { success = true, data = Route(ctx.Request) }; }
            catch (ApiError e) { status = e.Status; reply = Error(e.Code, e.Message); }
            catch (Exception e) when (e is ArgumentException || e is InvalidOperationException) { status = 400; reply = Error("INVALID_REQUEST", e.Message); }
            catch (Exception e) { status = 500; reply = Error("INTERNAL_ERROR", e.Message); }
            Console.WriteLine(ctx.Request.HttpMethod + " " + ctx.Request.Url.AbsolutePath + " -> " + status);
            var bytes = Encoding.UTF8.GetBytes(Json.Serialize(reply));
            try
            {
                ctx.Response.StatusCode = status;
                ctx.Response.ContentType = "application/json; charset=utf-8";
                ctx.Response.ContentLength64 = bytes.Length;
                ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
                ctx.Response.Close();
            }
            catch (Exception e) { Console.WriteLine("reply failed: " + e.Message); }
        }

        static object Error(string code, string message) { return new { success = false, error = new { code = code, message = message } }; }

        static object Route(HttpListenerRequest req)
        {
            string m = req.HttpMethod, p = req.Url.AbsolutePath.TrimEnd('/');
            string raw = new StreamReader(req.InputStream, Encoding.UTF8).ReadToEnd();
            string[] s = p.Split('/');
            string key = req.Headers["Idempotency-Key"];
            Func<Account> me = () => Authenticate(req);
            bool post = m == "POST", get = m == "GET";
            if (s.Length > 1 && s[1] != "v1") s = new string[0];

            if (get && p == "/v1/client-releases/latest") return ReleaseFeed();
            if (post && p == "/v1/enterprise/lease") throw new ApiError(403, "ENTERPRISE_LICENSE_REFUSED", "企业授权不可用：本服务不签发企业授权。");
            if (post && p == "/test/grant-points" && AllowGrants) return Grant(Body<GrantRequest>(raw));
            if (post && p == "/v1/auth/sms-code") return SendSms(Body<SmsCodeRequest>(raw).phone);
            if (post && p == "/v1/auth/register") return Register(Body<PhoneRegisterRequest>(raw));
            if (post && p == "/v1/auth/sms-login") return SmsLogin(Body<PhoneSmsLoginRequest>(raw));
            if (post && p == "/v1/auth/login") return Login(Body<PhoneLoginRequest>(raw));
            if (get && p == "/v1/wallet") return Wallet(me());
            if (get && p == "/v1/account/referrals") return Referrals(me());
            if (post && p == "/v1/account/claim-device") { var a = me(); return new { moved = 0, points = a.Balance - a.Frozen }; }
            if (post && p == "/v1/redeem") { me(); throw new ApiError(400, "REDEEM_CODE_INVALID", "兑换码无效或已使用。"); }
            if (get && p == "/v1/payments/packages") { me(); return Packages.Select(x => new { id = x[0], amount_fen = x[1], points = x[2], title = x[3] }).ToList(); }
            if (post && p == "/v1/payments/orders") return CreateOrder(me(), Body<DrarazoApiClient.CreateOrderRequest>(raw), key);
            if (s.Length == 5 && s[2] == "payments" && s[3] == "orders" && get) return OrderStatus(FindOrder(me(), s[4]));
            if (s.Length == 6 && s[2] == "payments" && s[3] == "orders" && post && s[5] == "refresh") return OrderStatus(FindOrder(me(), s[4]));
            if (post && p == "/v1/translation-quotes") { var r = Body<QuoteRequestPayload>(raw); return QuoteData(MakeQuote(me(), r.items, r.target_lang, false)); }
            if (post && p == "/v1/ocr-correction-quotes") return QuoteData(MakeQuote(me(), OcrItems(Body<OcrCorrectionQuoteRequestPayload>(raw).items), null, true));
            if (post && p == "/v1/translation-interactive") return Interactive(me(), Body<InteractiveTranslateRequestPayload>(raw), key);
            if (post && p == "/v1/translation-jobs") return CreateJob(me(), Body<CreateJobRequestPayload>(raw), key);
            if (post && p == "/v1/ocr-correction-jobs") return CreateOcrJob(me(), Body<OcrCorrectionJobRequestPayload>(raw), key);
            if (s.Length == 4 && s[2] == "translation-jobs" && get) return JobData(FindJob(me(), s[3]));
            if (s.Length == 5 && s[2] == "translation-jobs" && post)
            {
                if (s[4] == "commit") return Commit(FindJob(me(), s[3]), Body<CommitJobRequestPayload>(raw));
                if (s[4] == "cancel") return Release(FindJob(me(), s[3]), null, false);
                if (s[4] == "scope-outcome")
                {
                    var r = Body<ScopeOutcomeRequest>(raw);
                    if (r.outcome != "api_rejected" && r.outcome != "user_cancelled") throw new ApiError(400, "INVALID_OUTCOME", "未知的任务结果：" + r.outcome);
                    return Release(FindJob(me(), s[3]), r.reservation_id ?? "", true);
                }
            }
            throw new ApiError(404, "NOT_FOUND", "接口不存在：" + m + " " + p);
        }

        static T Body<T>(string raw) where T : new() { return string.IsNullOrWhiteSpace(raw) ? new T() : (Json.Deserialize<T>(raw) ?? new T()); }
        static string NewId(string prefix) { return prefix + "_" + Guid.NewGuid().ToString("N"); }
        static string Now() { return DateTime.UtcNow.ToString("o"); }

        static Account Authenticate(HttpListenerRequest req)
        {
            string h = req.Headers["Authorization"];
            Account a;
            if (h == null || !h.StartsWith("Bearer ") || !ByToken.TryGetValue(h.Substring(7).Trim(), out a))
                throw new ApiError(401, "UNAUTHORIZED", "登录凭据无效或已过期，请重新登录。");
            return a;
        }

        // ---- sign-in ----
        static object SendSms(string phone)
        {
            if (string.IsNullOrWhiteSpace(phone)) throw new ApiError(400, "INVALID_PHONE", "手机号不能为空。");
            SmsRequested.Add(phone);
            return new { sent = true, mocked = true, expires_in = 300, cooldown_seconds = 60 };
        }

        static void UseSmsCode(string phone, string code)
        {
            if (string.IsNullOrWhiteSpace(phone) || code != SmsCode || !SmsRequested.Remove(phone))
                throw new ApiError(400, "SMS_CODE_INVALID", "验证码错误或已失效。");
        }

        static Account NewAccount(string phone, string username, string password)
        {
            var a = new Account { Id = "acct_" + (++AccountCount), Phone = phone, Username = username, Password = password, ReferralCode = "R" + (1000 + AccountCount) };
            ByPhone[phone] = a;
            return a;
        }

        static object Register(PhoneRegisterRequest r)
        {
            if (r.phone != null && ByPhone.ContainsKey(r.phone)) throw new ApiError(409, "PHONE_ALREADY_REGISTERED", "该手机号已注册，请直接登录。");
            if (string.IsNullOrEmpty(r.password)) throw new ApiError(400, "INVALID_PASSWORD", "密码不能为空。");
            UseSmsCode(r.phone, r.sms_code);
            // A known referral code is recorded with the inviter; an invite gives no points here.
            Account inviter = ByPhone.Values.FirstOrDefault(x => !string.IsNullOrEmpty(r.referral_code) && x.ReferralCode == r.referral_code);
            Account a = NewAccount(r.phone, r.username, r.password);
            if (inviter != null)
                inviter.Invitees.Add(new ReferralInviteeData { masked_phone = r.phone.Length > 7 ? r.phone.Substring(0, 3) + "****" + r.phone.Substring(7) : r.phone, invited_at = DateTime.UtcNow.ToString("o"), points_awarded = 0 });
            return AccountData(a, true, inviter != null);
        }

        static object SmsLogin(PhoneSmsLoginRequest r)
        {
            UseSmsCode(r.phone, r.sms_code);
            Account a;
            if (ByPhone.TryGetValue(r.phone, out a)) return AccountData(a, false);
            return AccountData(NewAccount(r.phone, r.username, r.password), true);
        }

        static object Login(PhoneLoginRequest r)
        {
            Account a = null;
            if (!string.IsNullOrEmpty(r.phone)) ByPhone.TryGetValue(r.phone, out a);
            else if (!string.IsNullOrEmpty(r.username)) a = ByPhone.Values.FirstOrDefault(x => x.Username == r.username);
            if (a == null || string.IsNullOrEmpty(a.Password) || a.Password != r.password)
                throw new ApiError(401, "INVALID_CREDENTIALS", "手机号或密码错误。");
            return AccountData(a, false);
        }

        static object AccountData(Account a, bool isNew, bool referralApplied = false)
        {
            string token = NewId("tok");
            ByToken[token] = a;
            return new
            {
                account_id = a.Id, phone = a.Phone, username = a.Username, referral_code = a.ReferralCode,
                points = a.Balance - a.Frozen, referral_applied = referralApplied, is_new = isNew,
                tokens = new { access_token = token, refresh_token = NewId("ref") }
            };
        }

        // ---- points and payment (no points except test grants; orders stay unpaid) ----
        static object Wallet(Account a) { return new { account_id = a.Id, balance = a.Balance, frozen = a.Frozen, available = a.Balance - a.Frozen, version = a.Version }; }

        static object Referrals(Account a)
        {
            return new
            {
                account_id = a.Id, referral_code = a.ReferralCode, referral_url = "", current_points = a.Balance - a.Frozen,
                invited_count = a.Invitees.Count, max_invites = 0, reward_points_per_invite = 0, remaining_invites = 0, referrals = a.Invitees
            };
        }

        static object Grant(GrantRequest r)
        {
            Account a = null;
            if (!string.IsNullOrEmpty(r.token)) ByToken.TryGetValue(r.token, out a);
            else if (!string.IsNullOrEmpty(r.phone)) ByPhone.TryGetValue(r.phone, out a);
            if (a == null) throw new ApiError(404, "ACCOUNT_NOT_FOUND", "账号不存在。");
            if (r.points <= 0) throw new ApiError(400, "INVALID_POINTS", "points must be positive");
            a.Balance += r.points; a.Version++;
            return Wallet(a);
        }

        static object CreateOrder(Account a, DrarazoApiClient.CreateOrderRequest r, string key)
        {
            key = key ?? r.idempotency_key;
            Order o;
            if (!string.IsNullOrEmpty(key) && OrdersByKey.TryGetValue(a.Id + "|" + key, out o)) return OrderData(o);
            var pkg = Packages.FirstOrDefault(x => (string)x[0] == r.package_id);
            if (pkg == null) throw new ApiError(404, "PACKAGE_NOT_FOUND", "套餐不存在。");
            o = new Order { Id = Guid.NewGuid().ToString("N"), Owner = a.Id, PackageId = r.package_id, AmountFen = (int)pkg[1], Points = (int)pkg[2], CreatedAt = Now() };
            Orders[o.Id] = o;
            if (!string.IsNullOrEmpty(key)) OrdersByKey[a.Id + "|" + key] = o;
            return OrderData(o);
        }

        static object OrderData(Order o)
        {
            return new
            {
                order_id = o.Id, package_id = o.PackageId, amount_fen = o.AmountFen, points = o.Points,
                checkout_form = "<html><body><p>Stand-in payment service: no payment is taken; this order stays unpaid.</p></body></html>"
            };
        }

        static Order FindOrder(Account a, string id)
        {
            Order o;
            if (!Orders.TryGetValue(id, out o) || o.Owner != a.Id) throw new ApiError(404, "ORDER_NOT_FOUND", "订单不存在。");
            return o;
        }

        static object OrderStatus(Order o)
        {
            return new
            {
                order_id = o.Id, package_id = o.PackageId, amount_fen = o.AmountFen, points = o.Points, bonus_points = 0,
                total_points = o.Points, status = "unpaid", created_at = o.CreatedAt, paid_at = (string)null
            };
        }

        // ---- quotes and jobs ----
        static List<ApiItemPayload> OcrItems(List<ApiItemPayload> items)
        {
            return items == null ? null : items.Select(i => i == null ? null : new ApiItemPayload
            { item_id = i.item_id, text = i.text, layout_key = "ocr", billing_unit_id = "ocr_" + i.item_id }).ToList();
        }

        static Quote MakeQuote(Account a, List<ApiItemPayload> items, string lang, bool ocr)
        {
            if (items == null || items.Count == 0 || items.Any(i => i == null || string.IsNullOrEmpty(i.item_id)))
                throw new ApiError(400, "INVALID_QUOTE_REQUEST", "报价条目不能为空，且每条须有 item_id。");
            if (items.Select(i => i.item_id).Distinct().Count() != items.Count)
                throw new ApiError(400, "INVALID_QUOTE_REQUEST", "报价条目的 item_id 重复。");
            var q = new Quote
            {
                Id = NewId(ocr ? "ocrq" : "q"), Owner = a.Id, Lang = lang, Ocr = ocr, Items = items,
                Est = TranslationQuoteEstimator.Estimate(items), Expires = DateTime.UtcNow.AddMinutes(30)
            };
            Quotes[q.Id] = q;
            return q;
        }

        static object QuoteData(Quote q)
        {
            return new
            {
                quote_id = q.Id, item_count = q.Est.ItemCount, unique_text_count = q.Est.UniqueTextCount,
                billable_chars = q.Est.BillableChars, standard_points = q.Est.StandardPoints, quoted_points = q.Est.QuotedPoints,
                capped = false, pricing_version = TranslationQuoteEstimator.PricingVersion, settlement_version = "item-v1",
                expires_at = q.Expires.ToString("o"),
                tiers = q.Est.Tiers.Select(t => new { from = t.From, up_to = t.UpTo, chars_per_point = t.CharsPerPoint, chars = t.Chars, points = t.Points }).ToList()
            };
        }

        static Quote TakeQuote(Account a, string quoteId, bool ocr)
        {
            Quote q;
            if (string.IsNullOrEmpty(quoteId) || !Quotes.TryGetValue(quoteId, out q) || q.Owner != a.Id || q.Ocr != ocr)
                throw new ApiError(404, "QUOTE_NOT_FOUND", "报价不存在，请重新报价。");
            if (DateTime.UtcNow > q.Expires) throw new ApiError(409, "QUOTE_EXPIRED", "报价已过期，请重新报价。");
            if (q.Used) throw new ApiError(409, "QUOTE_ALREADY_USED", "报价已被使用，请重新报价。");
            return q;
        }

        static void Reserve(Account a, int points)
        {
            if (a.Balance - a.Frozen < points)
                throw new ApiError(402, "INSUFFICIENT_POINTS", "积分不足：需要 " + points + " 积分，可用 " + (a.Balance - a.Frozen) + " 积分。");
            a.Frozen += points; a.Version++;
        }

        static Job NewJob(Account a, string key, List<ApiItemPayload> items, QuoteEstimateResult est, string lang)
        {
            Reserve(a, est.QuotedPoints);
            var j = new Job
            {
                Id = NewId("job"), Owner = a.Id, Status = "translated", ReservationId = NewId("res"), Lang = string.IsNullOrEmpty(lang) ? "zh-CN" : lang,
                Items = items, Est = est, Reserved = est.QuotedPoints
            };
            Jobs[j.Id] = j;
            if (!string.IsNullOrEmpty(key)) JobsByKey[a.Id + "|" + key] = j;
            return j;
        }

        static Job JobByKey(Account a, string key)
        {
            Job j;
            return !string.IsNullOrEmpty(key) && JobsByKey.TryGetValue(a.Id + "|" + key, out j) ? j : null;
        }

        static object Interactive(Account a, InteractiveTranslateRequestPayload r, string key)
        {
            key = key ?? r.idempotency_key;
            var j = JobByKey(a, key);
            if (j == null)
            {
                var q = MakeQuote(a, r.items, r.target_lang, false);
                Quotes.Remove(q.Id);
                j = NewJob(a, key, q.Items, q.Est, r.target_lang);
            }
            return JobData(j);
        }

        static object CreateJob(Account a, CreateJobRequestPayload r, string key)
        {
            key = key ?? r.idempotency_key;
            var j = JobByKey(a, key);
            if (j == null)
            {
                var q = TakeQuote(a, r.quote_id, false);
                j = NewJob(a, key, q.Items, q.Est, r.target_lang ?? q.Lang);
                q.Used = true;
            }
            return JobData(j);
        }

        static object CreateOcrJob(Account a, OcrCorrectionJobRequestPayload r, string key)
        {
            key = key ?? r.idempotency_key;
            var j = JobByKey(a, key);
            if (j == null)
            {
                var q = TakeQuote(a, r.quote_id, true);
                j = NewJob(a, key, q.Items, q.Est, null);
                q.Used = true;
                Jobs.Remove(j.Id); // OCR jobs are not translation jobs; they settle at once.
                a.Frozen -= j.Reserved; a.Balance -= j.Reserved; j.Committed = j.Reserved; j.Status = "committed";
            }
            return new
            {
                id = j.Id, status = j.Status, quoted_points = j.Est.QuotedPoints, committed_points = j.Committed, engine = "stand-in",
                items = j.Items.Select(i => new { item_id = i.item_id, suggested_text = (i.text ?? "").Trim(), risk = "high", reason = "stand-in service: no correction model; the recognised text is returned as it is" }).ToList()
            };
        }

        static Job FindJob(Account a, string id)
        {
            Job j;
            if (!Jobs.TryGetValue(id, out j) || j.Owner != a.Id) throw new ApiError(404, "JOB_NOT_FOUND", "任务不存在：" + id);
            return j;
        }

        static object JobData(Job j)
        {
            var d = new Dictionary<string, object>
            {
                { "id", j.Id }, { "status", j.Status }, { "quoted_points", j.Est.QuotedPoints }, { "reserved_points", j.Reserved },
                { "committed_points", j.Committed }, { "engine", "stand-in" }, { "billable_chars", j.Est.BillableChars },
                { "standard_points", j.Est.StandardPoints }, { "settlement_version", "item-v1" }, { "reservation_id", j.ReservationId },
                { "items", j.Items.Select(i => new { item_id = i.item_id, translated_text = "[" + j.Lang + "] " + (i.text ?? "") }).ToList() }
            };
            if (j.Receipt != null)
            {
                d["cad_writeback_receipt_id"] = j.Receipt.client_commit_id;
                d["cad_applied_item_count"] = j.Receipt.applied_item_count;
                d["cad_applied_item_ids"] = j.Receipt.applied_item_ids;
                d["cad_drawing_fingerprint"] = j.Receipt.drawing_fingerprint;
            }
            return d;
        }

        static object Commit(Job j, CommitJobRequestPayload r)
        {
            if (j.Status == "committed")
            {
                if (j.Receipt != null && j.Receipt.client_commit_id == r.client_commit_id) return JobData(j);
                throw new ApiError(409, "COMMIT_RECEIPT_CONFLICT", "任务已用另一份写回回执确认。");
            }
            if (j.Status != "translated") throw new ApiError(409, "JOB_NOT_COMMITTABLE", "任务状态为 " + j.Status + "，不能确认写回。");
            var ids = new HashSet<string>(j.Items.Select(i => i.item_id));
            if (string.IsNullOrWhiteSpace(r.client_commit_id) || r.applied_item_count < 0 || string.IsNullOrWhiteSpace(r.drawing_fingerprint)
                || (r.applied_item_ids != null && !r.applied_item_ids.All(ids.Contains)))
                throw new ApiError(400, "INVALID_COMMIT_RECEIPT", "写回回执无效。");
            // item-v1: only the items actually written back are charged, never more than was reserved.
            var applied = r.applied_item_ids != null ? j.Items.Where(i => r.applied_item_ids.Contains(i.item_id)).ToList() : j.Items.Take(r.applied_item_count).ToList();
            int charge = applied.Count == 0 ? 0 : Math.Min(j.Reserved, TranslationQuoteEstimator.Estimate(applied).QuotedPoints);
            var a = ByPhone.Values.First(x => x.Id == j.Owner);
            a.Frozen -= j.Reserved; a.Balance -= charge; a.Version++;
            j.Committed = charge; j.Status = "committed"; j.Receipt = r;
            return JobData(j);
        }

        static object Release(Job j, string reservationId, bool scopeOutcome)
        {
            if (!string.IsNullOrEmpty(reservationId) && reservationId != j.ReservationId)
                throw new ApiError(409, "RESERVATION_MISMATCH", "预留编号与任务不符。");
            if (j.Status == "translated")
            {
                var a = ByPhone.Values.First(x => x.Id == j.Owner);
                a.Frozen -= j.Reserved; a.Version++;
                j.Status = "cancelled";
            }
            else if (j.Status == "committed" && !scopeOutcome)
                throw new ApiError(409, "JOB_ALREADY_COMMITTED", "任务已确认写回，不能取消。");
            return JobData(j);
        }

        // ---- client-update feed ----
        static object ReleaseFeed()
        {
            if (ReleaseVersion == null) return null;
            return new
            {
                version = ReleaseVersion, download_url = BaseUrl + "/downloads/drarazo-" + ReleaseVersion + ".zip",
                published_at = DateTime.UtcNow.ToString("yyyy-MM-dd"), notes = new[] { "Stand-in update feed: no release notes." }
            };
        }
    }
}
