/*
 * Holds the tunable settings used to judge whether two text fragments should be merged, and the
 * record of one such judgement. ContractMergeOptions starts with fixed defaults that callers can
 * overwrite property by property before passing it on. ContractMergeDecisionResult pairs a
 * ShouldMergeDecision with a confidence value and a diagnostic reason code.
 */
using System.Collections.Generic;
using Drarazo.Core.Models.Contracts;

namespace Drarazo.Core.Processing
{
    /// <summary>
    /// 碎片合并判定选项。
    /// </summary>
    public sealed class ContractMergeOptions
    {
        /// <summary>最多允许单元间相对 X 轴的夹角差，单位度。</summary>
        public double AngleToleranceDeg { get; set; }

        /// <summary>允许的文字高度相对误差。</summary>
        public double HeightToleranceRatio { get; set; }

        /// <summary>相邻文本行之间纵向距离允许的最小倍率。</summary>
        public double LineSpacingMinRatio { get; set; }

        /// <summary>相邻文本行之间纵向距离允许的最大倍率。</summary>
        public double LineSpacingMaxRatio { get; set; }

        /// <summary>判定对齐时允许的误差倍率。</summary>
        public double AlignmentToleranceRatio { get; set; }

        /// <summary>是否强制要求两个单元在同一个图层。</summary>
        public bool RequireSameLayer { get; set; }

        /// <summary>是否强制要求两个单元使用同样的文字样式。</summary>
        public bool RequireSameTextStyle { get; set; }

        /// <summary>若显式开启，则禁止跨 TABLE 行的相邻单元尝试合并。</summary>
        public bool ForbidTableRowMerge { get; set; }

        /// <summary>
        /// 判定两个 TABLE 行同级兄弟单元：y 差不超过 min(高度) × 此倍率。
        /// </summary>
        public double RowSiblingYRatio { get; set; }

        /// <summary>
        /// 同级兄弟单元的 x 间隙阈值倍率。
        /// </summary>
        public double RowSiblingMinXGapRatio { get; set; }

        /// <summary>
        /// TABLE 行内必须保持独立的单元 ID 集合。
        /// </summary>
        public HashSet<string> TableRowExcludedUnitIds { get; set; }

        /// <summary>
        /// 列首标签单元 ID 集合（如 [1]、(1)、I、II）。
        /// </summary>
        public HashSet<string> ListLabelUnitIds { get; set; }

        /// <summary>
        /// 编号列表正文起始行单元 ID 集合。
        /// </summary>
        public HashSet<string> ListItemStartUnitIds { get; set; }

        /// <summary>
        /// 水平划线集合。
        /// </summary>
        public List<RulingLine> RulingLines { get; set; }

        /// <summary>单个连通簇的最大成员数（粗簇回退）。</summary>
        public int MaxGroupMembers { get; set; }

        /// <summary>单个连通簇的最大字符数（粗簇回退）。</summary>
        public int MaxGroupChars { get; set; }

        /// <summary>
        /// 以默认值初始化合并选项。
        /// </summary>
        public ContractMergeOptions()
        {
            // Angles within 2 degrees of each other pass, and heights may differ by up to 15
            // percent, so heights 2.0 and 2.3 fall at the limit.
            AngleToleranceDeg = 2.0;
            HeightToleranceRatio = 0.15;
            LineSpacingMinRatio = 0.1;
            // Line spacing is accepted between 0.1 and 2.2 times the reference multiple.
            LineSpacingMaxRatio = 2.2;
            AlignmentToleranceRatio = 1.2;
            RequireSameLayer = true;
            RequireSameTextStyle = true;
            ForbidTableRowMerge = true;
            // With heights 2.5 and 3.0, row siblings may differ in y by at most min(2.5, 3.0) ×
            // 0.5 = 1.25.
            RowSiblingYRatio = 0.5;
            RowSiblingMinXGapRatio = 3.0;
            // The four collection options start as null rather than empty, so any code that reads
            // them has to allow for null.
            TableRowExcludedUnitIds = null;
            ListLabelUnitIds = null;
            ListItemStartUnitIds = null;
            RulingLines = null;
            // These caps limit the size of one connected cluster, to 40 members and 1500
            // characters, in the coarse cluster fallback.
            MaxGroupMembers = 40;
            MaxGroupChars = 1500;
        }
    }

    /// <summary>
    /// 单条合并判定结果。
    /// </summary>
    public sealed class ContractMergeDecisionResult
    {
        /// <summary>完整的判定枚举值。</summary>
        public ShouldMergeDecision Decision { get; set; }

        /// <summary>决策置信度。</summary>
        public double Confidence { get; set; }

        /// <summary>面向诊断的原因编码。</summary>
        public string Reason { get; set; }

        public ContractMergeDecisionResult(ShouldMergeDecision decision, double confidence, string reason)
        {
            Decision = decision;
            Confidence = confidence;
            // A null reason is stored as an empty string, so this constructor never leaves Reason
            // null.
            Reason = reason ?? string.Empty;
        }
    }
}
