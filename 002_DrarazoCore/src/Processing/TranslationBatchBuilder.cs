/*
 * Turns extracted TextItems into one TranslationBatch. Each item must have a non-blank, unique id,
 * and is then either recorded as skipped with a reason or turned into a PreparedTranslationItem
 * with a billable character count. MText items pass through FormatProtector.Protect first. Their
 * skip check and billing use the text left after removing token keys, while the prepared item
 * keeps the protected text, token map, prefix and suffix for restoring later. Other entity types
 * are checked and billed on their raw text. After every item is processed, the whole batch is
 * rejected if it exceeds the item or character limit.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Drarazo.Core.Models;

namespace Drarazo.Core.Processing
{
    /// <summary>
    /// 单条待翻译项：承载已保护的文本与计费字符数。
    /// </summary>
    public class PreparedTranslationItem
    {
        /// <summary>条目唯一ID (提取阶段分配)</summary>
        public string ItemId { get; set; }
        /// <summary>原文 (未保护)</summary>
        public string SourceText { get; set; }
        /// <summary>已保护但未折叠的文本 (保留换行符)，供翻译后恢复使用</summary>
        public string PreparedText { get; set; }
        /// <summary>PreparedText 的别名</summary>
        public string CleanedText
        {
            // Both properties share one stored value, so setting CleanedText also changes
            // PreparedText and the reverse.
            get { return PreparedText; }
            set { PreparedText = value; }
        }
        /// <summary>CAD 实体类型</summary>
        public CadEntityType EntityType { get; set; }
        /// <summary>实体句柄</summary>
        public string EntityHandle { get; set; }
        /// <summary>计费字符数</summary>
        public int BillableChars { get; set; }
        /// <summary>表格行号 (仅 ACAD_TABLE)</summary>
        public int TableRow { get; set; }
        /// <summary>表格列号 (仅 ACAD_TABLE)</summary>
        public int TableCol { get; set; }

        /// <summary>格式码与占位符替换映射</summary>
        public Dictionary<string, string> TokenMap { get; set; }

        /// <summary>提取并清理出的 MTEXT 头部前缀</summary>
        public string TokenPrefix { get; set; }

        /// <summary>提取并清理出的 MTEXT 尾部后缀</summary>
        public string TokenSuffix { get; set; }

        /// <summary>
        /// Strings start empty and TokenMap starts as an empty dictionary, so non-MText items carry
        /// an empty map rather than null.
        /// </summary>
        public PreparedTranslationItem()
        {
            ItemId = string.Empty;
            SourceText = string.Empty;
            PreparedText = string.Empty;
            EntityHandle = string.Empty;
            TokenMap = new Dictionary<string, string>();
            TokenPrefix = string.Empty;
            TokenSuffix = string.Empty;
        }
    }

    /// <summary>
    /// 因可翻译性检测被跳过的条目，单独分组记录不进 API 请求。
    /// </summary>
    public class SkippedTranslationItem
    {
        public string ItemId { get; set; }
        public string SourceText { get; set; }
        public CadEntityType EntityType { get; set; }
        public string EntityHandle { get; set; }
        /// <summary>跳过原因 (如 "纯数字/数值符号"、"文本过短" 等)</summary>
        public string Reason { get; set; }
        /// <summary>原始可选引用 (用于后续精细处理或记录)</summary>
        public TextItem OriginalItem { get; set; }

        public SkippedTranslationItem()
        {
            ItemId = string.Empty;
            SourceText = string.Empty;
            EntityHandle = string.Empty;
            Reason = string.Empty;
        }

        /// <summary>
        /// With a null original, the id, source text and handle stay null and the entity type keeps
        /// its default; only Reason is normalised to a non-null value.
        /// </summary>
        public SkippedTranslationItem(TextItem originalItem, string reason)
        {
            OriginalItem = originalItem;
            if (originalItem != null)
            {
                ItemId = originalItem.ItemId;
                SourceText = originalItem.SourceText;
                EntityType = originalItem.EntityType;
                EntityHandle = originalItem.EntityHandle;
            }
            Reason = reason ?? string.Empty;
        }
    }

    /// <summary>
    /// 翻译批次：一次打包可翻译项目、跳过条目、目标语言及计费总量。
    /// </summary>
    public class TranslationBatch
    {
        /// <summary>本批次待翻译项列表（发往 API 请求）</summary>
        public List<PreparedTranslationItem> Items { get; set; }
        /// <summary>本批次跳过项列表（被可翻译性检测拒绝，不进 API）</summary>
        public List<SkippedTranslationItem> SkippedItems { get; set; }
        /// <summary>目标语言代码 (例如 "zh-CN", "en-US")</summary>
        public string TargetLanguage { get; set; }

        /// <summary>返回本批次的待翻译项数目。</summary>
        public int ItemCount
        {
            // Items has a public setter and may be set to null, so the count treats null as zero.
            get { return Items == null ? 0 : Items.Count; }
        }

        /// <summary>返回本批次的计费字符总数。</summary>
        public int BillableChars
        {
            // The sum is recomputed on each read with nothing cached, so later changes to Items or
            // their counts are reflected.
            get
            {
                if (Items == null || Items.Count == 0) { return 0; }
                int sum = 0;
                for (int i = 0; i < Items.Count; i++) { sum += Items[i].BillableChars; }
                return sum;
            }
        }

        /// <summary>返回被跳过的条目数量。</summary>
        public int SkippedCount
        {
            get { return SkippedItems == null ? 0 : SkippedItems.Count; }
        }

        /// <summary>
        /// The default target matches TranslationBatchBuilder.DefaultTargetLanguage.
        /// </summary>
        public TranslationBatch()
        {
            Items = new List<PreparedTranslationItem>();
            SkippedItems = new List<SkippedTranslationItem>();
            TargetLanguage = "zh-CN";
        }

        /// <summary>
        /// Only null falls back to "zh-CN"; an empty or whitespace string is kept as given.
        /// </summary>
        public TranslationBatch(string targetLanguage)
        {
            Items = new List<PreparedTranslationItem>();
            SkippedItems = new List<SkippedTranslationItem>();
            TargetLanguage = targetLanguage ?? "zh-CN";
        }
    }

    /// <summary>
    /// 翻译批次构建器：可翻译性过滤、格式保护接入、条目打包与上限校验。
    /// </summary>
    public static class TranslationBatchBuilder
    {
        /// <summary>单批次最大可翻译条目数</summary>
        public const int MaxBatchItems = 500;
        /// <summary>单批次最大计费字符数</summary>
        public const int MaxBillableChars = 50000;

        /// <summary>默认目标语言代码</summary>
        public const string DefaultTargetLanguage = "zh-CN";

        /// <summary>
        /// 将单批 TextItem 集合经过可翻译性过滤、格式保护后打包为翻译批次。
        /// </summary>
        /// <param name="items">原始提取结果</param>
        /// <param name="targetLang">目标语言代码(如 zh-CN、en-US)，为空默认 zh-CN</param>
        public static TranslationBatch BuildBatch(IEnumerable<TextItem> items, string targetLang = TranslationBatchBuilder.DefaultTargetLanguage)
        {
            // Null input throws InvalidOperationException rather than ArgumentNullException,
            // unlike the validator.
            if (items == null) { throw new InvalidOperationException("输入文本项集合不能为 null。"); }

            // Null or blank values fall back to "zh-CN", and other values are trimmed, so " en-US
            // " becomes "en-US".
            string actualLang = string.IsNullOrWhiteSpace(targetLang) ? TranslationBatchBuilder.DefaultTargetLanguage : targetLang.Trim();
            var batch = new TranslationBatch(actualLang);
            // Ordinal comparison. Duplicates are checked across the whole input, including items
            // that are later skipped.
            var seenIds = new HashSet<string>(StringComparer.Ordinal);

            foreach (var item in items)
            {
                // Id checks run before the skip decision, so a null item or duplicate id aborts
                // the whole batch even if that item would have been skipped.
                if (item == null) { throw new InvalidOperationException("文本项列表中包含 null 项。"); }
                if (string.IsNullOrWhiteSpace(item.ItemId)) { throw new InvalidOperationException("文本项的 ItemId 不能为空或空白。"); }
                if (!seenIds.Add(item.ItemId))
                {
                    throw new InvalidOperationException(string.Format("文本项列表中存在重复的 ItemId: '{0}'。", item.ItemId));
                }

                // Null source text is treated as empty, which the skip check reports as blank.
                string rawText = item.SourceText ?? string.Empty;

                // MText 安全规则：在过滤之前先进行格式保护，避免将用户未修改的纯格式码误杀跳过
                if (item.EntityType == CadEntityType.MText)
                {
                    // Protection runs before filtering, so the skip decision and billing see the
                    // text with format codes already taken out.
                    var protectedResult = FormatProtector.Protect(rawText);

                    // 计算去除格式码和占位标签后的纯可读文本进行预检 (使用专门的 ExtractVisibleText 辅助方法)
                    string visibleText = TranslationBatchBuilder.ExtractVisibleText(protectedResult);

                    // The visible text has token keys removed. Letters that exist only inside
                    // codes that Protect replaced with tokens therefore do not make an item look
                    // translatable.
                    string skipReason = EvaluateSkipReason(visibleText, actualLang);
                    if (skipReason != null)
                    {
                        batch.SkippedItems.Add(new SkippedTranslationItem(item, skipReason));
                        continue;
                    }

                    // PreparedText still contains the token placeholders. The map, prefix and
                    // suffix travel with the item so the translation can be restored later, while
                    // billing counts only the visible text.
                    var prepared = new PreparedTranslationItem
                    {
                        ItemId = item.ItemId,
                        SourceText = rawText,
                        PreparedText = protectedResult.CleanText,
                        EntityType = item.EntityType,
                        EntityHandle = item.EntityHandle ?? string.Empty,
                        TableRow = item.TableRow,
                        TableCol = item.TableCol,
                        TokenMap = protectedResult.TokenMap,
                        TokenPrefix = protectedResult.TokenPrefix,
                        TokenSuffix = protectedResult.TokenSuffix,
                        BillableChars = TextFilter.CountBillableCharacters(visibleText)
                    };
                    batch.Items.Add(prepared);
                }
                else
                {
                    // Non-MText items are filtered and billed on their raw text. They keep the
                    // constructor's empty TokenMap, prefix and suffix, so nothing needs restoring
                    // for them.
                    string skipReason = EvaluateSkipReason(rawText, actualLang);
                    if (skipReason != null)
                    {
                        batch.SkippedItems.Add(new SkippedTranslationItem(item, skipReason));
                        continue;
                    }

                    var prepared = new PreparedTranslationItem
                    {
                        ItemId = item.ItemId,
                        SourceText = rawText,
                        PreparedText = rawText,
                        EntityType = item.EntityType,
                        EntityHandle = item.EntityHandle ?? string.Empty,
                        TableRow = item.TableRow,
                        TableCol = item.TableCol,
                        BillableChars = TextFilter.CountBillableCharacters(rawText)
                    };
                    batch.Items.Add(prepared);
                }
            }

            // The limits are checked after the loop, so an oversized input is rejected as a whole
            // rather than truncated. Skipped items count toward neither limit; for example, 600
            // inputs with 150 skipped leaves 450 items, which passes.
            if (batch.ItemCount > TranslationBatchBuilder.MaxBatchItems)
            {
                throw new InvalidOperationException(string.Format(
                    "单批可翻译项目数 ({0}) 超过上限 {1}，请分批提交。",
                    batch.ItemCount,
                    TranslationBatchBuilder.MaxBatchItems));
            }

            // The character total counts only the items that will be sent, as summed by
            // TranslationBatch.BillableChars.
            if (batch.BillableChars > TranslationBatchBuilder.MaxBillableChars)
            {
                throw new InvalidOperationException(string.Format(
                    "单批计费字符数 ({0}) 超过上限 {1}，请分批提交。",
                    batch.BillableChars,
                    TranslationBatchBuilder.MaxBillableChars));
            }

            return batch;
        }

        /// <summary>
        /// 从已保护结果中提取用于可翻译性预检的可读文本：去掉保护码并去除首尾空白。
        /// 仅用于过滤判定，不改动最终写回文本。
        /// </summary>
        private static string ExtractVisibleText(ProtectedTextResult protectedResult)
        {
            // A null result or empty protected text gives an empty string, which
            // EvaluateSkipReason treats as blank.
            if (protectedResult == null || string.IsNullOrEmpty(protectedResult.CleanText))
            {
                return string.Empty;
            }

            string text = protectedResult.CleanText;

            // 移除所有受保护的内部占位符与格式代码标识
            if (protectedResult.TokenMap != null && protectedResult.TokenMap.Count > 0)
            {
                // Each token key is removed wherever it appears in the protected text, leaving
                // only the readable content.
                foreach (string key in protectedResult.TokenMap.Keys)
                {
                    text = text.Replace(key, "");
                }
            }

            // Whitespace left around removed tokens is trimmed, so text made only of tokens and
            // spaces ends up empty.
            return text.Trim();
        }

        /// <summary>
        /// Matches text made entirely of digits, '.', ',', '+', '-', '*', '/', whitespace and
        /// parentheses, for example "3600", "12/13" or "(1+2)".
        /// </summary>
        private static readonly Regex PureNumbersRegex = new Regex(
            @"^[\d\.\,\+\-\*\/\s\(\)]+$",
            RegexOptions.Compiled);

        /// <summary>
        /// Matches an optional leading marker, then only digits, operators, x or X, then an
        /// optional fit code such as H7, g6 or js6. The marker is an AutoCAD %%c, %%p or %%d code
        /// or one of the listed tokens. With IgnoreCase, "M8x1.25", "Ø12.5", "r5" and "30G6" all
        /// match, but any extra word makes the whole-string match fail.
        /// </summary>
        private static readonly Regex DimensionToleranceRegex = new Regex(
            @"^(%%[cCpPdD]|Ø|R|SR|M|DIA|THRU|TYP|\bX\b)?[\d\.\,\+\-\*\/\s\(\)xX]+(H\d|g\d|js\d)?$",
            RegexOptions.Compiled | RegexOptions.IgnoreCase);

        /// <summary>
        /// Counts as foreign: Latin ASCII letters, Cyrillic, Hiragana and Katakana, CJK Extension A
        /// and Hangul. Extension A ideographs therefore count as foreign here.
        /// </summary>
        private static readonly Regex ForeignLettersRegex = new Regex(
            // ASCII + Cyrillic + Japanese (Hiragana/Katakana) + CJK Extension A + Hangul
            @"[a-zA-Z\u0400-\u04FF\u3040-\u30FF\u3400-\u4DBF\uAC00-\uD7AF]",
            RegexOptions.Compiled);

        /// <summary>
        /// Covers the basic CJK ideograph range up to U+9FA5, which is what this class treats as
        /// Chinese.
        /// </summary>
        private static readonly Regex ChineseCharsRegex = new Regex(
            @"[\u4e00-\u9fa5]",
            RegexOptions.Compiled);

        private static readonly Regex EnglishWordsRegex = new Regex(
            @"[a-zA-Z]{2,}",
            RegexOptions.Compiled);

        /// <summary>
        /// 判定一段可读文本是否应被加入翻译请求；返回跳过原因，需要翻译时返回 null。
        /// 规则顺序：空文本 → 超短 → 纯数字/公差 → 无外文字符 ⇒ 不需要翻译。
        /// </summary>
        public static string EvaluateSkipReason(string rawText, string targetLang)
        {
            // Null, empty or whitespace-only text is skipped first, so later rules can assume at
            // least one non-space character.
            if (string.IsNullOrWhiteSpace(rawText))
            {
                return "文本为空或全空白字符";
            }

            // All later rules run on the trimmed text, so the length and the anchored patterns
            // ignore surrounding spaces.
            string text = rawText.Trim();

            // 1. 超短字符检测 (少于 2 字符)
            if (text.Length < 2)
            {
                // Trimmed non-blank text of length 1 always has an index 0.
                char c = text[0];
                // True for a character in CJK Extension A or in the basic block U+4E00 to U+9FFF.
                bool isCjkLanguage = (c >= 0x3400 && c <= 0x4DBF) || (c >= 0x4E00 && c <= 0x9FFF);
                bool targetIsZh = targetLang != null && targetLang.StartsWith("zh", StringComparison.OrdinalIgnoreCase);
                // A single character is skipped unless it is an ideograph, the target does not
                // start with "zh", and TextFilter does not class it as a numeral. For example, "A"
                // is always skipped, while a lone ideograph with target en-US goes on to the later
                // rules.
                if (!isCjkLanguage || targetIsZh || TextFilter.IsCjkNumeralCharacter(c))
                {
                    return "文本过短 (少于2个字符)";
                }
            }

            // 2. 纯数字与简单的加减乘除数学运算符组合 (例如 "3600"、"12/13")
            if (PureNumbersRegex.IsMatch(text))
            {
                // Checked before the tolerance rule, so plain numbers such as "1,200 + 300" get
                // this reason instead.
                return "纯数字/数值符号";
            }

            // 3. 尺寸公差组合 (例如 "Ø12.5"、"12.3+0.05-0.02"、"30g6")
            if (DimensionToleranceRegex.IsMatch(text))
            {
                // Also catches forms such as "2X" or "R5"; text with any extra word fails the
                // anchored match and continues.
                return "机械图纸尺寸标注或公差代号";
            }

            // Both flags are computed once and used by whichever language branch applies.
            bool hasForeignLetters = ForeignLettersRegex.IsMatch(text);
            bool hasChinese = ChineseCharsRegex.IsMatch(text);

            // 4. 目标语言条件过滤：如果目标是中文(zh)，且全无外文字母，则判定为纯中文无需翻译
            if (targetLang != null && targetLang.StartsWith("zh", StringComparison.OrdinalIgnoreCase))
            {
                // With a Chinese target, every rule below requires at least one foreign letter. So
                // "说明" is skipped while "1号 Pump" is sent, and a character from the Extension A
                // range counts as foreign.
                if (hasChinese && !hasForeignLetters)
                {
                    return "纯中文且无有效外文词汇，无需翻译";
                }
                // 如果既没有中文也没有外文字母（例如纯标点或序号）
                if (!hasForeignLetters)
                {
                    return "不包含有效外文字母";
                }
            }
            else
            {
                // 目标语言非中文时，若既无外文字母也无中文，则跳过
                if (!hasForeignLetters && !hasChinese)
                {
                    // With a non-Chinese target, any foreign letter or Chinese character is
                    // enough. For example, "说明" with target en-US is sent for translation.
                    return "不包含有效外文字母或待翻译文本";
                }
            }

            // Null means the text passed every rule and should be translated.
            return null;
        }
    }
}
