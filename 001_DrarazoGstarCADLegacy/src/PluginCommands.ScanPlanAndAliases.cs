/*
 * Holds the plugin's text-scanning, writeback-plan preview, attribute-restore and account
 * commands, plus small helpers and command aliases. ScanSelection and PlanSelection run the same
 * pipeline. They take a selection, extract translation units and ruling lines with
 * SelectionTextExtractor, clone the units, join same-row fragments, build a merge graph and
 * cluster it, then run the decision engine on each merged unit. Scan only counts units, glossary
 * hits and billable characters. Plan fills placeholder translations, then builds and validates a
 * writeback plan for the current drawing. The balance, referral and info commands share the
 * _apiClient field, and the first two load a fresh token from DrarazoAuth into it before they open
 * their windows. Each MS and SS alias only forwards to another command method.
 */
using System.IO;
using Gssoft.Gscad.EditorInput;
using Gssoft.Gscad.Geometry;
using Gssoft.Gscad.Runtime;
using Gssoft.Gscad.DatabaseServices;
using Gssoft.Gscad.ApplicationServices;
using Exception = System.Exception;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Security.Cryptography;
using Drarazo.Core.Processing;
using Drarazo.Core.Network;
using Drarazo.Core.Models;
using Drarazo.Core.Models.Contracts;

namespace Drarazo.GstarCAD.Legacy
{
    public partial class PluginCommands
    {
        /// <summary>
        /// Returns an absolute path to a font file, or null when nothing is found or any step
        /// throws. A rooted path is only checked for existence. A relative name is tried as given,
        /// plus with ".shx" appended when it has no extension, so "romans" yields the candidates
        /// "romans" and "romans.shx".
        /// </summary>
        private static string ResolveFontFile(string fontFile)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(fontFile)) return null;

                if (Path.IsPathRooted(fontFile))
                {
                    return File.Exists(fontFile) ? Path.GetFullPath(fontFile) : null;
                }

                // The name as given goes first, so an exact match wins over the ".shx" variant.
                var candidates = new System.Collections.Generic.List<string> { fontFile };
                if (string.IsNullOrEmpty(Path.GetExtension(fontFile)))
                    candidates.Add(fontFile + ".shx");

                var winFonts = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "Fonts");
                var userFonts = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Microsoft", "Windows", "Fonts");
                // If the directory is null it becomes empty, and Path.Combine then gives the
                // relative folder "Fonts", resolved against the current directory.
                var assemblyDir = Path.GetDirectoryName(typeof(PluginEntry).Assembly.Location) ?? string.Empty;
                var sameDirFonts = Path.Combine(assemblyDir, "Fonts");

                foreach (var candidate in candidates)
                {
                    // For each candidate the host's own search path is tried first. A FindFile
                    // exception is swallowed so the folder search below still runs.
                    try
                    {
                        string found = HostApplicationServices.Current.FindFile(candidate, HostApplicationServices.WorkingDatabase, FindFileHint.Default);
                        // FindFile can return a name that does not exist on disk, so the result is
                        // checked again before it is accepted.
                        if (!String.IsNullOrEmpty(found) && File.Exists(found))
                        {
                            return Path.GetFullPath(found);
                        }
                    }
                    catch { }

                    // Folders are tried in the order system fonts, per-user fonts, then the
                    // plugin's Fonts folder, and the first existing file wins. These hits are
                    // returned as combined, without GetFullPath.
                    foreach (var dir in new[] { winFonts, userFonts, sameDirFonts })
                    {
                        var p = Path.Combine(dir, candidate);
                        if (File.Exists(p)) return p;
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
        /// Best-effort message output that never throws. It uses the given editor when there is
        /// one. If that editor is null or its WriteMessage throws, it falls back to the active
        /// document's editor, and otherwise drops the message silently.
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
                var doc = Gssoft.Gscad.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                if (doc != null && doc.Editor != null)
                {
                    doc.Editor.WriteMessage(message);
                }
            }
            catch { }
        }

        /// <summary>
        /// Asks the user to pick one of two keywords and returns def on cancel, on an empty answer
        /// or on any exception, so callers always get a usable string back.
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
                var res = ed.GetKeywords(opts);
                // Any status other than OK, for example a cancelled prompt, collapses to the
                // default rather than being reported.
                if (res.Status != PromptStatus.OK) return def;
                return string.IsNullOrEmpty(res.StringResult) ? def : res.StringResult;
            }
            catch { return def; }
        }

        /// <summary>
        /// Returns the file-name part of a path, treating null as empty. If GetFileName throws, the
        /// input is returned unchanged.
        /// </summary>
        private static string ShortName(string path)
        {
            try { return Path.GetFileName(path ?? string.Empty); }
            catch { return path ?? string.Empty; }
        }

        /// <summary>
        /// Returns null for a null or empty path and the absolute form otherwise. If normalising
        /// throws, the raw path comes back as is.
        /// </summary>
        private static string SafeFullPath(string path)
        {
            try { return string.IsNullOrEmpty(path) ? null : Path.GetFullPath(path); }
            catch { return path; }
        }

        /// <summary>
        /// Read-only check that a unit still maps to a writable single-line attribute, and that the
        /// attribute still holds exactly the text that was extracted. It returns true only when
        /// every check passes, and any exception, such as a handle that is not valid hex, gives
        /// false.
        /// </summary>
        private static bool SafeSingleLineAttribute(Database db, TranslationUnit unit)
        {
            try
            {
                // Before touching the database, the locator needs a handle, an owner handle and a
                // tag, and the source text must be non-empty and contain no CR or LF.
                if (db == null || unit == null || unit.Locator == null || string.IsNullOrWhiteSpace(unit.Locator.Handle) || string.IsNullOrWhiteSpace(unit.Locator.OwnerHandle) || string.IsNullOrWhiteSpace(unit.Locator.AttributeTag) || unit.SourceText == null || unit.SourceText.Length == 0 || unit.SourceText.IndexOfAny(new[] { '\r', '\n' }) >= 0) return false;

                ObjectId attrId;
                // Stored handles are hexadecimal strings, so "2A3" parses to 675 before lookup. A
                // missing, null or erased id rejects the unit.
                if (!db.TryGetObjectId(new Handle(Convert.ToInt64(unit.Locator.Handle, 16)), out attrId) || attrId.IsNull || attrId.IsErased) return false;

                // An open-close transaction is enough because nothing is modified, and no commit
                // is needed.
                using (var ot = db.TransactionManager.StartOpenCloseTransaction())
                {
                    var attr = ot.GetObject(attrId, OpenMode.ForRead, false) as AttributeReference;
                    // Constant attributes and attributes holding fields are rejected, as is an
                    // MText attribute whose MText object is unavailable.
                    if (attr == null || attr.IsErased || attr.IsConstant || attr.HasFields) return false;
                    if (attr.IsMTextAttribute && attr.MTextAttribute == null) return false;

                    // For example, a 350-character text passes for an MText attribute (limit 500)
                    // but fails for a plain one (limit 200).
                    int maxLength = attr.IsMTextAttribute ? 500 : 200;
                    if (unit.SourceText.Length > maxLength) return false;
                    // The text must match exactly (ordinal) and the tag case-sensitively. The
                    // owner handle is compared ignoring case, since both sides are hex strings. A
                    // mismatch means the drawing changed since extraction.
                    if (!string.Equals(ContractWritebackExecutor.ReadAttributeText(attr), unit.SourceText, StringComparison.Ordinal)
                        || !string.Equals(attr.Tag ?? string.Empty, unit.Locator.AttributeTag, StringComparison.Ordinal)
                        || !string.Equals(attr.OwnerId.Handle.ToString(), unit.Locator.OwnerHandle, StringComparison.OrdinalIgnoreCase)) return false;

                    var block = ot.GetObject(attr.OwnerId, OpenMode.ForRead, false) as BlockReference;
                    if (block == null || block.IsErased) return false;
                    // This is the owning block's definition record, and definitions that come from
                    // an external reference are refused.
                    var blockTable = ot.GetObject(block.BlockTableRecord, OpenMode.ForRead, false) as BlockTableRecord;
                    if (blockTable == null || blockTable.IsErased || blockTable.IsFromExternalReference) return false;

                    // An attribute on a locked or frozen layer is treated as not writable.
                    var layer = ot.GetObject(attr.LayerId, OpenMode.ForRead, false) as LayerTableRecord;
                    if (layer == null || layer.IsErased || layer.IsLocked || layer.IsFrozen) return false;
                    return true;
                }
            }
            catch { return false; }
        }

        /// <summary>
        /// Restores attribute text for the selected block references and reports how many
        /// attributes changed. Non-block selections are skipped, and RestoreSingleLineAttribute
        /// decides per attribute whether a backup applies.
        /// </summary>
        [CommandMethod("MSATTRRESTORE")]
        public void RestoreAttributes()
        {
            DocumentCollection dm = Gssoft.Gscad.ApplicationServices.Core.Application.DocumentManager;
            Document doc = dm.MdiActiveDocument;
            if (doc == null) return;

            var selOpts = new PromptSelectionOptions { MessageForAdding = "\n选择需要恢复属性原文的块：" };
            var selRes = doc.Editor.GetSelection(selOpts);
            if (selRes.Status != PromptStatus.OK) return;

            int restored = 0;
            using (Transaction tr = doc.Database.TransactionManager.StartTransaction())
            {
                foreach (SelectedObject so in selRes.Value)
                {
                    if (so == null) continue;
                    var br = tr.GetObject(so.ObjectId, OpenMode.ForRead) as BlockReference;
                    if (br == null) continue;
                    foreach (ObjectId attId in br.AttributeCollection)
                    {
                        var attr = tr.GetObject(attId, OpenMode.ForRead) as AttributeReference;
                        if (attr == null) continue;
                        var attLayer = tr.GetObject(attr.LayerId, OpenMode.ForRead) as LayerTableRecord;
                        // Attributes on locked layers are skipped before UpgradeOpen, because
                        // opening an entity on a locked layer for write raises an error.
                        if (attLayer != null && attLayer.IsLocked) continue;
                        attr.UpgradeOpen();
                        if (attr != null && ContractWritebackExecutor.RestoreSingleLineAttribute(tr, attr)) restored++;
                    }
                }
                // There is one commit for the whole selection. If an exception escapes first, the
                // transaction is disposed uncommitted and none of this run's restores are kept.
                tr.Commit();
            }
            doc.Editor.WriteMessage("\n[墨鼠CAD] 已恢复 " + restored.ToString() + " 条属性原文；已被修改或无备份的属性保持不变。\n");
        }

        /// <summary>
        /// Builds an API client stamped with the host version name. A token is attached when
        /// DrarazoAuth has one, and a failing token read is ignored, leaving the client without
        /// authentication.
        /// </summary>
        internal static DrarazoApiClient CreateApiClient()
        {
            var client = new DrarazoApiClient();
            client.CadVersion = HostPlatform.VersionName;

            try
            {
                var token = DrarazoAuth.GetToken();
                if (!string.IsNullOrEmpty(token))
                {
                    client.AuthToken = token;
                }
            }
            catch { }

            return client;
        }

        /// <summary>
        /// Prints version, platform and API base URL. The array order differs from the text order,
        /// so {1} is BaseUrl and {2} is hostInfo.
        /// </summary>
        [CommandMethod("MSINFO")]
        public void ShowInfo()
        {
            Document doc = Gssoft.Gscad.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (doc != null)
            {
                Editor ed = doc.Editor;
                if (ed != null)
                {
                    string hostInfo = HostPlatform.DescribeHost();
                    ed.WriteMessage(string.Format("\n[墨鼠CAD] 核心程序版本: {0}, 平台: {2}, API服务: {1}\n", new object[] { ClientVersion, _apiClient.BaseUrl, hostInfo }));
                }
            }
        }

        /// <summary>
        /// Queues a LISP expression from DrarazoMenu on the command line rather than running it
        /// inline, with echo turned off.
        /// </summary>
        [CommandMethod("MSTB")]
        public void ToggleToolbar()
        {
            Document doc = Gssoft.Gscad.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return;
            doc.SendStringToExecute(DrarazoMenu.BuildToolbarToggleLisp(), true, false, false);
        }

        /// <summary>
        /// Makes sure there is a login, prompting through LoginAccount once if needed, and aborts
        /// if still no token. It then shows the balance window in a loop so that the window reopens
        /// after each recharge.
        /// </summary>
        [CommandMethod("MSBALANCE")]
        public void ShowPointsBalance()
        {
            Document doc = Gssoft.Gscad.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            Editor ed = doc != null ? doc.Editor : null;
            if (ed == null) return;

            var token = DrarazoAuth.GetToken();
            if (string.IsNullOrEmpty(token))
            {
                ed.WriteMessage("\n[墨鼠CAD] 请先登录，再查看积分余额。\n");
                LoginAccount();
                token = DrarazoAuth.GetToken();
                if (string.IsNullOrEmpty(token))
                {
                    return;
                }
            }

            // The token is written into the shared _apiClient, which the window uses for its
            // requests.
            _apiClient.AuthToken = token;
            try
            {
                while (true)
                {
                    var window = new PointsBalanceWpfWindow(_apiClient);
                    Gssoft.Gscad.ApplicationServices.Core.Application.ShowModalWindow(window);
                    // The loop ends when the user closes without asking to recharge. Otherwise
                    // PayOnline runs, the token is re-read, and the window is rebuilt with it.
                    if (!window.OpenRechargeRequested)
                    {
                        break;
                    }

                    PayOnline();
                    token = DrarazoAuth.GetToken();
                    if (string.IsNullOrEmpty(token))
                    {
                        break;
                    }
                    _apiClient.AuthToken = token;
                }
            }
            catch
            {
                ed.WriteMessage("\n[墨鼠CAD] 积分余额窗口暂时无法打开，请稍后重试。\n");
            }
        }

        /// <summary>
        /// Uses the same login gate as the balance command, then shows the referral window once.
        /// Window failures become a user message.
        /// </summary>
        [CommandMethod("MSINVITE")]
        public void ShowReferralCenter()
        {
            Document doc = Gssoft.Gscad.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            Editor ed = doc != null ? doc.Editor : null;
            if (ed == null) return;

            var token = DrarazoAuth.GetToken();
            if (string.IsNullOrEmpty(token))
            {
                ed.WriteMessage("\n[墨鼠CAD] 请先登录，再查看邀请信息。\n");
                LoginAccount();
                token = DrarazoAuth.GetToken();
                if (string.IsNullOrEmpty(token))
                {
                    return;
                }
            }

            _apiClient.AuthToken = token;
            try
            {
                var window = new ReferralWpfWindow(_apiClient);
                Gssoft.Gscad.ApplicationServices.Core.Application.ShowModalWindow(window);
            }
            catch
            {
                ed.WriteMessage("\n[墨鼠CAD] 邀请窗口暂时无法打开，请稍后重试。\n");
            }
        }

        /// <summary>
        /// Dry-run report for a selection that changes nothing in the drawing. It counts
        /// translatable versus skipped units, and for translatable ones counts glossary hits and
        /// the billable characters of misses.
        /// </summary>
        [CommandMethod("MSSCAN")]
        public void ScanSelection()
        {
            DocumentCollection dm = Gssoft.Gscad.ApplicationServices.Core.Application.DocumentManager;
            Document doc = dm.MdiActiveDocument;
            if (doc == null || doc.Editor == null) return;
            
            Editor ed = doc.Editor;

            try
            {
                var selOpts = new PromptSelectionOptions();
                selOpts.MessageForAdding = "\n[墨鼠CAD] 请框选或点选需要扫描的 CAD 文字/表格对象: ";
                var selRes = PickObjects(ed, selOpts);

                // A cancelled or empty selection ends the command with a message before any
                // extraction.
                if (selRes.Status != PromptStatus.OK || selRes.Value == null || selRes.Value.Count == 0)
                {
                    ed.WriteMessage("\n[墨鼠CAD] 用户取消选择或未选中任何对象。\n");
                    return;
                }

                // 从 CAD 中抽取文本与几何坐标
                ObjectId[] objectIds = selRes.Value.GetObjectIds();
                var extraction = SelectionTextExtractor.ExtractFromSelection(doc.Database, objectIds);

                // 克隆 Units
                var clonedUnits = new List<TranslationUnit>();
                // The steps below use the values returned by CloneTranslationUnit instead of the
                // extraction's own list entries. Null units are dropped here.
                if (extraction.TranslationUnits != null)
                {
                    foreach (var u in extraction.TranslationUnits)
                    {
                        if (u == null) continue;
                        clonedUnits.Add(CloneTranslationUnit(u));
                    }
                }

                // 组装合约合并选项与画线
                var mergeOpts = new ContractMergeOptions();
                // Ruling lines are set only when some were extracted, otherwise the options keep
                // their defaults.
                if (extraction.RulingLines != null && extraction.RulingLines.Count > 0)
                    mergeOpts.RulingLines = extraction.RulingLines;
                
                // 同行碎片合并
                clonedUnits = ContractMergeGraphBuilder.JoinRowWords(clonedUnits, mergeOpts);

                // 构建图并聚类
                var mergeGraph = ContractMergeGraphBuilder.BuildGraph(clonedUnits, mergeOpts);
                var resultUnits = ContractMergeGraphBuilder.ClusterUnits(clonedUnits, mergeGraph);

                int translateCount = 0;
                int skipCount = 0;
                int cacheHitCount = 0;
                int cacheMissCount = 0;
                int missingChars = 0;
                var glossaryManager = LocalGlossaryManager.Instance;

                // Each non-null unit increments exactly one of translateCount and skipCount, and
                // each translatable unit increments exactly one of the hit and miss counters.
                foreach (var unit in resultUnits)
                {
                    if (unit == null) continue;

                    // 运行本地治理引擎过滤与分类
                    ContractTranslationDecisionEngine.Apply(unit, "auto");

                    if (unit.ShouldTranslate == ShouldTranslateDecision.Translate)
                    {
                        translateCount++;
                        ContractTranslationItemMapper.ApplyFormatProtection(unit);
                        
                        // The glossary is queried with the format-protected text when protection
                        // produced one, falling back to the source text.
                        string checkText = !string.IsNullOrEmpty(unit.ProtectedText) ? unit.ProtectedText : unit.SourceText;
                        string glossaryHit;

                        // 统计本地词库命中，未命中的文本计入计费字符数
                        if (glossaryManager.TryLookup(checkText, "auto", "auto", "general", out glossaryHit))
                        {
                            cacheHitCount++;
                        }
                        else
                        {
                            cacheMissCount++;
                            // The billed text follows the same preference, with null source
                            // treated as empty. Two misses of 10 billable characters each give
                            // missingChars = 20.
                            var textToCount = !string.IsNullOrEmpty(unit.ProtectedText) ? unit.ProtectedText : (unit.SourceText ?? string.Empty);
                            missingChars += TextFilter.CountBillableCharacters(textToCount);
                        }
                    }
                    else
                    {
                        skipCount++;
                    }
                }

                // 输出带详细统计的扫描报表
                PrintContractsScanReport(ed, extraction, resultUnits.Count, translateCount, skipCount, cacheHitCount, cacheMissCount, missingChars);
            }
            catch (Exception ex)
            {
                ed.WriteMessage(string.Format("\n[墨鼠CAD] 选区扫描处理失败: {0}\n", ex.Message));
            }
        }

        /// <summary>
        /// Previews the writeback plan for a selection using the same extraction and merge pipeline
        /// as the scan command, but with GetSelection called directly. No translation service is
        /// involved: placeholder translations stand in so that the plan builder has changes to
        /// describe.
        /// </summary>
        [CommandMethod("MSPLAN")]
        public void PlanSelection()
        {
            DocumentCollection dm = Gssoft.Gscad.ApplicationServices.Core.Application.DocumentManager;
            Document doc = dm.MdiActiveDocument;
            if (doc == null || doc.Editor == null) return;
            
            Editor ed = doc.Editor;
            try
            {
                var selOpts = new PromptSelectionOptions();
                selOpts.MessageForAdding = "\n[墨鼠CAD] 请框选待预览 Contracts 写回计划的 CAD 文字/表格对象: ";
                PromptSelectionResult selRes = ed.GetSelection(selOpts);

                if (selRes.Status != PromptStatus.OK || selRes.Value == null || selRes.Value.Count == 0)
                {
                    ed.WriteMessage("\n[墨鼠CAD] 用户取消选择或未选中任何对象。\n");
                    return;
                }

                ObjectId[] objectIds = selRes.Value.GetObjectIds();
                var extraction = SelectionTextExtractor.ExtractFromSelection(doc.Database, objectIds);

                var cloned = new List<TranslationUnit>();
                if (extraction.TranslationUnits != null)
                {
                    foreach (var u in extraction.TranslationUnits)
                    {
                        if (u == null) continue;
                        cloned.Add(CloneTranslationUnit(u));
                    }
                }

                var options = new ContractMergeOptions();
                if (extraction.RulingLines != null && extraction.RulingLines.Count > 0)
                    options.RulingLines = extraction.RulingLines;

                cloned = ContractMergeGraphBuilder.JoinRowWords(cloned, options);
                var graph = ContractMergeGraphBuilder.BuildGraph(cloned, options);
                var merged = ContractMergeGraphBuilder.ClusterUnits(cloned, graph);

                // 对于预览，把翻译结果设为占位符文本以便 BuildPlan 生成变更操作
                foreach (var unit in merged)
                {
                    ContractTranslationDecisionEngine.Apply(unit, "auto");
                    if (unit.ShouldTranslate == ShouldTranslateDecision.Translate)
                    {
                        // A translatable unit "Pump" gets "[PREVIEW] Pump", and skipped units get
                        // an empty translation.
                        unit.TranslatedText = !string.IsNullOrEmpty(unit.SourceText) ? "[PREVIEW] " + unit.SourceText : "[PREVIEW]";
                    }
                    else
                    {
                        unit.TranslatedText = string.Empty;
                    }
                }

                // 若无法识别图纸身份（如图纸未存盘），则安全终止预览
                string drawingId = CadDrawingIdentity.ResolveDrawingId(doc.Database, doc);
                if (string.IsNullOrWhiteSpace(drawingId))
                {
                    ed.WriteMessage("\n[墨鼠CAD] 无法识别当前图纸唯一身份标识（图纸尚未存盘或无持久指纹），SSPLAN 已安全终止（Fail-closed 保护）。请先将图纸保存至磁盘后重试。\n");
                    return;
                }

                var plan = ContractWritebackPlanBuilder.BuildPlan(merged, drawingId, null);
                // The plan is validated against the same drawing id it was built for, and both go
                // into the report along with the merge graph.
                var validation = ContractWritebackPlanValidator.Validate(plan, drawingId);

                PrintPlanReport(ed, extraction, plan, merged, validation, graph);
            }
            catch (Exception ex)
            {
                ed.WriteMessage(string.Format("\n[墨鼠CAD] Contracts 写回计划预览失败: {0}\n", ex.Message));
            }
        }

        /// <summary>
        /// Delegates to the shared translation execution with the argument false.
        /// </summary>
        [CommandMethod("MSAPPLY")]
        public void ApplySelection()
        {
            ExecuteContractsTranslation(false);
        }

        /// <summary>
        /// Short MS names forward to the full commands, so their behaviour is identical.
        /// </summary>
        [CommandMethod("MSFY")]
        public void TranslateShort() { TranslateSelection(); }

        [CommandMethod("MSSM")]
        public void ScanShort() { ScanSelection(); }

        [CommandMethod("MSBJ")]
        public void PlanShort() { PlanSelection(); }

        [CommandMethod("MSXH")]
        public void ApplyShort() { ApplySelection(); }

        /// <summary>
        /// Opens the translation settings dialog modally. A null or false dialog result counts as
        /// cancel, and otherwise the chosen languages, domain, glossary switch and write mode are
        /// echoed.
        /// </summary>
        [CommandMethod("MSSZ")]
        public void SettingsShort()
        {
            DocumentCollection dm = Gssoft.Gscad.ApplicationServices.Core.Application.DocumentManager;
            Document doc = dm.MdiActiveDocument;
            if (doc == null || doc.Editor == null) return;
            Editor ed = doc.Editor;

            try
            {
                var win = new TranslationSettingsWpfWindow();
                bool? dialogResult = Gssoft.Gscad.ApplicationServices.Core.Application.ShowModalWindow(win);
                if (!dialogResult.GetValueOrDefault())
                {
                    ed.WriteMessage("\n[墨鼠CAD] 已取消设置。\n");
                    return;
                }

                var opt = win.Options;
                ed.WriteMessage(string.Format("\n[墨鼠CAD] 当前配置: {0} -> {1} | 行业: {2} | 字库: {3} | 模式: {4}\n", 
                    opt.SourceLang, opt.TargetLang, opt.Domain, opt.EnableLocalGlossary ? "启用" : "禁用", opt.WriteMode));
            }
            catch (Exception ex)
            {
                ed.WriteMessage(string.Format("\n[墨鼠CAD] 设置打开失败: {0}\n", ex.Message));
            }
        }

        // ---- 备用命令别名 (SSxxx 兜底) ----

        [CommandMethod("SSINFO")]
        public void SsInfoAlias() { ShowInfo(); }

        /// <summary>
        /// Each SS alias forwards to an MS command or its target. Chained ones, such as SSFY
        /// through TranslateShort to TranslateSelection, end in the same method as SSTRANSLATE.
        /// </summary>
        [CommandMethod("SSSCAN")]
        public void SsScanAlias() { ScanSelection(); }

        [CommandMethod("SSPLAN")]
        public void SsPlanAlias() { PlanSelection(); }

        [CommandMethod("SSAPPLY")]
        public void SsApplyAlias() { ApplySelection(); }

        [CommandMethod("SSFY")]
        public void SsFyAlias() { TranslateShort(); }

        [CommandMethod("SSSM")]
        public void SsSmAlias() { ScanShort(); }

        [CommandMethod("SSBJ")]
        public void SsBjAlias() { PlanShort(); }

        /// <summary>
        /// Opens the online payment flow directly, the same call the balance window's recharge path
        /// makes.
        /// </summary>
        [CommandMethod("SSPAY")]
        public void SsPayAlias() { PayOnline(); }

        [CommandMethod("SSXH")]
        public void SsXhAlias() { ApplyShort(); }

        [CommandMethod("SSSZ")]
        public void SsSzAlias() { SettingsShort(); }

        [CommandMethod("SSL")]
        public void SsLAlias() { JoinLineSelection(); }

        [CommandMethod("SSD")]
        public void SsDAlias() { JoinParagraphSelection(); }

        [CommandMethod("SSC")]
        public void SsCAlias() { SplitParagraphSelection(); }

        [CommandMethod("SSDEMO")]
        public void SsDemoAlias() { DemoSelection(); }

        [CommandMethod("SSMENU")]
        public void SsMenuAlias() { LoadMenuManually(); }

        [CommandMethod("SSDIAG")]
        public void SsDiagAlias() { DiagnoseTableMapping(); }

        [CommandMethod("SSKEY")]
        public void SsKeyAlias() { ConfigureApiKey(); }

        [CommandMethod("SSTRANSLATE")]
        public void SsTranslateAlias() { TranslateSelection(); }

        /// <summary>
        /// Forwards to the pending-writeback recovery command.
        /// </summary>
        [CommandMethod("SSRECOVER")]
        public void SsRecoverAlias() { RecoverPendingWriteback(); }
    }
}
