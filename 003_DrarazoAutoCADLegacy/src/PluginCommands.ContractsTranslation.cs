/*
 * Runs the interactive translate-and-write-back command on the active drawing as a loop of
 * selection rounds. Each round extracts text units from the picked objects, merges them into
 * clusters, and drops kinds that cannot be written safely in the chosen mode. Local glossary and
 * cache lookups come next, and only the misses go to the server, either through a single streamed
 * interactive call or through a quote followed by a queued job. The translations are then written
 * back as one planned operation, and the server job is committed in the background or cancelled on
 * failure. activeJob is shared with the catch handlers so that any failure after a job exists can
 * cancel it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Forms;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using Drarazo.Core.Network;
using Drarazo.Core.Models.Contracts;
using Drarazo.Core.Processing;

namespace Drarazo.AutoCAD.Legacy
{
    public partial class PluginCommands
    {
        // ==========================================
        // 核心引擎：基于 Contracts 契约标准的翻译流
        // ==========================================
        private void ExecuteContractsTranslation(bool showDialog)
        {
            // Shared out target for both the glossary lookup and the cache lookup; it is
            // overwritten on every unit, and only the copy stored in memoryCache matters.
            string memoryCacheHit;
            // With no open drawing or editor, the command returns silently before it loads any
            // settings or contacts the server.
            Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (doc == null || doc.Editor == null) return;
            Editor ed = doc.Editor;

            // Declared outside the try block so the catch handlers can cancel the server job that
            // belongs to the round which failed.
            JobResponseData activeJob = null;
            try
            {
                // Only the Enabled flag is cached here; every later LocalOnly check calls Load
                // again rather than reusing this result.
                bool enterpriseEnabled = EnterpriseSettings.Load().Enabled;
                // 启动时每次重新读取本机租约，禁止把旧租约永久缓存到进程内。
                if (enterpriseEnabled)
                {
                    // Runs the async lease refresh on the thread pool and blocks the command
                    // thread until it finishes; any exception propagates to the catch blocks at
                    // the end of the method.
                    Task.Run(() => _apiClient.EnsureFreshEnterpriseLeaseAsync()).GetAwaiter().GetResult();
                }
                // 1. 基础前置检查与配置拉取
                TranslationOptions options = null;
                // True opens the settings window, and cancelling it ends the command before any
                // selection; false reuses the saved options without asking.
                if (showDialog)
                {
                    var dialog = new TranslationSettingsWpfWindow();
                    // ShowModalWindow returns a nullable bool, so both false and null are treated
                    // as cancel.
                    if (Autodesk.AutoCAD.ApplicationServices.Core.Application.ShowModalWindow(dialog) != true)
                    {
                        ed.WriteMessage("\n[墨鼠CAD] 用户已取消操作。\n");
                        return;
                    }
                    options = dialog.Options;
                }
                else
                {
                    // 直接读取已持久化的用户配置
                    options = TranslationSettingsWpfWindow.LoadPersistedOptions();
                    ed.WriteMessage("\n[墨鼠CAD] 快捷执行 Contracts 翻译写回 (使用已保存配置，如需修改配置请使用 SSTRANSLATE)");
                }
                // Printed before the local-only override below, so the glossary flag shown is the
                // saved value.
                ed.WriteMessage(string.Format("\n[墨鼠CAD] 当前配置: {0} -> {1} | 行业: {2} | 字库: {3}",
                    options.SourceLang, options.TargetLang, options.Domain, options.EnableLocalGlossary ? "启用" : "禁用"));
                // 企业本地模式允许离线字库独立闭环，避免把内网模式误判为未登录。
                if (enterpriseEnabled && EnterpriseSettings.Load().LocalOnly)
                {
                    // In local-only mode the glossary is the only source of translations, because
                    // misses are dropped later instead of being sent to the server.
                    options.EnableLocalGlossary = true;
                }

                // A missing terms acceptance stops the command unless enterprise local-only mode
                // is active, since that mode never sends text out.
                if (!options.TermsAccepted)
                {
                    if (!enterpriseEnabled || !EnterpriseSettings.Load().LocalOnly)
                    {
                        ed.WriteMessage("\n[墨鼠CAD] ❌ 尚未同意《用户协议与隐私说明》，无法使用云端翻译。请重新打开设置窗口勾选同意后重试。\n");
                        return;
                    }
                }

                // This id is sent to the server as the drawing fingerprint and is passed to plan
                // building and validation; a blank id stops the command before anything is
                // selected.
                string drawingId = CadDrawingIdentity.ResolveDrawingId(doc.Database, doc);
                if (string.IsNullOrWhiteSpace(drawingId))
                {
                    ed.WriteMessage("\n[墨鼠CAD] ❌ 无法识别当前图纸唯一身份标识（图纸尚未存盘或无持久指纹），写回流程已安全终止 (Fail-closed)。请先将图纸保存至磁盘后重试。\n");
                    return;
                }

                // Counts every loop pass, including rounds that end in continue and the final
                // empty pick. Example: three translated rounds and then Esc gives 4, and the
                // closing message reports 4 − 1 = 3.
                int continuousRounds = 0;

                // Each pass is one selection, translation and write-back round. An empty pick ends
                // the loop normally; a failed preflight, a failed write or a missing settlement
                // version ends it with break.
                while (true)
                {
                // Cleared at the start of each round so that an error in this round never cancels
                // the job from a previous round, which has already been written and committed.
                activeJob = null;
                continuousRounds++;

                // 3. 选区与组装引擎
                var sso = new PromptSelectionOptions();
                sso.MessageForAdding = "\n[墨鼠CAD] 请框选待翻译的 CAD 文字或表格 (选完右键或回车立即翻译，空选/ESC 结束): ";
                var selRes = PickObjects(ed, sso);

                // Esc, any other non-OK status, or an empty selection ends the command; this is
                // the normal way out of the loop.
                if (selRes.Status != PromptStatus.OK || selRes.Value == null || selRes.Value.Count == 0)
                {
                    if (continuousRounds > 1) ed.WriteMessage("\n[墨鼠CAD] 连续翻译结束，共完成 {0} 轮。\n", continuousRounds - 1);
                    else ed.WriteMessage("\n[墨鼠CAD] 未选中任何对象，操作结束。\n");
                    break;
                }

                ObjectId[] objIds = selRes.Value.GetObjectIds();
                ed.WriteMessage($"\n[墨鼠CAD] 已框选 {objIds.Length} 个对象，正在提取文字...\n");

                // Times only the extraction; the figure appears later as the extraction stage and
                // as part of the overhead total.
                var extractionStopwatch = Stopwatch.StartNew();
                var extraction = SelectionTextExtractor.ExtractFromSelection(doc.Database, objIds);
                long localAssemblyMs = extractionStopwatch.ElapsedMilliseconds;

                bool confirmDynamicShared = false;
                // References to shared dynamic block definitions are left out on the first
                // extraction. If the user agrees, the selection is extracted again with them
                // included, and the same flag is later passed to the writer.
                if (extraction.SharedDynamicSkippedReferenceCount > 0)
                {
                    confirmDynamicShared = BrandMessageBox.Show(
                        "选区包含共用动态块定义的文字。允许后，同一图纸中共用该定义的其他块也会一起变化；请检查译文及块的可见性状态。\n\n选择“是”将这些文字纳入报价；选择“否”则跳过，不送云、不计费。",
                        "calravel CAD · 共享动态块",
                        System.Windows.MessageBoxButton.YesNo,
                        System.Windows.MessageBoxImage.None) == System.Windows.MessageBoxResult.Yes;
                    if (confirmDynamicShared)
                    {
                        extraction = SelectionTextExtractor.ExtractFromSelection(doc.Database, objIds, true);
                    }
                }
                // Null units are dropped, and each kept unit passes through CloneTranslationUnit
                // before the merge steps work on the list.
                var units = new List<TranslationUnit>();
                if (extraction.TranslationUnits != null)
                {
                    foreach (var u in extraction.TranslationUnits)
                    {
                        if (u != null)
                        {
                            units.Add(CloneTranslationUnit(u));
                        }
                    }
                }

                // Uses continue, so the user is prompted again; the round counter has already been
                // incremented.
                if (units.Count == 0)
                {
                    ed.WriteMessage("\n[墨鼠CAD] 选区内没有提取到任何 CAD 文字对象，请重新框选。\n");
                    continue;
                }

                // 4. 执行 Contracts 语义合并聚类
                var mergeOptions = new ContractMergeOptions();
                // Ruling lines from the extraction are handed to the merge options only when there
                // are some.
                if (extraction.RulingLines != null && extraction.RulingLines.Count > 0)
                    mergeOptions.RulingLines = extraction.RulingLines;
                // 同一视觉行拆成多条（行内短间距跳变）在建图之前先按 X 连同行。
                units = ContractMergeGraphBuilder.JoinRowWords(units, mergeOptions);
                // Row words have already been joined, so the graph and the clusters are built on
                // the joined list. From here on, clusteredUnits is the list that the bilingual
                // step, the plan and the writer use.
                var graph = ContractMergeGraphBuilder.BuildGraph(units, mergeOptions);
                var clusteredUnits = ContractMergeGraphBuilder.ClusterUnits(units, graph);

                var unitsToTranslate = new List<TranslationUnit>();
                int skippedTableUnits = 0;
                int skippedDimensionUnits = 0;
                int skippedLeaderUnits = 0;

                // Every unit leaves this loop either in unitsToTranslate or marked No with an
                // empty TranslatedText.
                foreach (var unit in clusteredUnits)
                {
                    if (unit == null)
                        continue;

                    // Bilingual mode only appends below the original, which would overlap a
                    // dimension's text, so dimensions are marked No here and are never quoted.
                    if (unit.UnitType == TranslationUnitType.Dimension && options.WriteMode == WritebackMode.Bilingual)
                    {
                        // 双语模式只有 AppendBelow；标注延长线文字贴着尺寸线，追加必与标注压叠。
                        // 标注无原地安全替换路径 → 安全跳过不报价。
                        unit.ShouldTranslate = ShouldTranslateDecision.No;
                        unit.TranslatedText = string.Empty;
                        skippedDimensionUnits++;
                        continue;
                    }

                    // Multileaders follow the same rule as dimensions: they are supported only for
                    // in-place replacement, so bilingual mode skips them.
                    if (unit.UnitType == TranslationUnitType.MultiLeader && options.WriteMode == WritebackMode.Bilingual)
                    {
                        // 多重引线文字同样只做原地替换：双语模式主动跳过，不报价。
                        unit.ShouldTranslate = ShouldTranslateDecision.No;
                        unit.TranslatedText = string.Empty;
                        skippedLeaderUnits++;
                        continue;
                    }

                    // Tables are always skipped. Block attributes are skipped in bilingual mode or
                    // when SafeSingleLineAttribute rejects them. Both kinds are counted in
                    // skippedTableUnits, and the message below describes that count as attribute
                    // text.
                    if (unit.UnitType == TranslationUnitType.Table ||
                        (unit.UnitType == TranslationUnitType.BlockAttribute && (options.WriteMode == WritebackMode.Bilingual ||
                         !SafeSingleLineAttribute(doc.Database, unit))))
                    {
                        unit.ShouldTranslate = ShouldTranslateDecision.No;
                        unit.TranslatedText = string.Empty;
                        skippedTableUnits++;
                        continue;
                    }

                    // The decision engine sets ShouldTranslate from the source and target
                    // languages; for example, text already in the target language or made only of
                    // symbols ends up marked as not needed.
                    ContractTranslationDecisionEngine.Apply(unit, options.TargetLang, options.SourceLang);

                    if (unit.ShouldTranslate == ShouldTranslateDecision.Yes)
                    {
                        // Format protection runs only on units that will be translated, and it may
                        // fill ProtectedText and ProtectedTokens, which the lookup key and the
                        // cache rule below depend on.
                        ContractTranslationItemMapper.ApplyFormatProtection(unit);
                        unitsToTranslate.Add(unit);
                    }
                    else
                    {
                        // Clearing the text keeps rejected units from taking part in the bilingual
                        // prefix step, which only acts on a non-empty TranslatedText.
                        unit.TranslatedText = string.Empty;
                    }
                }


                if (skippedDimensionUnits > 0)
                {
                    ed.WriteMessage("\n[墨鼠CAD] 尺寸标注说明当前仅支持原地替换，双语模式已保留原文（未送云、不计费）。\n");
                }
                if (skippedLeaderUnits > 0)
                {
                    ed.WriteMessage("\n[墨鼠CAD] 多重引线文字当前仅支持原地替换，双语模式已保留原文（未送云、不计费）。\n");
                }

                if (skippedTableUnits > 0)
                {
                    ed.WriteMessage($"\n[墨鼠CAD] 跳过 {skippedTableUnits} 条不安全的块属性/属性定义（常量/字段/外参/锁定/双语、超长或不安全多行、或 ATTDEF，未送云、不计费）；护栏内单行及安全多行属性仍会翻译。\n");
                }

                // Nothing is left to translate, so the round ends without calling the server or
                // touching the drawing.
                if (unitsToTranslate.Count == 0)
                {
                    if (skippedTableUnits > 0)
                    {
                        ed.WriteMessage("\n[墨鼠CAD] 本轮仅含块属性/属性定义文字，已按策略跳过（未送云、不计费），未修改图纸。请继续框选其它文字。\n");
                    }
                    else
                    {
                        ed.WriteMessage("\n[墨鼠CAD] 选区内文本经智能研判均为无需翻译项（纯数字/符号/已是目标语言），请继续框选下一处。\n");
                    }
                    continue;
                }

                // 双语对照写回目标锚为文本底边，合并表头的宽散文无法安全同锚落位，
                // 这些对象本轮转入安全跳过，不送云、不计费，合法长文字照常写回。
                bool isBilingual = options != null && options.WriteMode == WritebackMode.Bilingual;
                // Removes the units that cannot be placed safely from unitsToTranslate and returns
                // how many were removed; the count printed next is what remains.
                int excludedForPlacement = ContractWritebackPlanBuilder.ExcludeManualReviewUnits(
                    unitsToTranslate, isBilingual);
                if (excludedForPlacement > 0)
                {
                    ed.WriteMessage($"\n[墨鼠CAD] 本轮跳过 {excludedForPlacement} 条当前无法安全写回的对象{(isBilingual ? "（含双语对照限制）" : "（含属性定义等）")}（未送云、不计费）；其余 {unitsToTranslate.Count} 条继续处理。\n");
                }
                if (unitsToTranslate.Count == 0)
                {
                    ed.WriteMessage("\n[墨鼠CAD] 本轮没有可安全写回的待翻译对象，请继续框选下一处。\n");
                    continue;
                }

                // units.Count here is the count after row joining, not the raw number of extracted
                // items.
                ed.WriteMessage($"\n[墨鼠CAD] 本轮：选中 {objIds.Length} 个对象，提取文字 {units.Count} 条，其中待翻译 {unitsToTranslate.Count} 条。\n");

                // 5. 本地字库命中与云端同步状态 Reconciliation
                var localGlossary = LocalGlossaryManager.Instance;
                var localCache = LocalTranslationCache.Instance;
                bool isGlossaryEnabled = options != null && options.EnableLocalGlossary;
                // Keyed by UnitId with ordinal comparison, and holds both glossary hits and cache
                // hits; any unit it does not contain goes to the server.
                Dictionary<string, string> memoryCache = new Dictionary<string, string>(StringComparer.Ordinal);
                List<TranslationUnit> pendingCloudUnits = new List<TranslationUnit>();
                int memoryCacheHits = 0;

                foreach (var u in unitsToTranslate)
                {
                    // The protected text is used when it exists; the same key is used later when
                    // cloud results are written to the cache, so lookups and stores match.
                    var lookupText = !string.IsNullOrEmpty(u.ProtectedText)
                        ? u.ProtectedText
                        : u.SourceText;

                    // The glossary is checked first and only when it is enabled, then the
                    // translation cache. Only cache hits increment memoryCacheHits, so glossary
                    // hits are not included in the printed count.
                    if (isGlossaryEnabled &&
                        localGlossary.TryLookup(lookupText, options.SourceLang, options.TargetLang, options.Domain, out memoryCacheHit))
                    {
                        memoryCache[u.UnitId] = memoryCacheHit;
                    }
                    else if (localCache.TryLookup(lookupText, options.SourceLang, options.TargetLang, options.Domain, out memoryCacheHit))
                    {
                        memoryCache[u.UnitId] = memoryCacheHit;
                        memoryCacheHits++;
                    }
                    else
                    {
                        pendingCloudUnits.Add(u);
                    }
                }

                if (memoryCacheHits > 0)
                {
                    ed.WriteMessage($"\n[墨鼠CAD] 本地译文缓存命中 {memoryCacheHits} 条，跳过云端。\n");
                }
                // Local-only mode drops every miss instead of sending it to the server. If nothing
                // was found locally either, the round ends with the drawing unchanged.
                if (enterpriseEnabled && EnterpriseSettings.Load().LocalOnly && pendingCloudUnits.Count > 0)
                {
                    ed.WriteMessage($"\n[墨鼠企业版] 仅本地术语库模式：未命中的 {pendingCloudUnits.Count} 条保留原文，不调用模型。");
                    foreach (var u in pendingCloudUnits)
                    {
                        u.ShouldTranslate = ShouldTranslateDecision.No;
                        u.TranslatedText = string.Empty;
                    }
                    pendingCloudUnits.Clear();
                    if (memoryCache.Count == 0)
                    {
                        ed.WriteMessage("\n[墨鼠企业版] 当前选区没有术语库命中，未修改图纸。\n");
                        continue;
                    }
                }

                PrintContractsScanReport(ed, extraction, clusteredUnits.Count, unitsToTranslate.Count, memoryCache.Count, pendingCloudUnits.Count);

                // These metrics default to zero or null so that the summary can still be printed
                // when the round makes no cloud call.
                QuoteResponseData quote = null;
                long quoteClientMs = 0;
                long clientWaitMs = 0;
                bool usedInteractiveTranslate = false;
                long interactiveQueueWaitMs = 0;
                long interactiveModelMs = 0;
                long? modelFirstTokenMs = null;
                long settleAndVerifyMs = 0;
                int reservedPointsForLog = 0;
                int translatedTableRetainedOriginal = 0;

                // Only this branch talks to the translation service; a round served entirely from
                // the glossary or cache skips it and costs nothing.
                if (pendingCloudUnits.Count > 0)
                {
                    // Payloads are built from the cache misses only, and the estimate is computed
                    // locally from those payloads.
                    var apiItems = ContractTranslationItemMapper.PrepareApiPayloads(pendingCloudUnits);
                    var estimate = TranslationQuoteEstimator.Estimate(apiItems);
                    ed.WriteMessage($"\n[墨鼠CAD] 需云端 {estimate.ItemCount} 条，计费字符 {estimate.BillableChars}，预估 {estimate.QuotedPoints} 积分（阶梯）。");

                    // 块内文字写回时会修改块定义（按块名全图同步）。
                    var attrBlockNames = new List<string>();
                    // Collects distinct top-level block names for block text in this round,
                    // including units served from the cache, so the user is warned that writing
                    // will change those block definitions.
                    foreach (var bu in unitsToTranslate)
                    {
                        if (bu != null && bu.UnitType == TranslationUnitType.BlockText)
                        {
                            var bn = (bu.Locator != null && bu.Locator.BlockPath != null
                                && bu.Locator.BlockPath.Count > 0) ? bu.Locator.BlockPath[0] : string.Empty;
                            if (!string.IsNullOrEmpty(bn) && !attrBlockNames.Contains(bn))
                                attrBlockNames.Add(bn);
                        }
                    }
                    if (attrBlockNames.Count > 0)
                    {
                        ed.WriteMessage($"\n[墨鼠CAD] 本次含块内文字 {attrBlockNames.Count} 个块定义 ({string.Join("、", attrBlockNames.ToArray())})：写回将改块定义，全图同名引用更新；可 U 撤销。");
                    }

                    // Confirmation is asked only outside enterprise mode, when NeverPromptConfirm
                    // is off and the estimate is at least 5 points. Example: 4 points starts
                    // without a dialog, while 5 points asks; a refusal ends the round before any
                    // server call.
                    bool shouldAskConfirm = !(enterpriseEnabled ||
                        (options != null && options.NeverPromptConfirm) ||
                        estimate.QuotedPoints < 5);
                    if (shouldAskConfirm)
                    {
                        var confRes = BrandMessageBox.Show($"本次预估消耗约 {estimate.QuotedPoints} 积分（按实际成功写回结算）。是否继续？", "calravel CAD · 积分确认", System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.None);
                        if (confRes != System.Windows.MessageBoxResult.Yes)
                        {
                            ed.WriteMessage("\n[墨鼠CAD] 用户取消，未创建任务、未扣积分。\n");
                            continue;
                        }
                    }
                    else if (!enterpriseEnabled && estimate.QuotedPoints > 0)
                    {
                        ed.WriteMessage($"\n[墨鼠CAD] 报价 {estimate.QuotedPoints} 积分（<{5} 免确认），开始翻译。\n");
                    }

                    if (enterpriseEnabled)
                    {
                        ed.WriteMessage("\n[墨鼠企业版] 使用企业自有 API，不扣墨鼠积分。\n");
                    }

                    ed.WriteMessage("\n[墨鼠CAD] 正在调用云端翻译引擎...");
                    // 优先交互快译：单次流式调用完成报价+冻结+模型，不进入共享排队。
                    // 企业版不走该通道。
                    bool strongInteractive = !enterpriseEnabled
                        && estimate.ItemCount <= 80
                        && estimate.BillableChars <= 6000;
                    if (strongInteractive)
                    {
                        try
                        {
                            var interactiveReq = new InteractiveTranslateRequestPayload
                            {
                                source_lang = options.SourceLang,
                                target_lang = options.TargetLang,
                                domain = options.Domain,
                                drawing_fingerprint = drawingId,
                                terms_accepted = options.TermsAccepted,
                                items = apiItems,
                                stream = true
                            };
                            // Blocks until the streamed call returns; the job it returns carries
                            // the translated items and the timing fields read below.
                            activeJob = _apiClient.TranslateInteractiveAsync(interactiveReq, null).GetAwaiter().GetResult();
                            usedInteractiveTranslate = true;
                            clientWaitMs = activeJob != null ? activeJob.client_wait_ms : 0;
                            quoteClientMs = activeJob?.quote_elapsed_ms ?? 0;
                            modelFirstTokenMs = activeJob?.first_token_ms;
                            interactiveModelMs = activeJob?.model_elapsed_ms ?? 0;
                            long interactiveReserveMs = activeJob?.reserve_elapsed_ms ?? 0;
                            // Queue wait is the client wait minus model time, floored at zero.
                            // Example: 1200 ms of waiting with 900 ms of model time gives 300 ms.
                            interactiveQueueWaitMs = Math.Max(0, clientWaitMs - interactiveModelMs);
                            ed.WriteMessage($"\n[墨鼠CAD] 交互快译成功（报价+冻结+模型一次完成，排队 0）。服务端报价 {quoteClientMs} ms / 冻结 {interactiveReserveMs} ms。\n");
                        }
                        catch (DrarazoApiException exInteractive)
                        {
                            // 过大/并发/能力不可用：回落常规排队，保持商业一致。
                            if (string.Equals(exInteractive.ErrorCode, "INTERACTIVE_TOO_LARGE", StringComparison.OrdinalIgnoreCase)
                                || string.Equals(exInteractive.ErrorCode, "ACCOUNT_BUSY", StringComparison.OrdinalIgnoreCase)
                                || exInteractive.StatusCode == 413 || exInteractive.StatusCode == 404 || exInteractive.StatusCode == 426)
                            {
                                // Only these codes and statuses fall back to the queued path; any
                                // other API error is rethrown. activeJob is still null in that
                                // case, so no job cancel is attempted.
                                ed.WriteMessage($"\n[墨鼠CAD] 快译不可用（{exInteractive.ErrorCode ?? exInteractive.Message}），回落常规排队...\n");
                            }
                            else
                            {
                                throw;
                            }
                        }
                    }

                    // Also taken when the interactive call was never attempted, for example in
                    // enterprise mode or for large batches.
                    if (!usedInteractiveTranslate)
                    {
                        // 兼容主线：独立报价 + 任务轮询。
                        ed.WriteMessage("\n[墨鼠CAD] 正在向服务器请求实时计费报价...");
                        var quotePayload = new QuoteRequestPayload
                        {
                            source_lang = options.SourceLang,
                            target_lang = options.TargetLang,
                            engine = "deepseek",
                            domain = options.Domain,
                            items = apiItems
                        };
                        // The quote is requested for exactly the same apiItems that the job will
                        // carry, and its id is referenced when the job is created.
                        quote = Task.Run(async () => await _apiClient.GetQuoteAsync(quotePayload)).GetAwaiter().GetResult();
                        quoteClientMs = quote.client_elapsed_ms;

                        // 服务端未返回逐条计费版本时不创建任务（企业版除外），本次命令结束。
                        if (!enterpriseEnabled && !string.Equals(quote.settlement_version, "item-v1", StringComparison.Ordinal))
                        {
                            // Outside enterprise mode, a quote whose settlement version is
                            // anything other than item-v1 ends the whole command, not just this
                            // round.
                            ed.WriteMessage("\n[墨鼠CAD] 服务端暂未启用逐条计费保护，本次未创建翻译任务。\n");
                            break;
                        }

                        ed.WriteMessage($"\n[墨鼠CAD] 服务端报价 {quote.quoted_points} 积分，创建排队任务...\n");

                        // A new client_job_id is generated for every job request, so each round
                        // creates its own job.
                        var jobPayload = new CreateJobRequestPayload
                        {
                            client_job_id = Guid.NewGuid().ToString("D"),
                            quote_id = quote.quote_id,
                            drawing_fingerprint = drawingId,
                            domain = options.Domain,
                            terms_accepted = options.TermsAccepted,
                            source_lang = options.SourceLang,
                            target_lang = options.TargetLang,
                            items = apiItems,
                            queue_class = "interactive"
                        };

                        // Blocks until the job result returns, and the translated items are read
                        // from it just as on the interactive path.
                        activeJob = Task.Run(async () => await _apiClient.CreateJobAsync(jobPayload)).GetAwaiter().GetResult();
                        clientWaitMs = activeJob != null ? activeJob.client_wait_ms : 0;
                        interactiveModelMs = activeJob?.model_elapsed_ms ?? 0;
                        interactiveQueueWaitMs = Math.Max(0, clientWaitMs - interactiveModelMs);
                    }

                    // Maps the returned items onto the pending units; when there is no job, null
                    // is passed in place of the item list.
                    ContractTranslationItemMapper.ApplyTranslations(pendingCloudUnits, activeJob?.items);

                    // Counts units the mapper turned back to No for one of three kept-original
                    // reasons; the summary reports them as untranslated and not billed.
                    translatedTableRetainedOriginal = pendingCloudUnits.Count(u =>
                        u != null && u.ShouldTranslate == ShouldTranslateDecision.No &&
                        u.DecisionTrace != null && u.DecisionTrace.Decisions != null && u.DecisionTrace.Decisions.Any(d =>
                            d != null && (d.Reason == "unchanged_translation_kept_original" ||
                                          d.Reason == "empty_translation_kept_original" ||
                                          d.Reason == "dimension_annotation_unsafe_kept_original")));

                    // Only units without protected tokens and with a non-empty translation are
                    // cached, under the same key used for lookup.
                    var cacheBatch = new List<Tuple<string, string>>();
                    foreach (var u in pendingCloudUnits)
                    {
                        if (u.ProtectedTokens == null || u.ProtectedTokens.Count == 0)
                        {
                            if (!string.IsNullOrEmpty(u.TranslatedText))
                            {
                                var key = !string.IsNullOrEmpty(u.ProtectedText) ? u.ProtectedText : u.SourceText;
                                cacheBatch.Add(Tuple.Create(key, u.TranslatedText));
                            }
                        }
                    }

                    if (cacheBatch.Count > 0)
                    {
                        // The cache always stores the batch; the glossary learns the same pairs
                        // only when it is enabled, and it reports its own created-or-updated
                        // count.
                        localCache.StoreMany(cacheBatch, options.SourceLang, options.TargetLang, options.Domain);
                        if (isGlossaryEnabled)
                        {
                            int createdOrUpdated = localGlossary.BatchLearn(cacheBatch, options.SourceLang, options.TargetLang, options.Domain);
                            ed.WriteMessage($"\n[墨鼠CAD] 本地字库沉淀 {createdOrUpdated} 条；译文缓存已更新。");
                        }
                        else
                        {
                            ed.WriteMessage($"\n[墨鼠CAD] 译文缓存已写入 {cacheBatch.Count} 条。");
                        }
                    }
                }
                else
                {
                    ed.WriteMessage("\n[墨鼠CAD] 选区均命中本地字库/缓存，0 积分写回。");
                }

                // Local hits go through the same mapper after the cloud results, with UnitId used
                // as item_id, so both sources fill units the same way.
                if (memoryCache.Count > 0)
                {
                    var memoryCacheUnits = new List<TranslationUnit>();
                    var memoryCacheTranslations = new List<TranslatedItemData>();
                    foreach (var u in unitsToTranslate)
                    {
                        if (memoryCache.TryGetValue(u.UnitId, out var hit))
                        {
                            memoryCacheUnits.Add(u);
                            memoryCacheTranslations.Add(new TranslatedItemData
                            {
                                item_id = u.UnitId,
                                translated_text = hit
                            });
                        }
                    }

                    ContractTranslationItemMapper.ApplyTranslations(memoryCacheUnits, memoryCacheTranslations);
                }

                // 6. 执行 Contracts 标准的原子化安全写回
                bool isBilingualWrite = options != null && options.WriteMode == WritebackMode.Bilingual;
                // 按配置的字高倍数缩放译文字高。
                double heightScale = options != null && options.HeightScale > 0 ? options.HeightScale : 1.0;
                // For unit types that do not append on a translation layer, bilingual text becomes
                // source, separator, translation. Example: source A and translation B give "A B",
                // or "A\nB" for Paragraph and MultiLightweight. Heights are scaled only when the
                // scale differs from 1 by more than 0.001; 2.5 × 1.5 gives 3.75.
                foreach (var u in clusteredUnits)
                {
                    if (u == null) continue;
                    if (isBilingualWrite && !string.IsNullOrEmpty(u.TranslatedText) && !ContractWritebackExecutor.UseTransLayerAppend(u.UnitType))
                    {
                        var separator = (u.UnitType == TranslationUnitType.Paragraph || u.UnitType == TranslationUnitType.MultiLightweight) ? "\n" : " ";
                        u.TranslatedText = $"{u.SourceText}{separator}{u.TranslatedText}";
                    }
                    if (Math.Abs(heightScale - 1.0) > 0.001 && u.TextHeight > 0)
                    {
                        u.TextHeight = u.TextHeight * heightScale;
                    }
                }

                // The lease is refreshed again just before writing, since the translation step may
                // have taken a long time.
                if (enterpriseEnabled)
                {
                    Task.Run(() => _apiClient.EnsureFreshEnterpriseLeaseAsync()).GetAwaiter().GetResult();
                }
                WritebackPlan contractWritebackPlan;
                try
                {
                    // When the position option is missing the plan is placed "Below", and a
                    // downward offset ratio that is not positive falls back to 1.0.
                    contractWritebackPlan = ContractWritebackPlanBuilder.BuildPlan(
                        clusteredUnits, drawingId, null, isBilingualWrite,
                        options != null ? options.Position.ToString() : "Below",
                        options != null && options.DownOffsetRatio > 0 ? options.DownOffsetRatio : 1.0);
                    StampTargetColor(contractWritebackPlan, options != null ? options.ColorIndex : 0);
                }
                catch (Exception)
                {
                    // A failure to build the plan makes a best-effort attempt to cancel the job
                    // and then rethrows to the outer handlers.
                    if (activeJob != null)
                    {
                        try { Task.Run(async () => await _apiClient.CancelJobAsync(activeJob.id)).GetAwaiter().GetResult(); } catch { }
                    }
                    throw;
                }
                // A failed preflight ends the whole command; the no_executable_operations reason
                // is reported as information, any other reason as an error.
                var preflightValidation = ContractWritebackPlanValidator.Validate(contractWritebackPlan, drawingId);
                if (!preflightValidation.IsValid || !preflightValidation.CanExecute)
                {
                    var blockReasons = preflightValidation.GetExecutionBlockReason();
                    var noExec = string.Equals(blockReasons, "no_executable_operations", StringComparison.Ordinal);
                    var errMessage = noExec
                        ? "选区文本已是目标语言或与译文相同，无可写回项"
                        : $"写回计划安全预检未通过 (IsValid={preflightValidation.IsValid}, CanExecute={preflightValidation.CanExecute}): {blockReasons}";
                    if (activeJob != null)
                    {
                        try { Task.Run(async () => await _apiClient.CancelJobAsync(activeJob.id)).GetAwaiter().GetResult(); } catch { }
                    }
                    if (noExec)
                    {
                        ed.WriteMessage($"\n[墨鼠CAD] ℹ️ {errMessage}。图纸未修改{(activeJob != null ? "；云端取消及积分返还请以服务端任务状态为准" : "")}。\n  若画面仍见外文，多半是未选中的块定义/动态块副本，请点选仍为外文的对象再译。\n");
                    }
                    else
                    {
                        ed.WriteMessage($"\n[墨鼠CAD] ❌ 计划安全校验失败: {errMessage}\n  已安全中止写回，图纸未做修改{(activeJob != null ? "；云端取消及积分返还请以服务端任务状态为准" : "")}。\n");
                    }
                    break;
                }

                ed.WriteMessage(usedInteractiveTranslate ? "\n[墨鼠CAD] 翻译就绪，按条渐进写回..." : "\n[墨鼠CAD] 翻译就绪，正在单事务原子执行 Contracts 安全写回...");
                // Progressive per-item writing is used only after the interactive call and only
                // when the plan has more than one operation. In that case the writer receives the
                // clustered units and options instead of the validated plan; in every other case
                // the plan runs as a single transaction.
                var writeStopwatch = Stopwatch.StartNew();
                // 交互快译且有多条操作时按条渐进写回，否则单事务原子写回。
                var writeRes = (usedInteractiveTranslate && contractWritebackPlan.Operations != null && contractWritebackPlan.Operations.Count > 1)
                    ? ProgressiveWriteback(doc.Database, clusteredUnits, drawingId, options, isBilingualWrite, confirmDynamicShared, ed)
                    : ContractWritebackExecutor.Execute(doc.Database, contractWritebackPlan, confirmDynamicShared);
                long writeAndVerifyMs = writeStopwatch.ElapsedMilliseconds;

                if (writeRes.Success)
                {
                    // Stays false when no job was created, which selects the zero-points line in
                    // the summary.
                    bool settleInProgress = false;
                    if (activeJob != null)
                    {
                        // 写回成功后始终告知服务端实际成功写回的条目。
                        var translatedItems = activeJob.items ?? new List<TranslatedItemData>();
                        // Only applied ids that the server actually returned are committed; they
                        // are de-duplicated and sorted with ordinal comparison.
                        var itemIds = new HashSet<string>(translatedItems.Where(item => item != null && !string.IsNullOrWhiteSpace(item.item_id)).Select(item => item.item_id), StringComparer.Ordinal);
                        var appliedItemIds = writeRes.AppliedUnitIds
                            .Where(itemIds.Contains)
                            .Distinct(StringComparer.Ordinal)
                            .OrderBy(id => id, StringComparer.Ordinal)
                            .ToList();
                        var commitPayload = new CommitJobRequestPayload
                        {
                            client_commit_id = Guid.NewGuid().ToString("D"),
                            applied_item_count = writeRes.AppliedCount,
                            applied_item_ids = appliedItemIds,
                            drawing_fingerprint = drawingId
                        };
                        // 捕获任务快照供后台结算使用（不捕获写回结果的可变状态）。
                        var activeJobId = activeJob.id;
                        // Values are copied into locals before the background task starts because
                        // the next round sets activeJob back to null.
                        reservedPointsForLog = activeJob.reserved_points;
                        var apiForSettle = _apiClient;
                        settleAndVerifyMs = 0;
                        settleInProgress = true;
                        // The commit runs in the background without being awaited, so the next
                        // round can start at once. A failure is printed to whichever document is
                        // active when it happens.
                        Task.Run(async () =>
                        {
                            try
                            {
                                await apiForSettle.CommitJobAsync(activeJobId, commitPayload).ConfigureAwait(false);
                            }
                            catch (Exception ex)
                            {
                                try
                                {
                                    var doc2 = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                                    var ed2 = doc2 != null ? doc2.Editor : null;
                                    if (ed2 != null)
                                    {
                                        ed2.WriteMessage($"\n[墨鼠CAD 提示] 后台结算未完成，可 MSRECOVER。任务 {activeJobId}。原因：{ex.Message}\n");
                                    }
                                }
                                catch { }
                            }
                        });
                    }

                    ed.WriteMessage("\n=======================================================");
                    ed.WriteMessage("\n[墨鼠CAD] ✅ Contracts 翻译写回成功！");
                    ed.WriteMessage($"\n  成功写回对象数: {writeRes.AppliedCount}");
                    ed.WriteMessage($"\n  备份实体数    : {writeRes.BackedUpCount}");
                    // 锁定图层上的对象被跳过时提示用户。
                    if (writeRes.SkippedCount > 0)
                    {
                        ed.WriteMessage($"\n  ⚠️ 锁定层跳过数: {writeRes.SkippedCount}（解锁后重翻该条，详见警告）");
                    }
                    if (translatedTableRetainedOriginal > 0)
                    {
                        ed.WriteMessage($"\n  ⚠️ 未译内容跳过: {translatedTableRetainedOriginal} 条，保留原文且不计费");
                    }

                    // The reserved points are shown here, not AppliedCount, because settlement is
                    // tracked separately from the objects written.
                    if (activeJob != null)
                    {
                        // Commit/settle is tracked separately from delivered AutoCAD writes;
                        // AppliedCount alone must not be displayed as the points debited.
                        ed.WriteMessage($"\n  本次云端积分  : 约 {reservedPointsForLog}（{(settleInProgress ? "写回已完成，结算后台进行中" : "积分结算状态待核查，请勿重复翻译")}）");
                    }
                    else
                    {
                        ed.WriteMessage("\n  本次云端积分  : 0");
                    }
                    if (usedInteractiveTranslate)
                    {
                        ed.WriteMessage("\n  通道          : 交互快译（无共享队列轮询）");
                    }
                    // The request/reserve stage adds quote time to the reserve time, and the
                    // first-token value prints n/a when the server gave none.
                    ed.WriteMessage($"\n  阶段耗时: 提取 {localAssemblyMs} ms；请求/冻结 {quoteClientMs + (activeJob?.reserve_elapsed_ms ?? 0)} ms；模型首字 {(modelFirstTokenMs.HasValue ? modelFirstTokenMs.Value.ToString() + " ms" : "n/a")}；模型完成 {interactiveModelMs} ms；写回 {writeAndVerifyMs} ms；结算 {(settleInProgress ? "后台异步" : settleAndVerifyMs.ToString() + " ms")}");
                    // The overhead total is extraction time plus queue wait plus write time; model
                    // time and background settlement are left out.
                    ed.WriteMessage($"\n  模型外开销约  : {localAssemblyMs + interactiveQueueWaitMs + writeAndVerifyMs} ms（目标 ≤ 300 ms；含提取/报价冻结/写回，不含模型与后台结算）");

                    if (writeRes.ValidationWarnings != null && writeRes.ValidationWarnings.Count > 0)
                    {
                        ed.WriteMessage("\n  ⚠️ 跳过明细      :");
                        // At most ten warnings are listed.
                        foreach (var warn in writeRes.ValidationWarnings.Take(10))
                        {
                            ed.WriteMessage($"\n    - {warn}");
                        }
                    }
                    ed.WriteMessage("\n  提示: 原文备份已妥善存至备份图层，原图结构与图层完好无损。");
                    ed.WriteMessage("\n=======================================================\n");
                }
                else
                {
                    // 写回失败：通知云端取消
                    if (activeJob != null)
                    {
                        // A failed write asks the server to cancel the job, prints any error from
                        // that request, and then ends the command.
                        try { Task.Run(async () => await _apiClient.CancelJobAsync(activeJob.id)).GetAwaiter().GetResult(); }
                        catch (Exception canEx) { ed.WriteMessage($"\n[墨鼠CAD 提示] 云端取消通知异常: {canEx.Message}\n"); }
                    }

                    ed.WriteMessage("\n=======================================================");
                    ed.WriteMessage($"\n[墨鼠CAD] ❌ Contracts 写回失败: {writeRes.ErrorMessage}");
                    ed.WriteMessage("\n  原图保护机制生效: CAD 单一事务已全额回滚，原图 100% 完好无损！");
                    if (activeJob != null)
                    {
                        ed.WriteMessage("\n  积分状态: 已请求云端取消；是否返还请以服务端任务与余额结果为准。");
                    }
                    ed.WriteMessage("\n=======================================================\n");
                    break;
                }
            }
            }
            catch (DrarazoApiException apiEx)
            {
                // API 异常：通知云端取消 (除非 401 登录过期状态判定不明确)
                if (activeJob != null && apiEx.StatusCode != 401)
                {
                    // A 401 skips the cancel request, and the message below tells the user to
                    // check the job's state.
                    try { Task.Run(async () => await _apiClient.CancelJobAsync(activeJob.id)).GetAwaiter().GetResult(); }
                    catch { }
                }

                // 专门处理登录过期 / 认证无效
                if (apiEx.StatusCode == 401)
                {
                    // Without a job the advice is to log in again; with a job, the user is told to
                    // check its state first so the same text is not submitted twice.
                    string nextStep = activeJob == null
                        ? "请运行 MSLOGIN 重新登录后再操作。"
                        : $"任务 {activeJob.id} 的最终状态未确认。请先核对任务/积分状态或联系支持，再决定是否重试，避免重复提交。";
                    ed.WriteMessage($"\n[墨鼠CAD 服务端异常] 登录凭据无效或已过期（HTTP 401）。错误码: {apiEx.ErrorCode}, 信息: {apiEx.Message}\n{nextStep}\n");
                }
                else
                {
                    ed.WriteMessage($"\n[墨鼠CAD 服务端异常] 错误码: {apiEx.ErrorCode}, 信息: {apiEx.Message}\n");
                }
            }
            catch (Exception ex)
            {
                // 通用系统异常：通知云端取消
                if (activeJob != null)
                {
                    // Any other failure attempts a best-effort cancel of the current round's job,
                    // ignores errors from that attempt, and prints the exception message.
                    try { Task.Run(async () => await _apiClient.CancelJobAsync(activeJob.id)).GetAwaiter().GetResult(); }
                    catch { }
                }
                ed.WriteMessage($"\n[墨鼠CAD 执行异常] {ex.Message}\n");
            }
        }
    }
}
