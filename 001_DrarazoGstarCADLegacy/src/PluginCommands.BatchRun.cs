/*
 * Runs a batch translation of every drawing in a chosen folder in three phases: collect options,
 * do a read-only prescan of each file to estimate characters and points, then open, translate and
 * save each runnable file in turn. The prescan builds one plan per file and keeps running
 * character and point totals. A single confirmation is shown before any translation starts. The
 * execution phase keeps a list of results in step with the plans and rewrites the JSON report
 * after each state change, so an interrupted run still leaves a record. The shared
 * `_batchProgress` field holds the progress window and is reset to null on every exit path.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO.Compression;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Data;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms;
using Gssoft.Gscad.Runtime;
using Gssoft.Gscad.ApplicationServices;
using Gssoft.Gscad.EditorInput;
using Gssoft.Gscad.DatabaseServices;
using Gssoft.Gscad.Geometry;
using Gssoft.Gscad.Colors;
using Gssoft.Gscad.Windows;
using Gscad = Gssoft.Gscad;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using Drarazo.Core;
using Drarazo.Core.Network;
using Drarazo.Core.Processing;

namespace Drarazo.GstarCAD.Legacy;

public partial class PluginCommands
{
    // ------------------------------------------------------------------
    // 11. 批量翻译（MSCADPBATCH）：合规的只读预扫 → 确认 → 逐张独立翻译
    // ------------------------------------------------------------------
    // 程序逐张打开图纸，用同一份选项只读预扫估价（不写回、不起草稿，零源文件改动）；
    // 确认后逐张打开翻译并保存（覆盖或输出到副本子文件夹，两种模式都不改原图文件名）。
    // 积分：逐张独立计算每张图的量——同一串文字在同一张图中只计费一次（按有效原文去重），每张图单独阶梯计价
    // （前3,000字每100字1积分，3,000-20,000字每1,000字1积分，20,000字以上每5,000字1积分）。
    // ------------------------------------------------------------------
    private void BatchTranslateCore(Gscad.ApplicationServices.Document baseDoc, Gscad.EditorInput.Editor ed)
    {
        // 1) 选择文件夹
        string folder = null;
        // The dialog is disposed on leaving this block; cancelling it ends the command before
        // anything is logged or scanned.
        using (var fbd = new System.Windows.Forms.FolderBrowserDialog())
        {
            fbd.Description = "选择待批量翻译的文件夹（含 *.dwg）";
            if (fbd.ShowDialog() != System.Windows.Forms.DialogResult.OK) return;
            folder = fbd.SelectedPath;
        }
        // Guards against an empty selection and against a folder that disappeared between picking
        // and use.
        if (string.IsNullOrEmpty(folder) || !System.IO.Directory.Exists(folder)) return;

        // 2) 选项窗口
        var optWin = new BatchOptionsWindow("墨鼠CAD · 批量翻译选项", true, true);
        // ShowModal returns a nullable bool, so comparing to true treats both false and null
        // (window closed) as cancel.
        var ok = BrandDialog.ShowModal(optWin);
        if (ok != true) { BWrite(ed, "\n[墨鼠CAD-批量] 用户已取消。\n"); return; }
        // The four flags are copied out once here, and the rest of the batch reads only these
        // copies.
        bool includeSub = optWin.IncludeSub;
        bool overwrite = optWin.Overwrite;
        bool retryOnly = optWin.RetryOnly;
        bool autoSave = optWin.AutoSave;

        var win = new TranslationSettingsWpfWindow();
        var ok2 = BrandDialog.ShowModal(win);
        if (ok2 != true) { BWrite(ed, "\n[墨鼠CAD-批量] 用户已取消。\n"); return; }
        var options = win.Options;
        var enterprise = EnterpriseSettings.Load();
        // In enterprise local-only mode the local glossary is forced on; the same mode also lets
        // the run pass the terms check below.
        if (options != null && enterprise.Enabled && enterprise.LocalOnly) options.EnableLocalGlossary = true;
        // A null options object always stops the run. Otherwise it needs accepted terms, or
        // enterprise enabled with local-only.
        if (options == null || (!options.TermsAccepted && !(enterprise.Enabled && enterprise.LocalOnly)))
        {
            BWrite(ed, "\n[墨鼠CAD-批量] ❌ 尚未同意《用户协议与隐私说明》，批量已终止。\n");
            return;
        }
        // Per-drawing confirmation is turned off because the batch asks once, with totals, before
        // translating.
        options.NeverPromptConfirm = true; // 批量模式不弹单张确认
        // The hash is computed once and passed both to PrescanFile and to TranslateOneDrawing, so
        // both phases use the same settings fingerprint.
        string configHash = BuildBatchConfigHash(options);

        // 3) 列出 dwg
        var names = EnumerateBatchInputs(folder, includeSub);
        // 稳定排序
        names.Sort(StringComparer.OrdinalIgnoreCase);
        // Returns before any window is created, so no progress window needs disposing on this
        // path.
        if (names.Count == 0) { BWrite(ed, "\n[墨鼠CAD-批量] 文件夹内没有 *.dwg，结束。\n"); return; }
        if (retryOnly)
        {
            HashSet<string> failed;
            // If the previous failure list cannot be read, the batch stops rather than falling
            // back to translating every file.
            try { failed = ReadLastFailedSet(folder, names); }
            catch (System.Exception rex)
            {
                BWrite(ed, "\n[墨鼠CAD-批量] 无法安全确定重试对象，已停止：" + rex.Message + "\n");
                return;
            }
            // The match uses batch-relative paths, so a file counts as a retry target only if its
            // path relative to this folder matches a recorded failure. `failed.Count` and
            // `names.Count` can differ when recorded files no longer exist.
            names = names.Where(f => failed.Contains(BatchPathPolicy.RelativeInput(folder, f))).ToList();
            BWrite(ed, $"\n[墨鼠CAD-批量] 重试模式：上次失败 {failed.Count} 张，本次 {names.Count} 张。\n");
            if (names.Count == 0) return;
        }
        // The file limit is checked after retry filtering, so it counts only the files this run
        // would actually touch.
        if (BatchTranslationLimits.ExceedsFileLimit(names.Count))
        {
            string fileLimitNotice = BatchTranslationLimits.FileLimitUserMessage(names.Count);
            BWrite(ed, "\n[墨鼠CAD-批量] " + fileLimitNotice.Replace("\n", " ") + "\n");
            BrandMessageBox.Show(fileLimitNotice, "墨鼠 CAD · 批量翻译上限", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.None);
            return;
        }

        // 4) 预处理：逐张只读预扫（不写回、不起草稿）估价。
        //    已翻图纸直接跳过；预扫失败的图纸单独记录、继续处理其他图纸。
        BWrite(ed, "\n[墨鼠CAD-批量] 第一步只读预扫估价（不修改任何文件），开翻前会二次确认...");
        // `plans` receives one entry per input file, in sorted order. The integers accumulate only
        // over plans admitted under the character limit.
        var plans = new List<BatchFilePlan>();
        int totalPoints = 0, totalStdPoints = 0, alreadyDone = 0;
        int plannedChars = 0;
        int deferredByCharLimit = 0;
        bool characterLimitReached = false;
        BatchProgressWindow batchWindow = null;
        // The progress window is optional. If it cannot be created, progress goes to the command
        // line and confirmation falls back to a Y/N prompt.
        try
        {
            // 进度/确认窗口
            batchWindow = new BatchProgressWindow(names.Count);
        }
        catch (System.Exception winEx)
        {
            // Only the exception type name is logged here, not its message.
            BWrite(ed, "\n[墨鼠CAD-批量] 进度窗口未能打开：" + winEx.GetType().Name);
        }
        // Published to the shared field so code outside this method can report progress into the
        // same window.
        _batchProgress = batchWindow;
        try
        {
            foreach (var f in names)
            {
                if (batchWindow != null)
                    batchWindow.Update(System.IO.Path.GetFileName(f), "正在只读预扫描与估价", plans.Count);
                // PrescanFile reads the drawing without writing back, and reports whether it is
                // already translated, could not be opened, or how many billable characters and
                // points it carries.
                var plan = PrescanFile(f, options, configHash, overwrite);
                // The relative path becomes the key that later ties each plan to its result row
                // and to retry lists.
                plan.RelativePath = BatchPathPolicy.RelativeInput(folder, f);
                if (!plan.AlreadyDone && !plan.OpenFailed)
                {
                    // 字符上限与积分结算必须看到同一份规划集；整文件延后，不截断、不结算。
                    if (characterLimitReached
                        || BatchTranslationLimits.ShouldStopAddingFiles(plannedChars, plan.BillableChars))
                    {
                        plan.DeferredCharLimit = true;
                        deferredByCharLimit++;
                        characterLimitReached = true;
                        BWrite(ed, $"\n[墨鼠CAD-批量预扫] {plan.FileName}：本批有效字符已达上限，留给下一批。\n");
                    }
                    else
                    {
                        // Characters and points are added only for admitted files, so the
                        // confirmation totals describe exactly the set that will run.
                        plannedChars += plan.BillableChars;
                        totalPoints += plan.EstPoints;
                        totalStdPoints += plan.StandardPoints;
                    }
                }
                // Every plan is kept, including failed, done and deferred ones, so the result list
                // built later covers all files.
                plans.Add(plan);
                if (batchWindow != null) batchWindow.Update(plan.FileName, "本张预扫描结束", plans.Count);
                if (!string.IsNullOrEmpty(plan.BlockSkipSummary))
                    BWrite(ed, $"\n[墨鼠CAD-批量预扫] {plan.FileName}：{plan.BlockSkipSummary}\n");
                // Already-translated files are counted whether or not they were opened for
                // costing.
                if (plan.AlreadyDone) alreadyDone++;
            }
        }
        catch (System.Exception planEx)
        {
            // Any prescan exception aborts the whole batch before any translation starts, so
            // nothing has been charged. The window is released here because later cleanup is
            // skipped.
            BWrite(ed, "\n[墨鼠CAD-批量] 预扫描异常，已停止：" + planEx.GetType().Name + "；未产生任何积分变动。\n");
            if (batchWindow != null) batchWindow.Dispose();
            _batchProgress = null;
            return;
        }
        if (deferredByCharLimit > 0)
        {
            // The first argument counts the admitted plans: not done, opened, and not deferred.
            var charNotice = BatchTranslationLimits.CharLimitUserMessage(
                plans.Count(p => !p.AlreadyDone && !p.OpenFailed && !p.DeferredCharLimit),
                deferredByCharLimit,
                plannedChars);
            BWrite(ed, "\n[墨鼠CAD-批量] " + charNotice.Replace("\n", " ") + "\n");
            BrandMessageBox.Show(charNotice, "墨鼠 CAD · 批量翻译上限", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.None);
        }
        // Runnable means opened successfully, not already translated, and not deferred. This
        // filter is repeated for every count and sum that follows.
        int runnableCount = plans.Count(p => !p.AlreadyDone && !p.OpenFailed && !p.DeferredCharLimit);
        // Counts admitted files whose estimate was flagged approximate, which triggers the warning
        // below.
        int approxCount = plans.Count(p => !p.AlreadyDone && !p.OpenFailed && !p.DeferredCharLimit && p.EstimateApproximate);
        BWrite(ed, $"\n[墨鼠CAD-批量] 共 {names.Count} 张：待翻 {runnableCount}，已翻跳过 {alreadyDone}，打不开 {plans.Count(p => p.OpenFailed)}，字符上限延后 {deferredByCharLimit}；预估总积分约 {totalPoints}（按标准价约 {totalStdPoints}）；本批有效字符约 {plannedChars}。");
        BWrite(ed, "\n[墨鼠CAD-批量] 每张图单独按去重后的有效字符阶梯计价：前 3,000 字每 100 字 1 积分，3,000–20,000 字每 1,000 字 1 积分，20,000 字以上每 5,000 字 1 积分；每张图以开翻前的服务端报价为准。");
        if (approxCount > 0)
            BWrite(ed, $"\n[墨鼠CAD-批量] 注意：{approxCount} 张图无法精确估价，上述预估含近似值，请以逐张报价为准。");

        // When nothing can run, only the files that failed to open are recorded. Already-done
        // files are left out of this report.
        if (runnableCount == 0)
        {
            // 分诊记录：全部打不开/已翻时仍写报表与重试清单，便于只重试失败张。
            if (plans.Any(p => p.OpenFailed))
            {
                try
                {
                    // The timestamp plus a GUID keeps the report names of two runs in the same
                    // second apart.
                    string batStamp0 = DateTime.Now.ToString("yyyyMMdd-HHmmss") + "-" + Guid.NewGuid().ToString("N");
                    string csvPath0 = System.IO.Path.Combine(folder, "DRARAZO_BATCH_" + batStamp0 + ".csv");
                    string jsonPath0 = System.IO.Path.Combine(folder, "DRARAZO_BATCH_" + batStamp0 + ".json");
                    // The JSON path is reserved before any report content is written.
                    BatchPathPolicy.ReserveNewFile(jsonPath0);
                    WriteBatchCsvHeader(csvPath0);
                    // Each failed-open file becomes a failed row with the `prescan_open_failed`
                    // code.
                    var results0 = plans.Where(p => p.OpenFailed).Select(p => new BatchFileResult { FileName = p.RelativePath, Status = "失败", ErrorCode = "prescan_open_failed" }).ToList();
                    foreach (var rr0 in results0) AppendBatchCsvRow(csvPath0, rr0);
                    // Passes `finished: true` because no translation phase follows on this path.
                    WriteBatchJson(jsonPath0, folder, batStamp0, options, results0, finished: true);
                    BWrite(ed, "\n[墨鼠CAD-批量] 打不开的图纸已记录，可在排除原因后重试：" + jsonPath0 + "\n");
                }
                catch (System.Exception rwex)
                {
                    // A failure to write these reports is only logged; the command still ends
                    // normally below.
                    BWrite(ed, "\n[墨鼠CAD-批量] 未能记录预扫描失败：" + rwex.Message + "\n");
                }
            }
            BWrite(ed, "\n[墨鼠CAD-批量] 无待翻图纸，结束。\n");
            if (batchWindow != null) batchWindow.Dispose();
            _batchProgress = null;
            return;
        }

        // 4.5 开翻前统一确认（避免执行中反复弹框）
        int skippedAttrTotal = plans.Where(p => !p.AlreadyDone && !p.OpenFailed && !p.DeferredCharLimit)
            .Sum(p => p.SkippedAttributeCount);
        int skippedAttrDefTotal = plans.Where(p => !p.AlreadyDone && !p.OpenFailed && !p.DeferredCharLimit)
            .Sum(p => p.SkippedAttributeDefinitionCount);
        string confirmCaption = "确认开始批量翻译？";
        var detailBuilder = new StringBuilder();
        detailBuilder.AppendLine($"共 {names.Count} 张：待翻 {runnableCount}，已翻跳过 {alreadyDone}，打不开 {plans.Count(p => p.OpenFailed)}，字符上限延后 {deferredByCharLimit}");
        // The limit shown here is the literal in this line, not a value read from
        // BatchTranslationLimits.
        detailBuilder.AppendLine($"本批有效字符约 {plannedChars:N0}（上限 {2000000:N0}）");
        detailBuilder.AppendLine($"预估总积分约 {totalPoints}（按标准价约 {totalStdPoints}）");
        if (skippedAttrTotal > 0 || skippedAttrDefTotal > 0)
            detailBuilder.AppendLine($"已跳过块属性 {skippedAttrTotal} 条、属性定义 {skippedAttrDefTotal} 条（常量/字段/外参/锁定、超长或不安全多行或不安全对象，不计费）");
        var footerBuilder = new StringBuilder();
        footerBuilder.AppendLine("每张图单独阶梯计价，相同文字只计一次：前 3,000 字每 100 字 1 积分，3,000–20,000 字每 1,000 字 1 积分，20,000 字以上每 5,000 字 1 积分。");
        footerBuilder.AppendLine("按实际成功写回的条目结算，未交付部分释放；运行中可随时看进度窗口。");
        footerBuilder.AppendLine("替换模式下护栏内的块属性（含安全多行）会参与翻译；双语模式、属性定义与未过护栏的多行仍跳过。");
        footerBuilder.AppendLine("批量会翻译共享动态块定义中的文字，共用该定义的其他块也会一起变化；无法安全核验的块会跳过。");
        if (deferredByCharLimit > 0)
            footerBuilder.AppendLine("字符上限延后的文件不会在本批翻译，请下一批再提交或联系企业版。");
        // `go` stays null when there is no usable window or when AskConfirmation gives no answer,
        // and that null selects the command-line prompt.
        bool? go = null;
        if (batchWindow != null && batchWindow.IsAvailable)
        {
            // The window waits at most the 30-minute span passed here for a choice.
            go = batchWindow.AskConfirmation(confirmCaption,
                detailBuilder.ToString().TrimEnd(), footerBuilder.ToString().TrimEnd(), TimeSpan.FromMinutes(30));
        }
        bool proceed;
        if (go.HasValue)
        {
            // A definite answer from the window is final; the command-line prompt is used only
            // when there is none.
            proceed = go.Value;
            BWrite(ed, go.Value ? "\n[墨鼠CAD-批量] 已在确认窗口确认开始。\n" : "\n[墨鼠CAD-批量] 已在确认窗口取消。\n");
        }
        else
        {
            if (batchWindow != null) BWrite(ed, "\n[墨鼠CAD-批量] 确认窗口不可用，回退命令行确认。\n");
            string skipAttrNote = skippedAttrTotal > 0 || skippedAttrDefTotal > 0 ? $" 已跳过块属性{skippedAttrTotal}条、属性定义{skippedAttrDefTotal}条（不计费）。" : string.Empty;
            // The fallback prompt repeats the same counts and totals as the window text in a
            // single line.
            proceed = AskExplicitBatchYes(ed, $"\n共 {names.Count} 张：待翻 {runnableCount}，已翻跳过 {alreadyDone}，打不开 {plans.Count(p => p.OpenFailed)}，字符上限延后 {deferredByCharLimit}。预估总积分约 {totalPoints}（每张图单独阶梯计价，按标准价约 {totalStdPoints}）。{skipAttrNote}确认开始批量翻译？[Y/N]");
        }
        if (!proceed)
        {
            // Cancelling here also happens before any translation, so no points have moved.
            BWrite(ed, "\n[墨鼠CAD-批量] 用户已取消，未产生任何积分变动。\n");
            if (batchWindow != null) batchWindow.Dispose();
            _batchProgress = null;
            return;
        }

        // 5) 逐张独立翻译并保存
        BatchPathPolicy.RunWithFailureHandler(() =>
        {
            // 逐张结果：CSV 表格 + JSON（含输出目录/时间戳）+ TXT 摘要
            string batStamp = DateTime.Now.ToString("yyyyMMdd-HHmmss") + "-" + Guid.NewGuid().ToString("N");
            // The output folder name uses the same stamp as the report files, so one run's outputs
            // and reports pair up.
            string outDir = System.IO.Path.Combine(folder, "DRARAZO_OUT_" + batStamp);
            // Reparse points are rejected both before and after the folder is created exclusively,
            // so the folder found afterwards is the one just made.
            BatchPathPolicy.RejectReparse(outDir);
            BatchPathPolicy.CreateExclusiveDirectory(outDir);
            BatchPathPolicy.RejectReparse(outDir);
            string csvPath = System.IO.Path.Combine(folder, "DRARAZO_BATCH_" + batStamp + ".csv");
            string jsonPath = System.IO.Path.Combine(folder, "DRARAZO_BATCH_" + batStamp + ".json");
            string txtPath = System.IO.Path.Combine(folder, "DRARAZO_BATCH_" + batStamp + ".txt");
            // The JSON and TXT paths are reserved up front; the CSV is created with its header now
            // and grows one row at a time.
            BatchPathPolicy.ReserveNewFile(jsonPath);
            BatchPathPolicy.ReserveNewFile(txtPath);
            WriteBatchCsvHeader(csvPath);

            var results = new List<BatchFileResult>();
            // One result row is created per plan, in plan order, before any file runs, so the JSON
            // always lists the whole batch.
            foreach (var p in plans)
            {
                // Example: a deferred plan gets the deferred status and `deferred_char_limit`
                // code, while a runnable plan gets a pending status and an empty code.
                string initStatus = p.AlreadyDone ? "已翻跳过"
                    : p.OpenFailed ? "失败"
                    : p.DeferredCharLimit ? "延后(字符上限)"
                    : "未处理(待执行)";
                string initCode = p.AlreadyDone ? "already_translated"
                    : p.OpenFailed ? "prescan_open_failed"
                    : p.DeferredCharLimit ? "deferred_char_limit"
                    : string.Empty;
                var pre = new BatchFileResult { FileName = p.RelativePath, Status = initStatus, ErrorCode = initCode };
                pre.RetryEvidence = BatchRetryEvidence.CreateInitial(batStamp, p.RelativePath);
                // Rows whose outcome is already settled move their retry evidence straight to a
                // final phase: completed, deferred or failed.
                if (p.OpenFailed || p.AlreadyDone || p.DeferredCharLimit)
                {
                    pre.RetryEvidence = BatchPathPolicy.AdvanceEvidence(pre.RetryEvidence, e =>
                        e.phase = p.AlreadyDone ? "completed" : p.DeferredCharLimit ? "deferred" : "failed");
                }
                results.Add(pre);
                // 只把「预扫结果确定」的行先写入 CSV（已翻/打不开/字符上限延后）
                if (p.OpenFailed || p.AlreadyDone || p.DeferredCharLimit) AppendBatchCsvRow(csvPath, pre);
            }
            // The JSON is written unfinished before the first file, so a crash leaves a report
            // that lists the pending rows.
            WriteBatchJson(jsonPath, folder, batStamp, options, results, finished: false);

            bool cancelled = false;
            int okCount = 0, totalPointsSum = 0;
            long totalApplied = 0;
            int doneCount = 0;
            DateTime batchStart = DateTime.Now;
            ProgressMeter pm = null;
            string oldBusy = null;
            try
            {
                // The progress meter and the saved MODEMACRO value are best effort. A meter that
                // fails to start is nulled, and the loop just skips it.
                pm = new ProgressMeter();
                pm.Start("墨鼠批量翻译");
                pm.SetLimit(runnableCount);
                try { oldBusy = Convert.ToString(Gscad.ApplicationServices.Core.Application.GetSystemVariable("MODEMACRO")); } catch { }
            }
            catch { pm = null; }
            try
            {
                if (_batchProgress != null) _batchProgress.StartProgress(runnableCount);
                foreach (var p in plans)
                {
                    // Only runnable plans are processed; the result rows of the others were
                    // completed above.
                    if (p.AlreadyDone || p.OpenFailed || p.DeferredCharLimit) continue;
                    // 每张开始前检查 ESC：已翻完的保留
                    bool ud = false;
                    // ESC is checked only between files, so a file already in progress is never
                    // interrupted by this check.
                    try { ud = Gscad.DatabaseServices.HostApplicationServices.Current.UserBreak(); } catch { }
                    if (ud)
                    {
                        cancelled = true;
                        BWrite(ed, "\n[墨鼠CAD-批量] 检测到 ESC，当前张收尾后停止（已翻不丢）。\n");
                        break;
                    }
                    var fileStart = DateTime.Now;
                    if (_batchProgress != null) _batchProgress.Update(p.FileName, "正在读取图纸", doneCount);
                    // The row is found by relative path, ignoring case. A missing row throws,
                    // which abandons the rest of the batch through the outer handler.
                    int resultIndex = results.FindIndex(x => string.Equals(x.FileName, p.RelativePath, StringComparison.OrdinalIgnoreCase));
                    if (resultIndex < 0) throw new InvalidOperationException("MISSING_BATCH_RESULT");
                    // The row is marked as needing a check and its evidence is reset before work
                    // starts. The JSON is rewritten, so a crash during this file shows it as in
                    // progress.
                    results[resultIndex].Status = "进行中(需核查)";
                    if (results[resultIndex].RetryEvidence == null)
                        results[resultIndex].RetryEvidence = BatchRetryEvidence.CreateInitial(batStamp, p.RelativePath);
                    results[resultIndex].RetryEvidence = BatchPathPolicy.AdvanceEvidence(results[resultIndex].RetryEvidence, e =>
                    {
                        e.phase = "before_translation";
                        e.submission = "not_started";
                        e.persistence = "not_started";
                        e.cancel = "not_applicable";
                        e.receipt = "not_applicable";
                        e.journal_cleanup = "not_applicable";
                        e.job_id = null;
                    });
                    WriteBatchJson(jsonPath, folder, batStamp, options, results, finished: false);
                    var living = results[resultIndex];
                    // The callback given to TranslateOneDrawing advances this file's evidence and
                    // rewrites the JSON. A write failure is wrapped so the catch below can tell it
                    // apart from a file error.
                    Action<Action<BatchRetryEvidence>> advanceEvidence = mutator =>
                    {
                        living.RetryEvidence = BatchPathPolicy.AdvanceEvidence(living.RetryEvidence, mutator);
                        try { WriteBatchJson(jsonPath, folder, batStamp, options, results, finished: false); }
                        catch (System.Exception ex) { throw new BatchEvidenceWriteException(ex); }
                    };
                    // The path checks and the translation share one try, so a path error becomes a
                    // failed row for this file only and the loop moves on.
                    BatchFileResult r;
                    try
                    {
                        // 绝对路径用于路径安全；结果只记录批次相对路径。
                        string relativeInput = BatchPathPolicy.RelativeInput(folder, p.FilePath);
                        string fileOut = outDir;
                        // Without auto-save, the output keeps the input's relative position under
                        // the output folder. An existing file or folder at that path throws, so
                        // nothing is overwritten.
                        if (!autoSave)
                        {
                            string output = BatchPathPolicy.OutputPath(folder, p.FilePath, outDir);
                            fileOut = System.IO.Path.GetDirectoryName(output);
                            System.IO.Directory.CreateDirectory(fileOut);
                            BatchPathPolicy.RejectReparse(fileOut);
                            if (System.IO.File.Exists(output) || System.IO.Directory.Exists(output))
                                throw new System.IO.IOException("OUTPUT_ALREADY_EXISTS: " + output);
                        }
                        // TranslateOneDrawing receives the output folder chosen above and reports
                        // its stages through the evidence callback.
                        r = TranslateOneDrawing(p.FilePath, options, configHash, autoSave, fileOut, ed, baseDoc, advanceEvidence);
                        // The file name in the result is replaced with the relative path, so
                        // reports never record absolute paths.
                        r.FileName = relativeInput;
                        if (r.RetryEvidence == null) r.RetryEvidence = living.RetryEvidence;
                    }
                    catch (BatchEvidenceWriteException)
                    {
                        // An evidence write failure is rethrown, not recorded, and stops the
                        // batch, because the JSON can no longer be kept current.
                        throw;
                    }
                    catch (System.Exception fex)
                    {
                        // Any other exception records a failed phase, and its message goes into
                        // the error code with a `path_safety:` prefix.
                        advanceEvidence(e => e.phase = "failed");
                        r = new BatchFileResult { FileName = p.RelativePath, Status = "失败",
                            ErrorCode = "path_safety:" + fex.Message, RetryEvidence = living.RetryEvidence };
                    }
                    r.ElapsedSec = (DateTime.Now - fileStart).TotalSeconds;
                    // 文件结束后把激活文档切回原底图
                    try { Gscad.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument = baseDoc; } catch { }
                    // The finished result replaces the row in place, then the JSON is rewritten
                    // and the row is appended to the CSV, once per file.
                    results[resultIndex] = r;
                    WriteBatchJson(jsonPath, folder, batStamp, options, results, finished: false);
                    AppendBatchCsvRow(csvPath, r);
                    doneCount++;
                    if (_batchProgress != null) _batchProgress.Update(p.FileName, r.Status ?? "本张处理结束", doneCount);
                    // Source counts are added for every processed file, but points and the success
                    // count are added only for statuses that begin with the success marker.
                    totalApplied += r.SourceCount;
                    if (r.Status != null && r.Status.StartsWith("成功", StringComparison.Ordinal))
                    {
                        okCount++; totalPointsSum += r.Points;
                    }
                    try
                    {
                        // Meter and status-bar updates are cosmetic; their exceptions are
                        // swallowed so they cannot fail a file.
                        if (pm != null) pm.MeterProgress();
                        double sec = (DateTime.Now - batchStart).TotalSeconds;
                        string soFar = FormatDuration(sec);
                            // The status line shows files done, the total, and elapsed time
                            // formatted by FormatDuration.
                            string busyLine = $"墨鼠批量 {doneCount}/{runnableCount} 已用{soFar}（阶段与参考剩余时间见进度窗口）";
                        Gscad.ApplicationServices.Core.Application.SetSystemVariable("MODEMACRO", busyLine);
                    }
                    catch { }
                    BWrite(ed, $"\n[墨鼠CAD-批量] [{doneCount}/{runnableCount}] {r.FileName}：{r.Status}{(string.IsNullOrEmpty(r.ErrorCode) ? string.Empty : "（" + r.ErrorCode + "）")}\n");
                }
            }
            finally
            {
                // The finally block restores MODEMACRO even when the loop throws, using "." when
                // the old value could not be read.
                try { if (pm != null) { pm.Stop(); pm.Dispose(); } } catch { }
                try { Gscad.ApplicationServices.Core.Application.SetSystemVariable("MODEMACRO", oldBusy ?? "."); } catch { }
            }

            // 取消后：尚未开始的「未处理」行补记为「未处理(已取消)」并写进同一张表（不再单独另存 JSON）
            if (cancelled)
            {
                // After ESC, rows still pending get a cancelled status and code, and their
                // evidence records that nothing was submitted.
                foreach (var x in results.Where(x => x.Status == "未处理(待执行)"))
                {
                    x.Status = "未处理(已取消)";
                    x.ErrorCode = "batch_canceled_before_file";
                    if (x.RetryEvidence == null) x.RetryEvidence = BatchRetryEvidence.CreateInitial(batStamp, x.FileName);
                    x.RetryEvidence = BatchPathPolicy.AdvanceEvidence(x.RetryEvidence, e =>
                    {
                        e.phase = "failed";
                        e.submission = "not_started";
                        e.persistence = "not_started";
                        e.cancel = "not_applicable";
                        e.receipt = "not_applicable";
                        e.journal_cleanup = "not_applicable";
                        e.job_id = null;
                    });
                    // Cancelled rows were never written to the CSV before, so each is appended
                    // here exactly once.
                    AppendBatchCsvRow(csvPath, x);
                }
            }

            // 用完整结果集一次性替换逐张 JSON（取消尾项也在其中，避免半套旧结果）
            WriteBatchJson(jsonPath, folder, batStamp, options, results, finished: !cancelled);
            WriteBatchTxt(txtPath, folder, batStamp, options, results, totalPointsSum);

            // 6) 报告
            int totalQueued = results.Sum(r => r.AppliedCount);
            var summary = new System.Text.StringBuilder();
            // Rows are grouped by the category ResultCategory derives from status and error code,
            // and rendered as name and count pairs.
            var summaryCategories = results.GroupBy(r => BatchPathPolicy.ResultCategory(r.Status, r.ErrorCode)).Select(g => g.Key + " " + g.Count()).ToArray();
            summary.AppendLine("文件：" + string.Join("，", summaryCategories));
            summary.AppendLine($"有效原文 {totalApplied} 条，写回 {totalQueued} 条，总积分 {totalPointsSum}");
            summary.AppendLine($"报表：{System.IO.Path.GetFileName(csvPath)}");
            summary.AppendLine(autoSave ? "保存方式：原图位置覆盖保存，原文备份与原图同目录。" : $"输出目录：{outDir}");
            if (results.Any(r => BatchPathPolicy.ResultCategory(r.Status, r.ErrorCode) != "成功")) summary.AppendLine("各文件状态与原因详见报表；回执待核查或部分成功请勿直接重复翻译。");
            try
            {
                if (_batchProgress != null && _batchProgress.IsAvailable)
                {
                    // The title reports cancellation first. Otherwise any row outside success,
                    // skipped or deferred selects the "see report" title instead of the completed
                    // one.
                    _batchProgress.Complete(cancelled ? "批量翻译已取消" : (results.Any(r => BatchPathPolicy.ResultCategory(r.Status, r.ErrorCode) is not "成功" and not "已翻跳过" and not "延后") ? "批量翻译结束（请查看报表）" : "批量翻译完成"),
                        summary.ToString().TrimEnd(), csvPath, folder, TimeSpan.FromMinutes(10));
                }
            }
            catch { }
            // Cleared after the window has been handed its final summary, so later batches start
            // without a window.
            _batchProgress = null;

            BWrite(ed, $"\n[墨鼠CAD-批量] 结束：{string.Join("，", summaryCategories)}；有效原文={totalApplied}，写回={totalQueued}，总积分={totalPointsSum}。报表：{csvPath}\n");
        }, reportError =>
        {
            // Runs when report or output setup fails. It tells the user to check files already
            // processed before rerunning, and releases the window.
            BWrite(ed, "\n[墨鼠CAD-批量] 报表或输出准备失败，已停止后续图纸。已执行图纸和积分回执请先核查，勿直接重复翻译：" + reportError.Message + "\n");
            if (batchWindow != null) { try { batchWindow.Dispose(); } catch { } }
            _batchProgress = null;
        });
    }
}
