/*
 * Translates one DWG file as a single step of a batch run. It first skips drawings that are open
 * in the editor or marked read-only. It then reads the file into a side database and extracts,
 * merges and routes its text units. Translations come from the local glossary or from a priced
 * cloud job, and the result is written back through a plan that is built, validated and executed.
 * The file is saved through a staging file, and only after that is settlement confirmed with the
 * server. Every phase change goes through the persistEvidence callback, so a later retry can tell
 * how far the drawing got: submit, save, completed or failed. Failures before saving try to cancel
 * the job through ApplyCancelEvidence; failures after saving may have started leave the job alone.
 */
using System;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Drarazo.Core.Processing;
using System.Runtime.InteropServices;

using System.Windows.Forms;
namespace Drarazo.AutoCAD.Legacy 
{
    public partial class PluginCommands
    {
        /// <summary>
        /// Returns a per-file report whose Status, ErrorCode, counts, points and output path feed
        /// the batch summary. autoSave true overwrites the original through a staging file; false
        /// writes a new copy into copyDir. Every catch rethrows BatchEvidenceWriteException
        /// unchanged. A failure to record evidence therefore aborts the batch instead of becoming
        /// one more failed file. persistEvidence receives a mutator that edits the stored retry
        /// evidence; each exit path calls it at least once.
        /// </summary>
        private PluginCommands.BatchFileResult TranslateOneDrawing(string path, Drarazo.Core.Processing.TranslationOptions options, string configHash, bool autoSave, string copyDir, Autodesk.AutoCAD.EditorInput.Editor ed, Autodesk.AutoCAD.ApplicationServices.Document baseDoc, Action<Action<BatchRetryEvidence>> persistEvidence)
        {
            // Receives the result of each glossary hit by ref. The value is copied into lookupMap
            // right after the hit, so only the current lookup's value matters.
            string bestTranslation = null;
            // Checked first because every exit path below, including the early skips, records
            // evidence through this callback.
            if (persistEvidence == null) throw new ArgumentNullException("persistEvidence");
            // Status starts as the failure value. Any return that does not set it explicitly
            // reports the file as failed.
            var res = new PluginCommands.BatchFileResult { FileName = Path.GetFileName(path), Status = "失败" };
            Drarazo.Core.Models.Contracts.WritebackPlan validatedWritebackPlan = null;
            Drarazo.Core.Network.JobResponseData job = null;
            // readyToSave holds the local function's verdict. didSave marks that the save phase
            // began; once true, error paths no longer cancel the cloud job. doSaveAs picks a copy
            // in copyDir over overwriting.
            var readyToSave = false;
            var didSave = false;
            var doSaveAs = false;
            // receiptWarning is filled only when the post-save commit fails. It is appended to
            // ErrorCode and also to the save and exception failure messages.
            string receiptWarning = null;
            bool receiptReviewDetail = false;
            // These commit inputs are captured inside the local function after a successful
            // writeback. They are read only later, when building the settlement request after the
            // DWG is saved.
            bool committed = false;
            int commitAppliedItemCount = 0;
            List<string> commitAppliedItemIds = new List<string>();
            string commitDrawingFingerprint = null;
            int keptOriginalCount = 0;   // 本图：云端译文为空或与原文相同而保留原文的单位数
            // Skip and review remarks gathered along the way. If any exist at success, they become
            // the ErrorCode text, joined with a full-width semicolon, and the status gains the
            // skip suffix.
            var notes = new List<string>();
            try
            {
                // ===== 打开文档检查 =====
                var fullPath = SafeFullPath(path);
                // A drawing already open in the editor is skipped. It is read below with a
                // no-share open mode, so the open document and the side database cannot both hold
                // it. SafeFullPath is applied to both sides, and the comparison ignores case.
                foreach (Autodesk.AutoCAD.ApplicationServices.Document d in Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager)
                {
                    if (d != null && string.Equals(SafeFullPath(d.Name), fullPath, StringComparison.OrdinalIgnoreCase))
                    {
                        res.Status = "跳过";
                        res.ErrorCode = "open_in_cad";
                        // The mutator only sets the phase. No submission or persistence fields are
                        // touched because nothing was sent or written.
                        persistEvidence(evidence => { evidence.phase = "failed"; return; });
                        return res;
                    }
                }
            }
            catch (BatchEvidenceWriteException) { throw; }
            catch (Exception ex)
            {
                // Any other error during the open-document check is wrapped under a fixed message
                // code. Evidence write failures were rethrown just above, so they are not wrapped.
                throw new InvalidOperationException("OPEN_DOCUMENT_CHECK_FAILED", ex);
            }
            // ===== 只读检查 =====
            if ((File.GetAttributes(path) & FileAttributes.ReadOnly) != 0)
            {
                // Read-only files are skipped before any database is opened, lease taken or cloud
                // call made. The in-place path would have to replace this file.
                res.Status = "跳过";
                res.ErrorCode = "read_only";
                persistEvidence(evidence => { evidence.phase = "failed"; return; });
                return res;
            }
            // Declared outside the try so the outer finally can dispose it. The save path sets it
            // to null after closing it itself.
            Database db = null;
            // Loaded once and reused for the lease, job creation, lease refresh and commit
            // routing. Enabled chooses the enterprise gateway over the direct API client
            // everywhere below.
            Drarazo.Core.Network.EnterpriseSettings enterprise = null;
            try
            {
                enterprise = Drarazo.Core.Network.EnterpriseSettings.Load();
                // Task.Run with GetResult blocks this command until the asynchronous lease call
                // finishes. The same 120 argument is passed again when the job is created.
                if (enterprise.Enabled) { Task.Run(() => EnterpriseGateway.AcquireAnonymousJobLease(enterprise, 120, options.AllowMaintenanceWindow)).GetAwaiter().GetResult(); }
                // AutoCAD side database built without a default drawing and without an editor
                // document. It is filled only by ReadDwgFile below.
                db = new Database(false, true);
                // OpenForReadAndWriteNoShare keeps the file locked against other writers while it
                // is processed. The null argument is the password.
                db.ReadDwgFile(path, FileOpenMode.OpenForReadAndWriteNoShare, false, null);
            }
            catch (Exception ex)
            {
                // The error code records only the exception type name, e.g.
                // "open_failed:IOException". A lease failure and a read failure both end here with
                // Status still failed.
                res.ErrorCode = "open_failed:" + ex.GetType().Name;
                // Disposes a partly opened database. Errors are swallowed so the failed evidence
                // below is still written.
                try { if (db != null) db.Dispose(); } catch { }
                persistEvidence(evidence => { evidence.phase = "failed"; return; });
                return res;
            }
            try
            {
                // Returns true only when writeback succeeded and the database is ready to save.
                // Every false return has already set ErrorCode and either written failed evidence
                // or called ApplyCancelEvidence. Exceptions are not caught here; they reach the
                // outer catch, which cancels through ApplyCancelEvidence because didSave is still
                // false. The function writes into captured state: res, job, notes,
                // keptOriginalCount and the commit fields.
                bool TranslateAndWriteBack()
                {
                    // ===== 图纸身份：先于扫描/估价/任务/写入确定 =====
                    var drawingId = CadDrawingIdentity.ResolveDrawingId(db, null);
                    // A blank identity stops the file before scanning, pricing or job creation.
                    // The id feeds the idempotency key, the writeback plan, validation and the
                    // commit fingerprint.
                    if (string.IsNullOrWhiteSpace(drawingId))
                    {
                        res.ErrorCode = "no_drawing_id";
                        persistEvidence(evidence => { evidence.phase = "failed"; return; });
                        return false;
                    }

                    // ===== 扫描 + 选择提取（复用交互式基础设施）=====
                    var allTextIds = CollectAllTextIds(db);
                    // _batchProgress is optional; every Phase call in this method is guarded the
                    // same way.
                    if (_batchProgress != null) _batchProgress.Phase("正在扫描文字与分析排版");
                    var scan = SelectionTextExtractor.ExtractFromSelection(db, allTextIds, true);
                    var skipSummary = scan.GetBlockSkipSummary();
                    // The block-skip summary is printed now. It is reused later in the no-text
                    // error code, the nothing-to-translate error code or the success notes.
                    if (!string.IsNullOrEmpty(skipSummary)) BWrite(ed, string.Format("\n[译绘CAD-批量] {0}：{1}\n", Path.GetFileName(path), skipSummary));
                    var extractedUnits = new List<Drarazo.Core.Models.Contracts.TranslationUnit>();
                    if (scan.TranslationUnits != null) 
                    {
                        foreach (var _srcU in scan.TranslationUnits) 
                        {
                            if (_srcU != null) { extractedUnits.Add(CloneTranslationUnit(_srcU)); }
                        }
                    }
                    // Example: a drawing whose scan yields no units and a summary S gets ErrorCode
                    // "no_text；S"; with no summary it is just "no_text".
                    if (extractedUnits.Count == 0)
                    {
                        res.Status = "跳过";
                        res.ErrorCode = "no_text" + (string.IsNullOrEmpty(skipSummary) ? "" : "；" + skipSummary);
                        persistEvidence(evidence => { evidence.phase = "failed"; return; });
                        return false;
                    }
                    // ===== 合并图聚类 =====
                    Drarazo.Core.Processing.ContractMergeOptions _mergeOpts = new Drarazo.Core.Processing.ContractMergeOptions();
                    // 仅当本图有扫描到的 ruling lines 时才注入，避免改变无表格路径；
                    if (scan.RulingLines != null && scan.RulingLines.Count > 0) 
                    {
                        // Only set when this drawing's scan found ruling lines; otherwise the
                        // merge options keep their defaults.
                        _mergeOpts.RulingLines = scan.RulingLines;
                    }
                    // 先按行拼接同行的多词标签
                    extractedUnits = Drarazo.Core.Processing.ContractMergeGraphBuilder.JoinRowWords(extractedUnits, _mergeOpts);
                    // 合并必须在翻译之前
                    var mergeGraph = Drarazo.Core.Processing.ContractMergeGraphBuilder.BuildGraph(extractedUnits, _mergeOpts);
                    // mergedUnits is the list that the height loop and the writeback plan use.
                    // finalSourceUnits and apiUnits hold references to the same unit objects, so
                    // decisions and translations set through them show up in mergedUnits.
                    var mergedUnits = Drarazo.Core.Processing.ContractMergeGraphBuilder.ClusterUnits(extractedUnits, mergeGraph);
                    var finalSourceUnits = new List<Drarazo.Core.Models.Contracts.TranslationUnit>();

                    // ===== 按合同体系路由 =====
                    int rejectedAttrUnits = 0;
                    // Per-category rejection counts, used for the editor message, the notes and
                    // the nothing-to-translate error code.
                    int rejectedDimUnits = 0;
                    int rejectedLeaderUnits = 0;

                    // Each merged unit either ends in finalSourceUnits as accepted or is left with
                    // empty TranslatedText, so writeback keeps its original text. The dimension,
                    // leader and attribute checks run in that order, and a unit stops at the first
                    // one that matches.
                    foreach (var _u in mergedUnits)
                    {
                        if (_u == null) 
                        {
                            continue;
                        }

                        // 1) 尺寸标注说明：双语写回会改变 DIMENSION 的说明文字，
                        //    双语下保留原文、不计费，转人工复核，避免半成品。
                        bool _bilingual = options.WriteMode == WritebackMode.Bilingual;
                        // Only bilingual mode rejects dimension text. In replace mode it falls
                        // through to the decision engine like ordinary text.
                        if (_u.UnitType == Drarazo.Core.Models.Contracts.TranslationUnitType.DimensionText && _bilingual)
                        {
                            _u.ShouldTranslate = Drarazo.Core.Models.Contracts.ShouldTranslateDecision.RejectedOrUnsupported;
                            _u.TranslatedText = string.Empty;
                            AddBatchReviewDetail(res, _u, "bilingual_dimension_annotation_unsupported");
                            rejectedDimUnits++;
                            continue;
                        }

                        // 2) 多重引线文字：仅替换模式可写回；双语模式保留原文、不计费，转人工复核。
                        if (_u.UnitType == Drarazo.Core.Models.Contracts.TranslationUnitType.MLeaderText && _bilingual)
                        {
                            _u.ShouldTranslate = Drarazo.Core.Models.Contracts.ShouldTranslateDecision.RejectedOrUnsupported;
                            _u.TranslatedText = string.Empty;
                            AddBatchReviewDetail(res, _u, "bilingual_leader_text_unsupported");
                            rejectedLeaderUnits++;
                            continue;
                        }

                        // 3) 属性定义，以及双语模式或不满足单行安全条件的块属性：保留原文、不计费，转人工复核。
                        if (_u.UnitType == Drarazo.Core.Models.Contracts.TranslationUnitType.AttributeDefinition
                            || (_u.UnitType == Drarazo.Core.Models.Contracts.TranslationUnitType.CadBlockAttribute && (_bilingual || !SafeSingleLineAttribute(db, _u))))
                        {
                            // Attribute definitions are rejected in every mode. Block attributes
                            // are rejected in bilingual mode or when SafeSingleLineAttribute
                            // returns false for this database.
                            _u.ShouldTranslate = Drarazo.Core.Models.Contracts.ShouldTranslateDecision.RejectedOrUnsupported;
                            _u.TranslatedText = string.Empty;
                            AddBatchReviewDetail(res, _u, "unsupported_attribute_writeback");
                            rejectedAttrUnits++;
                            continue;
                        }

                        // The decision engine sets ShouldTranslate from the source and target
                        // languages. Accepted units get format protection before being queued, and
                        // the resulting ProtectedText becomes their glossary key.
                        Drarazo.Core.Processing.ContractTranslationDecisionEngine.Apply(_u, options.TargetLang, options.SourceLang);
                        if (_u.ShouldTranslate == Drarazo.Core.Models.Contracts.ShouldTranslateDecision.Accepted)
                        {
                            Drarazo.Core.Processing.ContractTranslationItemMapper.ApplyFormatProtection(_u);
                            finalSourceUnits.Add(_u);
                        }
                        else
                        {
                            // Units that were not accepted are cleared so they are never written
                            // back.
                            _u.TranslatedText = string.Empty;
                        }
                    }
                    if (rejectedDimUnits > 0) notes.Add(string.Format("尺寸标注说明{0}条仅支持交互翻译，批量保留原文且不计费", rejectedDimUnits));
                    if (rejectedLeaderUnits > 0) notes.Add(string.Format("多重引线文字{0}条仅支持替换模式，双语模式保留原文且不计费", rejectedLeaderUnits));
                    if (rejectedAttrUnits > 0)
                    {
                        // The attribute count is printed here. It is added to notes only on the
                        // success path, so it also shows up in the final report text.
                        BWrite(ed, string.Format("\n[译绘CAD-批量] {0}：安全跳过 {1} 条不支持的块属性/属性定义（常量/字段/外参/锁定/双语、超长或不安全多行、或 ATTDEF，未送云、不计费）；护栏内单行及安全多行属性仍会翻译。\n",
                            Path.GetFileName(path), rejectedAttrUnits));
                    }
                    // Set before the review exclusion and set again after it, so the report shows
                    // the count actually sent on.
                    res.SourceCount = finalSourceUnits.Count;
                    if (finalSourceUnits.Count == 0)
                    {
                        res.Status = "跳过";
                        // Example: 2 rejected attributes and no dimensions gives
                        // "nothing_to_translate_review:属性2条，尺寸说明0条需人工复核". If no attributes or
                        // dimensions were rejected, the code is plain "nothing_to_translate".
                        // Either way the skip summary may be appended.
                        res.ErrorCode = (rejectedAttrUnits > 0 || rejectedDimUnits > 0) ? string.Format("nothing_to_translate_review:属性{0}条，尺寸说明{1}条需人工复核", rejectedAttrUnits, rejectedDimUnits) : "nothing_to_translate";
                        if (!string.IsNullOrEmpty(skipSummary)) res.ErrorCode += "；" + skipSummary;
                        persistEvidence(evidence => { evidence.phase = "failed"; return; });
                        return false;
                    }
                    // 写回前复核：写回合同不支持的对象保留原文且不计费，此处只放行真正能写回的单位。
                    var manualReviewWritebackMode = options.WriteMode == WritebackMode.Bilingual;
                    // Review details are recorded before ExcludeManualReviewUnits runs, because
                    // the excluded units are not visited again afterward. The reason comes from
                    // the unit's table_cell_review_reason metadata if present. Otherwise bilingual
                    // tables get bilingual_table_requires_review, and anything else gets
                    // unsupported_writeback_type.
                    foreach (var reviewUnit in finalSourceUnits)
                    {
                        if (Drarazo.Core.Processing.ContractWritebackPlanBuilder.RequiresManualReview(reviewUnit, manualReviewWritebackMode))
                        {
                            string reviewReason = null;
                            // The null-conditional chain leaves reviewReason null when the unit or
                            // its metadata is missing, and the fallback reasons then apply.
                            reviewUnit?.Metadata?.TryGetValue("table_cell_review_reason", out reviewReason);
                            AddBatchReviewDetail(res, reviewUnit, !string.IsNullOrWhiteSpace(reviewReason) ? reviewReason : manualReviewWritebackMode && reviewUnit?.UnitType == Drarazo.Core.Models.Contracts.TranslationUnitType.TableContainer ? "bilingual_table_requires_review" : "unsupported_writeback_type");
                        }
                    }
                    // The returned count goes into the editor line and the notes; SourceCount is
                    // re-read from the list right after.
                    var reviewCount = Drarazo.Core.Processing.ContractWritebackPlanBuilder.ExcludeManualReviewUnits(finalSourceUnits, manualReviewWritebackMode);
                    res.SourceCount = finalSourceUnits.Count;
                    if (reviewCount > 0)
                    {
                        BWrite(ed, string.Format("\n[译绘CAD-批量] {0}：{1} 条需人工复核的对象保留原文且不计费{2}；其余 {3} 条继续处理。\n", Path.GetFileName(path), reviewCount, manualReviewWritebackMode ? "（含双语表格限制）" : string.Empty, finalSourceUnits.Count));
                        notes.Add(string.Format("需人工复核{0}条，保留原文且不计费", reviewCount));
                    }
                    if (finalSourceUnits.Count == 0)
                    {
                        res.Status = "跳过";
                        // Example: three excluded units and none left gives
                        // "writeback_review_required:3". The invariant culture keeps the digits
                        // culture-independent.
                        res.ErrorCode = "writeback_review_required:" + reviewCount.ToString(CultureInfo.InvariantCulture);
                        persistEvidence(evidence => { evidence.phase = "failed"; return; });
                        return false;
                    }

                    // ===== 术语库命中直接替换 =====
                    var glossary = Drarazo.Core.Processing.LocalGlossaryManager.Instance;
                    var glossaryEnabled = options.EnableLocalGlossary;
                    // Ordinal map from UnitId to glossary text. Units found here are never sent to
                    // the cloud or priced; their text is injected later through the mapper.
                    var lookupMap = new Dictionary<string, string>(StringComparer.Ordinal);
                    var apiUnits = new List<Drarazo.Core.Models.Contracts.TranslationUnit>();
                    if (glossaryEnabled)
                    {
                        foreach (var u in finalSourceUnits) 
                        {
                            // The protected text is preferred so the key matches what format
                            // protection produced. SourceText is the fallback when protection left
                            // it empty.
                            var lookupKey = !string.IsNullOrEmpty(u.ProtectedText) ? u.ProtectedText : u.SourceText;
                            if (glossary.TryLookup(lookupKey, options.SourceLang, options.TargetLang, options.Domain, ref bestTranslation))
                            {
                                lookupMap[u.UnitId] = bestTranslation;
                            } 
                            else 
                            {
                                apiUnits.Add(u);
                            }
                        }
                    }
                    else 
                    {
                        // With the glossary disabled, every remaining unit goes to the quote and
                        // job.
                        apiUnits.AddRange(finalSourceUnits);
                    }

                    // 企业本地优先：未命中术语库的项不发云端；命中仍写回译文，未命中保留原文且不计费。
                    if (enterprise.Enabled && enterprise.LocalOnly)
                    {
                        // In local-only enterprise mode, units left for the cloud are rejected and
                        // cleared, and the list is emptied. No quote or job is made and Points
                        // stays unset, while glossary hits are still written back.
                        foreach (var _u in apiUnits)
                        {
                            _u.ShouldTranslate = Drarazo.Core.Models.Contracts.ShouldTranslateDecision.RejectedOrUnsupported;
                            _u.TranslatedText = string.Empty;
                        }
                        apiUnits.Clear();
                    }

                    // The quote, job, evidence and point steps run only when at least one unit
                    // needs the cloud.
                    if (apiUnits.Count > 0)
                    {
                        // ===== 先获取云端报价 =====
                        if (_batchProgress != null) _batchProgress.Phase("正在获取云端报价");
                        // Payloads are built once and reused for both the quote and the job
                        // request, so the priced items are the submitted items.
                        List<Drarazo.Core.Network.TranslationItemData> quotedItems =
                            Drarazo.Core.Processing.ContractTranslationItemMapper.PrepareApiPayloads(apiUnits);
                        // Synchronous quote without a cancellation token. A thrown error reaches
                        // the outer catch while job is still null.
                        var quote = Task.Run(() =>
                        {
                            return Drarazo.Core.Network.DrarazoApiClient.QuoteAsync(
                                quotedItems,
                                options.SourceLang, options.TargetLang, options.Domain,
                                "batch", determineVersionString(), CancellationToken.None);
                        }).GetAwaiter().GetResult();
                        // Outside enterprise mode, the quote must report settlement version
                        // "item-v1" exactly, compared ordinally. Otherwise the method throws
                        // before any job exists.
                        if (!enterprise.Enabled && !string.Equals(quote.settlement_version, "item-v1", StringComparison.Ordinal))
                        {
                            throw new InvalidOperationException("服务端暂未启用逐条计费保护，本图未创建翻译任务、未冻结或扣除积分。请稍后更新服务端后重试。");
                        }

                        // ===== 提交翻译任务 =====
                        if (_batchProgress != null) _batchProgress.Phase("正在云端翻译，请等待（含排队时间）");
                        // The evidence mutator is passed ahead of the job-creation action. It
                        // records submission as unknown with persistence not started, so evidence
                        // read after an interrupted submit shows an unresolved job creation.
                        BatchPathPolicy.PersistThenSideEffect(() => persistEvidence(evidence =>
                        {
                            evidence.submission = "unknown";
                            evidence.persistence = "not_started";
                            evidence.phase = "submit";
                            evidence.cancel = "not_requested";
                        }), () =>
                        {
                            job = Task.Run(() =>
                            {
                                var createRequest = new Drarazo.Core.Network.CreateTranslationJobRequest();
                                createRequest.plugin_version = determineVersionString();
                                // The key is derived from the drawing id, path, options and config
                                // hash, so it varies with any of them.
                                createRequest.idempotency_key = BatchJobIdempotencyKey(drawingId, path, options, configHash);
                                createRequest.items = quotedItems;
                                // The retry ticket stored for this path carries the unit-price
                                // contract fingerprint from an earlier attempt.
                                var remembered = BatchPathPolicy.LoadRetryTicket(path);
                                // Creation is refused only when both conditions hold: an accepted
                                // job pointer is already recorded for this path, and the ticket is
                                // missing, has no fingerprint, or its fingerprint differs
                                // ordinally from the current quote's.
                                if ((remembered == null
                                        || string.IsNullOrWhiteSpace(remembered.unit_contract_fingerprint)
                                        || !string.Equals(remembered.unit_contract_fingerprint, BatchPathPolicy.UnitContractFingerprint(quote.unit_price_contract), StringComparison.Ordinal))
                                    && BatchPathPolicy.HasAcceptedJobPointer(path))
                                {
                                    throw new InvalidOperationException("本地单价校验凭证缺失或不匹配；已阻止发送新价格确认。请更新插件后重新打开本图，以恢复已记录任务并结算。");
                                }
                                // Enterprise mode takes a fresh lease and creates the job through
                                // the gateway. Otherwise the direct client is given the quote's
                                // commit token. Both paths pass the same contract fingerprint and
                                // remembered ticket.
                                if (enterprise.Enabled)
                                {
                                    var lease = EnterpriseGateway.AcquireAnonymousJobLease(enterprise, 120, options.AllowMaintenanceWindow);
                                    return EnterpriseGateway.CreateAcceptedJobAndResume(enterprise, lease, createRequest, quote, BatchPathPolicy.UnitContractFingerprint(quote.unit_price_contract), remembered);
                                }
                                return Drarazo.Core.Network.DrarazoApiClient.CreateAcceptedJobAndResume(createRequest, quote.commit_token, quote.unit_price_contract, BatchPathPolicy.UnitContractFingerprint(quote.unit_price_contract), remembered);
                            }).GetAwaiter().GetResult();
                        });
                        // Job evidence is recorded only when the returned job has a non-blank id.
                        if (job != null && !string.IsNullOrWhiteSpace(job.id))
                        {
                            persistEvidence(evidence => BatchPathPolicy.ApplyJob(evidence, job, path, configHash));
                        }
                        
                        // 将云端返回的译文映射回提取出的原始 TranslationUnit
                        Drarazo.Core.Processing.ContractTranslationItemMapper.ApplyTranslations(apiUnits, job != null ? job.items : null);
                        // 统计本图：云端译文为空或与原文相同而保留原文的条数，计数供汇报。
                        keptOriginalCount = apiUnits.Count(u => u != null
                            && u.ShouldTranslate == Drarazo.Core.Models.Contracts.ShouldTranslateDecision.RejectedOrUnsupported
                            && u.DecisionTrace != null && u.DecisionTrace.Decisions != null
                            && u.DecisionTrace.Decisions.Any(d => d != null
                                && (string.Equals(d.Reason, "unchanged_translation_kept_original", StringComparison.Ordinal)
                                    || string.Equals(d.Reason, "empty_translation_kept_original", StringComparison.Ordinal))));
                        // 本文件预留的积分（未命中术语库才计费）
                        res.Points = job != null ? job.reserved_points : 0;
                    }

                    // ===== 术语库命中结果一律只经契约映射器注入 =====
                    if (lookupMap.Count > 0)
                    {
                        // Parallel lists built from the map. Each item's item_id is the unit's
                        // UnitId, so glossary text goes through the same mapper as cloud results.
                        var glossaryUnits = new List<Drarazo.Core.Models.Contracts.TranslationUnit>();
                        var glossaryItems = new List<Drarazo.Core.Network.TranslatedItemData>();
                        foreach (var u in finalSourceUnits)
                        {
                            // Walks finalSourceUnits, so glossary items follow unit order, and
                            // units without a hit are left untouched.
                            if (lookupMap.TryGetValue(u.UnitId, out var translationText))
                            {
                                glossaryUnits.Add(u);
                                glossaryItems.Add(new Drarazo.Core.Network.TranslatedItemData
                                {
                                    item_id = u.UnitId,
                                    translated_text = translationText
                                });
                            }
                        }
                        Drarazo.Core.Processing.ContractTranslationItemMapper.ApplyTranslations(glossaryUnits, glossaryItems);
                    }

                    // ===== 双语模式在写回时把译文追加到原文串之后 =====
                    var isBilingual = options.WriteMode == Drarazo.Core.Processing.WritebackMode.Bilingual;
                    // A non-positive scale is treated as 1.0, which disables scaling below.
                    var heightScale = options.HeightScale > 0 ? options.HeightScale : 1.0;
                    // Runs over all merged units, including rejected ones. Their empty
                    // TranslatedText skips the bilingual join, but their height is still scaled.
                    foreach (var u in mergedUnits)
                    {
                        if (u == null) continue;
                        if (isBilingual)
                        {
                            // Example: MText "PUMP" translated "Pumpe" becomes "PUMP\nPumpe",
                            // while single-line text becomes "PUMP Pumpe". Types for which
                            // UseTransLayerAppend is true keep the bare translation.
                            var texts = u.TranslatedText;
                            if (!string.IsNullOrEmpty(texts) 
                                && !ContractWritebackExecutor.UseTransLayerAppend(u.UnitType))
                            {
                                var appendSpace = (u.UnitType == Drarazo.Core.Models.Contracts.TranslationUnitType.MText
                                    || u.UnitType == Drarazo.Core.Models.Contracts.TranslationUnitType.TableContainer)
                                    ? "\n" : " ";
                                u.TranslatedText = string.Format("{0}{1}{2}", u.SourceText, appendSpace, texts);
                            }
                        }
                        // 应用高度缩放（替换/双语同应用）。
                        if (Math.Abs(heightScale - 1.0) > 1e-3 && u.TextHeight > 0)
                        {
                            // Example: scale 0.8 on height 2.5 gives 2.0. A scale within 1e-3 of
                            // 1.0, such as 1.0005, leaves heights alone, and so does a
                            // non-positive height.
                            u.TextHeight = u.TextHeight * heightScale;
                        }
                    }

                    // ===== 写回（Plan→Validate→Execute）=====
                    if (_batchProgress != null) _batchProgress.Phase("正在检查译文与准备写回");
                    try
                    {
                        // The plan covers every merged unit, not just translated ones. The
                        // position enum is passed as its name, and a non-positive down-offset
                        // ratio falls back to 1.0.
                        var writebackPlan = Drarazo.Core.Processing.ContractWritebackPlanBuilder.BuildPlan(
                            mergedUnits, drawingId, null, isBilingual,
                            position: options.Position.ToString(),
                            downOffsetRatio: options.DownOffsetRatio > 0 ? options.DownOffsetRatio : 1.0);
                        // Color is stamped after building. validatedWritebackPlan is assigned only
                        // once both steps succeeded.
                        StampTargetColor(writebackPlan, options.ColorIndex);
                        validatedWritebackPlan = writebackPlan;
                    }
                    catch (Exception planEx)
                    {
                        // job is null when no cloud job was made. ApplyCancelEvidence's returned
                        // suffix is appended to the error code either way.
                        var cancelSummary = ApplyCancelEvidence(job, "构建写回计划失败: " + planEx.Message, persistEvidence);
                        res.ErrorCode = "plan_build_failed" + cancelSummary;
                        return false;
                    }

                    // The plan is validated against the same drawing id it was built for. Both
                    // IsValid and CanExecute must hold before anything is executed.
                    var validation = Drarazo.Core.Processing.ContractWritebackPlanValidator.Validate(validatedWritebackPlan, drawingId);
                    if (!validation.IsValid || !validation.CanExecute)
                    {
                        var executionBlockReason = validation.GetExecutionBlockReason();
                        var cancelSummary = ApplyCancelEvidence(job, "校验失败: " + executionBlockReason, persistEvidence);
                        res.ErrorCode = "validate:" + executionBlockReason + cancelSummary;
                        return false;
                    }

                    if (enterprise.Enabled)
                    {
                        // The enterprise lease is refreshed right before modifying the database,
                        // after the quote and job time.
                        Task.Run(() => EnterpriseGateway.RefreshCurrentLease(enterprise)).GetAwaiter().GetResult();
                    }
                    if (_batchProgress != null) _batchProgress.Phase("正在写回译文");
                    // Executes against the side database only; nothing reaches disk until the save
                    // phase.
                    var res2 = ContractWritebackExecutor.Execute(db, validatedWritebackPlan, true);
                    if (!res2.Success)
                    {
                        var cancelSummary = ApplyCancelEvidence(job, res2.ErrorMessage, persistEvidence);
                        res.ErrorCode = "writeback:" + (res2.ErrorMessage ?? "unknown") + cancelSummary;
                        return false;
                    }

                    // 关键顺序：先完整写回并保存 DWG，再向服务端确认成功并结算。
                    res.AppliedCount = res2.AppliedCount;
                    // Success is set before the notes are checked. Any note downgrades it to the
                    // skip status and turns ErrorCode into the joined notes, e.g. "A；B".
                    res.Status = "成功";
                    if (rejectedAttrUnits > 0) notes.Add(string.Format("属性文字安全跳过{0}条（未计费）", rejectedAttrUnits));
                    if (!string.IsNullOrEmpty(skipSummary)) notes.Add(skipSummary);
                    if (res2.SkippedCount > 0) notes.Add(string.Format("锁定层跳过{0}条（解锁后重翻）", res2.SkippedCount));
                    if (keptOriginalCount > 0) notes.Add(string.Format("未译原文跳过{0}条，保留原文且不计费", keptOriginalCount));
                    if (notes.Count > 0) { res.Status = "成功(有跳过)"; res.ErrorCode = string.Join("；", notes.ToArray()); }
                    // Settlement is owed only when a cloud job exists. Glossary-only and
                    // local-only runs save without a commit call.
                    committed = job != null; commitAppliedItemCount = res2.AppliedCount;
                    if (job != null)
                    {
                        // Only record applied IDs that belong to the job's items, without duplicates.
                        var processableIds = new HashSet<string>((job.items ?? new List<Drarazo.Core.Network.TranslatedItemData>()).Where(item => item != null && !string.IsNullOrWhiteSpace(item.item_id)).Select(item => item.item_id), StringComparer.Ordinal);
                        // Example: applied ids [b, a, a, g] where g was a glossary hit not in the
                        // job give [a, b]. Filtering, de-duplicating and ordinal sorting keep the
                        // request tied to the job's items.
                        commitAppliedItemIds = res2.AppliedUnitIds.Where(processableIds.Contains).Distinct(StringComparer.Ordinal).OrderBy(id => id, StringComparer.Ordinal).ToList();
                    }
                    // The drawing id doubles as the fingerprint sent with the commit.
                    commitDrawingFingerprint = drawingId;
                    doSaveAs = !autoSave;
                    return true;
                }

                // Exceptions thrown inside the local function skip the save block and go to the
                // outer catch, where didSave is still false and the job is cancelled.
                readyToSave = TranslateAndWriteBack();
                try
                {
                    // A false result was already reported. Control falls through to the final
                    // evidence step, which writes failed.
                    if (readyToSave)
                    {
                        if (_batchProgress != null) _batchProgress.Phase("正在保存翻译结果");
                        // Save evidence is written before any disk write, marking persistence as
                        // possibly started. If the submission had returned, the cancel state is
                        // reset to not requested.
                        persistEvidence(evidence =>
                        {
                            evidence.phase = "save"; evidence.persistence = "may_have_started";
                            if (evidence.submission == "returned") evidence.cancel = "not_requested";
                        });
                        // Set before the first disk write. From here on, any failure is treated as
                        // a possible save, and the cloud job is not cancelled.
                        didSave = true;
                        if (!doSaveAs) 
                        {
                            // Marker stamping is best-effort; a failure must not block the save.
                            // The flag passed is true only when there are no notes.
                            try { StampBatchMarker(db, configHash, notes.Count == 0); } catch { }
                            // 先写同目录暂存文件，保存成功后再替换原文件；失败时原文件保持不变。
                            var stagingPath = path + ".drarazo-staging-" + Guid.NewGuid().ToString("N") + ".dwg";
                            var saveError2 = string.Empty;
                            var savedOk = TrySaveDrawing(db, stagingPath, out saveError2, true);
                            if (savedOk) 
                            {
                                // The database holds the original file open with no sharing, so it
                                // is closed and disposed before the replace. db is set to null so
                                // the outer finally does not dispose it again.
                                try { db.CloseInput(true); } catch { }
                                try { db.Dispose(); } catch { }
                                db = null; // invalidate for outer finally
                                // Both a failed staging save and a failed replace end up in
                                // saveError2 and are thrown to the save catch below.
                                savedOk = TryReplaceOriginal(stagingPath, path, out saveError2);
                            }
                            if (!savedOk) throw new InvalidOperationException(saveError2);
                            res.OutputFile = path;
                            persistEvidence(evidence => evidence.persistence = "saved");
                        }
                        else 
                        {
                            // 另存副本到输出目录
                            if (string.IsNullOrEmpty(copyDir) || !Directory.Exists(copyDir))
                                throw new IOException("OUTPUT_DIRECTORY_MISSING");
                            // The directory is checked with RejectReparse here and again right
                            // before the staged file is committed, around the save.
                            var safeCopyDir = copyDir;
                            BatchPathPolicy.RejectReparse(safeCopyDir);
                            // Example: "A101.dwg" becomes "A101.drarazo.dwg" inside copyDir. An
                            // existing file or folder at that path aborts the save instead of
                            // being overwritten.
                            var saveCopyPath = Path.Combine(safeCopyDir, Path.GetFileNameWithoutExtension(path) + ".drarazo.dwg");
                            if (File.Exists(saveCopyPath) || Directory.Exists(saveCopyPath))
                                throw new IOException("OUTPUT_ALREADY_EXISTS: " + saveCopyPath);
                            try { StampBatchMarker(db, configHash, notes.Count == 0); } catch { }
                            // 先写输出目录内的暂存文件，再提交为最终副本。
                            string stagingErr;
                            // The staging file sits in the output directory itself, under a
                            // dot-prefixed, Guid-based name.
                            var stagePath = Path.Combine(safeCopyDir, ".drarazo-staging-" + Guid.NewGuid().ToString("N") + ".dwg");
                            if (!TrySaveDrawing(db, stagePath, out stagingErr, true))
                                throw new InvalidOperationException(stagingErr + "；暂存路径：" + stagePath);
                            BatchPathPolicy.RejectReparse(safeCopyDir);
                            try
                            {
                                // On failure the staged file's path is kept in the message so the
                                // written result can still be found.
                                BatchPathPolicy.CommitStagedFile(stagePath, saveCopyPath);
                            }
                            catch (Exception stageEx)
                            {
                                throw new IOException("OUTPUT_COMMIT_FAILED; 暂存结果保留于：" + stagePath, stageEx);
                            }
                            res.OutputFile = saveCopyPath;
                            persistEvidence(evidence => evidence.persistence = "saved");
                        }
                        // 仅在 DWG 保存成功后才向服务端确认结算。
                        if (committed && job != null)
                        {
                            if (_batchProgress != null) _batchProgress.Phase("正在核对保存结果与积分回执");
                            // Commit evidence for the job is recorded before the network commit is
                            // attempted.
                            persistEvidence(b => BatchPathPolicy.ApplyCommit(job, path, false, null, null));
                            try
                            {
                                // applied_item_ids and written_item_ids carry the same filtered id
                                // list, and items_written carries the executor's applied count.
                                // Enterprise mode routes the commit through the gateway.
                                var committedResult = Task.Run(() =>
                                {
                                    var request = new Drarazo.Core.Network.TranslationCommitRequest { items_written = commitAppliedItemCount };
                                    request.applied_item_ids = commitAppliedItemIds.ToArray();
                                    request.written_item_ids = commitAppliedItemIds.ToArray();
                                    request.drawing_fingerprint = commitDrawingFingerprint;
                                    if (enterprise.Enabled)
                                    {
                                        return EnterpriseGateway.CommitCurrent(enterprise, job.id, request);
                                    }
                                    return Drarazo.Core.Network.DrarazoApiClient.CommitCurrentTranslationJob(job.id, request);
                                }).GetAwaiter().GetResult();
                                // The reserved points are replaced by the points the server
                                // committed; a null result records 0.
                                res.Points = committedResult != null ? committedResult.committed_points : 0;
                                persistEvidence(b =>
                                {
                                    b.receipt = "confirmed";
                                    b.phase = "completed";
                                });
                                BWrite(ed, string.Format("\n[译绘CAD-批量] {0}：DWG 文件已保存，服务端已确认结算。任务编号 {1}。\n",
                                    Path.GetFileName(path), job.id));
                            }
                            catch (BatchEvidenceWriteException) { throw; }
                            catch (Drarazo.Core.Network.DrarazoApiException commitApiEx)
                            {
                                // The two local receipt error codes are compared
                                // case-insensitively. They mean the cloud confirmation was never
                                // sent, so the status needs manual checking. Any other API or
                                // general failure is reported as a pending cloud confirmation.
                                // Neither kind is rethrown, because the DWG is already saved.
                                var localReceiptIssue = string.Equals(commitApiEx.ErrorCode, "LOCAL_COMMIT_RECEIPT_SAVE_FAILED", StringComparison.OrdinalIgnoreCase)
                                    || string.Equals(commitApiEx.ErrorCode, "LOCAL_COMMIT_RECEIPT_CONFLICT", StringComparison.OrdinalIgnoreCase);
                                receiptReviewDetail = localReceiptIssue;
                                receiptWarning = localReceiptIssue
                                    ? "本地写回回执未能保存或与旧回执冲突，云端确认未发送，需人工核查；任务编号：" + job.id
                                    : "云端写回确认待恢复；可运行 MSRECOVER；任务编号：" + job.id;
                                BWrite(ed, string.Format(localReceiptIssue
                                        ? "\n[译绘CAD-批量] {0}：DWG 文件已保存，但本地回执异常且云端确认未发送；积分结算状态待核查。不要重复翻译或改图，请保留任务编号 {1} 联系支持。\n"
                                        : "\n[译绘CAD-批量] {0}：DWG 文件已保存，但云端确认暂未完成；积分结算状态待核查。不要重复翻译或改图，可运行 MSRECOVER；任务编号 {1}。\n",
                                    Path.GetFileName(path), job.id));
                            }
                            catch (Exception)
                            {
                                receiptWarning = "云端写回确认待恢复；可运行 MSRECOVER；任务编号：" + job.id;
                                BWrite(ed, string.Format("\n[译绘CAD-批量] {0}：DWG 文件已保存，但云端确认暂未完成；积分结算状态待核查。不要重复翻译或改图，可运行 MSRECOVER；任务编号 {1}。\n",
                                    Path.GetFileName(path), job.id));
                            }
                            // A receipt problem keeps the success prefix but switches the status
                            // suffix. The warning is appended after any notes, with a full-width
                            // semicolon separator.
                            if (!string.IsNullOrEmpty(receiptWarning))
                            {
                                if (receiptReviewDetail)
                                {
                                    res.Status = notes.Count > 0 ? "成功(有跳过/回执需人工核查)" : "成功(回执需人工核查)";
                                }
                                else
                                {
                                    res.Status = notes.Count > 0 ? "成功(有跳过/云端待确认)" : "成功(云端待确认)";
                                }
                                res.ErrorCode = string.IsNullOrEmpty(res.ErrorCode)
                                    ? receiptWarning : res.ErrorCode + "；" + receiptWarning;
                            }
                        }
                    }
                }
                catch (BatchEvidenceWriteException) { throw; }
                catch (Exception saveEx)
                {
                    // Once didSave is set, the job is left uncancelled and the message asks for a
                    // manual check, with the job id or "无" when there is none. Before that, the
                    // job is cancelled through ApplyCancelEvidence.
                    var cancelSummary = didSave
                        ? "；保存可能已发生，未取消云端任务，请核对输出、任务及积分后处理；任务编号：" + (job != null ? job.id : "无")
                        : ApplyCancelEvidence(job, "存盘失败: " + saveEx.Message, persistEvidence);
                    res.Status = "失败";
                    // Example: an IOException becomes "save_failed:IOException:<message cut by
                    // ShortenForReport to 160>", followed by any receipt warning and the cancel
                    // suffix.
                    res.ErrorCode = "save_failed:" + saveEx.GetType().Name + ":" + ShortenForReport(saveEx.Message, 160)
                        + (string.IsNullOrEmpty(receiptWarning) ? string.Empty : "；" + receiptWarning) + cancelSummary;
                }
                // Any status beginning with the success prefix counts as success, including the
                // skip and receipt-warning variants.
                if (res.Status != null && res.Status.StartsWith("成功", StringComparison.Ordinal))
                {
                    if (res.RetryEvidence == null || !string.Equals(res.RetryEvidence.phase, "completed", StringComparison.Ordinal))
                    {
                        // Completed is written only if persistence reached saved and the receipt
                        // is not "unknown". The check against res.RetryEvidence skips the write
                        // when it already reports completed.
                        persistEvidence(evidence => { if (evidence.persistence == "saved" && evidence.receipt != "unknown") evidence.phase = "completed"; });
                    }
                }
                else
                {
                    // Every non-success result that reaches this point, including a false return
                    // from the local function, ends with failed evidence.
                    persistEvidence(evidence => { evidence.phase = "failed"; return; });
                }
                return res;
            }
            catch (BatchEvidenceWriteException) { throw; }
            catch (Exception ex)
            {
                // Same cancel rule as the save catch. Errors from the local function arrive here
                // with didSave false, so a job created earlier is cancelled.
                var cancelSummary = didSave
                    ? "；保存可能已发生，未取消云端任务，请核对输出、任务及积分后处理；任务编号：" + (job != null ? job.id : "无")
                    : ApplyCancelEvidence(job, "批量单张异常: " + ex.Message, persistEvidence);

                // 失败原因落盘，便于诊断
                try
                {
                    // Each failure appends the time (HH:mm:ss), path, exception type and full
                    // exception text to a log in the temp directory. Errors while logging are
                    // ignored.
                    var logLine = string.Format("[{0}] {1}: {2}{3}", DateTime.Now.ToString("HH:mm:ss"), path, ex.GetType().Name, Environment.NewLine + ex.ToString() + Environment.NewLine);
                    File.AppendAllText(Path.Combine(Path.GetTempPath(), "drarazo-batch-debug.log"), logLine);
                }
                catch { }

                // API errors are prefixed with their code in brackets, e.g. "[CODE] message". The
                // text is then cut to its first 160 characters.
                var apiEx = ex as Drarazo.Core.Network.DrarazoApiException;
                var apiCode = apiEx != null ? "[" + apiEx.ErrorCode + "] " + apiEx.Message : ex.Message;
                if (apiCode != null && apiCode.Length > 160) apiCode = apiCode.Substring(0, 160);
                res.ErrorCode = "exception:" + ex.GetType().Name + ":" + apiCode
                    + (string.IsNullOrEmpty(receiptWarning) ? string.Empty : "；" + receiptWarning) + cancelSummary;
                return res;
            }
            finally
            {
                // Runs on every exit after the database was read. db is already null when the
                // in-place save closed it, and disposal errors are swallowed.
                try { if (db != null) db.Dispose(); } catch { }
            }
        }
    }
}
