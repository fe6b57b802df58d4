/*
 * Carries translation units to wire payloads and back. ApplyFormatProtection swaps protected parts
 * of each unit's source for tokens. PrepareApiPayloads turns each unit marked Translate into a
 * payload holding that protected text and a hashed billing identity from BuildBillingUnitId.
 * ApplyTranslations matches server replies by item_id, puts the saved tokens back and decides per
 * unit whether the result may be written. All state between these calls lives on the units
 * (ProtectedText, ProtectedTokens, ShouldTranslate, TranslatedText, DecisionTrace), so protection
 * has to run before payloads are built and replies restored.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Drarazo.Core.Models.Contracts;
using Drarazo.Core.Network;

namespace Drarazo.Core.Processing
{
    /// <summary>
    /// ContractTranslationItemMapper - 业务实体 (TranslationUnit) 到传输契约 (ApiItemPayload) 的 DTO 转换及格式反轨胶水
    /// </summary>
    public static class ContractTranslationItemMapper
    {
        /// <summary>
        /// Rebuilds the protected form from scratch: ProtectedText is reset to the source and old
        /// tokens are dropped, so a second call gives the same result instead of stacking tokens. A
        /// null unit is ignored, and empty source text leaves only that reset.
        /// </summary>
        public static void ApplyFormatProtection(TranslationUnit unit)
        {
            if (unit == null) return;
            unit.ProtectedText = unit.SourceText;
            if (unit.ProtectedTokens != null)
            {
                unit.ProtectedTokens.Clear();
            }
            if (string.IsNullOrEmpty(unit.SourceText)) return;

            // 标注说明文本：按数值完整保护。翻译服务只看到无歧义占位符，
            // 写回前再把原始内容放回原位。
            if (unit.UnitType == TranslationUnitType.DimensionText)
            {
                // Dimension text goes only through DimensionAnnotation and returns early, so it
                // never reaches the format-code branch below even when it holds backslashes or
                // braces; its tokens are tagged Placeholder.
                var result = DimensionAnnotation.ProtectNumbers(unit.SourceText);
                unit.ProtectedText = result.CleanText;
                if (unit.ProtectedTokens == null) unit.ProtectedTokens = new List<ProtectedToken>();
                foreach (var kvp in result.TokenMap)
                {
                    unit.ProtectedTokens.Add(new ProtectedToken { Token = kvp.Key, OriginalText = kvp.Value, Type = ProtectedTokenType.Placeholder });
                }
                return;
            }
            // 若包含 AutoCAD 格式转义符或分组符，立即隔离为安全代码
            if (unit.SourceText.Contains("\\") || unit.SourceText.Contains("{"))
            {
                var result = Processing.FormatProtector.Protect(unit.SourceText);
                // A missing or empty token map means nothing was isolated, so the source text is
                // kept and no tokens are stored.
                if (result.TokenMap != null && result.TokenMap.Count > 0)
                {
                    unit.ProtectedText = result.CleanText;
                    if (unit.ProtectedTokens == null) unit.ProtectedTokens = new List<ProtectedToken>();
                    unit.ProtectedTokens.Clear();
                    foreach (var kvp in result.TokenMap)
                    {
                        unit.ProtectedTokens.Add(new ProtectedToken { Token = kvp.Key, OriginalText = kvp.Value, Type = ProtectedTokenType.MTextControlCode });
                    }
                }
                else
                {
                    unit.ProtectedText = unit.SourceText;
                    return; // No protection needed
                }
            }
            else
            {
                unit.ProtectedText = unit.SourceText;
            }
        }

        /// <summary>
        /// 将上下文翻译单元列表中的待翻译项转换为传输契约 API Payload 列表
        /// </summary>
        public static List<ApiItemPayload> PrepareApiPayloads(IEnumerable<TranslationUnit> units)
        {
            // Any unit marked Translate that lacks a UnitId or a non-blank layout key throws, so
            // the call returns either a payload for every such unit or nothing at all. Nulls and
            // units not marked Translate are skipped without these checks.
            if (units == null) throw new ArgumentNullException(nameof(units));
            var apiItems = new List<ApiItemPayload>();
            foreach (var unit in units)
            {
                if (unit == null || unit.ShouldTranslate != ShouldTranslateDecision.Translate) continue;
                if (string.IsNullOrEmpty(unit.UnitId)) throw new InvalidOperationException("[ContractTranslationItemMapper] 待翻译单元缺少有效的 UnitId");

                // Protected text is sent when present so the service sees tokens rather than
                // format codes; a unit that was never protected falls back to its raw source.
                var text = !string.IsNullOrEmpty(unit.ProtectedText) ? unit.ProtectedText : unit.SourceText;
                var layoutKey = unit.Locator?.LayoutKey ?? string.Empty;
                if (string.IsNullOrWhiteSpace(layoutKey))
                {
                    throw new InvalidOperationException(
                        string.Format(CultureInfo.InvariantCulture, "[ContractTranslationItemMapper] 待翻译单元缺少布局计费归属: UnitId={0}", unit.UnitId));
                }
                apiItems.Add(new ApiItemPayload
                {
                    item_id = unit.UnitId,
                    text = text ?? string.Empty,
                    // 布局（模型空间或具体 Paper 布局）是计费归属的分组键。
                    layout_key = layoutKey,
                    // 共享计费身份不使用来源布局；块定义文字拥有含图纸/块定义/Handle 的独立身份。
                    billing_unit_id = BuildBillingUnitId(unit)
                });
            }
            return apiItems;
        }

        /// <summary>
        /// Equal parts always hash to the same id, which is what lets the quote estimator count a
        /// shared unit once. Block-definition text is keyed by drawing, block definition handle and
        /// entity handle. Other text is keyed by drawing, space type, the layout in Paper space,
        /// and either the sorted merged unit ids or the unit's own id. The result is "bu1_" plus 64
        /// lowercase hex digits.
        /// </summary>
        private static string BuildBillingUnitId(TranslationUnit unit)
        {
            var locator = unit?.Locator;
            var parts = new List<string>();
            // Nested block text must have a drawing id, block definition handle and handle, and
            // must sit in BlockDefinition space; any gap throws instead of producing an id without
            // these parts.
            if (unit?.UnitType == TranslationUnitType.BlockNested)
            {
                if (locator == null || string.IsNullOrWhiteSpace(locator.DrawingId)
                    || string.IsNullOrWhiteSpace(locator.BlockDefinitionHandle)
                    || string.IsNullOrWhiteSpace(locator.Handle)
                    || locator.SpaceType != SpaceType.BlockDefinition)
                {
                    throw new InvalidOperationException(
                        "[ContractTranslationItemMapper] 图块定义文字缺少稳定物理身份，已拒绝报价: UnitId="
                        + (unit.UnitId ?? string.Empty));
                }
                // 每个物理图块定义文字只有一个身份，不按目标布局区分。
                parts.Add("block-definition");
                parts.Add(locator.DrawingId);
                parts.Add(locator.BlockDefinitionHandle);
                parts.Add(locator.Handle);
            }
            else
            {
                // Missing locator data becomes empty strings and the Unknown space name, so a unit
                // without a locator still gets an id, built mostly from its unit ids.
                parts.Add("translation-unit");
                parts.Add(locator?.DrawingId ?? string.Empty);
                parts.Add(locator?.SpaceType.ToString() ?? SpaceType.Unknown.ToString());
                if (locator?.SpaceType == SpaceType.PaperSpace)
                {
                    // Paper 空间文字按所属布局区分身份。
                    parts.Add(locator.LayoutKey ?? string.Empty);
                }
                string joinedIds = null;
                // Merged ids come from "merged_unit_ids" when that value is present and not blank,
                // otherwise from "joined_unit_ids". With no Metadata at all neither key is read,
                // and the unit's own id is used.
                if (unit?.Metadata != null
                    && (!unit.Metadata.TryGetValue("merged_unit_ids", out joinedIds)
                        || string.IsNullOrWhiteSpace(joinedIds)))
                {
                    unit.Metadata.TryGetValue("joined_unit_ids", out joinedIds);
                }
                if (!string.IsNullOrWhiteSpace(joinedIds))
                {
                    var mergedIds = new List<string>();
                    // Ids are split on commas, trimmed and blank ones dropped, then sorted
                    // ordinally, so the order of merging does not change the hash: "b, a,,c" and
                    // "c,a,b" both give a, b, c.
                    foreach (string rawId in joinedIds.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
                    {
                        string id = rawId.Trim();
                        if (id.Length > 0)
                        {
                            mergedIds.Add(id);
                        }
                    }
                    mergedIds.Sort(StringComparer.Ordinal);
                    parts.AddRange(mergedIds);
                }
                else
                {
                    parts.Add(unit?.UnitId ?? string.Empty);
                }
            }

            // 长度前缀避免 "A","B" 与 "AB" 这类字符串拼接碰撞，同时锁定共享格式版本。
            var composed = new StringBuilder();
            // Example: the parts translation-unit, D1, PaperSpace, Layout1, U7 compose to
            // "16:translation-unit;2:D1;10:PaperSpace;7:Layout1;2:U7;".
            foreach (string part in parts)
            {
                string value = part ?? string.Empty;
                composed.Append(value.Length.ToString(CultureInfo.InvariantCulture))
                        .Append(':').Append(value).Append(';');
            }
            using (var sha = SHA256.Create())
            {
                // The hash covers the UTF-8 bytes of the composed text; each of its 32 bytes
                // becomes two lowercase hex digits.
                byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(composed.ToString()));
                var hex = new StringBuilder(hash.Length * 2);
                foreach (byte value in hash)
                {
                    hex.Append(value.ToString("x2", CultureInfo.InvariantCulture));
                }
                return "bu1_" + hex.ToString();
            }
        }

        /// <summary>
        /// 将服务端返回的传输契约 TranslatedItemData 列表写回业务模块 TranslationUnit
        /// </summary>
        public static void ApplyTranslations(IEnumerable<TranslationUnit> units, IEnumerable<TranslatedItemData> serverTranslations)
        {
            // Writes server replies back in two passes over one list of units. The first pass only
            // checks, so a missing reply for any unit marked Translate throws before any unit is
            // changed. The second pass restores tokens and sets TranslatedText, or demotes the
            // unit to KeepOriginal and records why.
            if (units == null) throw new ArgumentNullException(nameof(units));
            var translationsMap = new Dictionary<string, string>(StringComparer.Ordinal);
            if (serverTranslations != null)
            {
                foreach (var tr in serverTranslations)
                {
                    // Null entries, empty item_ids and duplicates throw rather than letting one
                    // reply silently win. A null translated_text is stored as an empty string and
                    // later handled as an empty translation.
                    if (tr == null || string.IsNullOrEmpty(tr.item_id))
                        throw new InvalidOperationException("[ContractTranslationItemMapper] 服务端返回包含无效或空 item_id 的译文条目");
                    if (translationsMap.ContainsKey(tr.item_id))
                        throw new InvalidOperationException("[ContractTranslationItemMapper] 服务端返回重复的 item_id: " + tr.item_id);

                    translationsMap[tr.item_id] = tr.translated_text ?? string.Empty;
                }
            }

            // Copying the units once lets both passes walk the same items even when the input
            // sequence can only be read once.
            var list = new List<TranslationUnit>(units);
            foreach (var unit in list)
            {
                if (unit != null && unit.ShouldTranslate == ShouldTranslateDecision.Translate)
                {
                    if (string.IsNullOrEmpty(unit.UnitId) || !translationsMap.ContainsKey(unit.UnitId))
                        throw new InvalidOperationException("[ContractTranslationItemMapper] 缺失条目译文: UnitId=" + unit.UnitId);
                }
            }

            foreach (var unit in list)
            {
                if (unit != null)
                {
                    if (unit.ShouldTranslate == ShouldTranslateDecision.Translate)
                    {
                        if (!translationsMap.TryGetValue(unit.UnitId, out var transPath))
                            throw new InvalidOperationException("[ContractTranslationItemMapper] 缺失条目译文: UnitId=" + unit.UnitId + ", SourceText=" + unit.SourceText);

                        string restoredText;
                        try
                        {
                            // The tokens become a map keyed by token text, where a repeated token
                            // keeps the later original. Units without tokens take the reply as it
                            // is.
                            if (unit.ProtectedTokens != null && unit.ProtectedTokens.Count > 0)
                            {
                                var tokenMap = new Dictionary<string, string>(StringComparer.Ordinal);
                                foreach (var pt in unit.ProtectedTokens)
                                    tokenMap[pt.Token] = pt.OriginalText;
                                restoredText = FormatProtector.Restore(transPath, tokenMap, null);
                            }
                            else
                            {
                                restoredText = transPath;
                            }
                        }
                        catch (Exception ex)
                        {
                            // 格式还原失败时绝不向图纸写入残缺文本。
                            unit.ShouldTranslate = ShouldTranslateDecision.KeepOriginal;
                            unit.TranslatedText = string.Empty;
                            AppendDecision(unit, "restore_failed_kept_original",
                                "格式还原失败，已保留原文并跳过写回: " + ex.Message);
                            continue;
                        }

                        // For dimension text the composed result is only a check and is thrown
                        // away; TranslatedText still gets restoredText. A missing
                        // "dimension_original_override" value or a failed compose keeps the
                        // original.
                        if (unit.UnitType == TranslationUnitType.DimensionText)
                        {
                            string original;
                            if (unit.Metadata == null
                                || !unit.Metadata.TryGetValue("dimension_original_override", out original)
                                || !DimensionAnnotation.TryCompose(
                                    original, unit.SourceText, restoredText, out _))
                            {
                                unit.ShouldTranslate = ShouldTranslateDecision.KeepOriginal;
                                unit.TranslatedText = string.Empty;
                                AppendDecision(unit, "dimension_annotation_unsafe_kept_original",
                                    "标注说明的数字、单位或格式无法可靠保留，已跳过写回。");
                                continue;
                            }
                        }

                        // 译文为空或与原文相同的算未翻译。
                        if (string.IsNullOrWhiteSpace(restoredText))
                        {
                            unit.ShouldTranslate = ShouldTranslateDecision.KeepOriginal;
                            unit.TranslatedText = string.Empty;
                            AppendDecision(unit, "empty_translation_kept_original",
                                "译文为空或纯空白，已保留原文并跳过写回");
                        }
                        else if (TranslationDeliveryQuality.IsUnchanged(unit.SourceText, restoredText))
                        {
                            unit.ShouldTranslate = ShouldTranslateDecision.KeepOriginal;
                            unit.TranslatedText = string.Empty;
                            AppendDecision(unit, "unchanged_translation_kept_original",
                                "译文与原文相同，已保留原文并跳过写回；该条不计费");
                        }
                        else
                        {
                            unit.TranslatedText = restoredText;
                        }
                    }
                    else
                    {
                        // Units not marked Translate always end with an empty TranslatedText.
                        unit.TranslatedText = string.Empty;
                    }
                }
            }
        }

        /// <summary>
        /// Records a LocalRule decision whose Value is the unit's current ShouldTranslate, so
        /// callers set KeepOriginal before calling. The trace and its list are created on first
        /// use. Each decision id is DEC_, then the unit id (or TU when it is empty), then a new
        /// GUID, so repeated reasons for one unit stay distinct.
        /// </summary>
        private static void AppendDecision(TranslationUnit unit, string reason, string detail)
        {
            if (unit == null) return;
            try
            {
                if (unit.DecisionTrace == null)
                    unit.DecisionTrace = new DecisionTrace { SchemaVersion = 1, UnitId = unit.UnitId ?? string.Empty, Decisions = new List<DecisionResult>() };
                if (unit.DecisionTrace.Decisions == null)
                    unit.DecisionTrace.Decisions = new List<DecisionResult>();
                unit.DecisionTrace.Decisions.Add(new DecisionResult
                {
                    SchemaVersion = 1,
                    DecisionId = "DEC_" + (string.IsNullOrEmpty(unit.UnitId) ? "TU" : unit.UnitId)
                        + "_" + Guid.NewGuid().ToString("N"),
                    UnitId = unit.UnitId ?? string.Empty,
                    Type = DecisionType.ShouldTranslate,
                    Source = DecisionSource.LocalRule,
                    Value = unit.ShouldTranslate.ToString(),
                    Confidence = 1.0,
                    Reason = reason ?? string.Empty,
                    CreatedAtUtc = DateTime.UtcNow,
                    Evidence = new Dictionary<string, string>(StringComparer.Ordinal)
                    {
                        { "detail", detail ?? string.Empty }
                    }
                });
            }
            catch
            {
                // 追踪信息不能影响主流程；业务字段已经完成更新。
            }
        }
    }
}
