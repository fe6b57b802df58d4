/*
 * Rescales absolute MTEXT height codes and checks server translation results against the extracted
 * CAD text items before writeback. TranslationTextHeightNormalizer is a set of stateless helpers.
 * They parse and format finite positive heights, compute a target/source ratio, and multiply the
 * number in each unescaped \H or \h code by that ratio. Multiplier codes ending in x, unparsable
 * values and text without codes are left as they are.
 * TranslationResultValidator.BuildWritebackPlan throws InvalidOperationException at the first bad
 * original or result, and otherwise returns one entry per original in input order.
 * ApplyTranslations runs that check and then copies each entry into a new TextItem carrying the
 * translation.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;
using System.Text.Json;
using System.Text.RegularExpressions;
using Drarazo.Core.Models;

namespace Drarazo.Core.Processing
{
    /// <summary>
    /// MTEXT 双语写回追加时，原文 N\P ... 译文N 块的高度归一化规则。
    /// 规则：1) 若目标文字高度合法则所有块追加高度强制一致；2) 译文块相对原文块高度比例等比换算
    ///          （默认 1:1）；3) 原本无高度代码的块严禁额外插入高度控制代码。
    /// </summary>
    public static class TranslationTextHeightNormalizer
    {
        /// <summary>判断单值是否为有限正数（排除 NaN / ±Infinity / ≤0）。</summary>
        public static bool IsFinitePositive(double val)
        {
            // Zero, negatives, NaN and both infinities all give false. For example 2.5 gives true,
            // while 0 and -1 give false.
            return !double.IsNaN(val) && !double.IsInfinity(val) && val > 0d;
        }

        /// <summary>将文本安全解析为有限正数，失败时返回 false。</summary>
        public static bool TryParseFinitePositiveHeight(string s, out double height)
        {
            // Height is reset to 0 first, so every false return leaves the out value at 0.
            height = 0d;
            if (string.IsNullOrEmpty(s))
            {
                return false;
            }
            double v;
            // NumberStyles.Float with the invariant culture accepts "2.5", " 2.5 " and "1e3", but
            // rejects "2,5" because thousands separators are not allowed. A value that parses but
            // is 0 or infinite still fails the positivity check.
            if (double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out v) && IsFinitePositive(v))
            {
                height = v;
                return true;
            }
            return false;
        }

        /// <summary>将有限正数格式化为 CAD 稳定写回的物理数字（不依赖系统区域设置，禁止科学计数、尾部空格与尾随分隔符）。</summary>
        public static string FormatHeight(double val)
        {
            // Zero, negative or non-finite input gives null, not a string, so callers must
            // null-check the result.
            if (!IsFinitePositive(val))
            {
                return null;
            }
            // 优先使用有限小数格式（保留最多 15 位小数，去除尾随零）
            string s = val.ToString("0.###############", CultureInfo.InvariantCulture);
            // The custom format never uses an exponent and drops trailing zeros, so 2.5 gives
            // "2.5" and 3.0 gives "3". A tiny positive value such as 1e-20 rounds to "0" and falls
            // through to G15, which can produce exponent notation.
            if (string.IsNullOrEmpty(s) || s == "0")
            {
                // G15 保底
                s = val.ToString("G15", CultureInfo.InvariantCulture);
            }
            // The round-trip parse returns null for any string that would not read back as a
            // finite positive number, so a formatted height never parses as zero.
            double check;
            // 反解自检：确保回读为有限正数；失败返回 null
            if (double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out check) && IsFinitePositive(check))
            {
                return s;
            }
            return null;
        }

        /// <summary>计算缩放比例（等比缩放，已做 NaN/Infinity ≤0 防御）。</summary>
        public static double CalculateScale(double sourceBaseHeight, double targetHeight)
        {
            // Invalid inputs give the neutral ratio 1.0 instead of throwing.
            if (!IsFinitePositive(sourceBaseHeight) || !IsFinitePositive(targetHeight))
            {
                return 1.0d;
            }
            // For example, a source of 2.5 and a target of 3.5 give a scale of 1.4.
            double scale = targetHeight / sourceBaseHeight;
            // Extreme inputs can still overflow to infinity or underflow to zero in the division,
            // for example a huge target over a tiny source. Those cases also fall back to 1.0.
            if (!IsFinitePositive(scale))
            {
                return 1.0d;
            }
            return scale;
        }

        // 未被转义的行高控制代码 \Hn; / \hn;（行距倍数 \Hnx; 在替换时跳过）
        private static readonly Regex HeightControlRegex = new Regex(@"(?<!\\)((?:\\\\)*)\\([hH])([^;]+);", RegexOptions.Compiled);

        /// <summary>将 MTEXT 块内所有绝对行高控制代码等比缩放到目标尺寸；
        /// 当源/目标无效或等效时返回原文，不追加冗余的 \H;。</summary>
        public static string NormalizeMTextContents(string rawMText, double sourceBaseHeight, double targetHeight)
        {
            // Null input becomes an empty string, and empty input comes back unchanged.
            if (string.IsNullOrEmpty(rawMText))
            {
                return rawMText ?? string.Empty;
            }
            // An invalid source or target height returns the text untouched, so no height code is
            // ever added or rewritten in that case.
            if (!IsFinitePositive(sourceBaseHeight) || !IsFinitePositive(targetHeight))
            {
                return rawMText;
            }
            // 源/目标等效（含浮点容差）时不输出任何高度代码，避免相同尺寸下的多余结果。
            if (sourceBaseHeight == targetHeight || Math.Abs(sourceBaseHeight - targetHeight) <= 1e-12 * Math.Max(sourceBaseHeight, targetHeight))
            {
                // The tolerance is relative to the larger height. For 2.5 and 2.5000000000001 the
                // difference of 1e-13 is below 2.5e-12, so the text is returned unchanged.
                return rawMText;
            }

            // Both heights were validated above, so the scale here is exactly target/source. For
            // example, 2.0 to 3.0 gives 1.5, which turns "\H5;" into "\H7.5;".
            double scale = CalculateScale(sourceBaseHeight, targetHeight);
            return ScaleAbsoluteHeights(rawMText, scale);
        }

        /// <summary>将 MTEXT 中所有独立绝对行高控制 \Hn; 等比缩放；
        /// 不碰行距倍数 \Hnx;；原本无高度代码的文本跳过不加；scale≤0/NaN/Infinity 直接透传。</summary>
        public static string ScaleAbsoluteHeights(string rawMText, double scale)
        {
            // Null becomes an empty string. A scale of exactly 1, or within 1e-12 of it, returns
            // the text unchanged, as does an invalid scale.
            if (string.IsNullOrEmpty(rawMText) || !IsFinitePositive(scale) || scale == 1.0d || Math.Abs(scale - 1.0d) < 1e-12)
            {
                return rawMText ?? string.Empty;
            }
            // The pattern matches a backslash, then H or h, then the characters up to the next
            // semicolon. The lookbehind plus group 1 require that the backslash is preceded by an
            // even number of backslashes, zero included. So "\\H5;", an escaped backslash followed
            // by plain "H5;", is not matched, while "\\\H5;" is matched and its leading pair is
            // kept in group 1.
            return HeightControlRegex.Replace(rawMText, delegate(Match match)
            {
                // The even run of escaped backslashes is written back in front of the rebuilt
                // code, so escaping is preserved.
                string prefixSlashes = match.Groups[1].Value;
                // The original letter case is kept, so \h stays \h and \H stays \H.
                string heightSuffix = match.Groups[2].Value;
                // Group 3 holds everything between the letter and the semicolon, with surrounding
                // whitespace removed before parsing.
                string heightValue = match.Groups[3].Value.Trim();
                // 跳过倍数写法 \Hnx;（如 \H2.5x;）
                if (heightValue.EndsWith("x", StringComparison.OrdinalIgnoreCase))
                {
                    // Multiplier forms such as "2.5x" or "2.5X" are returned exactly as matched.
                    return match.Value;
                }
                double original;
                // A value such as "abc", "0" or "-2" fails here and reaches the final return, so
                // the code stays as it was.
                if (double.TryParse(heightValue, NumberStyles.Float, CultureInfo.InvariantCulture, out original) && IsFinitePositive(original))
                {
                    // For example, an original of 5 with a scale of 1.4 gives 7, which is written
                    // as "\H7;".
                    double scaled = original * scale;
                    // The product can overflow to infinity even when both factors are finite, so
                    // it is checked again.
                    if (IsFinitePositive(scaled))
                    {
                        string scaledStr = FormatHeight(scaled);
                        if (!string.IsNullOrEmpty(scaledStr))
                        {
                            // The rebuilt code uses the trimmed number, so any whitespace around
                            // the original value is not carried over.
                            return prefixSlashes + "\\" + heightSuffix + scaledStr + ";";
                        }
                    }
                }
                // 异常值：原样返回
                return match.Value;
            });
        }
    }

    /// <summary>
    /// 服务端返回的单条翻译结果（ItemId + 译文），用于与原始 CAD 文本项校验匹配。
    /// </summary>
    public class TranslationResultItem
    {
        /// <summary>服务端返回的条目 ID</summary>
        public string ItemId { get; set; }
        /// <summary>翻译后的文本</summary>
        public string TranslatedText { get; set; }

        /// <summary>
        /// The parameterless constructor starts both strings as empty, never null.
        /// </summary>
        public TranslationResultItem() { ItemId = string.Empty; TranslatedText = string.Empty; }
        /// <summary>
        /// Null arguments are stored as empty strings. The validator then rejects empty values as a
        /// blank id or blank translation.
        /// </summary>
        public TranslationResultItem(string itemId, string translatedText) { ItemId = itemId ?? string.Empty; TranslatedText = translatedText ?? string.Empty; }
    }

    /// <summary>
    /// 校验通过后的完整写回条目，包含原始 CAD 定位信息与新译文。
    /// </summary>
    public class ValidatedWritebackItem
    {
        /// <summary>原始 CAD 文本项（含原文、实体 Handle、表格定位等）</summary>
        public TextItem OriginalItem { get; set; }
        /// <summary>条目 ID（与原始项一致）</summary>
        public string ItemId { get; set; }
        /// <summary>校验通过的最终译文</summary>
        public string TranslatedText { get; set; }
        /// <summary>实体句柄</summary>
        public string EntityHandle { get; set; }
        /// <summary>实体类型</summary>
        public CadEntityType EntityType { get; set; }
        /// <summary>原文</summary>
        public string SourceText { get; set; }
        /// <summary>表格行号</summary>
        public int TableRow { get; set; }
        /// <summary>表格列号</summary>
        public int TableCol { get; set; }

        /// <summary>
        /// Only the string fields are initialised; OriginalItem stays null and the row, column and
        /// entity type keep their defaults.
        /// </summary>
        public ValidatedWritebackItem() { ItemId = string.Empty; TranslatedText = string.Empty; EntityHandle = string.Empty; SourceText = string.Empty; }
        public ValidatedWritebackItem(TextItem originalItem, string translatedText)
        {
            // A null original throws at once, since every other field is copied from it.
            if (originalItem == null) { throw new ArgumentNullException("originalItem"); }
            OriginalItem = originalItem;
            ItemId = originalItem.ItemId;
            // Unlike the copied fields, the translation is stored as given, so null is not
            // replaced by an empty string.
            TranslatedText = translatedText;
            EntityHandle = originalItem.EntityHandle;
            EntityType = originalItem.EntityType;
            SourceText = originalItem.SourceText;
            TableRow = originalItem.TableRow;
            TableCol = originalItem.TableCol;
        }
    }

    /// <summary>
    /// 翻译结果校验业务层：以 ItemId 为核心键，严格校验服务端返回的译文结果。
    /// 防止多译或漏译导致错行覆盖：重复 ItemId 拒绝写回、空译文拒绝写回、缺失 ItemId 拒绝写回。
    /// </summary>
    public static class TranslationResultValidator
    {
        /// <summary>
        /// 校验服务端译文结果并生成带完整原始定位信息的写回条目列表。
        /// </summary>
        public static List<ValidatedWritebackItem> BuildWritebackPlan(
            IEnumerable<TextItem> originalItems,
            IEnumerable<TranslationResultItem> translationResults)
        {
            // A null collection throws ArgumentNullException, while problems inside the
            // collections throw InvalidOperationException.
            if (originalItems == null) { throw new ArgumentNullException("originalItems", "原始 CAD 文本项集合不能为 null。"); }
            if (translationResults == null) { throw new ArgumentNullException("translationResults", "服务端译文结果集合不能为 null。"); }

            // The originals are copied into a list so the input is enumerated only once, and the
            // plan keeps the input order.
            var originalList = new List<TextItem>();
            // Comparison is ordinal, so ids that differ only in case count as different ids.
            var originalIdSet = new HashSet<string>(StringComparer.Ordinal);
            foreach (var item in originalItems)
            {
                if (item == null) { throw new InvalidOperationException("原始 CAD 文本项列表中包含 null 项。"); }
                if (string.IsNullOrWhiteSpace(item.ItemId)) { throw new InvalidOperationException("原始 CAD 文本项的 ItemId 不能为空或空白。"); }
                // A repeated original id throws, since two items sharing an id could not be told
                // apart at writeback.
                if (!originalIdSet.Add(item.ItemId))
                {
                    throw new InvalidOperationException(string.Format("原始 CAD 文本项列表中存在重复的 ItemId: '{0}'。", item.ItemId));
                }
                originalList.Add(item);
            }

            // Maps each returned id to its translation. A second result with the same id throws
            // instead of overwriting the first.
            var resultLookup = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (var result in translationResults)
            {
                if (result == null) { throw new InvalidOperationException("服务端返回的译文项列表中包含 null 项。"); }
                if (string.IsNullOrWhiteSpace(result.ItemId)) { throw new InvalidOperationException("服务端返回译文项的 ItemId 不能为空或空白。"); }
                // Checks run in a fixed order: duplicate id, then unknown id, then null text, then
                // blank text, so the first failing rule decides the message.
                if (resultLookup.ContainsKey(result.ItemId)) { throw new InvalidOperationException(string.Format("服务端返回了重复的 ItemId: '{0}'。", result.ItemId)); }
                // An id that is not among the originals throws, so every key in resultLookup is a
                // known original id.
                if (!originalIdSet.Contains(result.ItemId))
                {
                    throw new InvalidOperationException(string.Format("服务端返回了未知的 ItemId: '{0}'，该编号未在原始提取项中登记。", result.ItemId));
                }
                // Null and whitespace-only translations are both rejected, so a writeback can
                // never blank out drawing text.
                if (result.TranslatedText == null) { throw new InvalidOperationException(string.Format("ItemId 为 '{0}' 的译文内容为 null，写回操作已拒绝。", result.ItemId)); }
                if (string.IsNullOrWhiteSpace(result.TranslatedText))
                {
                    throw new InvalidOperationException(string.Format("ItemId 为 '{0}' 的译文内容为空白字符串，写回操作已拒绝以避免清空图纸文字。", result.ItemId));
                }
                resultLookup.Add(result.ItemId, result.TranslatedText);
            }

            // Every key is a distinct known original id, so equal counts prove full coverage. The
            // scan runs only when results are missing, and it reports the first missing id in
            // original order. For example, 3 originals with 2 results triggers the scan.
            if (resultLookup.Count < originalList.Count)
            {
                foreach (var orig in originalList)
                {
                    if (!resultLookup.ContainsKey(orig.ItemId))
                    {
                        throw new InvalidOperationException(string.Format("服务端返回译文缺失原始项 ItemId: '{0}'。", orig.ItemId));
                    }
                }
            }

            // Entries follow the originals' order, not the order in which the server returned
            // results.
            var plan = new List<ValidatedWritebackItem>(originalList.Count);
            foreach (var original in originalList)
            {
                // This lookup cannot miss because full coverage was established above.
                string translated = resultLookup[original.ItemId];
                plan.Add(new ValidatedWritebackItem(original, translated));
            }
            return plan;
        }

        /// <summary>
        /// 将服务端翻译结果严格校验后，生成可直接用于写回的新文本项列表。
        /// 保留原始实体定位信息，替换文本为已校验的译文。
        /// </summary>
        public static List<TextItem> ApplyTranslations(
            IEnumerable<TextItem> originalItems,
            IEnumerable<TranslationResultItem> translationResults)
        {
            // All validation is delegated, so any problem throws before an output item is created.
            var plan = BuildWritebackPlan(originalItems, translationResults);
            var output = new List<TextItem>(plan.Count);

            foreach (var entry in plan)
            {
                // A new TextItem is built for each entry, so the input items are not modified.
                // Only the listed fields are copied over.
                var newItem = new TextItem
                {
                    ItemId = entry.OriginalItem.ItemId,
                    EntityHandle = entry.OriginalItem.EntityHandle,
                    EntityType = entry.OriginalItem.EntityType,
                    SourceText = entry.OriginalItem.SourceText,
                    CleanedText = entry.OriginalItem.CleanedText,
                    TranslatedText = entry.TranslatedText,
                    TableRow = entry.OriginalItem.TableRow,
                    TableCol = entry.OriginalItem.TableCol
                };
                output.Add(newItem);
            }
            return output;
        }
    }
}
