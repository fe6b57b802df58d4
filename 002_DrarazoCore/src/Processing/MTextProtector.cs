/*
 * Hides MText formatting control sequences behind numbered placeholder tokens before translation
 * and puts them back afterwards. Protect replaces each control match with a token built from a
 * per-text prefix and records token to original in a ProtectedTextResult. Restore takes the
 * translated string and that map, checks that every token came back exactly once and that no
 * unknown token appeared, and only then substitutes the originals. DimensionAnnotation swaps only
 * the words of a single bracketed note inside dimension text while requiring its numbers to stay
 * identical. ProtectNumbers emits tokens of the same shape over numbers.
 */
using System;


using System.Collections.Generic;

using System.Globalization;

using System.Linq;

using System.Security.Cryptography;

using System.Text;

using System.Text.RegularExpressions;



namespace Drarazo.Core.Processing

{
    /// <summary>
    /// Carries the output of Protect or ProtectNumbers into Restore: the tokenised text, the
    /// token-to-original map, and, when set, the prefix and suffix every key was built from.
    /// </summary>
    public class ProtectedTextResult

    {

        public string CleanText { get; set; }

        public Dictionary<string, string> TokenMap { get; set; }

        public string TokenPrefix { get; set; }

        public string TokenSuffix { get; set; }



        public ProtectedTextResult()

        {

            CleanText = string.Empty;

            TokenMap = new Dictionary<string, string>();

            TokenPrefix = string.Empty;

            TokenSuffix = string.Empty;

        }

    }



    public static class FormatProtector

    {

        // ASCII-safe token wrapper.

        private const string TokenSuffixConst = "__]]";



        /// <summary>
        /// The prefix is deterministic: it is the first 8 bytes of the SHA-256 of the UTF-8 text,
        /// written as 16 lowercase hex digits, so the same input always yields the same tokens. If
        /// the text already contains that prefix (ignoring case), the hash is retried on the text
        /// plus a NUL and an attempt counter until the prefix is absent.
        /// </summary>
        public static ProtectedTextResult Protect(string rawMText)

        {

            ProtectedTextResult result = new ProtectedTextResult();

            result.TokenSuffix = TokenSuffixConst;



            // Null or empty input returns an empty map and an empty TokenPrefix; only TokenSuffix
            // is set.
            if (string.IsNullOrEmpty(rawMText))

            {

                result.CleanText = rawMText ?? string.Empty;

                return result;

            }



            string prefix;

            using (var sha256 = SHA256.Create())

            {

                int attempt = 0;

                do

                {

                    string seed = attempt == 0

                        ? rawMText

                        : rawMText + "\0" + attempt.ToString(CultureInfo.InvariantCulture);

                    byte[] hash = sha256.ComputeHash(Encoding.UTF8.GetBytes(seed));

                    var sb = new StringBuilder(16);

                    for (int i = 0; i < 8; i++)

                    {

                        sb.Append(hash[i].ToString("x2", CultureInfo.InvariantCulture));

                    }

                    prefix = "[[__SS_" + sb.ToString() + "_";

                    attempt++;

                }

                while (rawMText.IndexOf(prefix, StringComparison.OrdinalIgnoreCase) >= 0);

            }

            result.TokenPrefix = prefix;



            // Numbering starts at 1 and rises in match order. A text with three control codes gets
            // keys ending in _1__]], _2__]] and _3__]], so keys are unique and the indexer never
            // overwrites one.
            int tokenIndex = 1;

            string cleanText = MTextControlRegex.Replace(rawMText, match =>

            {

                string token = prefix + tokenIndex++ + TokenSuffixConst;

                result.TokenMap[token] = match.Value;

                return token;

            });



            result.CleanText = cleanText;



            return result;

        }



        /// <summary>
        /// Each match becomes one token. It covers backslash codes whose argument ends in ';', the
        /// \U+ form with exactly four hex digits, single-character backslash codes, escaped
        /// backslashes and braces, and each bare '{' or '}' on its own. Matching starts at the
        /// backslash, so "\{" is consumed whole as one match rather than leaving the brace to be
        /// tokenised separately.
        /// </summary>
        private static readonly Regex MTextControlRegex = new Regex(

            @"(\\[fF][^;]+;|\\H[^;]+;|\\C\d+;|\\c\d+;|\\S[^;]+;|\\A[012];|\\W[^;]+;|\\Q[^;]+;|\\T[^;]+;|\\p[a-zA-Z][^;]*;|\\U\+[0-9A-Fa-f]{4}|\\[LlOoKk]|\\P|\\~|\\\\|\\\{|\\\}|\{|\})",

            RegexOptions.Compiled);



        /// <summary>

        /// Remove MTEXT / token-protection control sequences so LanguageDetector sees linguistic text only.

        /// </summary>

        public static string ExtractPlainTextForLanguageDetection(string rawMText)

        {

            if (string.IsNullOrEmpty(rawMText)) return rawMText ?? string.Empty;



            // Control codes are deleted here rather than tokenised; "\fArial;Hello\P" reduces to
            // "Hello".
            string s = MTextControlRegex.Replace(rawMText, string.Empty);

            s = Regex.Replace(s, @"\[\[__SS_[A-Za-z0-9]+_\d+__\]\]", string.Empty);

            s = Regex.Replace(s, @"\[\[P\d+\]\]", string.Empty);

            s = Regex.Replace(s, @"\{\{TAG_\d+\}\}", string.Empty);

            return s;

        }



        /// <summary>
        /// Throws InvalidOperationException rather than returning partly restored text whenever
        /// tokens are lost, duplicated or unknown, so callers must treat an exception as a failed
        /// write-back.
        /// </summary>
        public static string Restore(string textWithTokens, Dictionary<string, string> tokenMap, string prefix = null)

        {

            // An empty translation with a non-empty map means every placeholder vanished, which is
            // reported as an error rather than returned as an empty result.
            if (tokenMap != null && tokenMap.Count > 0 && string.IsNullOrEmpty(textWithTokens))

            {

                throw new System.InvalidOperationException(

                    "译文为空但 tokenMap 非空：所有格式占位符均已丢失，无法还原格式控制码。");

            }

            if (string.IsNullOrEmpty(textWithTokens)) return string.Empty;

            if (tokenMap == null || tokenMap.Count == 0)

            {

                return textWithTokens;

            }



            string tokenSuffix = TokenSuffixConst;



            // With no prefix supplied, it is recovered from the first recognisable key. For
            // "[[__SS_ab_7__]]" (15 chars), the leftward search for '_' starts at index 10, the
            // last digit, and finds index 9, so the prefix is "[[__SS_ab_". A key in the TAG shape
            // switches prefix and suffix to the brace form.
            if (string.IsNullOrEmpty(prefix))

            {

                foreach (string key in tokenMap.Keys)

                {

                    if (key.StartsWith("[[__SS_") && key.EndsWith(TokenSuffixConst))

                    {

                        int idx = key.LastIndexOf('_', key.Length - 5);

                        if (idx > 0)

                        {

                            prefix = key.Substring(0, idx + 1);

                            tokenSuffix = TokenSuffixConst;

                            break;

                        }

                    }

                    else if (key.StartsWith("{{TAG_") && key.EndsWith("}}"))

                    {

                        prefix = "{{TAG_";

                        tokenSuffix = "}}";

                        break;

                    }

                }

            }



            // The fallback pattern recognises tokens of either shape with any prefix and is always
            // used for validation. trulyActiveRegex, when a prefix is known, limits the final
            // replacement to tokens with that exact prefix and suffix.
            Regex tokenRegexFallback = new Regex(@"(\[\[__SS_[a-zA-Z0-9]+_\d+__\]\]|\{\{TAG_\d+\}\})");

            Regex trulyActiveRegex;



            if (!string.IsNullOrEmpty(prefix))

            {

                trulyActiveRegex = new Regex(Regex.Escape(prefix) + @"\d+" + Regex.Escape(tokenSuffix));

            }

            else

            {

                trulyActiveRegex = tokenRegexFallback;

            }



            var extractedTokens = new Dictionary<string, int>(StringComparer.Ordinal);

            // Every token-shaped match in the translation must already be a key. With the map
            // ProtectedTextResult creates, which compares ordinally, a token from another text or
            // one whose hex digits changed case is not found and throws here.
            MatchCollection matches = tokenRegexFallback.Matches(textWithTokens);

            foreach (Match m in matches)

            {

                string token = m.Value;

                if (!tokenMap.ContainsKey(token))

                {

                    throw new System.InvalidOperationException(

                        $"检测到未知或捏造的格式占位符: '{token}'（该 token 不在当前 tokenMap 中，可能来自不同随机前缀或手动伪造）");

                }

                if (extractedTokens.ContainsKey(token))

                {

                    extractedTokens[token]++;

                }

                else

                {

                    extractedTokens[token] = 1;

                }

            }



            // Every key must then appear exactly once. Zero means a control code was dropped and
            // more than one means it was duplicated; either case throws with the token named.
            foreach (var mapKvp in tokenMap)

            {

                string token = mapKvp.Key;

                int count = 0;

                extractedTokens.TryGetValue(token, out count);



                if (count == 0)

                {

                    throw new System.InvalidOperationException(

                        $"翻译写回缺少必需的格式占位符: '{token}' (原控制码: '{mapKvp.Value}')");

                }

                else if (count > 1)

                {

                    throw new System.InvalidOperationException(

                        $"检测到重复的格式占位符: '{token}' 出现 {count} 次");

                }

            }



            // Reached only after validation, so each token is replaced once by its original. The
            // TryGetValue fallback leaves any match missing from the map unchanged.
            return trulyActiveRegex.Replace(textWithTokens, match =>

            {

                return tokenMap.TryGetValue(match.Value, out string original) ? original : match.Value;

            });

        }

    }



    /// <summary>
    /// Represents dimension text with exactly one parenthesised note. It is split into Prefix
    /// (everything up to the opening bracket and any leading spaces), the trimmed note Text, and
    /// Suffix (trailing spaces, the closing bracket and the rest).
    /// </summary>
    public sealed class DimensionAnnotation

    {

        // 标注格式：前缀 + (说明文字) + 后缀；译后只替换括号内的说明文字，数字必须保持一致。

        private static readonly Regex Code = new Regex(@"\G\\(?:[fFHhCcSsAaWwQqTtp][^;]*;|U\+[0-9A-Fa-f]{4}|[XPLlOoKk~{}\\])");

        /// <summary>
        /// Matches a number for comparison: an optional sign or ±, digits, an optional decimal part
        /// with '.' or ',', and an optional unit. The lookahead keeps the "m" of a word like "min"
        /// from being read as a unit.
        /// </summary>
        private static readonly Regex Number = new Regex(@"[+\-±]?\d+(?:[.,]\d+)?(?:\s*(?:(?:mm|cm|in|ft|m)(?![A-Za-z])|毫米|厘米|米|%|°))?", RegexOptions.IgnoreCase);

        /// <summary>
        /// Matches a note made only of numbers, signs, diameter marks, slashes and at most one
        /// unit, such as "mm" or "Ø10 mm". TryParse rejects these because they contain no words.
        /// </summary>
        private static readonly Regex OnlyMeasure = new Regex(@"^[\s\d.,+\-±Ø∅⌀/]*?(?:mm|cm|m|in|ft|毫米|厘米|米|%|°)?\s*$", RegexOptions.IgnoreCase);



        public const string MetadataKey = "dimension_original_override";

        public string Prefix { get; private set; }

        public string Text { get; private set; }

        public string Suffix { get; private set; }



        /// <summary>
        /// Scans once, skipping whole control codes and tracking brace depth and the single bracket
        /// pair. It returns false on a second opening bracket, a closing bracket of the other
        /// width, a control code or brace inside the note, or unbalanced braces. Example: "Ø20 (
        /// thru hole )" gives open 4 and close 16, so Prefix is "Ø20 ( ", Text is "thru hole" and
        /// Suffix is " )".
        /// </summary>
        public static bool TryParse(string raw, out DimensionAnnotation result)

        {

            result = null;

            if (string.IsNullOrWhiteSpace(raw) || raw.Length > 4096 || raw.Contains("%<") || raw.Any(char.IsControl)) return false;

            int open = -1, close = -1, depth = 0; char end = '\0';

            for (int i = 0; i < raw.Length; i++)

            {

                char c = raw[i];

                // Code is anchored with \G at i, so it must match a complete control code starting
                // exactly at this backslash; a stray backslash fails the parse.
                if (c == '\\') { if (open >= 0 && close < 0) return false; var mc = Code.Match(raw, i); if (!mc.Success) return false; i += mc.Length - 1; continue; }

                if (c == '{' || c == '}') { if (open >= 0 && close < 0) return false; depth += c == '{' ? 1 : -1; if (depth < 0) return false; }

                if (c == '(' || c == '（') { if (open >= 0) return false; open = i; end = c == '(' ? ')' : '）'; continue; }

                if (c == ')' || c == '）') { if (open < 0 || close >= 0 || c != end) return false; close = i; }

            }

            // close must be at least two past open, so an empty "()" is rejected.
            if (open < 0 || close <= open + 1 || depth != 0) return false;

            string inner = raw.Substring(open + 1, close - open - 1), trim = inner.Trim();

            // The note must contain a letter and must not be a bare measurement. "(12)" fails the
            // letter test; "(mm)" and "(Ø10)" have letters but match OnlyMeasure.
            if (!IsPlain(trim) || !trim.Any(char.IsLetter) || OnlyMeasure.IsMatch(trim)) return false;

            // left counts the leading whitespace inside the bracket. That whitespace stays in
            // Prefix, so Text starts at the first visible character.
            int left = inner.Length - inner.TrimStart().Length;

            result = new DimensionAnnotation { Prefix = raw.Substring(0, open + 1 + left), Text = trim, Suffix = raw.Substring(open + 1 + left + trim.Length) };

            return true;

        }



        private static bool IsPlain(string text) => !string.IsNullOrWhiteSpace(text) && !text.Any(char.IsControl) && !text.Contains("\u2028") && !text.Contains("\u2029") && text.IndexOfAny(new[] { '\\', '{', '}', '<', '>', '[', ']', '(', ')', '（', '）', '\r', '\n' }) < 0 && !text.Contains("%%");



        /// <summary>
        /// original must parse and its note must equal source exactly. The translated note must be
        /// plain and yield the same Number matches, in the same order and compared ordinally.
        /// Example: "2 holes" and "2 个孔" both yield ["2"] and are accepted, while "两个孔" yields none
        /// and is rejected.
        /// </summary>
        public static bool TryCompose(string original, string source, string translated, out string output)

        {

            output = null;

            if (!TryParse(original, out var a) || a.Text != source || !IsPlain(translated)) return false;

            bool n(string s) => Number.Matches(s).Cast<Match>().Select(m => m.Value).SequenceEqual(Number.Matches(translated).Cast<Match>().Select(m => m.Value), StringComparer.Ordinal);

            if (!n(source)) return false;

            output = a.Prefix + translated + a.Suffix;

            // The rebuilt text is held to the same 4096-character limit TryParse applies to its
            // input.
            if (output.Length > 4096) { output = null; return false; }

            return true;

        }



        /// <summary>
        /// Tokenises every Number match in the same [[__SS_…_n__]] shape Protect uses. The prefix
        /// is the first 8 lowercase hex digits of a new Guid, redrawn while the text contains it.
        /// TokenPrefix and TokenSuffix are left empty, so Restore recovers the prefix from the keys
        /// when none is passed.
        /// </summary>
        public static ProtectedTextResult ProtectNumbers(string text)

        {

            var result = new ProtectedTextResult();

            string prefix = "[[__SS_" + Guid.NewGuid().ToString("N").Substring(0, 8) + "_";

            while (text.Contains(prefix)) prefix = "[[__SS_" + Guid.NewGuid().ToString("N").Substring(0, 8) + "_";

            int index = 0;

            result.CleanText = Number.Replace(text, match => { string token = prefix + (++index) + "__]]"; result.TokenMap.Add(token, match.Value); return token; });

            return result;

        }

    }

}
