/*
 * Translates one DWG file in a batch run and reports the outcome as a BatchFileResult. Files that
 * are open in the editor or marked read-only are skipped. Otherwise the drawing is read into a
 * side database, its text is scanned and merged into clusters, and unsupported kinds are filtered
 * out. Remaining text is filled from the local glossary and then the cloud job, and a writeback
 * plan is built, validated and executed. The result is saved in place through a staging file or as
 * a new copy, and the cloud job is then confirmed. Every exit reports its phase through
 * persistEvidence, and a BatchEvidenceWriteException from it is always rethrown.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

using Gssoft.Gscad.ApplicationServices;
using Gssoft.Gscad.DatabaseServices;
using Gssoft.Gscad.EditorInput;
using Gssoft.Gscad.Geometry;
using Gssoft.Gscad.Runtime;

using Drarazo.Core.Network;
using Drarazo.Core.Processing;
using Drarazo.Core.Models.Contracts;
using DialogResult = Gssoft.Gscad.Windows.DialogResult;
using Exception = System.Exception;

namespace Drarazo.GstarCAD.Legacy
{
    public partial class PluginCommands
    {
        /// <summary>Translates one DWG of a batch run and returns its result.</summary>
        private BatchFileResult TranslateOneDrawing(
            string path,
            TranslationOptions options,
            string configHash,
            bool autoSave,
            string copyDir,
            Editor ed,
            Document baseDoc,
            Action<Action<BatchRetryEvidence>> persistEvidence)
        {
            // Every exit path below calls persistEvidence. A null callback is therefore rejected
            // before any file is opened or any job is created.
            if (persistEvidence == null) throw new ArgumentNullException("persistEvidence");

            // Status starts as failed. Only the skip and success branches overwrite it, so any
            // path that returns without setting it reports a failure.
            var detail = new BatchFileResult
            {
                FileName = Path.GetFileName(path),
                Status = "失败",
            };
            // These instance fields are reset on every call, so a previous drawing's job, applied
            // ids or fingerprint never carry into this drawing's commit.
            this.job = null;
            // Set to !autoSave only after a successful writeback. False means the original file is
            // replaced, and true means a separate copy is written to copyDir.
            var saveToCopyDir = false;
            // receiptOk is true only when writeback succeeded, and it alone decides whether the
            // save block does anything.
            var receiptOk = false;
            string receiptErr = null;
            // Becomes true only when confirmation fails with one of the two local-receipt error
            // codes. That choice selects the "manual check" status text instead of the "cloud
            // pending" text.
            var credentialRejected = false;
            var jobWriteCommitted = false;
            commitAppliedItemCount = 0;
            commitAppliedItemIds = new List<string>();
            commitDrawingFingerprint = null;
            var skippedUnchanged = 0;
            // Once true, later failures no longer cancel the cloud job, because an output file may
            // already exist and credits may be due.
            var saveMayHaveStarted = false;
            var readOnlyNotes = new List<string>();
            try
            {
                // Both sides go through SafeFullPath and are compared ignoring case. For example,
                // "C:\A\x.dwg" and "c:\a\X.DWG" count as the same file.
                var sourceFullPath = SafeFullPath(path);
                foreach (Document openDoc in Gssoft.Gscad.ApplicationServices.Core.Application.DocumentManager)
                {
                    if (openDoc != null && string.Equals(SafeFullPath(openDoc.Name), sourceFullPath, StringComparison.OrdinalIgnoreCase))
                    {
                        // A drawing already open in the editor is skipped rather than read a
                        // second time into a side database.
                        detail.Status = "跳过";
                        detail.ErrorCode = "open_in_cad";
                        persistEvidence(e => e.phase = "failed");
                        return detail;
                    }
                }
            }
            catch (BatchEvidenceWriteException) { throw; }
            catch (Exception ex) { throw new InvalidOperationException("OPEN_DOCUMENT_CHECK_FAILED", ex); }
            // This sits outside any try, so a missing file or an access error from GetAttributes
            // propagates to the caller instead of becoming a per-file result.
            if ((File.GetAttributes(path) & FileAttributes.ReadOnly) != 0)
            {
                detail.Status = "跳过";
                detail.ErrorCode = "read_only";
                persistEvidence(e => e.phase = "failed");
                return detail;
            }
            Database db = null;
            EnterpriseSettings enterprise = null;
            try
            {
                // For enterprise settings, a lease is taken before the file is read. Running the
                // async call through Task.Run and blocking on it keeps its continuations off the
                // calling thread's synchronization context.
                enterprise = EnterpriseSettings.Load();
                if (enterprise.Enabled)
                    Task.Run(() => this.AcquireLeaseAsync(enterprise, CancellationToken.None)).GetAwaiter().GetResult();
                // Creates an empty database with no default drawing and no document. ReadDwgFile
                // then loads the file with shared read access.
                db = new Database(false, true);
                db.ReadDwgFile(path, FileOpenMode.OpenForReadAndAllShare, false, null);
            }
            catch (Exception ex)
            {
                // Open failures keep the exception type in the code, for example
                // "open_failed:IOException". Status stays failed, and the half-created database is
                // disposed.
                detail.ErrorCode = "open_failed:" + ex.GetType().Name;
                try { db?.Dispose(); } catch { }
                persistEvidence(e => e.phase = "failed");
                return detail;
            }

            try
            {
                // The id, the options and the evidence callback are stored on the instance before
                // the blank check, so they are set even for a drawing that fails here.
                var drawingId = CadDrawingIdentity.ResolveDrawingId(db, null);
                batchOptions = options;
                batchDrawingId = drawingId;
                batchEvidence = persistEvidence;
                // A blank id fails the drawing. The nested else chain then falls through to the
                // save block with receiptOk still false, so nothing is written.
                if (string.IsNullOrWhiteSpace(drawingId))
                {
                    detail.ErrorCode = "no_drawing_id";
                    persistEvidence(e => e.phase = "failed");
                }
                else
                {
                var ids = CollectAllTextIds(db);
                if (_batchProgress != null) _batchProgress.Phase("正在扫描文字与分析排版");
                // The boolean argument is passed as true for batch scans. The skip summary
                // describes content the scanner left out and is reused in the log, the error codes
                // and the notes.
                var scanResult = SelectionTextExtractor.ExtractFromSelection(db, ids, true);
                var skipSummary = scanResult.GetBlockSkipSummary();
                if (!string.IsNullOrEmpty(skipSummary))
                    BWrite(ed, string.Format("\n[译图CAD-批量] {0}：{1}\n", Path.GetFileName(path), skipSummary));
                // 复制独立集合，避免后续排版分析（JoinRowWords 等）误改
                // ScanExtractionResult 中缓存的原始 unit——扫描之后的写回依赖它保持未改动。
                var preparedUnits = new List<TranslationUnit>();
                if (scanResult.TranslationUnits != null)
                {
                    foreach (var u in scanResult.TranslationUnits)
                    {
                        // Null units from the scanner are dropped before cloning.
                        if (u == null) continue;
                        preparedUnits.Add(CloneTranslationUnit(u));
                    }
                }
                var units = preparedUnits;

                // No usable text means a skip. The skip summary is appended after "；", for example
                // "no_text；<summary>".
                if (units.Count == 0)
                {
                    detail.Status = "跳过";
                    detail.ErrorCode = "no_text" +
                        (string.IsNullOrEmpty(skipSummary) ? "" : "；" + skipSummary);
                    persistEvidence(e => e.phase = "failed");
                    receiptOk = false;
                }
                else
                {
                var mergeOpts = new ContractMergeOptions();
                // Ruling lines are handed to the merge step only when the scan found some.
                // Otherwise the merge options keep their defaults.
                if (scanResult.RulingLines != null && scanResult.RulingLines.Count > 0)
                    mergeOpts.RulingLines = scanResult.RulingLines;
                // Joining row words may replace the list. The graph and the clusters are built
                // from the joined list, and the clusters are what later get written back.
                units = ContractMergeGraphBuilder.JoinRowWords(units, mergeOpts);
                var graph = ContractMergeGraphBuilder.BuildGraph(units, mergeOpts);
                // sourceUnits holds the very cluster objects, not copies. Translations applied to
                // sourceUnits later are therefore visible when the clusters are turned into a
                // plan.
                var clusters = ContractMergeGraphBuilder.ClusterUnits(units, graph);
                var sourceUnits = new List<TranslationUnit>();
                var skippedAttributes = 0;
                var bilingualDimUnsupported = 0;
                var bilingualLeaderUnsupported = 0;
                foreach (var cluster in clusters)
                {
                    if (cluster == null) continue;
                    if (cluster.UnitType == TranslationUnitType.Dimension && options.WriteMode == WritebackMode.Bilingual)
                    {
                        // 批量 CLI 只能按组合顺序写回；对尺寸标注追加译文会把译文写进原文几何/里层数值串。
                        cluster.ShouldTranslate = ShouldTranslateDecision.Skip;
                        cluster.TranslatedText = string.Empty;
                        AddBatchReviewDetail(detail, cluster, "bilingual_dimension_annotation_unsupported");
                        bilingualDimUnsupported++;
                        continue;
                    }
                    // Multileader text gets the same treatment as dimensions in bilingual mode. It
                    // is kept as original, recorded for review and counted separately.
                    if (cluster.UnitType == TranslationUnitType.MLeader && options.WriteMode == WritebackMode.Bilingual)
                    {
                        cluster.ShouldTranslate = ShouldTranslateDecision.Skip;
                        cluster.TranslatedText = string.Empty;
                        AddBatchReviewDetail(detail, cluster, "bilingual_leader_text_unsupported");
                        bilingualLeaderUnsupported++;
                        continue;
                    }
                    // && binds tighter than ||. Attribute definitions are therefore always
                    // skipped, while block attributes are skipped only in bilingual mode or when
                    // SafeSingleLineAttribute rejects them.
                    if (cluster.UnitType == TranslationUnitType.AttributeDefinition || cluster.UnitType == TranslationUnitType.BlockAttribute &&
                        (options.WriteMode == WritebackMode.Bilingual || !SafeSingleLineAttribute(db, cluster)))
                    {
                        cluster.ShouldTranslate = ShouldTranslateDecision.Skip;
                        cluster.TranslatedText = string.Empty;
                        AddBatchReviewDetail(detail, cluster, "unsupported_attribute_writeback");
                        skippedAttributes++;
                        continue;
                    }
                    // The decision engine sets ShouldTranslate. Only Translate clusters get format
                    // protection and enter sourceUnits; every other cluster has its translation
                    // cleared so writeback leaves it unchanged.
                    ContractTranslationDecisionEngine.Apply(cluster, options.TargetLang, options.SourceLang);
                    if (cluster.ShouldTranslate == ShouldTranslateDecision.Translate)
                    {
                        ContractTranslationItemMapper.ApplyFormatProtection(cluster);
                        sourceUnits.Add(cluster);
                    }
                    else cluster.TranslatedText = string.Empty;
                }
                // These notes later turn a success into "成功(有跳过)" and end up in ErrorCode.
                if (bilingualDimUnsupported > 0)
                    readOnlyNotes.Add(string.Format("尺寸标注说明{0}条仅支持交互翻译，批量保留原文且不计费", bilingualDimUnsupported));
                if (bilingualLeaderUnsupported > 0)
                    readOnlyNotes.Add(string.Format("多重引线文字{0}条仅支持替换模式，双语模式保留原文且不计费", bilingualLeaderUnsupported));
                if (skippedAttributes > 0)
                    BWrite(ed, string.Format(
                        "\n[译图CAD-批量] {0}：安全跳过 {1} 条不支持的块属性/属性定义（常量/字段/外参/锁定/双语、超长或不安全多行、或 ATTDEF，未送云、不计费）；护栏内单行及安全多行属性仍会翻译。\n",
                        Path.GetFileName(path), skippedAttributes));
                // This is set here for the early-skip case and set again after the manual-review
                // units are removed.
                detail.SourceCount = sourceUnits.Count;
                if (sourceUnits.Count == 0)
                {
                    detail.Status = "跳过";
                    // The multileader count is not part of this code. A drawing with only
                    // multileaders skipped therefore reports plain "nothing_to_translate". With 3
                    // attributes and no dimensions the code is
                    // "nothing_to_translate_review:属性3条，尺寸说明0条需人工复核".
                    detail.ErrorCode = skippedAttributes > 0 || bilingualDimUnsupported > 0
                        ? string.Format("nothing_to_translate_review:属性{0}条，尺寸说明{1}条需人工复核", skippedAttributes, bilingualDimUnsupported)
                        : "nothing_to_translate";
                    if (!string.IsNullOrEmpty(skipSummary)) detail.ErrorCode += "；" + skipSummary;
                    persistEvidence(e => e.phase = "failed");
                    receiptOk = false;
                }
                else
                {
                var bilingual = options.WriteMode == WritebackMode.Bilingual;
                foreach (var unit in sourceUnits)
                {
                    // Review details are recorded before the exclusion. A per-cell
                    // "table_cell_review_reason" in the metadata takes priority, then the
                    // bilingual-table reason, then "unsupported_writeback_type".
                    if (ContractWritebackPlanBuilder.RequiresManualReview(unit, bilingual))
                    {
                        string reviewReason = null;
                        if (unit != null && unit.Metadata != null)
                            unit.Metadata.TryGetValue("table_cell_review_reason", out reviewReason);
                        AddBatchReviewDetail(
                            detail,
                            unit,
                            !string.IsNullOrWhiteSpace(reviewReason)
                                ? reviewReason
                                : ((bilingual && unit != null && unit.UnitType == TranslationUnitType.BilingualTable)
                                    ? "bilingual_table_requires_review"
                                    : "unsupported_writeback_type"));
                    }
                }
                // The returned count is the number of units taken out of sourceUnits, which is why
                // SourceCount is recomputed straight after.
                var manualReviewUnsupportedCount = ContractWritebackPlanBuilder.ExcludeManualReviewUnits(
                    sourceUnits,
                    bilingual);
                detail.SourceCount = sourceUnits.Count;
                if (manualReviewUnsupportedCount > 0)
                {
                    BWrite(ed, string.Format(
                        "\n[译图CAD-批量] {0}：{1} 条需人工复核的对象保留原文且不计费{2}；其余 {3} 条继续处理。\n",
                        Path.GetFileName(path),
                        manualReviewUnsupportedCount,
                        bilingual ? "（含双语表格限制）" : string.Empty,
                        sourceUnits.Count));
                    readOnlyNotes.Add(string.Format(
                        "需人工复核{0}条，保留原文且不计费",
                        manualReviewUnsupportedCount));
                }
                if (sourceUnits.Count == 0)
                {
                    detail.Status = "跳过";
                    // The invariant culture keeps the count free of culture-specific formatting,
                    // for example "writeback_review_required:4".
                    detail.ErrorCode = "writeback_review_required:" + manualReviewUnsupportedCount.ToString(System.Globalization.CultureInfo.InvariantCulture);
                    persistEvidence(e => e.phase = "failed");
                    receiptOk = false;
                }
                else
                {
                // 先本地查术语，剩余送云端翻译；本地译文按 UnitId 直接填回 unit
                var glossary = LocalGlossaryManager.Instance;
                // The lookup probes ProtectedText when it is present, otherwise SourceText. Hits
                // are keyed by UnitId with ordinal comparison, and misses go to the cloud batch.
                var localGlossaryEnabled = options.EnableLocalGlossary;
                var localTranslations = new Dictionary<string, string>(StringComparer.Ordinal);
                var apiBatch = new List<TranslationUnit>();
                if (localGlossaryEnabled)
                {
                    string hit = null;
                    foreach (var unit in sourceUnits)
                    {
                        var probe = !string.IsNullOrEmpty(unit.ProtectedText) ? unit.ProtectedText : unit.SourceText;
                        if (glossary.TryLookup(probe, options.SourceLang, options.TargetLang, options.Domain, out hit))
                            localTranslations[unit.UnitId] = hit;
                        else apiBatch.Add(unit);
                    }
                }
                else
                {
                    apiBatch.AddRange(sourceUnits);
                }

                // For local-only enterprise settings, units without a glossary hit are marked Skip
                // and cleared, and the cloud batch is emptied. No quote or job is made, and only
                // glossary hits are written.
                if (enterprise.Enabled && enterprise.LocalOnly)
                {
                    foreach (var remaining in apiBatch)
                    {
                        remaining.ShouldTranslate = ShouldTranslateDecision.Skip;
                        remaining.TranslatedText = string.Empty;
                    }
                    apiBatch.Clear();
                }

                if (apiBatch.Count > 0)
                {
                    if (_batchProgress != null) _batchProgress.Phase("正在获取云端报价");
                    // quotedItems and quote are instance fields set here. The settlement check
                    // throws before any job is created, so the outer catch records the failure
                    // with this.job still null.
                    quotedItems = ContractTranslationItemMapper.PrepareApiPayloads(apiBatch);
                    quote = Task.Run(this.GetBatchQuoteAsync).GetAwaiter().GetResult();
                    if (!enterprise.Enabled && !string.Equals(quote.settlement_version, "item-v1", StringComparison.Ordinal))
                        throw new InvalidOperationException("服务端暂未启用逐条计费保护，本图未创建翻译任务、未冻结或扣除积分。请稍后更新服务端后重试。");
                    if (_batchProgress != null) _batchProgress.Phase("正在云端翻译，请等待（含排队时间）");
                    // After this call, this.job is checked: existing job paths are confirmed in
                    // the evidence only when a job with a non-blank id is present.
                    BatchPathPolicy.PersistThenSideEffect(SaveBatchJob, DeleteBatchJob);
                    if (this.job != null && !string.IsNullOrWhiteSpace(this.job.id))
                        persistEvidence(ConfirmExistingJobPaths);
                    // Cloud results are matched onto the cloud batch only. When no job exists,
                    // null is passed as the item list.
                    ContractTranslationItemMapper.ApplyTranslations(apiBatch, this.job != null ? this.job.items : null);
                    // Counts units that the mapper switched to Skip because the returned text was
                    // unchanged or empty. These keep their original text and appear as a note.
                    skippedUnchanged = apiBatch.Count(u =>
                        u != null &&
                        u.ShouldTranslate == ShouldTranslateDecision.Skip &&
                        u.DecisionTrace != null &&
                        u.DecisionTrace.Decisions != null &&
                        u.DecisionTrace.Decisions.Any(d =>
                            d != null &&
                            (d.Reason == "unchanged_translation_kept_original" ||
                             d.Reason == "empty_translation_kept_original")));
                    // At this stage the points are the reserved amount. After a confirmed commit
                    // they are replaced by committed_points.
                    detail.Points = this.job != null ? this.job.reserved_points : 0;
                }
                if (localTranslations.Count > 0)
                {
                    // Glossary hits are wrapped as TranslatedItemData with item_id set to UnitId,
                    // so they go through the same mapper as cloud results. Iterating sourceUnits
                    // keeps the drawing order.
                    var localBatch = new List<TranslationUnit>();
                    var localItems = new List<TranslatedItemData>();
                    foreach (var unit in sourceUnits)
                    {
                        string localText;
                        if (localTranslations.TryGetValue(unit.UnitId, out localText))
                        {
                            localBatch.Add(unit);
                            localItems.Add(new TranslatedItemData { item_id = unit.UnitId, translated_text = localText });
                        }
                    }
                    ContractTranslationItemMapper.ApplyTranslations(localBatch, localItems);
                }

                var bilingualMode = options.WriteMode == WritebackMode.Bilingual;
                // A non-positive HeightScale counts as 1. Heights change only when the scale
                // differs from 1 by more than 0.001, for example 2.5 × 0.8 = 2.0.
                var heightScale = options.HeightScale > 0 ? options.HeightScale : 1;
                foreach (var cluster in clusters)
                {
                    if (cluster == null) continue;
                    // In bilingual mode, cluster types that are not appended on a translation
                    // layer get source plus separator plus translation. MText and bilingual tables
                    // use a newline and other types a space, so "门" and "Door" give "门 Door".
                    if (bilingualMode && !string.IsNullOrEmpty(cluster.TranslatedText)
                        && !ContractWritebackExecutor.UseTransLayerAppend(cluster.UnitType))
                    {
                        var sep = cluster.UnitType == TranslationUnitType.MText ||
                                  cluster.UnitType == TranslationUnitType.BilingualTable ? "\n" : " ";
                        cluster.TranslatedText = cluster.SourceText + sep + cluster.TranslatedText;
                    }
                    if (Math.Abs(heightScale - 1.0) > 0.001 && cluster.TextHeight > 0)
                        cluster.TextHeight = cluster.TextHeight * heightScale;
                }

                if (_batchProgress != null) _batchProgress.Phase("正在检查译文与准备写回");
                WritebackPlan plan;
                try
                {
                    // The plan is built from every cluster, including skipped ones. A non-positive
                    // DownOffsetRatio falls back to 1.0, and the target colour is stamped onto the
                    // finished plan.
                    plan = ContractWritebackPlanBuilder.BuildPlan(
                        clusters,
                        drawingId: drawingId,
                        planId: null,
                        bilingualAppend: bilingualMode,
                        bilingualPosition: options.Position.ToString(),
                        offsetRatio: options.DownOffsetRatio > 0 ? options.DownOffsetRatio : 1.0);
                    StampTargetColor(plan, options.ColorIndex);
                }
                catch (Exception planEx)
                {
                    // A plan failure routes the job through ApplyCancelEvidence, and the returned
                    // note is appended to the error code.
                    var cancelNote = ApplyCancelEvidence(this.job, "构建写回计划失败: " + planEx.Message,
                        persistEvidence);
                    detail.ErrorCode = "plan_build_failed" + cancelNote;
                    receiptOk = false;
                    plan = null;
                }

                if (plan != null)
                {
                var validation = ContractWritebackPlanValidator.Validate(plan, drawingId);
                // Writeback runs only when the plan is both valid and executable. Otherwise the
                // block reason goes into "validate:<reason>" and the job is cancelled.
                if (!validation.IsValid || !validation.CanExecute)
                {
                    var reason = validation.GetExecutionBlockReason();
                    var cancelNote = ApplyCancelEvidence(this.job, "校验失败: " + reason, persistEvidence);
                    detail.ErrorCode = "validate:" + reason + cancelNote;
                    receiptOk = false;
                }
                else
                {
                // For enterprise settings the lease is acquired again right before the drawing is
                // modified, since the cloud step may have taken a long time.
                if (enterprise.Enabled)
                    Task.Run(() => this.AcquireLeaseAsync(enterprise, CancellationToken.None)).GetAwaiter().GetResult();
                if (_batchProgress != null) _batchProgress.Phase("正在写回译文");
                // Objects on locked layers are skipped and counted rather than failing the
                // drawing. Shared dynamic-block text is written: the batch's confirmation consented.
                var execResult = ContractWritebackExecutor.Execute(db, plan, true);
                if (!execResult.Success)
                {
                    // A failed writeback cancels the job, and a missing message is reported as
                    // "unknown".
                    var cancelNote = ApplyCancelEvidence(this.job, execResult.ErrorMessage, persistEvidence);
                    detail.ErrorCode = "writeback:" + (execResult.ErrorMessage ?? "unknown") + cancelNote;
                    receiptOk = false;
                }
                else
                {
                // Success is set first. Any collected note then downgrades it to "成功(有跳过)", with
                // all notes joined by "；" into ErrorCode.
                detail.AppliedCount = execResult.AppliedCount;
                detail.Status = "成功";
                    if (skippedAttributes > 0)
                        readOnlyNotes.Add(string.Format("属性文字安全跳过{0}条（未计费）", skippedAttributes));
                    if (!string.IsNullOrEmpty(skipSummary))
                        readOnlyNotes.Add(skipSummary);
                    if (execResult.SkippedCount > 0)
                        readOnlyNotes.Add(string.Format("锁定层跳过{0}条（解锁后重翻）", execResult.SkippedCount));
                    if (skippedUnchanged > 0)
                        readOnlyNotes.Add(string.Format("未译原文跳过{0}条，保留原文且不计费", skippedUnchanged));
                    if (readOnlyNotes.Count > 0)
                    {
                        detail.Status = "成功(有跳过)";
                        detail.ErrorCode = string.Join("；", readOnlyNotes.ToArray());
                    }
                    // A commit is confirmed only when a cloud job exists. Glossary-only or
                    // local-only drawings save without a server receipt.
                    jobWriteCommitted = this.job != null;
                    commitAppliedItemCount = execResult.AppliedCount;
                    if (this.job != null)
                    {
                        var sentIds = new HashSet<string>((this.job.items ?? new List<TranslatedItemData>())
                            .Where(item => item != null && !string.IsNullOrWhiteSpace(item.item_id))
                            .Select(item => item.item_id), StringComparer.Ordinal);
                        // Applied unit ids are kept only if they are job item ids, with duplicates
                        // removed and then sorted ordinally. Glossary hits are therefore excluded:
                        // applied {b, a, L1, a} with job items {a, b, c} gives [a, b].
                        commitAppliedItemIds = execResult.AppliedUnitIds
                            .Where(sentIds.Contains)
                            .Distinct(StringComparer.Ordinal)
                            .OrderBy(id => id, StringComparer.Ordinal)
                            .ToList();
                    }
                    commitDrawingFingerprint = drawingId;
                    saveToCopyDir = !autoSave;
                    receiptOk = true;
                }
                }
                }
                }
                }
                }
                }

                // This block is reached for every outcome except a thrown exception, but it acts
                // only when writeback succeeded.
                try
                {
                    if (receiptOk)
                    {
                        if (_batchProgress != null) _batchProgress.Phase("正在保存翻译结果");
                        // The evidence is recorded before anything is written. A failure during
                        // the write therefore still leaves "may_have_started", and the job is not
                        // cancelled.
                        persistEvidence(e => { e.phase = "save"; e.persistence = "may_have_started"; if (e.submission == "returned") e.cancel = "not_requested"; });
                        saveMayHaveStarted = true;
                        if (!saveToCopyDir)
                        {
                            try
                            {
                                // Marker stamping errors are swallowed, so a marker problem never
                                // blocks saving the translated drawing. The flag is true only when
                                // no note was collected.
                                StampBatchMarker(db, configHash, readOnlyNotes.Count == 0);
                            }
                            catch
                            {
                            }

                            // The in-place save writes a staging file next to the original, for
                            // example "x.dwg.drarazo-staging-<32 hex>.dwg". The original is
                            // replaced only after that save succeeds.
                            var tempPath = path + ".drarazo-staging-" + Guid.NewGuid().ToString("N") + ".dwg";
                            var saveError = string.Empty;
                            var saveOk = TrySaveDrawing(db, tempPath, out saveError);
                            if (saveOk)
                            {
                                // The database was read from the original file. It is closed and
                                // disposed before the replacement, and nulling it stops the
                                // finally block from disposing it again.
                                try { db.CloseInput(true); } catch { }
                                try { db.Dispose(); } catch { }
                                db = null;
                                saveOk = TryReplaceOriginal(tempPath, path, out saveError);
                            }
                            // Either a staging or a replacement error is thrown here and turned
                            // into "save_failed" by the catch below.
                            if (!saveOk)
                                throw new InvalidOperationException(saveError);
                            detail.OutputFile = path;
                            persistEvidence(e => e.persistence = "saved");
                        }
                        else
                        {
                            // The copy directory must already exist. Reparse points are rejected
                            // both before staging and again before the final commit.
                            if (string.IsNullOrEmpty(copyDir) || !Directory.Exists(copyDir))
                                throw new IOException("OUTPUT_DIRECTORY_MISSING");
                            var outDir = copyDir;
                            BatchPathPolicy.RejectReparse(outDir);
                            var outPath = Path.Combine(outDir, Path.GetFileNameWithoutExtension(path) + ".drarazo.dwg");
                            // Existing output is never overwritten. A file or directory of that
                            // name fails the drawing. Example: "plan.dwg" becomes
                            // "plan.drarazo.dwg".
                            if (File.Exists(outPath) || Directory.Exists(outPath))
                                throw new IOException("OUTPUT_ALREADY_EXISTS: " + outPath);
                            try
                            {
                                StampBatchMarker(db, configHash, readOnlyNotes.Count == 0);
                            }
                            catch
                            {
                            }

                            // The copy is staged inside the output directory. If the commit fails,
                            // the staged file is left there and its path is reported.
                            var stagedPath = Path.Combine(outDir, ".drarazo-staging-" + Guid.NewGuid().ToString("N") + ".dwg");
                            var saveError = string.Empty;
                            if (!TrySaveDrawing(db, stagedPath, out saveError))
                                throw new InvalidOperationException(saveError + "；暂存路径：" + stagedPath);
                            BatchPathPolicy.RejectReparse(outDir);
                            try
                            {
                                BatchPathPolicy.CommitStagedFile(stagedPath, outPath);
                            }
                            catch (Exception ex)
                            {
                                throw new IOException("OUTPUT_COMMIT_FAILED; 暂存结果保留于：" + stagedPath, ex);
                            }
                            detail.OutputFile = outPath;
                            persistEvidence(e => e.persistence = "saved");
                        }
                        if (jobWriteCommitted && this.job != null)
                        {
                            if (_batchProgress != null) _batchProgress.Phase("正在核对保存结果与积分回执");
                            // The commit policy is written to the evidence before the server is
                            // asked, so a crash during the request leaves a record of what was to
                            // be confirmed.
                            persistEvidence(this.ConfirmCommitPolicy);
                            try
                            {
                                var saved = Task.Run(() => this.UpdateBatchJobAsync()).GetAwaiter().GetResult();
                                // A null reply counts as 0 points. Only a successful reply marks
                                // the receipt as confirmed and the phase as completed.
                                detail.Points = saved != null ? saved.committed_points : 0;
                                persistEvidence(e => { e.receipt = "confirmed"; e.phase = "completed"; });
                                BWrite(ed, string.Format(
                                    "\n[译图CAD-批量] {0}：DWG 文件已保存，服务端已确认结算。任务编号 {1}。\n",
                                    Path.GetFileName(path), this.job.id));
                            }
                            catch (BatchEvidenceWriteException) { throw; }
                            catch (DrarazoApiException drarazoApiEx)
                            {
                                // Only the two local-receipt codes count as a manual-check case.
                                // Every other API error, like any other exception, is treated as a
                                // recoverable pending confirmation.
                                var localReceiptProblem =
                                    string.Equals(drarazoApiEx.ErrorCode, "LOCAL_COMMIT_RECEIPT_SAVE_FAILED", StringComparison.OrdinalIgnoreCase) ||
                                    string.Equals(drarazoApiEx.ErrorCode, "LOCAL_COMMIT_RECEIPT_CONFLICT", StringComparison.OrdinalIgnoreCase);
                                receiptErr = localReceiptProblem
                                    ? "本地写回回执未能保存或与旧回执冲突，云端确认未发送，需人工核查；任务编号：" + this.job.id
                                    : "云端写回确认待恢复；可运行 MSRECOVER；任务编号：" + this.job.id;
                                credentialRejected = localReceiptProblem;
                                BWrite(ed, string.Format(localReceiptProblem
                                    ? "\n[译图CAD-批量] {0}：DWG 文件已保存，但本地回执异常且云端确认未发送；积分结算状态待核查。不要重复翻译或改图，请保留任务编号 {1} 联系支持。\n"
                                    : "\n[译图CAD-批量] {0}：DWG 文件已保存，但云端确认暂未完成；积分结算状态待核查。不要重复翻译或改图，可运行 MSRECOVER；任务编号 {1}。\n",
                                    Path.GetFileName(path), this.job.id));
                            }
                            catch (Exception)
                            {
                                receiptErr = "云端写回确认待恢复；可运行 MSRECOVER；任务编号：" + this.job.id;
                                BWrite(ed, string.Format(
                                    "\n[译图CAD-批量] {0}：DWG 文件已保存，但云端确认暂未完成；积分结算状态待核查。不要重复翻译或改图，可运行 MSRECOVER；任务编号 {1}。\n",
                                    Path.GetFileName(path), this.job.id));
                            }
                            // The file is already saved, so the status stays a success variant.
                            // For example, notes present with a pending confirmation give
                            // "成功(有跳过/云端待确认)".
                            if (!string.IsNullOrEmpty(receiptErr))
                            {
                                detail.Status = credentialRejected
                                    ? (readOnlyNotes.Count > 0 ? "成功(有跳过/回执需人工核查)" : "成功(回执需人工核查)")
                                    : (readOnlyNotes.Count > 0 ? "成功(有跳过/云端待确认)" : "成功(云端待确认)");
                                detail.ErrorCode = string.IsNullOrEmpty(detail.ErrorCode)
                                    ? receiptErr
                                    : (detail.ErrorCode + "；" + receiptErr);
                            }
                        }
                    }
                }
                catch (BatchEvidenceWriteException) { throw; }
                catch (Exception saveEx)
                {
                    // If saving may have started, the job is left uncancelled and its id is
                    // reported, or "无" when there is none. Otherwise the job is cancelled through
                    // ApplyCancelEvidence.
                    var paidNote = saveMayHaveStarted
                        ? "；保存可能已发生，未取消云端任务，请核对输出、任务及积分后处理；任务编号：" + (this.job != null ? this.job.id : "无")
                        : ApplyCancelEvidence(this.job, "存盘失败: " + saveEx.Message, persistEvidence);
                    detail.Status = "失败";
                    // The message is shortened to 160 characters, and any pending receipt note is
                    // kept in the code.
                    detail.ErrorCode = "save_failed:" + saveEx.GetType().Name + ":" +
                        ShortenForReport(saveEx.Message, 160) +
                        (string.IsNullOrEmpty(receiptErr) ? string.Empty : "；" + receiptErr) + paidNote;
                }

                // Every success variant starts with "成功". Completion is recorded only when the
                // file was saved and the receipt is not "unknown", and not again if it is already
                // completed.
                if (detail.Status != null && detail.Status.StartsWith("成功", StringComparison.Ordinal))
                {
                    if (detail.RetryEvidence == null || detail.RetryEvidence.phase != "completed")
                        persistEvidence(e => { if (e.persistence == "saved" && e.receipt != "unknown") e.phase = "completed"; });
                }
                else
                {
                    // Skip and failure outcomes all end as failed, even when an earlier branch
                    // already wrote that phase.
                    persistEvidence(e => e.phase = "failed");
                }
                return detail;
            }
            catch (BatchEvidenceWriteException) { throw; }
            catch (Exception ex)
            {
                // Unexpected errors use the same cancel rule as save failures, keyed on whether
                // saving may have started.
                var paidNote = saveMayHaveStarted
                    ? "；保存可能已发生，未取消云端任务，请核对输出、任务及积分后处理；任务编号：" + (this.job != null ? this.job.id : "无")
                    : ApplyCancelEvidence(this.job, "批量单张异常: " + ex.Message, persistEvidence);
                try
                {
                    // The full exception is appended to a log in the temp directory. Logging
                    // errors are ignored so they cannot hide the real failure.
                    var log = string.Format("[{0}] {1}: {2}{3}",
                        DateTime.Now.ToString("HH:mm:ss"), path, ex.GetType().Name, System.Environment.NewLine + ex.ToString() + System.Environment.NewLine);
                    File.AppendAllText(Path.Combine(Path.GetTempPath(), "drarazo-batch-debug.log"), log);
                }
                catch
                {
                }
                // API errors are prefixed with their code, as "[CODE] message", and the result is
                // cut to 160 characters.
                var rootMsg = ex is DrarazoApiException me ? "[" + me.ErrorCode + "] " + me.Message : ex.Message;
                if (rootMsg != null && rootMsg.Length > 160)
                    rootMsg = rootMsg.Substring(0, 160);
                detail.ErrorCode = "exception:" + ex.GetType().Name + ":" + rootMsg +
                    (string.IsNullOrEmpty(receiptErr) ? string.Empty : "；" + receiptErr) + paidNote;
                return detail;
            }
            finally
            {
                // The finally block runs after every return inside the try as well. It disposes
                // the database unless the in-place save already released and nulled it.
                try { db?.Dispose(); } catch { }
            }
        }
    }
}
