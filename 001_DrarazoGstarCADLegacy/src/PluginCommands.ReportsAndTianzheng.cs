/*
 * Holds the command-line report printers, a selection helper, a per-unit writeback loop, a
 * TranslationUnit deep copier, and the MSTZ/MSTIANZHENG command. The Print* methods take scan
 * results, batches or writeback plans and write fixed-format statistics blocks to the editor; they
 * only read and change nothing. ProgressiveWriteback builds, validates and executes a Contracts
 * writeback plan for one clustered unit at a time, adds each result into one total, and stops at
 * the first failed execution. ExecuteTianzhengConversion runs in this order: select stroke
 * entities, group them into a plan, prefill it with OCR, review it in a modal dialog, then execute
 * the confirmed plan under the document lock.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Drawing;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using Gssoft.Gscad;
using Gssoft.Gscad.ApplicationServices;
using Gssoft.Gscad.ApplicationServices.Core;
using Gssoft.Gscad.DatabaseServices;
using Gssoft.Gscad.EditorInput;
using Gssoft.Gscad.Geometry;
using Gssoft.Gscad.GraphicsInterface;
using Gssoft.Gscad.Runtime;

using HostApp = Gssoft.Gscad.ApplicationServices.Core.Application;
using Drarazo.Core;
using Drarazo.Core.Network;
using Drarazo.Core.Processing;
using Drarazo.Core.Models;
using Drarazo.Core.Models.Contracts;
using McTransform = Drarazo.Core.Models.Contracts.TransformData;
using Drarazo.GstarCAD.Legacy.Tianzheng;

namespace Drarazo.GstarCAD.Legacy
{
    public partial class PluginCommands
    {
        /// <summary>
        /// Maps a layout key to a display label: null or empty gives the unknown-layout label,
        /// "MODEL" in any letter case gives the model-space label, and any other key gives the
        /// layout label wrapping the text after its last colon.
        /// </summary>
        internal static string LayoutDisplayName(string layoutKey)
        {
            if (string.IsNullOrEmpty(layoutKey)) return "未知布局";
            if (string.Equals(layoutKey, "MODEL", StringComparison.OrdinalIgnoreCase)) return "模型空间";
            var colonIdx = layoutKey.LastIndexOf(':');
            // The suffix is taken only when a colon exists and is not the last character.
            // "DWG:Layout1" yields "Layout1". "abc:" and "Layout1" have no usable suffix, so the
            // whole key is shown.
            var layoutName = colonIdx >= 0 && colonIdx + 1 < layoutKey.Length
                ? layoutKey.Substring(colonIdx + 1)
                : layoutKey;
            return "布局(" + layoutName + ")";
        }

        /// <summary>
        /// Older overload without a skipped count or billable chars. It derives the skipped count
        /// as clustered minus translatable, clamped at zero. For example, 10 clustered and 7
        /// translatable gives 3, while 5 and 7 gives 0. It passes 0 billable chars, so the
        /// estimated-billing line is left out.
        /// </summary>
        private static void PrintContractsScanReport(
            Gssoft.Gscad.EditorInput.Editor ed,
            Drarazo.Core.Models.ScanExtractionResult scanResult,
            int clusteredCount,
            int translatableCount,
            int localHitCount,
            int cloudCount)
        {
            // 向后兼容旧暂存；仅跳过数按新口径显示：总数 - 绝缘项，确保各段相加自洽
            PrintContractsScanReport(ed, scanResult, clusteredCount, translatableCount,
                Math.Max(0, clusteredCount - translatableCount), localHitCount, cloudCount, 0);
        }

        /// <summary>
        /// Prints the Contracts scan summary. A null TranslationUnits list is shown as 0 TUs. The
        /// billing line appears only for a positive char count, and the locked-layer block only
        /// when at least one locked-layer entity was skipped.
        /// </summary>
        private static void PrintContractsScanReport(
            Gssoft.Gscad.EditorInput.Editor ed,
            Drarazo.Core.Models.ScanExtractionResult scanResult,
            int clusteredCount,
            int translatableCount,
            int skippedCount,
            int localHitCount,
            int cloudCount,
            int billableChars)
        {
            ed.WriteMessage("\n=======================================================");
            ed.WriteMessage("\n           calravel CAD 选区 Contracts 扫描统计");
            ed.WriteMessage("\n=======================================================");
            ed.WriteMessage($"\n  扫描图元总数    : {scanResult.TotalScannedObjects}");
            ed.WriteMessage($"\n  提取 TU 总数    : {scanResult.TranslationUnits?.Count ?? 0}");
            ed.WriteMessage($"\n  聚类后段落数    : {clusteredCount}");
            ed.WriteMessage($"\n  需翻译段落数    : {translatableCount}");
            ed.WriteMessage($"\n  智能跳过项数    : {skippedCount} (工程代号/纯数字/符号)");
            ed.WriteMessage($"\n  本地字库命中数  : {localHitCount} (0 积分消耗秒级写回)");
            ed.WriteMessage($"\n  需云端翻译数    : {cloudCount}");
            if (billableChars > 0)
            {
                ed.WriteMessage($"\n  预估计费字符数  : {billableChars}");
            }
            ed.WriteMessage($"\n  不支持图元数    : {scanResult.UnsupportedObjectsCount}");
            if (scanResult.LockedLayerSkippedCount > 0)
            {
                ed.WriteMessage($"\n  锁定层跳过数    : {scanResult.LockedLayerSkippedCount} (未计费，解锁后重扫可翻)");
                // Each LockedLayerNames entry prints on its own indented line as key and value.
                foreach (var kv in scanResult.LockedLayerNames)
                {
                    ed.WriteMessage($"\n    - {kv.Key}: {kv.Value}");
                }
            }
            // Only the five most frequent unsupported types are listed. Ties on count are ordered
            // by type name, so the output is stable from run to run.
            if (scanResult.UnsupportedObjectTypeCounts != null && scanResult.UnsupportedObjectTypeCounts.Count > 0)
            {
                ed.WriteMessage("\n  不支持图元类型  :");
                foreach (var kv in scanResult.UnsupportedObjectTypeCounts.OrderByDescending(x => x.Value).ThenBy(x => x.Key).Take(5))
                {
                    ed.WriteMessage($"\n    - {kv.Key}: {kv.Value}");
                }
            }
            ed.WriteMessage("\n=======================================================\n");
        }

        /// <summary>
        /// Legacy scan report: the object and item totals come from the scan result, while
        /// translatable, skipped and billable figures come from the prepared batch.
        /// </summary>
        private static void PrintScanReport(Gssoft.Gscad.EditorInput.Editor ed, Drarazo.Core.Models.ScanExtractionResult scanResult, Drarazo.Core.Processing.TranslationBatch batch)
        {
            ed.WriteMessage("\n=======================================================");
            ed.WriteMessage("\n             calravel CAD 选区文本扫描统计报告");
            ed.WriteMessage("\n=======================================================");
            ed.WriteMessage($"\n  扫描对象总数    : {scanResult.TotalScannedObjects}");
            ed.WriteMessage($"\n  提取文本项数    : {scanResult.ExtractedItems?.Count ?? 0}");
            ed.WriteMessage($"\n  Contracts TU数 : {scanResult.TranslationUnits?.Count ?? 0}");
            int tuCount = scanResult.TranslationUnits?.Count ?? 0;
            int legacyCount = scanResult.ExtractedItems?.Count ?? 0;
            // Counts TUs that have no legacy extracted item, clamped at zero. For example, 12 TUs
            // and 9 extracted items gives 3, and 5 TUs with 9 items gives 0.
            ed.WriteMessage($"\n  仅发现未写回TU  : {Math.Max(0, tuCount - legacyCount)}");
            ed.WriteMessage($"\n  可翻译项数      : {batch.ItemCount}");
            ed.WriteMessage($"\n  跳过项数        : {batch.SkippedCount}");
            ed.WriteMessage($"\n  预估计费字符数  : {batch.BillableChars}");
            ed.WriteMessage($"\n  不支持对象数    : {scanResult.UnsupportedObjectsCount}");
            if (scanResult.LockedLayerSkippedCount > 0)
            {
                ed.WriteMessage($"\n  锁定层跳过数    : {scanResult.LockedLayerSkippedCount} (未计费，解锁后重扫可翻)");
                foreach (var kv in scanResult.LockedLayerNames)
                {
                    ed.WriteMessage($"\n    - {kv.Key}: {kv.Value}");
                }
            }
            // Same top-five ordering as the Contracts report: highest count first, then by name.
            if (scanResult.UnsupportedObjectTypeCounts.Count > 0)
            {
                ed.WriteMessage("\n  不支持对象类型  :");
                foreach (var kv in scanResult.UnsupportedObjectTypeCounts.OrderByDescending(x => x.Value).ThenBy(x => x.Key).Take(5))
                {
                    ed.WriteMessage($"\n    - {kv.Key}: {kv.Value}");
                }
            }
            ed.WriteMessage("\n=======================================================\n");
        }

        /// <summary>
        /// Runs a selection prompt with the SHORTCUTMENU system variable set to 0, and puts the
        /// previous value back afterwards.
        /// </summary>
        private static Gssoft.Gscad.EditorInput.PromptSelectionResult PickObjects(Gssoft.Gscad.EditorInput.Editor ed, PromptSelectionOptions options)
        {
            object? originalShortcutMenu = null;
            // The read can fail silently. In that case originalShortcutMenu stays null and the
            // finally block does not touch the variable.
            try { originalShortcutMenu = HostApp.GetSystemVariable("SHORTCUTMENU"); } catch { }
            try
            {
                try
                {
                    // A failure to set the variable is ignored, so the selection still runs with
                    // whatever setting is current.
                    HostApp.SetSystemVariable("SHORTCUTMENU", 0);
                }
                catch { }

                return ed.GetSelection(options);
            }
            finally
            {
                // The restore sits in finally, so it also runs when GetSelection throws. Any error
                // from restoring is swallowed so it cannot hide the selection result.
                try
                {
                    if (originalShortcutMenu != null)
                    {
                        HostApp.SetSystemVariable("SHORTCUTMENU", originalShortcutMenu);
                    }
                }
                catch { }
            }
        }

        /// <summary>
        /// 闭环渐进写回：每处译文翻完立即落盘，使"翻一处、显一处"成为图纸的常态。
        /// 逐处构建、校验并执行 Contracts 写回计划（ContractWritebackPlanBuilder/Validator/Executor）；
        /// 单处构建失败或校验不通过时跳过并继续；执行失败时停止并返回失败结果；未成功写入的文本保持原样。
        /// </summary>
        private static ContractWritebackExecutionResult ProgressiveWriteback(
            Database db, List<TranslationUnit> clusteredUnits, string drawingId,
            Drarazo.Core.Processing.TranslationOptions? options, bool isBilingual,
            bool allowSharedDynamic, Gssoft.Gscad.EditorInput.Editor? ed)
        {
            // The total starts as a success, so null or empty input returns success with all
            // counts at zero.
            var total = new ContractWritebackExecutionResult { Success = true };
            if (clusteredUnits == null || clusteredUnits.Count == 0) return total;
            int progress = 0;
            foreach (var unit in clusteredUnits)
            {
                // Units with no translated text, or whose decision is anything other than
                // Translate, are passed over without being counted anywhere.
                if (unit == null || string.IsNullOrEmpty(unit.TranslatedText)) continue;
                if (unit.ShouldTranslate != Drarazo.Core.Models.Contracts.ShouldTranslateDecision.Translate) continue;
                Drarazo.Core.Models.Contracts.WritebackPlan? plan;
                try
                {
                    // A plan holds only this one unit, so a build failure affects that unit alone.
                    // Position falls back to "Below" and the offset ratio to 1.0 when options are
                    // null or the ratio is not positive.
                    plan = Drarazo.Core.Processing.ContractWritebackPlanBuilder.BuildPlan(
                        new List<Drarazo.Core.Models.Contracts.TranslationUnit> { unit },
                        drawingId, null, isBilingual,
                        options != null ? options.Position.ToString() : "Below",
                        options != null && options.DownOffsetRatio > 0 ? options.DownOffsetRatio : 1.0);
                    // The color is written into the plan before validation, so the validator and
                    // executor both see TargetColorIndex.
                    StampTargetColor(plan, options?.ColorIndex ?? 0);
                }
                catch { continue; }
                var vr = Drarazo.Core.Processing.ContractWritebackPlanValidator.Validate(plan, drawingId);
                // A plan that is invalid, or valid but not allowed to execute, is skipped without
                // being counted and without stopping the loop.
                if (!vr.IsValid || !vr.CanExecute) continue;
                var execResult = ContractWritebackExecutor.Execute(db, plan, allowSharedDynamic);
                // A failed execution ends the loop. Units written before it stay written and keep
                // their counts in the total, while later units are never tried.
                if (!execResult.Success)
                {
                    total.Success = false;
                    total.ErrorMessage = execResult.ErrorMessage;
                    if (execResult.ValidationWarnings != null) total.ValidationWarnings.AddRange(execResult.ValidationWarnings);
                    break;
                }
                total.AppliedCount += execResult.AppliedCount;
                total.BackedUpCount += execResult.BackedUpCount;
                total.SkippedCount += execResult.SkippedCount;
                if (execResult.AppliedUnitIds != null) total.AppliedUnitIds.AddRange(execResult.AppliedUnitIds);
                if (execResult.ValidationWarnings != null) total.ValidationWarnings.AddRange(execResult.ValidationWarnings);
                // progress counts applied entries, not units, because one execution can apply
                // several.
                progress += execResult.AppliedCount;
                // A message prints only when the running total lands exactly on a multiple of 5.
                // If the total jumps from 4 to 6, no message appears for that step.
                if (progress > 0 && progress % 5 == 0 && ed != null)
                {
                    ed.WriteMessage($"\n[墨鼠CAD] 已渐进写回 {progress} 条...");
                }
            }
            return total;
        }

        /// <summary>
        /// Writes TargetColorIndex into every non-null operation's StyleProperties, creating the
        /// dictionary when it is missing.
        /// </summary>
        private static void StampTargetColor(WritebackPlan? plan, int colorIndex)
        {
            if (plan?.Operations == null) return;
            // Only indices 1 to 7 pass through. For example, 3 gives "3", while 0, 8, 256 and -1
            // all give "0".
            int safe = colorIndex >= 1 && colorIndex <= 7 ? colorIndex : 0;
            foreach (var op in plan.Operations)
            {
                if (op == null) continue;
                if (op.StyleProperties == null) op.StyleProperties = new Dictionary<string, string>();
                // Invariant culture keeps the digits free of locale formatting, and an existing
                // key is overwritten.
                op.StyleProperties["TargetColorIndex"] = safe.ToString(System.Globalization.CultureInfo.InvariantCulture);
            }
        }

        /// <summary>
        /// Copies a TranslationUnit so the copy can be changed without touching the source's
        /// Locator, Transform, BoundingBox, token list or metadata. A null source returns null.
        /// </summary>
        private static TranslationUnit? CloneTranslationUnit(TranslationUnit? source)
        {
            if (source == null)
            {
                return null;
            }

            var clone = new TranslationUnit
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

            if (source.Locator != null)
            {
                // A new EntityLocator is built. BlockPath is copied into a new list, and a null
                // BlockPath becomes an empty list rather than staying null.
                clone.Locator = new EntityLocator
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

            if (source.Transform != null)
            {
                // Matrix is copied with Array.Clone, so editing the copy's matrix leaves the
                // source alone. A null matrix stays null.
                clone.Transform = new McTransform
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

            // BoundingBox is rebuilt field by field when the source has one.
            if (source.BoundingBox != null)
            {
                clone.BoundingBox = new BoundingBoxData
                {
                    MinX = source.BoundingBox.MinX,
                    MinY = source.BoundingBox.MinY,
                    MinZ = source.BoundingBox.MinZ,
                    MaxX = source.BoundingBox.MaxX,
                    MaxY = source.BoundingBox.MaxY,
                    MaxZ = source.BoundingBox.MaxZ
                };
            }

            if (source.ProtectedTokens != null)
            {
                // The list is new, but it holds the same ProtectedToken elements as the source
                // list.
                clone.ProtectedTokens = new List<ProtectedToken>(source.ProtectedTokens);
            }

            if (source.Metadata != null)
            {
                // Metadata gets a new dictionary with the same key/value pairs, so adding or
                // removing keys does not affect the source.
                clone.Metadata = new Dictionary<string, string>(source.Metadata);
            }

            return clone;
        }

        /// <summary>
        /// Read-only preview of a writeback plan. Every input may be null, and each missing part
        /// shows as zero counts or leaves its section out.
        /// </summary>
        private static void PrintPlanReport(Gssoft.Gscad.EditorInput.Editor ed, Drarazo.Core.Models.ScanExtractionResult scanResult, WritebackPlan plan, IEnumerable<TranslationUnit>? previewUnits = null, Drarazo.Core.Processing.ContractWritebackPlanValidationResult? validationResult = null, Drarazo.Core.Models.Contracts.MergeGraph? mergeGraph = null)
        {
            var tuCount = scanResult?.TranslationUnits?.Count ?? 0;
            var operationCount = plan?.Operations?.Count ?? 0;
            // Skipped means TUs that produced no operation. For example, 20 TUs and 14 operations
            // gives 6, and the value is clamped at zero.
            var skippedCount = Math.Max(0, tuCount - operationCount);

            int translateCount = 0;
            int keepOriginalCount = 0;
            int contextRequiredCount = 0;
            if (previewUnits != null)
            {
                // Only Translate, KeepOriginal and ContextRequired are tallied. Units with any
                // other decision value are not counted in any of the three lines.
                foreach (var u in previewUnits)
                {
                    if (u == null) continue;
                    if (u.ShouldTranslate == Drarazo.Core.Models.Contracts.ShouldTranslateDecision.Translate) translateCount++;
                    else if (u.ShouldTranslate == Drarazo.Core.Models.Contracts.ShouldTranslateDecision.KeepOriginal) keepOriginalCount++;
                    else if (u.ShouldTranslate == Drarazo.Core.Models.Contracts.ShouldTranslateDecision.ContextRequired) contextRequiredCount++;
                }
            }

            var modeCounts = new Dictionary<WritebackMode, int>();
            var backupStrategyCounts = new Dictionary<BackupStrategy, int>();
            if (plan?.Operations != null)
            {
                foreach (var op in plan.Operations)
                {
                    // TryGetValue sets the count to 0 for an unseen key, so the first operation in
                    // a mode stores 1.
                    modeCounts.TryGetValue(op.Mode, out int modeCnt);
                    modeCounts[op.Mode] = modeCnt + 1;

                    backupStrategyCounts.TryGetValue(op.BackupStrategy, out int bsCnt);
                    backupStrategyCounts[op.BackupStrategy] = bsCnt + 1;
                }
            }

            // The Review count is read from the tally and stays 0 when no operation uses Review.
            modeCounts.TryGetValue(WritebackMode.Review, out int reviewCount);

            ed.WriteMessage("\n=======================================================");
            ed.WriteMessage("\n         calravel CAD Contracts 写回计划只读预览");
            ed.WriteMessage("\n             【只读预览命令 SSPLAN，不写图、不扣积分】");
            ed.WriteMessage("\n=======================================================");
            ed.WriteMessage($"\n  计划编号        : {plan?.PlanId}");
            ed.WriteMessage($"\n  图纸标识        : {(plan != null && !string.IsNullOrEmpty(plan.DrawingId) ? plan.DrawingId : "(未命名图纸)")}");
            ed.WriteMessage($"\n  TU 原始总数     : {tuCount}");
            // The merge lines print only when the graph has at least one group.
            if (mergeGraph != null && mergeGraph.Groups != null && mergeGraph.Groups.Count > 0)
            {
                ed.WriteMessage($"\n  散字聚合段落组数: {mergeGraph.Groups.Count}");
                // Count() enumerates previewUnits again, after the decision tally already went
                // through it once.
                var clusteredCount = previewUnits != null ? previewUnits.Count() : 0;
                ed.WriteMessage($"\n  聚类后翻译单元数: {clusteredCount} (原图元数: {tuCount})");
            }
            ed.WriteMessage($"\n  本地判断 Translate 数: {translateCount}");
            ed.WriteMessage($"\n  保留原文 KeepOriginal 数: {keepOriginalCount}");
            ed.WriteMessage($"\n  需上下文 ContextRequired 数: {contextRequiredCount}");
            ed.WriteMessage($"\n  计划操作数      : {operationCount}");
            ed.WriteMessage($"\n  跳过数          : {skippedCount}");
            ed.WriteMessage($"\n  人工复核数(Review): {reviewCount}");
            ed.WriteMessage($"\n  备份清单记录数  : {(plan?.BackupManifest?.Records?.Count ?? 0)}");

            // The validation block appears only when a validator result is passed in. A null or
            // empty error or warning list is shown as the none marker.
            if (validationResult != null)
            {
                ed.WriteMessage("\n-------------------------------------------------------");
                ed.WriteMessage("\n  计划执行前安全校验 (ContractWritebackPlanValidator):");
                ed.WriteMessage($"\n    - 结构校验      : {(validationResult.IsValid ? "通过" : "不通过")}");
                ed.WriteMessage($"\n    - 执行准入      : {(validationResult.CanExecute ? "允许" : "禁止")}");
                ed.WriteMessage($"\n    - 可执行操作数  : {validationResult.ExecutableOperationCount}");
                ed.WriteMessage($"\n    - 需复核操作数  : {validationResult.ReviewOperationCount}");
                ed.WriteMessage($"\n    - 跳过操作数    : {validationResult.SkipOperationCount}");

                var errorsText = validationResult.Errors != null && validationResult.Errors.Count > 0
                    ? string.Join(", ", validationResult.Errors)
                    : "无";
                ed.WriteMessage($"\n    - 错误列表(Errors): {errorsText}");

                var warningsText = validationResult.Warnings != null && validationResult.Warnings.Count > 0
                    ? string.Join(", ", validationResult.Warnings)
                    : "无";
                ed.WriteMessage($"\n    - 警告列表(Warnings): {warningsText}");

                ed.WriteMessage("\n    * 提示: 执行准入仅代表结构与灾备预检结果，SSPLAN 命令始终只读，绝不写图、不扣积分。");
            }

            ed.WriteMessage("\n-------------------------------------------------------");
            ed.WriteMessage("\n  按 WritebackMode 分组统计:");
            if (modeCounts.Count > 0)
            {
                // Both breakdowns list groups by descending count and break ties by the enum
                // name's text.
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
            if (backupStrategyCounts.Count > 0)
            {
                foreach (var kv in backupStrategyCounts.OrderByDescending(x => x.Value).ThenBy(x => x.Key.ToString()))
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

        /// <summary>
        /// Both command names run the same method.
        /// </summary>
        [CommandMethod("MSTZ")]
        [CommandMethod("MSTIANZHENG")]
        public void ExecuteTianzhengConversion()
        {
            var doc = Gssoft.Gscad.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            // Without an active document, database or editor, the command returns without any
            // message.
            if (doc == null || doc.Database == null || doc.Editor == null) return;

            Gssoft.Gscad.EditorInput.Editor ed = doc.Editor;

            try
            {
                ed.WriteMessage("\n=======================================================");
                ed.WriteMessage("\n [墨鼠CAD] 天正线条字转原生文本 (安全可逆置换)");
                ed.WriteMessage("\n=======================================================");

                // drawingId is computed before selection and stored in the plan built from the
                // selection.
                string drawingId = GetDrawingIdentity(doc);

                PromptSelectionOptions pso = new PromptSelectionOptions
                {
                    MessageForAdding = "\n[墨鼠天正] 请框选待置换的线条字笔画: ",
                    AllowDuplicates = false
                };

                // 过滤器防待选集扫入 Xref/BlockReference 导致报错
                SelectionFilter filter = new SelectionFilter(new TypedValue[]
                {
                    new TypedValue((int)DxfCode.Start, "LINE,LWPOLYLINE,POLYLINE,ARC,CIRCLE,ELLIPSE,SPLINE")
                });

                // Only entities matching the type filter can be picked.
                var res = ed.GetSelection(pso, filter);
                Drarazo.Core.Models.Tianzheng.TianzhengWritebackPlan? plan = null;
                // timing covers grouping, OCR and dialog construction. groupingTiming stops right
                // after the plan is built.
                var timing = Stopwatch.StartNew();
                var groupingTiming = Stopwatch.StartNew();

                // A plan is built only for an OK result with at least one object. An OK result
                // with an empty set falls to the final else branch.
                if (res.Status == Gssoft.Gscad.EditorInput.PromptStatus.OK && res.Value != null && res.Value.Count > 0)
                {
                    plan = CreatePlanFromSelection(doc.Database, res.Value.GetObjectIds(), drawingId);
                }
                else if (res.Status == Gssoft.Gscad.EditorInput.PromptStatus.None || res.Status == Gssoft.Gscad.EditorInput.PromptStatus.Cancel)
                {
                    ed.WriteMessage("\n[墨鼠天正] 已取消，未修改图纸。请框选线条笔画。\n");
                    return;
                }
                else
                {
                    ed.WriteMessage("\n[墨鼠天正] 取消选择。\n");
                    return;
                }

                groupingTiming.Stop();

                // With no items, nothing is written. Long strokes excluded by the grouper are
                // reported first so the user can see why nothing was found.
                if (plan == null || plan.Items == null || plan.Items.Count == 0)
                {
                    if (plan != null && plan.IgnoredLongStrokeCount > 0)
                    {
                        ed.WriteMessage($"\n[墨鼠天正] 注意：{plan.IgnoredLongStrokeCount} 笔超长线被分组器排除，未参与识别；原图未修改。请检查是否有字形笔画被排除。\n");
                    }
                    ed.WriteMessage("\n[墨鼠天正] 未检测到有效的线条字笔画图元，操作终止。\n");
                    return;
                }

                if (plan.IgnoredLongStrokeCount > 0)
                {
                    ed.WriteMessage($"\n[墨鼠天正] 注意：{plan.IgnoredLongStrokeCount} 笔超长线未参与 OCR；审查窗会提示检查它们是否属于字形笔画。\n");
                }

                ed.WriteMessage($"\n[墨鼠天正] 已按位置拆成 {plan.Items.Count} 条文字候选。正在进行智能 OCR 识别预填...\n");

                // 本机 OCR 批量预识别并注入候选文本
                var ocrTiming = Stopwatch.StartNew();
                // An OCR failure is reported and the command goes on to manual review with the
                // items unfilled, instead of aborting.
                try
                {
                    var ocrResults = Drarazo.GstarCAD.Legacy.Tianzheng.TianzhengOcrRecognitionService.RecognizeCandidates(doc.Database, plan.Items);
                    // A null or empty OCR result leaves the items as grouped and prints nothing.
                    if (ocrResults != null && ocrResults.Count > 0)
                    {
                        // Apply fills the matched items in place and returns how many it filled,
                        // which is the number reported.
                        int filledCount = Drarazo.Core.Processing.Tianzheng.TianzhengRecognitionApplier.Apply(plan.Items, ocrResults);
                        ed.WriteMessage($"[墨鼠天正] ⚡ 自动识字完成，已预填 {filledCount} 处候选文字及可信度分级。\n");
                    }
                }
                catch (System.Exception ocrEx)
                {
                    ed.WriteMessage($"[墨鼠天正] OCR 引擎暂不可用 ({ocrEx.Message})，直接进入人工审查。\n");
                }
                finally
                {
                    ocrTiming.Stop();
                }

                bool? dialogResult = false;
                TianzhengWritebackDialog? dialog = null;
                try
                {
                    // The dialog receives the plan, already prefilled by OCR, together with the
                    // class's _apiClient.
                    dialog = new TianzhengWritebackDialog(plan, _apiClient);

                    // timing stops before the modal window opens, so the reported figure leaves
                    // out review and translation time.
                    timing.Stop();
                    ed.WriteMessage($"[墨鼠天正] 本次批量处理计时：{plan.Items.Count} 组；几何分组 {groupingTiming.Elapsed.TotalSeconds:F2} 秒，栅格化与 OCR {ocrTiming.Elapsed.TotalSeconds:F2} 秒，审查窗弹出前共 {timing.Elapsed.TotalSeconds:F2} 秒（不含人工复核与翻译）。\n");

                    dialogResult = Gssoft.Gscad.ApplicationServices.Core.Application.ShowModalWindow(dialog);
                }
                finally
                {
                    // The candidate overlay is cleared in finally, so it goes away whether the
                    // dialog is confirmed, cancelled or throws.
                    Drarazo.GstarCAD.Legacy.Tianzheng.TianzhengCandidateOverlay.Clear();
                }

                // The command goes on only if the dialog returned true and produced a confirmed
                // plan. Any other outcome leaves the drawing unchanged.
                if (dialogResult != true || dialog == null || dialog.ConfirmedPlan == null)
                {
                    ed.WriteMessage("\n[墨鼠天正] 用户取消了置换操作，未对图纸做任何修改。\n");
                    return;
                }

                // The confirmed plan is executed while the document lock is held.
                using (doc.LockDocument())
                {
                    var result = Drarazo.GstarCAD.Legacy.Tianzheng.TianzhengWritebackExecutor.Execute(doc.Database, dialog.ConfirmedPlan);
                    if (result.Success)
                    {
                        ed.WriteMessage($"\n[墨鼠天正] 🎉 成功置换 {result.AppliedCount} 处线条字！\n  - 原始笔画: {result.BackedUpStrokeCount} 个实体已转移至隐藏备份层 [{dialog.ConfirmedPlan.BackupLayerName}]\n  - 新生文本: {result.CreatedEntityHandles.Count} 个原生实体已就绪\n  - 灾备可逆: 随时按 U 或 Ctrl+Z 即可一键恢复原状。\n");
                        // Regen redraws the view so the new text entities show at once.
                        ed.Regen();
                    }
                    else
                    {
                        ed.WriteMessage($"\n[墨鼠天正] ❌ 置换执行失败: {result.ErrorMessage}\n");
                        // Each validation error from the executor prints on its own line under the
                        // failure message.
                        if (result.ValidationErrors != null && result.ValidationErrors.Count > 0)
                        {
                            foreach (var reason in result.ValidationErrors)
                            {
                                ed.WriteMessage($"  • 拦截原因: {reason}\n");
                            }
                        }
                    }
                }
            }
            catch (System.Exception ex)
            {
                // Any exception ends the command with its message printed and is not rethrown.
                ed.WriteMessage($"\n[墨鼠天正] 命令执行异常: {ex.Message}\n");
            }
        }
    }
}
