/*
 * Runs a batch translation over every drawing in a user-picked folder in three phases: collecting
 * options, a read-only prescan that prices each file and applies the per-batch character cap, and
 * a confirmed execution pass that translates the admitted files one at a time. The plans list
 * built by the prescan is the single source for every later count, the confirmation text and the
 * execution loop. Results live in one list that is rewritten to a JSON report after each state
 * change and appended to a CSV as rows become final. The _batchProgress field points at the shared
 * progress window during the run and is set back to null before each exit below.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Windows.Threading;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Internal;
using Autodesk.AutoCAD.Runtime;
using Drarazo.Core.Auth;
using Drarazo.Core.Glossary;
using Drarazo.Core.Network;
using Drarazo.Core.Processing;
using Drarazo.Core.Security;
using System.Text;
using Exception = System.Exception;

namespace Drarazo.AutoCAD.Legacy
{
    public partial class PluginCommands
    {
        /// <summary>
        /// Takes the active document so it can be made active again after each drawing is
        /// processed. Each early return before confirmation leaves the drawings and points
        /// untouched, because nothing is written before the execution phase.
        /// </summary>
        private void BatchTranslateCore(Document baseDoc, Editor ed)
        {
            // 1) 选择文件夹
            string folder = null;
            // The dialog is disposed as soon as the path is read, so the folder string is the only
            // thing carried forward.
            using (FolderBrowserDialog dlg = new FolderBrowserDialog())
            {
                dlg.Description = "选择待批量翻译的文件夹（含 *.dwg）";
                if (dlg.ShowDialog() != DialogResult.OK) return;
                folder = dlg.SelectedPath;
            }
            // Guards against an empty selection or a folder removed between picking and use.
            if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder)) return;

            // 2) 快捷选项：是否包含子目录 / 覆盖保存 / 仅重试上次失败
            BatchOptionsWindow optWin = new BatchOptionsWindow("墨鼠CAD · 批量翻译选项", true, true);
            // Anything other than an explicit true, including a window closed without choosing,
            // counts as a cancel.
            if (BrandDialog.ShowModal(optWin) != true)
            {
                BWrite(ed, "\n[墨鼠CAD-批量] 用户已取消。\n");
                return;
            }
            // The four switches are copied out at once. Only includeSub, retryOnly, overwrite and
            // autoSave are used: overwrite is passed to the prescan only, and autoSave to the
            // execution pass only.
            bool includeSub = optWin.IncludeSub;
            bool overwrite = optWin.Overwrite;
            bool retryOnly = optWin.RetryOnly;
            bool autoSave = optWin.AutoSave;

            // 3) 选项窗口（WPF）
            TranslationSettingsWpfWindow settingsWin = new TranslationSettingsWpfWindow();
            if (BrandDialog.ShowModal(settingsWin) != true)
            {
                BWrite(ed, "\n[墨鼠CAD-批量] 用户已取消。\n");
                return;
            }
            // Options may come back null. That case is rejected by the terms check below, so
            // nothing after it dereferences a null options object.
            TranslationOptions options = settingsWin.Options;

            // In enterprise local-only mode the local glossary is forced on, and the terms check
            // below is waived for that same mode.
            EnterpriseSettings entBatch = EnterpriseSettings.Load();
            if (options != null && entBatch.Enabled && entBatch.LocalOnly)
            {
                options.EnableLocalGlossary = true;
            }

            // Runs only when options is non-null; otherwise the first clause stops the batch.
            // Example: with Enabled true but LocalOnly false, TermsAccepted must be true to
            // continue.
            if (options == null
                || (!options.TermsAccepted && !(entBatch.Enabled && entBatch.LocalOnly)))
            {
                BWrite(ed, "\n[墨鼠CAD-批量] ❌ 尚未同意《用户协议与隐私说明》，批量已终止。\n");
                return;
            }
            // The flag is set before BuildBatchConfigHash reads the options, so the same mutated
            // object is hashed and then shared by every prescan and translation call.
            options.NeverPromptConfirm = true;
            string configHash = BuildBatchConfigHash(options);

            // Sorting ordinal and ignoring case gives a stable order. Because the character cap
            // admits files in this order, the sort also decides which files fall into this batch.
            List<string> files = EnumerateBatchInputs(folder, includeSub);
            files.Sort(StringComparer.OrdinalIgnoreCase);
            if (files.Count == 0)
            {
                BWrite(ed, "\n[墨鼠CAD-批量] 文件夹内没有 *.dwg，结束。\n");
                return;
            }

            // Retry mode narrows the list to files recorded as failed last time. If that record
            // can't be read, the batch stops instead of guessing, so it never retries the wrong
            // set.
            if (retryOnly)
            {
                HashSet<string> failed;
                try
                {
                    failed = ReadLastFailedSet(folder, files);
                }
                catch (Exception ex)
                {
                    BWrite(ed, "\n[墨鼠CAD-批量] 无法安全确定重试对象，已停止："
                        + ex.Message + "\n");
                    return;
                }
                // The match uses the same RelativeInput form that the reports store as FileName.
                // Where keeps the sorted order.
                files = files.Where(f => failed.Contains(BatchPathPolicy.RelativeInput(folder, f))).ToList();
                BWrite(ed, string.Format("\n[墨鼠CAD-批量] 重试模式：上次失败 {0} 张，本次 {1} 张。\n", failed.Count, files.Count));
                if (files.Count == 0)
                {
                    return;
                }
            }

            // The file-count limit is checked after retry filtering, so only the files actually
            // retried count toward it.
            if (BatchTranslationLimits.ExceedsFileLimit(files.Count))
            {
                string msgLimit = BatchTranslationLimits.FileLimitUserMessage(files.Count);
                BWrite(ed, "\n[墨鼠CAD-批量] " + msgLimit.Replace("\n", " ") + "\n");
                BrandMessageBox.Show(
                    msgLimit,
                    "calravel CAD · 批量翻译上限",
                    System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.None);
                return;
            }

            BWrite(ed, "\n[墨鼠CAD-批量] 第一步只读预扫估价（不修改任何文件），开翻前会二次确认...");
            List<BatchFilePlan> plans = new List<BatchFilePlan>();
            // estTotal and estStd add up only the files admitted under the character cap.
            // doneCount counts files the prescan found already translated.
            int estTotal = 0, estStd = 0, doneCount = 0;
            int totalBillableChars = 0;
            int charLimitDeferred = 0;
            bool charQueueFull = false;
            BatchProgressWindow batchWindow = null;
            // A window that fails to open is only logged. batchWindow stays null, each use checks
            // for null, and confirmation then falls back to the command line.
            try
            {
                batchWindow = new BatchProgressWindow(files.Count);
            }
            catch (Exception ex)
            {
                BWrite(ed, "\n[墨鼠CAD-批量] 进度窗口未能打开："
                    + ex.GetType().Name);
            }
            _batchProgress = batchWindow;
            try
            {
                foreach (string f in files)
                {
                    if (batchWindow != null)
                    {
                        batchWindow.Update(Path.GetFileName(f), "正在只读预扫描与估价",
                            plans.Count);
                    }

                    // Each file yields one plan, and every plan is added to the list whatever its
                    // outcome. Files already done or that failed to open are recorded but never
                    // weighed against the cap.
                    BatchFilePlan p = PrescanFile(f, options, configHash, overwrite);
                    p.RelativePath = BatchPathPolicy.RelativeInput(folder, f);
                    if (!p.AlreadyDone && !p.OpenFailed)
                    {
                        // A non-empty batch is never split to fit one large job.
                        if (charQueueFull || BatchTranslationLimits.ShouldStopAddingFiles(
                            totalBillableChars,
                            p.BillableChars))
                        {
                            p.DeferredCharLimit = true;
                            charLimitDeferred++;
                            charQueueFull = true;
                            BWrite(ed, string.Format(
                                "\n[墨鼠CAD-批量预扫] {0}：本批有效字符已达上限，留给下一批。\n", p.FileName));
                        }
                        else
                        {
                            totalBillableChars += p.BillableChars;
                            estTotal += p.EstPoints;
                            estStd += p.StandardPoints;
                        }
                    }

                    plans.Add(p);
                    if (batchWindow != null)
                    {
                        batchWindow.Update(p.FileName,
                            "本张预扫描结束", plans.Count);
                    }
                    if (!string.IsNullOrEmpty(p.BlockSkipSummary))
                    {
                        BWrite(ed, string.Format(
                            "\n[墨鼠CAD-批量预扫] {0}：{1}\n", p.FileName, p.BlockSkipSummary));
                    }
                    if (p.AlreadyDone) doneCount++;
                }
            }
            catch (Exception ex)
            {
                // Any prescan exception aborts the whole batch. Only the exception type is
                // printed, and no report files exist yet at this point.
                BWrite(ed, "\n[墨鼠CAD-批量] 预扫描异常，已停止："
                    + ex.GetType().Name + "；未产生任何积分变动。\n");
                if (batchWindow != null) batchWindow.Dispose();
                _batchProgress = null;
                return;
            }

            if (charLimitDeferred > 0)
            {
                // The admitted count repeats the runnable predicate used below: not done, not
                // unopened, not deferred.
                string msgLimit = BatchTranslationLimits.CharLimitUserMessage(
                    plans.Count(p => !p.AlreadyDone && !p.OpenFailed && !p.DeferredCharLimit),
                    charLimitDeferred,
                    totalBillableChars);
                BWrite(ed, "\n[墨鼠CAD-批量] " + msgLimit.Replace("\n", " ") + "\n");
                BrandMessageBox.Show(
                    msgLimit,
                    "calravel CAD · 批量翻译上限",
                    System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.None);
            }

            // This same three-flag exclusion is used by the execution loop, the skipped-attribute
            // totals and the progress limits. All of them must agree on which files count as
            // runnable.
            int runnable = plans.Count(p => !p.AlreadyDone && !p.OpenFailed && !p.DeferredCharLimit);
            int approxCount = plans.Count(p => !p.AlreadyDone && !p.OpenFailed && !p.DeferredCharLimit
                && p.EstimateApproximate);
            BWrite(ed, string.Format(
                "\n[墨鼠CAD-批量] 共 {0} 张：待翻 {1}，已翻跳过 {2}，打不开 {3}，"
                + "字符上限延后 {4}；预估总积分约 {5}（按标准价约 {6}）；本批有效字符约 {7}。",
                files.Count, runnable, doneCount, plans.Count(p => p.OpenFailed), charLimitDeferred,
                estTotal, estStd, totalBillableChars));
            BWrite(ed, "\n[墨鼠CAD-批量] 每张图单独按去重后的有效字符阶梯计价："
                + "前 3,000 字每 100 字 1 积分，3,000–20,000 字每 1,000 字 1 积分，"
                + "20,000 字以上每 5,000 字 1 积分；每张图以开翻前的服务端报价为准。");
            if (approxCount > 0)
            {
                BWrite(ed, string.Format(
                    "\n[墨鼠CAD-批量] 注意：{0} 张图无法精确估价，上述预估含近似值，请以逐张报价为准。",
                    approxCount));
            }

            if (runnable == 0)
            {
                // With nothing to run, only the unopened files are reported, as failed rows. Retry
                // mode can then pick them up, and no empty run folder is created.
                if (plans.Any(p => p.OpenFailed))
                {
                    // Never leave known failed-before-start files as untracked
                    // "not processed" rows. Preserve the prescan failure only.
                    try
                    {
                        // The time stamp plus a GUID keeps report names unique even for two runs
                        // started in the same second.
                        string stampPrescan = DateTime.Now.ToString("yyyyMMdd-HHmmss")
                            + "-" + Guid.NewGuid().ToString("N");
                        string csvPrescan = Path.Combine(folder,
                            "DRARAZO_BATCH_" + stampPrescan + ".csv");
                        string jsonPrescan = Path.Combine(folder,
                            "DRARAZO_BATCH_" + stampPrescan + ".json");
                        // The JSON name is reserved before the CSV is written. The final JSON
                        // write passes true, matching the uncanceled final write at the end of a
                        // full run.
                        BatchPathPolicy.ReserveNewFile(jsonPrescan);
                        WriteBatchCsvHeader(csvPrescan);
                        List<BatchFileResult> pres = plans.Where(p => p.OpenFailed)
                            .Select(p => new BatchFileResult
                            {
                                FileName = p.RelativePath,
                                Status = "失败",
                                ErrorCode = "prescan_open_failed"
                            }).ToList();
                        foreach (BatchFileResult r in pres) AppendBatchCsvRow(csvPrescan, r);
                        WriteBatchJson(jsonPrescan, folder, stampPrescan, options, pres, true);
                        BWrite(ed, "\n[墨鼠CAD-批量] 打不开的图纸已记录，可在排除原因后重试："
                            + jsonPrescan + "\n");
                    }
                    catch (Exception ex)
                    {
                        BWrite(ed, "\n[墨鼠CAD-批量] 未能记录预扫描失败：" + ex.Message + "\n");
                    }
                }
                BWrite(ed, "\n[墨鼠CAD-批量] 无待翻图纸，结束。\n");
                if (batchWindow != null) batchWindow.Dispose();
                _batchProgress = null;
                return;
            }

            // Skipped attributes are summed only over runnable files, so the confirmation shows
            // what this batch will leave out.
            int totalSkippedAttrs = plans
                .Where(p => !p.AlreadyDone && !p.OpenFailed && !p.DeferredCharLimit)
                .Sum(p => p.SkippedAttributeCount);
            int totalSkippedAttrDefs = plans
                .Where(p => !p.AlreadyDone && !p.OpenFailed && !p.DeferredCharLimit)
                .Sum(p => p.SkippedAttributeDefinitionCount);
            string confirmTitle = "确认开始批量翻译？";
            StringBuilder confirmPrimary = new StringBuilder();
            confirmPrimary.AppendLine(string.Format(
                "共 {0} 张：待翻 {1}，已翻跳过 {2}，打不开 {3}，字符上限延后 {4}",
                files.Count, runnable, doneCount, plans.Count(p => p.OpenFailed),
                charLimitDeferred));
            // The cap shown to the user is the literal 2,000,000 printed beside the admitted
            // character total.
            confirmPrimary.AppendLine(string.Format(
                "本批有效字符约 {0:N0}（上限 {1:N0}）",
                totalBillableChars, 2000000));
            confirmPrimary.AppendLine(string.Format("预估总积分约 {0}（按标准价约 {1}）",
                estTotal, estStd));
            if (totalSkippedAttrs > 0 || totalSkippedAttrDefs > 0)
            {
                confirmPrimary.AppendLine(string.Format(
                    "已跳过块属性 {0} 条、属性定义 {1} 条"
                    + "（常量/字段/外参/锁定、超长或不安全多行或不安全对象，不计费）",
                    totalSkippedAttrs, totalSkippedAttrDefs));
            }
            StringBuilder confirmDetails = new StringBuilder();
            confirmDetails.AppendLine("每张图单独阶梯计价，相同文字只计一次："
                + "前 3,000 字每 100 字 1 积分，3,000–20,000 字每 1,000 字 1 积分，"
                + "20,000 字以上每 5,000 字 1 积分。");
            confirmDetails.AppendLine("按实际成功写回的条目结算，未交付部分释放；运行中可随时看进度窗口。");
            confirmDetails.AppendLine("替换模式下护栏内的块属性（含安全多行）会参与翻译；双语模式、属性定义与未过护栏的多行仍跳过。");
            confirmDetails.AppendLine("批量会翻译共享动态块定义中的文字，共用该定义的其他块也会一起变化；无法安全核验的块会跳过。");
            if (charLimitDeferred > 0)
            {
                confirmDetails.AppendLine("字符上限延后的文件不会在本批翻译，请下一批再提交或联系企业版。");
            }

            // A null answer, whether because no window exists, it is unavailable, or
            // AskConfirmation returns null, falls through to the command-line prompt. Only a real
            // true or false from the window skips that prompt.
            bool? batchConfirm = null;
            if (batchWindow != null && batchWindow.IsAvailable)
            {
                batchConfirm = batchWindow.AskConfirmation(confirmTitle,
                    confirmPrimary.ToString().TrimEnd(),
                    confirmDetails.ToString().TrimEnd(),
                    TimeSpan.FromMinutes(30));
            }
            bool confirmed;
            if (batchConfirm.HasValue)
            {
                confirmed = batchConfirm.Value;
                BWrite(ed, batchConfirm.Value
                    ? "\n[墨鼠CAD-批量] 已在确认窗口确认开始。\n"
                    : "\n[墨鼠CAD-批量] 已在确认窗口取消。\n");
            }
            else
            {
                if (batchWindow != null)
                {
                    BWrite(ed, "\n[墨鼠CAD-批量] 确认窗口不可用，回退命令行确认。\n");
                }
                // The skip note is added only when some attribute or attribute definition was
                // skipped. Otherwise the prompt text gets an empty string there.
                string skipNote = totalSkippedAttrs > 0 || totalSkippedAttrDefs > 0
                    ? string.Format(" 已跳过块属性{0}条、属性定义{1}条（不计费）。",
                        totalSkippedAttrs, totalSkippedAttrDefs)
                    : string.Empty;
                confirmed = AskExplicitBatchYes(ed, string.Format(
                    "\n共 {0} 张：待翻 {1}，已翻跳过 {2}，打不开 {3}，字符上限延后 {4}。"
                    + "预估总积分约 {5}（每张图单独阶梯计价，按标准价约 {6}）。{7}确认开始批量翻译？"
                    + "[Y/N]",
                    files.Count, runnable, doneCount, plans.Count(p => p.OpenFailed),
                    charLimitDeferred, estTotal, estStd, skipNote));
            }
            // Cancelling here is the last exit with no report files and no output folder.
            if (!confirmed)
            {
                BWrite(ed, "\n[墨鼠CAD-批量] 用户已取消，未产生任何积分变动。\n");
                if (batchWindow != null) batchWindow.Dispose();
                _batchProgress = null;
                return;
            }

            // The first delegate is the whole execution phase. The second receives the exception
            // from a failed report or output step and stops the run.
            BatchPathPolicy.RunWithFailureHandler(() =>
            {
                string stamp = DateTime.Now.ToString("yyyyMMdd-HHmmss") + "-" + Guid.NewGuid().ToString("N");
                string outDir = Path.Combine(folder, "DRARAZO_OUT_" + stamp);
                // The reparse-point check runs both before and after exclusive creation, so the
                // output path is refused if it is a reparse point at either moment.
                BatchPathPolicy.RejectReparse(outDir);
                BatchPathPolicy.CreateExclusiveDirectory(outDir);
                BatchPathPolicy.RejectReparse(outDir);
                string csvPath = Path.Combine(folder, "DRARAZO_BATCH_" + stamp + ".csv");
                string jsonPath = Path.Combine(folder, "DRARAZO_BATCH_" + stamp + ".json");
                string logPath = Path.Combine(folder, "DRARAZO_BATCH_" + stamp + ".txt");
                // The JSON and log names are reserved up front. The CSV is created by writing its
                // header.
                BatchPathPolicy.ReserveNewFile(jsonPath);
                BatchPathPolicy.ReserveNewFile(logPath);

                WriteBatchCsvHeader(csvPath);

                List<BatchFileResult> results = new List<BatchFileResult>();
                // Every plan gets a results row with initial retry evidence. Rows that are already
                // final (done, unopened, deferred) get their terminal phase and go to the CSV now.
                // Runnable rows go to the CSV only once processed or cancelled, so a run that ends
                // normally or is cancelled lists each plan in the CSV once.
                foreach (BatchFilePlan p in plans)
                {
                    string statusText = p.AlreadyDone ? "已翻跳过"
                        : p.OpenFailed ? "失败"
                        : p.DeferredCharLimit ? "延后(字符上限)"
                        : "未处理(待执行)";
                    string code = p.AlreadyDone ? "already_translated"
                        : p.OpenFailed ? "prescan_open_failed"
                        : p.DeferredCharLimit ? "deferred_char_limit"
                        : string.Empty;
                    BatchFileResult planned = new BatchFileResult { FileName = p.RelativePath, Status = statusText, ErrorCode = code };
                    planned.RetryEvidence = BatchRetryEvidence.CreateInitial(stamp, p.RelativePath);
                    if (p.OpenFailed || p.AlreadyDone || p.DeferredCharLimit)
                    {
                        planned.RetryEvidence = BatchPathPolicy.AdvanceEvidence(planned.RetryEvidence, e =>
                        {
                            e.phase = p.AlreadyDone ? "completed"
                                : p.DeferredCharLimit ? "deferred" : "failed";
                        });
                    }
                    results.Add(planned);
                    if (p.OpenFailed || p.AlreadyDone || p.DeferredCharLimit)
                    {
                        AppendBatchCsvRow(csvPath, planned);
                    }
                }
                // The full plan is on disk before any drawing is opened.
                WriteBatchJson(jsonPath, folder, stamp, options, results, false);

                bool userBreak = false;
                int done = 0, okCount = 0, totalPoints = 0;
                long totalItems = 0;
                DateTime runStart = DateTime.Now;

                // The progress meter and the saved MODEMACRO value are both optional. Failure to
                // create them only disables them, and the finally block below puts MODEMACRO back.
                Autodesk.AutoCAD.Runtime.ProgressMeter pm = null;
                string oldMM = null;
                try
                {
                    pm = new Autodesk.AutoCAD.Runtime.ProgressMeter();
                    pm.Start("墨鼠批量翻译");
                    pm.SetLimit(runnable);
                    try { oldMM = Convert.ToString(Autodesk.AutoCAD.ApplicationServices.Core.Application.GetSystemVariable("MODEMACRO")); } catch { }
                }
                catch { pm = null; }

                try
                {
                    if (_batchProgress != null) _batchProgress.StartProgress(runnable);
                    // The execution loop reuses the prescan order, so files are translated in the
                    // same sorted order in which they were priced.
                    foreach (BatchFilePlan p in plans)
                    {
                        // 已翻跳过 / 打不开 / 字符上限延后：不放入执行循环
                        if (p.AlreadyDone || p.OpenFailed || p.DeferredCharLimit) continue;

                        // ESC is polled only between drawings, so a drawing already being
                        // translated finishes before the loop stops.
                        bool userBreakGlobal = false;
                        try { userBreakGlobal = Autodesk.AutoCAD.DatabaseServices.HostApplicationServices.Current.UserBreak(); } catch { userBreakGlobal = false; }
                        if (userBreakGlobal)
                        {
                            userBreak = true;
                            BWrite(ed, "\n[墨鼠CAD-批量] 检测到 ESC，当前张收尾后停止（已翻不丢）。\n");
                            break;
                        }

                        DateTime fileStart = DateTime.Now;
                        if (_batchProgress != null)
                        {
                            _batchProgress.Update(p.FileName, "正在读取图纸", done);
                        }

                        // The row is found by relative path, ignoring case, which is how the
                        // planned rows were keyed. A missing row throws instead of translating a
                        // file that has no report row.
                        int reportIndex = results.FindIndex(x => string.Equals(
                            x.FileName, p.RelativePath, StringComparison.OrdinalIgnoreCase));
                        if (reportIndex < 0) throw new InvalidOperationException("MISSING_BATCH_RESULT");
                        // Write a durable "in progress" marker BEFORE opening/sending.
                        // If an external crash terminates AutoCAD immediately afterwards,
                        // the CSV+JSON already contain a non-success state instead of
                        // falsely leaving the file untracked.
                        results[reportIndex].Status = "进行中(需核查)";
                        if (results[reportIndex].RetryEvidence == null)
                        {
                            results[reportIndex].RetryEvidence = BatchRetryEvidence.CreateInitial(
                                stamp, p.RelativePath);
                        }
                        results[reportIndex].RetryEvidence = BatchPathPolicy.AdvanceEvidence(
                            results[reportIndex].RetryEvidence, e =>
                            {
                                e.phase = "before_translation";
                                e.submission = "not_started";
                                e.persistence = "not_started";
                                e.cancel = "not_applicable";
                                e.receipt = "not_applicable";
                                e.journal_cleanup = "not_applicable";
                                e.job_id = null;
                            });
                        WriteBatchJson(jsonPath, folder, stamp, options, results, false);
                        BatchFileResult living = results[reportIndex];
                        // Every evidence step from TranslateOneDrawing advances the living row and
                        // rewrites the whole JSON report. A failed write is wrapped so that it
                        // escapes the per-file catch below and ends the loop, instead of being
                        // recorded as an ordinary file failure.
                        Action<Action<BatchRetryEvidence>> updateFileEvidence = mutate =>
                        {
                            living.RetryEvidence = BatchPathPolicy.AdvanceEvidence(
                                living.RetryEvidence, mutate);
                            try
                            {
                                WriteBatchJson(jsonPath, folder, stamp, options, results, false);
                            }
                            catch (Exception writeEx)
                            {
                                throw new BatchEvidenceWriteException(writeEx);
                            }
                        };
                        BatchFileResult fr;
                        // Other exceptions, such as the existing-output IOException below, become
                        // a failed row carrying the exception message, and the loop moves on to
                        // the next drawing.
                        try
                        {
                            string relPath = BatchPathPolicy.RelativeInput(folder, p.FilePath);
                            string outDirEffective = outDir;
                            // Without autoSave, the output path mirrors the file's relative
                            // location under the run folder. An existing file or directory at that
                            // path marks the drawing failed before it is opened.
                            if (!autoSave)
                            {
                                string cand = BatchPathPolicy.OutputPath(folder, p.FilePath, outDir);
                                outDirEffective = Path.GetDirectoryName(cand);
                                Directory.CreateDirectory(outDirEffective);
                                BatchPathPolicy.RejectReparse(outDirEffective);
                                if (File.Exists(cand) || Directory.Exists(cand))
                                {
                                    throw new IOException("OUTPUT_ALREADY_EXISTS: " + cand);
                                }
                            }

                            fr = TranslateOneDrawing(p.FilePath, options, configHash, autoSave, outDirEffective, ed, baseDoc, updateFileEvidence);
                            fr.FileName = relPath;
                            // The result keeps the living evidence if TranslateOneDrawing returned
                            // a result without its own.
                            if (fr.RetryEvidence == null) fr.RetryEvidence = living.RetryEvidence;
                        }
                        catch (BatchEvidenceWriteException) { throw; }
                        catch (Exception ex)
                        {
                            updateFileEvidence(e => e.phase = "failed");
                            fr = new BatchFileResult
                            {
                                FileName = p.RelativePath,
                                Status = "失败",
                                ErrorCode = "path_safety:" + ex.Message,
                                RetryEvidence = living.RetryEvidence
                            };
                        }
                        fr.ElapsedSec = (DateTime.Now - fileStart).TotalSeconds;

                        // 恢复接收键盘焦点 / 活动文档
                        try { Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument = baseDoc; } catch { }
                        // The planned row is replaced by the real result, saved to JSON and then
                        // appended to the CSV, so both reports carry the final state.
                        results[reportIndex] = fr;
                        WriteBatchJson(jsonPath, folder, stamp, options, results, false);

                        AppendBatchCsvRow(csvPath, fr);

                        done++;
                        if (_batchProgress != null) _batchProgress.Update(p.FileName, fr.Status ?? "本张处理结束", done);

                        totalItems += fr.SourceCount;
                        // Only statuses starting with the success prefix add to okCount and
                        // totalPoints, so points from partial or failed files are left out of the
                        // total.
                        if (fr.Status != null && fr.Status.StartsWith("成功", StringComparison.Ordinal))
                        {
                            okCount++;
                            totalPoints += fr.Points;
                        }

                        try
                        {
                            if (pm != null) pm.MeterProgress();
                            double elapsed = (DateTime.Now - runStart).TotalSeconds;
                            // Example: after the third of ten runnable files the status line reads
                            // 3/10 together with the elapsed time.
                            string msg = string.Format("墨鼠批量 {0}/{1} 已用{2}（阶段与参考剩余时间见进度窗口）", done, runnable, FormatDuration(elapsed));
                            Autodesk.AutoCAD.ApplicationServices.Core.Application.SetSystemVariable("MODEMACRO", msg);
                        }
                        catch { }

                        BWrite(ed, string.Format(
                            "\n[墨鼠CAD-批量] [{0}/{1}] {2}：{3}{4}\n",
                            done, runnable, fr.FileName, fr.Status,
                            string.IsNullOrEmpty(fr.ErrorCode) ? string.Empty : "（" + fr.ErrorCode + "）"));
                    }
                }
                finally
                {
                    try
                    {
                        if (pm != null)
                        {
                            pm.Stop();
                            pm.Dispose();
                        }
                    }
                    catch { }
                    // A plain dot is written back when the old MODEMACRO value could not be read.
                    try { Autodesk.AutoCAD.ApplicationServices.Core.Application.SetSystemVariable("MODEMACRO", oldMM ?? "."); } catch { }
                }

                // 取消时未开始的文件也进入重试清单；之前写下的“已翻”JSON不会被覆盖。
                if (userBreak)
                {
                    // After ESC, only rows still in the planned state are marked cancelled.
                    // Finished rows and the file finished after the break keep their real results.
                    foreach (BatchFileResult r in results.Where(x => x.Status == "未处理(待执行)"))
                    {
                        r.Status = "未处理(已取消)";
                        r.ErrorCode = "batch_canceled_before_file";
                        if (r.RetryEvidence == null) r.RetryEvidence = BatchRetryEvidence.CreateInitial(stamp, r.FileName);
                        r.RetryEvidence = BatchPathPolicy.AdvanceEvidence(r.RetryEvidence, e =>
                        {
                            e.phase = "failed";
                            e.submission = "not_started";
                            e.persistence = "not_started";
                            e.cancel = "not_applicable";
                            e.receipt = "not_applicable";
                            e.journal_cleanup = "not_applicable";
                            e.job_id = null;
                        });
                        AppendBatchCsvRow(csvPath, r);
                    }
                }

                // The final JSON is marked complete only when the run was not cancelled. The text
                // log records the summed points of the successful files.
                WriteBatchJson(jsonPath, folder, stamp, options, results, !userBreak);
                WriteBatchTxt(logPath, folder, stamp, options, results, totalPoints);

                int totalApplied = results.Sum(r => r.AppliedCount);

                StringBuilder result = new StringBuilder();
                // Results are grouped by the category derived from status and error code and
                // printed as category and count pairs. For example, two successes and one deferral
                // print as two pairs.
                string[] summaryValues = results.GroupBy(r =>
                {
                    return BatchPathPolicy.ResultCategory(r.Status, r.ErrorCode);
                }).Select(g => g.Key + " " + g.Count().ToString()).ToArray();
                result.AppendLine("文件：" + string.Join("，", summaryValues));
                result.AppendLine(string.Format("有效原文 {0} 条，写回 {1} 条，总积分 {2}",
                    totalItems, totalApplied, totalPoints));
                result.AppendLine(string.Format("报表：{0}", Path.GetFileName(csvPath)));
                result.AppendLine(autoSave
                    ? "保存方式：原图位置覆盖保存，原文备份与原图同目录。"
                    : string.Format("输出目录：{0}", outDir));
                if (results.Any(r =>
                {
                    string category = BatchPathPolicy.ResultCategory(r.Status, r.ErrorCode);
                    return category != "成功";
                }))
                {
                    result.AppendLine("各文件状态与原因详见报表；回执待核查或部分成功请勿直接重复翻译。");
                }
                try
                {
                    if (_batchProgress != null && _batchProgress.IsAvailable)
                    {
                        // complete only after every probable/partial remote request and
                        // receipt handling has finished and the report is on disk
                        _batchProgress.Complete(
                            userBreak ? "批量翻译已取消"
                                : results.Any(r =>
                                {
                                    // Already-done and deferred files don't count as problems, so
                                    // a run with only those besides successes still reports full
                                    // completion.
                                    string category = BatchPathPolicy.ResultCategory(r.Status, r.ErrorCode);
                                    return category != "成功" && category != "已翻跳过" && category != "延后";
                                })
                                    ? "批量翻译结束（请查看报表）"
                                    : "批量翻译完成",
                            result.ToString().TrimEnd(), csvPath, folder,
                            TimeSpan.FromMinutes(10));
                    }
                }
                catch { }
                // The field is cleared even if Complete threw, because the catch above absorbs any
                // error.
                _batchProgress = null;

                BWrite(ed, string.Format(
                    "\n[墨鼠CAD-批量] 结束：{0}；有效原文={1}，写回={2}，总积分={3}。报表：{4}\n",
                    string.Join("，", summaryValues), totalItems, totalApplied, totalPoints, csvPath));
            }, reportError =>
            {
                // On a report or output failure, the handler logs the message, disposes the window
                // created before the run and clears the field, so no window reference outlives the
                // batch.
                BWrite(ed, "\n[墨鼠CAD-批量] 报表或输出准备失败，已停止后续图纸。"
                    + "已执行图纸和积分回执请先核查，勿直接重复翻译："
                    + reportError.Message + "\n");
                if (batchWindow != null)
                {
                    try { batchWindow.Dispose(); } catch { }
                }
                _batchProgress = null;
            });
        }
    }
}
