/*
 * Runs a loop of translate-and-write-back rounds on the active drawing, until the user makes an
 * empty or cancelled selection. The run first settles its options, its terms consent and a drawing
 * identifier. Each round then extracts and merges the selected text into clusters, decides which
 * clusters to translate, and answers what it can from the local glossary and cache. The rest goes
 * to the cloud service, either as a fast interactive call or as a quote followed by a queued job.
 * The round then builds, validates and executes a writeback plan and starts a background commit.
 * The `job` variable lives outside the loop, so every failure path can report the outcome of the
 * current round's server job.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using Gssoft.Gscad.ApplicationServices;
using Gssoft.Gscad.DatabaseServices;
using Gssoft.Gscad.EditorInput;
using Drarazo.Core.Network;
using Drarazo.Core.Processing;
using Models = Drarazo.Core.Models;

namespace Drarazo.GstarCAD.Legacy
{
    public partial class PluginCommands
    {
        /// <summary>
        /// showDialog true takes options from the modal settings window, and false loads the saved
        /// options. Nothing is returned: every outcome is written to the editor, and exceptions end
        /// in the two handlers at the bottom.
        /// </summary>
        private void ExecuteContractsTranslation(bool showDialog)
        {
            var doc = Gssoft.Gscad.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            // Without an active document or editor there is nowhere to report, so the command
            // quietly does nothing.
            if (doc == null || doc.Editor == null)
            {
                return;
            }

            var editor = doc.Editor;
            // Declared outside the try block so the catch handlers can tell the server about the
            // last job created. The loop resets it at the start of each round, so a round that
            // already committed is never cancelled by a later failure.
            JobResponseData? job = null;

            try
            {
                // 企业版租约
                bool enterpriseHttp = EnterpriseSettings.Load().Enabled;
                // In enterprise mode a lease is taken before any dialog opens.
                // GetAwaiter().GetResult() blocks until it finishes and rethrows the original
                // exception, which the outer handlers then catch.
                if (enterpriseHttp)
                {
                    System.Threading.Tasks.Task.Run(async () =>
                    {
                        await _apiClient.AcquireEnterpriseLeaseAsync();
                    }).GetAwaiter().GetResult();
                }

                TranslationOptions? options;
                if (showDialog)
                {
                    var wpfWindow = new TranslationSettingsWpfWindow();
                    var result = Gssoft.Gscad.ApplicationServices.Core.Application.ShowModalWindow(wpfWindow);
                    // ShowModalWindow yields a nullable bool, so both false and null (a closed
                    // window) count as a cancel.
                    if (result != true)
                    {
                        editor.WriteMessage("\n[墨鼠CAD] 用户已取消操作。\n");
                        return;
                    }
                    options = wpfWindow.Options;
                }
                else
                {
                    // The quick path reuses whatever was last saved and announces that, so the
                    // user knows the settings window was bypassed.
                    options = TranslationSettingsWpfWindow.LoadPersistedOptions();
                    editor.WriteMessage("\n[墨鼠CAD] 快捷执行 Contracts 翻译写回 (使用已保存配置，如需修改配置请使用 SSTRANSLATE)");
                }

                editor.WriteMessage($"\n[墨鼠CAD] 当前配置: {options!.SourceLang} -> {options.TargetLang} | 行业: {options.Domain} | 字库: {(options.EnableLocalGlossary ? "启用" : "禁用")}");

                // Local-only enterprise mode has no cloud fallback, so glossary lookup is forced
                // on for this run whatever the saved flag says.
                if (enterpriseHttp && EnterpriseSettings.Load().LocalOnly)
                {
                    options.EnableLocalGlossary = true;
                }

                // 云端翻译必须已同意用户协议与隐私说明。
                if (!options.TermsAccepted && !(enterpriseHttp && EnterpriseSettings.Load().LocalOnly))
                {
                    editor.WriteMessage("\n[墨鼠CAD] ❌ 尚未同意《用户协议与隐私说明》，无法使用云端翻译。请重新打开设置窗口勾选同意后重试。\n");
                    return;
                }

                // 拿图纸身份标识
                string drawingId = CadDrawingIdentity.ResolveDrawingId(doc.Database, doc);
                // The identifier is sent as the drawing fingerprint with every request and used to
                // key the plan, so an unsaved drawing stops the command before anything is
                // selected.
                if (string.IsNullOrWhiteSpace(drawingId))
                {
                    editor.WriteMessage("\n[墨鼠CAD] ❌ 无法识别当前图纸唯一身份标识（图纸尚未存盘或无持久指纹），写回流程已安全终止 (Fail-closed)。请先将图纸保存至磁盘后重试。\n");
                    return;
                }

                string? writeFailureMessage = null;
                // Counts every prompt shown, including the final empty one. Cancelling the third
                // prompt therefore reports 3 - 1 = 2 rounds.
                int transRound = 0;
                while (true)
                {
                    // Per-round timing and billing figures start from zero each round, so the
                    // summary shows only this round.
                    job = null;
                    long extMs = 0;
                    long submitMs = 0;
                    long modelWaitMs = 0;
                    long serviceQueueMs = 0;
                    long writeMs = 0;
                    long settleMs = 0;
                    long? firstTokenMs = null;
                    long quoteElapsedMs = 0;
                    long reserveElapsedMs = 0;
                    int unmatchedCount = 0;
                    int charged = 0;
                    bool interactiveUsed = false;
                    bool settleRunning = false;
                    transRound++;

                    var selOptions = new PromptSelectionOptions();
                    selOptions.MessageForAdding = "\n[墨鼠CAD] 请框选待翻译的 CAD 文字或表格 (选完右键或回车立即翻译，空选/ESC 结束): ";
                    var selResult = PickObjects(editor, selOptions);

                    // An empty or cancelled selection ends the whole command, not just the round.
                    if (selResult.Status != PromptStatus.OK || selResult.Value == null || selResult.Value.Count == 0)
                    {
                        if (transRound > 1)
                        {
                            editor.WriteMessage("\n[墨鼠CAD] 连续翻译结束，共完成 {0} 轮。\n", transRound - 1);
                        }
                        else
                        {
                            editor.WriteMessage("\n[墨鼠CAD] 未选中任何对象，操作结束。\n");
                        }
                        return;
                    }

                    var selectedIds = selResult.Value.GetObjectIds();
                    editor.WriteMessage($"\n[墨鼠CAD] 已框选 {selectedIds.Length} 个对象，正在提取文字...\n");

                    // 阶段①：选区提取（共享动态块定义必须显式确认）
                    var swExtract = System.Diagnostics.Stopwatch.StartNew();
                    // The first pass leaves out text that sits in shared dynamic block
                    // definitions. When the pass reports such references, the user is asked, and a
                    // Yes re-extracts with the extra flag and replaces scanResult. The same choice
                    // is later passed to the writeback so it may change the shared definition.
                    var scanResult = SelectionTextExtractor.ExtractFromSelection(doc.Database, selectedIds);
                    extMs = swExtract.ElapsedMilliseconds;

                    bool includeSharedBlock = false;
                    if (scanResult.SharedDynamicSkippedReferenceCount > 0)
                    {
                        includeSharedBlock = BrandMessageBox.Show(
                            "选区包含共用动态块定义的文字。允许后，同一图纸中共用该定义的其他块也会一起变化；请检查译文及块的可见性状态。\n\n选择“是”将这些文字纳入报价；选择“否”则跳过，不送云、不计费。",
                            "墨鼠 CAD · 共享动态块",
                            System.Windows.MessageBoxButton.YesNo,
                            System.Windows.MessageBoxImage.None) == System.Windows.MessageBoxResult.Yes;

                        if (includeSharedBlock)
                        {
                            scanResult = SelectionTextExtractor.ExtractFromSelection(doc.Database, selectedIds, true);
                        }
                    }

                    // Null entries from the extractor are dropped, and each remaining unit goes
                    // through CloneTranslationUnit before the later steps change it.
                    var unitsList = new List<Models.Contracts.TranslationUnit>();
                    if (scanResult.TranslationUnits != null)
                    {
                        foreach (var u in scanResult.TranslationUnits)
                        {
                            if (u != null)
                            {
                                unitsList.Add(CloneTranslationUnit(u));
                            }
                        }
                    }

                    // Finding no text is not an error: the loop simply prompts again.
                    if (unitsList.Count == 0)
                    {
                        editor.WriteMessage("\n[墨鼠CAD] 选区内没有提取到任何 CAD 文字对象，请重新框选。\n");
                        continue;
                    }

                    // 合并镜像 + 成簇
                    var mergeOptions = new Drarazo.Core.Processing.ContractMergeOptions();
                    // Ruling lines found in the selection are given to the merger only when there
                    // are some, otherwise its defaults apply.
                    if (scanResult.RulingLines != null && scanResult.RulingLines.Count > 0)
                    {
                        mergeOptions.RulingLines = scanResult.RulingLines;
                    }

                    // Order matters here. Row words are joined first and replace unitsList, the
                    // graph is built on the joined list, and clustering yields the units used from
                    // here on. The unit count shown later is therefore the post-join count.
                    unitsList = Drarazo.Core.Processing.ContractMergeGraphBuilder.JoinRowWords(unitsList, mergeOptions);
                    var graph = Drarazo.Core.Processing.ContractMergeGraphBuilder.BuildGraph(unitsList, mergeOptions);
                    var clusters = Drarazo.Core.Processing.ContractMergeGraphBuilder.ClusterUnits(unitsList, graph);

                    // 判定路由
                    var itemsList = new List<Models.Contracts.TranslationUnit>();
                    int skipAttrTemplates = 0;
                    int skipDimTemplates = 0;
                    int skipMultileaderTemplates = 0;
                    foreach (var u in clusters)
                    {
                        if (u == null)
                        {
                            continue;
                        }

                        // In bilingual mode, multileaders and dimensions are kept as original
                        // text. In replace mode they fall through to the decision engine like
                        // ordinary text.
                        if (u.UnitType == Models.Contracts.TranslationUnitType.MultiLeader
                            && options.WriteMode == Drarazo.Core.Processing.WritebackMode.Bilingual)
                        {
                            u.ShouldTranslate = Models.Contracts.ShouldTranslateDecision.No;
                            u.TranslatedText = string.Empty;
                            skipMultileaderTemplates++;
                        }
                        else if (u.UnitType == Models.Contracts.TranslationUnitType.Dimension
                                 && options.WriteMode == Drarazo.Core.Processing.WritebackMode.Bilingual)
                        {
                            // 尺寸标注在双语模式下保留原文。
                            u.ShouldTranslate = Models.Contracts.ShouldTranslateDecision.No;
                            u.TranslatedText = string.Empty;
                            skipDimTemplates++;
                        }
                        else if (u.UnitType == Models.Contracts.TranslationUnitType.AttributeDefinition
                                 || (u.UnitType == Models.Contracts.TranslationUnitType.BlockAttribute
                                     && (options.WriteMode == Drarazo.Core.Processing.WritebackMode.Bilingual
                                         || !SafeSingleLineAttribute(doc.Database, u))))
                        {
                            // 属性定义、双语模式下的块属性及不安全的块属性跳过并清空译文；
                            // 护栏内的单行及安全多行属性仍参与翻译替换。
                            u.ShouldTranslate = Models.Contracts.ShouldTranslateDecision.No;
                            u.TranslatedText = string.Empty;
                            skipAttrTemplates++;
                        }
                        else
                        {
                            // The engine sets ShouldTranslate from the unit's text and the
                            // language pair. Only a Yes gets format protection and joins
                            // itemsList, and every other decision clears any translation.
                            Drarazo.Core.Processing.ContractTranslationDecisionEngine.Apply(u, options.TargetLang, options.SourceLang);
                            if (u.ShouldTranslate == Models.Contracts.ShouldTranslateDecision.Yes)
                            {
                                // 合并镜像后再保护标记，再送引擎。
                                Drarazo.Core.Processing.ContractTranslationItemMapper.ApplyFormatProtection(u);
                                itemsList.Add(u);
                            }
                            else
                            {
                                u.TranslatedText = string.Empty;
                            }
                        }
                    }

                    if (skipDimTemplates > 0)
                    {
                        editor.WriteMessage("\n[墨鼠CAD] 尺寸标注说明当前仅支持原地替换，双语模式已保留原文（未送云、不计费）。\n");
                    }

                    if (skipMultileaderTemplates > 0)
                    {
                        editor.WriteMessage("\n[墨鼠CAD] 多重引线文字当前仅支持原地替换，双语模式已保留原文（未送云、不计费）。\n");
                    }

                    if (skipAttrTemplates > 0)
                    {
                        editor.WriteMessage($"\n[墨鼠CAD] 跳过 {skipAttrTemplates} 条不安全的块属性/属性定义（常量/字段/外参/锁定/双语、超长或不安全多行、或 ATTDEF，未送云、不计费）；护栏内单行及安全多行属性仍会翻译。\n");
                    }

                    // When every cluster was skipped or judged not to need translation, the round
                    // ends without sending anything. The message tells apart an attribute-only
                    // selection from text that needs no translation.
                    if (itemsList.Count == 0)
                    {
                        if (skipAttrTemplates > 0)
                        {
                            editor.WriteMessage("\n[墨鼠CAD] 本轮仅含块属性/属性定义文字，已按策略跳过（未送云、不计费），未修改图纸。请继续框选其它文字。\n");
                        }
                        else
                        {
                            editor.WriteMessage("\n[墨鼠CAD] 选区内文本经智能研判均为无需翻译项（纯数字/符号/已是目标语言），请继续框选下一处。\n");
                        }
                        continue;
                    }

                    // 剔除当前无法安全写回的对象，使跳过报告与实际计费条数一致。
                    {
                        bool filterBilingual = options != null && options.WriteMode == Drarazo.Core.Processing.WritebackMode.Bilingual;
                        // Removes in place the items the writeback cannot handle safely and
                        // returns how many went. This happens before any quote, so removed items
                        // are never priced or sent, and the message reports the remaining count.
                        int swFiltered = Drarazo.Core.Processing.ContractWritebackPlanBuilder.ExcludeManualReviewUnits(itemsList, filterBilingual);
                        if (swFiltered > 0)
                        {
                            editor.WriteMessage($"\n[墨鼠CAD] 本轮跳过 {swFiltered} 条当前无法安全写回的对象{(filterBilingual ? "（含双语对照限制）" : "（含属性定义等）")}（未送云、不计费）；其余 {itemsList.Count} 条继续处理。\n");
                        }

                        if (itemsList.Count == 0)
                        {
                            editor.WriteMessage("\n[墨鼠CAD] 本轮没有可安全写回的待翻译对象，请继续框选下一处。\n");
                            continue;
                        }
                    }

                    editor.WriteMessage($"\n[墨鼠CAD] 本轮：选中 {selectedIds.Length} 个对象，提取文字 {unitsList.Count} 条，其中待翻译 {itemsList.Count} 条。\n");

                    // 本地层优先：先做本地术语库/译文缓存分流，未命中的才送云。
                    var localGlossary = Drarazo.Core.Processing.LocalGlossaryManager.Instance;
                    var localCache = Drarazo.Core.Network.LocalTranslationCache.Instance;
                    bool useLocalGlossary = options != null && options.EnableLocalGlossary;
                    var localResult = new Dictionary<string, string>(StringComparer.Ordinal);
                    var needCloud = new List<Models.Contracts.TranslationUnit>();
                    int cacheHits = 0;
                    foreach (var u in itemsList)
                    {
                        string srcForLocal = !string.IsNullOrEmpty(u.ProtectedText) ? u.ProtectedText : u.SourceText;
                        string localText;
                        if (useLocalGlossary && localGlossary.TryLookup(srcForLocal, options!.SourceLang, options.TargetLang, options.Domain, out localText))
                        {
                            localResult[u.UnitId] = localText;
                        }
                        else if (localCache.TryLookup(srcForLocal, options!.SourceLang, options.TargetLang, options.Domain, out localText))
                        {
                            localResult[u.UnitId] = localText;
                            cacheHits++;
                        }
                        else
                        {
                            needCloud.Add(u);
                        }
                    }

                    if (cacheHits > 0)
                    {
                        editor.WriteMessage($"\n[墨鼠CAD] 本地译文缓存命中 {cacheHits} 条，跳过云端。\n");
                    }

                    // In local-only mode, cache and glossary misses keep their original text. With
                    // no hits at all the round ends. Otherwise needCloud is emptied, so the cloud
                    // branch is skipped and the zero-points message prints.
                    if (enterpriseHttp && EnterpriseSettings.Load().LocalOnly && needCloud.Count > 0)
                    {
                        editor.WriteMessage($"\n[墨鼠企业版] 仅本地术语库模式：未命中的 {needCloud.Count} 条保留原文，不调用模型。");
                        foreach (var skipped in needCloud)
                        {
                            skipped.ShouldTranslate = Models.Contracts.ShouldTranslateDecision.No;
                            skipped.TranslatedText = string.Empty;
                        }
                        needCloud.Clear();
                        if (localResult.Count == 0)
                        {
                            editor.WriteMessage("\n[墨鼠企业版] 当前选区没有术语库命中，未修改图纸。\n");
                            continue;
                        }
                    }

                    // 预扫描
                    PrintContractsScanReport(editor, scanResult, clusters.Count, itemsList.Count, localResult.Count, needCloud.Count);

                    if (needCloud.Count > 0)
                    {
                        // Payloads are built only from units that missed locally. The same list
                        // feeds the estimate, the interactive request, the quote and the job, so
                        // all of them price the same items.
                        List<ApiItemPayload> preparedPayloads = Drarazo.Core.Processing.ContractTranslationItemMapper.PrepareApiPayloads(needCloud);
                        Drarazo.Core.Processing.QuoteEstimateResult estimate = Drarazo.Core.Processing.TranslationQuoteEstimator.Estimate(preparedPayloads);
                        editor.WriteMessage($"\n[墨鼠CAD] 需云端 {estimate.ItemCount} 条，计费字符 {estimate.BillableChars}，预估 {estimate.QuotedPoints} 积分（阶梯）。");

                        // 块内文字：写回会改块定义，全图该块的所有引用一起变化，提醒用户。
                        var blockNames = new System.Collections.Generic.List<string>();
                        foreach (var u in itemsList)
                        {
                            if (u == null || u.UnitType != Models.Contracts.TranslationUnitType.BlockText) { continue; }
                            var path = u.Locator == null ? null : u.Locator.BlockPath;
                            var bn = path != null && path.Count > 0 ? path[0] : string.Empty;
                            if (!string.IsNullOrEmpty(bn) && !blockNames.Contains(bn)) { blockNames.Add(bn); }
                        }
                        if (blockNames.Count > 0)
                        {
                            var names = string.Join("、", blockNames.ToArray());
                            editor.WriteMessage($"\n[墨鼠CAD] 本次含块内文字 {blockNames.Count} 个块定义 ({names})：写回将改块定义，全图同名引用更新；可 U 撤销。");
                        }

                        // 积分确认
                        const int pointsConfirmThreshold = 5;
                        if (!enterpriseHttp && !options!.NeverPromptConfirm && estimate.QuotedPoints >= pointsConfirmThreshold)
                        {
                            var confirm = BrandMessageBox.Show(
                                $"本次预估消耗约 {estimate.QuotedPoints} 积分（按实际成功写回结算）。是否继续？",
                                "墨鼠 CAD · 积分确认",
                                System.Windows.MessageBoxButton.YesNo,
                                System.Windows.MessageBoxImage.None);
                            if (confirm != System.Windows.MessageBoxResult.Yes)
                            {
                                editor.WriteMessage("\n[墨鼠CAD] 用户取消，未创建任务、未扣积分。\n");
                                continue;
                            }
                        }
                        else if (!enterpriseHttp && estimate.QuotedPoints > 0)
                        {
                            editor.WriteMessage($"\n[墨鼠CAD] 报价 {estimate.QuotedPoints} 积分（<{pointsConfirmThreshold} 免确认），开始翻译。\n");
                        }

                        if (enterpriseHttp)
                        {
                            editor.WriteMessage("\n[墨鼠企业版] 使用企业自有 API，不扣墨鼠积分。\n");
                        }

                        // 云端翻译
                        editor.WriteMessage("\n[墨鼠CAD] 正在调用云端翻译引擎...");

                        // 阶段②：API 提交（交互快译 / Quote+Job 兜底）
                        bool interactiveOk = false;
                        // The fast path needs a non-enterprise account, at most 80 items and at
                        // most 6000 billable characters. For example, 50 items with 6001
                        // characters go through the quote and queued job instead.
                        if (!enterpriseHttp && estimate.ItemCount <= 80 && estimate.BillableChars <= 6000)
                        {
                            try
                            {
                                var interactiveRequest = new InteractiveTranslateRequestPayload
                                {
                                    source_lang = options!.SourceLang,
                                    target_lang = options.TargetLang,
                                    domain = options.Domain,
                                    drawing_fingerprint = drawingId,
                                    terms_accepted = options.TermsAccepted,
                                    items = preparedPayloads,
                                    stream = true
                                };
                                job = _apiClient.TranslateInteractiveAsync(interactiveRequest, null)
                                    .GetAwaiter().GetResult();
                                interactiveUsed = true;
                                interactiveOk = true;
                                submitMs = job?.client_wait_ms ?? 0;
                                quoteElapsedMs = job?.quote_elapsed_ms ?? 0;
                                firstTokenMs = job?.first_token_ms;
                                modelWaitMs = job?.model_elapsed_ms ?? 0;
                                reserveElapsedMs = job?.reserve_elapsed_ms ?? 0;
                                // Queue time is the client wait minus the model time, floored at
                                // zero. For example, a 1500 ms wait with 1200 ms of model time
                                // gives 300 ms.
                                serviceQueueMs = Math.Max(0, submitMs - modelWaitMs);
                                editor.WriteMessage($"\n[墨鼠CAD] 交互快译成功（报价+冻结+模型一次完成，排队 0）。服务端报价 {quoteElapsedMs} ms / 冻结 {reserveElapsedMs} ms。\n");
                            }
                            catch (DrarazoApiException fastEx)
                                when (string.Equals(fastEx.ErrorCode, "INTERACTIVE_TOO_LARGE", StringComparison.OrdinalIgnoreCase)
                                      || string.Equals(fastEx.ErrorCode, "ACCOUNT_BUSY", StringComparison.OrdinalIgnoreCase)
                                      || fastEx.StatusCode == 413
                                      || fastEx.StatusCode == 404
                                      || fastEx.StatusCode == 426)
                            {
                                editor.WriteMessage($"\n[墨鼠CAD] 快译不可用（{fastEx.ErrorCode ?? fastEx.Message}），回落常规排队...\n");
                            }
                        }

                        if (!interactiveOk)
                        {
                            // 报价→创建任务
                            editor.WriteMessage("\n[墨鼠CAD] 正在向服务器请求实时计费报价...");
                            // Fallback path: a quote is priced first, and the job is then created
                            // against the returned quote_id.
                            var quotePayload = new QuoteRequestPayload
                            {
                                source_lang = options!.SourceLang,
                                target_lang = options.TargetLang,
                                engine = "deepseek",
                                domain = options.Domain,
                                items = preparedPayloads
                            };

                            var quoteResp = System.Threading.Tasks.Task.Run(async () =>
                            {
                                return await _apiClient.GetQuoteAsync(quotePayload);
                            }).GetAwaiter().GetResult();

                            quoteElapsedMs = quoteResp.client_elapsed_ms;
                            // Outside enterprise mode, a quote without the "item-v1" settlement
                            // version ends the whole command before any job is created.
                            if (!enterpriseHttp
                                && !string.Equals(quoteResp.settlement_version, "item-v1", StringComparison.Ordinal))
                            {
                                editor.WriteMessage("\n[墨鼠CAD] 服务端暂未启用逐条计费保护，本次未创建翻译任务。\n");
                                return;
                            }

                            editor.WriteMessage($"\n[墨鼠CAD] 服务端报价 {quoteResp.quoted_points} 积分，创建排队任务...\n");
                            // A fresh client_job_id is generated for each submission, and quote_id
                            // ties the job to the quote just received.
                            var jobPayload = new CreateJobRequestPayload
                            {
                                client_job_id = Guid.NewGuid().ToString("D"),
                                quote_id = quoteResp.quote_id,
                                drawing_fingerprint = drawingId,
                                domain = options.Domain,
                                terms_accepted = options.TermsAccepted,
                                source_lang = options.SourceLang,
                                target_lang = options.TargetLang,
                                items = preparedPayloads,
                                queue_class = "interactive"
                            };

                            job = System.Threading.Tasks.Task.Run(async () =>
                            {
                                return await _apiClient.CreateJobAsync(jobPayload);
                            }).GetAwaiter().GetResult();

                            submitMs = job?.client_wait_ms ?? 0;
                            modelWaitMs = job?.model_elapsed_ms ?? 0;
                            serviceQueueMs = Math.Max(0, submitMs - modelWaitMs);
                        }

                        // 回填云端译文
                        Drarazo.Core.Processing.ContractTranslationItemMapper.ApplyTranslations(needCloud, job?.items);
                        unmatchedCount = needCloud.Count(u => u != null && u.ShouldTranslate == Models.Contracts.ShouldTranslateDecision.No
                            && u.DecisionTrace != null && u.DecisionTrace.Decisions != null
                            && u.DecisionTrace.Decisions.Any(d => d != null && (d.Reason == "unchanged_translation_kept_original" || d.Reason == "empty_translation_kept_original" || d.Reason == "dimension_annotation_unsafe_kept_original")));

                        // 沉淀：仅云端返回的项入库+写缓存
                        var localPairs = new List<Tuple<string, string>>();
                        // Only translations returned by the cloud are learned, keyed the same way
                        // as the lookup. Units with protected tokens or an empty translation are
                        // left out. The cache is always updated, and the glossary only learns when
                        // it is enabled.
                        foreach (var u in needCloud)
                        {
                            if (u.ProtectedTokens != null && u.ProtectedTokens.Count > 0)
                            {
                                continue; // 含格式码的译文沉淀到术语库会污染
                            }
                            if (string.IsNullOrEmpty(u.TranslatedText))
                            {
                                continue;
                            }
                            string localSrc = !string.IsNullOrEmpty(u.ProtectedText) ? u.ProtectedText : u.SourceText;
                            localPairs.Add(Tuple.Create(localSrc, u.TranslatedText));
                        }

                        if (localPairs.Count > 0)
                        {
                            localCache.StoreMany(localPairs, options!.SourceLang, options.TargetLang, options.Domain);
                            if (useLocalGlossary)
                            {
                                int learned = localGlossary.BatchLearn(localPairs, options.SourceLang, options.TargetLang, options.Domain);
                                editor.WriteMessage($"\n[墨鼠CAD] 本地字库沉淀 {learned} 条；译文缓存已更新。");
                            }
                            else
                            {
                                editor.WriteMessage($"\n[墨鼠CAD] 译文缓存已写入 {localPairs.Count} 条。");
                            }
                        }
                    }
                    else
                    {
                        editor.WriteMessage("\n[墨鼠CAD] 选区均命中本地字库/缓存，0 积分写回。");
                    }

                    // 本地层译文回填
                    if (localResult.Count > 0)
                    {
                        var localUnits = new List<Models.Contracts.TranslationUnit>();
                        var localItems = new List<TranslatedItemData>();
                        foreach (var u in itemsList)
                        {
                            if (localResult.TryGetValue(u.UnitId, out var lt))
                            {
                                localUnits.Add(u);
                                localItems.Add(new TranslatedItemData { item_id = u.UnitId, translated_text = lt });
                            }
                        }

                        Drarazo.Core.Processing.ContractTranslationItemMapper.ApplyTranslations(localUnits, localItems);
                    }

                    // 双语对照: 把原文拼回译文，与字号缩放同处预处理，一致作用于两条写回通道。
                    bool bilingual = options != null && options.WriteMode == Drarazo.Core.Processing.WritebackMode.Bilingual;
                    double heightScale = (options != null && options.HeightScale > 0) ? options.HeightScale : 1.0;

                    foreach (var u in clusters)
                    {
                        if (u == null)
                        {
                            continue;
                        }

                        if (bilingual && !string.IsNullOrEmpty(u.TranslatedText)
                            && !ContractWritebackExecutor.UseTransLayerAppend(u.UnitType))
                        {
                            string spacer = (u.UnitType == Models.Contracts.TranslationUnitType.MText || u.UnitType == Models.Contracts.TranslationUnitType.Leader)
                                ? "\n"
                                : " ";
                            u.TranslatedText = u.SourceText + spacer + u.TranslatedText;
                        }

                        if (Math.Abs(heightScale - 1.0) > 0.001 && u.TextHeight > 0)
                        {
                            u.TextHeight *= heightScale;
                        }
                    }

                    // 企业版写回前续租
                    if (enterpriseHttp)
                    {
                        System.Threading.Tasks.Task.Run(async () =>
                        {
                            await _apiClient.AcquireEnterpriseLeaseAsync();
                        }).GetAwaiter().GetResult();
                    }

                    Models.Contracts.WritebackPlan writebackPlan;
                    try
                    {
                        // The plan covers all clusters, not just the translated items, so skipped
                        // units are part of it too. The position falls back to "Below" and the
                        // offset ratio to 1.0 when the options give none.
                        writebackPlan = Drarazo.Core.Processing.ContractWritebackPlanBuilder.BuildPlan(
                            clusters,
                            drawingId,
                            null,
                            bilingual,
                            options != null ? options.Position.ToString() : "Below",
                            (options != null && options.DownOffsetRatio > 0) ? options.DownOffsetRatio : 1.0);
                        StampTargetColor(writebackPlan, options != null ? options.ColorIndex : 0);
                    }
                    catch (Exception buildEx)
                    {
                        if (job != null)
                        {
                            try
                            {
                                var scopeCancelResult = System.Threading.Tasks.Task.Run(async () =>
                                    await _apiClient.ReportTranslationScopeOutcomeAsync(
                                        job.id,
                                        job.reservation_id ?? string.Empty,
                                        "api_rejected"));
                                _ = scopeCancelResult.GetAwaiter().GetResult();
                            }
                            catch
                            {
                            }
                        }
                        throw;
                    }

                    // 阶段③：写回执行前安全预检（fail-closed）
                    var validationResult = Drarazo.Core.Processing.ContractWritebackPlanValidator.Validate(writebackPlan, drawingId);
                    if (!validationResult.IsValid || !validationResult.CanExecute)
                    {
                        string valBlockReason = validationResult.GetExecutionBlockReason();
                        // 0 条可执行项不是错误：选区文本已是目标语言或与译文相同，给提示而非报错。
                        bool valNoExec = string.Equals(valBlockReason, "no_executable_operations", StringComparison.Ordinal);
                        string valMsg = valNoExec
                            ? "选区文本已是目标语言或与译文相同，无可写回项"
                            : $"写回计划安全预检未通过 (IsValid={validationResult.IsValid}, CanExecute={validationResult.CanExecute}): {valBlockReason}";
                        if (job != null)
                        {
                            try
                            {
                                var valCancelResult = System.Threading.Tasks.Task.Run(async () =>
                                    await _apiClient.ReportTranslationScopeOutcomeAsync(job.id, job.reservation_id ?? string.Empty, "api_rejected"));
                                _ = valCancelResult.GetAwaiter().GetResult();
                            }
                            catch
                            {
                            }
                        }
                        if (valNoExec)
                        {
                            editor.WriteMessage($"\n[墨鼠CAD] ℹ️ {valMsg}。图纸未修改{(job != null ? "；云端取消及积分返还请以服务端任务状态为准" : "")}。\n  若画面仍见外文，多半是未选中的块定义/动态块副本，请点选仍为外文的对象再译。\n");
                        }
                        else
                        {
                            editor.WriteMessage($"\n[墨鼠CAD] ❌ 计划安全校验失败: {valMsg}\n  已安全中止写回，图纸未做修改{(job != null ? "；云端取消及积分返还请以服务端任务状态为准" : "")}。\n");
                        }
                        return;
                    }

                    editor.WriteMessage(interactiveUsed ? "\n[墨鼠CAD] 翻译就绪，按条渐进写回..." : "\n[墨鼠CAD] 翻译就绪，正在单事务原子执行 Contracts 安全写回...");

                    // 阶段④：写回执行
                    var swWrite = System.Diagnostics.Stopwatch.StartNew();

                    // Progressive writeback is used only for interactive-path rounds whose plan
                    // has more than one operation. An interactive round with a single operation,
                    // and every queued round, goes through Execute with the validated plan.
                    var writeRes = interactiveUsed && writebackPlan.Operations != null && writebackPlan.Operations.Count > 1
                        ? ProgressiveWriteback(doc.Database, clusters, drawingId, options, bilingual, includeSharedBlock, editor)
                        : ContractWritebackExecutor.Execute(doc.Database, writebackPlan, includeSharedBlock);
                    writeMs = swWrite.ElapsedMilliseconds;
                    // A failed write leaves the loop with its message. The code after the loop is
                    // reached only this way, since every other exit returns or continues.
                    if (!writeRes.Success)
                    {
                        writeFailureMessage = writeRes.ErrorMessage;
                        break;
                    }

                    // 阶段⑤：后台异步结算记录（有积分任务才发；失败通过 MSRECOVER 恢复，不阻断成功写回）
                    if (job != null)
                    {
                        var returnedItemIds = new HashSet<string>(
                            (job.items ?? new List<TranslatedItemData>())
                                .Where(item => item != null && !string.IsNullOrWhiteSpace(item.item_id))
                                .Select(item => item.item_id),
                            StringComparer.Ordinal);
                        var appliedItemIds = writeRes.AppliedUnitIds
                            .Where(returnedItemIds.Contains)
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
                        string settleJobId = job.id;
                        // The points shown are the job's reserved points, not a settled amount.
                        charged = job.reserved_points;
                        // The background task captures these locals rather than job, because the
                        // next round sets job back to null while the task may still be running.
                        var apiForSettle = _apiClient;

                        settleMs = 0;
                        settleRunning = true;
                        // The commit task is not awaited, so the loop continues at once. A failure
                        // is written to whichever document is active by then, and errors from that
                        // write are swallowed.
                        _ = System.Threading.Tasks.Task.Run(async () =>
                        {
                            try
                            {
                                await apiForSettle.CommitJobAsync(settleJobId, commitPayload).ConfigureAwait(false);
                            }
                            catch (Exception ex)
                            {
                                try
                                {
                                    var host = Gssoft.Gscad.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                                    var ed = host != null ? host.Editor : null;
                                    ed?.WriteMessage($"\n[墨鼠CAD 提示] 后台结算未完成，可 MSRECOVER。任务 {settleJobId}。原因：{ex.Message}\n");
                                }
                                catch
                                {
                                }
                            }
                        });
                    }

                    editor.WriteMessage($"\n=======================================================");
                    editor.WriteMessage($"\n[墨鼠CAD] ✅ Contracts 翻译写回成功！");
                    editor.WriteMessage($"\n  成功写回对象数: {writeRes.AppliedCount}");
                    editor.WriteMessage($"\n  备份实体数    : {writeRes.BackedUpCount}");
                    if (writeRes.SkippedCount > 0)
                    {
                        editor.WriteMessage($"\n  ⚠️ 锁定层跳过数: {writeRes.SkippedCount}（解锁后重翻该条，详见警告）");
                    }
                    if (unmatchedCount > 0)
                    {
                        editor.WriteMessage($"\n  ⚠️ 未译内容跳过: {unmatchedCount} 条，保留原文且不计费");
                    }
                    editor.WriteMessage(job != null ? $"\n  本次云端积分  : 约 {charged}（{(settleRunning ? "写回已完成，结算后台进行中" : "积分结算状态待核查，请勿重复翻译")}）" : $"\n  本次云端积分  : 0");
                    if (interactiveUsed)
                    {
                        editor.WriteMessage($"\n  通道          : 交互快译（无共享队列轮询）");
                    }
                    // Request time adds the quote time and the job's reserve time. A missing
                    // first-token time prints as n/a.
                    editor.WriteMessage($"\n  阶段耗时: 提取 {extMs} ms；请求/冻结 {(quoteElapsedMs + (job?.reserve_elapsed_ms ?? 0))} ms；模型首字 {(firstTokenMs.HasValue ? firstTokenMs.Value + " ms" : "n/a")}；模型完成 {modelWaitMs} ms；写回 {writeMs} ms；结算 {(settleRunning ? "后台异步" : settleMs.ToString() + " ms")}");
                    editor.WriteMessage($"\n  模型外开销约  : {(extMs + serviceQueueMs + writeMs)} ms（目标 ≤ 300 ms；含提取/报价冻结/写回，不含模型与后台结算）");
                    if (writeRes.ValidationWarnings != null && writeRes.ValidationWarnings.Count > 0)
                    {
                        editor.WriteMessage($"\n  ⚠️ 跳过明细      :");
                        // Lists at most the first 10 warnings.
                        foreach (var warning in writeRes.ValidationWarnings.Take(10))
                        {
                            editor.WriteMessage($"\n    - {warning}");
                        }
                    }
                    editor.WriteMessage($"\n  提示: 原文备份已妥善存至备份图层，原图结构与图层完好无损。");
                    editor.WriteMessage($"\n=======================================================\n");

                    // 继续循环：本轮写回完成后，立刻开启下一轮框选翻译
                }

                // 写回失败：通知云端取消
                if (job != null)
                {
                    try
                    {
                        var cancelResult = System.Threading.Tasks.Task.Run(async () => await _apiClient.ReportTranslationScopeOutcomeAsync(job.id, job.reservation_id ?? string.Empty, "user_cancelled"))
                            .GetAwaiter().GetResult();
                    }
                    catch (Exception cancelEx)
                    {
                        editor.WriteMessage($"\n[墨鼠CAD 提示] 云端取消通知异常: {cancelEx.Message}\n");
                    }
                }

                editor.WriteMessage($"\n=======================================================");
                editor.WriteMessage($"\n[墨鼠CAD] ❌ Contracts 写回失败: {writeFailureMessage}");
                editor.WriteMessage($"\n  原图保护机制生效: CAD 单一事务已全额回滚，原图 100% 完好无损！");
                if (job != null)
                {
                    editor.WriteMessage($"\n  积分状态: 已请求云端取消；是否返还请以服务端任务与余额结果为准。");
                }
                editor.WriteMessage($"\n=======================================================\n");
            }
            catch (DrarazoApiException apiEx)
            {
                // An API error other than 401 reports an existing job as rejected. A 401 sends no
                // report and tells the user either to log in again or, when a job exists, to check
                // its state before retrying.
                if (job != null && apiEx.StatusCode != 401)
                {
                    try
                    {
                        var cancelResult = System.Threading.Tasks.Task.Run(async () => await _apiClient.ReportTranslationScopeOutcomeAsync(job.id, job.reservation_id ?? string.Empty, "api_rejected")).GetAwaiter().GetResult();
                    }
                    catch
                    {
                    }
                }
                if (apiEx.StatusCode == 401)
                {
                    string authAction = job == null
                        ? "请运行 MSLOGIN 重新登录后再操作。"
                        : $"任务 {job.id} 的最终状态未确认。请先核对任务/积分状态或联系支持，再决定是否重试，避免重复提交。";
                    editor.WriteMessage($"\n[墨鼠CAD 服务端异常] 登录凭据无效或已过期（HTTP 401）。错误码: {apiEx.ErrorCode}, 信息: {apiEx.Message}\n{authAction}\n");
                }
                else
                {
                    editor.WriteMessage($"\n[墨鼠CAD 服务端异常] 错误码: {apiEx.ErrorCode}, 信息: {apiEx.Message}\n");
                }
            }
            catch (Exception ex)
            {
                // Every other exception, including a rethrown plan-build failure, reports an
                // existing job as rejected, ignores any failure of that report, and prints the
                // message.
                if (job != null)
                {
                    try
                    {
                        var cancelResult = System.Threading.Tasks.Task.Run(async () => await _apiClient.ReportTranslationScopeOutcomeAsync(job.id, job.reservation_id ?? string.Empty, "api_rejected")).GetAwaiter().GetResult();
                    }
                    catch { }
                }
                editor.WriteMessage($"\n[墨鼠CAD 执行异常] {ex.Message}\n");
            }
        }
    }
}
