/*
 * Imports pages from PDF files into the active drawing by running the native PDFIMPORT command one
 * page at a time, then shifts each page's new entities so the pages sit side by side, and ends
 * with a summary dialog. LaunchPdfToCad takes a static gate, records the entities and highest
 * handle already in the current space, hooks document and database events, and arms a WinForms
 * timer. Each timer tick either starts a helper process and queues PDFIMPORT, or polls until the
 * helper exits or a deadline passes, then lays out the new entities through LayoutPage. The event
 * handlers track objects appended during PDFIMPORT, so that a partly imported page can be erased
 * on cancel or error. Every run ends in QueueSummary, whose Idle handler cleans up, counts
 * entities, shows the message and calls ReleaseImportGate to unhook everything and restore FILEDIA
 * and CMDECHO; LISP functions can drive the same layout and finish path.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using System.Globalization;
using System.IO;
using System.Threading;
using Gssoft.Gscad.ApplicationServices;
using Gssoft.Gscad.Colors;
using Gssoft.Gscad.DatabaseServices;
using Gssoft.Gscad.EditorInput;
using Gssoft.Gscad.Geometry;
using Gssoft.Gscad.Runtime;

namespace TorbeVel.Pdf
{
    // ====================================================
    // PDF 转 CAD 服务
    // ====================================================
    public class PdfToCadService
    {
        /// <summary>
        /// Gate flag, 0 or 1: it is taken by CompareExchange in LaunchPdfToCad and cleared only by
        /// ReleaseImportGate. While it is 1, new launches are refused, and LayoutPage records
        /// progress against the run.
        /// </summary>
        private static int _importPending = 0;
        /// <summary>
        /// Target document of the current run. It is set just before the events are hooked and
        /// swapped back to null by ReleaseImportGate. Comparisons against it go through
        /// BlockTableId.
        /// </summary>
        private static Document _pendingDocument = null;
        /// <summary>
        /// Launches before this UTC time are ignored. It is pushed 3 seconds ahead when a summary
        /// is queued, and again after the summary box closes.
        /// </summary>
        private static DateTime _reopenAllowedAtUtc = DateTime.MinValue;
        private static DateTime _importStartedAtUtc = DateTime.MinValue;
        /// <summary>
        /// Sum of EndPage - StartPage + 1 over all jobs. When it is zero, the finish paths release
        /// the gate without queuing a summary.
        /// </summary>
        private static int _plannedPages = 0;
        private static int _fileCount = 0;
        private static int _importedPages = 0;
        /// <summary>
        /// Incremented per laid-out page by LayoutPage, then replaced by the recount in
        /// OnPdfSummaryIdle.
        /// </summary>
        private static int _importedEntities = 0;
        private static string _summaryMessage = null;
        /// <summary>
        /// Set by the command and LISP cancel handlers. Once set, the next timer tick finishes the
        /// run as CANCEL, and the summary title is forced to the cancelled form.
        /// </summary>
        private static int _cancelRequested = 0;
        /// <summary>
        /// Values of FILEDIA and CMDECHO captured at launch. _sysvarsSaved records whether a
        /// restore is still due.
        /// </summary>
        private static object _savedFiledia = null;
        private static object _savedCmdecho = null;
        private static bool _sysvarsSaved = false;
        /// <summary>
        /// Set to 1 by the first QueueSummary call, so the first reported outcome wins and later
        /// ones are ignored.
        /// </summary>
        private static int _summaryQueued = 0;
        private static string _summaryOutcome = null;
        /// <summary>
        /// Document handed to the Idle summary handler; it is cleared once the summary has been
        /// processed.
        /// </summary>
        private static Document _summaryDocument = null;
        /// <summary>
        /// Space (block table record) that was current at launch. Cleanup and the final entity
        /// count are limited to entities owned by it.
        /// </summary>
        private static ObjectId _importSpaceId = ObjectId.Null;
        /// <summary>
        /// Highest handle value in the import space at launch. Only entities with larger handles
        /// are treated as produced by this run.
        /// </summary>
        private static long _startHandle = 0;
        /// <summary>
        /// Ids present in the import space at launch; cleanup never erases them.
        /// </summary>
        private static readonly HashSet<ObjectId> _existingEntityIds = new HashSet<ObjectId>();
        /// <summary>
        /// Objects appended while PDFIMPORT runs that no LayoutPage call has yet accepted. The set
        /// is cleared when a page is laid out or erased.
        /// </summary>
        private static readonly HashSet<ObjectId> _unfinishedPageIds = new HashSet<ObjectId>();
        /// <summary>
        /// Entities of pages already laid out; cleanup always skips them.
        /// </summary>
        private static readonly HashSet<ObjectId> _committedEntityIds = new HashSet<ObjectId>();
        /// <summary>
        /// 1 from PDFIMPORT's CommandWillStart until it ends or is cancelled. Appended objects are
        /// recorded only while it is 1.
        /// </summary>
        private static int _nativePdfActive = 0;
        /// <summary>
        /// Cleared when a cleanup fails. Later cleanups then scan the whole import space by handle
        /// instead of trusting the tracked set.
        /// </summary>
        private static bool _pageTrackingReliable = true;
        /// <summary>
        /// Text about the result of the last cleanup, appended to the summary message.
        /// </summary>
        private static string _cleanupNote = null;

        /// <summary>
        /// Matches by BlockTableId rather than by the Database reference. Any exception, such as
        /// from a closed document, counts as no match.
        /// </summary>
        private static bool IsPendingDatabase(Database database)
        {
            try { return database != null && _pendingDocument != null && database.BlockTableId == _pendingDocument.Database.BlockTableId; }
            catch { return false; }
        }

        private static bool IsPendingDocument(Document document)
        {
            return document != null && IsPendingDatabase(document.Database);
        }

        /// <summary>
        /// Strips the leading '-', '_' and '.' command prefixes before a case-insensitive match, so
        /// "._-pdfimport" reduces to "pdfimport" and matches.
        /// </summary>
        private static bool IsNativePdfCommand(string name)
        {
            return string.Equals((name ?? "").TrimStart('-', '_', '.'), "PDFIMPORT", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Runs before every command in any document it is hooked to, but acts only for the pending
        /// document.
        /// </summary>
        private static void OnPdfCommandStarting(object sender, CommandEventArgs args)
        {
            Document document = sender as Document;
            if (!IsPendingDocument(document)) return;
            // An UNDO started between pages, while leftovers are tracked, first erases those
            // leftovers in their own transaction. A failure only writes the note and never blocks
            // the UNDO.
            if (string.Equals((args.GlobalCommandName ?? "").TrimStart('-', '_', '.'), "UNDO", StringComparison.OrdinalIgnoreCase) &&
                Volatile.Read(ref _nativePdfActive) == 0 && _unfinishedPageIds.Count > 0)
            {
                try { CleanUnfinishedPage(_pendingDocument); }
                catch (System.Exception ex) { _cleanupNote = "未完成页清理未能加入导入撤销组：" + ex.Message; }
                return;
            }
            // From here on, only PDFIMPORT is handled.
            if (!IsNativePdfCommand(args.GlobalCommandName)) return;
            // 开始新页前处理上一页的残余。
            if (_unfinishedPageIds.Count > 0)
            {
                // If erasing the previous leftovers fails, tracking is marked unreliable, so later
                // cleanups use the handle scan over the import space.
                try { CleanUnfinishedPage(_pendingDocument); }
                catch (System.Exception ex) { _pageTrackingReliable = false; _cleanupNote = "上一未完成页清理失败，取消清理将改用保守范围：" + ex.Message; }
            }
            // The flag is raised only after the old leftovers are handled, so objects appended
            // from now on belong to the new page.
            Interlocked.Exchange(ref _nativePdfActive, 1);
        }

        /// <summary>
        /// Only the flag is cleared here. Appended ids stay in _unfinishedPageIds until LayoutPage
        /// accepts the page or a cleanup erases them.
        /// </summary>
        private static void OnPdfCommandEnded(object sender, CommandEventArgs args)
        {
            if (IsPendingDocument(sender as Document) && IsNativePdfCommand(args.GlobalCommandName))
                Interlocked.Exchange(ref _nativePdfActive, 0);
        }

        /// <summary>
        /// Records every object appended to the pending database while PDFIMPORT is active,
        /// including non-entities and objects in other blocks. TryEraseImportEntity filters those
        /// out later by type and owner.
        /// </summary>
        private static void OnPdfObjectAppended(object sender, ObjectEventArgs args)
        {
            if (Volatile.Read(ref _nativePdfActive) == 0 || _pendingDocument == null) return;
            if (!IsPendingDatabase(sender as Database) || args.DBObject == null) return;
            ObjectId id = args.DBObject.ObjectId;
            if (!id.IsNull && !_existingEntityIds.Contains(id)) _unfinishedPageIds.Add(id);
        }

        /// <summary>
        /// Cleanup is allowed only against the pending document's database; the _summaryDocument
        /// branch also needs _pendingDocument to be set, through IsPendingDatabase.
        /// </summary>
        private static bool CanCleanAgainstDocument(Document doc)
        {
            if (doc == null) return false;
            if (IsPendingDocument(doc)) return true;
            return _summaryDocument != null && IsPendingDatabase(doc.Database);
        }

        /// <summary>
        /// Works in one of two modes. With reliable tracking it erases the tracked ids; otherwise
        /// it erases every entity in the import space whose handle exceeds _startHandle and that is
        /// neither pre-existing nor committed. Example: _startHandle is 0x2A0 and page 1 is
        /// committed, so a stray entity with handle 0x2F5 is erased.
        /// </summary>
        private static void CleanUnfinishedPage(Document doc)
        {
            // Without a matching document or a recorded space, nothing is erased; the warning note
            // is written only if there was something to clean.
            if (!CanCleanAgainstDocument(doc) || _importSpaceId.IsNull)
            {
                if (_unfinishedPageIds.Count > 0 || !_pageTrackingReliable)
                    _cleanupNote = "未完成页范围无法安全确认，未删除任何实体，请检查图纸。";
                return;
            }
            // With nothing tracked and reliable tracking, an earlier note is kept, and otherwise
            // the note reports zero erased.
            if (_pageTrackingReliable && _unfinishedPageIds.Count == 0)
            {
                if (string.IsNullOrEmpty(_cleanupNote))
                    _cleanupNote = "未完成页残余实体已清理：0 个。已完成页面和原有图形保留。";
                return;
            }
            int erased = 0;
            // The document is locked because this can run from Idle or from a command-starting
            // event, outside the command's own lock.
            using (doc.LockDocument())
            using (Transaction tr = doc.Database.TransactionManager.StartTransaction())
            {
                if (_pageTrackingReliable)
                {
                    foreach (ObjectId id in _unfinishedPageIds)
                        if (TryEraseImportEntity(tr, id)) erased++;
                }
                else
                {
                    ObjectId currentSpaceId = _importSpaceId;
                    BlockTableRecord currentSpace = (BlockTableRecord)tr.GetObject(currentSpaceId, OpenMode.ForRead);
                    foreach (ObjectId id in currentSpace)
                    {
                        if (id.IsNull || id.IsErased || _existingEntityIds.Contains(id) || _committedEntityIds.Contains(id)) continue;
                        if (id.Handle.Value <= _startHandle) continue; // 只考虑本流程新增句柄
                        if (TryEraseImportEntity(tr, id)) erased++;
                    }
                }
                // All erasures are committed together in a single transaction.
                tr.Commit();
            }
            // The set is cleared only after a successful commit. If an exception escapes, the ids
            // remain and the caller records its own note.
            _unfinishedPageIds.Clear();
            _cleanupNote = "未完成页残余实体已清理：" + erased.ToString(CultureInfo.InvariantCulture) + " 个。已完成页面和原有图形保留。";
        }

        /// <summary>
        /// Repeats every exclusion check, so neither mode can touch pre-existing, committed or
        /// older-handle objects. Ids that are not entities, or entities owned by a block other than
        /// the import space, return false. The entity is opened for read and upgraded only when it
        /// is actually erased.
        /// </summary>
        private static bool TryEraseImportEntity(Transaction tr, ObjectId id)
        {
            if (id.IsNull || !id.IsValid || id.IsErased || _existingEntityIds.Contains(id) || _committedEntityIds.Contains(id) || id.Handle.Value <= _startHandle) return false;
            Entity entity = tr.GetObject(id, OpenMode.ForRead, false) as Entity;
            if (entity == null || entity.OwnerId != _importSpaceId) return false;
            entity.UpgradeOpen();
            entity.Erase();
            return true;
        }

        /// <summary>
        /// The Interlocked exchange lets only the first caller set the outcome and document. The
        /// Idle handler is removed before it is added, so it is never subscribed twice.
        /// </summary>
        private static void QueueSummary(string outcome)
        {
            if (Interlocked.Exchange(ref _summaryQueued, 1) != 0) return;
            _summaryOutcome = outcome;
            _summaryDocument = _pendingDocument;
            _reopenAllowedAtUtc = DateTime.UtcNow.AddSeconds(3);
            Application.Idle -= OnPdfSummaryIdle;
            Application.Idle += OnPdfSummaryIdle;
        }

        /// <summary>
        /// The cancel flag overrides the stored outcome. Example: 12 pages planned and 9 imported
        /// with outcome OK gives 3 skipped and the partial-import title. The Math.Max calls keep
        /// the skipped count and the elapsed seconds from going negative.
        /// </summary>
        private static string BuildSummaryMessage()
        {
            string outcome = Volatile.Read(ref _cancelRequested) != 0 ? "CANCEL" : _summaryOutcome;
            int skipped = Math.Max(0, _plannedPages - _importedPages);
            TimeSpan elapsed = DateTime.UtcNow - _importStartedAtUtc;
            string title = outcome == "OK" ? (skipped == 0 ? "导入完成" : "部分页面未导入") :
                outcome == "CANCEL" ? "导入已取消" : "导入中断";
            return string.Format(CultureInfo.InvariantCulture,
                "{0}\n\nPDF 文件：{1} 个\n计划页面：{2} 页\n成功导入：{3} 页\n未导入：{4} 页\n新增 CAD 实体：{5:N0} 个\n用时：{6:0.0} 秒\n\n图纸尚未自动保存，请确认结果后自行保存 DWG。",
                title, _fileCount, _plannedPages, _importedPages, skipped, _importedEntities, Math.Max(0, elapsed.TotalSeconds));
        }

        // 批处理结束（Idle 开始后）再弹窗，避免命令尚未完全结束时提前显示完成。
        private static void OnPdfSummaryIdle(object sender, EventArgs args)
        {
            int cmdActive = 0;
            // If CMDACTIVE can't be read, the handler unsubscribes and releases the gate, and no
            // summary is shown.
            try { cmdActive = Convert.ToInt32(Application.GetSystemVariable("CMDACTIVE"), CultureInfo.InvariantCulture); }
            catch { Application.Idle -= OnPdfSummaryIdle; ReleaseImportGate(); _summaryDocument = null; return; }
            // While any command is active it returns and stays subscribed, trying again on the
            // next Idle.
            if (cmdActive != 0) return;
            Application.Idle -= OnPdfSummaryIdle;
            try
            {
                // Leftover pages are erased only for outcomes other than OK or after a cancel; an
                // OK run keeps everything.
                if (_summaryOutcome != "OK" || Volatile.Read(ref _cancelRequested) != 0) CleanUnfinishedPage(_summaryDocument);
                // Recount: every non-erased entity in the import space with a handle above
                // _startHandle. It replaces the per-page tally, so entities erased by cleanup drop
                // out, and any other new entities in that space are included.
                if (_summaryDocument != null && !_importSpaceId.IsNull)
                {
                    using (Transaction tr = _summaryDocument.Database.TransactionManager.StartTransaction())
                    {
                        int c = 0;
                        BlockTableRecord bt = (BlockTableRecord)tr.GetObject(_importSpaceId, OpenMode.ForRead);
                        foreach (ObjectId id in bt)
                        {
                            if (id.IsErased) continue;
                            if (id.Handle.Value <= _startHandle) continue;
                            if (tr.GetObject(id, OpenMode.ForRead) is Entity) c++;
                        }
                        _importedEntities = c;
                    }
                }
                _summaryMessage = BuildSummaryMessage();
                // The cleanup note, if any, is appended after the statistics.
                if (!string.IsNullOrEmpty(_cleanupNote)) _summaryMessage = _summaryMessage + "\n\n" + _cleanupNote;
            }
            catch (System.Exception ex)
            {
                // An error in cleanup or counting turns the outcome into ERROR, but a message is
                // still built and shown.
                _summaryOutcome = "ERROR";
                _summaryMessage = BuildSummaryMessage() + "\n\n取消页清理或统计未能完成，请检查残余图形：" + ex.Message;
            }
            finally
            {
                // The gate is released on every path through the summary, before the modal box
                // opens.
                ReleaseImportGate();
                _summaryDocument = null;
            }
            // The stored message is taken and cleared. The information icon appears only when the
            // text starts with the full-success title, which needs outcome OK and zero skipped
            // pages.
            string message = _summaryMessage;
            _summaryMessage = null;
            if (string.IsNullOrEmpty(message)) return;
            Drarazo.GstarCAD.Legacy.BrandMessageBox.Show(
                message,
                "TorbeVel · PDF 转 CAD",
                System.Windows.Forms.MessageBoxButtons.OK,
                message.StartsWith("导入完成", StringComparison.Ordinal) ? System.Windows.Forms.MessageBoxIcon.Information : System.Windows.Forms.MessageBoxIcon.Warning);
            // The reopen window restarts once the modal box closes, so a launch within 3 seconds
            // after dismissing it is ignored.
            _reopenAllowedAtUtc = DateTime.UtcNow.AddSeconds(3);
        }

        /// <summary>
        /// A failed read leaves _sysvarsSaved false, and the restore is then skipped.
        /// </summary>
        private static void SnapshotPdfImportSysvars()
        {
            try { _savedFiledia = Application.GetSystemVariable("FILEDIA"); _savedCmdecho = Application.GetSystemVariable("CMDECHO"); _sysvarsSaved = true; }
            catch { _sysvarsSaved = false; }
        }

        /// <summary>
        /// Restores each value that was captured. The finally block clears the snapshot, so one
        /// snapshot is restored at most once.
        /// </summary>
        private static void RestorePdfImportSysvars()
        {
            if (!_sysvarsSaved) return;
            try
            {
                if (_savedFiledia != null) Application.SetSystemVariable("FILEDIA", _savedFiledia);
                if (_savedCmdecho != null) Application.SetSystemVariable("CMDECHO", _savedCmdecho);
            }
            catch { }
            finally { _sysvarsSaved = false; _savedFiledia = null; _savedCmdecho = null; }
        }

        /// <summary>
        /// Swapping _pendingDocument to null makes the unhooking happen once even if this is called
        /// repeatedly, and each unsubscribe is wrapped on its own so one failure doesn't stop the
        /// rest. The timer isn't stopped here: its next tick sees no pending document and, unless
        /// the phase is already 2, calls FinishGstarPump, which disarms it.
        /// </summary>
        private static void ReleaseImportGate()
        {
            Document doc = Interlocked.Exchange(ref _pendingDocument, null);
            if (doc != null)
            {
                try { doc.LispCancelled -= OnPdfLispCancelled; } catch { }
                try { doc.LispEnded -= OnPdfLispEnded; } catch { }
                try { doc.CommandCancelled -= OnPdfCommandCancelled; } catch { }
                try { doc.CommandWillStart -= OnPdfCommandStarting; } catch { }
                try { doc.CommandEnded -= OnPdfCommandEnded; } catch { }
                try { doc.Database.ObjectAppended -= OnPdfObjectAppended; } catch { }
            }
            Interlocked.Exchange(ref _nativePdfActive, 0);
            _unfinishedPageIds.Clear();
            _existingEntityIds.Clear();
            _committedEntityIds.Clear();
            Application.Idle -= OnPdfAbortedBatchIdle;
            Interlocked.Exchange(ref _importPending, 0);
            RestorePdfImportSysvars();
        }

        /// <summary>
        /// Reacts only to PDFIMPORT, with no document check. The cancel flag it sets makes the next
        /// timer tick finish the run as CANCEL.
        /// </summary>
        private static void OnPdfCommandCancelled(object sender, CommandEventArgs args)
        {
            if (!IsNativePdfCommand(args.GlobalCommandName)) return;
            Interlocked.Exchange(ref _nativePdfActive, 0);
            Interlocked.Exchange(ref _cancelRequested, 1);
        }

        private static void OnPdfLispEnded(object sender, EventArgs args)
        {
            // Esc 中止 DRARAZO_LOAD_BATCH 经常不触发 Document.LispCancelled（仍 CMDACTIVE=0），必须 Idle 轮询。
            Application.Idle -= OnPdfAbortedBatchIdle;
            // The handler is removed before it is added, so there is a single subscription.
            Application.Idle += OnPdfAbortedBatchIdle;
        }

        /// <summary>
        /// Stops polling when no run is pending or a summary is already queued, and also while the
        /// timer pump owns the run, since the pump's own finish reports the result. Otherwise it
        /// waits for CMDACTIVE to be 0, then queues CANCEL or ERROR.
        /// </summary>
        private static void OnPdfAbortedBatchIdle(object sender, EventArgs args)
        {
            if (Volatile.Read(ref _importPending) == 0 || Volatile.Read(ref _summaryQueued) != 0)
            {
                Application.Idle -= OnPdfAbortedBatchIdle;
                return;
            }
            if (_gstarIdleTimer != null || _gstarPhase == 1 || _gstarAssistProc != null)
            {
                Application.Idle -= OnPdfAbortedBatchIdle;
                return;
            }
            try
            {
                if (Convert.ToInt32(Application.GetSystemVariable("CMDACTIVE"), CultureInfo.InvariantCulture) != 0) return;
                Application.Idle -= OnPdfAbortedBatchIdle;
                QueueSummary(Volatile.Read(ref _cancelRequested) != 0 ? "CANCEL" : "ERROR");
            }
            catch
            {
                Application.Idle -= OnPdfAbortedBatchIdle;
                ReleaseImportGate();
            }
        }

        /// <summary>
        /// Marks a cancel; with pages planned a CANCEL summary is queued, otherwise the gate is
        /// just released.
        /// </summary>
        private static void OnPdfLispCancelled(object sender, EventArgs args)
        {
            Interlocked.Exchange(ref _cancelRequested, 1);
            if (_plannedPages > 0) QueueSummary("CANCEL");
            else ReleaseImportGate();
        }

        /// <summary>
        /// Tries Assembly.Location first, which is empty for assemblies loaded from bytes. It then
        /// tries CodeBase when that is a file URI, and returns null if both give nothing.
        /// </summary>
        private static string GetExecutingAssemblyDirectory()
        {
            System.Reflection.Assembly asm = System.Reflection.Assembly.GetExecutingAssembly();
            try
            {
                string location = asm.Location;
                if (!string.IsNullOrWhiteSpace(location))
                {
                    string dir = Path.GetDirectoryName(location);
                    if (!string.IsNullOrEmpty(dir)) return dir;
                }
            }
            catch { }
            try
            {
                string codeBase = asm.CodeBase;
                if (!string.IsNullOrWhiteSpace(codeBase))
                {
                    Uri uri = new Uri(codeBase);
                    if (uri.IsFile)
                    {
                        string dir = Path.GetDirectoryName(uri.LocalPath);
                        if (!string.IsNullOrEmpty(dir)) return dir;
                    }
                }
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Normalizes the directory to a full path and skips case-insensitive duplicates. Blank or
        /// invalid paths are dropped silently.
        /// </summary>
        private static void AddLspSearchDirectory(List<string> dirs, string dir)
        {
            if (string.IsNullOrWhiteSpace(dir)) return;
            try
            {
                string full = Path.GetFullPath(dir);
                for (int i = 0; i < dirs.Count; i++)
                {
                    if (string.Equals(dirs[i], full, StringComparison.OrdinalIgnoreCase)) return;
                }
                dirs.Add(full);
            }
            catch { }
        }

        /// <summary>
        /// Search order: the assembly folder, its parent, several per-user install folders in the
        /// listed order, then a roaming plugin bundle folder. The first folder holding the script
        /// wins; if none does, FileNotFoundException reports the last candidate tried.
        /// </summary>
        private static string ResolveDrarazoPdfToCadLspPath()
        {
            List<string> dirs = new List<string>();
            string asmDir = GetExecutingAssemblyDirectory();
            AddLspSearchDirectory(dirs, asmDir);
            if (!string.IsNullOrEmpty(asmDir)) AddLspSearchDirectory(dirs, Path.GetDirectoryName(asmDir));

            string localApp = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            string roamApp = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            //  ZWCAD 安装器：CurrentUser\zh-CN\<引擎版本>
            AddLspSearchDirectory(dirs, Path.Combine(localApp, "TorbeVel", "ZWCAD", "CurrentUser", "zh-CN", "2026"));
            AddLspSearchDirectory(dirs, Path.Combine(localApp, "TorbeVel", "ZWCAD", "CurrentUser", "zh-CN", "2025"));
            AddLspSearchDirectory(dirs, Path.Combine(localApp, "TorbeVel", "ZWCAD", "CurrentUser", "zh-CN", "2024"));
            //  浩辰安装器：TorbeVel\GstarCAD\<R版本>（不含 Machine 子目录）
            AddLspSearchDirectory(dirs, Path.Combine(localApp, "TorbeVel", "GstarCAD", "R26"));
            AddLspSearchDirectory(dirs, Path.Combine(localApp, "TorbeVel", "GstarCAD", "R25"));
            AddLspSearchDirectory(dirs, Path.Combine(localApp, "TorbeVel", "GstarCAD", "R27"));
            AddLspSearchDirectory(dirs, Path.Combine(roamApp, "Autodesk", "ApplicationPlugins", "DrarazoTranslation.bundle", "Contents"));

            string lastTried = null;
            for (int i = 0; i < dirs.Count; i++)
            {
                string candidate = Path.Combine(dirs[i], "DrarazoPdfToCad.lsp");
                lastTried = candidate;
                if (File.Exists(candidate)) return candidate;
            }

            throw new FileNotFoundException("PDF 排版脚本未随插件安装", lastTried ?? "DrarazoPdfToCad.lsp");
        }

        /// <summary>
        /// Backslashes become forward slashes so the paths can sit inside LISP string literals
        /// without escaping; for example C:\x\y.lsp becomes C:/x/y.lsp. The module directory
        /// variable is set before the load.
        /// </summary>
        private static string BuildLspLoadExpression()
        {
            string lspFull = ResolveDrarazoPdfToCadLspPath();
            string lspPath = lspFull.Replace("\\", "/");
            string lspDir = Path.GetDirectoryName(lspFull).Replace("\\", "/");
            return string.Format("(progn (setq *DRARAZO_PDF_MODULE_DIR* \"{0}\") (load \"{1}\"))", lspDir, lspPath);
        }

        /// <summary>
        /// All four command names run this same entry point.
        /// </summary>
        [CommandMethod("MSPDF")]
        [CommandMethod("SSPDF")]
        [CommandMethod("SS_PDF2CAD")]
        [CommandMethod("PDFTCAD")]
        public void LaunchPdfToCad()
        {
            Document doc = Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return;
            Editor ed = doc.Editor;

            // Refuses inside the reopen window. CompareExchange takes the gate atomically, so a
            // second launch while a run is pending is ignored.
            if (DateTime.UtcNow < _reopenAllowedAtUtc || Interlocked.CompareExchange(ref _importPending, 1, 0) != 0)
            {
                ed.WriteMessage("\n[PDF转CAD] 刚完成或仍在导入，已忽略紧邻的重复启动。\n");
                return;
            }
            // Becomes true only once the timer is armed. Every other exit, including dialog
            // cancel, zero jobs or an exception, releases the gate in the finally block.
            bool gateKeptForAsync = false;
            try
            {
                using (PdfToCadDialog dlg = new PdfToCadDialog())
                {
                    if (dlg.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                    {
                        // This return passes through the finally block, which releases the gate.
                        if (dlg.JobItems.Count == 0) return;

                        // All per-run statics are reset before the new snapshot is taken.
                        _fileCount = dlg.JobItems.Count;
                        _plannedPages = 0;
                        _importedPages = 0;
                        _importedEntities = 0;
                        _cancelRequested = 0;
                        _summaryQueued = 0;
                        _summaryOutcome = null;
                        _summaryDocument = null;
                        _importSpaceId = doc.Database.CurrentSpaceId;
                        _startHandle = 0;
                        _existingEntityIds.Clear();
                        _unfinishedPageIds.Clear();
                        _committedEntityIds.Clear();
                        _nativePdfActive = 0;
                        _pageTrackingReliable = true;
                        _cleanupNote = null;
                        // Read-only snapshot of the import space: the largest handle and all ids.
                        // Example: handles 0x1F, 0x2A and 0x30 give _startHandle 0x30.
                        using (Transaction trHandle = doc.Database.TransactionManager.StartTransaction())
                        {
                            BlockTableRecord spaceHandle = (BlockTableRecord)trHandle.GetObject(_importSpaceId, OpenMode.ForRead);
                            foreach (ObjectId id in spaceHandle)
                            {
                                _startHandle = Math.Max(_startHandle, id.Handle.Value);
                                _existingEntityIds.Add(id);
                            }
                        }
                        // Pages per job are inclusive: a job covering pages 3 to 7 adds 5.
                        foreach (PdfJobItem job in dlg.JobItems)
                            _plannedPages += job.EndPage - job.StartPage + 1;
                        _importStartedAtUtc = DateTime.UtcNow;

                        // The snapshot is taken before StartGstarCurrentPage changes FILEDIA, so
                        // ReleaseImportGate can put the original values back.
                        SnapshotPdfImportSysvars();
                        _pendingDocument = doc;
                        // These subscriptions are undone in ReleaseImportGate.
                        doc.CommandCancelled += OnPdfCommandCancelled;
                        doc.CommandWillStart += OnPdfCommandStarting;
                        doc.CommandEnded += OnPdfCommandEnded;
                        doc.Database.ObjectAppended += OnPdfObjectAppended;
                        // A new list copies the jobs so they outlive the dialog; the other
                        // settings are copied for the pump as well.
                        _gstarJobs = new List<PdfJobItem>(dlg.JobItems);
                        _gstarSpacing = dlg.Spacing;
                        _gstarScale = dlg.ScaleFactor;
                        _gstarAlignBottom = dlg.AlignBottom;
                        ArmGstarPdfImportPump(ed);
                        gateKeptForAsync = true;
                    }
                }
            }
            catch (System.Exception ex)
            {
                ed.WriteMessage("\n[PDF转CAD] 运行出错: " + ex.Message + "\n");
            }
            finally
            {
                if (!gateKeptForAsync) ReleaseImportGate();
            }
        }

        /// <summary>
        /// 导入流程结束后由 LISP 回调；不在此弹窗（Esc 取消也会回调）。
        /// </summary>
        [LispFunction("DRARAZO_PDF_IMPORT_FINISHED")]
        public static ResultBuffer PdfImportFinished(ResultBuffer args)
        {
            string outcome = "ERROR";
            // The first argument is read as the outcome text. QueueSummary ignores it if another
            // path has already queued a summary.
            if (args != null && args.AsArray().Length > 0)
                outcome = Convert.ToString(args.AsArray()[0].Value, CultureInfo.InvariantCulture);
            if (_plannedPages > 0) QueueSummary(outcome);
            else ReleaseImportGate();
            return null;
        }

        /// <summary>
        /// LISP (*error*) 到达时由 DrarazoPdfToCad.lsp 调用。
        /// Esc 中止 DRARAZO_LOAD_BATCH 时不会触发 Document.LispCancelled，由此处收尾。
        /// </summary>
        [LispFunction("DRARAZO_PDF_IMPORT_ABORTED")]
        public static ResultBuffer PdfImportAborted(ResultBuffer args)
        {
            // The trimmed reason is compared exactly with the three user-cancel messages; any
            // other reason is reported as ERROR.
            string raw = args != null && args.AsArray().Length > 0
                ? Convert.ToString(args.AsArray()[0].Value, CultureInfo.InvariantCulture)
                : "";
            string reason = (raw ?? "").Trim();
            bool userCancel =
                string.Equals(reason, "Function cancelled", StringComparison.OrdinalIgnoreCase)
                || string.Equals(reason, "quit / exit abort", StringComparison.OrdinalIgnoreCase)
                || string.Equals(reason, "函数已取消", StringComparison.Ordinal);
            if (userCancel) Interlocked.Exchange(ref _cancelRequested, 1);
            if (_plannedPages > 0) QueueSummary(userCancel ? "CANCEL" : "ERROR");
            else ReleaseImportGate();
            return null;
        }

        /// <summary>
        /// For OK with jobs it returns spacing, scale, the bottom-align flag, a layer value of 0
        /// when PreserveLayers is set and 2 otherwise, the SHX flag, then a list of (path start
        /// end) lists. Cancel returns "CANCEL"; anything else, including an exception, returns nil.
        /// </summary>
        [LispFunction("SS_SHOW_PDF_DIALOG")]
        public static ResultBuffer ShowPdfDialog(ResultBuffer args)
        {
            try
            {
                using (PdfToCadDialog dlg = new PdfToCadDialog())
                {
                    System.Windows.Forms.DialogResult result = dlg.ShowDialog();
                    if (result == System.Windows.Forms.DialogResult.OK && dlg.JobItems.Count > 0)
                    {
                        ResultBuffer rb = new ResultBuffer();
                        rb.Add(new TypedValue((int)LispDataType.Real, dlg.Spacing));
                        rb.Add(new TypedValue((int)LispDataType.Real, dlg.ScaleFactor));
                        rb.Add(new TypedValue((int)LispDataType.Int16, dlg.AlignBottom ? 1 : 0));
                        rb.Add(new TypedValue((int)LispDataType.Int16, dlg.PreserveLayers ? 0 : 2));
                        rb.Add(new TypedValue((int)LispDataType.Int16, dlg.ConvertShx ? 1 : 0));
                        rb.Add(new TypedValue((int)LispDataType.ListBegin));
                        foreach (PdfJobItem job in dlg.JobItems)
                        {
                            rb.Add(new TypedValue((int)LispDataType.ListBegin));
                            // Paths use forward slashes for LISP; page numbers are passed as
                            // 16-bit integers.
                            rb.Add(new TypedValue((int)LispDataType.Text, job.FilePath.Replace("\\", "/")));
                            rb.Add(new TypedValue((int)LispDataType.Int16, job.StartPage));
                            rb.Add(new TypedValue((int)LispDataType.Int16, job.EndPage));
                            rb.Add(new TypedValue((int)LispDataType.ListEnd));
                        }
                        rb.Add(new TypedValue((int)LispDataType.ListEnd));
                        return rb;
                    }
                    else if (result == System.Windows.Forms.DialogResult.Cancel)
                    {
                        return new ResultBuffer(new TypedValue((int)LispDataType.Text, "CANCEL"));
                    }
                }
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Arguments are the last handle as hex text, target min X, the align flag, the base bottom
        /// Y and an optional first-page flag. It gathers entities in the current space with larger
        /// handles, unions their extents, and, unless this is the first page, moves them. It
        /// returns the final extents and the entity count.
        /// </summary>
        [LispFunction("DRARAZO_LAYOUT_PAGE")]
        public static ResultBuffer LayoutPage(ResultBuffer args)
        {
            if (args == null) return null;
            TypedValue[] tvs = args.AsArray();
            if (tvs.Length < 4) return null;

            string lastHandleHex = tvs[0].Value.ToString();
            double targetMinX = Convert.ToDouble(tvs[1].Value, CultureInfo.InvariantCulture);
            bool alignBottom = Convert.ToInt32(tvs[2].Value) == 1;
            double baseBottomY = Convert.ToDouble(tvs[3].Value, CultureInfo.InvariantCulture);
            bool firstPage = tvs.Length > 4 && Convert.ToInt32(tvs[4].Value) == 1;

            Database db = HostApplicationServices.WorkingDatabase;
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                BlockTableRecord btr = (BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForWrite);

                long lastHandle = 0;
                // Empty text or "0" leaves lastHandle at 0, so every entity in the space counts as
                // new; text that isn't valid hex also leaves 0.
                if (!string.IsNullOrEmpty(lastHandleHex) && lastHandleHex != "0")
                {
                    try { lastHandle = Convert.ToInt64(lastHandleHex, 16); } catch { }
                }

                List<Entity> newEntities = new List<Entity>();
                double currentMinX = double.MaxValue;
                double currentMinY = double.MaxValue;
                double currentMaxX = double.MinValue;
                double currentMaxY = double.MinValue;
                bool hasBounds = false;

                // Entities whose GeometricExtents throws are left out of both the bounds and the
                // move.
                foreach (ObjectId id in btr)
                {
                    Handle h = id.Handle;
                    if (h.Value > lastHandle)
                    {
                        Entity ent = tr.GetObject(id, OpenMode.ForRead) as Entity;
                        if (ent != null)
                        {
                            try
                            {
                                Extents3d ext = ent.GeometricExtents;
                                if (ext.MinPoint.X < currentMinX) currentMinX = ext.MinPoint.X;
                                if (ext.MinPoint.Y < currentMinY) currentMinY = ext.MinPoint.Y;
                                if (ext.MaxPoint.X > currentMaxX) currentMaxX = ext.MaxPoint.X;
                                if (ext.MaxPoint.Y > currentMaxY) currentMaxY = ext.MaxPoint.Y;
                                hasBounds = true;
                                newEntities.Add(ent);
                            }
                            catch { }
                        }
                    }
                }

                // With no measurable new entities it returns nil, which LayoutGstarCurrentPage
                // treats as a failure.
                if (!hasBounds || newEntities.Count == 0)
                {
                    tr.Commit();
                    return null;
                }

                // The first page stays where it was imported; its extents become the reference for
                // later pages.
                if (!firstPage)
                {
                    // Example: the page spans min X 12 and min Y -5, the target X is 250 and the
                    // base bottom is 0, so with bottom alignment dx is 238 and dy is 5.
                    double dx = targetMinX - currentMinX;
                    double dy = alignBottom ? (baseBottomY - currentMinY) : 0;

                    // The tolerance skips the rewrite when the page is already in place.
                    if (Math.Abs(dx) > 1e-8 || Math.Abs(dy) > 1e-8)
                    {
                        Matrix3d matrix = Matrix3d.Displacement(new Vector3d(dx, dy, 0));
                        // The extents are recomputed from the moved entities rather than offset,
                        // so the returned right edge reflects the actual geometry.
                        currentMinX = double.MaxValue;
                        currentMinY = double.MaxValue;
                        currentMaxX = double.MinValue;
                        currentMaxY = double.MinValue;
                        foreach (Entity ent in newEntities)
                        {
                            ent.UpgradeOpen();
                            ent.TransformBy(matrix);
                            try
                            {
                                Extents3d ext = ent.GeometricExtents;
                                if (ext.MinPoint.X < currentMinX) currentMinX = ext.MinPoint.X;
                                if (ext.MinPoint.Y < currentMinY) currentMinY = ext.MinPoint.Y;
                                if (ext.MaxPoint.X > currentMaxX) currentMaxX = ext.MaxPoint.X;
                                if (ext.MaxPoint.Y > currentMaxY) currentMaxY = ext.MaxPoint.Y;
                            }
                            catch { }
                        }
                    }
                }

                tr.Commit();
                // Progress is recorded only for the pending run's database: the page's entities
                // become committed, tracked leftovers are cleared, and both counters advance.
                if (Volatile.Read(ref _importPending) != 0 && _pendingDocument != null && IsPendingDatabase(db))
                {
                    foreach (Entity importedEntity in newEntities)
                    {
                        ObjectId importedId = importedEntity.ObjectId;
                        if (!importedId.IsNull) _committedEntityIds.Add(importedId);
                    }
                    _unfinishedPageIds.Clear();
                    Interlocked.Increment(ref _importedPages);
                    Interlocked.Add(ref _importedEntities, newEntities.Count);
                }
                // Returns min X, min Y, max X and max Y as reals, plus the entity count as a
                // 16-bit integer.
                return new ResultBuffer(
                    new TypedValue((int)LispDataType.Real, currentMinX),
                    new TypedValue((int)LispDataType.Real, currentMinY),
                    new TypedValue((int)LispDataType.Real, currentMaxX),
                    new TypedValue((int)LispDataType.Real, currentMaxY),
                    new TypedValue((int)LispDataType.Int16, newEntities.Count));
            }
        }

        /// <summary>
        /// Delegates to PdfPageInfo.GetPageCount and returns the count as a 16-bit integer; nil
        /// when no argument is given.
        /// </summary>
        [LispFunction("DRARAZO_GET_PAGE_COUNT")]
        public static ResultBuffer GetPageCountLisp(ResultBuffer args)
        {
            if (args == null) return null;
            TypedValue[] tvs = args.AsArray();
            if (tvs.Length < 1) return null;

            string path = tvs[0].Value.ToString();
            int count = PdfPageInfo.GetPageCount(path);
            return new ResultBuffer(new TypedValue((int)LispDataType.Int16, count));
        }

        //  浩辰 PDF 导入：Timer Tick 分阶段状态机（不用 Idle / DoEvents / 死等）
        private static List<PdfJobItem> _gstarJobs = null;
        /// <summary>
        /// Layout settings copied from the dialog at launch.
        /// </summary>
        private static double _gstarSpacing = 0;
        private static double _gstarScale = 0;
        private static bool _gstarAlignBottom = false;

        private static System.Windows.Forms.Timer _gstarIdleTimer = null; // WinForms Timer：STA 消息循环，不重入 LISP
        /// <summary>
        /// Re-entrancy guard, so a tick that arrives while an earlier one is still running returns
        /// at once.
        /// </summary>
        private static int _gstarPumpRunning = 0;
        private static int _gstarPhase = 0; // 0 起下一页 1 等 assist+实体 2 已结束
        /// <summary>
        /// Position in the job list and the page currently being imported; page 0 means the job's
        /// start page hasn't been applied yet.
        /// </summary>
        private static int _gstarJobIndex = 0;
        private static int _gstarPage = 0;
        /// <summary>
        /// Entity count and maximum handle of the current space taken just before PDFIMPORT is
        /// queued.
        /// </summary>
        private static int _gstarBeforeCount = 0;
        private static long _gstarLastHandle = 0;
        /// <summary>
        /// Right edge of the last laid-out page; the next page starts at this value plus the
        /// spacing.
        /// </summary>
        private static double _gstarCurrentMaxX = 0;
        /// <summary>
        /// Bottom Y of the first page, used for bottom alignment of the later pages.
        /// </summary>
        private static double _gstarBaseBottomY = 0;
        private static bool _gstarFirstPage = true;
        private static System.Diagnostics.Process _gstarAssistProc = null;
        /// <summary>
        /// Time after which polling stops waiting for the current page.
        /// </summary>
        private static DateTime _gstarDeadlineUtc = DateTime.MinValue;

        /// <summary>
        /// Appends a timestamped line to a log file in the temp folder; any failure is ignored.
        /// </summary>
        private static void GstarDebugLog(string message)
        {
            try
            {
                string p = Path.Combine(Path.GetTempPath(), "DrarazoGstarIdleImport.log");
                File.AppendAllText(p,
                    DateTime.Now.ToString("HH:mm:ss.fff", System.Globalization.CultureInfo.InvariantCulture) + " " + message + Environment.NewLine,
                    System.Text.Encoding.UTF8);
            }
            catch { }
        }

        /// <summary>
        /// Resets the pump state and replaces any existing timer with a new one ticking every 250
        /// ms. A failure to create the timer is only logged.
        /// </summary>
        private static void ArmGstarPdfImportPump(Editor ed)
        {
            GstarDebugLog("arm pump jobs=" + (_gstarJobs == null ? 0 : _gstarJobs.Count));
            _gstarPhase = 0;
            _gstarJobIndex = 0;
            _gstarPage = 0;
            _gstarCurrentMaxX = 0;
            _gstarBaseBottomY = 0;
            _gstarFirstPage = true;
            _gstarAssistProc = null;
            Interlocked.Exchange(ref _gstarPumpRunning, 0);
            try
            {
                if (_gstarIdleTimer != null)
                {
                    _gstarIdleTimer.Stop();
                    _gstarIdleTimer.Dispose();
                    _gstarIdleTimer = null;
                }
                _gstarIdleTimer = new System.Windows.Forms.Timer();
                _gstarIdleTimer.Interval = 250;
                _gstarIdleTimer.Tick += OnGstarPdfImportTimerTick;
                _gstarIdleTimer.Start();
            }
            catch (System.Exception exArm)
            {
                GstarDebugLog("timer arm fail: " + exArm.Message);
            }
            if (ed != null)
                ed.WriteMessage("\n[PDF转CAD] 浩辰：已排队 Timer 导入（assist --trigger，无 DoEvents）。\n");
        }

        /// <summary>
        /// The Tick handler is removed before disposal, so a stopped timer cannot call back.
        /// </summary>
        private static void DisarmGstarPdfImportPump()
        {
            try
            {
                if (_gstarIdleTimer != null)
                {
                    _gstarIdleTimer.Stop();
                    _gstarIdleTimer.Tick -= OnGstarPdfImportTimerTick;
                    _gstarIdleTimer.Dispose();
                    _gstarIdleTimer = null;
                }
            }
            catch { }
        }

        /// <summary>
        /// The exchange takes ownership of the process reference; the process is killed only if it
        /// is still running, and errors are ignored.
        /// </summary>
        private static void KillGstarAssist()
        {
            try
            {
                Process p = Interlocked.Exchange(ref _gstarAssistProc, null);
                if (p != null && !p.HasExited) p.Kill();
            }
            catch { }
        }

        /// <summary>
        /// Kills the helper, stops the timer, clears the jobs and sets phase 2 before reporting.
        /// Phase 2 keeps later ticks with no pending document from finishing a second time.
        /// </summary>
        private static void FinishGstarPump(string outcome)
        {
            GstarDebugLog("finish outcome=" + outcome + " pages=" + _importedPages + " ents=" + _importedEntities);
            KillGstarAssist();
            DisarmGstarPdfImportPump();
            _gstarJobs = null;
            _gstarPhase = 2;
            Interlocked.Exchange(ref _gstarPumpRunning, 0);
            if (_plannedPages > 0) QueueSummary(outcome);
            else ReleaseImportGate();
        }

        private static void OnGstarPdfImportTimerTick(object sender, EventArgs e)
        {
            if (Interlocked.CompareExchange(ref _gstarPumpRunning, 1, 0) != 0) return;
            try
            {
                // A null document means the gate was released elsewhere; the pump is finished
                // unless it has already finished.
                Document doc = _pendingDocument;
                if (doc == null)
                {
                    GstarDebugLog("pending null phase=" + _gstarPhase);
                    if (_gstarPhase != 2) FinishGstarPump("ERROR");
                    return;
                }
                // Cancel is checked before the phase dispatch, so it takes effect on the next tick
                // even in the middle of polling.
                if (Volatile.Read(ref _cancelRequested) != 0)
                {
                    FinishGstarPump("CANCEL");
                    return;
                }
                // Phase 0 starts a page, phase 1 polls it, and phase 2 ticks do nothing.
                if (_gstarPhase == 0)
                {
                    if (!StartGstarCurrentPage()) FinishGstarPump("ERROR");
                    return;
                }
                if (_gstarPhase == 1)
                {
                    PollGstarImport();
                    return;
                }
            }
            catch (System.Exception ex)
            {
                GstarDebugLog("tick exception: " + ex.Message);
                FinishGstarPump("ERROR");
            }
            finally
            {
                // The guard is cleared even after the pump has finished or thrown.
                Interlocked.Exchange(ref _gstarPumpRunning, 0);
            }
        }

        /// <summary>
        /// Walks the jobs, skipping entries with no path and ranges already finished. The start and
        /// end are forced to at least 1, and the last page to at least the start. Example: Start 0
        /// and End 3 import pages 1 to 3, while Start 5 and End 2 import only page 5.
        /// </summary>
        private static bool StartGstarCurrentPage()
        {
            List<PdfJobItem> jobs = _gstarJobs ?? new List<PdfJobItem>();
            while (_gstarJobIndex < jobs.Count)
            {
                PdfJobItem job = jobs[_gstarJobIndex];
                if (job == null || string.IsNullOrWhiteSpace(job.FilePath))
                {
                    _gstarJobIndex++;
                    _gstarPage = 0;
                    continue;
                }
                int endP = Math.Max(1, job.EndPage);
                int startP = Math.Max(1, job.StartPage);
                int total = Math.Max(startP, endP);
                // After a job switch _gstarPage is 0, so it jumps to that job's start page.
                if (_gstarPage < startP) _gstarPage = startP;
                if (_gstarPage > total)
                {
                    _gstarJobIndex++;
                    _gstarPage = 0;
                    continue;
                }

                // 临时打开 FILEDIA，交给原生对话框接管。
                try { Application.SetSystemVariable("FILEDIA", 1); } catch { }

                // The snapshot is taken before PDFIMPORT is queued, so polling can detect growth
                // and LayoutPage picks only the newer handles.
                Document activeDoc = _pendingDocument;
                _gstarLastHandle = GetGstarSpaceMaxHandle(activeDoc);
                _gstarBeforeCount = CountGstarSpaceEntities(activeDoc);
                GstarDebugLog("start page file=" + (job.FileName ?? job.FilePath) + " p=" + _gstarPage
                    + " before=" + _gstarBeforeCount + " handle=" + _gstarLastHandle);

                // The helper starts before the command, with a 90-second timeout argument and
                // without the trigger switch; if it fails to start, the run ends as ERROR.
                if (!StartGstarAssistProcess(job.FilePath, _gstarPage, _gstarScale, 90, false))
                {
                    GstarDebugLog("assist start failed");
                    return false;
                }
                try
                {
                    // The command is only queued and runs after this tick returns; the trailing
                    // space acts as Enter. The arguments turn off activation, wrap-up of an
                    // inactive document and echo.
                    activeDoc.SendStringToExecute("PDFIMPORT ", true, false, false);
                    GstarDebugLog("PDFIMPORT queued");
                }
                catch (System.Exception exCmd)
                {
                    GstarDebugLog("PDFIMPORT queue fail: " + exCmd.Message);
                    // The helper is killed when queueing fails, so no orphan process keeps
                    // running.
                    KillGstarAssist();
                    return false;
                }
                // The page gets 95 seconds, and polling slows to once a second.
                _gstarDeadlineUtc = DateTime.UtcNow.AddSeconds(95);
                _gstarPhase = 1;
                try
                {
                    if (_gstarIdleTimer != null)
                        _gstarIdleTimer.Interval = 1000; // 轮询阶段降低频率
                }
                catch { }
                return true;
            }
            // Once the jobs are exhausted the run finishes as OK; returning true keeps the tick
            // from also finishing as ERROR.
            FinishGstarPump("OK");
            return true;
        }

        /// <summary>
        /// Waits until the helper has exited or the deadline has passed, then compares entity
        /// counts. Growth leads to layout and the next page; no growth past the deadline ends the
        /// run. A helper that exits early with nothing new means waiting continues until the
        /// deadline.
        /// </summary>
        private static void PollGstarImport()
        {
            Document doc = _pendingDocument;
            if (doc == null)
            {
                FinishGstarPump("ERROR");
                return;
            }

            bool assistGone = false;
            try
            {
                Process p = _gstarAssistProc;
                assistGone = (p == null) || p.HasExited;
            }
            catch { assistGone = true; }

            bool deadline = DateTime.UtcNow > _gstarDeadlineUtc;
            if (!assistGone && !deadline) return;

            // Growth is measured as the total id count in the current space against the count
            // taken before the page.
            int after = CountGstarSpaceEntities(doc);
            if (after > _gstarBeforeCount)
            {
                GstarDebugLog("ents grew " + _gstarBeforeCount + "->" + after + " assistGone=" + assistGone);
                KillGstarAssist();
                if (!LayoutGstarCurrentPage(doc))
                {
                    FinishGstarPump("ERROR");
                    return;
                }
                _gstarPage++;
                _gstarPhase = 0;
                try
                {
                    // The next page starts at the faster 250 ms interval.
                    if (_gstarIdleTimer != null) _gstarIdleTimer.Interval = 250;
                }
                catch { }
                return;
            }

            if (DateTime.UtcNow > _gstarDeadlineUtc)
            {
                GstarDebugLog("page timeout ents=" + after + " assistGone=" + assistGone);
                KillGstarAssist();
                // On timeout the outcome is CANCEL if a cancel was flagged, otherwise ERROR.
                FinishGstarPump(Volatile.Read(ref _cancelRequested) != 0 ? "CANCEL" : "ERROR");
                return;
            }
            // Reached on every poll until entities appear or the deadline passes.
            GstarDebugLog("assist exited with no ents yet count=" + after);
        }

        /// <summary>
        /// The handle snapshot is written as hex because LayoutPage parses hex text; for example
        /// 0x3A7 becomes "3A7" and parses back to 935.
        /// </summary>
        private static bool LayoutGstarCurrentPage(Document doc)
        {
            try
            {
                string lastHandleHex = _gstarLastHandle.ToString("X", CultureInfo.InvariantCulture);
                // The first page isn't moved, so its target 0 has no effect. For later pages the
                // target is the previous right edge plus the spacing, so max X 420 with spacing 50
                // gives 470.
                double targetMinX = _gstarFirstPage ? 0 : (_gstarCurrentMaxX + _gstarSpacing);

                ResultBuffer rbResult;
                // The timer tick runs outside any command, so the document is locked for the write.
                using (doc.LockDocument())
                rbResult = LayoutPage(new ResultBuffer(
                    new TypedValue((int)LispDataType.Text, lastHandleHex),
                    new TypedValue((int)LispDataType.Real, targetMinX),
                    new TypedValue((int)LispDataType.Int16, _gstarAlignBottom ? 1 : 0),
                    new TypedValue((int)LispDataType.Real, _gstarBaseBottomY),
                    new TypedValue((int)LispDataType.Int16, _gstarFirstPage ? 1 : 0)));

                // A nil result, meaning no measurable new entities, fails the page and the run
                // ends as ERROR.
                if (rbResult == null)
                {
                    GstarDebugLog("LayoutPage failed");
                    return false;
                }

                TypedValue[] rArr = rbResult.AsArray();
                // The result is [minX, minY, maxX, maxY, count]; the first page's min Y becomes
                // the base bottom for aligning later pages.
                if (rArr != null && rArr.Length >= 4)
                {
                    double minY = Convert.ToDouble(rArr[1].Value, CultureInfo.InvariantCulture);
                    double maxX = Convert.ToDouble(rArr[2].Value, CultureInfo.InvariantCulture);
                    if (_gstarFirstPage) _gstarBaseBottomY = minY;
                    _gstarCurrentMaxX = maxX;
                    _gstarFirstPage = false;
                }
                GstarDebugLog("LayoutPage ok importedPages=" + _importedPages);
                return true;
            }
            catch (System.Exception exLay)
            {
                GstarDebugLog("LayoutPage exception: " + exLay.Message);
                return false;
            }
        }

        /// <summary>
        /// Resolves the helper, kills any previous instance and starts a hidden process in the
        /// helper's folder. Example arguments: --pdf "a.pdf" --page 2 --scale 1 --timeout 90, with
        /// --trigger appended only when trigger is true.
        /// </summary>
        private static bool StartGstarAssistProcess(string pdfPath, int page, double scale, int timeoutSec, bool trigger)
        {
            string exe = ResolveGstarAssistPath();
            GstarDebugLog("assist exe=" + (exe ?? "(null)"));
            if (string.IsNullOrEmpty(exe) || !File.Exists(exe)) return false;

            KillGstarAssist();
            string args = string.Format(CultureInfo.InvariantCulture,
                trigger
                    ? "--pdf \"{0}\" --page {1} --scale {2} --timeout {3} --trigger"
                    : "--pdf \"{0}\" --page {1} --scale {2} --timeout {3}",
                pdfPath, page, scale, timeoutSec);

            try
            {
                ProcessStartInfo psi = new ProcessStartInfo
                {
                    FileName = exe,
                    Arguments = args,
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    WorkingDirectory = Path.GetDirectoryName(exe) ?? Environment.CurrentDirectory
                };
                Process p = Process.Start(psi);
                if (p == null) return false;
                _gstarAssistProc = p;
                GstarDebugLog("assist started pid=" + p.Id + " args=" + args);
                return true;
            }
            catch (System.Exception exStart)
            {
                GstarDebugLog("assist start exception: " + exStart.Message);
                return false;
            }
        }

        /// <summary>
        /// A DRARAZO_GSTAR_ASSIST environment variable overrides the search and is returned without
        /// an existence check; the caller checks File.Exists. Otherwise the assembly folder and the
        /// application base folder are tried, each followed by its parent.
        /// </summary>
        private static string ResolveGstarAssistPath()
        {
            List<string> dirs = new List<string>();
            try
            {
                string asmPath = System.Reflection.Assembly.GetExecutingAssembly().Location;
                if (!string.IsNullOrEmpty(asmPath)) dirs.Add(Path.GetDirectoryName(asmPath));
            }
            catch { }
            try { dirs.Add(AppDomain.CurrentDomain.BaseDirectory); } catch { }
            try
            {
                string env = Environment.GetEnvironmentVariable("DRARAZO_GSTAR_ASSIST");
                if (!string.IsNullOrEmpty(env)) return env;
            }
            catch { }

            foreach (string raw in dirs)
            {
                if (string.IsNullOrEmpty(raw)) continue;
                string exe = Path.Combine(raw, "DrarazoGstarPdfAssist.exe");
                if (File.Exists(exe)) return exe;
                // 同时查找上一级目录
                string parent = Path.GetDirectoryName(raw);
                if (!string.IsNullOrEmpty(parent))
                {
                    exe = Path.Combine(parent, "DrarazoGstarPdfAssist.exe");
                    if (File.Exists(exe)) return exe;
                }
            }
            return null;
        }
        /// <summary>
        /// Counts every id in the current space. An exception returns the count reached so far,
        /// which is 0 if the transaction couldn't open.
        /// </summary>
        private static int CountGstarSpaceEntities(Document doc)
        {
            int c = 0;
            try
            {
                using (Transaction tr = doc.Database.TransactionManager.StartTransaction())
                {
                    BlockTableRecord bt = (BlockTableRecord)tr.GetObject(doc.Database.CurrentSpaceId, OpenMode.ForRead);
                    foreach (ObjectId id in bt) c++;
                    tr.Commit();
                }
            }
            catch { }
            return c;
        }

        /// <summary>
        /// Returns the largest handle value in the current space, or 0 on failure; LayoutPage then
        /// treats every entity in the space as new.
        /// </summary>
        private static long GetGstarSpaceMaxHandle(Document doc)
        {
            long max = 0;
            try
            {
                using (Transaction tr = doc.Database.TransactionManager.StartTransaction())
                {
                    BlockTableRecord bt = (BlockTableRecord)tr.GetObject(doc.Database.CurrentSpaceId, OpenMode.ForRead);
                    foreach (ObjectId id in bt)
                    {
                        long v = id.Handle.Value;
                        if (v > max) max = v;
                    }
                    tr.Commit();
                }
            }
            catch { }
            return max;
        }
    }
}
