/*
 * Imports a batch of PDF pages into the active drawing by building an AutoLISP expression that
 * loads a layout script and calls its batch function, then queuing that expression on the
 * document's command line. Static fields hold one import's state, shared by the command, the
 * LISP-callable functions and the event handlers: the document, the space being drawn into, the
 * highest handle that existed beforehand, and sets of pre-existing, committed and in-flight entity
 * ids. Document and database events follow each native PDFIMPORT run, so entities from a page that
 * never reached layout can be erased after a cancel, an undo or an error. The LISP callbacks lay
 * out each page, report the finish or the abort, and queue a summary. The summary is shown at the
 * first idle moment with no active command, and then the import gate is released and the system
 * variables are restored.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace TorbeVel.Pdf
{
    /// <summary>
    /// All coordination goes through static fields, so the instance command method, the static LISP
    /// functions and the event handlers all see the same import.
    /// </summary>
    public class PdfToCadService
    {
        /// <summary>
        /// Reentry gate, 0 or 1. It is claimed with CompareExchange when a launch starts and is
        /// cleared only in ReleaseImportGate. LayoutPage updates the tracking state only while it
        /// is 1.
        /// </summary>
        private static int _importPending;
        /// <summary>
        /// Document the current import runs in, or null when none is running. ReleaseImportGate
        /// takes it atomically and unhooks its events.
        /// </summary>
        private static Document _pendingDocument;
        /// <summary>
        /// Ids that were already in the import space at launch. Neither cleanup path erases any of
        /// them.
        /// </summary>
        private static readonly HashSet<ObjectId> _existingEntityIds = new HashSet<ObjectId>();
        /// <summary>
        /// Ids appended during a native PDFIMPORT run that LayoutPage has not yet accepted. They
        /// are cleared when a page is laid out or after cleanup.
        /// </summary>
        private static readonly HashSet<ObjectId> _unfinishedPageIds = new HashSet<ObjectId>();
        /// <summary>
        /// Entities of pages that LayoutPage finished. Both cleanup paths exclude them, so
        /// completed pages survive a cancel.
        /// </summary>
        private static readonly HashSet<ObjectId> _committedEntityIds = new HashSet<ObjectId>();
        /// <summary>
        /// Launches before this UTC time are ignored. It is set three seconds ahead when a summary
        /// is queued, and again after the summary box closes.
        /// </summary>
        private static DateTime _reopenAllowedAtUtc;
        private static DateTime _importStartedAtUtc;
        private static int _plannedPages;
        private static int _fileCount;
        private static int _importedPages;
        private static int _importedEntities;
        private static string _summaryMessage;
        /// <summary>
        /// Set to 1 by any cancel path. BuildSummaryMessage then reports CANCEL whatever outcome
        /// was passed in.
        /// </summary>
        private static int _cancelRequested;
        private static object _savedFiledia;
        private static object _savedCmdecho;
        /// <summary>
        /// True only while a snapshot of FILEDIA and CMDECHO is waiting to be restored.
        /// </summary>
        private static bool _sysvarsSaved;
        /// <summary>
        /// Only the first QueueSummary call of an import takes effect. The launch resets this to 0.
        /// </summary>
        private static int _summaryQueued;
        private static string _summaryOutcome;
        /// <summary>
        /// Document captured when the summary is queued. The idle handler uses it for cleanup and
        /// counting, and clears it when done.
        /// </summary>
        private static Document _summaryDocument;
        /// <summary>
        /// Space block record that was current at launch. Cleanup erases only entities owned by it.
        /// </summary>
        private static ObjectId _importSpaceId;
        /// <summary>
        /// Highest handle value in the import space at launch. Entities at or below it count as
        /// pre-existing in the fallback cleanup and in the final entity count.
        /// </summary>
        private static long _startHandle;
        /// <summary>
        /// Set to 1 between the start of PDFIMPORT and its end or cancel. OnPdfObjectAppended
        /// records objects only while it is 1.
        /// </summary>
        private static int _nativePdfActive;
        /// <summary>
        /// When false, cleanup stops trusting the tracked id set. It scans the whole import space
        /// by handle instead.
        /// </summary>
        private static bool _pageTrackingReliable;
        /// <summary>
        /// Text appended to the summary to describe what cleanup did or could not do.
        /// </summary>
        private static string _cleanupNote;

        /// <summary>
        /// Identifies the pending database by comparing block table ids. Any exception thrown while
        /// reading them yields false rather than propagating into an event handler.
        /// </summary>
        private static bool IsPendingDatabase(Database database)
        {
            try
            {
                return database != null && _pendingDocument != null &&
                    database.BlockTableId == _pendingDocument.Database.BlockTableId;
            }
            catch
            {
                return false;
            }
        }

        private static bool IsPendingDocument(Document document)
        {
            return document != null && IsPendingDatabase(document.Database);
        }

        /// <summary>
        /// Strips leading '_', '.' and '-', so "_PDFIMPORT", "-PDFIMPORT" and ".PDFIMPORT" all
        /// match. A null name becomes empty and does not match.
        /// </summary>
        private static bool IsNativePdfCommand(string name)
        {
            name = (name ?? string.Empty).TrimStart('_', '.', '-');
            return string.Equals(name, "PDFIMPORT", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Runs before every command in the pending document. It handles UNDO and PDFIMPORT, and
        /// ignores any other command.
        /// </summary>
        private static void OnPdfCommandStarting(object sender, CommandEventArgs args)
        {
            if (!IsPendingDocument(sender as Document))
            {
                return;
            }
            string name = (args.GlobalCommandName ?? string.Empty).TrimStart('_', '.', '-');
            if (string.Equals(name, "UNDO", StringComparison.OrdinalIgnoreCase))
            {
                // Before an UNDO outside a PDFIMPORT run, leftovers of an unfinished page are
                // erased first. A failure here is only noted, and tracking stays reliable.
                if (Volatile.Read(ref _nativePdfActive) == 0 && _unfinishedPageIds.Count > 0)
                {
                    try { CleanUnfinishedPage(_pendingDocument); }
                    catch (System.Exception ex) { _cleanupNote = "未完成页清理未能加入导入撤销组：" + ex.Message; }
                }
                return;
            }
            if (!IsNativePdfCommand(args.GlobalCommandName))
            {
                return;
            }
            // A new PDFIMPORT starting while ids are still tracked means the previous page never
            // reached layout, so those ids are erased first. If that fails, tracking is marked
            // unreliable and later cleanup falls back to the handle-range scan.
            if (_unfinishedPageIds.Count > 0)
            {
                try { CleanUnfinishedPage(_pendingDocument); }
                catch (System.Exception ex)
                {
                    _pageTrackingReliable = false;
                    _cleanupNote = "上一未完成页清理失败，取消清理将改用保守范围：" + ex.Message;
                }
            }
            // From this point on, objects appended to the pending database are recorded as part of
            // the running page.
            Interlocked.Exchange(ref _nativePdfActive, 1);
        }

        private static void OnPdfCommandEnded(object sender, CommandEventArgs args)
        {
            if (IsPendingDocument(sender as Document) && IsNativePdfCommand(args.GlobalCommandName))
            {
                Interlocked.Exchange(ref _nativePdfActive, 0);
            }
        }

        private static void OnPdfObjectAppended(object sender, ObjectEventArgs args)
        {
            // Records only during a PDFIMPORT run in the pending database. Pre-existing ids are
            // skipped, and the HashSet ignores duplicates.
            if (Volatile.Read(ref _nativePdfActive) == 0 || _pendingDocument == null ||
                !IsPendingDatabase(sender as Database) || args.DBObject == null)
            {
                return;
            }
            ObjectId id = args.DBObject.ObjectId;
            if (!id.IsNull && !_existingEntityIds.Contains(id))
            {
                _unfinishedPageIds.Add(id);
            }
        }

        /// <summary>
        /// Cleanup is allowed for the pending document. It is also allowed when a summary document
        /// is set and the given document's database matches the pending one.
        /// </summary>
        private static bool CanCleanAgainstDocument(Document doc)
        {
            if (doc == null)
            {
                return false;
            }
            if (IsPendingDocument(doc))
            {
                return true;
            }
            return _summaryDocument != null && IsPendingDatabase(doc.Database);
        }

        private static void CleanUnfinishedPage(Document doc)
        {
            // If the document or space cannot be confirmed, nothing is erased. A warning note is
            // set only when there was something to clean or when tracking was unreliable.
            if (!CanCleanAgainstDocument(doc) || _importSpaceId.IsNull)
            {
                if (_unfinishedPageIds.Count > 0 || !_pageTrackingReliable)
                {
                    _cleanupNote = "未完成页范围无法安全确认，未删除任何实体，请检查图纸。";
                }
                return;
            }
            // With reliable tracking and nothing tracked there is nothing to erase. The zero-count
            // note is written only if no note exists, so an earlier failure note survives.
            if (_pageTrackingReliable && _unfinishedPageIds.Count == 0)
            {
                if (string.IsNullOrEmpty(_cleanupNote))
                {
                    _cleanupNote = "未完成页残余实体已清理：0 个。已完成页面和原有图形保留。";
                }
                return;
            }
            int cleaned = 0;
            // The lock is needed because this can run from idle or event context rather than from
            // inside a command.
            using (doc.LockDocument())
            using (Transaction tr = doc.Database.TransactionManager.StartTransaction())
            {
                // Reliable mode erases exactly the tracked ids. TryEraseImportEntity still applies
                // every exclusion to each of them.
                if (_pageTrackingReliable)
                {
                    foreach (ObjectId id in _unfinishedPageIds)
                    {
                        if (TryEraseImportEntity(tr, id))
                        {
                            cleaned++;
                        }
                    }
                }
                else
                {
                    // In fallback mode every entity in the import space is a candidate. Those that
                    // are pre-existing, committed or at or below the start handle are skipped. For
                    // example, with a start handle of 500, an uncommitted entity with handle 501
                    // is erased and one with handle 480 is kept.
                    BlockTableRecord space = (BlockTableRecord)tr.GetObject(_importSpaceId, OpenMode.ForRead);
                    foreach (ObjectId id in space)
                    {
                        if (id.IsNull || id.IsErased || _existingEntityIds.Contains(id) || _committedEntityIds.Contains(id))
                        {
                            continue;
                        }
                        if (id.Handle.Value <= _startHandle)
                        {
                            continue;
                        }
                        if (TryEraseImportEntity(tr, id))
                        {
                            cleaned++;
                        }
                    }
                }
                tr.Commit();
            }
            // The tracked ids are cleared only after a successful commit. If an exception is
            // thrown, they remain for a later attempt.
            _unfinishedPageIds.Clear();
            _cleanupNote = "未完成页残余实体已清理：" + cleaned.ToString(CultureInfo.InvariantCulture) +
                " 个。已完成页面和原有图形保留。";
        }

        private static bool TryEraseImportEntity(Transaction tr, ObjectId id)
        {
            // Repeats the pre-existing, committed and handle checks, so even a tracked id can
            // never remove original or completed geometry.
            if (id.IsNull || !id.IsValid || id.IsErased || _existingEntityIds.Contains(id) ||
                _committedEntityIds.Contains(id) || id.Handle.Value <= _startHandle)
            {
                return false;
            }
            // Non-entity objects such as table records fail the cast and are skipped. So are
            // entities owned by any other space.
            Entity ent = tr.GetObject(id, OpenMode.ForRead, false) as Entity;
            if (ent == null || ent.OwnerId != _importSpaceId)
            {
                return false;
            }
            ent.UpgradeOpen();
            ent.Erase();
            return true;
        }

        private static void QueueSummary(string outcome)
        {
            // The first caller wins through Exchange. A later call in the same import, for example
            // a LISP cancel after an abort callback, is ignored, and so is its outcome.
            if (Interlocked.Exchange(ref _summaryQueued, 1) != 0)
            {
                return;
            }
            _summaryOutcome = outcome;
            _summaryDocument = _pendingDocument;
            _reopenAllowedAtUtc = DateTime.UtcNow.AddSeconds(3);
            // Removing the handler before adding it keeps a single subscription even if it was
            // already attached.
            Application.Idle -= OnPdfSummaryIdle;
            Application.Idle += OnPdfSummaryIdle;
        }

        private static string BuildSummaryMessage()
        {
            // A cancel flag overrides whatever outcome was queued.
            string outcome = Volatile.Read(ref _cancelRequested) == 1 ? "CANCEL" : _summaryOutcome;
            // Clamped at zero. For example, 10 planned pages and 7 imported give 3 skipped, and
            // with outcome "OK" that selects the partial-import title. "OK" with 0 skipped selects
            // the completion title, "CANCEL" the cancelled title, and anything else the
            // interrupted title.
            int skipped = Math.Max(0, _plannedPages - _importedPages);
            TimeSpan elapsed = DateTime.UtcNow - _importStartedAtUtc;
            string title = outcome == "OK" ? (skipped == 0 ? "导入完成" : "部分页面未导入") :
                (outcome == "CANCEL" ? "导入已取消" : "导入中断");
            return string.Format(CultureInfo.InvariantCulture,
                "{0}\n\nPDF 文件：{1} 个\n计划页面：{2} 页\n成功导入：{3} 页\n未导入：{4} 页\n新增 CAD 实体：{5:N0} 个\n用时：{6:0.0} 秒\n\n图纸尚未自动保存，请确认结果后自行保存 DWG。",
                title, _fileCount, _plannedPages, _importedPages, skipped,
                _importedEntities, Math.Max(0d, elapsed.TotalSeconds));
        }

        private static void OnPdfSummaryIdle(object sender, EventArgs args)
        {
            try
            {
                // Stays subscribed and retries on each idle while any command, including the LISP
                // batch, is still active.
                if (Convert.ToInt32(Application.GetSystemVariable("CMDACTIVE"), CultureInfo.InvariantCulture) != 0)
                {
                    return;
                }
            }
            catch
            {
                // If CMDACTIVE cannot be read, the handler gives up. It unhooks, releases the gate
                // and shows no summary.
                Application.Idle -= OnPdfSummaryIdle;
                ReleaseImportGate();
                _summaryDocument = null;
                return;
            }
            // Unsubscribing before doing the work makes the summary run only once.
            Application.Idle -= OnPdfSummaryIdle;
            try
            {
                // Leftovers are erased only when the batch did not end cleanly or a cancel was
                // seen.
                if (_summaryOutcome != "OK" || Volatile.Read(ref _cancelRequested) != 0)
                {
                    CleanUnfinishedPage(_summaryDocument);
                }
                if (_summaryDocument != null && !_importSpaceId.IsNull)
                {
                    // The total is recounted from the drawing and replaces the running total from
                    // LayoutPage. It counts every unerased entity above the start handle in the
                    // import space.
                    using (Transaction tr = _summaryDocument.Database.TransactionManager.StartTransaction())
                    {
                        BlockTableRecord space = (BlockTableRecord)tr.GetObject(_importSpaceId, OpenMode.ForRead);
                        int count = 0;
                        foreach (ObjectId id in space)
                        {
                            if (id.IsErased || id.Handle.Value <= _startHandle)
                            {
                                continue;
                            }
                            if (tr.GetObject(id, OpenMode.ForRead) is Entity)
                            {
                                count++;
                            }
                        }
                        _importedEntities = count;
                    }
                }
                _summaryMessage = BuildSummaryMessage();
                if (!string.IsNullOrEmpty(_cleanupNote))
                {
                    _summaryMessage += "\n\n" + _cleanupNote;
                }
            }
            catch (System.Exception ex)
            {
                // Any failure in cleanup or counting still produces a summary. The outcome is
                // forced to ERROR and the exception text is appended.
                _summaryOutcome = "ERROR";
                _summaryMessage = BuildSummaryMessage() + "\n\n取消页清理或统计未能完成，请检查残余图形：" + ex.Message;
            }
            finally
            {
                // The gate is released and the system variables restored before the message box
                // appears, whether or not the block above failed.
                ReleaseImportGate();
                _summaryDocument = null;
            }
            string message = _summaryMessage;
            _summaryMessage = null;
            if (string.IsNullOrEmpty(message))
            {
                return;
            }
            // Only a message that starts with the full-completion title gets the information icon.
            // Partial, cancelled, interrupted and failed imports get a warning icon.
            MessageBoxIcon icon = message.StartsWith("导入完成", StringComparison.Ordinal)
                ? MessageBoxIcon.Information
                : MessageBoxIcon.Warning;
            Drarazo.AutoCAD.Legacy.BrandMessageBox.Show(message, "calravel CAD · PDF 转 CAD",
                MessageBoxButtons.OK, icon);
            // Restarting the cooldown after the box closes means a launch issued right after
            // dismissing it is ignored.
            _reopenAllowedAtUtc = DateTime.UtcNow.AddSeconds(3);
        }
        /// <summary>
        /// Saves FILEDIA and CMDECHO so ReleaseImportGate can put them back after the batch. If
        /// reading fails, the flag stays false and restore does nothing.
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

        private static void RestorePdfImportSysvars()
        {
            // Restores only once per snapshot. The finally block clears the saved values even when
            // a set call throws.
            if (!_sysvarsSaved)
            {
                return;
            }
            try
            {
                if (_savedFiledia != null)
                {
                    Application.SetSystemVariable("FILEDIA", _savedFiledia);
                }
                if (_savedCmdecho != null)
                {
                    Application.SetSystemVariable("CMDECHO", _savedCmdecho);
                }
            }
            catch
            {
            }
            finally
            {
                _sysvarsSaved = false;
                _savedFiledia = null;
                _savedCmdecho = null;
            }
        }

        private static void ReleaseImportGate()
        {
            // Exchange hands the document to only one caller, so repeated or overlapping calls
            // unhook the events once. Each unsubscribe is isolated so one failure cannot skip the
            // rest.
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
            // Clears all tracking and reopens the gate, but leaves the counters and the summary
            // fields alone. That lets a queued summary still read them.
            Interlocked.Exchange(ref _nativePdfActive, 0);
            _unfinishedPageIds.Clear();
            _existingEntityIds.Clear();
            _committedEntityIds.Clear();
            Application.Idle -= OnPdfAbortedBatchIdle;
            Interlocked.Exchange(ref _importPending, 0);
            RestorePdfImportSysvars();
        }

        private static void OnPdfCommandCancelled(object sender, CommandEventArgs args)
        {
            // Filters only by command name, not by document. It marks the run cancelled but queues
            // no summary itself; the LISP cancel or end paths do that.
            if (IsNativePdfCommand(args.GlobalCommandName))
            {
                Interlocked.Exchange(ref _nativePdfActive, 0);
                Interlocked.Exchange(ref _cancelRequested, 1);
            }
        }

        /// <summary>
        /// A LISPEND may also follow an aborted batch.
        /// Wait until no command is active before summarising/cleanup.
        /// </summary>
        private static void OnPdfLispEnded(object sender, EventArgs args)
        {
            // Remove-then-add keeps one subscription. The idle handler then decides whether the
            // batch ended without reaching the finish call.
            Application.Idle -= OnPdfAbortedBatchIdle;
            Application.Idle += OnPdfAbortedBatchIdle;
        }

        private static void OnPdfAbortedBatchIdle(object sender, EventArgs args)
        {
            // Nothing is left to do if the gate is already released or the normal finish path has
            // queued a summary.
            if (Volatile.Read(ref _importPending) == 0 || Volatile.Read(ref _summaryQueued) == 1)
            {
                Application.Idle -= OnPdfAbortedBatchIdle;
                return;
            }
            try
            {
                // Waits until no command is active, so a LISP end that is followed by further
                // commands is not treated as an abort too early.
                if (Convert.ToInt32(Application.GetSystemVariable("CMDACTIVE"), CultureInfo.InvariantCulture) != 0)
                {
                    return;
                }
                Application.Idle -= OnPdfAbortedBatchIdle;
                QueueSummary(Volatile.Read(ref _cancelRequested) == 1 ? "CANCEL" : "ERROR");
            }
            catch
            {
                // If the command state cannot be read, the gate is released without a summary.
                Application.Idle -= OnPdfAbortedBatchIdle;
                ReleaseImportGate();
            }
        }

        private static void OnPdfLispCancelled(object sender, EventArgs args)
        {
            Interlocked.Exchange(ref _cancelRequested, 1);
            // A summary is queued only when pages were planned. Otherwise the gate is simply
            // released.
            if (_plannedPages > 0)
            {
                QueueSummary("CANCEL");
            }
            else
            {
                ReleaseImportGate();
            }
        }

        private static string GetExecutingAssemblyDirectory()
        {
            // Tries Location first. Then it tries CodeBase, using it only when it is a file URI.
            // It returns null if both fail.
            Assembly asm = Assembly.GetExecutingAssembly();
            try
            {
                string location = asm.Location;
                if (!string.IsNullOrWhiteSpace(location))
                {
                    string dir = Path.GetDirectoryName(location);
                    if (!string.IsNullOrEmpty(dir))
                    {
                        return dir;
                    }
                }
            }
            catch
            {
            }
            try
            {
                string codeBase = asm.CodeBase;
                if (!string.IsNullOrWhiteSpace(codeBase))
                {
                    Uri uri = new Uri(codeBase);
                    if (uri.IsFile)
                    {
                        string dir = Path.GetDirectoryName(uri.LocalPath);
                        if (!string.IsNullOrEmpty(dir))
                        {
                            return dir;
                        }
                    }
                }
            }
            catch
            {
            }
            return null;
        }

        private static void AddLspSearchDirectory(List<string> dirs, string dir)
        {
            if (string.IsNullOrWhiteSpace(dir))
            {
                return;
            }
            try
            {
                // Normalizes to a full path and skips case-insensitive duplicates. Insertion order
                // is the search order, and invalid paths are silently dropped.
                string full = Path.GetFullPath(dir);
                for (int i = 0; i < dirs.Count; i++)
                {
                    if (string.Equals(dirs[i], full, StringComparison.OrdinalIgnoreCase))
                    {
                        return;
                    }
                }
                dirs.Add(full);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Resolves DrarazoPdfToCad.lsp by searching the plug-in folder and the common install locations.
        /// </summary>
        private static string ResolveDrarazoPdfToCadLspPath()
        {
            // The search order is the assembly's folder, then its parent, then several per-user
            // local folders, then a plug-in folder under roaming application data.
            List<string> dirs = new List<string>();
            string asmDir = GetExecutingAssemblyDirectory();
            AddLspSearchDirectory(dirs, asmDir);
            if (!string.IsNullOrEmpty(asmDir))
            {
                AddLspSearchDirectory(dirs, Path.GetDirectoryName(asmDir));
            }

            string la = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            string ad = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            AddLspSearchDirectory(dirs, Path.Combine(la, "TorbeVel", "ZWCAD", "CurrentUser", "zh-CN", "2026"));
            AddLspSearchDirectory(dirs, Path.Combine(la, "TorbeVel", "ZWCAD", "CurrentUser", "zh-CN", "2025"));
            AddLspSearchDirectory(dirs, Path.Combine(la, "TorbeVel", "ZWCAD", "CurrentUser", "zh-CN", "2024"));
            AddLspSearchDirectory(dirs, Path.Combine(la, "TorbeVel", "GstarCAD", "R26"));
            AddLspSearchDirectory(dirs, Path.Combine(la, "TorbeVel", "GstarCAD", "R25"));
            AddLspSearchDirectory(dirs, Path.Combine(la, "TorbeVel", "GstarCAD", "R27"));
            AddLspSearchDirectory(dirs, Path.Combine(ad,
                "Autodesk", "ApplicationPlugins", "DrarazoTranslation.bundle", "Contents"));

            // The first existing file wins. If none exists, the exception reports the last path
            // tried.
            string last = null;
            for (int i = 0; i < dirs.Count; i++)
            {
                string candidate = Path.Combine(dirs[i], "DrarazoPdfToCad.lsp");
                last = candidate;
                if (File.Exists(candidate))
                {
                    return candidate;
                }
            }
            throw new FileNotFoundException("PDF 排版脚本未随插件安装", last ?? "DrarazoPdfToCad.lsp");
        }

        private static string BuildLspLoadExpression()
        {
            string path = ResolveDrarazoPdfToCadLspPath();
            // Backslashes are turned into forward slashes because a backslash starts an escape
            // sequence inside an AutoLISP string.
            string fwd = path.Replace("\\", "/");
            string dir = Path.GetDirectoryName(path).Replace("\\", "/");
            // The script's folder is stored in a LISP global before the load, so the script can
            // find files next to itself.
            return string.Format(
                "(progn (setq *DRARAZO_PDF_MODULE_DIR* \"{0}\") (load \"{1}\"))",
                dir,
                fwd);
        }

        /// <summary>
        /// Four command names start the same launch.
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
            // A launch is refused during the cooldown, or while another import holds the gate.
            if (DateTime.UtcNow < _reopenAllowedAtUtc ||
                Interlocked.CompareExchange(ref _importPending, 1, 0) != 0)
            {
                ed.WriteMessage("\n[PDF转CAD] 刚完成或仍在导入，已忽略紧邻的重复启动。\n");
                return;
            }
            // The finally block releases the gate on every path that does not hand off to LISP.
            // That covers a cancelled dialog, an empty job list and any exception.
            bool startedImport = false;
            try
            {
                using (PdfToCadDialog dlg = new PdfToCadDialog())
                {
                    if (dlg.ShowDialog() == DialogResult.OK)
                    {
                        if (dlg.JobItems.Count == 0) return;

                        // Resolving the script first means a missing file throws before any
                        // tracking state is reset or any event is hooked.
                        string lspExpr = BuildLspLoadExpression();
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
                        // Records every id in the current space and the highest handle among them.
                        // For example, handles 0x10, 0x2A and 0x1F give a start handle of 0x2A.
                        using (Transaction existingTr = doc.Database.TransactionManager.StartTransaction())
                        {
                            BlockTableRecord currentSpace = (BlockTableRecord)existingTr.GetObject(_importSpaceId, OpenMode.ForRead);
                            foreach (ObjectId id in currentSpace)
                            {
                                _startHandle = Math.Max(_startHandle, id.Handle.Value);
                                _existingEntityIds.Add(id);
                            }
                        }
                        foreach (PdfJobItem item in dlg.JobItems)
                        {
                            // Page ranges are inclusive, so pages 3 to 7 add 5 to the plan.
                            _plannedPages += item.EndPage - item.StartPage + 1;
                        }
                        _importStartedAtUtc = DateTime.UtcNow;
                        SnapshotPdfImportSysvars();

                        // The document is set before the hooks are attached, because every handler
                        // checks it to recognise the pending import.
                        _pendingDocument = doc;
                        doc.LispCancelled += OnPdfLispCancelled;
                        doc.LispEnded += OnPdfLispEnded;
                        doc.CommandCancelled += OnPdfCommandCancelled;
                        doc.CommandWillStart += OnPdfCommandStarting;
                        doc.CommandEnded += OnPdfCommandEnded;
                        doc.Database.ObjectAppended += OnPdfObjectAppended;

                        StringBuilder lisp = new StringBuilder();
                        lisp.AppendLine("(progn (vl-load-com)");
                        lisp.AppendLine(lspExpr);
                        lisp.AppendLine("(Drarazo:ImportPdfBatch ");
                        // G17 with the invariant culture writes the number with a '.' decimal
                        // point and enough digits to round-trip.
                        lisp.AppendFormat(CultureInfo.InvariantCulture, " {0} ", dlg.Spacing.ToString("G17", CultureInfo.InvariantCulture));
                        lisp.AppendFormat(CultureInfo.InvariantCulture, " {0} ", dlg.ScaleFactor.ToString("G17", CultureInfo.InvariantCulture));
                        lisp.AppendFormat(" {0} ", dlg.AlignBottom ? "T" : "nil");
                        // The layer option is passed to the script as the number 0 or 2.
                        lisp.AppendFormat(" {0} ", dlg.PreserveLayers ? "0" : "2");
                        lisp.AppendFormat(" {0} ", dlg.ConvertShx ? "T" : "nil");
                        // Builds a quoted list of (path startPage endPage) entries, one per job
                        // item.
                        lisp.Append(" '(");
                        foreach (PdfJobItem item in dlg.JobItems)
                        {
                            string f = item.FilePath.Replace("\\", "/");
                            lisp.AppendFormat(" (\"{0}\" {1} {2})", f, item.StartPage, item.EndPage);
                        }
                        lisp.AppendLine("))");
                        // The finish call is reached only if the batch returns normally. An error
                        // or cancel skips it and goes through the abort callback or the LISP
                        // events.
                        lisp.AppendLine("(DRARAZO_PDF_IMPORT_FINISHED \"OK\")");
                        lisp.AppendLine("(princ))");
                        // The expression is queued and runs after this method returns. The gate
                        // therefore stays held until a finish, abort or cancel path releases it.
                        doc.SendStringToExecute(lisp.ToString(), true, false, false);
                        startedImport = true;
                    }
                }
            }
            catch (System.Exception ex)
            {
                ed.WriteMessage("\n[PDF转CAD] 运行出错: " + ex.Message + "\n");
            }
            finally
            {
                if (!startedImport)
                {
                    ReleaseImportGate();
                }
            }
        }

        [LispFunction("DRARAZO_PDF_IMPORT_FINISHED")]
        public static ResultBuffer PdfImportFinished(ResultBuffer args)
        {
            // Defaults to "ERROR" when LISP passes no argument. Otherwise the first argument's
            // value, as text, becomes the outcome.
            string outcome = "ERROR";
            if (args != null)
            {
                TypedValue[] values = args.AsArray();
                if (values.Length > 0)
                {
                    outcome = Convert.ToString(values[0].Value, CultureInfo.InvariantCulture);
                }
            }
            if (_plannedPages > 0)
            {
                QueueSummary(outcome);
            }
            else
            {
                ReleaseImportGate();
            }
            return null;
        }

        [LispFunction("DRARAZO_PDF_IMPORT_ABORTED")]
        public static ResultBuffer PdfImportAborted(ResultBuffer args)
        {
            string message = args != null && args.AsArray().Length > 0
                ? Convert.ToString(args.AsArray()[0].Value, CultureInfo.InvariantCulture)
                : "";
            message = (message ?? "").Trim();
            // Only these exact messages, after trimming, count as a cancel. Any other abort
            // message is reported as an error.
            bool cancel =
                string.Equals(message, "Function cancelled", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(message, "quit / exit abort", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(message, "函数已取消", StringComparison.Ordinal);
            if (cancel)
            {
                Interlocked.Exchange(ref _cancelRequested, 1);
            }
            if (_plannedPages > 0)
            {
                QueueSummary(cancel ? "CANCEL" : "ERROR");
            }
            else
            {
                ReleaseImportGate();
            }
            return null;
        }

        [LispFunction("SS_SHOW_PDF_DIALOG")]
        public static ResultBuffer ShowPdfDialog(ResultBuffer args)
        {
            try
            {
                using (PdfToCadDialog dlg = new PdfToCadDialog())
                {
                    DialogResult res = dlg.ShowDialog();
                    if (res == DialogResult.OK && dlg.JobItems.Count > 0)
                    {
                        // Returns two reals (code 5001) and three integers (code 5010), then a
                        // nested list with one (path start end) entry per job, each path in text
                        // form (code 5005).
                        ResultBuffer rb = new ResultBuffer();
                        rb.Add(new TypedValue(5001, dlg.Spacing));
                        rb.Add(new TypedValue(5001, dlg.ScaleFactor));
                        rb.Add(new TypedValue(5010, dlg.AlignBottom ? 1 : 0));
                        rb.Add(new TypedValue(5010, dlg.PreserveLayers ? 0 : 2));
                        rb.Add(new TypedValue(5010, dlg.ConvertShx ? 1 : 0));
                        rb.Add(new TypedValue((int)LispDataType.ListBegin));
                        foreach (PdfJobItem item in dlg.JobItems)
                        {
                            rb.Add(new TypedValue((int)LispDataType.ListBegin));
                            rb.Add(new TypedValue(5005, item.FilePath.Replace("\\", "/")));
                            rb.Add(new TypedValue(5010, item.StartPage));
                            rb.Add(new TypedValue(5010, item.EndPage));
                            rb.Add(new TypedValue((int)LispDataType.ListEnd));
                        }
                        rb.Add(new TypedValue((int)LispDataType.ListEnd));
                        return rb;
                    }
                    else if (res == DialogResult.Cancel)
                    {
                        // Propagate cancellation to AutoLISP
                        return new ResultBuffer(new TypedValue(5005, "CANCEL"));
                    }
                }
            }
            catch { }
            return null;
        }

        [LispFunction("DRARAZO_LAYOUT_PAGE")]
        public static ResultBuffer LayoutPage(ResultBuffer args)
        {
            if (args == null) return null;
            var arr = args.AsArray();
            if (arr.Length < 4) return null;

            // The arguments are a start handle as a hex string, target X, the align flag, target
            // Y, and an optional preserve flag.
            string handleHex = arr[0].Value.ToString();
            double targetX = Convert.ToDouble(arr[1].Value, CultureInfo.InvariantCulture);
            bool alignBottom = (Convert.ToInt32(arr[2].Value) == 1);
            double targetY = Convert.ToDouble(arr[3].Value, CultureInfo.InvariantCulture);
            bool preserveLayers = arr.Length > 4 ? (Convert.ToInt32(arr[4].Value) == 1) : false;

            Database db = HostApplicationServices.WorkingDatabase;
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                BlockTableRecord space = (BlockTableRecord)tr.GetObject(
                    db.CurrentSpaceId, OpenMode.ForWrite);

                long startHandle = 0;
                if (!string.IsNullOrEmpty(handleHex) && handleHex != "0")
                {
                    // If the hex cannot be parsed, the start handle stays 0, so every entity in
                    // the current space counts as part of the page.
                    try { startHandle = Convert.ToInt64(handleHex, 16); } catch { }
                }

                var imported = new List<Entity>();
                double minX = double.MaxValue, minY = double.MaxValue;
                double maxX = double.MinValue, maxY = double.MinValue;
                bool any = false;

                foreach (ObjectId id in space)
                {
                    Handle h = id.Handle;
                    if (h.Value > startHandle)
                    {
                        // Only entities whose extents can be computed are collected. Those that
                        // throw are neither moved nor counted.
                        Entity ent = tr.GetObject(id, OpenMode.ForRead) as Entity;
                        if (ent != null)
                        {
                            try
                            {
                                Extents3d ext = ent.GeometricExtents;
                                if (ext.MinPoint.X < minX) minX = ext.MinPoint.X;
                                if (ext.MinPoint.Y < minY) minY = ext.MinPoint.Y;
                                if (ext.MaxPoint.X > maxX) maxX = ext.MaxPoint.X;
                                if (ext.MaxPoint.Y > maxY) maxY = ext.MaxPoint.Y;
                                any = true;
                                imported.Add(ent);
                            }
                            catch { }
                        }
                    }
                }

                if (!any || imported.Count == 0)
                {
                    tr.Commit();
                    return null;
                }

                // When preserveLayers is true the page is not moved, and the returned bounds are
                // the original ones.
                if (!preserveLayers)
                {
                    // Moves the page's left edge to targetX, and its bottom edge to targetY only
                    // when aligning. For example, minX 120 and targetX 500 give dx 380; with
                    // alignBottom, minY -40 and targetY 0 give dy 40; without it, dy is 0.
                    double dx = targetX - minX;
                    double dy = alignBottom ? (targetY - minY) : 0.0;
                    // Shifts within 1e-8 are treated as none, which avoids a useless transform of
                    // every entity.
                    if (Math.Abs(dx) > 1e-8 || Math.Abs(dy) > 1e-8)
                    {
                        Matrix3d displacement = Matrix3d.Displacement(new Vector3d(dx, dy, 0.0));
                        // The bounds are recomputed from the moved entities, so the caller
                        // receives the page's final position.
                        minX = double.MaxValue;
                        minY = double.MaxValue;
                        maxX = double.MinValue;
                        maxY = double.MinValue;
                        foreach (Entity ent in imported)
                        {
                            ent.UpgradeOpen();
                            ent.TransformBy(displacement);
                            try
                            {
                                Extents3d ext = ent.GeometricExtents;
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

                // The page is recorded in the tracking state only when it belongs to the import
                // that holds the gate. Other calls still lay out the page but change no state.
                if (Volatile.Read(ref _importPending) != 0 && _pendingDocument != null && IsPendingDatabase(db))
                {
                    foreach (Entity ent in imported)
                    {
                        ObjectId id = ent.ObjectId;
                        if (!id.IsNull)
                        {
                            _committedEntityIds.Add(id);
                        }
                    }
                    // Clearing the in-flight ids marks the page finished, so a following PDFIMPORT
                    // or UNDO will not erase it.
                    _unfinishedPageIds.Clear();
                    Interlocked.Increment(ref _importedPages);
                    Interlocked.Add(ref _importedEntities, imported.Count);
                }

                // Returns the page bounds followed by the number of entities laid out.
                return new ResultBuffer(
                    new TypedValue(5001, minX),
                    new TypedValue(5001, minY),
                    new TypedValue(5001, maxX),
                    new TypedValue(5001, maxY),
                    new TypedValue(5010, imported.Count));
            }
        }

        [LispFunction("DRARAZO_GET_PAGE_COUNT")]
        public static ResultBuffer GetPageCountLisp(ResultBuffer args)
        {
            if (args == null) return null;
            var arr = args.AsArray();
            if (arr.Length < 1) return null;
            
            // The first argument, as text, is the PDF file name, and the page count is returned as
            // one integer.
            string fileName = arr[0].Value.ToString();
            int count = PdfPageInfo.GetPageCount(fileName);
            
            return new ResultBuffer(new TypedValue(5010, count));
        }
    }
}
