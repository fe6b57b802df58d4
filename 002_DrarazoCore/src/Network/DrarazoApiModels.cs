/*
 * Defines the data shapes exchanged with the server for sign-in and phone registration, wallet and
 * referral views, device claims, code redemption, price quotes, interactive and asynchronous
 * translation jobs, OCR correction jobs, and job commit or cancel. Each class only holds public
 * get/set properties with lowercase underscore names and carries no logic or validation. Requests
 * that send text use ApiItemPayload lists, and each per-item result type has an item_id property
 * like those items. QuoteResponseData exposes a quote_id, and both job request types carry a
 * quote_id property of their own.
 */
using System.Collections.Generic;

namespace Drarazo.Core.Network
{
    /// <summary>
    /// 单段待处理文本。
    /// </summary>
    public class ApiItemPayload
    {
        /// <summary>
        /// item_id is the one property this class shares with TranslatedItemData and
        /// OcrCorrectionResultItemData, so matching a result back to its source item can only go
        /// through it.
        /// </summary>
        public string item_id { get; set; }
        public string text { get; set; }                    // 原文
        public string layout_key { get; set; }
        public string billing_unit_id { get; set; }
    }

    /// <summary>
    /// 认证请求模型。
    /// </summary>
    public class AuthRequestPayload
    {
        public string email { get; set; }
        public string password { get; set; }
        public string device_fingerprint { get; set; }
        public string device_name { get; set; }
    }

    /// <summary>认证 data.device。</summary>
    public class AuthDeviceData
    {
        public string id { get; set; }
        public string device_name { get; set; }
    }

    /// <summary>统一认证 data.tokens。</summary>
    public class AuthTokenPair
    {
        public string access_token { get; set; }
        public string refresh_token { get; set; }
    }

    /// <summary>手机验证码申请请求模型。</summary>
    public class SmsCodeRequest
    {
        public string phone { get; set; }
    }

    /// <summary>手机验证码申请 data。</summary>
    public class SmsCodeResponseData
    {
        public bool sent { get; set; }
        public bool mocked { get; set; }
        public int expires_in { get; set; }
        public int cooldown_seconds { get; set; }
    }

    /// <summary>手机验证码注册请求模型。</summary>
    public class PhoneRegisterRequest
    {
        public string phone { get; set; }
        public string username { get; set; }
        public string sms_code { get; set; }
        public string password { get; set; }
        public string referral_code { get; set; }
        public string device_id { get; set; }
    }

    /// <summary>手机号密码登录请求模型。</summary>
    public class PhoneLoginRequest
    {
        public string phone { get; set; }
        public string username { get; set; }
        public string password { get; set; }
        public string device_id { get; set; }
    }

    /// <summary>手机号验证码登录请求模型。</summary>
    public class PhoneSmsLoginRequest
    {
        /// <summary>
        /// Holds exactly the same six properties as PhoneRegisterRequest, but as a separate class,
        /// so a change to one is not reflected in the other.
        /// </summary>
        public string phone { get; set; }
        public string username { get; set; }
        public string sms_code { get; set; }
        public string password { get; set; }
        public string referral_code { get; set; }
        public string device_id { get; set; }
    }

    /// <summary>统一认证 data.account（手机号账户）。</summary>
    public class PhoneAccountData
    {
        public string account_id { get; set; }
        public string phone { get; set; }
        public string username { get; set; }
        public string referral_code { get; set; }
        public int points { get; set; }
        public bool referral_applied { get; set; }
        public bool is_new { get; set; }
        /// <summary>
        /// Tokens arrive nested inside the account object here, using the same AuthTokenPair type
        /// as AuthResponseData.tokens; the property is null until assigned.
        /// </summary>
        public AuthTokenPair tokens { get; set; }
    }

    /// <summary>账户余额视图。</summary>
    public class WalletBalanceData
    {
        public string account_id { get; set; }
        public int balance { get; set; }
        public int frozen { get; set; }
        /// <summary>
        /// available is stored as received, not computed from balance and frozen, so nothing in
        /// this class keeps the three values consistent.
        /// </summary>
        public int available { get; set; }
        public int version { get; set; }
    }

    /// <summary>推广被邀请人（脱敏）。</summary>
    public class ReferralInviteeData
    {
        public string masked_phone { get; set; }
        public string invited_at { get; set; }
        public int points_awarded { get; set; }
    }

    /// <summary>推广概览。</summary>
    public class ReferralSummaryData
    {
        public string account_id { get; set; }
        public string referral_code { get; set; }
        public string referral_url { get; set; }
        public int current_points { get; set; }
        public int invited_count { get; set; }
        public int max_invites { get; set; }
        public int reward_points_per_invite { get; set; }
        /// <summary>
        /// remaining_invites is stored, not derived from max_invites and invited_count, so the
        /// three can disagree if the values set into them do.
        /// </summary>
        public int remaining_invites { get; set; }
        /// <summary>
        /// Null until assigned, like every List property in this file, so readers must check before
        /// iterating.
        /// </summary>
        public List<ReferralInviteeData> referrals { get; set; }
    }

    /// <summary>设备迁移请求模型。</summary>
    public class ClaimDeviceRequest
    {
        public string device_id { get; set; }
    }

    /// <summary>设备迁移结果。</summary>
    public class ClaimDeviceResult
    {
        public int moved { get; set; }
        public int points { get; set; }
    }

    /// <summary>兑换码兑换请求模型。</summary>
    public class RedeemRequest
    {
        public string code { get; set; }
    }

    /// <summary>兑换码兑换结果。</summary>
    public class RedeemResult
    {
        public int recharged { get; set; }
        public int points { get; set; }
    }

    /// <summary>认证 data 结构。</summary>
    public class AuthResponseData
    {
        public string account_id { get; set; }
        public string email { get; set; }
        public string status { get; set; }
        public AuthTokenPair tokens { get; set; }
        public AuthDeviceData device { get; set; }
    }

    /// <summary>发单前报价请求。pricing_version 默认 tiered-v1。</summary>
    public class QuoteRequestPayload
    {
        public string source_lang { get; set; }
        public string target_lang { get; set; }
        public string engine { get; set; }
        public string domain { get; set; }
        /// <summary>
        /// A new instance starts with "tiered-v1"; any assignment, null included, replaces it, so
        /// only leaving the property untouched keeps the default.
        /// </summary>
        public string pricing_version { get; set; } = "tiered-v1";
        public List<ApiItemPayload> items { get; set; }
    }

    /// <summary>报价档位。</summary>
    public class QuoteTierData
    {
        public int from { get; set; }
        /// <summary>
        /// Nullable, so a tier may have no upper bound value; code comparing char counts against it
        /// must handle null first.
        /// </summary>
        public int? up_to { get; set; }
        public int chars_per_point { get; set; }
        public int chars { get; set; }
        public int points { get; set; }
    }

    /// <summary>报价响应。</summary>
    public class QuoteResponseData
    {
        public string quote_id { get; set; }
        public int item_count { get; set; }
        public int unique_text_count { get; set; }
        public int billable_chars { get; set; }
        public int standard_points { get; set; }
        public int quoted_points { get; set; }
        public bool capped { get; set; }
        public string pricing_version { get; set; }
        public string settlement_version { get; set; }
        /// <summary>
        /// Kept as a string rather than a date type, so any parsing or expiry comparison is left to
        /// the code that reads it.
        /// </summary>
        public string expires_at { get; set; }
        /// <summary>
        /// A plain long defaulting to 0, unlike the nullable timing fields on JobResponseData, so 0
        /// cannot be told apart from a value never set.
        /// </summary>
        public long client_elapsed_ms { get; set; }
        public List<QuoteTierData> tiers { get; set; }
    }

    /// <summary>交互模式翻译请求。pricing_version 默认 tiered-v1。</summary>
    public class InteractiveTranslateRequestPayload
    {
        public string source_lang { get; set; }
        public string target_lang { get; set; }
        public string domain { get; set; }
        public string drawing_fingerprint { get; set; }
        public bool terms_accepted { get; set; }
        public bool stream { get; set; }
        public string idempotency_key { get; set; }
        /// <summary>
        /// Same starting value as QuoteRequestPayload.pricing_version, but written as a separate
        /// literal, so changing one default does not change the other.
        /// </summary>
        public string pricing_version { get; set; } = "tiered-v1";
        public List<ApiItemPayload> items { get; set; }
    }

    /// <summary>
    /// OCR 修正候选报价请求。
    /// </summary>
    public class OcrCorrectionQuoteRequestPayload
    {
        public string domain { get; set; }
        public List<ApiItemPayload> items { get; set; }
    }

    /// <summary>
    /// OCR 修正异步任务请求。quote_id 指向已报价的候选集。
    /// </summary>
    public class OcrCorrectionJobRequestPayload
    {
        /// <summary>
        /// Unlike CreateJobRequestPayload, this request has no items list; it sends only the
        /// quote_id, the idempotency key and the drawing fingerprint.
        /// </summary>
        public string quote_id { get; set; }
        public string idempotency_key { get; set; }
        public string drawing_fingerprint { get; set; }
    }

    /// <summary>OCR 修正单条候选结果。</summary>
    public class OcrCorrectionResultItemData
    {
        public string item_id { get; set; }
        public string suggested_text { get; set; }
        public string risk { get; set; }
        public string reason { get; set; }
    }

    /// <summary>OCR 修正任务轮询/完成响应。</summary>
    public class OcrCorrectionJobResponseData
    {
        public string id { get; set; }
        public string status { get; set; }
        public int quoted_points { get; set; }
        public int committed_points { get; set; }
        /// <summary>
        /// int? like DrarazoApiException.RetryAfterSeconds, so an absent delay stays null instead
        /// of reading as 0.
        /// </summary>
        public int? retry_after_seconds { get; set; }
        public string engine { get; set; }
        public string error { get; set; }
        public List<OcrCorrectionResultItemData> items { get; set; }
    }

    /// <summary>异步翻译任务请求。</summary>
    public class CreateJobRequestPayload
    {
        public string client_job_id { get; set; }
        public string quote_id { get; set; }
        public string idempotency_key { get; set; }
        public string drawing_fingerprint { get; set; }
        public string domain { get; set; }
        public bool terms_accepted { get; set; }
        public List<ApiItemPayload> items { get; set; }
        public string source_lang { get; set; }
        public string target_lang { get; set; }
        public string queue_class { get; set; }
    }

    /// <summary>
    /// 单行翻译结果。
    /// </summary>
    public class TranslatedItemData
    {
        public string item_id { get; set; }
        public string translated_text { get; set; }
        public string source_hash { get; set; }
    }

    /// <summary>异步任务响应。</summary>
    public class JobResponseData
    {
        public string id { get; set; }
        public string status { get; set; }
        public int quoted_points { get; set; }
        public int reserved_points { get; set; }
        public int committed_points { get; set; }
        public int? retry_after_seconds { get; set; }
        public string engine { get; set; }
        public string cad_writeback_receipt_id { get; set; }
        /// <summary>
        /// The count and the id list are separate properties and either can be null; nothing here
        /// requires the count to equal the list's length.
        /// </summary>
        public int? cad_applied_item_count { get; set; }
        public List<string> cad_applied_item_ids { get; set; }
        public string cad_drawing_fingerprint { get; set; }
        /// <summary>
        /// Non-nullable unlike the other elapsed fields below, so an unset wait reads as 0 while an
        /// unset model or queue time reads as null.
        /// </summary>
        public long client_wait_ms { get; set; }
        public long? model_elapsed_ms { get; set; }
        public long? queue_elapsed_ms { get; set; }
        public long? first_token_ms { get; set; }
        public long? quote_elapsed_ms { get; set; }
        public long? reserve_elapsed_ms { get; set; }
        public bool interactive_fast_path { get; set; }
        public bool confirm_required { get; set; }
        public int billable_chars { get; set; }
        public int standard_points { get; set; }
        public string settlement_version { get; set; }
        public string reservation_id { get; set; }
        public List<TranslatedItemData> items { get; set; }
    }

    /// <summary>提交任务请求。</summary>
    public class CommitJobRequestPayload
    {
        public string client_commit_id { get; set; }
        /// <summary>
        /// A plain int set independently of applied_item_ids; the two are not checked against each
        /// other here.
        /// </summary>
        public int applied_item_count { get; set; }
        public List<string> applied_item_ids { get; set; }
        public string drawing_fingerprint { get; set; }
    }

    /// <summary>取消任务请求。</summary>
    public class CancelJobRequestPayload
    {
        public string reason { get; set; }
    }
}
