/*
 * Provides the batch job cancellation and report helpers, plus the drawing health-check,
 * update-check and enterprise commands, all inside the shared partial PluginCommands class.
 * CancelBatchJob cancels a cloud job synchronously and classifies the result into cancel and
 * journal-cleanup evidence. ApplyCancelEvidence records that evidence through an updater that the
 * caller supplies. The CSV report grows one appended row per file, while the JSON and TXT
 * summaries are rebuilt from the full result list and replaced atomically. MSCHECK first scans a
 * folder of DWG files read-only, then erases empty text only after confirmation; the update checks
 * fetch on background tasks and report from Idle handlers on the UI thread.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Gssoft.Gscad.ApplicationServices;
using Gssoft.Gscad.DatabaseServices;
using Gssoft.Gscad.DatabaseServices.Filters;
using Gssoft.Gscad.EditorInput;
using Gssoft.Gscad.Geometry;
using Gssoft.Gscad.Runtime;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using Drarazo.Core.Network;
using Drarazo.Core.Processing;

namespace Drarazo.GstarCAD.Legacy
{
    public partial class PluginCommands
    {
        /// <summary>
        /// Appears in every update message, is passed to the startup check, and is the right-hand
        /// side of the version comparison, so changing it changes whether a fetched release counts
        /// as newer.
        /// </summary>
        private const string ClientVersion = "2.0.3";

        // 单文件 Job 取消与 journal 清理证据：云端取消与本地 journal 清理分开判定。
        sealed class BatchCancelOutcome
        {
            public string JobId;          // null = 没有可取消的 Job
            public string Cancel;         // not_applicable/confirmed/unknown
            public string JournalCleanup; // not_applicable/confirmed/unknown
            public string Warning;        // 非空时应拼进用户可见失败原因
        }

        /// <summary>
        /// Blocks until CancelJobAsync finishes. The call runs on the thread pool and is awaited
        /// there, so its continuations do not need the thread that is waiting on GetResult.
        /// </summary>
        static BatchCancelOutcome CancelBatchJob(JobResponseData job, string reason)
        {
            var outcome = new BatchCancelOutcome();
            // With no job or a blank id nothing was submitted, so both columns are not_applicable
            // and Warning stays null.
            if (job == null || string.IsNullOrWhiteSpace(job.id))
            {
                outcome.Cancel = "not_applicable";
                outcome.JournalCleanup = "not_applicable";
                return outcome;
            }
            outcome.JobId = job.id;
            try
            {
                // 取消/清理失败不得覆盖原失败原因；JSON 中的 cancel/journal_cleanup 列单独记录。
                Task.Run(async () => await _apiClient.CancelJobAsync(job.id, reason)).GetAwaiter().GetResult();
                // Reaching here means the call returned without throwing, which is taken as both
                // cloud cancellation and local journal cleanup confirmed.
                outcome.Cancel = "confirmed";
                outcome.JournalCleanup = "confirmed";
            }
            catch (DrarazoApiException ex)
            {
                // The error code is matched case-insensitively; this is the only exception that
                // still counts the cancellation as confirmed.
                if (string.Equals(ex.ErrorCode, "LOCAL_CANCEL_CLEANUP_FAILED", StringComparison.OrdinalIgnoreCase))
                {
                    // 服务端已确认取消，但本地恢复记录未清理：不是取消失败，且绝不能自动重提。
                    outcome.Cancel = "confirmed";
                    outcome.JournalCleanup = "unknown";
                    outcome.Warning = "；服务端已确认取消，但本地恢复记录未清理，请勿重新提交；任务编号：" + job.id;
                }
                else
                {
                    // Any other API error leaves both states unknown, and the warning asks the
                    // user to check the job and points, quoting the job id.
                    outcome.Cancel = "unknown";
                    outcome.JournalCleanup = "unknown";
                    outcome.Warning = "；云端取消未确认，请核对任务与积分状态，任务编号：" + job.id;
                }
            }
            catch
            {
                // Any non-API exception is handled exactly like an unrecognised API error.
                outcome.Cancel = "unknown";
                outcome.JournalCleanup = "unknown";
                outcome.Warning = "；云端取消未确认，请核对任务与积分状态，任务编号：" + job.id;
            }
            return outcome;
        }

        // 把取消/清理证据写入重试证据。
        // persistEvidence 由调用方提供，用于更新重试证据。
        static string ApplyCancelEvidence(JobResponseData job, string reason, Action<Action<BatchRetryEvidence>> persistEvidence)
        {
            // Throws before any cancellation is attempted, so a cancel is never sent without
            // somewhere to record it.
            if (persistEvidence == null)
            {
                throw new ArgumentNullException("persistEvidence");
            }
            // Without a job id no cancel call is made, and the evidence is adjusted only from its
            // current values.
            if (job == null || string.IsNullOrWhiteSpace(job.id))
            {
                persistEvidence(e =>
                {
                    e.phase = "failed";
                    // A submission that never started cannot have a server job, so cancel, cleanup
                    // and receipt are all not applicable.
                    if (e.submission == "not_started")
                    {
                        e.cancel = "not_applicable";
                        e.journal_cleanup = "not_applicable";
                        e.receipt = "not_applicable";
                    }
                    else
                    {
                        // A submission may have reached the server without returning an id.
                        // Placeholder values are therefore raised to unknown, while values already
                        // set, such as confirmed, are kept.
                        if (e.cancel == "not_applicable"
                            || e.cancel == "not_requested")
                        {
                            e.cancel = "unknown";
                        }
                        if (e.journal_cleanup == "not_applicable")
                        {
                            e.journal_cleanup = "unknown";
                        }
                        if (e.receipt == "not_applicable")
                        {
                            e.receipt = "not_requested";
                        }
                    }
                });
                // Returns no warning here because no cancel was attempted.
                return string.Empty;
            }
            // The cancel runs before persistEvidence so that the stored evidence reflects the real
            // outcome.
            var outcome = CancelBatchJob(job, reason);
            persistEvidence(e =>
            {
                e.phase = "failed";
                // A job id exists, so the submission is marked as returned whatever it was before.
                e.submission = "returned";
                // outcome.JobId equals job.id on this path because blank ids returned earlier.
                e.job_id = outcome.JobId ?? job.id;
                e.cancel = outcome.Cancel;
                e.journal_cleanup = outcome.JournalCleanup;
                e.receipt = "not_requested";
                // Keeps saved, may_have_started and unknown as they are; any other value,
                // including null or not_applicable, becomes not_started.
                if (e.persistence != "saved"
                    && e.persistence != "may_have_started"
                    && e.persistence != "unknown")
                {
                    e.persistence = "not_started";
                }
            });
            // The warning begins with a full-width semicolon so the caller can append it directly
            // to the failure reason; on success it is empty.
            return outcome.Warning ?? string.Empty;
        }

        /// <summary>
        /// Clamps negative input to zero, truncates fractions and does not wrap hours. For example,
        /// 3725.9 becomes 3725, giving 01:02:05, and 90000 gives 25:00:00.
        /// </summary>
        static string FormatDuration(double seconds)
        {
            if (seconds < 0) seconds = 0;
            int s = (int)seconds;
            return string.Format("{0:D2}:{1:D2}:{2:D2}", s / 3600, (s % 3600) / 60, s % 60);
        }

        /// <summary>
        /// Null becomes an empty cell. A value is quoted only when it contains a comma, a double
        /// quote or LF, with inner quotes doubled: a"b,c becomes "a""b,c".
        /// </summary>
        static string CsvCell(string s)
        {
            s = s ?? string.Empty;
            if (s.Contains(",") || s.Contains("\"") || s.Contains("\n")) s = "\"" + s.Replace("\"", "\"\"") + "\"";
            return s;
        }

        static void WriteBatchCsvHeader(string csvPath)
        {
            // CreateNew throws if the file exists, so an earlier report is never overwritten; this
            // must run once before any AppendBatchCsvRow call.
            using (var fs = new FileStream(csvPath, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            using (var sw = new StreamWriter(fs, new UTF8Encoding(true)))
            {
                // The ten columns must stay in the same order as the cells built in
                // AppendBatchCsvRow. UTF8Encoding(true) writes a byte-order mark at the start of
                // the file.
                sw.Write("图名,状态,原文条目,成功写回,积分,耗时秒,输出文件,失败原因,分类,需复核数量\n");
            }
        }

        static void AppendBatchCsvRow(string csvPath, BatchFileResult r)
        {
            // Text cells go through CsvCell and numeric cells are written bare. The category comes
            // from the same ResultCategory call that the JSON and TXT reports use.
            string line = string.Join(",", new[]
            {
                CsvCell(r.FileName), CsvCell(r.Status), r.SourceCount.ToString(),
                r.AppliedCount.ToString(), r.Points.ToString(), r.ElapsedSec.ToString("0.0"),
                CsvCell(r.OutputFile), CsvCell(r.ErrorCode),
                CsvCell(BatchPathPolicy.ResultCategory(r.Status, r.ErrorCode)),
                r.ReviewDetails.Count.ToString()
            }) + "\n";
            // Each row opens, appends to and closes the file, so rows already written survive if
            // the batch stops later.
            File.AppendAllText(csvPath, line, new UTF8Encoding(true));
        }

        /// <summary>
        /// Rebuilds the whole report from results on every call; finished tells a partial snapshot
        /// apart from the final report.
        /// </summary>
        static void WriteBatchJson(string jsonPath, string folder, string stamp,
            TranslationOptions options, List<BatchFileResult> results, bool finished)
        {
            var files = new List<Dictionary<string, object>>();
            foreach (var r in results)
            {
                // review_details carries the full list, whereas the CSV stores only its count.
                var row = new Dictionary<string, object>
                {
                    { "file", r.FileName }, { "relative_path", r.FileName },
                    { "status", r.Status },
                    { "category", BatchPathPolicy.ResultCategory(r.Status, r.ErrorCode) },
                    { "source_count", r.SourceCount }, { "applied", r.AppliedCount },
                    { "points", r.Points }, { "elapsed_sec", Math.Round(r.ElapsedSec, 1) },
                    { "output", r.OutputFile ?? string.Empty }, { "error", r.ErrorCode },
                    { "review_details", r.ReviewDetails }
                };
                // 仅有重试证据的条目才带 retry_evidence 块
                if (r.RetryEvidence != null)
                {
                    row["retry_evidence"] = r.RetryEvidence.ToDictionary();
                }
                files.Add(row);
            }
            // The language pair and domain from options are repeated in the report so that it
            // records the configuration used.
            var report = new Dictionary<string, object>
            {
                { "folder", folder }, { "stamp", stamp }, { "finished", finished },
                { "source_lang", options.SourceLang }, { "target_lang", options.TargetLang },
                { "domain", options.Domain }, { "files", files }
            };
            // JSON 报告原子写入
            BatchPathPolicy.WriteReportAtomically(jsonPath, BatchPathPolicy.SerializeBatchReport(report));
        }

        /// <summary>
        /// totalPoints is supplied by the caller and is not summed here. The category line counts
        /// results per ResultCategory in order of first appearance; categories A, B, A give "A 2，B
        /// 1".
        /// </summary>
        static void WriteBatchTxt(string txtPath, string folder, string stamp,
            TranslationOptions options, List<BatchFileResult> results, int totalPoints)
        {
            var sb = new StringBuilder();
            sb.AppendLine("墨鼠 CAD 批量翻译汇总单");
            sb.AppendLine("文件夹: " + folder);
            sb.AppendLine("时间: " + stamp);
            sb.AppendLine(string.Format("配置: {0} -> {1} | 行业: {2}",
                options.SourceLang, options.TargetLang, options.Domain));
            // 分段统计：按结果分类计数
            sb.AppendLine("文件：" + string.Join("，", System.Linq.Enumerable.ToArray(
                System.Linq.Enumerable.Select(
                    System.Linq.Enumerable.GroupBy(results, r => BatchPathPolicy.ResultCategory(r.Status, r.ErrorCode)),
                    g => g.Key + " " + System.Linq.Enumerable.Count(g)))) + "；总积分 " + totalPoints);
            sb.AppendLine(new string('-', 60));
            foreach (var r in results)
            {
                // Elapsed time is rounded to whole seconds here, unlike the one decimal place used
                // in the CSV and JSON.
                sb.AppendLine(string.Format("{0} | {1} | 原文{2} 写回{3} 积分{4} {5}s {6}",
                    r.FileName, r.Status, r.SourceCount, r.AppliedCount, r.Points,
                    r.ElapsedSec.ToString("0"), r.ErrorCode));
            }
            // TXT 报告同样原子写入
            BatchPathPolicy.WriteReportAtomically(txtPath, sb.ToString());
        }

        // 从失败目录里最近一份重试清单读取"上次失败"的 DWG 名集合
        static HashSet<string> ReadLastFailedSet(string folder, IList<string> inputs)
        {
            // Finds the newest retry report under folder, then lets ReadRetryReport match its
            // entries against inputs.
            string retry = BatchPathPolicy.FindLatestRetryReport(folder);
            return BatchPathPolicy.ReadRetryReport(folder, inputs, retry);
        }

        /// <summary>
        /// Returns silently when there is no active document or editor.
        /// </summary>
        [CommandMethod("MSCHECK")]
        public void BroomCheck()
        {
            Document doc = Gssoft.Gscad.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (doc == null || doc.Editor == null) return;
            BroomCheckCore(doc, doc.Editor);
        }

        /// <summary>
        /// Phase one only reads and counts; phase two erases empty text, and only in files where
        /// phase one found some, after the user confirms.
        /// </summary>
        void BroomCheckCore(Document baseDoc, Editor ed)
        {
            string folder = null;
            using (var fbd = new FolderBrowserDialog())
            {
                fbd.Description = "选择待体检的文件夹（含 *.dwg）";
                if (fbd.ShowDialog() != DialogResult.OK) return;
                folder = fbd.SelectedPath;
            }
            // An empty selection, or a folder that no longer exists, ends the command without a
            // message.
            if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder)) return;
            var win = new BatchOptionsWindow("墨鼠CAD · 图纸体检选项", false, false);
            bool? dlgOk = BrandDialog.ShowModal(win);
            if (!dlgOk.GetValueOrDefault()) { BWrite(ed, "\n[墨鼠CAD-体检] 用户已取消。\n"); return; }
            // Only IncludeSub is taken from the options window here.
            bool includeSub = win.IncludeSub;
            List<string> files = EnumerateBatchInputs(folder, includeSub);
            // An ordinal, case-insensitive sort keeps the report order stable whatever order the
            // enumeration returns.
            files.Sort(StringComparer.OrdinalIgnoreCase);
            BWrite(ed, "\n[墨鼠CAD-体检] 第一步只读统计（不修改任何文件），清理需二次确认...\n");
            int totalBad = 0;
            var withBad = new List<string>();
            foreach (var fp in files)
            {
                string name = Path.GetFileName(fp);
                // The read-only attribute is only reported here; it is checked again just before
                // cleanup.
                bool readOnly = (System.IO.File.GetAttributes(fp) & FileAttributes.ReadOnly) != 0;
                Database db = null;
                try
                {
                    // Builds an empty database that is not attached to any open document, so the
                    // scan never touches the drawings open in the editor.
                    db = new Database(false, true);
                    // OpenForReadAndReadShare lets other processes keep reading the file while it
                    // is scanned.
                    db.ReadDwgFile(fp, FileOpenMode.OpenForReadAndReadShare, false, null);
                    int xref = 0, missFont = 0, badTxt = 0;
                    var missNames = new List<string>();
                    using (var tr = db.TransactionManager.StartTransaction())
                    {
                        // 外参
                        var bt = tr.GetObject(db.BlockTableId, OpenMode.ForRead) as BlockTable;
                        if (bt != null) foreach (ObjectId id in bt)
                        {
                            BlockTableRecord br = null;
                            try { br = tr.GetObject(id, OpenMode.ForRead) as BlockTableRecord; }
                            catch { continue; }   // 残缺外参块记录可能抛异常，跳过不影响体检
                            if (br == null) continue;
                            // External-reference block records are counted but otherwise left
                            // alone.
                            if (br.IsFromExternalReference) xref++;
                        }
                        // 缺失字体
                        var tst = tr.GetObject(db.TextStyleTableId, OpenMode.ForRead) as TextStyleTable;
                        if (tst != null) foreach (ObjectId id in tst)
                        {
                            TextStyleTableRecord ts = null;
                            try { ts = tr.GetObject(id, OpenMode.ForRead) as TextStyleTableRecord; }
                            catch { continue; }   // 残缺文字样式表记录可能抛异常，跳过不影响体检
                            if (ts == null || ts.IsErased) continue;
                            string ff = ts.FileName ?? string.Empty;
                            // Styles with no font file name are skipped, because there is nothing
                            // to look up.
                            if (string.IsNullOrWhiteSpace(ff)) continue;
                            if (!FontAvailable(ff))
                            {
                                missFont++;
                                // Only the first five missing styles are named, but all of them
                                // are counted; seven missing fonts give a count of 7 and five
                                // names.
                                if (missNames.Count < 5) missNames.Add(ts.Name + "(" + ff + ")");
                            }
                        }
                        // 空文本（空内容或文字高度不大于 0）
                        foreach (ObjectId id in bt)
                        {
                            BlockTableRecord br = null;
                            try { br = tr.GetObject(id, OpenMode.ForRead) as BlockTableRecord; }
                            catch { continue; }
                            // Model space, paper space layouts and named block definitions are
                            // counted; erased, anonymous and external-reference block records are
                            // skipped. The cleanup loop applies the same filter, so scan and
                            // cleanup count the same entities.
                            if (br == null || br.IsErased || (br.IsAnonymous && !br.IsLayout) || br.IsFromExternalReference) continue;
                            foreach (ObjectId eid in br)
                            {
                                DBObject o = null;
                                try { o = tr.GetObject(eid, OpenMode.ForRead); }
                                catch { continue; }   // 残缺实体可能抛异常，跳过不影响体检
                                var dt = o as DBText;
                                if (dt != null)
                                {
                                    // DBText is bad when its text is blank or whitespace or its
                                    // height is at most zero. MText is judged only by blank
                                    // contents, and the cleanup loop uses the same tests.
                                    if (string.IsNullOrWhiteSpace(dt.TextString) || dt.Height <= 0) badTxt++;
                                }
                                else
                                {
                                    var mt = o as MText;
                                    if (mt != null && string.IsNullOrWhiteSpace(mt.Contents)) badTxt++;
                                }
                            }
                        }
                        // Commits although nothing was modified.
                        tr.Commit();
                    }
                    // Only empty text feeds the cleanup offer; external-reference and font counts
                    // are only reported.
                    totalBad += badTxt;
                    if (badTxt > 0) withBad.Add(fp);
                    BWrite(ed, string.Format("\n  {0}：只读={1} 外参={2} 缺字体={3} 空文字={4}",
                        name, readOnly ? "是" : "否", xref, missFont, badTxt));
                    foreach (string n in missNames) BWrite(ed, string.Format("\n      缺字体: {0}", n));
                }
                catch (System.Exception ex)
                {
                    // A file that cannot be read is reported by its exception type name and is
                    // excluded from cleanup.
                    BWrite(ed, string.Format("\n  {0}：❌ 打不开（{1}），批量会跳过", name, ex.GetType().Name));
                }
                finally
                {
                    // Dispose errors are swallowed so one bad file cannot stop the scan.
                    try { if (db != null) db.Dispose(); } catch { }
                }
            }
            // 二次确认：只清理空文本，不碰正常图元
            bool doClean = false;
            if (totalBad > 0)
            {
                doClean = AskYesNo(ed, string.Format("\n共发现空文字/零高文字 {0} 处（{1} 个文件）。是否一键清理？（只删空文字，不碰正常图元）[Y/N]", totalBad, withBad.Count), true);
            }
            // Cleanup visits only the files recorded in withBad.
            if (totalBad > 0 && doClean)
            {
                int cleaned = 0;
                foreach (var fp in withBad)
                {
                    try
                    {
                        // Files that became read-only since the scan are skipped without being
                        // counted.
                        if ((System.IO.File.GetAttributes(fp) & FileAttributes.ReadOnly) != 0) continue;
                        Database db = null;
                        try
                        {
                            db = new Database(false, true);
                            // Opens with an exclusive share mode; if another process holds the
                            // file this throws, and the outer catch skips that file.
                            db.ReadDwgFile(fp, FileOpenMode.OpenForReadAndWriteNoShare, false, null);
                            using (var tr = db.TransactionManager.StartTransaction())
                            {
                                var bt = tr.GetObject(db.BlockTableId, OpenMode.ForRead) as BlockTable;
                                foreach (ObjectId id in bt)
                                {
                                    BlockTableRecord br = null;
                                    try { br = tr.GetObject(id, OpenMode.ForRead) as BlockTableRecord; }
                                    catch { continue; }   // 残缺块记录可能抛异常，跳过不影响清理
                                    // Uses the same block filter as the scan, so only entities
                                    // that were counted can be erased.
                                    if (br == null || br.IsErased || (br.IsAnonymous && !br.IsLayout) || br.IsFromExternalReference) continue;
                                    BlockTableRecord writable = null;
                                    foreach (ObjectId eid in br)
                                    {
                                        DBObject o = null;
                                        try { o = tr.GetObject(eid, OpenMode.ForRead); }
                                        catch { continue; }   // 残缺实体可能抛异常，跳过不影响清理
                                        bool bad = false;
                                        var dt = o as DBText;
                                        if (dt != null) bad = string.IsNullOrWhiteSpace(dt.TextString) || dt.Height <= 0;
                                        else { var mt = o as MText; if (mt != null) bad = string.IsNullOrWhiteSpace(mt.Contents); }
                                        if (bad)
                                        {
                                            // The block record is opened for write once, at its
                                            // first bad entity. If that open yields null, the
                                            // remaining entities of this block are left alone.
                                            if (writable == null) { writable = tr.GetObject(id, OpenMode.ForWrite) as BlockTableRecord; if (writable == null) break; }
                                            var w = tr.GetObject(eid, OpenMode.ForWrite);
                                            // Checks IsErased first so that an entity is never
                                            // counted twice.
                                            if (w != null && !w.IsErased) { w.Erase(); cleaned++; }
                                        }
                                    }
                                }
                                // The transaction is committed before SaveAs, which writes the
                                // file back to its original path in the current DWG format.
                                tr.Commit();
                            }
                            db.SaveAs(fp, DwgVersion.Current);
                        }
                        finally { if (db != null) db.Dispose(); }
                    }
                    catch { /* 清理失败单个文件跳过，保持原文件可用 */ }
                }
                // cleaned counts erased entities and can be lower than totalBad when files are
                // skipped or fail.
                BWrite(ed, string.Format("\n[墨鼠CAD-体检] 已清理空文字 {0} 处。\n", cleaned));
            }
            BWrite(ed, "\n[墨鼠CAD-体检] 完成：先体检再 MSBATCH，缺字体请先修字体（后续 MSFONT 接上）。\n");
        }

        /// <summary>
        /// Delegates entirely to FontAvailable.
        /// </summary>
        static bool FontFileResolves(string fontFile)
        {
            return FontAvailable(fontFile);
        }

        /// <summary>
        /// Only the first call starts the check. The not-before time is set first, so the notice is
        /// held back by StartupNoticeDelay even if the task finishes at once.
        /// </summary>
        internal static void StartClientUpdateCheck()
        {
            if (_startupUpdateTask != null)
            {
                return;
            }
            _startupUpdateNotBeforeUtc = DateTime.UtcNow + StartupNoticeDelay;
            _startupUpdateTask = Task.Run(() => Drarazo.Core.Network.ClientUpdateService.RunStartupAsync(
                ClientVersion,
                () => Drarazo.Core.Network.ClientUpdateService.FetchLatestAsync(_apiClient.BaseUrl),
                null, default(DateTime?)));
            Gssoft.Gscad.ApplicationServices.Core.Application.Idle += OnClientUpdateIdle;
        }

        /// <summary>
        /// Runs on every idle event and returns early until the task is done, the delay has passed
        /// and no command is active. If CMDACTIVE cannot be read, it carries on.
        /// </summary>
        static void OnClientUpdateIdle(object sender, EventArgs e)
        {
            Task<ClientUpdateStartupResult> task = _startupUpdateTask;
            if (task == null || !task.IsCompleted || DateTime.UtcNow < _startupUpdateNotBeforeUtc)
            {
                return;
            }
            // 与升级检查一致：命令执行中不触发，避免喷进单行命令历史显示条带。
            try
            {
                if (Convert.ToInt32(Gssoft.Gscad.ApplicationServices.Core.Application.GetSystemVariable("CMDACTIVE"),
                        CultureInfo.InvariantCulture) != 0)
                {
                    return;
                }
            }
            catch { }
            // Unsubscribes before checking the outcome, so a failed or cancelled task gives no
            // message and no retry.
            Gssoft.Gscad.ApplicationServices.Core.Application.Idle -= OnClientUpdateIdle;
            if (task.Status != TaskStatus.RanToCompletion || task.Result == null)
            {
                return;
            }
            try
            {
                Document doc = Gssoft.Gscad.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                if (doc == null || doc.Editor == null)
                {
                    return;
                }
                ClientUpdateStartupResult outcome = task.Result;
                // The upgrade dialog appears only when the release notes for the current version
                // came back.
                if (outcome.UpgradedFrom != null)
                {
                    doc.Editor.WriteMessage("\n[墨鼠CAD] 已从 " + outcome.UpgradedFrom + " 升级到 " + ClientVersion + "。\n");
                    if (outcome.CurrentRelease != null)
                    {
                        BrandMessageBox.Show(
                            BuildReleaseText("墨鼠 CAD 已从 " + outcome.UpgradedFrom + " 升级到 " + ClientVersion + "。", outcome.CurrentRelease, "本次更新内容："),
                            "墨鼠 CAD · 更新完成");
                    }
                }
                // A newer release gets only a command-line hint pointing to MSUPDATE; both this
                // and the upgrade message can appear together.
                if (outcome.NewerRelease != null)
                {
                    doc.Editor.WriteMessage("\n[墨鼠CAD] 发现新版本 " + outcome.NewerRelease.version
                        + "（当前 " + ClientVersion + "），输入 MSUPDATE 查看更新内容。\n");
                }
            }
            catch { }
        }

        // MSUPDATE 手动检查；发现新版时可查看更新内容并打开下载页。
        static string BuildReleaseText(string headline, ClientReleaseInfo release, string notesTitle)
        {
            // Builds the headline, an optional publication date, the notes title, then one bullet
            // per entry in release.notes.
            var sb = new System.Text.StringBuilder(headline);
            if (!string.IsNullOrEmpty(release.published_at))
            {
                sb.Append("\n发布日期：" + release.published_at);
            }
            sb.Append("\n\n" + notesTitle);
            foreach (string note in release.notes)
            {
                sb.Append("\n· " + note);
            }
            return sb.ToString();
        }

        [CommandMethod("MSUPDATE")]
        public void ShowClientUpdate()
        {
            Document doc = Gssoft.Gscad.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (doc == null)
            {
                return;
            }
            // While an earlier check is still running, no second task is started.
            if (_manualUpdateTask != null && !_manualUpdateTask.IsCompleted)
            {
                doc.Editor.WriteMessage("\n[墨鼠CAD] 正在检查新版本，请稍候...\n");
                return;
            }
            doc.Editor.WriteMessage("\n[墨鼠CAD] 正在检查新版本...");
            // Records the start time that the soft timeout in OnManualUpdateIdle measures from.
            _manualUpdateStartedUtc = DateTime.UtcNow;
            // API 读取移到后台线程；结果转交 Idle 在 UI 线程弹窗。
            _manualUpdateTask = Task.Run(() => Drarazo.Core.Network.ClientUpdateService.FetchLatestAsync(_apiClient.BaseUrl));
            Gssoft.Gscad.ApplicationServices.Core.Application.Idle += OnManualUpdateIdle;
        }

        static void OnManualUpdateIdle(object sender, EventArgs e)
        {
            Task<ClientReleaseInfo> task = _manualUpdateTask;
            if (task == null)
            {
                Gssoft.Gscad.ApplicationServices.Core.Application.Idle -= OnManualUpdateIdle;
                return;
            }
            // After 12 seconds the handler stops waiting. The task is not cancelled, its result is
            // dropped, and the user sees the connection message; for example, an idle event at 13
            // seconds with the task pending gives reached false.
            bool softTimeout = !task.IsCompleted && DateTime.UtcNow - _manualUpdateStartedUtc > TimeSpan.FromSeconds(12);
            if (!task.IsCompleted && !softTimeout)
            {
                return;
            }
            try
            {
                if (Convert.ToInt32(Gssoft.Gscad.ApplicationServices.Core.Application.GetSystemVariable("CMDACTIVE"),
                        CultureInfo.InvariantCulture) != 0)
                {
                    return;
                }
            }
            catch { }
            Gssoft.Gscad.ApplicationServices.Core.Application.Idle -= OnManualUpdateIdle;
            Document doc = Gssoft.Gscad.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            // With no active document, the result is discarded without any message.
            if (doc == null)
            {
                _manualUpdateTask = null;
                return;
            }
            ClientReleaseInfo latest = null;
            bool reached = false;
            // reached is true only for a task that ran to completion, even if it returned null; a
            // faulted task or one that timed out leaves reached false and latest null.
            if (task.IsCompleted && task.Status == TaskStatus.RanToCompletion)
            {
                reached = true;
                latest = task.Result;
            }
            // The task is cleared before presenting, so an exception in the dialog does not block
            // the next MSUPDATE.
            _manualUpdateTask = null;
            try
            {
                PresentManualUpdateResult(doc, latest, reached);
            }
            catch { }
        }

        /// <summary>
        /// There are three outcomes: no release information (either unreachable or nothing
        /// published), up to date with its notes, or newer with an offer to open the download page.
        /// </summary>
        static void PresentManualUpdateResult(Document doc, ClientReleaseInfo latest, bool reached)
        {
            if (latest == null)
            {
                doc.Editor.WriteMessage(reached
                    ? "\n[墨鼠CAD] 当前版本 " + ClientVersion + "，服务端暂未发布更新信息。\n"
                    : "\n[墨鼠CAD] 暂时无法连接更新服务，请检查网络后重试。当前版本 " + ClientVersion + "。\n");
                return;
            }
            // A null comparison result becomes 0 and is treated as up to date. Only a positive
            // result, meaning the server version is higher, offers the download.
            int? cmp = Drarazo.Core.Network.ClientUpdateService.CompareVersions(latest.version, ClientVersion);
            if (cmp.GetValueOrDefault() <= 0)
            {
                doc.Editor.WriteMessage("\n[墨鼠CAD] 当前已是最新版本 " + ClientVersion + "。\n");
                BrandMessageBox.Show(BuildReleaseText("当前已是最新版本 " + ClientVersion + "。", latest, latest.version + " 更新内容："),
                    "墨鼠 CAD · 版本信息");
                return;
            }
            doc.Editor.WriteMessage("\n[墨鼠CAD] 发现新版本 " + latest.version + "。\n");
            string message = BuildReleaseText("发现新版本 " + latest.version + "（当前 " + ClientVersion + "）。", latest, "更新内容：")
                + "\n\n安装前请保存图纸并关闭 CAD。是否打开下载页面？";
            System.Windows.MessageBoxResult answer = BrandMessageBox.Show(message, "墨鼠 CAD · 发现新版本",
                System.Windows.MessageBoxButton.YesNo);
            if (answer != System.Windows.MessageBoxResult.Yes)
            {
                return;
            }
            Uri downloadUri;
            // Opens only absolute http or https URLs; anything else is reported as invalid.
            if (!Uri.TryCreate(latest.download_url, UriKind.Absolute, out downloadUri)
                || (downloadUri.Scheme != Uri.UriSchemeHttps && downloadUri.Scheme != Uri.UriSchemeHttp))
            {
                doc.Editor.WriteMessage("\n[墨鼠CAD] 下载地址无效：" + latest.download_url + "\n");
                return;
            }
            try
            {
                // UseShellExecute hands the URL to the system's default handler for that scheme.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(latest.download_url)
                {
                    UseShellExecute = true
                });
            }
            catch (System.Exception ex)
            {
                doc.Editor.WriteMessage("\n[墨鼠CAD] 无法打开浏览器，请手动访问：" + latest.download_url + "（" + ex.Message + "）\n");
            }
        }

        /// <summary>
        /// Shows the enterprise settings window modally; any exception from it is shown in a
        /// message box instead of reaching the host.
        /// </summary>
        [CommandMethod("MSENTERPRISE")]
        public void ConfigureEnterprise()
        {
            try
            {
                Gssoft.Gscad.ApplicationServices.Core.Application.ShowModalWindow(new EnterpriseWindow(_apiClient));
            }
            catch (System.Exception ex)
            {
                BrandMessageBox.Show(ex.Message, "墨鼠企业版", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.None);
            }
        }
    }
}
