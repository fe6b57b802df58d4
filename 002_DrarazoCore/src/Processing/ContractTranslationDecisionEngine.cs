/*
 * Decides whether one translation unit should be translated and records that outcome as a
 * DecisionResult with evidence. Evaluate does not change the unit: it keeps any Translate,
 * KeepOriginal or ContextRequired value already on the unit, and otherwise asks
 * TextFilter.IsTranslatable about the source text. Apply calls Evaluate, writes the resulting
 * value back to unit.ShouldTranslate and appends the same result to the unit's DecisionTrace,
 * creating or completing that trace first. The shorter overloads pass "auto" as the source
 * language, and a null or empty target language becomes "zh-CN".
 */
using System;
using System.Collections.Generic;
using Drarazo.Core.Models.Contracts;

namespace Drarazo.Core.Processing
{
    /// <summary>
    /// 契约级本地翻译决策引擎：复用 <see cref="TextFilter"/> 的跳过规则，
    /// 将原始译文单元转换为可审计的 <see cref="DecisionResult"/>。
    /// 本类不依赖 <c>AcadCommands</c> 引用项目，也不执行 COM/AutoCAD 操作。
    /// 具有分组特性的单元（如 <see cref="TranslationUnitType.TableCell"/> 与
    /// <see cref="TranslationUnitType.GroupedText"/>）沿用 <see cref="TextFilter"/>
    /// 对原始文本的约束，不会被上游分组语义再次影响。
    /// </summary>
    public static class ContractTranslationDecisionEngine
    {
        /// <summary>保留上游已经写入的正式翻译决策。</summary>
        public const string ReasonExistingDecision = "existing_decision";

        /// <summary>本地过滤器认定需要翻译。</summary>
        public const string ReasonLocalFilterTranslate = "local_filter_translate";

        /// <summary>本地过滤器认定保持原文。</summary>
        public const string ReasonLocalFilterKeepOriginal = "local_filter_keep_original";

        /// <summary>
        /// 根据本地过滤规则评估单个翻译单元，返回可审计的决策结果。
        /// 已存在正式决策（非 <see cref="ShouldTranslateDecision.LocalFilterCandidate"/>）
        /// 被完整保留，不被覆盖；本地过滤判定会补充原文长度与过滤结果等审计字段。
        /// </summary>
        /// <param name="unit">待评估的翻译单元。</param>
        /// <param name="targetLanguage">目标语言，传入 <see cref="TextFilter"/> 进行书写系统启发式判定。</param>
        /// <returns>带完整 <c>Evidence</c> 的决策结果；不修改入参。</returns>
        public static DecisionResult Evaluate(TranslationUnit unit, string targetLanguage = "zh-CN")
        {
            // Forwards with source language "auto"; the "zh-CN" default covers only an omitted
            // argument, while an explicit null or empty target is replaced inside the
            // three-argument overload.
            return Evaluate(unit, targetLanguage, "auto");
        }

        /// <summary>
        /// 根据本地过滤规则评估单个翻译单元，返回可审计的决策结果。
        /// 已存在正式决策（非 <see cref="ShouldTranslateDecision.LocalFilterCandidate"/>）
        /// 被完整保留，不被覆盖；本地过滤判定会补充原文长度与过滤结果等审计字段。
        /// </summary>
        public static DecisionResult Evaluate(TranslationUnit unit, string targetLanguage, string sourceLanguage)
        {
            if (unit == null)
                throw new ArgumentNullException(nameof(unit), "TranslationUnit 不能为 null。");

            // Both null and empty fall back to "zh-CN", so the evidence always records a non-empty
            // target language.
            string resolvedTargetLanguage = string.IsNullOrEmpty(targetLanguage) ? "zh-CN" : targetLanguage;
            string unitId = unit.UnitId ?? string.Empty;
            // A fresh Guid in "N" form (32 hex digits, no hyphens) gives every call a distinct id,
            // e.g. unit "U7" yields "DEC_U7_" plus 32 hex digits and a unit without id yields
            // "DEC_TU_" plus 32 hex digits.
            string decisionId = $"DEC_{(string.IsNullOrEmpty(unitId) ? "TU" : unitId)}_{Guid.NewGuid():N}";
            DateTime createdAtUtc = DateTime.UtcNow;
            // Both return paths share this dictionary, so target_language appears in every result
            // while the other keys depend on the branch taken.
            var evidence = new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["target_language"] = resolvedTargetLanguage
            };

            // V1.6.5-I7: 保留“已经正式决策”的行为：上游若已写入 Translate/KeepOriginal，
            // 评估函数不覆盖，直接沿用并补充审计信息。
            if (unit.ShouldTranslate == ShouldTranslateDecision.Translate
                || unit.ShouldTranslate == ShouldTranslateDecision.KeepOriginal
                || unit.ShouldTranslate == ShouldTranslateDecision.ContextRequired)
            {
                // Already-decided units skip the filter: the result echoes the enum name as Value
                // and stores it under the existing_decision key, with no source_length or
                // filter_result.
                string existingValue = unit.ShouldTranslate.ToString();
                evidence[ReasonExistingDecision] = existingValue;
                return new DecisionResult
                {
                    SchemaVersion = 1,
                    DecisionId = decisionId,
                    UnitId = unitId,
                    Type = DecisionType.ShouldTranslate,
                    Source = DecisionSource.LocalRule,
                    Value = existingValue,
                    Confidence = 1.0,
                    Reason = ReasonExistingDecision,
                    CreatedAtUtc = createdAtUtc,
                    Evidence = evidence
                };
            }

            // 仅对未决项（LocalFilterCandidate 或未初始化）执行本地过滤器判定。
            bool isTranslatable = TextFilter.IsTranslatable(unit.SourceText, resolvedTargetLanguage, sourceLanguage);

            // Reached for LocalFilterCandidate and any other value not listed above; the filter
            // returns a bool, so Value is always either the Translate or the KeepOriginal enum
            // name.
            string ruleValue;
            string ruleReason;
            if (isTranslatable)
            {
                ruleValue = ShouldTranslateDecision.Translate.ToString();
                ruleReason = ReasonLocalFilterTranslate;
            }
            else
            {
                ruleValue = ShouldTranslateDecision.KeepOriginal.ToString();
                ruleReason = ReasonLocalFilterKeepOriginal;
            }

            // Null source text counts as length 0, so such a unit gets source_length "0" next to
            // filter_result.
            evidence["source_length"] = (unit.SourceText ?? string.Empty).Length.ToString();
            evidence["filter_result"] = ruleValue;
            return new DecisionResult
            {
                SchemaVersion = 1,
                DecisionId = decisionId,
                UnitId = unitId,
                Type = DecisionType.ShouldTranslate,
                Source = DecisionSource.LocalRule,
                Value = ruleValue,
                Confidence = 1.0,
                Reason = ruleReason,
                CreatedAtUtc = createdAtUtc,
                Evidence = evidence
            };
        }

        /// <summary>
        /// 执行本地决策，将结果写回单元，并附加到单元自身的 <see cref="DecisionTrace"/> 中。
        /// 返回值便于调用方在契约级流水线中汇总审计链。
        /// </summary>
        /// <param name="unit">要写入决策结果的翻译单元。</param>
        /// <param name="targetLanguage">目标语言，传入启发式判定。</param>
        /// <returns>写入单元的决策结果。</returns>
        public static DecisionResult Apply(TranslationUnit unit, string targetLanguage = "zh-CN")
        {
            return Apply(unit, targetLanguage, "auto");
        }

        /// <summary>
        /// 执行本地决策，将结果写回单元，并附加到单元自身的 <see cref="DecisionTrace"/> 中。
        /// 返回值便于调用方在契约级流水线中汇总审计链。
        /// </summary>
        public static DecisionResult Apply(TranslationUnit unit, string targetLanguage, string sourceLanguage)
        {
            if (unit == null)
                throw new ArgumentNullException(nameof(unit), "TranslationUnit 不能为 null。");

            // For a unit that already holds a final decision, Evaluate returns that same value, so
            // repeated Apply calls leave ShouldTranslate unchanged but still append one more
            // DecisionResult each time.
            DecisionResult decision = Evaluate(unit, targetLanguage, sourceLanguage);

            // 写回 ShouldTranslate，使下游 WritebackPlanBuilder 与翻译隔离门能读到结论。
            if (Enum.TryParse<ShouldTranslateDecision>(decision.Value, out var parsedDecision))
            {
                // Value comes from ToString on a ShouldTranslateDecision in Evaluate, so it parses
                // back to that same member and is written here.
                unit.ShouldTranslate = parsedDecision;
            }
            else if (decision.Value == ShouldTranslateDecision.Translate.ToString())
            {
                unit.ShouldTranslate = ShouldTranslateDecision.Translate;
            }
            else if (decision.Value == ShouldTranslateDecision.KeepOriginal.ToString())
            {
                unit.ShouldTranslate = ShouldTranslateDecision.KeepOriginal;
            }
            else if (decision.Value == ShouldTranslateDecision.ContextRequired.ToString())
            {
                unit.ShouldTranslate = ShouldTranslateDecision.ContextRequired;
            }

            // 将本次决策审计链接挂到单元内部决策轨迹，保持纯 Core 单元内的可回溯性。
            if (unit.DecisionTrace == null)
            {
                // A missing trace is created with this unit's id and an empty list, so the Add
                // below has a list to append to.
                unit.DecisionTrace = new DecisionTrace
                {
                    SchemaVersion = 1,
                    UnitId = unit.UnitId ?? string.Empty,
                    Decisions = new List<DecisionResult>()
                };
            }
            else if (string.IsNullOrEmpty(unit.DecisionTrace.UnitId))
            {
                // An existing trace without UnitId adopts this unit's id; a trace that already has
                // a UnitId keeps it unchanged, even if it differs from the unit's.
                unit.DecisionTrace.UnitId = unit.UnitId ?? string.Empty;
                if (unit.DecisionTrace.Decisions == null)
                {
                    unit.DecisionTrace.Decisions = new List<DecisionResult>();
                }
            }
            else if (unit.DecisionTrace.Decisions == null)
            {
                unit.DecisionTrace.Decisions = new List<DecisionResult>();
            }

            // The append comes after the write-back, so the trace grows by exactly one entry per
            // Apply call.
            unit.DecisionTrace.Decisions.Add(decision);
            return decision;
        }
    }
}
