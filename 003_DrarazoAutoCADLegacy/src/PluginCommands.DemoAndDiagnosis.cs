/*
 * Adds AutoCAD commands to the partial command class: a local demo that translates selected
 * drawing text and writes it back, a menu loader, a read-only table diagnostic, and an API key
 * prompt. In the demo, data moves in this order: the settings dialog, the drawing identity, the
 * selection, extraction, row merging and clustering, per-unit translation decisions, a
 * manual-review gate, then translation text from the shared LocalGlossaryManager singleton, a
 * DeepSeek call or MockTranslateText. After that come bilingual and text-height adjustments, plan
 * building, validation, and one executor call. The DeepSeek key is read by GetDeepSeekApiKey from
 * an environment variable or from an ApplicationData file, and MSKEY writes that same file.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Drarazo.Core.Network;
using Drarazo.AutoCAD.Legacy.Interaction;
using Drarazo.AutoCAD.Legacy.Localization;
using Drarazo.AutoCAD.Legacy.Preview;
using Drarazo.Core.Models.Contracts;
using Drarazo.Core.Processing;
using System;
using System.Collections.Generic;
using System.IO;

namespace Drarazo.AutoCAD.Legacy
{
    /// <summary>
    /// 插件命令集合类。
    /// 注册 MSDEMO 等命令供用户在 CAD 命令行中直接调用，执行 CAD 实体文字提取、翻译和原位写回。
    /// </summary>
    public partial class PluginCommands
    {
        /// <summary>
        /// 演示命令：框选 CAD 文字后提取、翻译并安全写回图纸。
        /// </summary>
        [Autodesk.AutoCAD.Runtime.CommandMethod("MSDEMO")]
        public void DemoSelection()
        {
            // Declared outside the glossary loop so it can serve as the out target of every
            // TryLookup call; each hit is copied into lexiconHits at once, so reusing the variable
            // never loses a value.
            string localLookupResult = null;
            // 检查企业配置，决定走企业模式还是本地模式
            var entSettings = Drarazo.Core.Network.EnterpriseSettings.Load();
            // With enterprise settings enabled, the whole command goes to TranslateSelection and
            // returns before any document check or dialog, so nothing below runs in that mode.
            if (entSettings.Enabled)
            {
                // 企业模式：直接进入翻译流程
                TranslateSelection();
                return;
            }

            // 本地模式：演示流程
            Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            // A missing document or editor ends the command silently, because no editor exists to
            // print a message; the try block starts only after ed is known, so the catch below can
            // always report.
            if (doc == null || doc.Editor == null) return;
            Editor ed = doc.Editor;

            try
            {
                var winWpf = new TranslationSettingsWpfWindow();
                // ShowModalWindow returns a nullable bool, and only an explicit true continues;
                // closing the window (null) and cancelling (false) both end the command here.
                bool? dialogResult = Autodesk.AutoCAD.ApplicationServices.Core.Application.ShowModalWindow(winWpf);
                if (dialogResult != true)
                {
                    ed.WriteMessage("\n[墨鼠CAD] 用户已取消操作。\n");
                    return;
                }

                var transOpts = winWpf.Options;
                // Only Above, Right and Left get their own labels; any other Position value is
                // reported with the "below" label, which matches the "Below" default later passed
                // to BuildPlan.
                string modeDesc = transOpts.WriteMode == WritebackMode.Bilingual
                    ? $"双语对照({(transOpts.Position == BilingualPosition.Above ? "上方" : transOpts.Position == BilingualPosition.Right ? "右侧" : transOpts.Position == BilingualPosition.Left ? "左侧" : "下方")})"
                    : "原地替换";
                ed.WriteMessage($"\n[墨鼠CAD] 当前配置: {transOpts.SourceLang} -> {transOpts.TargetLang} | 模式: {modeDesc} | 行业: {transOpts.Domain} | 字高: {transOpts.HeightScale:F2}x | 字库: {(transOpts.EnableLocalGlossary ? "启用" : "禁用")}");

                // The same drawing id is later given to BuildPlan and to the validator. A blank id
                // stops the command before selection, so no text is extracted, sent to a service,
                // or written.
                string sourceDrawingId = CadDrawingIdentity.ResolveDrawingId(doc.Database, doc);
                if (string.IsNullOrWhiteSpace(sourceDrawingId))
                {
                    ed.WriteMessage("\n[墨鼠CAD-演示] ❌ 无法识别当前图纸唯一身份标识（图纸尚未存盘或无持久指纹），演示流程已安全终止 (Fail-closed)。请先将图纸保存至磁盘后重试。\n");
                    return;
                }

                PromptSelectionOptions pso = new PromptSelectionOptions();
                pso.MessageForAdding = "\n[墨鼠CAD] 请框选待翻译的 CAD 文字或表格 (右键或回车立即处理): ";

                PromptSelectionResult psr = ed.GetSelection(pso);
                // Cancelling the prompt, a null set and an empty set are all treated as nothing
                // selected.
                if (psr.Status != PromptStatus.OK || psr.Value == null || psr.Value.Count == 0)
                {
                    ed.WriteMessage("\n[墨鼠CAD] 未选中任何对象，操作结束。\n");
                    return;
                }

                var ids = psr.Value.GetObjectIds();
                // Extraction returns both the translation units and any ruling lines found in the
                // selection; null units are dropped, and each remaining one goes through
                // CloneTranslationUnit before every later step.
                ScanExtractionResult extraction = SelectionTextExtractor.ExtractFromSelection(doc.Database, ids);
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

                if (units.Count == 0)
                {
                    ed.WriteMessage("\n[墨鼠CAD-演示] 选区内未提取到任何 CAD 文字对象，操作结束。\n");
                    return;
                }

                // Ruling lines are set only when extraction found some; otherwise the merge runs
                // with default options.
                var mergeOptions = new ContractMergeOptions();
                if (extraction.RulingLines != null && extraction.RulingLines.Count > 0)
                {
                    mergeOptions.RulingLines = extraction.RulingLines;
                }
                // The three merge steps depend on each other: words are joined along rows first,
                // the graph is built from that joined list, and ClusterUnits must get the same
                // list the graph was built from.
                units = ContractMergeGraphBuilder.JoinRowWords(units, mergeOptions);
                MergeGraph graph = ContractMergeGraphBuilder.BuildGraph(units, mergeOptions);
                var merged = ContractMergeGraphBuilder.ClusterUnits(units, graph);
                var translatable = new List<TranslationUnit>();
                int attribSkipped = 0;
                int dimensionSkipped = 0;
                int mleaderSkipped = 0;
                // Each non-null merged unit ends in one of two states: rejected with an empty
                // TranslatedText, or allowed and added to translatable. Dimension and multileader
                // units are rejected only in bilingual mode; attribute units are rejected in every
                // mode. The three counters only drive the messages below.
                foreach (var unit in merged)
                {
                    if (unit == null)
                    {
                        continue;
                    }
                    if (unit.UnitType == TranslationUnitType.Dimension
                        && transOpts.WriteMode == WritebackMode.Bilingual)
                    {
                        unit.ShouldTranslate = ShouldTranslateDecision.Reject;
                        unit.TranslatedText = string.Empty;
                        dimensionSkipped++;
                        continue;
                    }

                    if (unit.UnitType == TranslationUnitType.MLeader
                        && transOpts.WriteMode == WritebackMode.Bilingual)
                    {
                        unit.ShouldTranslate = ShouldTranslateDecision.Reject;
                        unit.TranslatedText = string.Empty;
                        mleaderSkipped++;
                        continue;
                    }

                    // 块属性/属性定义：Contracts 写回层当前不支持恢复，事务内无法改写，
                    // 必须在事务外（不烧 token、不进缓存）提前拒绝。
                    if (unit.UnitType == TranslationUnitType.BlockAttributeReference
                        || unit.UnitType == TranslationUnitType.AttributeDefinition)
                    {
                        unit.ShouldTranslate = ShouldTranslateDecision.Reject;
                        unit.TranslatedText = string.Empty;
                        attribSkipped++;
                        continue;
                    }

                    // The decision engine sets ShouldTranslate from the text and the language
                    // pair. Anything not Allow has its translation cleared so later writeback sees
                    // nothing to apply.
                    ContractTranslationDecisionEngine.Apply(unit, transOpts.TargetLang, transOpts.SourceLang);
                    if (unit.ShouldTranslate != ShouldTranslateDecision.Allow)
                    {
                        unit.TranslatedText = string.Empty;
                        continue;
                    }

                    // Format protection runs only on allowed units. Later steps prefer
                    // ProtectedText over SourceText whenever it is non-empty.
                    ContractTranslationItemMapper.ApplyFormatProtection(unit);
                    translatable.Add(unit);
                }

                if (dimensionSkipped > 0)
                {
                    ed.WriteMessage($"\n[墨鼠CAD] 尺寸标注说明当前仅支持原地替换，双语模式已保留原文（未送云、不计费）。\n");
                }
                if (mleaderSkipped > 0)
                {
                    ed.WriteMessage($"\n[墨鼠CAD] 多重引线文字当前仅支持原地替换，双语模式已保留原文（未送云、不计费）。\n");
                }

                if (attribSkipped > 0)
                {
                    ed.WriteMessage($"\n[墨鼠CAD-演示] 跳过 {attribSkipped} 条块属性/属性定义文字（当前无持久化恢复能力，未送云、不计费，原值不变）。\n");
                }

                // With nothing left to translate, the message depends on the cause: a selection
                // made only of attribute text gets its own notice, and every other case is
                // reported as needing no translation.
                if (translatable.Count == 0)
                {
                    if (attribSkipped > 0)
                    {
                        ed.WriteMessage("\n[墨鼠CAD-演示] 本轮仅含块属性/属性定义文字，已按策略跳过（未送云、不计费），未修改图纸。\n");
                        return;
                    }

                    ed.WriteMessage("\n[墨鼠CAD-演示] 选区内文本经智能研判均为无需翻译项（纯数字/符号/已是目标语言），无需写回。\n");
                    return;
                }

                // Each allowed unit is checked for manual review before any glossary lookup or
                // network call. One unit needing review is enough to stop the whole run, so a
                // partly writable selection is never half applied.
                bool demoBilingual = transOpts != null && transOpts.WriteMode == WritebackMode.Bilingual;
                int unsupportedReview = 0;
                foreach (var unit in translatable)
                {
                    if (unit != null && ContractWritebackPlanBuilder.RequiresManualReview(unit, demoBilingual))
                    {
                        unsupportedReview++;
                    }
                }

                if (unsupportedReview > 0)
                {
                    ed.WriteMessage($"\n[墨鼠CAD-演示] 本轮含 {unsupportedReview} 条当前无法安全写回的对象类型{(demoBilingual ? "（双语对照模式不支持表格写回）" : string.Empty)}，已在本地词库/DeepSeek 调用前终止；未修改图纸。\n");
                    return;
                }

                // Glossary hits are keyed by UnitId with ordinal comparison. Each unit is looked
                // up by its protected text when present, and goes to the AI list only on a miss.
                // With the glossary disabled, every allowed unit needs AI.
                LocalGlossaryManager lexicon = LocalGlossaryManager.Instance;
                bool useGlossary = transOpts != null && transOpts.EnableLocalGlossary;
                var lexiconHits = new Dictionary<string, string>(StringComparer.Ordinal);
                var unitsNeedingAi = new List<TranslationUnit>();

                if (useGlossary)
                {
                    foreach (var u in translatable)
                    {
                        string src = !string.IsNullOrEmpty(u.ProtectedText) ? u.ProtectedText : u.SourceText;
                        if (lexicon.TryLookup(src, transOpts.SourceLang, transOpts.TargetLang, transOpts.Domain, out localLookupResult))
                        {
                            lexiconHits[u.UnitId] = localLookupResult;
                        }
                        else
                        {
                            unitsNeedingAi.Add(u);
                        }
                    }
                }
                else
                {
                    unitsNeedingAi.AddRange(translatable);
                }

                // The hit summary is printed only when at least one unit was found in the
                // glossary.
                if (lexiconHits.Count > 0)
                {
                    ed.WriteMessage($"\n[墨鼠CAD-演示] ⚡ 本地字库直接命中: {lexiconHits.Count} 条 (0 消耗)，待 AI 翻译: {unitsNeedingAi.Count} 条");
                }

                Dictionary<string, string> translations = null;
                // The key is read even when the glossary covered every unit; it is used only when
                // unitsNeedingAi is non-empty.
                string liveApiKey = GetDeepSeekApiKey();

                if (unitsNeedingAi.Count > 0)
                {
                    if (!string.IsNullOrEmpty(liveApiKey))
                    {
                        try
                        {
                            ed.WriteMessage($"\n[墨鼠CAD-演示] 🚀 已接入真实 DeepSeek AI 引擎 ({MaskApiKey(liveApiKey)})，正在翻译选区文字...");
                            // The returned dictionary is read by UnitId below. If the call throws,
                            // translations stays null, and every AI-bound unit falls through to
                            // MockTranslateText in the resolution loop.
                            translations = CallDeepSeekDirect(ContractTranslationItemMapper.PrepareApiPayloads(unitsNeedingAi), liveApiKey, transOpts.TargetLang, transOpts.Domain);
                            ed.WriteMessage("\n[墨鼠CAD-演示] AI 翻译完成，正在解析译文并恢复图纸格式...");

                            if (useGlossary && translations != null && translations.Count > 0)
                            {
                                var learnPairs = new List<Tuple<string, string>>();
                                foreach (var u in unitsNeedingAi)
                                {
                                    if (translations.TryGetValue(u.UnitId, out string apiVal) && !string.IsNullOrEmpty(apiVal))
                                    {
                                        // Only units with no protected tokens are learned, and the
                                        // glossary stores the raw SourceText with the API result.
                                        // Units whose API result is missing or empty are not
                                        // learned.
                                        if (u.ProtectedTokens == null || u.ProtectedTokens.Count == 0)
                                        {
                                            learnPairs.Add(Tuple.Create(u.SourceText, apiVal));
                                        }
                                    }
                                }
                                if (learnPairs.Count > 0)
                                {
                                    int newLearned = lexicon.BatchLearn(learnPairs, transOpts.SourceLang, transOpts.TargetLang, transOpts.Domain);
                                    ed.WriteMessage($"\n[墨鼠CAD-演示] 📚 本地字库已自动沉淀新增 {newLearned} 条工程术语 (总计: {lexicon.GetEntryCount()} 条)");
                                }
                            }
                        }
                        catch (System.Exception apiEx)
                        {
                            // The exception message is only reported. Execution continues, and
                            // translations is still null, so the offline mock fills the gaps.
                            ed.WriteMessage($"\n[墨鼠CAD-演示] ⚠️ 真实 AI 调用失败: {apiEx.Message}，正在安全回退至内置离线词库...");
                        }
                    }
                    else
                    {
                        ed.WriteMessage($"\n[墨鼠CAD-演示] 当前未检测到 DEEPSEEK_API_KEY，使用内置离线工程词库执行演示。");
                        ed.WriteMessage($"\n  (提示: 可在命令行键入 MSKEY 配置您的 DeepSeek API Key)");
                    }
                }

                // Each unit's text is resolved in a fixed order: glossary hit, then API result,
                // then MockTranslateText. For example, with no key configured and no glossary
                // entry, a unit reading "BEAM-1" gets "梁-1" from the mock. A null result becomes
                // an empty string.
                var translatedItems = new List<TranslatedItemData>();
                foreach (var unit in translatable)
                {
                    string translatedVal = null;
                    if (!lexiconHits.TryGetValue(unit.UnitId, out translatedVal))
                    {
                        if (translations == null || !translations.TryGetValue(unit.UnitId, out translatedVal))
                        {
                            translatedVal = MockTranslateText(!string.IsNullOrEmpty(unit.ProtectedText) ? unit.ProtectedText : unit.SourceText, transOpts.TargetLang);
                        }
                    }

                    translatedItems.Add(new TranslatedItemData
                    {
                        item_id = unit.UnitId,
                        translated_text = translatedVal ?? string.Empty
                    });
                }

                // Translations are matched back to units through item_id, which is the UnitId used
                // as key everywhere above.
                ContractTranslationItemMapper.ApplyTranslations(translatable, translatedItems);

                // 双语对照：在写回前把原文与译文合并（追加到译文图层的类型除外）。
                bool bilingualDemo = transOpts != null && transOpts.WriteMode == WritebackMode.Bilingual;
                // A missing or non-positive HeightScale counts as 1.0, so text heights are never
                // zeroed or flipped.
                double demoHeightScale = transOpts != null && transOpts.HeightScale > 0 ? transOpts.HeightScale : 1.0;
                foreach (var unit in translatable)
                {
                    if (bilingualDemo
                        && !string.IsNullOrEmpty(unit.TranslatedText)
                        && !ContractWritebackExecutor.UseTransLayerAppend(unit.UnitType))
                    {
                        string separator = (unit.UnitType == TranslationUnitType.Cell || unit.UnitType == TranslationUnitType.TableCell)
                            ? "\n"
                            : " ";
                        unit.TranslatedText = $"{unit.SourceText}{separator}{unit.TranslatedText}";
                    }

                    // 字高按 HeightScale 缩放
                    if (Math.Abs(demoHeightScale - 1.0) > 0.001 && unit.TextHeight > 0)
                    {
                        unit.TextHeight *= demoHeightScale;
                    }
                }

                // The plan uses the bilingual flag, the position name (default "Below") and the
                // down offset ratio (default 1.0 when unset or non-positive). StampTargetColor
                // then applies ColorIndex, defaulting to 0. A failure here returns before Execute,
                // so the drawing is not touched by this command.
                WritebackPlan refinedPlan;
                try
                {
                    // translatable 与 merged 指向相同的 unit 引用，使用 merged 避免重复构建计划
                    refinedPlan = ContractWritebackPlanBuilder.BuildPlan(merged, sourceDrawingId, null,
                        bilingualDemo,
                        transOpts?.Position.ToString() ?? "Below",
                        transOpts != null && transOpts.DownOffsetRatio > 0 ? transOpts.DownOffsetRatio : 1.0);
                    StampTargetColor(refinedPlan, transOpts?.ColorIndex ?? 0);
                }
                catch (System.Exception ex)
                {
                    ed.WriteMessage($"\n[墨鼠CAD-演示] ❌ 构建写回计划异常: {ex.Message}\n");
                    return;
                }

                // Both IsValid and CanExecute must be true. The block reason is compared ordinally
                // against "no_executable_operations" to pick between an informational message and
                // an error; either way the command returns before Execute.
                var refinedValidation = ContractWritebackPlanValidator.Validate(refinedPlan, sourceDrawingId);
                if (!refinedValidation.IsValid || !refinedValidation.CanExecute)
                {
                    // no_executable_operations：演示场景下运行译文与原文相同（如 auto→en 且图纸已是英文），
                    // 属预期可恢复结果，改为温和提示而非「安全校验失败」红字。
                    string blockReason = refinedValidation.GetExecutionBlockReason();
                    bool noOps = string.Equals(blockReason, "no_executable_operations", StringComparison.Ordinal);
                    string demoMsg = noOps
                        ? "选区文本已是目标语言或与译文相同，无可写回项"
                        : $"写回计划安全预检未通过 (IsValid={refinedValidation.IsValid}, CanExecute={refinedValidation.CanExecute}): {blockReason}";
                    if (noOps)
                    {
                        ed.WriteMessage($"\n[墨鼠CAD-演示] ℹ️ {demoMsg}。图纸未修改。\n  若画面仍见外文，多半是未选中的块定义/动态块副本，请点选仍为外文的对象再译。\n");
                    }
                    else
                    {
                        ed.WriteMessage($"\n[墨鼠CAD-演示] ❌ 计划安全校验失败: {demoMsg}\n  已安全中止写回，图纸未做修改。\n");
                    }
                    return;
                }
                ed.WriteMessage("\n[墨鼠CAD-演示] 翻译就绪，正在单事务原子执行 Contracts 安全写回...");
                // The whole plan goes to the executor in one call; the result reports success or
                // an error message, plus applied, backed-up and skipped counts.
                ContractWritebackExecutionResult executionResult = ContractWritebackExecutor.Execute(doc.Database, refinedPlan);

                if (executionResult.Success)
                {
                    // After success, rejected units with source text are scanned for three trace
                    // reasons that mean the original was kept. The inner break counts each unit at
                    // most once. Samples are cut to 24 characters plus an ellipsis, so a
                    // 30-character text shows its first 24, and line breaks become spaces.
                    int emptyRetained = 0;
                    var emptyRetainedSamples = new List<string>();
                    foreach (var unit in merged)
                    {
                        if (unit == null
                            || unit.ShouldTranslate != ShouldTranslateDecision.Reject
                            || string.IsNullOrWhiteSpace(unit.SourceText)
                            || unit.DecisionTrace == null
                            || unit.DecisionTrace.Decisions == null)
                        {
                            continue;
                        }
                        foreach (var d in unit.DecisionTrace.Decisions)
                        {
                            if (d == null)
                            {
                                continue;
                            }
                            if (d.Reason == "empty_translation_kept_original"
                                || d.Reason == "restore_failed_kept_original"
                                || d.Reason == "dimension_annotation_unsafe_kept_original")
                            {
                                emptyRetained++;
                                string sample = unit.SourceText.Length > 24
                                    ? unit.SourceText.Substring(0, 24) + "…"
                                    : unit.SourceText;
                                emptyRetainedSamples.Add($"空译文保留原文: {sample.Replace("\r", " ").Replace("\n", " ")}");
                                break;
                            }
                        }
                    }

                    ed.WriteMessage("\n=======================================================");
                    ed.WriteMessage("\n[墨鼠CAD-演示] 🎉 本地演示 Contracts 写回成功！");
                    ed.WriteMessage($"\n  成功写回对象数: {executionResult.AppliedCount}");
                    ed.WriteMessage($"\n  安全备份图元数: {executionResult.BackedUpCount}");
                    if (executionResult.SkippedCount > 0)
                    {
                        ed.WriteMessage($"\n  ⚠️ 锁定层跳过数: {executionResult.SkippedCount}（解锁后重翻该条，详见警告）");
                    }
                    if (emptyRetained > 0)
                    {
                        ed.WriteMessage($"\n  ⚠️ 空译文保留原文: {emptyRetained} 条（未覆盖原图）");
                        // At most ten samples are printed. The "omitted" line appears only when an
                        // eleventh exists, because with exactly ten the loop ends before the check
                        // trips.
                        int shown = 0;
                        foreach (var sample in emptyRetainedSamples)
                        {
                            if (shown >= 10)
                            {
                                ed.WriteMessage("\n  ……其余省略");
                                break;
                            }
                            ed.WriteMessage($"\n  - {sample}");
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
                    ed.WriteMessage($"\n[墨鼠CAD-演示] ❌ Contracts 写回失败: {executionResult.ErrorMessage}");
                    ed.WriteMessage("\n  原图保护机制生效: CAD 单一事务已全额回滚，原图 100% 完好无损！");
                    ed.WriteMessage("\n=======================================================\n");
                }
            }
            catch (System.Exception ex)
            {
                // Catches any exception thrown after the editor was obtained, including ones from
                // the dialog, extraction or the executor, and reports only its message.
                ed.WriteMessage($"\n[墨鼠CAD-演示] 异常: {ex.Message}\n");
            }
        }

        /// <summary>
        /// 本地免 API Key 的 Mock 模拟翻译函数，用于离线演示流程。
        /// 读取 targetLang 选择样例供词；非中文目标显式标注目标语言代码。
        /// </summary>
        private static string MockTranslateText(string text, string targetLang = "zh-CN")
        {
            // Null, empty and whitespace-only input are returned unchanged; every other input is
            // trimmed before matching, so results never keep outer spaces.
            if (string.IsNullOrWhiteSpace(text))
            {
                return text;
            }

            string src = text.Trim();
            // The target language is trimmed and lowercased; anything starting with "zh", or equal
            // to "chinese", selects the Chinese branch, and a null target counts as "zh-CN". Any
            // other target returns the trimmed text prefixed with the target code as passed, for
            // example "[en] BEAM".
            string tl = (targetLang ?? "zh-CN").Trim().ToLowerInvariant();
            bool toChinese = tl.StartsWith("zh") || tl == "chinese";

            if (toChinese)
            {
                // Keys are matched as case-insensitive substrings, and the first entry found in
                // enumeration order decides the result; only that key is replaced, though at every
                // occurrence. For example, "beams" becomes "梁s".
                var dictionary = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
                {
                    { "BEAM", "梁" },
                    { "COLUMN", "柱" },
                    { "SLAB", "楼板" },
                    { "FOUNDATION", "基础" },
                    { "VALVE", "阀门" },
                    { "PIPE", "管道" },
                    { "PUMP", "水泵" },
                    { "FAN", "风机" },
                    { "AIR FLOW", "风量" },
                    { "ELEVATION", "标高" },
                    { "SECTION", "剖面" },
                    { "DETAIL", "详图" },
                    { "STEEL", "钢材" },
                    { "CONCRETE", "混凝土" },
                    { "WALL", "墙体" },
                    { "DOOR", "门" },
                    { "WINDOW", "窗" }
                };
                foreach (var kvp in dictionary)
                {
                    if (src.IndexOf(kvp.Key, StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        // Regex.Escape makes the key a literal pattern, so multiword keys such as
                        // "AIR FLOW" match exactly, and IgnoreCase keeps the replacement
                        // consistent with the IndexOf check.
                        return System.Text.RegularExpressions.Regex.Replace(
                            src,
                            System.Text.RegularExpressions.Regex.Escape(kvp.Key),
                            kvp.Value,
                            System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                    }
                }
                // 未命中样例词：含拉丁字母时加译文前缀，否则追加 [EN] 标记。
                if (System.Text.RegularExpressions.Regex.IsMatch(src, @"[a-zA-Z]"))
                {
                    return "[译]" + src;
                }
                return src + " [EN]";
            }

            // 非中文目标：显式标注目标语言代码，离线样例不抹平为中文。
            return "[" + (targetLang ?? "ru") + "] " + src;
        }


        /// <summary>
        /// 辅助方法：安全获取环境变量或本地文件中的 DeepSeek API Key。
        /// </summary>
        private static string GetDeepSeekApiKey()
        {
            // The environment variable wins if, after trimming, it starts with "sk-"; otherwise
            // the file is tried. A value without that prefix from either source is ignored, and
            // null means no key.
            string envKey = Environment.GetEnvironmentVariable("DEEPSEEK_API_KEY");
            if (!string.IsNullOrEmpty(envKey) && envKey.Trim().StartsWith("sk-"))
            {
                return envKey.Trim();
            }
            try
            {
                // This is the same ApplicationData path that MSKEY writes. Any read failure is
                // swallowed, so a missing or unreadable file gives null.
                string appDataPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Drarazo", "apikey.txt");
                if (System.IO.File.Exists(appDataPath))
                {
                    string val = System.IO.File.ReadAllText(appDataPath).Trim();
                    if (!string.IsNullOrEmpty(val) && val.StartsWith("sk-"))
                    {
                        return val;
                    }
                }
            }
            catch { }
            return null;
        }

        /// <summary>
        /// 辅助方法：对 API Key 进行部分脱敏以供日志展示。
        /// </summary>
        private static string MaskApiKey(string key)
        {
            // Keys shorter than ten characters are fully masked. Longer ones show the first seven
            // and last four characters around "...", so a 20-character key shows 11 of its
            // characters.
            if (string.IsNullOrEmpty(key) || key.Length < 10) return "******";
            return key.Substring(0, 7) + "..." + key.Substring(key.Length - 4);
        }

        /// <summary>
        /// 手动装入墨鼠下拉菜单：执行本命令 MSMENU 即可（先打开图纸再执行；
        /// 重复执行会“重定义菜单”，属预期）。
        /// </summary>
        [Autodesk.AutoCAD.Runtime.CommandMethod("MSMENU")]
        public void LoadMenuManually()
        {
            Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (doc == null || doc.Editor == null) return;
            Editor ed = doc.Editor;
            // ResolveMenuPath returning empty means no menu file was located; the command stops
            // before sending anything.
            string menuPath = DrarazoMenu.ResolveMenuPath();
            if (string.IsNullOrEmpty(menuPath))
            {
                ed.WriteMessage("\n[墨鼠CAD-菜单] 未找到 Drarazo.mnu，请重装插件包。\n");
                return;
            }
            try
            {
                ed.WriteMessage($"\n[墨鼠CAD-菜单] 正在装入: {menuPath}");
                // SendStringToExecute queues the Lisp produced by BuildLoadLisp to run after this
                // command ends, echoed to the command line. The message that follows only confirms
                // the queueing, not that the menu loaded.
                doc.SendStringToExecute(DrarazoMenu.BuildLoadLisp(menuPath), false, false, true);
                ed.WriteMessage("\n[墨鼠CAD-菜单] 装入命令已执行，请查看顶部菜单栏是否出现“墨鼠CAD”。\n");
            }
            catch (System.Exception ex)
            {
                ed.WriteMessage($"\n[墨鼠CAD-菜单] 装入失败: {ex.Message}\n");
            }
        }

        /// <summary>
        /// [MSDIAG] 表格映射诊断（只读，不修改图纸）：
        /// 输出所选表格各单元格的行高与内容，以及提取出的 TableCell 翻译单元的
        /// 行列定位与翻译判定结果。
        /// </summary>
        [Autodesk.AutoCAD.Runtime.CommandMethod("MSDIAG")]
        public void DiagnoseTableMapping()
        {
            Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (doc == null || doc.Editor == null) return;
            Editor ed = doc.Editor;
            try
            {
                PromptSelectionOptions pso = new PromptSelectionOptions();
                pso.MessageForAdding = "\n[墨鼠CAD-诊断] 请选择要诊断的表格 (只读诊断，不修改图纸): ";
                // Only OK with a non-null set continues; an empty set passes this check and simply
                // prints no tables.
                PromptSelectionResult psr = PickObjects(ed, pso);
                if (psr.Status != PromptStatus.OK || psr.Value == null)
                {
                    ed.WriteMessage("\n[墨鼠CAD-诊断] 未选择对象，结束。\n");
                    return;
                }

                var ids = psr.Value.GetObjectIds();
                // Every object is opened ForRead, and non-Table ids are skipped. The commit only
                // ends the transaction, since nothing was modified.
                using (Transaction tr = doc.TransactionManager.StartTransaction())
                {
                    foreach (ObjectId id in ids)
                    {
                        Table tbl = tr.GetObject(id, OpenMode.ForRead) as Table;
                        if (tbl == null) continue;
                        int rowCount = tbl.Rows.Count;
                        int colCount = tbl.Columns.Count;
                        ed.WriteMessage($"\n[TABLE handle={tbl.Handle}] Rows={rowCount} Cols={colCount}");
                        for (int r = 0; r < rowCount; r++)
                        {
                            double rowH = 0;
                            // A row whose height cannot be read is printed with height 0. A cell
                            // whose text throws is shown as <ERR:TypeName>, so one bad cell does
                            // not stop the dump.
                            try { rowH = tbl.Rows[r].Height; } catch { }
                            for (int c = 0; c < colCount; c++)
                            {
                                string txt;
                                try { txt = tbl.Cells[r, c].TextString; }
                                catch (System.Exception ex) { txt = "<ERR:" + ex.GetType().Name + ">"; }
                                if (txt == null) txt = "<null>";
                                // Line breaks are shown as literal \r and \n so each cell stays on
                                // one output line; text longer than 16 characters is cut and
                                // marked with "...".
                                string head = txt.Replace("\r", "\\r").Replace("\n", "\\n");
                                if (head.Length > 16) head = head.Substring(0, 16) + "...";
                                ed.WriteMessage($"\n  ({r},{c}) h={rowH:0.0} [{head}]");
                            }
                        }
                    }
                    tr.Commit();
                }

                // 复用生产提取链路：同一选区的 TranslationUnits
                ScanExtractionResult diag = SelectionTextExtractor.ExtractFromSelection(doc.Database, ids);
                int unitCnt = diag.TranslationUnits != null ? diag.TranslationUnits.Count : 0;
                ed.WriteMessage($"\n[UNITS] TranslationUnits={unitCnt} (仅 TableCell)");
                if (diag.TranslationUnits != null)
                {
                    foreach (var u in diag.TranslationUnits)
                    {
                        if (u == null || u.UnitType != TranslationUnitType.TableCell) continue;
                        ContractTranslationDecisionEngine.Apply(u, "auto");
                        string head = (u.SourceText ?? string.Empty).Replace("\r", " ").Replace("\n", " ");
                        if (head.Length > 20) head = head.Substring(0, 20) + "...";
                        int tr2 = u.Locator != null ? u.Locator.TableRow : -99;
                        int tc2 = u.Locator != null ? u.Locator.TableColumn : -99;
                        ed.WriteMessage($"\n  id={u.UnitId} ({tr2},{tc2}) dec={u.ShouldTranslate} [{head}]");
                    }
                }
                ed.WriteMessage("\n[墨鼠CAD-诊断] 完成 (只读，未修改图纸)。\n");
            }
            catch (System.Exception ex)
            {
                ed.WriteMessage($"\n[墨鼠CAD-诊断] 异常: {ex.Message}\n");
            }
        }

        /// <summary>
        /// 交互式录入 DeepSeek API Key 的命令：键入 MSKEY 引导用户粘贴并保存密钥。
        /// </summary>
        [Autodesk.AutoCAD.Runtime.CommandMethod("MSKEY")]
        public void ConfigureApiKey()
        {
            Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (doc == null || doc.Editor == null) return;
            Editor ed = doc.Editor;

            // The current key is shown masked, using the same lookup order as the demo, so an
            // environment key is displayed even though this command only writes the file.
            string existing = GetDeepSeekApiKey();
            if (!string.IsNullOrEmpty(existing))
            {
                ed.WriteMessage($"\n[墨鼠CAD] 当前配置的 DeepSeek API Key: {MaskApiKey(existing)}\n");
            }
            else
            {
                ed.WriteMessage($"\n[墨鼠CAD] 当前尚未配置 DeepSeek API Key。\n");
            }

            // With spaces disallowed, a space ends input just as Enter does; cancelling or
            // entering only whitespace leaves the stored file untouched.
            PromptStringOptions pso = new PromptStringOptions("\n请输入新的 DeepSeek API Key (回车跳过保留原值): ");
            pso.AllowSpaces = false;
            PromptResult pr = ed.GetString(pso);
            if (pr.Status == PromptStatus.OK && !string.IsNullOrWhiteSpace(pr.StringResult))
            {
                string newKey = pr.StringResult.Trim();
                // A key without the "sk-" prefix is still saved after the warning, though
                // GetDeepSeekApiKey returns only values that start with "sk-".
                if (!newKey.StartsWith("sk-"))
                {
                    ed.WriteMessage("\n[墨鼠CAD] 警告: API Key 通常以 'sk-' 开头，请确认是否输入正确。\n");
                }

                try
                {
                    string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Drarazo");
                    // The directory is created on first save; WriteAllText then replaces any
                    // previous key file completely.
                    if (!System.IO.Directory.Exists(dir)) System.IO.Directory.CreateDirectory(dir);
                    System.IO.File.WriteAllText(Path.Combine(dir, "apikey.txt"), newKey);
                    ed.WriteMessage($"\n[墨鼠CAD] ✅ API Key 保存成功: {MaskApiKey(newKey)}！\n可在 MSDEMO 或 SSTRANSLATE 中即刻生效。\n");
                }
                catch (System.Exception ex)
                {
                    ed.WriteMessage($"\n[墨鼠CAD] ❌ 保存 API Key 失败: {ex.Message}\n");
                }
            }
        }
    }
}
