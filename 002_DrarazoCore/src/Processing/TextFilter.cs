/*
 * Decides whether a piece of drawing text is worth sending for translation, and counts characters
 * for billing display. IsTranslatable first strips control codes and placeholder tokens with
 * FormatProtector.ExtractPlainTextForLanguageDetection. It then applies special rules for
 * one-character text, rejects numeric and dimension or tolerance strings, and finally weighs which
 * scripts are present against the source and target languages. The private character-range helpers
 * back the one-character rules and the check for Han characters beyond the BMP.
 */
using System;



using System.Linq;

using System.Security.Cryptography;


using System.Text.RegularExpressions;



namespace Drarazo.Core.Processing

{
    public static class TextFilter

    {

        /// <summary>
        /// Matches text made only of digits, separators, arithmetic signs, spaces and parentheses,
        /// such as "(10+5)/2".
        /// </summary>
        private static readonly Regex PureNumbersRegex =

            new Regex(@"^[\d\.\,\+\-\*\/\s\(\)]+$",

                      RegexOptions.Compiled);



        /// <summary>
        /// Matches numbers optionally led by one marker from the list and optionally ended by a fit
        /// code such as H7 or g6. "M10x1.5" and "Ø20" both match, and IgnoreCase lets the markers
        /// match in lower case too.
        /// </summary>
        private static readonly Regex DimensionToleranceRegex =

            new Regex(@"^(%%[cCpPdD]|Ø|R|SR|M|DIA|THRU|TYP|\bX\b)?[\d\.\,\+\-\*\/\s\(\)xX]+(H\d|g\d|js\d)?$",

                      RegexOptions.IgnoreCase | RegexOptions.Compiled);



        /// <summary>
        /// Counts a letter as non-Chinese if it is Latin, Greek, Cyrillic or one of the other
        /// listed scripts, or kana, Hangul or CJK Extension A. The main Han block is left to
        /// ChineseCharsRegex.
        /// </summary>
        private static readonly Regex ForeignLettersRegex =

            new Regex(@"[a-zA-Z" +

                      @"\u00C0-\u024F\u1EA0-\u1EF9" +           // 拉丁 / 越南语

                      @"\u0370-\u03FF" +                        // 希腊

                      @"\u0400-\u04FF" +                        // 俄文

                      @"\u0590-\u05FF\uFB1D-\uFB4F" +           // 希伯来

                      @"\u0600-\u06FF\u0750-\u077F\u08A0-\u08FF\uFB50-\uFDFF\uFE70-\uFEFF" + // 阿拉伯

                      @"\u0900-\u097F" +                        // 天城文

                      @"\u0980-\u09FF" +                        // 孟加拉文

                      @"\u0E00-\u0E7F" +                        // 泰文

                      @"\u0E80-\u0EFF" +                        // 老挝文

                      @"\u1000-\u109F" +                        // 缅文

                      @"\u1780-\u17FF" +                        // 高棉文

                      @"\u1800-\u18AF" +                        // 蒙文

                      @"\u3040-\u30FF" +                        // 日文假名

                      @"\u3400-\u4DBF" +                        // CJK 扩展 A

                      @"\uAC00-\uD7AF" +                        // 韩语音节

                      @"\u1100-\u11FF" +                        // 韩语兼容

                      @"\u3130-\u318F" +                        // 韩语字母

                      @"]",

                      RegexOptions.Compiled);



        private static readonly Regex ChineseCharsRegex =

            new Regex(@"[\u4e00-\u9fa5]", RegexOptions.Compiled);



        /// <summary>
        /// A Traditional-only form is enough to make a Simplified Chinese target translatable even
        /// with no foreign letters, for example "鋼板".
        /// </summary>
        private static readonly Regex TraditionalChineseCharsRegex =

            new Regex(@"[體點門開關國標準設計圖紙鋼鐵線號碼變壓區處產質規應與為這樣發結構裝備說檢驗總覽導運轉軸齒輪鏈條絲氣動電機儀間許寬圓錐節閘閉衝擊熱銹鏜銑閥溫測試術護雙鋁銅鈦執]", RegexOptions.Compiled);



        private static readonly Regex EnglishWordsRegex =

            new Regex(@"[a-zA-Z]{2,}", RegexOptions.Compiled);



        /// <summary>
        /// Returns false for text that should not be sent: blank, number-only or dimension strings,
        /// and, for a Simplified Chinese target, text whose only letters are main-block Han
        /// characters.
        /// </summary>
        public static bool IsTranslatable(string rawText,

                                           string targetLang = "zh-CN",

                                           string sourceLang = "auto")

        {

            if (string.IsNullOrWhiteSpace(rawText)) return false;



            string clean = FormatProtector.ExtractPlainTextForLanguageDetection(rawText).Trim();

            if (string.IsNullOrWhiteSpace(clean)) return false;



            // 单字符文本的特殊处理：

            //   * 汉字且目标语言非中文（汉字数字除外） -> 可翻译

            //   * 源语言为日语、目标为中文时，汉字或假名 -> 可翻译

            //   * 其余 -> 不可翻译

            if (clean.Length < 2)

            {

                // clean.Length counts UTF-16 units, so one supplementary Han character (two units)
                // takes the multi-character path instead. Examples: "门" to "en" is translatable.
                // "三" to "en" is not, because numerals fall through to the Japanese rule. "あ" from
                // "ja" to "zh-CN" is translatable.
                string srcLower = (sourceLang ?? "auto").Trim();

                string tgtLower = (targetLang ?? "zh-CN").Trim();

                bool sourceIsJapanese = srcLower.Equals("ja", StringComparison.OrdinalIgnoreCase)

                                       || srcLower.StartsWith("ja-", StringComparison.OrdinalIgnoreCase);

                char ch = clean[0];

                bool isHan = IsHanCharacter(ch);

                bool isJp  = char.IsLetter(ch) && (IsKanaCharacter(ch) || isHan);

                bool targetIsChinese = tgtLower.StartsWith("zh", StringComparison.OrdinalIgnoreCase);



                // 汉字 + 非中文目标语言(en/ja/ru 等)：直接视为可翻译。

                if (isHan && !targetIsChinese && !IsCjkNumeralCharacter(ch)) return true;



                // 短文本：显式 ja->zh 时汉字或日文假名可翻译

                return sourceIsJapanese && targetIsChinese && isJp;

            }



            // Both checks run on the trimmed plain text, so "(10+5)/2" and "%%c20" are rejected
            // here whatever the languages.
            if (PureNumbersRegex.IsMatch(clean)) return false;

            if (DimensionToleranceRegex.IsMatch(clean)) return false;



            bool hasForeign = ForeignLettersRegex.IsMatch(clean);

            bool hasChinese = ChineseCharsRegex.IsMatch(clean) || ContainsSupplementaryHan(clean);



            string tl = (targetLang ?? "zh-CN").Trim().ToLowerInvariant();

            string sl = (sourceLang ?? "auto").Trim().ToLowerInvariant();

            // These are substring tests, so "zh-TW", "zh-Hant" and "繁体" all count as Traditional.
            bool targetIsTraditional = tl.Contains("hant") || tl.Contains("tw") || tl.Contains("hk") || tl.Contains("cht") || tl.Contains("繁");

            bool sourceIsTraditional = sl.Contains("hant") || sl.Contains("tw") || sl.Contains("hk") || sl.Contains("cht") || sl.Contains("繁");

            // For a Traditional target, any Chinese or foreign letter is enough, so
            // Simplified-only text such as "钢板" is sent.
            if (targetIsTraditional)

            {

                if (!hasChinese && !hasForeign) return false;

                return true;

            }



            // For a Simplified target, text is sent when it has Traditional forms, when the source
            // is Traditional, when a Japanese source has Chinese present, or when it has any
            // foreign letter. "钢板" stops here while "Steel 钢板" passes.
            if (tl.StartsWith("zh"))

            {

                bool hasTraditionalChineseChars = TraditionalChineseCharsRegex.IsMatch(clean);

                bool sourceIsJapanese = sl == "ja" || sl.StartsWith("ja-");

                if (hasTraditionalChineseChars || sourceIsTraditional || (sourceIsJapanese && hasChinese)) return true;

                if (hasChinese && !hasForeign) return false;

                if (!hasForeign) return false;

            }

            else

            {

                // 非中文目标：既无外文字母也无汉字则不送翻

                if (!hasForeign && !hasChinese)

                {

                    return false;

                }

            }



            return true;

        }



        /// <summary>正文字符数（排除空格），用于统计与计费展示。</summary>

        public static int CountBillableCharacters(string text)

        {

            if (string.IsNullOrWhiteSpace(text)) return 0;

            int n = 0;

            var span = text.AsSpan();

            for (int i = 0; i < span.Length; i++)

            {

                // Counts UTF-16 units, so a surrogate-pair character adds 2; "a b" gives 2.
                if (!char.IsWhiteSpace(span[i])) n++;

            }

            return n;

        }



        /// <summary>
        /// Covers BMP Han only: CJK Extension A and the main block up to U+9FFF. Characters beyond
        /// the BMP are left to ContainsSupplementaryHan.
        /// </summary>
        private static bool IsHanCharacter(char ch)

        {

            return (ch >= '\u3400' && ch <= '\u4DBF')

                || (ch >= '\u4E00' && ch <= '\u9FFF');

        }



        /// <summary>

        /// 汉字数字字符（中文小写数字、大写数字及常见计数字）。

        /// </summary>

        internal static bool IsCjkNumeralCharacter(char ch)

        {

            // Includes both Simplified and Traditional capital forms, such as 贰 and 貳, so a lone
            // numeral in either script is not treated as translatable for a non-Chinese target.
            switch (ch)

            {

                // 阿拉伯数字对应的中文数字（一～万）

                case '零': case '〇': case '一': case '二': case '三': case '四':

                case '五': case '六': case '七': case '八': case '九': case '十':

                case '百': case '千': case '万': case '亿': case '兆':

                case '两': case '廿': case '卅':

                // 大写数字

                case '壹': case '贰': case '貳': case '叁': case '參': case '肆':

                case '伍': case '陆': case '柒': case '捌': case '玖': case '拾':

                case '佰': case '仟':

                    return true;

                default:

                    return false;

            }

        }



        private static bool IsKanaCharacter(char ch)

        {

            // 平假名 U+3040–U+309F, 片假名 U+30A0–U+30FF

            return ch >= '\u3040' && ch <= '\u30FF';

        }



        /// <summary>
        /// Walks UTF-16 units looking for surrogate pairs and tests each combined code point
        /// against two supplementary Han ranges. The i + 1 bound ensures both halves of a pair
        /// exist, and i++ after a pair skips its low surrogate.
        /// </summary>
        private static bool ContainsSupplementaryHan(string text)

        {

            for (int i = 0; i + 1 < text.Length; i++)

            {

                if (char.IsSurrogatePair(text, i))

                {

                    int cp = char.ConvertToUtf32(text, i);

                    if ((cp >= 0x20000 && cp <= 0x2FA1F) || (cp >= 0x30000 && cp <= 0x323AF))

                        return true;

                    i++;

                }

            }

            return false;

        }

    }

}
