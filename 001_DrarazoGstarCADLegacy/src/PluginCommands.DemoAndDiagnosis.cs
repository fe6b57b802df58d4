/*
 * Runs a local translation demo over the user's selection, plus three helper commands: loading the
 * menu, a read-only table diagnosis, and storing a DeepSeek API key. The demo follows a fixed
 * pipeline. It extracts text units and merges them by geometry, then decides which ones need
 * translating. Text comes from the local glossary first, then the DeepSeek service, then a
 * built-in mock. It then builds, validates and executes a writeback plan against the drawing
 * database. The key lookup used by the demo checks an environment variable before a file under the
 * user's application data folder, and the key command writes that file. Progress and failures go
 * to the editor command line, and the demo and diagnosis wrap their work in a catch-all handler.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Gssoft.Gscad.Runtime;
using Gssoft.Gscad.Colors;
using Gssoft.Gscad.ApplicationServices;
using Gssoft.Gscad.EditorInput;
using Gssoft.Gscad.DatabaseServices;
using Gssoft.Gscad.Geometry;
using Gssoft.Gscad.Colors;
using Gssoft.Gscad.GraphicsInterface;
using Drarazo.Core.Models;
using Drarazo.Core.Models.Contracts;
using Drarazo.Core.Network;
using Drarazo.Core.Processing;
using Exception = System.Exception;

namespace Drarazo.GstarCAD.Legacy
{
    public partial class PluginCommands
    {
        /// <summary>
        /// Only acts as a local fallback: when enterprise settings are enabled the whole command is
        /// handed to TranslateSelection. The checks run in a set order (drawing identity,
        /// selection, unsupported types) so a run that cannot be written back ends before any
        /// glossary lookup or service call. Every return before the execute step leaves the drawing
        /// unmodified.
        /// </summary>
        [CommandMethod("MSDEMO")]
        public void DemoSelection()
        {
            // Declared up front as the out target of the glossary lookup in step 4.
            string localGlossaryHit;
            // Drarazo.Remote 接管：存在企业配置即转发到远程 AI，此命令变为备用
            // 本地翻译 Demo，保留作无网/无配置时的兜底。
            if (EnterpriseSettings.Load().Enabled)
            {
                TranslateSelection();
                return;
            }

            Document doc = Application.DocumentManager.MdiActiveDocument;
            // Without an active document or editor the command exits silently.
            if (doc == null || doc.Editor == null) return;
            Editor ed = doc.Editor;

            try
            {
                // 1. 独立多语言方向与模式设置 WPF 界面
                TranslationSettingsWpfWindow settingsWindow = new TranslationSettingsWpfWindow();
                // ShowModalWindow returns false or null when the window is cancelled or closed;
                // anything other than true ends the command before the drawing is touched.
                bool? dialogResult = Application.ShowModalWindow(settingsWindow);
                if (dialogResult != true)
                {
                    ed.WriteMessage("\n[墨鼠CAD] 用户已取消操作。\n");
                    return;
                }
                TranslationOptions options = settingsWindow.Options;
                
                // In bilingual mode the label names the position, and any value other than ABOVE,
                // RIGHT or LEFT is shown as below; otherwise it reads as in-place replacement.
                string writeModeDesc = options.WriteMode == WritebackMode.Bilingual ? string.Format("双语对照({0})", options.Position == BilingualPosition.ABOVE ? "上方" : (options.Position == BilingualPosition.RIGHT ? "右侧" : (options.Position == BilingualPosition.LEFT ? "左侧" : "下方"))) : "原地替换";
                ed.WriteMessage(string.Format("\n[墨鼠CAD] 当前配置: {0} -> {1} | 模式: {2} | 行业: {3} | 字高: {4:F2}x | 字库: {5}", 
                    options.SourceLang, options.TargetLang, writeModeDesc, options.Domain, options.HeightScale, 
                    (options.EnableLocalGlossary ? "启用" : "禁用")));

                // 先取当前图纸唯一身份标识，解析失败则立即 Fail-closed（不消耗 API、不触发写回）
                string demoDrawingId = CadDrawingIdentity.ResolveDrawingId(doc.Database, doc);
                if (string.IsNullOrWhiteSpace(demoDrawingId))
                {
                    ed.WriteMessage("\n[墨鼠CAD-演示] ❌ 无法识别当前图纸唯一身份标识（图纸尚未存盘或无持久指纹），演示流程已安全终止 (Fail-closed)。请先将图纸保存至磁盘后重试。\n");
                    return;
                }

                // 2. 获取用户交互框选对象
                PromptSelectionOptions pso = new PromptSelectionOptions();
                pso.MessageForAdding = "\n[墨鼠CAD] 请框选待翻译的 CAD 文字或表格 (右键或回车立即处理): ";
                PromptSelectionResult psr = ed.GetSelection(pso);

                // A cancelled prompt, a null set and an empty set all end the command here.
                if (psr.Status != PromptStatus.OK || psr.Value == null || psr.Value.Count == 0)
                {
                    ed.WriteMessage("\n[墨鼠CAD] 未选中任何对象，操作结束。\n");
                    return;
                }

                ObjectId[] selectedIds = psr.Value.GetObjectIds();

                // 3. 用 Contracts 提取选区 TranslationUnit (TEXT / MTEXT / 表格)
                ScanExtractionResult extractionResult = SelectionTextExtractor.ExtractFromSelection(doc.Database, selectedIds);
                // Each non-null extracted unit goes through CloneTranslationUnit before it is
                // used; null entries from extraction are dropped.
                List<TranslationUnit> execUnits = new List<TranslationUnit>();
                if (extractionResult.TranslationUnits != null)
                {
                    foreach (TranslationUnit u in extractionResult.TranslationUnits)
                    {
                        if (u == null) continue;
                        execUnits.Add(CloneTranslationUnit(u));
                    }
                }
                // Checked after cloning, so a selection with no text objects stops before the
                // merge step runs.
                if (execUnits.Count == 0)
                {
                    ed.WriteMessage("\n[墨鼠CAD-演示] 选区内未提取到任何 CAD 文字对象，操作结束。\n");
                    return;
                }

                // ==================== 合并图：几何分块 + 行内拼词 + 聚类 ====================
                ContractMergeOptions mergeOptions = new ContractMergeOptions();
                // Ruling lines from extraction are handed to the merge options only when there is
                // at least one; otherwise the ContractMergeOptions defaults stay in place.
                if (extractionResult.RulingLines != null && extractionResult.RulingLines.Count > 0)
                {
                    mergeOptions.RulingLines = extractionResult.RulingLines;
                }

                // Order matters. Row words are joined first, the graph is built over the joined
                // list, and clustering uses that same list and graph. The result, mergedUnits, is
                // the set that every later step and the writeback plan refer to.
                execUnits = ContractMergeGraphBuilder.JoinRowWords(execUnits, mergeOptions);
                var mergeGraph = ContractMergeGraphBuilder.BuildGraph(execUnits, mergeOptions);
                List<TranslationUnit> mergedUnits = ContractMergeGraphBuilder.ClusterUnits(execUnits, mergeGraph);

                // decisionUnits collects only units judged Yes. The three counters record why
                // other units were left alone; attribute skips are counted in the counter named
                // dimSkippedCount.
                List<TranslationUnit> decisionUnits = new List<TranslationUnit>();
                int dimSkippedCount = 0;
                int dimBilingualSkippedCount = 0;
                int multiLeaderBilingualSkippedCount = 0;
                foreach (TranslationUnit unit in mergedUnits)
                {
                    if (unit == null) continue;

                    // 如果在 WriteMode == Bilingual 模式下，尺寸标注说明（DimensionText）无法进行双语罗列，
                    // 必须当场跳过决策和后续 API 送翻！
                    if (unit.UnitType == TranslationUnitType.DimensionText && options.WriteMode == WritebackMode.Bilingual)
                    {
                        // Skipped units get an empty TranslatedText, so they carry no translation
                        // into the plan built from mergedUnits.
                        unit.ShouldTranslate = ShouldTranslateDecision.Skip;
                        unit.TranslatedText = string.Empty;
                        dimBilingualSkippedCount++;
                        continue;
                    }

                    if (unit.UnitType == TranslationUnitType.MultiLeaderText && options.WriteMode == WritebackMode.Bilingual)
                    {
                        unit.ShouldTranslate = ShouldTranslateDecision.Skip;
                        unit.TranslatedText = string.Empty;
                        multiLeaderBilingualSkippedCount++;
                        continue;
                    }

                    // Block attribute references and definitions are skipped in every write mode,
                    // not only in bilingual mode.
                    if (unit.UnitType == TranslationUnitType.AttributeReference || unit.UnitType == TranslationUnitType.AttributeDefinition)
                    {
                        unit.ShouldTranslate = ShouldTranslateDecision.Skip;
                        unit.TranslatedText = string.Empty;
                        dimSkippedCount++;
                        continue;
                    }

                    // The decision engine sets ShouldTranslate on the unit. Only Yes units get
                    // format protection, and their ProtectedText and ProtectedTokens are read
                    // later by the glossary lookup, the service payload and the learning step.
                    ContractTranslationDecisionEngine.Apply(unit, options.TargetLang, options.SourceLang);
                    if (unit.ShouldTranslate == ShouldTranslateDecision.Yes)
                    {
                        ContractTranslationItemMapper.ApplyFormatProtection(unit);
                        decisionUnits.Add(unit);
                    }
                    else
                    {
                        // Units not judged Yes are left with an empty translation.
                        unit.TranslatedText = string.Empty;
                    }
                }

                if (dimBilingualSkippedCount > 0)
                {
                    ed.WriteMessage("\n[墨鼠CAD] 尺寸标注说明当前仅支持原地替换，双语模式已保留原文（未送云、不计费）。\n");
                }

                if (multiLeaderBilingualSkippedCount > 0)
                {
                    ed.WriteMessage("\n[墨鼠CAD] 多重引线文字当前仅支持原地替换，双语模式已保留原文（未送云、不计费）。\n");
                }

                if (dimSkippedCount > 0)
                {
                    ed.WriteMessage(string.Format("\n[墨鼠CAD-演示] 跳过 {0} 条块属性/属性定义文字（当前无持久化恢复能力，未送云、不计费，原值不变）。\n", dimSkippedCount));
                }

                // With nothing to translate the command stops here. The message tells apart a run
                // that held only attribute text from one where all text was judged not to need
                // translating.
                if (decisionUnits.Count == 0)
                {
                    if (dimSkippedCount > 0)
                    {
                        ed.WriteMessage("\n[墨鼠CAD-演示] 本轮仅含块属性/属性定义文字，已按策略跳过（未送云、不计费），未修改图纸。\n");
                        return;
                    }
                    ed.WriteMessage("\n[墨鼠CAD-演示] 选区内文本经智能研判均为无需翻译项（纯数字/符号/已是目标语言），无需写回。\n");
                    return;
                }

                // 预检：选区写回前，先判断是否存在无法安全写回的对象类型
                bool preBilingual = options != null && options.WriteMode == WritebackMode.Bilingual;
                int unsupportedCount = 0;
                foreach (TranslationUnit u in decisionUnits)
                {
                    if (u != null && ContractWritebackPlanBuilder.RequiresManualReview(u, preBilingual))
                    {
                        unsupportedCount++;
                    }
                }
                if (unsupportedCount > 0)
                {
                    ed.WriteMessage(string.Format("\n[墨鼠CAD-演示] 本轮含 {0} 条当前无法安全写回的对象类型{1}，已在本地词库/DeepSeek 调用前终止；未修改图纸。\n", unsupportedCount, preBilingual ? "（双语对照模式不支持表格写回）" : ""));
                    return;
                }

                // ==================== 4. 本地离线极速字库命中检查 ====================
                LocalGlossaryManager glossaryMgr = LocalGlossaryManager.Instance;
                // With the glossary disabled, every decided unit goes straight to the miss list.
                bool useLocalGlossary = (options != null && options.EnableLocalGlossary);

                Dictionary<string, string> translatedDict = new Dictionary<string, string>(StringComparer.Ordinal);
                List<TranslationUnit> unhitUnits = new List<TranslationUnit>();

                if (useLocalGlossary)
                {
                    foreach (TranslationUnit u in decisionUnits)
                    {
                        // The lookup key is the protected text when present, where placeholders
                        // replace formatting. A hit is stored under UnitId in the ordinal
                        // dictionary; a miss goes to unhitUnits.
                        string lookupSource = !string.IsNullOrEmpty(u.ProtectedText) ? u.ProtectedText : u.SourceText;
                        if (glossaryMgr.TryLookup(
                            lookupSource,
                            options.SourceLang,
                            options.TargetLang,
                            options.Domain,
                            out localGlossaryHit))
                        {
                            translatedDict[u.UnitId] = localGlossaryHit;
                        }
                        else
                        {
                            unhitUnits.Add(u);
                        }
                    }
                }
                else
                {
                    unhitUnits.AddRange(decisionUnits);
                }

                // The hit count is printed only when the glossary found at least one entry.
                if (translatedDict.Count > 0)
                {
                    ed.WriteMessage(string.Format("\n[墨鼠CAD-演示] ⚡ 本地字库直接命中: {0} 条 (0 消耗)，待 AI 翻译: {1} 条", translatedDict.Count, unhitUnits.Count));
                }

                // ==================== 5. 智能双轨翻译引擎 (本地离线字库 + DeepSeek 远程) ====================
                Dictionary<string, string> realTranslations = null;
                // The key is read even when every unit was a glossary hit, but it is used only
                // when misses remain.
                string apiKey = GetDeepSeekApiKey();
                
                if (unhitUnits.Count > 0)
                {
                    if (!string.IsNullOrEmpty(apiKey))
                    {
                        try
                        {
                            // Only the masked form of the key is written to the command line.
                            ed.WriteMessage(string.Format("\n[墨鼠CAD-演示] 🚀 已接入真实 DeepSeek AI 引擎 ({0})，正在翻译选区文字...", MaskApiKey(apiKey)));
                            // Only glossary misses are sent. The returned dictionary is looked up
                            // by UnitId, the same key translatedDict uses, which the resolution
                            // loop below relies on.
                            var apiPayloads = ContractTranslationItemMapper.PrepareApiPayloads(unhitUnits);
                            realTranslations = CallDeepSeekDirect(apiPayloads, apiKey, options.TargetLang, options.Domain);
                            ed.WriteMessage("\n[墨鼠CAD-演示] AI 翻译完成，正在解析译文并恢复图纸格式...");
                            
                            // 【AI 译文沉淀至本地字库】
                            if (useLocalGlossary && realTranslations != null && realTranslations.Count > 0)
                            {
                                // Learning takes only units the service answered with non-empty
                                // text and that have no protected tokens. It pairs the raw
                                // SourceText with the translation, and BatchLearn returns the
                                // count added.
                                List<Tuple<string, string>> learnPairs = new List<Tuple<string, string>>();
                                foreach (TranslationUnit u in unhitUnits)
                                {
                                    string tr;
                                    if (realTranslations.TryGetValue(u.UnitId, out tr) && !string.IsNullOrEmpty(tr))
                                    {
                                        // 对于带保护格式的单元，绝对禁止将包含占位符 {TAG1} 的公式反哺沉淀到全局字库中！
                                        if (u.ProtectedTokens == null || u.ProtectedTokens.Count == 0)
                                        {
                                            learnPairs.Add(Tuple.Create(u.SourceText, tr));
                                        }
                                    }
                                }
                                if (learnPairs.Count > 0)
                                {
                                    int learnedCount = glossaryMgr.BatchLearn(learnPairs, options.SourceLang, options.TargetLang, options.Domain);
                                    ed.WriteMessage(string.Format("\n[墨鼠CAD-演示] 📚 本地字库已自动沉淀新增 {0} 条工程术语 (总计: {1} 条)", learnedCount, glossaryMgr.GetEntryCount()));
                                }
                            }
                        }
                        catch (Exception apiEx)
                        {
                            // If the service call itself threw, realTranslations stays null and
                            // every miss falls back to the mock. If the failure came during
                            // learning, the translations already received are still used below.
                            ed.WriteMessage(string.Format("\n[墨鼠CAD-演示] ⚠️ 真实 AI 调用失败: {0}，正在安全回退至内置离线词库...", apiEx.Message));
                        }
                    }
                    else
                    {
                        ed.WriteMessage("\n[墨鼠CAD-演示] 当前未检测到 DEEPSEEK_API_KEY，使用内置离线工程词库执行演示。");
                        ed.WriteMessage("\n  (提示: 可在命令行键入 SSKEY 配置您的 DeepSeek API Key)");
                    }
                }

                // ==================== 5. Contracts 管线发包翻译，并合并本地已命中结果 ====================
                var translatedItems = new List<TranslatedItemData>();
                // Each unit resolves in this order: glossary hit, then service result, then
                // MockTranslateText on the protected or source text. A null result becomes an
                // empty string. Example: glossary off, no key, unit "PUMP", target zh-CN resolves
                // to the mock's built-in entry for PUMP.
                foreach (TranslationUnit unit in decisionUnits)
                {
                    string resultText = null;

                    if (!translatedDict.TryGetValue(unit.UnitId, out resultText))
                    {
                        if (realTranslations == null || !realTranslations.TryGetValue(unit.UnitId, out resultText))
                        {
                            resultText = MockTranslateText(!string.IsNullOrEmpty(unit.ProtectedText) ? unit.ProtectedText : unit.SourceText, options.TargetLang);
                        }
                    }

                    translatedItems.Add(new TranslatedItemData
                    {
                        item_id = unit.UnitId,
                        translated_text = resultText ?? string.Empty
                    });
                }

                // Each item carries the unit's UnitId as item_id, which ApplyTranslations uses to
                // put the text back on the matching unit.
                ContractTranslationItemMapper.ApplyTranslations(decisionUnits, translatedItems);

                bool isBilingual = options != null && options.WriteMode == WritebackMode.Bilingual;
                // A zero or negative scale is treated as 1.0, which disables scaling below.
                double heightScale = (options != null && options.HeightScale > 0) ? options.HeightScale : 1.0;

                foreach (TranslationUnit unit in decisionUnits)
                {
                    // In bilingual mode, types for which UseTransLayerAppend is false get source
                    // and translation combined in one string. MText and table cells use a line
                    // break between them, other types a space. Example: TEXT "PUMP" with
                    // translation T becomes "PUMP T".
                    if (isBilingual && !string.IsNullOrEmpty(unit.TranslatedText) && !ContractWritebackExecutor.UseTransLayerAppend(unit.UnitType))
                    {
                        string separator = (unit.UnitType == TranslationUnitType.MText || unit.UnitType == TranslationUnitType.TableCell) ? "\n" : " ";
                        unit.TranslatedText = string.Format("{0}{1}{2}", unit.SourceText, separator, unit.TranslatedText);
                    }
                    // Height is scaled only when the factor differs from 1 by more than 0.001 and
                    // the unit has a positive height; for example, height 2.5 with factor 1.2
                    // becomes 3.0.
                    if (Math.Abs(heightScale - 1.0) > 0.001 && unit.TextHeight > 0)
                    {
                        unit.TextHeight *= heightScale;
                    }
                }

                // ==================== 6. Contracts 安全计划 → 预检 → 单事务原子执行 (原图保护 / Fail-closed) ====================
                WritebackPlan demoPlan;
                try
                {
                    // The plan is built from all merged units, skipped ones included, with null as
                    // the third argument. Position falls back to "Below" and the offset ratio to
                    // 1.0 when the ratio is not positive.
                    demoPlan = ContractWritebackPlanBuilder.BuildPlan(
                        mergedUnits,
                        demoDrawingId,
                        null,
                        isBilingual,
                        options != null ? options.Position.ToString() : "Below",
                        (options != null && options.DownOffsetRatio > 0) ? options.DownOffsetRatio : 1.0);
                    // The chosen color index is passed to StampTargetColor. An exception from
                    // building or stamping ends the command before anything is executed.
                    StampTargetColor(demoPlan, options != null ? options.ColorIndex : 0);
                }
                catch (Exception buildEx)
                {
                    ed.WriteMessage(string.Format("\n[墨鼠CAD-演示] ❌ 构建写回计划异常: {0}\n", buildEx.Message));
                    return;
                }

                // Execution needs both IsValid and CanExecute. The block reason
                // no_executable_operations is reported as information rather than failure, because
                // it means the text already matches the target language or the translation.
                ContractWritebackPlanValidationResult demoPreflight =
                    ContractWritebackPlanValidator.Validate(demoPlan, demoDrawingId);
                if (!demoPreflight.IsValid || !demoPreflight.CanExecute)
                {
                    string demoBlock = demoPreflight.GetExecutionBlockReason();
                    bool demoNoOps = string.Equals(demoBlock, "no_executable_operations", StringComparison.Ordinal);
                    string demoReason = demoNoOps
                        ? "选区文本已是目标语言或与译文相同，无可写回项"
                        : string.Format("写回计划安全预检未通过 (IsValid={0}, CanExecute={1}): {2}", demoPreflight.IsValid, demoPreflight.CanExecute, demoBlock);
                    if (demoNoOps)
                    {
                        ed.WriteMessage(string.Format(
                            "\n[墨鼠CAD-演示] ℹ️ {0}。图纸未修改。\n  若画面仍见外文，多半是未选中的块定义/动态块副本，请点选仍为外文的对象再译。\n",
                            demoReason));
                    }
                    else
                    {
                        ed.WriteMessage(string.Format("\n[墨鼠CAD-演示] ❌ 计划安全校验失败: {0}\n  已安全中止写回，图纸未做修改。\n", demoReason));
                    }
                    return;
                }

                ed.WriteMessage("\n[墨鼠CAD-演示] 翻译就绪，正在单事务原子执行 Contracts 安全写回...");
                // The whole plan goes to one Execute call on the database. Success or failure is
                // read only from the returned result.
                ContractWritebackExecutionResult demoExecutionResult = ContractWritebackExecutor.Execute(doc.Database, demoPlan);

                if (demoExecutionResult.Success)
                {
                    // Counts skipped units whose decision trace holds one of three kept-original
                    // reasons, at most once per unit because of the break. It is read after
                    // Execute, so reasons recorded at any earlier stage are included.
                    int emptyKeptDemo = 0;
                    List<string> emptyKeptDetailsDemo = new List<string>();
                    foreach (TranslationUnit u in mergedUnits)
                    {
                        if (u == null || u.ShouldTranslate != ShouldTranslateDecision.Skip || string.IsNullOrWhiteSpace(u.SourceText)) continue;
                        if (u.DecisionTrace == null || u.DecisionTrace.Decisions == null) continue;
                        foreach (DecisionResult d in u.DecisionTrace.Decisions)
                        {
                            if (d == null) continue;
                            if (d.Reason == "empty_translation_kept_original"
                                || d.Reason == "restore_failed_kept_original"
                                || d.Reason == "dimension_annotation_unsafe_kept_original")
                            {
                                emptyKeptDemo++;
                                // Previews are cut to 24 characters plus an ellipsis, with line
                                // breaks flattened to spaces, so each detail stays on one command
                                // line.
                                string preview = u.SourceText.Length > 24 ? (u.SourceText.Substring(0, 24) + "…") : u.SourceText;
                                emptyKeptDetailsDemo.Add(string.Format("空译文保留原文: {0}", preview.Replace("\r", " ").Replace("\n", " ")));
                                break;
                            }
                        }
                    }

                    ed.WriteMessage("\n=======================================================");
                    ed.WriteMessage("\n[墨鼠CAD-演示] 🎉 本地演示 Contracts 写回成功！");
                    ed.WriteMessage(string.Format("\n  成功写回对象数: {0}", demoExecutionResult.AppliedCount));
                    ed.WriteMessage(string.Format("\n  安全备份图元数: {0}", demoExecutionResult.BackedUpCount));
                    // SkippedCount from the execution result is reported as objects skipped on
                    // locked layers.
                    if (demoExecutionResult.SkippedCount > 0)
                    {
                        ed.WriteMessage(string.Format("\n  ⚠️ 锁定层跳过数: {0}（解锁后重翻该条，详见警告）", demoExecutionResult.SkippedCount));
                    }
                    if (emptyKeptDemo > 0)
                    {
                        ed.WriteMessage(string.Format("\n  ⚠️ 空译文保留原文: {0} 条（未覆盖原图）", emptyKeptDemo));
                        // At most 10 details are listed; with 13 entries the first 10 print,
                        // followed by the omission line.
                        int shown = 0;
                        foreach (string line in emptyKeptDetailsDemo)
                        {
                            if (shown >= 10)
                            {
                                ed.WriteMessage("\n  ……其余省略");
                                break;
                            }
                            ed.WriteMessage(string.Format("\n  - {0}", line));
                            shown++;
                        }
                    }
                    ed.WriteMessage("\n  提示: 原文已安全归档至 [_SS_BACKUP_] 备份图层，原图结构完好无损。");
                    ed.WriteMessage("\n  您可以随时键入 U 或按 Ctrl+Z 验证单事务极速回滚！");
                    ed.WriteMessage("\n=======================================================\n");
                }
                else
                {
                    ed.WriteMessage("\n=======================================================");
                    ed.WriteMessage(string.Format("\n[墨鼠CAD-演示] ❌ Contracts 写回失败: {0}", demoExecutionResult.ErrorMessage));
                    ed.WriteMessage("\n  原图保护机制生效: CAD 单一事务已全额回滚，原图 100% 完好无损！");
                    ed.WriteMessage("\n=======================================================\n");
                }
            }
            catch (Exception ex)
            {
                ed.WriteMessage(string.Format("\n[墨鼠CAD-演示] 异常: {0}\n", ex.Message));
            }
        }

        /// <summary>
        /// Produces a demo translation with no service involved. For Chinese targets (codes
        /// starting with zh, "chinese", or a null target), it replaces case-insensitively the first
        /// glossary key found in the trimmed text. Text with letters but no key gets a prefix, and
        /// text without letters gets an [EN] suffix. Other targets get their code in brackets as a
        /// prefix. Null or blank input is returned unchanged.
        /// </summary>
        private static string MockTranslateText(string text, string targetLang = "zh-CN")
        {
            if (string.IsNullOrWhiteSpace(text)) return text;
            string trimmed = text.Trim();

            string lang = (targetLang ?? "zh-CN").Trim().ToLowerInvariant();
            bool isZh = lang.StartsWith("zh") || lang == "chinese";
            
            if (isZh)
            {
                Dictionary<string, string> localGlossary = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
                {
                    {"BEAM", "梁"},
                    {"COLUMN", "柱"},
                    {"SLAB", "楼板"},
                    {"FOUNDATION", "基础"},
                    {"VALVE", "阀门"},
                    {"PIPE", "管道"},
                    {"PUMP", "水泵"},
                    {"FAN", "风机"},
                    {"AIR FLOW", "风量"},
                    {"ELEVATION", "标高"},
                    {"SECTION", "剖面"},
                    {"DETAIL", "详图"},
                    {"STEEL", "钢材"},
                    {"CONCRETE", "混凝土"},
                    {"WALL", "墙体"},
                    {"DOOR", "门"},
                    {"WINDOW", "窗"}
                };
                
                // Only the first matching key is replaced before returning, so text holding two
                // keys keeps the second one untranslated.
                foreach (var kv in localGlossary)
                {
                    if (trimmed.IndexOf(kv.Key, StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        // Escape turns the key into a literal pattern, so the space in AIR FLOW
                        // matches literally. Replace swaps every occurrence of that one key
                        // regardless of case.
                        return System.Text.RegularExpressions.Regex.Replace(trimmed, System.Text.RegularExpressions.Regex.Escape(kv.Key), kv.Value, System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                    }
                }
                
                if (System.Text.RegularExpressions.Regex.IsMatch(trimmed, "[a-zA-Z]"))
                {
                    return "[译]" + trimmed;
                }
                return trimmed + " [EN]";
            }
            return "[" + (targetLang ?? "ru") + "] " + trimmed;
        }

        /// <summary>
        /// Returns the first key that starts with the expected prefix: the trimmed environment
        /// variable first, then the trimmed contents of apikey.txt in the folder the key command
        /// writes. Any error while reading the file is ignored, and null means no usable key.
        /// </summary>
        private static string GetDeepSeekApiKey()
        {
            // 1. 优先检查环境变量
            string envKey = Environment.GetEnvironmentVariable("DEEPSEEK_API_KEY");
            if (!string.IsNullOrEmpty(envKey) && envKey.Trim().StartsWith("sk-")) return envKey.Trim();

            // 2. 自动读取本地配置文件
            try
            {
                string appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                string configPath = System.IO.Path.Combine(appData, "Drarazo", "apikey.txt");
                if (System.IO.File.Exists(configPath))
                {
                    string fileKey = System.IO.File.ReadAllText(configPath).Trim();
                    if (!string.IsNullOrEmpty(fileKey) && fileKey.StartsWith("sk-")) return fileKey;
                }
            }
            catch { }

            return null;
        }

        /// <summary>
        /// Shows the first 7 and last 4 characters around three dots, and fully hides keys shorter
        /// than 10. For example, a 20-character key prints as 14 characters.
        /// </summary>
        private static string MaskApiKey(string key)
        {
            if (string.IsNullOrEmpty(key) || key.Length < 10) return "******";
            return key.Substring(0, 7) + "..." + key.Substring(key.Length - 4);
        }

        /// <summary>
        /// Resolves the menu file and hands a load expression to the command line through
        /// SendStringToExecute, without activating the document and with echo on. That call only
        /// queues the text, so the success message means the load was sent, not that the menu
        /// appeared.
        /// </summary>
        [CommandMethod("MSMENU")]
        public void LoadMenuManually()
        {
            Document doc = Application.DocumentManager.MdiActiveDocument;
            if (doc == null || doc.Editor == null) return;
            Editor ed = doc.Editor;

            string menuPath = DrarazoMenu.ResolveMenuPath();
            if (string.IsNullOrEmpty(menuPath))
            {
                ed.WriteMessage("\n[墨鼠CAD-菜单] 未找到 Drarazo.mnu，请重装插件包。\n");
                return;
            }

            try
            {
                ed.WriteMessage(string.Format("\n[墨鼠CAD-菜单] 正在装入: {0}", menuPath));
                doc.SendStringToExecute(DrarazoMenu.BuildLoadLisp(menuPath), false, false, true);
                ed.WriteMessage("\n[墨鼠CAD-菜单] 装入命令已执行，请查看顶部菜单栏是否出现“墨鼠CAD”。\n");
            }
            catch (Exception ex)
            {
                ed.WriteMessage(string.Format("\n[墨鼠CAD-菜单] 装入失败: {0}\n", ex.Message));
            }
        }

        /// <summary>
        /// Read-only dump for tables. It first prints the raw cell grid straight from each Table,
        /// then the units the extractor builds from the same selection with their decisions, so the
        /// two can be compared.
        /// </summary>
        [CommandMethod("MSDIAG")]
        public void DiagnoseTableMapping()
        {
            Document doc = Application.DocumentManager.MdiActiveDocument;
            if (doc == null || doc.Editor == null) return;
            Editor ed = doc.Editor;

            try
            {
                PromptSelectionOptions pso = new PromptSelectionOptions();
                pso.MessageForAdding = "\n[墨鼠CAD-诊断] 请选择要诊断的表格 (只读诊断，不修改图纸): ";
                PromptSelectionResult psr = PickObjects(ed, pso);
                if (psr.Status != PromptStatus.OK || psr.Value == null)
                {
                    ed.WriteMessage("\n[墨鼠CAD-诊断] 未选择对象，结束。\n");
                    return;
                }

                ObjectId[] ids = psr.Value.GetObjectIds();
                // Objects are opened ForRead only, non-table entities are skipped, and the
                // transaction is committed once reading is done.
                using (var tr = doc.TransactionManager.StartTransaction())
                {
                    foreach (ObjectId id in ids)
                    {
                        Table table = tr.GetObject(id, OpenMode.ForRead) as Table;
                        if (table == null) continue;

                        int rowCount = table.Rows.Count;
                        int colCount = table.Columns.Count;
                        ed.WriteMessage(string.Format("\n[TABLE handle={0}] Rows={1} Cols={2}",
                            table.Handle, rowCount, colCount));

                        for (int r = 0; r < rowCount; r++)
                        {
                            double rowH = 0;
                            // A row height that cannot be read prints as 0. A cell read error
                            // prints as <ERR:TypeName>, so one bad cell does not stop the dump.
                            try { rowH = table.Rows[r].Height; } catch { }
                            for (int c = 0; c < colCount; c++)
                            {
                                string txt;
                                try { txt = table.Cells[r, c].TextString; }
                                catch (Exception ex) { txt = "<ERR:" + ex.GetType().Name + ">"; }
                                if (txt == null) txt = "<null>";
                                // Line breaks are shown as escape text and the value is cut to 16
                                // characters plus "...", so each cell fits on one output line.
                                string vis = txt.Replace("\r", "\\r").Replace("\n", "\\n");
                                if (vis.Length > 16) vis = vis.Substring(0, 16) + "...";
                                ed.WriteMessage(string.Format("\n  ({0},{1}) h={2:0.0} [{3}]",
                                    r, c, rowH, vis));
                            }
                        }
                    }
                    tr.Commit();
                }

                // Extraction runs again on all selected ids outside the transaction, and only
                // TableCell units are printed.
                ScanExtractionResult ext = SelectionTextExtractor.ExtractFromSelection(doc.Database, ids);
                ed.WriteMessage(string.Format("\n[UNITS] TranslationUnits={0} (仅 TableCell)",
                    (ext.TranslationUnits != null) ? ext.TranslationUnits.Count : 0));
                if (ext.TranslationUnits != null)
                {
                    foreach (TranslationUnit u in ext.TranslationUnits)
                    {
                        if (u == null || u.UnitType != TranslationUnitType.TableCell) continue;
                        // Apply is called with target "auto" and no source language. The decisions
                        // it sets are only printed; no plan is built.
                        ContractTranslationDecisionEngine.Apply(u, "auto");
                        string vt = (u.SourceText ?? string.Empty).Replace("\r", " ").Replace("\n", " ");
                        if (vt.Length > 20) vt = vt.Substring(0, 20) + "...";
                        // -99 is printed for a unit that has no Locator.
                        int r = (u.Locator != null) ? u.Locator.TableRow : -99;
                        int c = (u.Locator != null) ? u.Locator.TableColumn : -99;
                        ed.WriteMessage(string.Format("\n  id={0} ({1},{2}) dec={3} [{4}]",
                            u.UnitId, r, c, u.ShouldTranslate, vt));
                    }
                }

                ed.WriteMessage("\n[墨鼠CAD-诊断] 完成 (只读，未修改图纸)。\n");
            }
            catch (Exception ex)
            {
                ed.WriteMessage(string.Format("\n[墨鼠CAD-诊断] 异常: {0}\n", ex.Message));
            }
        }

        /// <summary>
        /// Shows the current key masked, then saves a new one. Enter, cancel or blank input keeps
        /// the existing value.
        /// </summary>
        [CommandMethod("MSKEY")]
        public void ConfigureApiKey()
        {
            Document doc = Application.DocumentManager.MdiActiveDocument;
            if (doc == null || doc.Editor == null) return;
            Editor ed = doc.Editor;

            string currentKey = GetDeepSeekApiKey();
            if (!string.IsNullOrEmpty(currentKey))
            {
                ed.WriteMessage(string.Format("\n[墨鼠CAD] 当前配置的 DeepSeek API Key: {0}\n", MaskApiKey(currentKey)));
            }
            else
            {
                ed.WriteMessage("\n[墨鼠CAD] 当前尚未配置 DeepSeek API Key。\n");
            }

            PromptStringOptions pso = new PromptStringOptions("\n请输入新的 DeepSeek API Key (回车跳过保留原值): ");
            pso.AllowSpaces = false;
            PromptResult pr = ed.GetString(pso);

            if (pr.Status == PromptStatus.OK && !string.IsNullOrWhiteSpace(pr.StringResult))
            {
                string input = pr.StringResult.Trim();
                // A key without the prefix only draws a warning and is still saved, but
                // GetDeepSeekApiKey accepts only prefixed keys, so such a key will not be
                // returned.
                if (!input.StartsWith("sk-"))
                {
                    ed.WriteMessage("\n[墨鼠CAD] 警告: API Key 通常以 'sk-' 开头，请确认是否输入正确。\n");
                }

                try
                {
                    string appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                    string folder = System.IO.Path.Combine(appData, "Drarazo");
                    // The folder is created on first use.
                    if (!System.IO.Directory.Exists(folder)) System.IO.Directory.CreateDirectory(folder);
                    
                    string configPath = System.IO.Path.Combine(folder, "apikey.txt");
                    // Overwrites any previous file. A valid environment variable still takes
                    // precedence over this file when the key is read.
                    System.IO.File.WriteAllText(configPath, input);
                    ed.WriteMessage(string.Format("\n[墨鼠CAD] ✅ API Key 保存成功: {0}！\n可在 SSDEMO 或 SSTRANSLATE 中即刻生效。\n", MaskApiKey(input)));
                }
                catch (Exception ex)
                {
                    ed.WriteMessage(string.Format("\n[墨鼠CAD] ❌ 保存 API Key 失败: {0}\n", ex.Message));
                }
            }
        }
    }
}
