/*
 * Computes a quote from outgoing payloads. Estimate keeps one text per billing_unit_id, strips
 * format markers, counts each distinct stripped text once through
 * TextFilter.CountBillableCharacters, and passes the total to SplitTiers. SplitTiers walks the
 * Tiers table and rounds each band up with CeilDiv. The band breakdown, the flat
 * 100-characters-per-point figure and the tiered total come back together in QuoteEstimateResult.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Drarazo.Core.Network;

namespace Drarazo.Core.Processing
{
    /// <summary>
    /// UpTo is a cumulative character position, not a band width: the second tier's 20000 covers
    /// characters 3,000 to 20,000.
    /// </summary>
    public sealed class PriceTier
    {
        /// <summary>本档翻译字符上限（含）；null 表示无上限</summary>
        public int? UpTo { get; private set; }
        /// <summary>每多少翻译字符扣 1 积分</summary>
        public int CharsPerPoint { get; private set; }
        public PriceTier(int? upTo, int charsPerPoint)
        {
            UpTo = upTo;
            CharsPerPoint = charsPerPoint;
        }
    }

    /// <summary>
    /// From is where the band starts in the running count; Chars is how many of the quoted
    /// characters fall between From and UpTo.
    /// </summary>
    public sealed class TierQuoteEstimate
    {
        public int From { get; set; }
        public int? UpTo { get; set; }
        public int CharsPerPoint { get; set; }
        public int Chars { get; set; }
        public int Points { get; set; }
    }

    public sealed class QuoteEstimateResult
    {
        public int ItemCount { get; set; }
        /// <summary>按计费单元去重后的条目数。</summary>
        public int UniqueBillingUnitCount { get; set; }
        /// <summary>文本去重后的条目数</summary>
        public int UniqueTextCount { get; set; }
        /// <summary>去重、剔除格式控制符后的计费字符数（积分拆分的唯一口径）</summary>
        public int BillableChars { get; set; }
        /// <summary>无阶梯基准（每 100 字 1 积分）</summary>
        public int StandardPoints { get; set; }
        /// <summary>阶梯报价合计</summary>
        public int QuotedPoints { get; set; }
        public List<TierQuoteEstimate> Tiers { get; set; }
    }

    /// <summary>
    /// 翻译报价与计价的共享计算。
    /// 
    /// 报价（估价）和计费必须使用完全相同的文本准备和分层公式：
    /// - 剔除格式占位标记后再统计；
    /// - 按共享计费单元而不是原样字符串去重，拒绝同一单元源文不一致；
    /// - 再按文本去重，字符数作用于去重后的文本；
    /// - 分层：前 3,000 字 100 字/积分、3,000–20,000 字 1,000 字/积分、超过
    ///   20,000 字 5,000 字/积分，各档独立向上取整。
    /// 
    /// 本类是纯计算（无网络／无 UI 依赖）；价格表见 <see cref="Tiers"/>。
    /// </summary>
    public static class TranslationQuoteEstimator
    {
        public const string PricingVersion = "tiered-v1";
        public const int StandardCharsPerPoint = 100;
        public const string TierDescription =
            "前 3,000 字每 100 字 1 积分，3,000–20,000 字每 1,000 字 1 积分，20,000 字以上每 5,000 字 1 积分";

        /// <summary>
        /// 统一的分层价格表：前 3,000 字 100 字/积分，3,000–20,000 字
        /// 1,000 字/积分，20,000 字以上 5,000 字/积分。
        /// </summary>
        public static readonly IList<PriceTier> Tiers =
            new List<PriceTier>
            {
                new PriceTier(3000, 100),
                new PriceTier(20000, 1000),
                new PriceTier(null, 5000),
            }.AsReadOnly();

        // 本地估价与计费共用同一套模式：格式占位标记计 0 计费字符。
        private static readonly Regex FormatMarkerRegex = new Regex(
            "\\[\\[__SS_[A-Za-z0-9]+_\\d+__\\]\\]", RegexOptions.Compiled);

        /// <summary>
        /// Removes each marker shaped like [[__SS_ letters or digits _ digits __]], for example
        /// "[[__SS_A1_3__]]"; null or empty input gives "".
        /// </summary>
        public static string StripFormatMarkers(string text)
        {
            return string.IsNullOrEmpty(text) ? "" : FormatMarkerRegex.Replace(text, "");
        }

        /// <summary>把计费字符数拆成阶梯覆盖情况（用于展示每档明细）。</summary>
        public static List<TierQuoteEstimate> SplitTiers(int chars)
        {
            if (chars < 0) throw new ArgumentOutOfRangeException("chars");
            var result = new List<TierQuoteEstimate>();
            int from = 0;
            foreach (var tier in Tiers)
            {
                // Example for 25,000 characters: band one takes 3,000 (30 points), band two 17,000
                // (17 points), band three the last 5,000 (1 point), for 48 in all against 250
                // standard points.
                int upTo = tier.UpTo ?? int.MaxValue;
                int tierChars = Math.Max(0, Math.Min(chars, upTo) - from);
                result.Add(new TierQuoteEstimate
                {
                    From = from,
                    UpTo = tier.UpTo,
                    CharsPerPoint = tier.CharsPerPoint,
                    Chars = tierChars,
                    Points = CeilDiv(tierChars, tier.CharsPerPoint)
                });
                // The loop stops at the first band that reaches chars, so 2,950 gives one entry of
                // 30 points and 0 gives one entry of 0 points; later bands appear only when
                // reached.
                if (chars <= upTo) break;
                from = upTo;
            }
            return result;
        }

        /// <summary>计费字符数对应的阶梯合计积分。</summary>
        public static int PointsForChars(int chars)
        {
            // Gives the same total as Estimate's QuotedPoints for the same character count.
            int total = 0;
            foreach (var t in SplitTiers(chars)) total += t.Points;
            return total;
        }

        /// <summary>
        /// 估算待翻译条目列表的报价。
        /// 同一共享计费单元保留一份后再按文本统计字符。
        /// </summary>
        public static QuoteEstimateResult Estimate(IEnumerable<ApiItemPayload> payloads)
        {
            // Null items are skipped and not counted. Every other item needs both ids; a repeated
            // billing_unit_id with different text throws, and with equal text it adds to ItemCount
            // but is priced once.
            if (payloads == null) throw new ArgumentNullException("payloads");
            // 首先按共享计费单元去重：同一计费单元只估算一次。
            var billingUnits = new Dictionary<string, string>(StringComparer.Ordinal);
            int itemCount = 0;
            foreach (var item in payloads)
            {
                if (item == null) continue;
                itemCount++;
                string billingUnitId = item.billing_unit_id;
                if (string.IsNullOrEmpty(billingUnitId))
                {
                    throw new InvalidOperationException("估价缺少共享计费单元标识(billing_unit_id)");
                }
                if (string.IsNullOrEmpty(item.layout_key))
                {
                    throw new InvalidOperationException("估价缺少布局计费归属(layout_key)");
                }
                string text = item.text ?? string.Empty;
                string existing;
                if (billingUnits.TryGetValue(billingUnitId, out existing))
                {
                    // 共享单元的原文必须一致；不一致宁可拒绝也不漏算。
                    if (!string.Equals(existing, text, StringComparison.Ordinal))
                    {
                        throw new InvalidOperationException("同一计费单元的原文不一致: " + billingUnitId);
                    }
                }
                else
                {
                    billingUnits[billingUnitId] = text;
                }
            }

            // Second dedupe on stripped text: units whose text differs only by markers, such as
            // "墙[[__SS_A1_3__]]" and "墙", are counted once.
            var unique = new HashSet<string>(StringComparer.Ordinal);
            int chars = 0;
            foreach (var text in billingUnits.Values)
            {
                string stripped = StripFormatMarkers(text);
                if (unique.Add(stripped))
                {
                    chars += TextFilter.CountBillableCharacters(stripped);
                }
            }

            var tiers = SplitTiers(chars);
            int quoted = 0;
            foreach (var t in tiers) quoted += t.Points;

            return new QuoteEstimateResult
            {
                ItemCount = itemCount,
                UniqueBillingUnitCount = billingUnits.Count,
                UniqueTextCount = unique.Count,
                BillableChars = chars,
                StandardPoints = CeilDiv(chars, StandardCharsPerPoint),
                QuotedPoints = quoted,
                Tiers = tiers
            };
        }

        // 小额非零量仍至少 1 积分，符合“向上取整”的直觉，避免免费误解。
        private static int CeilDiv(int value, int divisor)
        {
            // Zero and negative values cost nothing, and the sum is done in long so a value near
            // int.MaxValue cannot overflow. Example: 101 characters at 100 per point gives (101 +
            // 99) / 100 = 2.
            if (value <= 0) return 0;
            long raw = (long)value + divisor - 1;
            long points = raw / divisor;
            return (int)points;
        }
    }
}
