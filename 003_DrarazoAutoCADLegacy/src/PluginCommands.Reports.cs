/*
 * Prints statistics reports to the AutoCAD command line for scan, clustering and writeback-plan
 * results. It also runs an object selection with the right-click shortcut menu turned off, and
 * writes translated units back into the drawing one at a time. ProgressiveWriteback builds a
 * one-unit plan for each translated unit, stamps a target color on it with StampTargetColor,
 * validates it and executes it. It adds each execution's counts into one combined result and stops
 * at the first execution that fails. CloneTranslationUnit makes a copy with new nested objects and
 * collections. PrintPlanReport only reads the plan and validation data it is given.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Drarazo.Core.Models.Contracts;
using Drarazo.Core.Processing;

namespace Drarazo.AutoCAD.Legacy
{
    public partial class PluginCommands
    {
        /// <summary>
        /// Turns a layout key into a display label. A null or empty key gets the unknown-layout
        /// label, and "MODEL" in any letter case gets the model-space label. Any other key keeps
        /// only the text after its last colon, so "LAYOUT:Sheet1" becomes the name "Sheet1" inside
        /// the layout label.
        /// </summary>
        internal static string LayoutDisplayName(string layoutKey)
        {
            if (string.IsNullOrEmpty(layoutKey))
                return "未知布局";
            if (string.Equals(layoutKey, "MODEL", StringComparison.OrdinalIgnoreCase))
                return "模型空间";
            int idx = layoutKey.LastIndexOf(':');
            // A key with no colon, or one ending in a colon such as "ABC:", has nothing usable
            // after it, so the whole key is used as the name.
            string name = idx >= 0 && idx + 1 < layoutKey.Length ? layoutKey.Substring(idx + 1) : layoutKey;
            return "布局(" + name + ")";
        }

        /// <summary>
        /// Derives the skipped count as clustered minus translatable, clamped at zero. For example,
        /// 10 clustered and 7 translatable give 3 skipped, while 5 and 8 give 0. It passes 0
        /// billable characters, so the billable line is left out of the report.
        /// </summary>
        private static void PrintContractsScanReport(Editor ed, ScanExtractionResult scanResult, int clusteredCount, int translatableCount, int localHitCount, int cloudCount)
        {
            PrintContractsScanReport(ed, scanResult, clusteredCount, translatableCount, Math.Max(0, clusteredCount - translatableCount), localHitCount, cloudCount, 0);
        }

        /// <summary>
        /// Requires a non-null scanResult. A null TranslationUnits list is reported as 0, and the
        /// locked-layer and unsupported-type sections appear only when they have something to show.
        /// </summary>
        private static void PrintContractsScanReport(Editor ed, ScanExtractionResult scanResult, int clusteredCount, int translatableCount, int skippedCount, int localHitCount, int cloudCount, int billableChars)
        {
            ed.WriteMessage("\n=======================================================");
            ed.WriteMessage("\n           calravel CAD 选区 Contracts 扫描统计");
            ed.WriteMessage("\n=======================================================");
            ed.WriteMessage($"\n  扫描图元总数    : {scanResult.TotalScannedObjects}");
            ed.WriteMessage($"\n  提取 TU 总数    : {(scanResult.TranslationUnits != null ? scanResult.TranslationUnits.Count : 0)}");
            ed.WriteMessage($"\n  聚类后段落数    : {clusteredCount}");
            ed.WriteMessage($"\n  需翻译段落数    : {translatableCount}");
            ed.WriteMessage($"\n  智能跳过项数    : {skippedCount} (工程代号/纯数字/符号)");
            ed.WriteMessage($"\n  本地字库命中数  : {localHitCount} (0 积分消耗秒级写回)");
            ed.WriteMessage($"\n  需云端翻译数    : {cloudCount}");
            // The billable-character line is printed only for a positive value, which is why the
            // shorter overload passing 0 hides it.
            if (billableChars > 0)
                ed.WriteMessage($"\n  预估计费字符数  : {billableChars}");
            ed.WriteMessage($"\n  不支持图元数    : {scanResult.UnsupportedObjectsCount}");
            if (scanResult.LockedLayerSkippedCount > 0)
            {
                ed.WriteMessage($"\n  锁定层跳过数    : {scanResult.LockedLayerSkippedCount} (未计费，解锁后重扫可翻)");
                foreach (var pair in scanResult.LockedLayerNames)
                    ed.WriteMessage($"\n    - {pair.Key}: {pair.Value}");
            }
            if (scanResult.UnsupportedObjectTypeCounts != null && scanResult.UnsupportedObjectTypeCounts.Count > 0)
            {
                ed.WriteMessage("\n  不支持图元类型  :");
                // Lists at most five unsupported types, highest count first, with ties ordered by
                // type name. For example, {B:3, A:3, C:1, D:1, E:1, F:1} prints A, B, C, D, E and
                // drops F.
                foreach (var pair in scanResult.UnsupportedObjectTypeCounts
                    .OrderByDescending(x => x.Value)
                    .ThenBy(x => x.Key)
                    .Take(5))
                {
                    ed.WriteMessage($"\n    - {pair.Key}: {pair.Value}");
                }
            }
            ed.WriteMessage("\n=======================================================\n");
        }

        /// <summary>
        /// Reports a scan against a prepared batch. It shows raw extracted items next to Contracts
        /// translation units, plus the batch's translatable, skipped and billable totals.
        /// </summary>
        private static void PrintScanReport(Editor ed, ScanExtractionResult scanResult, TranslationBatch batch)
        {
            ed.WriteMessage("\n=======================================================");
            ed.WriteMessage("\n             calravel CAD 选区文本扫描统计报告");
            ed.WriteMessage("\n=======================================================");
            ed.WriteMessage($"\n  扫描对象总数    : {scanResult.TotalScannedObjects}");
            ed.WriteMessage($"\n  提取文本项数    : {(scanResult.ExtractedItems != null ? scanResult.ExtractedItems.Count : 0)}");
            ed.WriteMessage($"\n  Contracts TU数 : {(scanResult.TranslationUnits != null ? scanResult.TranslationUnits.Count : 0)}");
            int tuCount = scanResult.TranslationUnits != null ? scanResult.TranslationUnits.Count : 0;
            int itemCount = scanResult.ExtractedItems != null ? scanResult.ExtractedItems.Count : 0;
            // Units that were discovered but have no matching extracted item for writeback are
            // estimated as TU count minus item count, floored at zero. For example, 12 TUs and 9
            // items give 3.
            ed.WriteMessage($"\n  仅发现未写回TU  : {Math.Max(0, tuCount - itemCount)}");
            ed.WriteMessage($"\n  可翻译项数      : {batch.ItemCount}");
            ed.WriteMessage($"\n  跳过项数        : {batch.SkippedCount}");
            ed.WriteMessage($"\n  预估计费字符数  : {batch.BillableChars}");
            ed.WriteMessage($"\n  不支持对象数    : {scanResult.UnsupportedObjectsCount}");
            if (scanResult.LockedLayerSkippedCount > 0)
            {
                ed.WriteMessage($"\n  锁定层跳过数    : {scanResult.LockedLayerSkippedCount} (未计费，解锁后重扫可翻)");
                foreach (var pair in scanResult.LockedLayerNames)
                    ed.WriteMessage($"\n    - {pair.Key}: {pair.Value}");
            }
            if (scanResult.UnsupportedObjectTypeCounts.Count > 0)
            {
                ed.WriteMessage("\n  不支持对象类型  :");
                foreach (var pair in scanResult.UnsupportedObjectTypeCounts.OrderByDescending(x => x.Value).ThenBy(x => x.Key).Take(5))
                {
                    ed.WriteMessage($"\n    - {pair.Key}: {pair.Value}");
                }
            }
            ed.WriteMessage("\n=======================================================\n");
        }

        /// <summary>
        /// Wraps ed.GetSelection so that SHORTCUTMENU is 0 during the pick, which makes a
        /// right-click act like Enter. The original value is put back afterwards. Every failure to
        /// read or set the variable is swallowed so that it cannot block the selection.
        /// </summary>
        private static PromptSelectionResult PickObjects(Editor ed, PromptSelectionOptions options)
        {
            object oldShortcutMenu = null;
            try
            {
                // When this read fails, oldShortcutMenu stays null and the restore in the finally
                // block is skipped.
                oldShortcutMenu = Autodesk.AutoCAD.ApplicationServices.Core.Application.GetSystemVariable("SHORTCUTMENU");
            }
            catch
            {
            }
            try
            {
                try
                {
                    Autodesk.AutoCAD.ApplicationServices.Core.Application.SetSystemVariable("SHORTCUTMENU", 0);
                }
                catch
                {
                }
                // The finally block runs after GetSelection returns or throws, so the restore
                // happens whether the pick is accepted, cancelled or fails.
                return ed.GetSelection(options);
            }
            finally
            {
                try
                {
                    if (oldShortcutMenu != null)
                        Autodesk.AutoCAD.ApplicationServices.Core.Application.SetSystemVariable("SHORTCUTMENU", oldShortcutMenu);
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Writes units back one plan per unit, so one unit that cannot be planned or validated
        /// does not block the others. A null or empty list returns a successful result with zero
        /// counts. Units are skipped when they are null, have no translated text or are not marked
        /// Translate. The first failed execution sets Success to false, copies its error and
        /// warnings, and ends the loop. Counts from units executed before it stay in the result.
        /// </summary>
        private static ContractWritebackExecutionResult ProgressiveWriteback(Database db, List<TranslationUnit> clusteredUnits, string drawingId, TranslationOptions options, bool isBilingual, bool allowSharedDynamic, Editor ed)
        {
            var result = new ContractWritebackExecutionResult { Success = true };
            if (clusteredUnits == null || clusteredUnits.Count == 0)
                return result;

            int successCount = 0;
            foreach (var unit in clusteredUnits)
            {
                if (unit == null || string.IsNullOrEmpty(unit.TranslatedText) || unit.ShouldTranslate != ShouldTranslateDecision.Translate)
                    continue;

                WritebackPlan singlePlan;
                try
                {
                    // The position defaults to "Below" when options is null. The offset ratio
                    // falls back to 1.0 when options is null or its ratio is zero or negative. Any
                    // exception from building the plan or stamping the color skips only this unit.
                    singlePlan = ContractWritebackPlanBuilder.BuildPlan(new List<TranslationUnit> { unit }, drawingId, null, isBilingual, options?.Position.ToString() ?? "Below", options != null && options.DownOffsetRatio > 0 ? options.DownOffsetRatio : 1.0);
                    StampTargetColor(singlePlan, options?.ColorIndex ?? 0);
                }
                catch
                {
                    continue;
                }

                var validationRes = ContractWritebackPlanValidator.Validate(singlePlan, drawingId);
                // A plan that is structurally invalid or not allowed to execute is skipped
                // silently. This does not mark the overall result as failed.
                if (!validationRes.IsValid || !validationRes.CanExecute)
                    continue;

                var exec = ContractWritebackExecutor.Execute(db, singlePlan, allowSharedDynamic);
                if (!exec.Success)
                {
                    result.Success = false;
                    result.ErrorMessage = exec.ErrorMessage;
                    if (exec.ValidationWarnings != null)
                    {
                        result.ValidationWarnings.AddRange(exec.ValidationWarnings);
                    }
                    break;
                }

                result.AppliedCount += exec.AppliedCount;
                result.BackedUpCount += exec.BackedUpCount;
                result.SkippedCount += exec.SkippedCount;
                if (exec.AppliedUnitIds != null)
                {
                    result.AppliedUnitIds.AddRange(exec.AppliedUnitIds);
                }
                if (exec.ValidationWarnings != null)
                {
                    result.ValidationWarnings.AddRange(exec.ValidationWarnings);
                }

                // successCount tracks applied operations, not units, so one unit may add more than
                // one.
                successCount += exec.AppliedCount;

                // A progress line is printed when the running total lands exactly on a multiple of
                // 5. If the total moves from 4 to 6 in one step, no line is printed for 5.
                if (successCount > 0 && successCount % 5 == 0)
                {
                    ed?.WriteMessage($"\n[墨鼠CAD] 已渐进写回 {successCount} 条...");
                }
            }

            return result;
        }
        /// <summary>
        /// Writes the target color into every non-null operation's StyleProperties under
        /// "TargetColorIndex" as an invariant-culture string. Only indices 1 to 7 are kept;
        /// anything else becomes 0, so 3 gives "3" while 256 or -1 give "0". A missing dictionary
        /// is created first, and an existing entry is overwritten.
        /// </summary>
        private static void StampTargetColor(WritebackPlan plan, int colorIndex)
        {
            if (plan == null || plan.Operations == null) return;
            int idx = (colorIndex >= 1 && colorIndex <= 7) ? colorIndex : 0;
            foreach (var op in plan.Operations)
            {
                if (op == null) continue;
                if (op.StyleProperties == null) op.StyleProperties = new Dictionary<string, string>();
                op.StyleProperties["TargetColorIndex"] = idx.ToString(CultureInfo.InvariantCulture);
            }
        }
        /// <summary>
        /// Copies a translation unit so the copy can be changed without touching the source's
        /// Locator, Transform, BoundingBox, token list or metadata dictionary. A null source
        /// returns null. Scalar fields are assigned directly.
        /// </summary>
        private static TranslationUnit CloneTranslationUnit(TranslationUnit source)
        {
            if (source == null) return null;
            TranslationUnit target = new TranslationUnit
            {
                SchemaVersion = source.SchemaVersion,
                UnitId = source.UnitId,
                UnitType = source.UnitType,
                Status = source.Status,
                SourceText = source.SourceText,
                NormalizedText = source.NormalizedText,
                ProtectedText = source.ProtectedText,
                TranslatedText = source.TranslatedText,
                LayerName = source.LayerName,
                TextStyleName = source.TextStyleName,
                TextHeight = source.TextHeight,
                Region = source.Region,
                Domain = source.Domain,
                ShouldTranslate = source.ShouldTranslate,
                CreatedAtUtc = source.CreatedAtUtc,
                UpdatedAtUtc = source.UpdatedAtUtc
            };
            // BlockPath gets a new list. A null source path becomes an empty list rather than
            // null, so the copy can differ from the source here.
            if (source.Locator != null)
            {
                target.Locator = new EntityLocator
                {
                    SchemaVersion = source.Locator.SchemaVersion,
                    DrawingId = source.Locator.DrawingId,
                    LayoutKey = source.Locator.LayoutKey,
                    Handle = source.Locator.Handle,
                    OwnerHandle = source.Locator.OwnerHandle,
                    BlockDefinitionHandle = source.Locator.BlockDefinitionHandle,
                    BlockReferenceHandle = source.Locator.BlockReferenceHandle,
                    AttributeTag = source.Locator.AttributeTag,
                    TableRow = source.Locator.TableRow,
                    TableColumn = source.Locator.TableColumn,
                    SpaceType = source.Locator.SpaceType,
                    BlockPath = source.Locator.BlockPath != null ? new List<string>(source.Locator.BlockPath) : new List<string>()
                };
            }
            // The matrix array is cloned so that edits to the copy's matrix do not reach the
            // source.
            if (source.Transform != null)
            {
                target.Transform = new TransformData
                {
                    SchemaVersion = source.Transform.SchemaVersion,
                    Matrix = source.Transform.Matrix != null ? (double[])source.Transform.Matrix.Clone() : null,
                    PositionX = source.Transform.PositionX,
                    PositionY = source.Transform.PositionY,
                    PositionZ = source.Transform.PositionZ,
                    RotationDeg = source.Transform.RotationDeg,
                    ScaleX = source.Transform.ScaleX,
                    ScaleY = source.Transform.ScaleY,
                    ScaleZ = source.Transform.ScaleZ
                };
            }
            if (source.BoundingBox != null)
            {
                target.BoundingBox = new BoundingBoxData
                {
                    MinX = source.BoundingBox.MinX,
                    MinY = source.BoundingBox.MinY,
                    MinZ = source.BoundingBox.MinZ,
                    MaxX = source.BoundingBox.MaxX,
                    MaxY = source.BoundingBox.MaxY,
                    MaxZ = source.BoundingBox.MaxZ
                };
            }
            // A new list holding the same elements, so adding or removing tokens on the copy
            // leaves the source list unchanged.
            if (source.ProtectedTokens != null)
            {
                target.ProtectedTokens = new List<ProtectedToken>(source.ProtectedTokens);
            }
            if (source.Metadata != null)
            {
                target.Metadata = new Dictionary<string, string>(source.Metadata);
            }
            return target;
        }
        /// <summary>
        /// Builds the read-only plan preview. Skipped is TU count minus plan operation count,
        /// floored at zero, so 20 TUs and 14 operations give 6. Decision tallies come from
        /// previewUnits, while mode and strategy tallies come from the plan's operations. A null
        /// plan, scan result or preview is reported as zeros or empty values.
        /// </summary>
        private static void PrintPlanReport(Editor ed, ScanExtractionResult scanResult, WritebackPlan plan, IEnumerable<TranslationUnit> previewUnits = null, ContractWritebackPlanValidationResult validationResult = null, MergeGraph mergeGraph = null)
        {
            int tuCount = scanResult != null && scanResult.TranslationUnits != null ? scanResult.TranslationUnits.Count : 0;
            int planOperationCount = plan != null && plan.Operations != null ? plan.Operations.Count : 0;
            int skippedCount = Math.Max(0, tuCount - planOperationCount);

            int translateCount = 0;
            int keepOriginalCount = 0;
            int contextRequiredCount = 0;

            if (previewUnits != null)
            {
                foreach (var tu in previewUnits)
                {
                    if (tu == null) continue;
                    if (tu.ShouldTranslate == ShouldTranslateDecision.Translate) translateCount++;
                    else if (tu.ShouldTranslate == ShouldTranslateDecision.KeepOriginal) keepOriginalCount++;
                    else if (tu.ShouldTranslate == ShouldTranslateDecision.ContextRequired) contextRequiredCount++;
                }
            }

            var modeCounts = new Dictionary<WritebackMode, int>();
            var strategyCounts = new Dictionary<BackupStrategy, int>();

            if (plan != null && plan.Operations != null)
            {
                foreach (var op in plan.Operations)
                {
                    // TryGetValue leaves the count at 0 for a key not seen yet, so the first
                    // operation of a mode stores 1.
                    modeCounts.TryGetValue(op.Mode, out int mc);
                    modeCounts[op.Mode] = mc + 1;

                    strategyCounts.TryGetValue(op.BackupStrategy, out int sc);
                    strategyCounts[op.BackupStrategy] = sc + 1;
                }
            }

            // reviewCount stays 0 when no operation uses Review mode.
            modeCounts.TryGetValue(WritebackMode.Review, out int reviewCount);

            ed.WriteMessage("\n=======================================================");
            ed.WriteMessage("\n         calravel CAD Contracts 写回计划只读预览");
            ed.WriteMessage("\n             【只读预览命令 SSPLAN，不写图、不扣积分】");
            ed.WriteMessage("\n=======================================================");
            ed.WriteMessage($"\n  计划编号        : {(plan != null ? plan.PlanId : string.Empty)}");
            ed.WriteMessage($"\n  图纸标识        : {(plan != null && !string.IsNullOrEmpty(plan.DrawingId) ? plan.DrawingId : "(未命名图纸)")}");
            ed.WriteMessage($"\n  TU 原始总数     : {tuCount}");
            if (mergeGraph != null && mergeGraph.Groups != null && mergeGraph.Groups.Count > 0)
            {
                ed.WriteMessage($"\n  散字聚合段落组数: {mergeGraph.Groups.Count}");
                // Count() enumerates previewUnits again and includes null entries, which the
                // decision tallies above skip.
                int clusteredCount = previewUnits != null ? previewUnits.Count() : 0;
                ed.WriteMessage($"\n  聚类后翻译单元数: {clusteredCount} (原图元数: {tuCount})");
            }
            ed.WriteMessage($"\n  本地判断 Translate 数: {translateCount}");
            ed.WriteMessage($"\n  保留原文 KeepOriginal 数: {keepOriginalCount}");
            ed.WriteMessage($"\n  需上下文 ContextRequired 数: {contextRequiredCount}");
            ed.WriteMessage($"\n  计划操作数      : {planOperationCount}");
            ed.WriteMessage($"\n  跳过数          : {skippedCount}");
            ed.WriteMessage($"\n  人工复核数(Review): {reviewCount}");
            ed.WriteMessage($"\n  备份清单记录数  : {(plan != null && plan.BackupManifest != null && plan.BackupManifest.Records != null ? plan.BackupManifest.Records.Count : 0)}");
            // The validation section is printed only when a result is passed in. A null or empty
            // error or warning list is printed as the "none" label.
            if (validationResult != null)
            {
                ed.WriteMessage("\n-------------------------------------------------------");
                ed.WriteMessage("\n  计划执行前安全校验 (ContractWritebackPlanValidator):");
                ed.WriteMessage($"\n    - 结构校验      : {(validationResult.IsValid ? "通过" : "不通过")}");
                ed.WriteMessage($"\n    - 执行准入      : {(validationResult.CanExecute ? "允许" : "禁止")}");
                ed.WriteMessage($"\n    - 可执行操作数  : {validationResult.ExecutableOperationCount}");
                ed.WriteMessage($"\n    - 需复核操作数  : {validationResult.ReviewOperationCount}");
                ed.WriteMessage($"\n    - 跳过操作数    : {validationResult.SkipOperationCount}");
                string errStr = validationResult.Errors != null && validationResult.Errors.Count > 0 ? string.Join(", ", validationResult.Errors) : "无";
                ed.WriteMessage($"\n    - 错误列表(Errors): {errStr}");
                string warnStr = validationResult.Warnings != null && validationResult.Warnings.Count > 0 ? string.Join(", ", validationResult.Warnings) : "无";
                ed.WriteMessage($"\n    - 警告列表(Warnings): {warnStr}");
                ed.WriteMessage("\n    * 提示: 执行准入仅代表结构与灾备预检结果，SSPLAN 命令始终只读，绝不写图、不扣积分。");
            }
            ed.WriteMessage("\n-------------------------------------------------------");
            ed.WriteMessage("\n  按 WritebackMode 分组统计:");
            if (modeCounts.Count > 0)
            {
                // Groups are printed largest first. Ties are ordered by the enum's name string,
                // not its numeric value.
                foreach (var kv in modeCounts.OrderByDescending(x => x.Value).ThenBy(x => x.Key.ToString()))
                {
                    ed.WriteMessage($"\n    - {kv.Key}: {kv.Value}");
                }
            }
            else
            {
                ed.WriteMessage("\n    (无写回操作)");
            }
            ed.WriteMessage("\n-------------------------------------------------------");
            ed.WriteMessage("\n  按 BackupStrategy 分组统计:");
            if (strategyCounts.Count > 0)
            {
                // Uses the same ordering as the mode groups. With no operations, the "no backup
                // records" label is printed instead.
                foreach (var kv in strategyCounts.OrderByDescending(x => x.Value).ThenBy(x => x.Key.ToString()))
                {
                    ed.WriteMessage($"\n    - {kv.Key}: {kv.Value}");
                }
            }
            else
            {
                ed.WriteMessage("\n    (无备份记录)");
            }
            ed.WriteMessage("\n=======================================================\n");
        }
    }
}
