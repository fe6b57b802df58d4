/*
 * Defines AutoCAD commands for a selection-based text translation workflow, plus the helpers they
 * use for font lookup, editor messages, keyword prompts, path tidying and attribute checks. The
 * scan and plan commands follow the same path: the user's selection is extracted into translation
 * units, the units are joined into rows, linked into a merge graph and clustered, and each merged
 * unit then gets a translate-or-skip decision. Scan turns those decisions into counts,
 * local-glossary hits and billable characters. Plan builds a write-back plan tied to the drawing's
 * identity and validates it. Account commands set the shared _apiClient's AuthToken from the
 * stored login before opening modal windows, and the remaining commands forward to other command
 * methods.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using Drarazo.Core.Network;
using Drarazo.Core.Processing;
using Drarazo.Core.Models.Contracts;

namespace Drarazo.AutoCAD.Legacy
{
    /// <summary>
    /// CAD 命令类
    /// </summary>
    public partial class PluginCommands
    {
        // ============================================================
        //  字库检测辅助方法
        // ============================================================

        private static bool FontAvailable(string fontFile)
        {
            // A font counts as available exactly when ResolveFontFile finds a concrete file for
            // it, so both share one search order.
            return ResolveFontFile(fontFile) != null;
        }

        /// <summary>
        /// Returns the full or combined path of the first matching font file, or null when nothing
        /// matches or any step throws. For example, "txt" is tried as "txt" and then as "txt.shx",
        /// and each name goes through the host search first and then three font folders.
        /// </summary>
        private static string ResolveFontFile(string fontFile)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(fontFile)) return null;

                // A rooted path is never searched for; it either exists as given or the result is
                // null.
                if (Path.IsPathRooted(fontFile))
                    return File.Exists(fontFile) ? Path.GetFullPath(fontFile) : null;

                var names = new List<string> { fontFile };
                // Bare names also get an ".shx" variant, because shape fonts are usually
                // referenced without their extension. A name that already has an extension is
                // tried only as written.
                if (string.IsNullOrEmpty(Path.GetExtension(fontFile))) names.Add(fontFile + ".shx");

                var winFonts = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "Fonts");
                var localFonts = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Microsoft", "Windows", "Fonts");
                // The plugin-local Fonts folder sits beside the assembly of PluginEntry. If the
                // directory name is null, the empty string makes this a relative "Fonts" path.
                var pluginFonts = Path.Combine(Path.GetDirectoryName(typeof(PluginEntry).Assembly.Location) ?? string.Empty, "Fonts");

                foreach (var name in names)
                {
                    try
                    {
                        // The host's own search path runs first, against the working database. Its
                        // failures are swallowed so that the fixed folders below are still tried
                        // for this name.
                        var found = HostApplicationServices.Current.FindFile(name, HostApplicationServices.WorkingDatabase, FindFileHint.Default);
                        if (!string.IsNullOrEmpty(found) && File.Exists(found)) return Path.GetFullPath(found);
                    }
                    catch { }

                    // Folder order is the system font folder, then the per-user folder, then the
                    // plugin folder. The first existing file wins, and the combined path is
                    // returned without being normalised.
                    foreach (var dir in new[] { winFonts, localFonts, pluginFonts })
                    {
                        var candidate = Path.Combine(dir, name);
                        if (File.Exists(candidate)) return candidate;
                    }
                }

                return null;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Writes to the given editor when it can. If the editor is null or WriteMessage throws,
        /// the message goes to the active document's editor instead, and it is dropped silently if
        /// that fails too.
        /// </summary>
        private static void FWrite(Editor ed, string message)
        {
            try
            {
                if (ed != null)
                {
                    ed.WriteMessage(message);
                    return;
                }
            }
            catch { }

            try
            {
                var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                if (doc != null && doc.Editor != null) doc.Editor.WriteMessage(message);
            }
            catch { }
        }

        /// <summary>
        /// Offers two keywords and returns the chosen one. It returns def when the user cancels,
        /// presses Enter (AllowNone yields a non-OK status), gets an empty result, or when anything
        /// throws.
        /// </summary>
        private static string AskChoice(Editor ed, string message, string kw1, string kw2, string def)
        {
            try
            {
                var opts = new PromptKeywordOptions(message);
                opts.Keywords.Add(kw1);
                opts.Keywords.Add(kw2);
                opts.Keywords.Default = def;
                opts.AllowNone = true;
                var r = ed.GetKeywords(opts);
                if (r.Status != PromptStatus.OK) return def;
                return string.IsNullOrEmpty(r.StringResult) ? def : r.StringResult;
            }
            catch { return def; }
        }

        private static string ShortName(string path)
        {
            // On an exception the input itself is returned, or the empty string for null, so
            // callers always get a printable name.
            try { return Path.GetFileName(path ?? string.Empty); } catch { return path ?? string.Empty; }
        }

        private static string SafeFullPath(string path)
        {
            // Null or empty input gives null. A path that GetFullPath rejects is returned
            // unchanged rather than throwing.
            try { return string.IsNullOrEmpty(path) ? null : Path.GetFullPath(path); } catch { return path; }
        }

        /// <summary>
        /// Returns true only when a translation unit still points at a live, editable, single-line
        /// attribute whose current text, tag and owner all match what the unit recorded. Any
        /// missing locator field, lookup failure or exception gives false, and the read-only
        /// open-close transaction is never committed.
        /// </summary>
        private static bool SafeSingleLineAttribute(Database db, TranslationUnit unit)
        {
            try
            {
                // Source text containing CR or LF is rejected up front, so only one-line values
                // pass.
                if (db == null || unit == null || unit.Locator == null || string.IsNullOrWhiteSpace(unit.Locator.Handle) ||
                    string.IsNullOrWhiteSpace(unit.Locator.OwnerHandle) || string.IsNullOrWhiteSpace(unit.Locator.AttributeTag) ||
                    unit.SourceText == null || unit.SourceText.Length == 0 || unit.SourceText.IndexOfAny(new[] { '\r', '\n' }) >= 0)
                    return false;
                ObjectId id;
                // The stored handle is parsed as hexadecimal, so "1A3" becomes handle 419. A
                // handle that is unknown, null or erased ends the check.
                if (!db.TryGetObjectId(new Handle(Convert.ToInt64(unit.Locator.Handle, 16)), out id) || id.IsNull || id.IsErased)
                    return false;
                using (var tr = db.TransactionManager.StartOpenCloseTransaction())
                {
                    var attribute = tr.GetObject(id, OpenMode.ForRead, false) as AttributeReference;
                    // Constant attributes and attributes carrying fields are excluded along with
                    // erased ones.
                    if (attribute == null || attribute.IsErased || attribute.IsConstant || attribute.HasFields) return false;
                    // An MText-style attribute with no MText object behind it cannot be read as
                    // text, so it fails here.
                    if (attribute.IsMTextAttribute && attribute.MTextAttribute == null) return false;
                    // Length ceilings are 500 characters for MText attributes and 200 for plain
                    // ones. A 250-character source therefore passes only for an MText attribute.
                    int max = attribute.IsMTextAttribute ? 500 : 200;
                    if (unit.SourceText.Length > max) return false;
                    // Text and tag must match exactly with ordinal comparison, but the owner
                    // handle is compared ignoring case. If the drawing text changed since
                    // extraction, the unit no longer matches.
                    if (!string.Equals(ContractWritebackExecutor.ReadAttributeText(attribute), unit.SourceText, StringComparison.Ordinal) ||
                        !string.Equals(attribute.Tag ?? string.Empty, unit.Locator.AttributeTag, StringComparison.Ordinal) ||
                        !string.Equals(attribute.OwnerId.Handle.ToString(), unit.Locator.OwnerHandle, StringComparison.OrdinalIgnoreCase))
                        return false;
                    // The owner must still be a live block reference, and its definition must not
                    // come from an external reference.
                    var owner = tr.GetObject(attribute.OwnerId, OpenMode.ForRead, false) as BlockReference;
                    if (owner == null || owner.IsErased) return false;
                    var block = tr.GetObject(owner.BlockTableRecord, OpenMode.ForRead, false) as BlockTableRecord;
                    if (block == null || block.IsErased || block.IsFromExternalReference) return false;
                    var layer = tr.GetObject(attribute.LayerId, OpenMode.ForRead, false) as LayerTableRecord;
                    // Final gate is the attribute's own layer: it must exist, be live, and be
                    // neither locked nor frozen.
                    return layer != null && !layer.IsErased && !layer.IsLocked && !layer.IsFrozen;
                }
            }
            catch { return false; }
        }

        /// <summary>
        /// Only block references in the selection are visited. Each attribute not on a locked layer
        /// is opened for write and handed to RestoreSingleLineAttribute, and only true results are
        /// counted.
        /// </summary>
        [CommandMethod("MSATTRRESTORE")]
        public void RestoreAttributes()
        {
            var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return;
            var result = doc.Editor.GetSelection(new PromptSelectionOptions { MessageForAdding = "\n选择需要恢复属性原文的块：" });
            if (result.Status != PromptStatus.OK) return;
            int restored = 0;
            // One write transaction covers the whole selection, so every restore is committed
            // together at the end.
            using (var tr = doc.Database.TransactionManager.StartTransaction())
            {
                foreach (SelectedObject selected in result.Value)
                {
                    if (selected == null) continue;
                    var block = tr.GetObject(selected.ObjectId, OpenMode.ForRead) as BlockReference;
                    if (block == null) continue;
                    foreach (ObjectId id in block.AttributeCollection)
                    {
                        var attribute = tr.GetObject(id, OpenMode.ForRead) as AttributeReference;
                        if (attribute == null) continue;
                        var layer = tr.GetObject(attribute.LayerId, OpenMode.ForRead) as LayerTableRecord;
                        // The layer is checked before UpgradeOpen, so attributes on locked layers
                        // are never opened for write.
                        if (layer != null && layer.IsLocked) continue;
                        attribute.UpgradeOpen();
                        if (ContractWritebackExecutor.RestoreSingleLineAttribute(tr, attribute)) restored++;
                    }
                }
                // Commit also runs when nothing was restored; the count below reports only
                // attributes for which the restore call returned true.
                tr.Commit();
            }
            doc.Editor.WriteMessage("\n[墨鼠CAD] 已恢复 " + restored + " 条属性原文；已被修改或无备份的属性保持不变。\n");
        }

        /// <summary>
        /// Builds a client tagged with the host version name. A stored token is attached only when
        /// it is non-empty, and token lookup failures leave an unauthenticated client instead of
        /// throwing.
        /// </summary>
        private static DrarazoApiClient CreateApiClient()
        {
            var client = new DrarazoApiClient(null, null, null);
            client.CadVersion = HostPlatform.VersionName;
            try
            {
                var token = DrarazoAuth.GetToken();
                if (!string.IsNullOrEmpty(token))
                    client.AuthToken = token;
            }
            catch { }
            return client;
        }

        // ============================================================
        //  信息
        // ============================================================

        [CommandMethod("MSINFO")]
        public void ShowInfo()
        {
            var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (doc != null && doc.Editor != null)
            {
                var hostLabel = HostPlatform.DescribeHost();
                // Placeholder {2} takes the host label and {1} takes the shared client's BaseUrl,
                // so argument order differs from display order.
                doc.Editor.WriteMessage(
                    string.Format("\n[墨鼠CAD] 核心程序版本: {0}, 平台: {2}, API服务: {1}\n", "2.0.3", _apiClient.BaseUrl, hostLabel));
            }
        }

        [CommandMethod("MSTB")]
        public void ToggleToolbar()
        {
            var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return;
            // Toggling is done by queuing a generated LISP string on the active document, so it
            // runs after this command returns.
            doc.SendStringToExecute(DrarazoMenu.BuildToolbarToggleLisp(), true, false, false);
        }

        [CommandMethod("MSBALANCE")]
        public void ShowPointsBalance()
        {
            var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            var ed = doc != null ? doc.Editor : null;
            if (ed == null) return;

            // Without a token the user is sent through LoginAccount once. The command ends quietly
            // if no token exists afterwards.
            var token = DrarazoAuth.GetToken();
            if (string.IsNullOrEmpty(token))
            {
                ed.WriteMessage("\n[墨鼠CAD] 请先登录，再查看积分余额。\n");
                LoginAccount();
                token = DrarazoAuth.GetToken();
                if (string.IsNullOrEmpty(token)) return;
            }

            // The shared client carries the token into the balance window and into later calls
            // from other commands.
            _apiClient.AuthToken = token;
            try
            {
                // The balance window is reopened after each recharge so that it can show the new
                // balance. The loop ends when the user closes it without asking to recharge, or
                // when the token is gone after PayOnline.
                while (true)
                {
                    var w = new PointsBalanceWpfWindow(_apiClient);
                    Autodesk.AutoCAD.ApplicationServices.Core.Application.ShowModalWindow(w);
                    if (!w.OpenRechargeRequested) break;
                    PayOnline();
                    token = DrarazoAuth.GetToken();
                    if (string.IsNullOrEmpty(token)) break;
                    _apiClient.AuthToken = token;
                }
            }
            catch { ed.WriteMessage("\n[墨鼠CAD] 积分余额窗口暂时无法打开，请稍后重试。\n"); }
        }

        [CommandMethod("MSINVITE")]
        public void ShowReferralCenter()
        {
            var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            var ed = doc != null ? doc.Editor : null;
            if (ed == null) return;
            // Same login gate as the balance command: one LoginAccount attempt, then exit if still
            // without a token.
            var token = DrarazoAuth.GetToken();
            if (string.IsNullOrEmpty(token))
            {
                ed.WriteMessage("\n[墨鼠CAD] 请先登录，再查看邀请信息。\n");
                LoginAccount();
                token = DrarazoAuth.GetToken();
                if (string.IsNullOrEmpty(token)) return;
            }
            _apiClient.AuthToken = token;
            try
            {
                var w = new ReferralWpfWindow(_apiClient);
                Autodesk.AutoCAD.ApplicationServices.Core.Application.ShowModalWindow(w);
            }
            catch { ed.WriteMessage("\n[墨鼠CAD] 邀请窗口暂时无法打开，请稍后重试。\n"); }
        }

        // ============================================================
        //  翻译命令
        // ============================================================

        [CommandMethod("MSSCAN")]
        public void ScanSelection()
        {
            var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (doc == null || doc.Editor == null) return;
            var ed = doc.Editor;

            try
            {
                var pso = new PromptSelectionOptions();
                pso.MessageForAdding = "\n[墨鼠CAD] 请框选或点选需要扫描的 CAD 文字/表格对象: ";
                // Scan gathers objects through PickObjects, while the plan command calls
                // GetSelection directly. A cancelled, null or empty selection ends the command
                // with a message.
                var psr = PickObjects(ed, pso);
                if (psr.Status != PromptStatus.OK || psr.Value == null || psr.Value.Count == 0)
                {
                    ed.WriteMessage("\n[墨鼠CAD] 用户取消选择或未选中任何对象。\n");
                    return;
                }

                var ids = psr.Value.GetObjectIds();
                var extraction = SelectionTextExtractor.ExtractFromSelection(doc.Database, ids);
                // Null units are dropped, and the rest go through CloneTranslationUnit before
                // merging.
                List<TranslationUnit> workingUnits = new List<TranslationUnit>();
                if (extraction.TranslationUnits != null)
                {
                    foreach (var unit in extraction.TranslationUnits)
                    {
                        if (unit == null) continue;
                        workingUnits.Add(CloneTranslationUnit(unit));
                    }
                }

                var mergeOptions = new ContractMergeOptions();
                // Ruling lines are passed to merging only when extraction found at least one, and
                // otherwise keep the default from ContractMergeOptions.
                if (extraction.RulingLines != null && extraction.RulingLines.Count > 0)
                {
                    mergeOptions.RulingLines = extraction.RulingLines;
                }

                // Order matters: row words are joined first, the graph is built from that joined
                // list, and clustering uses the same list with that graph.
                workingUnits = ContractMergeGraphBuilder.JoinRowWords(workingUnits, mergeOptions);
                var graph = ContractMergeGraphBuilder.BuildGraph(workingUnits, mergeOptions);
                var mergedUnits = ContractMergeGraphBuilder.ClusterUnits(workingUnits, graph);

                int translateCount = 0;
                int skippedCount = 0;
                int cacheHitCount = 0;
                int missCount = 0;
                int billableChars = 0;
                var glossary = LocalGlossaryManager.Instance;

                foreach (var unit in mergedUnits)
                {
                    if (unit == null) continue;
                    // Decision mode "auto" sets ShouldTranslate. Any result other than Translate
                    // counts as skipped.
                    ContractTranslationDecisionEngine.Apply(unit, "auto");
                    if (unit.ShouldTranslate == ShouldTranslateDecision.Translate)
                    {
                        translateCount++;
                        ContractTranslationItemMapper.ApplyFormatProtection(unit);
                        // Format protection runs before the lookup, so the glossary key is the
                        // protected text when it exists and the raw source otherwise.
                        string source = !string.IsNullOrEmpty(unit.ProtectedText) ? unit.ProtectedText : unit.SourceText;
                        string translated = null;
                        // Source language, target language and domain are all passed as "auto",
                        // "auto" and "general". A hit counts as cached and adds no billable
                        // characters.
                        if (glossary.TryLookup(source, "auto", "auto", "general", ref translated))
                        {
                            cacheHitCount++;
                        }
                        else
                        {
                            missCount++;
                            // Only glossary misses are billed, measured by TextFilter on the same
                            // text that was used as the lookup key, with null source treated as
                            // empty.
                            string textToCount = string.IsNullOrEmpty(unit.ProtectedText) ? (unit.SourceText ?? string.Empty) : unit.ProtectedText;
                            billableChars += TextFilter.CountBillableCharacters(textToCount);
                        }
                    }
                    else
                    {
                        skippedCount++;
                    }
                }

                // Totals satisfy merged count = translate + skipped, minus any null units, and
                // translate = cache hits + misses.
                PrintContractsScanReport(ed, extraction, mergedUnits.Count, translateCount, skippedCount, cacheHitCount, missCount, billableChars);
            }
            catch (System.Exception ex)
            {
                ed.WriteMessage(string.Format("\n[墨鼠CAD] 选区扫描处理失败: {0}\n", ex.Message));
            }
        }

        [CommandMethod("MSPLAN")]
        public void PlanSelection()
        {
            var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (doc == null || doc.Editor == null) return;
            var ed = doc.Editor;

            try
            {
                var pso = new PromptSelectionOptions();
                pso.MessageForAdding = "\n[墨鼠CAD] 请框选待预览 Contracts 写回计划的 CAD 文字/表格对象: ";
                // From here to the merge step the pipeline matches the scan command, so changes to
                // extraction or merging should be kept in step in both.
                var psr = ed.GetSelection(pso);
                if (psr.Status != PromptStatus.OK || psr.Value == null || psr.Value.Count == 0)
                {
                    ed.WriteMessage("\n[墨鼠CAD] 用户取消选择或未选中任何对象。\n");
                    return;
                }

                var ids = psr.Value.GetObjectIds();
                var extraction = SelectionTextExtractor.ExtractFromSelection(doc.Database, ids);
                List<TranslationUnit> workingUnits = new List<TranslationUnit>();
                if (extraction.TranslationUnits != null)
                {
                    foreach (var unit in extraction.TranslationUnits)
                    {
                        if (unit == null) continue;
                        workingUnits.Add(CloneTranslationUnit(unit));
                    }
                }

                var mergeOptions = new ContractMergeOptions();
                if (extraction.RulingLines != null && extraction.RulingLines.Count > 0)
                {
                    mergeOptions.RulingLines = extraction.RulingLines;
                }

                workingUnits = ContractMergeGraphBuilder.JoinRowWords(workingUnits, mergeOptions);
                var graph = ContractMergeGraphBuilder.BuildGraph(workingUnits, mergeOptions);
                var mergedUnits = ContractMergeGraphBuilder.ClusterUnits(workingUnits, graph);

                // Unlike scan, null merged units are not filtered out in this loop.
                foreach (var unit in mergedUnits)
                {
                    ContractTranslationDecisionEngine.Apply(unit, "auto");
                    if (unit.ShouldTranslate == ShouldTranslateDecision.Translate)
                    {
                        // Units marked Translate carry their own source text as the translated
                        // value, or the literal "[PREVIEW]" when the source is empty. Every other
                        // unit gets an empty string, so the plan reflects which units would be
                        // written.
                        unit.TranslatedText = !string.IsNullOrEmpty(unit.SourceText) ? unit.SourceText : "[PREVIEW]";
                    }
                    else
                    {
                        unit.TranslatedText = string.Empty;
                    }
                }

                // Plan building needs a persistent drawing identity. Without one the command stops
                // before any plan is built.
                var drawingId = CadDrawingIdentity.ResolveDrawingId(doc.Database, doc);
                if (string.IsNullOrWhiteSpace(drawingId))
                {
                    ed.WriteMessage("\n[墨鼠CAD] 无法识别当前图纸唯一身份标识（图纸尚未存盘或无持久指纹），SSPLAN 已安全终止（Fail-closed 保护）。请先将图纸保存至磁盘后重试。\n");
                    return;
                }
                // The plan is bound to the drawing id, and validation is run against that same id.
                var plan = ContractWritebackPlanBuilder.BuildPlan(mergedUnits, drawingId, null);
                var validation = ContractWritebackPlanValidator.Validate(plan, drawingId);

                PrintPlanReport(ed, extraction, plan, mergedUnits, validation, graph);
            }
            catch (System.Exception ex)
            {
                ed.WriteMessage(string.Format("\n[墨鼠CAD] Contracts 写回计划预览失败: {0}\n", ex.Message));
            }
        }

        [CommandMethod("MSAPPLY")]
        public void ApplySelection()
        {
            // Passing false selects one mode of ExecuteContractsTranslation, which performs the
            // apply.
            ExecuteContractsTranslation(false);
        }

        /// <summary>
        /// The MS two-letter commands forward to the full commands, so MSSM and MSSCAN run the same
        /// code.
        /// </summary>
        [CommandMethod("MSFY")]
        public void TranslateShort() { TranslateSelection(); }

        [CommandMethod("MSSM")]
        public void ScanShort() { ScanSelection(); }

        [CommandMethod("MSBJ")]
        public void PlanShort() { PlanSelection(); }

        [CommandMethod("MSXH")]
        public void ApplyShort() { ApplySelection(); }

        [CommandMethod("MSSZ")]
        public void SettingsShort()
        {
            var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (doc == null || doc.Editor == null) return;
            var ed = doc.Editor;
            try
            {
                // Settings are shown in a modal window, and anything other than an explicit true
                // result is treated as cancelled.
                var w = new TranslationSettingsWpfWindow();
                bool? saved = Autodesk.AutoCAD.ApplicationServices.Core.Application.ShowModalWindow(w);
                if (saved != true)
                {
                    ed.WriteMessage("\n[墨鼠CAD] 已取消设置。\n");
                    return;
                }
                var opts = w.Options;
                // The glossary flag is printed under the font-library label, and the write mode is
                // printed as stored in the options.
                ed.WriteMessage(string.Format("\n[墨鼠CAD] 当前配置: {0} -> {1} | 行业: {2} | 字库: {3} | 模式: {4}\n",
                    opts.SourceLang, opts.TargetLang, opts.Domain, opts.EnableLocalGlossary ? "启用" : "禁用", opts.WriteMode));
            }
            catch (System.Exception ex)
            {
                ed.WriteMessage(string.Format("\n[墨鼠CAD] 设置打开失败: {0}\n", ex.Message));
            }
        }

        // ============================================================
        //  墨鼠CAD 短命令别名
        // ============================================================
        [CommandMethod("SSINFO")] public void SsInfoAlias() { ShowInfo(); }
        /// <summary>
        /// Each SS alias forwards to one method, sometimes through a second hop. For example, SSSM
        /// calls ScanShort, which calls ScanSelection, so renaming a target means updating every
        /// alias in the chain.
        /// </summary>
        [CommandMethod("SSSCAN")] public void SsScanAlias() { ScanSelection(); }
        [CommandMethod("SSPLAN")] public void SsPlanAlias() { PlanSelection(); }
        [CommandMethod("SSAPPLY")] public void SsApplyAlias() { ApplySelection(); }
        [CommandMethod("SSFY")] public void SsFyAlias() { TranslateShort(); }
        [CommandMethod("SSSM")] public void SsSmAlias() { ScanShort(); }
        [CommandMethod("SSBJ")] public void SsBjAlias() { PlanShort(); }
        [CommandMethod("SSPAY")] public void SsPayAlias() { PayOnline(); }
        [CommandMethod("SSXH")] public void SsXhAlias() { ApplyShort(); }
        [CommandMethod("SSSZ")] public void SsSzAlias() { SettingsShort(); }
        [CommandMethod("SSL")] public void SsLAlias() { JoinLineSelection(); }
        [CommandMethod("SSD")] public void SsDAlias() { JoinParagraphSelection(); }
        [CommandMethod("SSC")] public void SsCAlias() { SplitParagraphSelection(); }
        [CommandMethod("SSDEMO")] public void SsDemoAlias() { DemoSelection(); }
        [CommandMethod("SSMENU")] public void SsMenuAlias() { LoadMenuManually(); }
        [CommandMethod("SSDIAG")] public void SsDiagAlias() { DiagnoseTableMapping(); }
        [CommandMethod("SSKEY")] public void SsKeyAlias() { ConfigureApiKey(); }
        [CommandMethod("SSTRANSLATE")] public void SsTranslateAlias() { TranslateSelection(); }
        [CommandMethod("SSRECOVER")] public void SsRecoverAlias() { RecoverPendingWriteback(); }
    }
}
