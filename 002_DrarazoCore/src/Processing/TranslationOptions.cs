/*
 * Holds the user's translation and writeback settings with their defaults, and builds the
 * per-entity writeback plan. WritebackPlanBuilder walks the original items in order and keeps
 * those whose id has an entry in the translation dictionary. When a non-empty token map exists for
 * that id, it passes the translation through FormatProtector.Restore, so the plan item carries
 * text with format codes put back, together with the entity's handle, original text and table
 * position.
 */
using System;
using System.Collections.Generic;
using Drarazo.Core.Models;

namespace Drarazo.Core.Processing
{
    /// <summary>
    /// 翻译选项：语言、写回方式、双语排版、专业领域及划转确认等设置。
    /// </summary>
    public class TranslationOptions
    {
        /// <summary>源语言代码 (例如 "en" 或 "auto")</summary>
        public string SourceLang { get; set; }
        /// <summary>目标语言代码 (例如 "zh-CN" 或 "en")</summary>
        public string TargetLang { get; set; }
        /// <summary>写回模式：原位替换 (ReplaceInPlace) 或 双语追加 (BilingualAppend)</summary>
        public WritebackMode WriteMode { get; set; }
        /// <summary>双语追加的位置：原文上 (Above) 或 原文下 (Below)</summary>
        public BilingualPosition Position { get; set; }
        /// <summary>双语追加时的下偏移比例 (默认 1.0，即 1 倍 TextHeight)</summary>
        public double DownOffsetRatio { get; set; }
        /// <summary>文本高度与线距的双语缩放比例 (默认 1.0)</summary>
        public double HeightScale { get; set; }
        /// <summary>双语追加时的文本颜色索引 (0=ByLayer, 7=白/黑, 1=红, 3=绿, 5=蓝, 2=黄)</summary>
        public int ColorIndex { get; set; }
        /// <summary>专业领域代码: general(通用)/mechanical(机械)/architecture(建筑)/electrical(电气)/chemical(化工)/piping(管道)/aeec(民航)。默认 "general"。</summary>
        public string Domain { get; set; }
        /// <summary>是否启用本地术语表。</summary>
        public bool EnableLocalGlossary { get; set; }
        /// <summary>是否启用小批量无弹窗自动确认划转 (默认 False)</summary>
        public bool AutoConfirmSmallJobs { get; set; }
        /// <summary>无弹窗划转的最大计费点数阈值 (默认 10)</summary>
        public int AutoConfirmMaxPoints { get; set; }
        /// <summary>永不再提示 (False 则每次划转前弹窗二次确认)</summary>
        public bool NeverPromptConfirm { get; set; }
        /// <summary>是否将相邻文本行合并为单行文本实体 (默认 False)。</summary>
        public bool MergeAdjacentLines { get; set; }
        /// <summary>用户是否已经明确接受当前服务条款。</summary>
        public bool TermsAccepted { get; set; }
        /// <summary>已接受的服务条款版本。</summary>
        public string TermsVersion { get; set; }

        /// <summary>
        /// Defaults: automatic source language, zh-CN target, in-place replacement, below-position
        /// bilingual text, 1.0 ratios, colour index 0, general domain and local glossary on. Small
        /// jobs are not auto-confirmed (threshold 10), confirmation prompts stay on, line merging
        /// is off, and the terms are not yet accepted.
        /// </summary>
        public TranslationOptions()
        {
            SourceLang = "auto";
            TargetLang = "zh-CN";
            WriteMode = WritebackMode.ReplaceInPlace;
            Position = BilingualPosition.Below;
            DownOffsetRatio = 1.0;
            HeightScale = 1.0;
            ColorIndex = 0;
            Domain = "general";
            EnableLocalGlossary = true;
            AutoConfirmSmallJobs = false;
            AutoConfirmMaxPoints = 10;
            NeverPromptConfirm = false;
            MergeAdjacentLines = false;
            TermsAccepted = false;
            TermsVersion = string.Empty;
        }
    }

    /// <summary>
    /// 写回计划单项：描述单个 CAD 实体在写回时的数据，
    /// 供插件侧安全写回，包含实体句柄、原始文本和译文。
    /// </summary>
    public class WritebackPlanItem
    {
        /// <summary>条目ID (提取阶段唯一标识)</summary>
        public string ItemId { get; set; }
        /// <summary>CAD 实体类型</summary>
        public CadEntityType EntityType { get; set; }
        /// <summary>实体句柄 (AutoCAD 专属句柄字符串)</summary>
        public string Handle { get; set; }
        /// <summary>记录提取阶段的原始文本，用于安全写回阶段精准匹配对比</summary>
        public string OriginalRawText { get; set; }
        /// <summary>翻译后的文本 (恢复原始实体格式码和占位符后)</summary>
        public string TranslatedRawText { get; set; }
        /// <summary>表格实体中译文写回目标的行号</summary>
        public int TableRow { get; set; }
        /// <summary>表格实体中译文写回目标的列号</summary>
        public int TableCol { get; set; }

        /// <summary>
        /// A null translation is stored as an empty string. Row and column are copied even for
        /// entities that are not tables.
        /// </summary>
        public WritebackPlanItem(TextItem originalItem, string restoredTranslation)
        {
            if (originalItem == null) { throw new ArgumentNullException("originalItem"); }
            ItemId = originalItem.ItemId;
            EntityType = originalItem.EntityType;
            Handle = originalItem.EntityHandle;
            OriginalRawText = originalItem.SourceText;
            TranslatedRawText = restoredTranslation ?? string.Empty;
            TableRow = originalItem.TableRow;
            TableCol = originalItem.TableCol;
        }
    }

    /// <summary>
    /// 写回计划构建器：将校验后的翻译结果与原始提取信息合并，
    /// 生成可供插件侧安全写回的条目集合。
    /// </summary>
    public static class WritebackPlanBuilder
    {
        /// <summary>
        /// 由原始文本项和已校验的译文字典合并生成最终写回计划 (恢复实体格式码后输出)
        /// </summary>
        public static List<WritebackPlanItem> BuildPlan(
            IEnumerable<TextItem> originalItems,
            IDictionary<string, string> validatedTranslations,
            IDictionary<string, Dictionary<string, string>> tokenMaps = null)
        {
            // Only the two required arguments are null-checked; a null tokenMaps simply means no
            // restoring is done.
            if (originalItems == null) { throw new ArgumentNullException("originalItems"); }
            if (validatedTranslations == null) { throw new ArgumentNullException("validatedTranslations"); }

            var plan = new List<WritebackPlanItem>();
            // Null items, items with an empty id and items without a translation are left out
            // silently rather than throwing. The plan follows the order of originalItems, and
            // lookups use the dictionary's own key comparer.
            foreach (var original in originalItems)
            {
                if (original != null && !string.IsNullOrEmpty(original.ItemId) &&
                    validatedTranslations.ContainsKey(original.ItemId))
                {
                    // A null value in the dictionary passes through and becomes an empty
                    // TranslatedRawText in the plan item.
                    string rawTranslation = validatedTranslations[original.ItemId];
                    string restored = rawTranslation; // 默认纯文本保留

                    // 如果存在对应的保护映射表，立刻执行格式码还原，杜绝格式码和占位符漏传
                    if (tokenMaps != null && tokenMaps.ContainsKey(original.ItemId))
                    {
                        // A null or empty map for the id leaves the translation exactly as
                        // validated.
                        var tokenMap = tokenMaps[original.ItemId];
                        if (tokenMap != null && tokenMap.Count > 0)
                        {
                            // Restore receives the translation and the item's token map, with its
                            // third argument passed as null.
                            restored = FormatProtector.Restore(rawTranslation, tokenMap, null);
                        }
                    }

                    plan.Add(new WritebackPlanItem(original, restored));
                }
            }
            return plan;
        }
    }
}
