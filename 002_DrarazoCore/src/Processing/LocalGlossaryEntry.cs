/*
 * Defines the glossary entry stored in the local JSON file and the success-or-error result that
 * the manager's edit methods return. The field constructor stores languages and domain in
 * normalized lower-case form, and CompositeKey yields the same key LocalGlossaryManager uses, so
 * it can be passed back to the key-based methods.
 */
using System;
using System.Web.Script.Serialization;

namespace Drarazo.Core.Processing
{
    /// <summary>术语库操作结果（Core 层，不依赖 AutoCAD 类型）。</summary>
    public class GlossaryOpResult
    {
        public bool Success { get; set; }
        public string ErrorMessage { get; set; }
        public static GlossaryOpResult Ok() => new GlossaryOpResult { Success = true };
        /// <summary>
        /// A null message is replaced with a default text, so a failed result always carries an
        /// error message.
        /// </summary>
        public static GlossaryOpResult Fail(string error) => new GlossaryOpResult { Success = false, ErrorMessage = error ?? "未知操作错误" };
    }

    /// <summary>
    /// 本地术语库条目模型。
    /// 语言与领域以稳定小写形式保存。
    /// </summary>
    public class LocalGlossaryEntry
    {
        public string SourceText { get; set; }
        public string TranslatedText { get; set; }
        public string SourceLang { get; set; }
        public string TargetLang { get; set; }
        public string Domain { get; set; }
        public int HitCount { get; set; }
        public string UpdatedAt { get; set; }
        public bool SyncedToCloud { get; set; }
        public bool IsEnabled { get; set; }

        /// <summary>
        /// ScriptIgnore keeps these display and key properties out of the JSON that
        /// JavaScriptSerializer writes and reads.
        /// </summary>
        [ScriptIgnore]
        public string StatusDisplay => IsEnabled ? "启用" : "停用";

        [ScriptIgnore]
        public string SyncDisplay => SyncedToCloud ? "已同步" : "待同步";

        [ScriptIgnore]
        public string LangDisplay => $"{SourceLang} -> {TargetLang}";

        [ScriptIgnore]
        public string CompositeKey => LocalGlossaryManager.BuildKey(SourceLang, TargetLang, Domain, SourceText);

        /// <summary>
        /// Leaves text, language and domain null and sets only the counter, time stamp and flags;
        /// deserialization and object initializers rely on it.
        /// </summary>
        public LocalGlossaryEntry()
        {
            HitCount = 0;
            UpdatedAt = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ");
            SyncedToCloud = false;
            IsEnabled = true;
        }

        public LocalGlossaryEntry(string sourceText, string translatedText, string sourceLang, string targetLang, string domain, bool isEnabled = true)
        {
            SourceText = sourceText ?? string.Empty;
            TranslatedText = translatedText ?? string.Empty;
            SourceLang = NormalizeLang(sourceLang);
            TargetLang = NormalizeLang(targetLang);
            // A null domain becomes "general"; any other is trimmed and lower-cased, the same way
            // BuildKey treats it.
            Domain = (domain ?? "general").Trim().ToLowerInvariant();
            HitCount = 0;
            UpdatedAt = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ");
            SyncedToCloud = false;
            IsEnabled = isEnabled;
        }

        /// <summary>
        /// Every field is a string, int or bool, so the copy shares nothing mutable with the
        /// original; the manager hands out such copies.
        /// </summary>
        public LocalGlossaryEntry Clone()
        {
            return new LocalGlossaryEntry
            {
                SourceText = SourceText,
                TranslatedText = TranslatedText,
                SourceLang = SourceLang,
                TargetLang = TargetLang,
                Domain = Domain,
                HitCount = HitCount,
                UpdatedAt = UpdatedAt,
                SyncedToCloud = SyncedToCloud,
                IsEnabled = IsEnabled
            };
        }

        /// <summary>将语言值规范化为稳定小写形式。</summary>
        public static string NormalizeLang(string lang)
        {
            // Examples: null or blank gives "auto", " ZH " and "Chinese" give "zh-cn", "English"
            // gives "en", and "ja" passes through lower-cased.
            if (string.IsNullOrWhiteSpace(lang)) return "auto";
            string lower = lang.Trim().ToLowerInvariant();
            if (lower == "zh" || lower == "zh-cn" || lower == "chinese")
                return "zh-cn";
            if (lower == "en" || lower == "english")
                return "en";
            return lower;
        }
    }
}
