/*
 * Detects translations that did not change the text. NormalizeComparable applies NFKC, upper-cases
 * with the invariant culture and keeps only letters and digits, keeping each surrogate pair
 * together. IsUnchanged then compares the two results ordinally, and also treats an empty
 * normalised side as unchanged.
 */
using System;
using System.Text;

namespace Drarazo.Core.Processing
{
    /// <summary>
    /// 交付前的确定性质量门禁：只拒绝无法安全写回或难以核查的结果，绝不用字典修改译文。
    /// </summary>
    public static class TranslationDeliveryQuality
    {
        /// <summary>忽略 Unicode 兼容形式与非字母数字噪声后，判断译文是否与原文相同；任一侧无可比较字符时也视为未变化。</summary>
        public static bool IsUnchanged(string source, string translated)
        {
            var left = NormalizeComparable(source);
            var right = NormalizeComparable(translated);
            // "Pump-01" and "PUMP 01" both become "PUMP01" and count as unchanged. A source of
            // "--" normalises to empty, so it counts as unchanged whatever the translation is.
            return left.Length == 0 || right.Length == 0 || string.Equals(left, right, StringComparison.Ordinal);
        }

        private static string NormalizeComparable(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) { return string.Empty; }
            var normalized = value.Normalize(NormalizationForm.FormKC).ToUpperInvariant();
            var sb = new StringBuilder(normalized.Length);
            for (var i = 0; i < normalized.Length; i++)
            {
                // A letter outside the BMP is two chars; both halves are appended together and the
                // low half is skipped by the extra increment.
                var isPair = char.IsHighSurrogate(normalized[i]) && i + 1 < normalized.Length && char.IsLowSurrogate(normalized[i + 1]);
                if (char.IsLetterOrDigit(normalized, i))
                {
                    sb.Append(normalized[i]);
                    if (isPair) { sb.Append(normalized[i + 1]); }
                }
                if (isPair) { i++; }
            }
            return sb.ToString();
        }
    }
}
