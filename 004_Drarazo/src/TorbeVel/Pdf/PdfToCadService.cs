/*
 * Runs a batch PDF import: it collects jobs from a dialog, builds a LISP expression that loads a
 * layout script and calls its batch routine, and sends that expression to the active document.
 * Static fields hold the state of the one import allowed at a time. That state covers a gate flag,
 * the pending document, the ids present at launch, the ids appended while a native PDFIMPORT runs,
 * and the ids of pages already laid out. Document and database event handlers track each page's
 * new objects, and the LISP callbacks report finished pages and the final outcome. When the batch
 * ends, an Idle handler waits until no command is active, erases any unfinished page's leftovers
 * on cancel or error, recounts the new entities, releases the gate and shows a summary box.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using System.Globalization;
using System.Windows.Forms;
using ZwSoft.ZwCAD.ApplicationServices;
using ZwSoft.ZwCAD.DatabaseServices;
using ZwSoft.ZwCAD.EditorInput;
using ZwSoft.ZwCAD.Geometry;
using ZwSoft.ZwCAD.Runtime;
using Drarazo.ZWCAD.Legacy;
using System.Threading;
using Application = ZwSoft.ZwCAD.ApplicationServices.Core.Application;

namespace TorbeVel.Pdf
{
    /// <summary>
    /// All state is static, so the LispFunction callbacks and event handlers see the same single
    /// import that the instance command started.
    /// </summary>
    public class PdfToCadService
    {
        /// <summary>
        /// Gate flag: 0 or 1. LaunchPdfToCad sets it with CompareExchange and only
        /// ReleaseImportGate clears it; while it is 1, a new launch is refused.
        /// </summary>
        private static int _importPending;
        /// <summary>
        /// Document whose events are hooked. ReleaseImportGate swaps it to null so that its events
        /// are unhooked once.
        /// </summary>
        private static Document _pendingDocument;
        /// <summary>
        /// Launches before this time are ignored. It is set 3 seconds ahead when the summary is
        /// queued, and again after the summary box closes.
        /// </summary>
        private static DateTime _reopenAllowedAtUtc = DateTime.MinValue;
        private static DateTime _importStartedAtUtc = DateTime.MinValue;
        /// <summary>
        /// Sum of the inclusive page ranges of all jobs, so pages 2 to 5 add 4. When it is zero,
        /// the callbacks release the gate without a summary.
        /// </summary>
        private static int _plannedPages;
        private static int _fileCount;
        private static int _importedPages;
        private static int _importedEntities;
        private static string _summaryMessage;
        /// <summary>
        /// Set to 1 by a cancelled PDFIMPORT, by a LISP cancel, or by a cancel reason passed to
        /// DRARAZO_PDF_IMPORT_ABORTED; it forces the summary outcome to CANCEL.
        /// </summary>
        private static int _cancelRequested;
        private static object _savedFiledia;
        private static object _savedCmdecho;
        private static bool _sysvarsSaved;
        /// <summary>
        /// Makes QueueSummary act only once per import; it is reset to 0 at launch.
        /// </summary>
        private static int _summaryQueued;
        private static string _summaryOutcome;
        private static Document _summaryDocument;
        /// <summary>
        /// Space that was current at launch; cleanup and entity counting consider only entities
        /// owned by it.
        /// </summary>
        private static ObjectId _importSpaceId = ObjectId.Null;
        /// <summary>
        /// Largest handle value in the import space at launch; an entity with a larger handle is
        /// treated as created during this import.
        /// </summary>
        private static long _startHandle;
        /// <summary>
        /// Ids in the import space at launch; no cleanup path erases them.
        /// </summary>
        private static readonly HashSet<ObjectId> _existingEntityIds = new HashSet<ObjectId>();
        /// <summary>
        /// Ids appended while a native PDF command runs, since the last page that LayoutPage
        /// committed; they form the page that cleanup discards.
        /// </summary>
        private static readonly HashSet<ObjectId> _unfinishedPageIds = new HashSet<ObjectId>();
        /// <summary>
        /// Ids of entities that LayoutPage laid out while the import was pending; cleanup skips
        /// them.
        /// </summary>
        private static readonly HashSet<ObjectId> _committedEntityIds = new HashSet<ObjectId>();
        /// <summary>
        /// Set to 1 from PDFIMPORT's CommandWillStart until its CommandEnded or CommandCancelled;
        /// OnPdfObjectAppended records ids only while it is 1.
        /// </summary>
        private static int _nativePdfActive;
        /// <summary>
        /// Becomes false when cleaning a previous page fails; cleanup then scans the space by
        /// handle instead of trusting the tracked set.
        /// </summary>
        private static bool _pageTrackingReliable;
        /// <summary>
        /// Status line appended to the summary message; the cleanup code writes it.
        /// </summary>
        private static string _cleanupNote;

        /// <summary>
        /// Matches by BlockTableId rather than by object reference; any exception, such as touching
        /// a closed document, counts as not pending.
        /// </summary>
        private static bool IsPendingDatabase(Database database)
        {
            try
            {
                return database != null && _pendingDocument != null &&
                    database.BlockTableId == _pendingDocument.Database.BlockTableId;
            }
            catch { return false; }
        }

        private static bool IsPendingDocument(Document document)
        {
            return document != null && IsPendingDatabase(document.Database);
        }

        /// <summary>
        /// Accepts the prefixed forms such as _PDFIMPORT, .PDFIMPORT and -PDFIMPORT, in any letter
        /// case.
        /// </summary>
        private static bool IsNativePdfCommand(string name)
        {
            string normalized = (name ?? string.Empty).TrimStart('_', '.', '-');
            return string.Equals(normalized, "PDFIMPORT", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Hooked to CommandWillStart. Starts in other documents are ignored, and so are commands
        /// other than UNDO and PDFIMPORT.
        /// </summary>
        private static void OnPdfCommandStarting(object sender, CommandEventArgs args)
        {
            if (!IsPendingDocument(sender as Document)) return;
            // An UNDO between pages, while leftovers are tracked, erases them before UNDO runs and
            // does not arm tracking; a failure is only noted.
            if (string.Equals((args.GlobalCommandName ?? string.Empty).TrimStart('_', '.', '-'),
                "UNDO", StringComparison.OrdinalIgnoreCase) && Thread.VolatileRead(ref _nativePdfActive) == 0 &&
                _unfinishedPageIds.Count != 0)
            {
                try { CleanUnfinishedPage(_pendingDocument); }
                catch (System.Exception ex) { _cleanupNote = "未完成页清理未能加入导入撤销组：" + ex.Message; }
                return;
            }
            // A PDFIMPORT start first discards the leftovers of the previous unfinished page and
            // then arms tracking for the new page.
            if (!IsNativePdfCommand(args.GlobalCommandName)) return;
            if (_unfinishedPageIds.Count != 0)
            {
                // A bounded failing page is discarded before the next page begins, without
                // touching any successfully imported earlier page.
                try { CleanUnfinishedPage(_pendingDocument); }
                catch (System.Exception ex)
                {
                    // After a failed cleanup the tracked set cannot be trusted, so a later cleanup
                    // uses the handle-range scan.
                    _pageTrackingReliable = false;
                    _cleanupNote = "上一未完成页清理失败，取消清理将改用保守范围：" + ex.Message;
                }
            }
            // Armed last, so objects appended from here on belong to the page that is starting.
            Interlocked.Exchange(ref _nativePdfActive, 1);
        }

        private static void OnPdfCommandEnded(object sender, CommandEventArgs args)
        {
            // Only the end of PDFIMPORT in the pending document disarms tracking; the tracked ids
            // stay until LayoutPage commits the page or a cleanup runs.
            if (IsPendingDocument(sender as Document) && IsNativePdfCommand(args.GlobalCommandName))
                Interlocked.Exchange(ref _nativePdfActive, 0);
        }

        /// <summary>
        /// Records every object appended to the pending database while PDFIMPORT runs, including
        /// non-entities, and skips ids present at launch. TryEraseImportEntity later ignores
        /// non-entities and objects outside the import space.
        /// </summary>
        private static void OnPdfObjectAppended(object sender, ObjectEventArgs args)
        {
            if (Thread.VolatileRead(ref _nativePdfActive) == 0 || _pendingDocument == null ||
                !IsPendingDatabase(sender as Database) || args.DBObject == null) return;
            ObjectId id = args.DBObject.ObjectId;
            if (!id.IsNull && !_existingEntityIds.Contains(id)) _unfinishedPageIds.Add(id);
        }

        /// <summary>
        /// Both branches require the document's database to match the pending document's, so a
        /// document that is not pending is never cleaned.
        /// </summary>
        private static bool CanCleanAgainstDocument(Document doc)
        {
            if (doc == null) return false;
            if (IsPendingDocument(doc)) return true;
            return _summaryDocument != null && IsPendingDatabase(doc.Database);
        }

        /// <summary>
        /// Erases what is left of a page that did not reach LayoutPage and records the result in
        /// _cleanupNote.
        /// </summary>
        private static void CleanUnfinishedPage(Document doc)
        {
            // When the document cannot be confirmed, nothing is erased; a warning note is set only
            // if there was something to clean or tracking had failed.
            if (!CanCleanAgainstDocument(doc) || _importSpaceId.IsNull)
            {
                if (_unfinishedPageIds.Count != 0 || !_pageTrackingReliable)
                    _cleanupNote = "未完成页范围无法安全确认，未删除任何实体，请检查图纸。";
                return;
            }
            // With reliable tracking and nothing tracked, only a zero-count note is written, and
            // an earlier note is kept.
            if (_pageTrackingReliable && _unfinishedPageIds.Count == 0)
            {
                if (string.IsNullOrEmpty(_cleanupNote))
                    _cleanupNote = "未完成页残余实体已清理：0 个。已完成页面和原有图形保留。";
                return;
            }
            int removed = 0;
            using (doc.LockDocument())
            using (Transaction tr = doc.Database.TransactionManager.StartTransaction())
            {
                // The reliable path erases only tracked ids; TryEraseImportEntity filters out
                // anything pre-existing or committed.
                if (_pageTrackingReliable)
                {
                    foreach (ObjectId id in _unfinishedPageIds)
                        if (TryEraseImportEntity(tr, id)) removed++;
                }
                else
                {
                    // LISP seems to have aborted outside any page boundary. This fallback is
                    // intentionally limited to objects with handles allocated during this import.
                    BlockTableRecord space = (BlockTableRecord)tr.GetObject(_importSpaceId, OpenMode.ForRead);
                    // Fallback scan: a non-erased entity in the import space is erased when its
                    // handle exceeds _startHandle and it is neither pre-existing nor committed.
                    // With _startHandle 500, handle 501 goes and handle 500 stays.
                    foreach (ObjectId id in space)
                    {
                        if (id.IsNull || id.IsErased ||
                            _existingEntityIds.Contains(id) || _committedEntityIds.Contains(id)) continue;
                        if (id.Handle.Value <= _startHandle) continue;
                        if (TryEraseImportEntity(tr, id)) removed++;
                    }
                }
                // All erasures share one transaction; the tracked set is cleared only after the
                // commit, so an exception leaves it for the caller to handle.
                tr.Commit();
            }
            _unfinishedPageIds.Clear();
            _cleanupNote = "未完成页残余实体已清理：" + removed.ToString(CultureInfo.InvariantCulture) +
                " 个。已完成页面和原有图形保留。";
        }

        /// <summary>
        /// Returns true only when it erased the object. It rechecks every guard that the caller may
        /// have skipped, then requires an Entity owned by the import space and reopens it for
        /// write.
        /// </summary>
        private static bool TryEraseImportEntity(Transaction tr, ObjectId id)
        {
            if (id.IsNull || !id.IsValid || id.IsErased ||
                _existingEntityIds.Contains(id) || _committedEntityIds.Contains(id) ||
                id.Handle.Value <= _startHandle) return false;
            Entity entity = tr.GetObject(id, OpenMode.ForRead, false) as Entity;
            if (entity == null || entity.OwnerId != _importSpaceId) return false;
            entity.UpgradeOpen();
            entity.Erase();
            return true;
        }

        /// <summary>
        /// The first caller wins through Exchange; a later FINISHED or ABORTED for the same import
        /// is ignored. Removing the handler before adding it keeps a single subscription.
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
        /// A cancel flag overrides the stored outcome. Failed pages are planned minus imported,
        /// floored at 0, so 10 planned and 7 imported gives 3. The title has three forms: full
        /// success, partial success, and cancel or interruption.
        /// </summary>
        private static string BuildSummaryMessage()
        {
            string outcome = Thread.VolatileRead(ref _cancelRequested) != 0 ? "CANCEL" : _summaryOutcome;
            int failedPages = Math.Max(0, _plannedPages - _importedPages);
            TimeSpan elapsed = DateTime.UtcNow - _importStartedAtUtc;
            string title = outcome == "OK"
                ? (failedPages == 0 ? "导入完成" : "部分页面未导入")
                : (outcome == "CANCEL" ? "导入已取消" : "导入中断");
            return string.Format(CultureInfo.InvariantCulture,
                "{0}\n\nPDF 文件：{1} 个\n计划页面：{2} 页\n成功导入：{3} 页\n未导入：{4} 页\n新增 CAD 实体：{5:N0} 个\n用时：{6:0.0} 秒\n\n图纸尚未自动保存，请确认结果后自行保存 DWG。",
                title, _fileCount, _plannedPages, _importedPages, failedPages,
                _importedEntities, Math.Max(0.0, elapsed.TotalSeconds));
        }

        /// <summary>
        /// Runs on Idle after QueueSummary and returns while CMDACTIVE is nonzero, staying
        /// subscribed until no command is active.
        /// </summary>
        private static void OnPdfSummaryIdle(object sender, EventArgs args)
        {
            try
            {
                if (Convert.ToInt32(Application.GetSystemVariable("CMDACTIVE"),
                    CultureInfo.InvariantCulture) != 0)
                    return;
            }
            catch
            {
                // If CMDACTIVE cannot be read, the handler stops and releases the gate without
                // showing a summary.
                Application.Idle -= OnPdfSummaryIdle;
                ReleaseImportGate();
                _summaryDocument = null;
                return;
            }

            // Unsubscribed before the work starts, so later Idle events do not repeat the summary.
            Application.Idle -= OnPdfSummaryIdle;
            try
            {
                // A normal OK keeps every entity; cleanup runs only for a cancel or an error.
                if (_summaryOutcome != "OK" || Thread.VolatileRead(ref _cancelRequested) != 0)
                    CleanUnfinishedPage(_summaryDocument);
                // The count is rebuilt from a scan of every non-erased entity in the import space
                // with a handle above _startHandle. This replaces the running total that
                // LayoutPage added up.
                if (_summaryDocument != null && !_importSpaceId.IsNull)
                {
                    using (Transaction tr = _summaryDocument.Database.TransactionManager.StartTransaction())
                    {
                        BlockTableRecord space = (BlockTableRecord)tr.GetObject(_importSpaceId, OpenMode.ForRead);
                        int count = 0;
                        foreach (ObjectId id in space)
                        {
                            if (id.IsErased) continue;
                            if (id.Handle.Value > _startHandle && tr.GetObject(id, OpenMode.ForRead) is Entity) count++;
                        }
                        _importedEntities = count;
                    }
                }
                _summaryMessage = BuildSummaryMessage();
                if (!string.IsNullOrEmpty(_cleanupNote))
                    _summaryMessage += "\n\n" + _cleanupNote;
            }
            catch (System.Exception ex)
            {
                // The outcome becomes ERROR, but BuildSummaryMessage still shows the cancel title
                // when the cancel flag is set.
                _summaryOutcome = "ERROR";
                _summaryMessage = BuildSummaryMessage() +
                    "\n\n取消页清理或统计未能完成，请检查残余图形：" + ex.Message;
            }
            finally { ReleaseImportGate(); _summaryDocument = null; }

            // The message is taken and cleared, so an empty result shows no box.
            string text = _summaryMessage;
            _summaryMessage = null;
            if (string.IsNullOrEmpty(text)) return;
            // The Information icon is used only when the text starts with the full-success title;
            // every other outcome gets a warning icon.
            BrandMessageBox.Show(text, "启明 CAD · PDF 转 CAD",
                MessageBoxButtons.OK, text.StartsWith("导入完成", StringComparison.Ordinal)
                    ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
            // The window is reset after the box closes, so a launch right after dismissing it is
            // ignored for 3 seconds.
            _reopenAllowedAtUtc = DateTime.UtcNow.AddSeconds(3);
        }

        /// <summary>
        /// Any failure leaves _sysvarsSaved false, so RestorePdfImportSysvars writes nothing back.
        /// </summary>
        private static void SnapshotPdfImportSysvars()
        {
            try
            {
                _savedFiledia = Application.GetSystemVariable("FILEDIA");
                _savedCmdecho = Application.GetSystemVariable("CMDECHO");
                _sysvarsSaved = true;
            }
            catch
            {
                _sysvarsSaved = false;
            }
        }

        /// <summary>
        /// Writes back each saved non-null value and ignores errors; the finally block clears the
        /// snapshot, so a second call does nothing.
        /// </summary>
        private static void RestorePdfImportSysvars()
        {
            if (!_sysvarsSaved)
                return;
            try
            {
                if (_savedFiledia != null)
                    Application.SetSystemVariable("FILEDIA", _savedFiledia);
                if (_savedCmdecho != null)
                    Application.SetSystemVariable("CMDECHO", _savedCmdecho);
            }
            catch { }
            finally
            {
                _sysvarsSaved = false;
                _savedFiledia = null;
                _savedCmdecho = null;
            }
        }

        /// <summary>
        /// Ends the import: unhooks the document, clears tracking, stops the aborted-batch poll,
        /// opens the gate and restores the system variables.
        /// </summary>
        private static void ReleaseImportGate()
        {
            // Exchange means only the first of several calls unhooks; each removal has its own
            // try, so one failure does not skip the rest.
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
        /// A cancelled PDFIMPORT disarms tracking and marks the whole batch as cancelled.
        /// </summary>
        private static void OnPdfCommandCancelled(object sender, CommandEventArgs args)
        {
            if (IsNativePdfCommand(args.GlobalCommandName))
            {
                Interlocked.Exchange(ref _nativePdfActive, 0);
                Interlocked.Exchange(ref _cancelRequested, 1);
            }
        }

        private static void OnPdfLispEnded(object sender, EventArgs args)
        {
            // LispEnded can fire before the failing PDF command reaches native CommandEnded,
            // or while the command is still releasing/compacting. Poll after the editor
            // returns to idle so cleanup cannot overlap the still-active import undo group.
            Application.Idle -= OnPdfAbortedBatchIdle;
            // Removing first keeps one subscription even if LispEnded fires more than once.
            Application.Idle += OnPdfAbortedBatchIdle;
        }

        /// <summary>
        /// When the batch reached DRARAZO_PDF_IMPORT_FINISHED or an earlier path released the gate,
        /// the poll just stops. Otherwise it waits until no command is active and queues a CANCEL
        /// or ERROR summary.
        /// </summary>
        private static void OnPdfAbortedBatchIdle(object sender, EventArgs args)
        {
            if (Thread.VolatileRead(ref _importPending) == 0 ||
                Thread.VolatileRead(ref _summaryQueued) != 0)
            {
                Application.Idle -= OnPdfAbortedBatchIdle;
                return;
            }
            try
            {
                if (Convert.ToInt32(Application.GetSystemVariable("CMDACTIVE"),
                    CultureInfo.InvariantCulture) != 0)
                    return;
                Application.Idle -= OnPdfAbortedBatchIdle;
                QueueSummary(Thread.VolatileRead(ref _cancelRequested) != 0 ? "CANCEL" : "ERROR");
            }
            catch
            {
                // If CMDACTIVE cannot be read, the gate is released without a summary.
                Application.Idle -= OnPdfAbortedBatchIdle;
                ReleaseImportGate();
            }
        }

        /// <summary>
        /// With pages planned the summary reports the cancel; with none there is nothing to report,
        /// so the gate is simply released.
        /// </summary>
        private static void OnPdfLispCancelled(object sender, EventArgs args)
        {
            Interlocked.Exchange(ref _cancelRequested, 1);
            if (_plannedPages > 0)
                QueueSummary("CANCEL");
            else
                ReleaseImportGate();
        }

        /// <summary>
        /// Tries Location first, then the CodeBase file URI, and returns null when neither yields a
        /// directory, as with an assembly loaded from bytes whose Location is empty.
        /// </summary>
        private static string GetExecutingAssemblyDirectory()
        {
            Assembly a = Assembly.GetExecutingAssembly();
            try
            {
                string location = a.Location;
                if (!string.IsNullOrWhiteSpace(location))
                {
                    string dir = System.IO.Path.GetDirectoryName(location);
                    if (!string.IsNullOrEmpty(dir))
                        return dir;
                }
            }
            catch { }

            try
            {
                string codeBase = a.CodeBase;
                if (!string.IsNullOrWhiteSpace(codeBase))
                {
                    Uri uri = new Uri(codeBase);
                    if (uri.IsFile)
                    {
                        string path = System.IO.Path.GetDirectoryName(uri.LocalPath);
                        if (!string.IsNullOrEmpty(path))
                            return path;
                    }
                }
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Normalises with GetFullPath and skips duplicates case-insensitively; a path that
        /// GetFullPath rejects is dropped.
        /// </summary>
        private static void AddLspSearchDirectory(System.Collections.Generic.List<string> dirs, string dir)
        {
            if (string.IsNullOrWhiteSpace(dir)) return;
            try
            {
                string full = Path.GetFullPath(dir);
                for (int i = 0; i < dirs.Count; i++)
                    if (string.Equals(dirs[i], full, StringComparison.OrdinalIgnoreCase)) return;
                dirs.Add(full);
            }
            catch { }
        }

        /// <summary>
        /// Searches the assembly folder, its parent, then fixed per-user folders in the order
        /// added. The first DrarazoPdfToCad.lsp found wins; otherwise it throws
        /// FileNotFoundException naming the last candidate tried.
        /// </summary>
        private static string ResolveDrarazoPdfToCadLspPath()
        {
            System.Collections.Generic.List<string> searchDirs =
                new System.Collections.Generic.List<string>();
            string assemblyDir = GetExecutingAssemblyDirectory();
            AddLspSearchDirectory(searchDirs, assemblyDir);
            if (!string.IsNullOrEmpty(assemblyDir))
                AddLspSearchDirectory(searchDirs, Path.GetDirectoryName(assemblyDir));

            string local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            string roamingApp = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            AddLspSearchDirectory(searchDirs, Path.Combine(local, "TorbeVel", "ZWCAD", "CurrentUser", "zh-CN", "2026"));
            AddLspSearchDirectory(searchDirs, Path.Combine(local, "TorbeVel", "ZWCAD", "CurrentUser", "zh-CN", "2025"));
            AddLspSearchDirectory(searchDirs, Path.Combine(local, "TorbeVel", "ZWCAD", "CurrentUser", "zh-CN", "2024"));
            AddLspSearchDirectory(searchDirs, Path.Combine(local, "TorbeVel", "GstarCAD", "R26"));
            AddLspSearchDirectory(searchDirs, Path.Combine(local, "TorbeVel", "GstarCAD", "R25"));
            AddLspSearchDirectory(searchDirs, Path.Combine(local, "TorbeVel", "GstarCAD", "R27"));
            AddLspSearchDirectory(searchDirs, Path.Combine(roamingApp, "Autodesk", "ApplicationPlugins", "DrarazoTranslation.bundle", "Contents"));

            string lastPath = null;
            for (int i = 0; i < searchDirs.Count; i++)
            {
                string candidate = Path.Combine(searchDirs[i], "DrarazoPdfToCad.lsp");
                lastPath = candidate;
                if (File.Exists(candidate))
                    return candidate;
            }

            throw new FileNotFoundException("PDF 排版脚本未随插件安装", lastPath ?? "DrarazoPdfToCad.lsp");
        }

        /// <summary>
        /// Backslashes become forward slashes so the LISP reader does not treat them as escapes,
        /// for example C:\a\b.lsp becomes C:/a/b.lsp. The module directory variable is set before
        /// the load.
        /// </summary>
        private static string BuildLspLoadExpression()
        {
            string lspPath = ResolveDrarazoPdfToCadLspPath();
            var normalized = lspPath.Replace("\\", "/");
            var fileDir = Path.GetDirectoryName(lspPath).Replace("\\", "/");
            return string.Format("(progn (setq *DRARAZO_PDF_MODULE_DIR* \"{0}\") (load \"{1}\"))",
                fileDir, normalized);
        }

        /// <summary>
        /// One entry point under four command names; all of them go through the same gate.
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

            // The CompareExchange runs only after the time check passes, so a launch inside the
            // reopen window does not take the gate.
            if (DateTime.UtcNow < _reopenAllowedAtUtc ||
                Interlocked.CompareExchange(ref _importPending, 1, 0) != 0)
            {
                ed.WriteMessage("\n[PDF转CAD] 刚完成或仍在导入，已忽略紧邻的重复启动。\n");
                return;
            }

            // Set only after SendStringToExecute; every earlier exit, including a cancelled
            // dialog, an empty job list or a missing script, releases the gate in finally.
            bool importStarted = false;
            try
            {
                using (PdfToCadDialog dlg = new PdfToCadDialog())
                {
                    DialogResult result = dlg.ShowDialog();
                    if (result == DialogResult.OK)
                    {
                        if (dlg.JobItems.Count == 0) return;

                        // Resolved before any state is reset or handler hooked, so a missing
                        // script throws with nothing attached.
                        string loadExpr = BuildLspLoadExpression();
                        _fileCount = dlg.JobItems.Count;
                        _plannedPages = 0;
                        _importedPages = 0;
                        _importedEntities = 0;
                        _cancelRequested = 0;
                        _summaryQueued = 0;
                        _summaryOutcome = null;
                        _summaryDocument = null;
                        // The space is captured at launch; cleanup and counting use this id even
                        // if the current space changes later.
                        _importSpaceId = doc.Database.CurrentSpaceId;
                        _startHandle = 0;
                        _existingEntityIds.Clear();
                        _unfinishedPageIds.Clear();
                        _committedEntityIds.Clear();
                        _nativePdfActive = 0;
                        _pageTrackingReliable = true;
                        _cleanupNote = null;
                        // Read-only snapshot of every id and the largest handle: ids with handles
                        // 0x10, 0x2A and 0x1F give a _startHandle of 0x2A (42).
                        using (Transaction handleSnapshotTr = doc.Database.TransactionManager.StartTransaction())
                        {
                            BlockTableRecord inputSpace = (BlockTableRecord)handleSnapshotTr.GetObject(_importSpaceId, OpenMode.ForRead);
                            foreach (ObjectId entityId in inputSpace)
                            {
                                _startHandle = Math.Max(_startHandle, entityId.Handle.Value);
                                _existingEntityIds.Add(entityId);
                            }
                        }
                        // Ranges are inclusive on both ends.
                        foreach (PdfJobItem item in dlg.JobItems)
                            _plannedPages += item.EndPage - item.StartPage + 1;
                        _importStartedAtUtc = DateTime.UtcNow;
                        SnapshotPdfImportSysvars();
                        // Set before hooking, so the handlers' IsPendingDocument checks already
                        // match when the first event fires.
                        _pendingDocument = doc;
                        doc.LispCancelled += OnPdfLispCancelled;
                        doc.LispEnded += OnPdfLispEnded;
                        doc.CommandCancelled += OnPdfCommandCancelled;
                        doc.CommandWillStart += OnPdfCommandStarting;
                        doc.CommandEnded += OnPdfCommandEnded;
                        doc.Database.ObjectAppended += OnPdfObjectAppended;

                        // Builds (progn (vl-load-com) load-expression (Drarazo:ImportPdfBatch
                        // spacing scale align layers shx '((path start end) ...))
                        // (DRARAZO_PDF_IMPORT_FINISHED "OK") (princ)).
                        StringBuilder lspCmd = new StringBuilder();
                        lspCmd.AppendLine("(progn (vl-load-com)");
                        lspCmd.AppendLine(loadExpr);
                        lspCmd.AppendLine("(Drarazo:ImportPdfBatch ");
                        // G17 with the invariant culture round-trips the double and always uses
                        // '.' as the decimal separator.
                        lspCmd.AppendFormat(CultureInfo.InvariantCulture, " {0} ", dlg.Spacing.ToString("G17", CultureInfo.InvariantCulture));
                        lspCmd.AppendFormat(CultureInfo.InvariantCulture, " {0} ", dlg.ScaleFactor.ToString("G17", CultureInfo.InvariantCulture));
                        lspCmd.AppendFormat(" {0} ", dlg.AlignBottom ? "T" : "nil");
                        // 0 when layers are preserved and 2 otherwise, the same mapping that
                        // ShowPdfDialog returns.
                        lspCmd.AppendFormat(" {0} ", dlg.PreserveLayers ? "0" : "2");
                        lspCmd.AppendFormat(" {0} ", dlg.ConvertShx ? "T" : "nil");
                        lspCmd.Append(" '(");
                        foreach (PdfJobItem item in dlg.JobItems)
                        {
                            string path = item.FilePath.Replace("\\", "/");
                            lspCmd.AppendFormat(" (\"{0}\" {1} {2})", path, item.StartPage, item.EndPage);
                        }
                        lspCmd.AppendLine("))");
                        // This callback runs only if the batch returns normally. Failures arrive
                        // through DRARAZO_PDF_IMPORT_ABORTED or the LispEnded idle poll.
                        lspCmd.AppendLine("(DRARAZO_PDF_IMPORT_FINISHED \"OK\")");
                        lspCmd.AppendLine("(princ))");
                        // SendStringToExecute only queues the expression, so this method returns
                        // before the batch runs; all later progress arrives through the handlers
                        // and callbacks.
                        doc.SendStringToExecute(lspCmd.ToString(), true, false, false);
                        importStarted = true;
                    }
                }
            }
            catch (System.Exception ex)
            {
                ed.WriteMessage("\n[PDF转CAD] 运行出错: " + ex.Message + "\n");
            }
            finally
            {
                if (!importStarted)
                    ReleaseImportGate();
            }
        }

        /// <summary>
        /// Reads the outcome from the first argument, or ERROR when there is none; with no planned
        /// pages it releases the gate instead of queuing a summary.
        /// </summary>
        [LispFunction("DRARAZO_PDF_IMPORT_FINISHED")]
        public static ResultBuffer PdfImportFinished(ResultBuffer args)
        {
            string outcome = "ERROR";
            if (args != null && args.AsArray().Length > 0)
                outcome = Convert.ToString(args.AsArray()[0].Value, CultureInfo.InvariantCulture);
            if (_plannedPages > 0)
                QueueSummary(outcome);
            else
                ReleaseImportGate();
            return null;
        }

        /// <summary>
        /// Only these three reasons count as a cancel; any other reason, including an empty one, is
        /// reported as ERROR.
        /// </summary>
        [LispFunction("DRARAZO_PDF_IMPORT_ABORTED")]
        public static ResultBuffer PdfImportAborted(ResultBuffer args)
        {
            string reason = args != null && args.AsArray().Length > 0
                ? Convert.ToString(args.AsArray()[0].Value, CultureInfo.InvariantCulture)
                : "";
            reason = (reason ?? "").Trim();
            bool cancelled = string.Equals(reason, "Function cancelled", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(reason, "quit / exit abort", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(reason, "函数已取消", StringComparison.Ordinal);
            if (cancelled)
                Interlocked.Exchange(ref _cancelRequested, 1);

            if (_plannedPages > 0)
                QueueSummary(cancelled ? "CANCEL" : "ERROR");
            else
                ReleaseImportGate();
            return null;
        }

        /// <summary>
        /// Returns spacing, scale, the align flag (1/0), the layers flag (0/2), the SHX flag (1/0),
        /// then a list of (path start end). It returns "CANCEL" on cancel, and nil for OK with no
        /// jobs, any other result, or an exception. The import gate is not touched.
        /// </summary>
        [LispFunction("SS_SHOW_PDF_DIALOG")]
        public static ResultBuffer ShowPdfDialog(ResultBuffer args)
        {
            try
            {
                using (PdfToCadDialog dlg = new PdfToCadDialog())
                {
                    DialogResult result = dlg.ShowDialog();
                    if (result == DialogResult.OK && dlg.JobItems.Count > 0)
                    {
                        ResultBuffer resBuf = new ResultBuffer();
                        resBuf.Add(new TypedValue((int)LispDataType.Double, dlg.Spacing));
                        resBuf.Add(new TypedValue((int)LispDataType.Double, dlg.ScaleFactor));
                        resBuf.Add(new TypedValue((int)LispDataType.Int32, dlg.AlignBottom ? 1 : 0));
                        resBuf.Add(new TypedValue((int)LispDataType.Int32, dlg.PreserveLayers ? 0 : 2));
                        resBuf.Add(new TypedValue((int)LispDataType.Int32, dlg.ConvertShx ? 1 : 0));
                        resBuf.Add(new TypedValue((int)LispDataType.ListBegin));
                        foreach (PdfJobItem item in dlg.JobItems)
                        {
                            resBuf.Add(new TypedValue((int)LispDataType.ListBegin));
                            resBuf.Add(new TypedValue((int)LispDataType.Text, item.FilePath.Replace("\\", "/")));
                            resBuf.Add(new TypedValue((int)LispDataType.Int32, item.StartPage));
                            resBuf.Add(new TypedValue((int)LispDataType.Int32, item.EndPage));
                            resBuf.Add(new TypedValue((int)LispDataType.ListEnd));
                        }
                        resBuf.Add(new TypedValue((int)LispDataType.ListEnd));
                        return resBuf;
                    }
                    else if (result == DialogResult.Cancel)
                    {
                        return new ResultBuffer(new TypedValue((int)LispDataType.Text, "CANCEL"));
                    }
                }
            }
            catch { }
            return null;
        }
        /// <summary>
        /// Lays out one imported page. Arguments: a hex start handle, target X, an align-bottom
        /// flag (1), target Y and an optional natural flag (1). It returns the page's extents and
        /// entity count, or nil.
        /// </summary>
        [LispFunction("DRARAZO_LAYOUT_PAGE")]
        public static ResultBuffer LayoutPage(ResultBuffer args)
        {
            if (args == null) return null;
            TypedValue[] vals = args.AsArray();
            if (vals.Length < 4) return null;
            string startHandle = vals[0].Value.ToString();
            double targetX = Convert.ToDouble(vals[1].Value, System.Globalization.CultureInfo.InvariantCulture);
            bool alignBottom = Convert.ToInt32(vals[2].Value) == 1;
            double targetY = Convert.ToDouble(vals[3].Value, System.Globalization.CultureInfo.InvariantCulture);
            bool natural = vals.Length > 4 && Convert.ToInt32(vals[4].Value) == 1;

            Database db = HostApplicationServices.WorkingDatabase;
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                // Works in the working database's current space; entities are opened for read and
                // upgraded only when they are moved.
                BlockTableRecord space = (BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForWrite);
                long startH = 0;
                if (!string.IsNullOrEmpty(startHandle) && startHandle != "0")
                {
                    // Hex parse, so "1A3" gives 419; an unparseable value stays 0, and every
                    // entity in the space is then taken.
                    try { startH = Convert.ToInt64(startHandle, 16); } catch { }
                }

                System.Collections.Generic.List<Entity> ents = new System.Collections.Generic.List<Entity>();
                double minX = double.MaxValue, minY = double.MaxValue;
                double maxX = double.MinValue, maxY = double.MinValue;
                bool hasEnt = false;

                foreach (ObjectId id in space)
                {
                    Handle h = id.Handle;
                    // Only entities created after the start handle belong to the page.
                    if (h.Value <= startH) continue;
                    Entity e = tr.GetObject(id, OpenMode.ForRead) as Entity;
                    // Entities whose extents throw are skipped entirely: they are not moved,
                    // counted or committed.
                    if (e == null) continue;
                    try
                    {
                        Extents3d ext = e.GeometricExtents;
                        if (ext.MinPoint.X < minX) minX = ext.MinPoint.X;
                        if (ext.MinPoint.Y < minY) minY = ext.MinPoint.Y;
                        if (ext.MaxPoint.X > maxX) maxX = ext.MaxPoint.X;
                        if (ext.MaxPoint.Y > maxY) maxY = ext.MaxPoint.Y;
                        hasEnt = true;
                        ents.Add(e);
                    }
                    catch { }
                }

                // With no new entities the transaction is committed unchanged and nil is returned.
                if (!hasEnt || ents.Count == 0) { tr.Commit(); return null; }

                if (!natural)
                {
                    // With minX 120 and targetX 500, dx is 380; without alignBottom the Y position
                    // is kept.
                    double dx = targetX - minX;
                    double dy = alignBottom ? (targetY - minY) : 0.0;
                    // Shifts of 1e-8 or less are skipped, and the original extents are returned
                    // unchanged.
                    if (Math.Abs(dx) > 1e-8 || Math.Abs(dy) > 1e-8)
                    {
                        Matrix3d mat = Matrix3d.Displacement(new Vector3d(dx, dy, 0.0));
                        // The extents are rebuilt after the move, so the returned box reflects the
                        // new positions.
                        minX = double.MaxValue; minY = double.MaxValue;
                        maxX = double.MinValue; maxY = double.MinValue;
                        foreach (Entity e in ents)
                        {
                            e.UpgradeOpen();
                            e.TransformBy(mat);
                            try
                            {
                                Extents3d ext = e.GeometricExtents;
                                if (ext.MinPoint.X < minX) minX = ext.MinPoint.X;
                                if (ext.MinPoint.Y < minY) minY = ext.MinPoint.Y;
                                if (ext.MaxPoint.X > maxX) maxX = ext.MaxPoint.X;
                                if (ext.MaxPoint.Y > maxY) maxY = ext.MaxPoint.Y;
                            }
                            catch { }
                        }
                    }
                }

                tr.Commit();
                // Only when an import is pending on this database is the page recorded: its ids
                // become protected, the unfinished set is cleared, and the counters grow.
                if (Thread.VolatileRead(ref _importPending) != 0 && _pendingDocument != null &&
                    IsPendingDatabase(db))
                {
                    foreach (Entity entity in ents)
                    {
                        ObjectId id = entity.ObjectId;
                        if (!id.IsNull) _committedEntityIds.Add(id);
                    }
                    _unfinishedPageIds.Clear();
                    Interlocked.Increment(ref _importedPages);
                    Interlocked.Add(ref _importedEntities, ents.Count);
                }

                // Result order: minX, minY, maxX, maxY, then the entity count.
                return new ResultBuffer(
                    new TypedValue((int)LispDataType.Double, minX),
                    new TypedValue((int)LispDataType.Double, minY),
                    new TypedValue((int)LispDataType.Double, maxX),
                    new TypedValue((int)LispDataType.Double, maxY),
                    new TypedValue((int)LispDataType.Int32, ents.Count)
                );
            }
        }

        /// <summary>
        /// Returns the page count from PdfPageInfo.GetPageCount for the path in the first argument,
        /// or nil when no argument is given.
        /// </summary>
        [LispFunction("DRARAZO_GET_PAGE_COUNT")]
        public static ResultBuffer GetPageCountLisp(ResultBuffer args)
        {
            if (args == null) return null;
            TypedValue[] vals = args.AsArray();
            if (vals.Length < 1) return null;
            string pdfPath = vals[0].Value.ToString();
            int count = PdfPageInfo.GetPageCount(pdfPath);
            return new ResultBuffer(new TypedValue((int)LispDataType.Int32, count));
        }
    }
}
