/*
 * Turns an ordered sequence of translation units into a WritebackPlan: one WritebackOperation, one
 * BackupRecord and two DecisionResult entries for each unit that survives filtering, plus a
 * BackupManifest over those records. Each unit's writeback mode and backup strategy start from a
 * fixed per-type table and are then overridden by the manual-review rules and the bilingual-append
 * switch, in that order. RequiresManualReview has a unit-level overload that inspects metadata and
 * a type-level overload it falls back to, and ExcludeManualReviewUnits applies the same test to
 * strip units from a list. A conflict in block-definition or dimension text throws, so no plan is
 * returned.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Drarazo.Core.Models.Contracts;

namespace Drarazo.Core.Processing;

/// <summary>
/// 将 V1.5 领域边界的 <see cref="TranslationUnit"/> 集合映射为 <see cref="WritebackPlan"/>。
/// 本类只做模型映射，不依赖 AcadCommands / reactor，也不访问 COM 管线。
/// </summary>
public static class ContractWritebackPlanBuilder
{
    /// <summary>
    /// 按顺序将译文单元映射为写回计划，生成稳定可复现的 <c>OperationId</c>。
    /// </summary>
    /// <param name="units">已翻译的 TranslationUnit 集合。</param>
    /// <param name="drawingId">图纸级唯一标识。</param>
    /// <param name="planId">写回计划标识；为空则自动生成。</param>
    /// <returns>包含写回操作与备份清单的写回计划。</returns>
    public static WritebackPlan BuildPlan(IEnumerable<TranslationUnit> units, string drawingId, string planId = null)
    {
        // Defaults: a generated plan id when none is given, no bilingual append, null position and
        // offset ratio 1.0.
        return BuildPlan(units, drawingId, planId, false, null, 1.0);
    }

    /// <summary>
    /// 按顺序将译文单元映射为写回计划，支持双语相邻效果输出。
    /// </summary>
    public static WritebackPlan BuildPlan(IEnumerable<TranslationUnit> units, string drawingId, string planId, bool bilingualAppend, string bilingualPosition, double offsetRatio)
    {
        if (units == null) throw new ArgumentNullException(nameof(units), "TranslationUnit 集合不能为 null。");
        string safeDrawingId = drawingId ?? string.Empty;
        // A null or empty planId becomes a new 32-hex-digit Guid, which also forms the manifest id
        // "BM_" plus that value.
        string safePlanId = string.IsNullOrEmpty(planId) ? Guid.NewGuid().ToString("N") : planId;
        var operations = new List<WritebackOperation>();
        var backupRecords = new List<BackupRecord>();
        var decisions = new List<DecisionResult>();
        // Records the first unit seen for each shared block-definition entity; keys compare
        // case-insensitively, on top of the upper-casing done in EncodeTargetPart.
        var mappedBlockDefinitionTargets = new Dictionary<string, TranslationUnit>(StringComparer.OrdinalIgnoreCase);

        // seq advances only when an operation is produced, so skipped and duplicate units leave no
        // gaps: three kept units get WB_000001, WB_000002 and WB_000003 however many were filtered
        // between them.
        int seq = 1;
        foreach (var u in units)
        {
            // Only KeepOriginal is excluded here; units marked Translate, ContextRequired or
            // LocalFilterCandidate all go on to the translation check below.
            if (u == null || u.ShouldTranslate == ShouldTranslateDecision.KeepOriginal) continue;
            if (string.IsNullOrWhiteSpace(u.TranslatedText) || TranslationDeliveryQuality.IsUnchanged(u.SourceText, u.TranslatedText)) continue;

            if (u.UnitType == TranslationUnitType.BlockNested)
            {
                // Several units can point at the same entity inside one block definition; an
                // identical later copy is dropped without using a sequence number, while a
                // differing source or translation aborts the whole plan.
                string blockKey = GetBlockDefinitionTargetKey(u, safeDrawingId);
                if (mappedBlockDefinitionTargets.TryGetValue(blockKey, out var existing))
                {
                    if (string.Equals(existing.SourceText ?? string.Empty, u.SourceText ?? string.Empty, StringComparison.Ordinal)
                        && string.Equals(existing.TranslatedText ?? string.Empty, u.TranslatedText ?? string.Empty, StringComparison.Ordinal))
                    {
                        continue;
                    }

                    throw new InvalidOperationException(string.Format(
                        "共享图块实体收到冲突的原文或译文，已拒绝整份写回计划: Handle={0}",
                        u.Locator == null ? string.Empty : (u.Locator.Handle ?? string.Empty)));
                }

                mappedBlockDefinitionTargets.Add(blockKey, u);
            }

            string operationId = string.Format("WB_{0:D6}", seq++);

            // Mode and strategy are settled in three passes, each overriding the one before: the
            // type table, manual review, then bilingual append.
            DetermineModeAndStrategy(u.UnitType, out var mode, out var strategy);

            // Review forces SnapshotOnly; for example a TableCell whose metadata has a non-empty
            // table_cell_review_reason ends up Review instead of InPlace.
            if (RequiresManualReview(u, bilingualAppend))
            {
                mode = WritebackMode.Review;
                strategy = BackupStrategy.SnapshotOnly;
            }

            // V1.2.0：双语相邻效果模式下，单文本优先于修改原文，改为仅追加释放译文，
            // 并确保原图被无损备份。
            bool bilingualDowngrade = bilingualAppend &&
                (u.UnitType == TranslationUnitType.SingleText || u.UnitType == TranslationUnitType.GroupedText);
            // Only SingleText and GroupedText switch to BilingualAppend with PreserveOriginal;
            // other types keep the mode chosen earlier.
            if (bilingualDowngrade)
            {
                mode = WritebackMode.BilingualAppend;
                strategy = BackupStrategy.PreserveOriginal;
            }

            // 在双语相邻模式下，表格单元格和属性文本禁止就地覆盖，只允许以人工审核模式安全追加
            if (bilingualAppend)
            {
                // With bilingual append on, RequiresManualReview already returns true for both
                // types, so this sets the same Review and SnapshotOnly pair again.
                if (u.UnitType == TranslationUnitType.TableCell || u.UnitType == TranslationUnitType.Attribute)
                {
                    mode = WritebackMode.Review;
                    strategy = BackupStrategy.SnapshotOnly;
                }
            }

            string originalText = u.SourceText ?? string.Empty;
            string translatedText = u.TranslatedText ?? string.Empty;
            // Dimension text still InPlace has passed the unit-level review check, which needs
            // parseable dimension_original_override metadata whose text equals SourceText; the
            // operation then carries that override as original and the TryCompose output as
            // translation, and a failed composition throws.
            if (u.UnitType == TranslationUnitType.DimensionText
                && mode == WritebackMode.InPlace)
            {
                if (u.Metadata == null
                    || !u.Metadata.TryGetValue("dimension_original_override", out string dimensionOriginal)
                    || !DimensionAnnotation.TryCompose(dimensionOriginal, originalText, translatedText, out string dimensionTranslation))
                {
                    throw new InvalidOperationException("尺寸标注说明无法安全重组，拒绝写回。");
                }

                originalText = dimensionOriginal;
                translatedText = dimensionTranslation;
            }

            var op = new WritebackOperation
            {
                OperationId = operationId,
                UnitId = u.UnitId ?? string.Empty,
                Target = CloneLocator(u.Locator, safeDrawingId),
                Mode = mode,
                BackupStrategy = strategy,
                OriginalText = originalText,
                TranslatedText = translatedText,
                Transform = CloneTransform(u.Transform),
                StyleProperties = new Dictionary<string, string>()
            };

            if (u.UnitType == TranslationUnitType.DimensionText
                && mode == WritebackMode.InPlace)
            {
                // The plain source and translation are kept here, because OriginalText and
                // TranslatedText now hold the composed dimension strings.
                op.StyleProperties["DimensionAnnotationSource"] = u.SourceText;
                op.StyleProperties["DimensionAnnotationTranslation"] = u.TranslatedText;
            }

            if (!string.IsNullOrEmpty(u.LayerName))
                op.StyleProperties["LayerName"] = u.LayerName;
            if (!string.IsNullOrEmpty(u.TextStyleName))
                op.StyleProperties["TextStyleName"] = u.TextStyleName;
            // Zero or negative heights are not passed on; the invariant culture writes the decimal
            // point as "." whatever the machine's locale.
            if (u.TextHeight > 0)
                op.StyleProperties["TextHeight"] = u.TextHeight.ToString(CultureInfo.InvariantCulture);

            // 如果底座在扫描阶段记录了合并的重叠 Handle，透传到写回操作中
            if (u.Metadata != null && u.Metadata.TryGetValue("merged_handles", out string mergedHandlesValue)
                && !string.IsNullOrEmpty(mergedHandlesValue))
            {
                op.StyleProperties["merged_handles"] = mergedHandlesValue;
            }

            // V1.2.0（BUG-6）: 多行段落合并等组级单元携带包络盒时透传给 COM 层做垂直分层，
            // 避免后续行空间不足时段落驶出范围。
            if (u.UnitType == TranslationUnitType.GroupedText
                && u.BoundingBox != null
                && !double.IsNaN(u.BoundingBox.MinX) && !double.IsNaN(u.BoundingBox.MinY)
                && !double.IsNaN(u.BoundingBox.MaxX) && !double.IsNaN(u.BoundingBox.MaxY)
                && !double.IsInfinity(u.BoundingBox.MinX) && !double.IsInfinity(u.BoundingBox.MinY)
                && !double.IsInfinity(u.BoundingBox.MaxX) && !double.IsInfinity(u.BoundingBox.MaxY)
                && u.BoundingBox.MaxX > u.BoundingBox.MinX
                && u.BoundingBox.MaxY > u.BoundingBox.MinY)
            {
                // Written only when all four bounds are finite and width and height are positive,
                // e.g. MinX 0, MaxX 10, MinY 5, MaxY 5 fails on zero height; only min_x, max_y and
                // min_y are emitted.
                op.StyleProperties["bbox_min_x"] = u.BoundingBox.MinX.ToString(CultureInfo.InvariantCulture);
                op.StyleProperties["bbox_max_y"] = u.BoundingBox.MaxY.ToString(CultureInfo.InvariantCulture);
                op.StyleProperties["bbox_min_y"] = u.BoundingBox.MinY.ToString(CultureInfo.InvariantCulture);
            }

            // BUG-2修复I-1: 备份记录必须保留所有校验/回滚所需字段
            // 避免使用空字符串引发 null 检查失败导致所有写回被 Skip
            var backupRecord = new BackupRecord
            {
                OperationId = operationId,
                UnitId = u.UnitId ?? string.Empty,
                OriginalLocator = CloneLocator(u.Locator, safeDrawingId),
                BackupLocator = CloneLocator(u.Locator, safeDrawingId),
                Strategy = strategy,
                OriginalSnapshot = originalText,
                BackupLayerName = "DRARAZO_ORIG_BACKUP",
                CreatedAtUtc = DateTime.UtcNow
            };

            // The record just built holds two separate clones of the same locator, and its
            // OriginalSnapshot is originalText, which for in-place dimension text is the override
            // string rather than SourceText.
            operations.Add(op);
            backupRecords.Add(backupRecord);

            // DecisionId is operation id, colon and decision type, e.g. "WB_000001:WritebackMode"
            // and "WB_000001:BackupStrategy".
            decisions.Add(CreateDecision(operationId, u.UnitId, DecisionType.WritebackMode, mode.ToString(), $"Mapped from TranslationUnitType.{u.UnitType}"));
            decisions.Add(CreateDecision(operationId, u.UnitId, DecisionType.BackupStrategy, strategy.ToString(), "Mapped from writeback safety policy."));

            if (bilingualDowngrade)
            {
                // StyleProperties is the same dictionary the operation added above holds, so these
                // entries still reach the plan; position defaults to "Below" and the ratio uses
                // invariant formatting.
                op.StyleProperties["BilingualAppend"] = "1";
                op.StyleProperties["BilingualPosition"] = string.IsNullOrEmpty(bilingualPosition) ? "Below" : bilingualPosition;
                op.StyleProperties["BilingualOffsetRatio"] = offsetRatio.ToString(CultureInfo.InvariantCulture);
            }
        }

        // The manifest reuses the plan id and lists the backup records in the same order as the
        // operations.
        var manifest = new BackupManifest
        {
            SchemaVersion = 1,
            ManifestId = $"BM_{safePlanId}",
            DrawingId = safeDrawingId,
            Records = backupRecords
        };

        return new WritebackPlan
        {
            SchemaVersion = 1,
            PlanId = safePlanId,
            DrawingId = safeDrawingId,
            Operations = operations,
            BackupManifest = manifest,
            DecisionTrace = new DecisionTrace { Decisions = decisions },
            CreatedAtUtc = DateTime.UtcNow
        };
    }

    /// <summary>
    /// 判断译文单元是否会被动态冻结为需人工审核。
    /// </summary>
    public static bool RequiresManualReview(TranslationUnit unit, bool bilingualAppend)
    {
        // A null unit counts as needing review, which is how ExcludeManualReviewUnits also removes
        // null entries.
        if (unit == null) return true;

        // Dimension text is decided here and never reaches the type-level overload, which returns
        // true for it in every case; in-place writing needs bilingual append off and override
        // metadata whose parsed Text matches SourceText exactly.
        if (unit.UnitType == TranslationUnitType.DimensionText)
        {
            return bilingualAppend
                   || unit.Metadata == null
                   || !unit.Metadata.TryGetValue("dimension_original_override", out string original)
                   || !DimensionAnnotation.TryParse(original, out DimensionAnnotation parsed)
                   || parsed.Text != unit.SourceText;
        }

        // A non-empty table_cell_review_reason forces review even when bilingual append is off.
        if (unit.UnitType == TranslationUnitType.TableCell
            && unit.Metadata != null
            && unit.Metadata.TryGetValue("table_cell_review_reason", out string reason)
            && !string.IsNullOrEmpty(reason))
        {
            return true;
        }

        return RequiresManualReview(unit.UnitType, bilingualAppend);
    }

    /// <summary>
    /// 从译文正文中移除动态人工审核单元，使对应 DIMENSION 的原始渲染保持原封不动。
    /// </summary>
    public static int ExcludeManualReviewUnits(List<TranslationUnit> units, bool bilingualAppend)
    {
        if (units == null) throw new ArgumentNullException(nameof(units));

        int removed = 0;
        // Walking from the end means RemoveAt never shifts an index still to be visited; e.g. with
        // review units at indices 1 and 3 of five, removing 3 first leaves 1 where it was.
        for (int index = units.Count - 1; index >= 0; index--)
        {
            TranslationUnit unit = units[index];
            if (!RequiresManualReview(unit, bilingualAppend)) continue;

            if (unit != null)
            {
                // Removed units are also set to KeepOriginal with an empty translation, so a
                // caller still holding them will not write them; the returned count includes null
                // entries.
                unit.ShouldTranslate = ShouldTranslateDecision.KeepOriginal;
                unit.TranslatedText = string.Empty;
            }
            units.RemoveAt(index);
            removed++;
        }

        return removed;
    }

    /// <summary>
    /// 判断 V1.5 TranslationUnitType 是否会被映射为人工审核模式。
    /// </summary>
    /// <param name="unitType">待判断的译文单元类型。</param>
    public static bool RequiresManualReview(TranslationUnitType unitType)
    {
        return RequiresManualReview(unitType, false);
    }

    /// <summary>
    /// 判断 V1.5 TranslationUnitType 是否会被映射为人工审核模式，区分双语相邻效果开关。
    /// </summary>
    /// <param name="unitType">待判断的译文单元类型。</param>
    /// <param name="bilingualAppend">是否启用双语相邻效果模式。</param>
    public static bool RequiresManualReview(TranslationUnitType unitType, bool bilingualAppend)
    {
        // v1.5.0: 尺寸标注需要单独QA确认
        if (unitType == TranslationUnitType.DimensionText)
        {
            return true;
        }

        // v1.5.0: AttributeDefinition 译后没有独立写回执行器，只能人工审核
        if (unitType == TranslationUnitType.AttributeDefinition)
        {
            return true;
        }

        // v1.5.2: BilingualAppend 模式下禁止覆盖表格、引出标注和属性，无论底层映射模式是什么
        if (bilingualAppend)
        {
            if (unitType == TranslationUnitType.TableCell
                || unitType == TranslationUnitType.LeaderText
                || unitType == TranslationUnitType.Attribute)
            {
                return true;
            }
        }

        // Types not caught above need review only if the table maps them to Review, which is what
        // the default case does for unlisted types.
        DetermineModeAndStrategy(unitType, out var mode, out _);
        return mode == WritebackMode.Review;
    }

    /// <summary>
    /// Block-nested units must name drawing, block definition and entity in BlockDefinition space;
    /// the drawing falls back to the plan's id when the locator has none, and anything missing
    /// throws.
    /// </summary>
    private static string GetBlockDefinitionTargetKey(TranslationUnit unit, string fallbackDrawingId)
    {
        EntityLocator locator = unit == null ? null : unit.Locator;
        string drawingId = locator == null || string.IsNullOrWhiteSpace(locator.DrawingId)
            ? fallbackDrawingId ?? string.Empty
            : locator.DrawingId;
        if (locator == null
            || string.IsNullOrWhiteSpace(drawingId)
            || string.IsNullOrWhiteSpace(locator.BlockDefinitionHandle)
            || string.IsNullOrWhiteSpace(locator.Handle)
            || locator.SpaceType != SpaceType.BlockDefinition)
        {
            throw new InvalidOperationException(string.Format(
                "图块定义文字缺少稳定物理身份，已拒绝写回计划: UnitId={0}",
                unit == null ? string.Empty : unit.UnitId ?? string.Empty));
        }

        return EncodeTargetPart(drawingId) +
               EncodeTargetPart(locator.BlockDefinitionHandle) +
               EncodeTargetPart(locator.Handle);
    }

    private static string EncodeTargetPart(string value)
    {
        // Trimmed and upper-cased, then length-prefixed so parts cannot run together: "ab" and "c"
        // encode as "2:AB;1:C;" while "a" and "bc" give "1:A;2:BC;".
        string normalized = (value ?? string.Empty).Trim().ToUpperInvariant();
        return normalized.Length.ToString(CultureInfo.InvariantCulture) + ":" +
               normalized + ";";
    }

    private static void DetermineModeAndStrategy(TranslationUnitType unitType,
        out WritebackMode mode, out BackupStrategy strategy)
    {
        // Fixed per-type table used as the first pass; DimensionText and LeaderText share
        // SingleText's InPlace and CloneEntity, and anything unlisted falls to Review with
        // SnapshotOnly.
        switch (unitType)
        {
            case TranslationUnitType.Attribute:
                mode = WritebackMode.AttributeInstance;
                strategy = BackupStrategy.SnapshotOnly;
                break;

            case TranslationUnitType.TableCell:
                mode = WritebackMode.InPlace;
                strategy = BackupStrategy.CloneEntity;
                break;

            case TranslationUnitType.SingleText:
            case TranslationUnitType.DimensionText:
            case TranslationUnitType.LeaderText:
                mode = WritebackMode.InPlace;
                strategy = BackupStrategy.CloneEntity;
                break;

            case TranslationUnitType.GroupedText:
                mode = WritebackMode.MultiToOne;
                strategy = BackupStrategy.MoveToBackupLayer;
                break;

            case TranslationUnitType.BlockNested:
                mode = WritebackMode.BlockDefinition;
                strategy = BackupStrategy.CloneEntity;
                break;

            case TranslationUnitType.AttributeDefinition:
                mode = WritebackMode.Review;
                strategy = BackupStrategy.SnapshotOnly;
                break;

            default:
                mode = WritebackMode.Review;
                strategy = BackupStrategy.SnapshotOnly;
                break;
        }
    }

    /// <summary>
    /// Builds a new locator and a new BlockPath list so operations and backup records hold their
    /// own copies; null strings become empty, SchemaVersion 0 becomes 1, and a missing DrawingId
    /// takes the fallback.
    /// </summary>
    private static EntityLocator CloneLocator(EntityLocator source, string fallbackDrawingId)
    {
        if (source == null)
        {
            return new EntityLocator
            {
                DrawingId = fallbackDrawingId ?? string.Empty
            };
        }
        string sourceDrawingId = string.IsNullOrEmpty(source.DrawingId)
            ? fallbackDrawingId ?? string.Empty
            : source.DrawingId;

        return new EntityLocator
        {
            SchemaVersion = source.SchemaVersion == 0 ? 1 : source.SchemaVersion,
            DrawingId = sourceDrawingId,
            LayoutKey = source.LayoutKey ?? string.Empty,
            Handle = source.Handle ?? string.Empty,
            OwnerHandle = source.OwnerHandle ?? string.Empty,
            BlockDefinitionHandle = source.BlockDefinitionHandle ?? string.Empty,
            BlockReferenceHandle = source.BlockReferenceHandle ?? string.Empty,
            AttributeTag = source.AttributeTag ?? string.Empty,
            TableRow = source.TableRow,
            TableColumn = source.TableColumn,
            SpaceType = source.SpaceType,
            BlockPath = source.BlockPath != null ? new List<string>(source.BlockPath) : new List<string>()
        };
    }

    /// <summary>
    /// A null transform becomes a default TransformData; otherwise the matrix array is cloned, or
    /// replaced by a fresh 16-element array when absent, and SchemaVersion 0 becomes 1.
    /// </summary>
    private static TransformData CloneTransform(TransformData source)
    {
        if (source == null)
        {
            return new TransformData();
        }

        return new TransformData
        {
            SchemaVersion = source.SchemaVersion == 0 ? 1 : source.SchemaVersion,
            Matrix = source.Matrix != null ? (double[])source.Matrix.Clone() : new double[16],
            PositionX = source.PositionX,
            PositionY = source.PositionY,
            PositionZ = source.PositionZ,
            RotationDeg = source.RotationDeg,
            ScaleX = source.ScaleX,
            ScaleY = source.ScaleY,
            ScaleZ = source.ScaleZ
        };
    }

    private static DecisionResult CreateDecision(string operationId, string unitId,
        DecisionType type, string value, string reason)
    {
        // Evidence uses a collection initializer, so operation_id is added to the dictionary the
        // new DecisionResult already holds instead of assigning a new one.
        return new DecisionResult
        {
            DecisionId = operationId + ":" + type,
            UnitId = unitId ?? string.Empty,
            Type = type,
            Source = DecisionSource.LocalRule,
            Value = value ?? string.Empty,
            Confidence = 1.0,
            Reason = reason ?? string.Empty,
            CreatedAtUtc = DateTime.UtcNow,
            Evidence = { ["operation_id"] = operationId ?? string.Empty }
        };
    }
}
