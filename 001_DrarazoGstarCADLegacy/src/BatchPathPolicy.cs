/*
 * Applies the path and retry rules for batch translation of .dwg drawings: it finds inputs under a
 * root, maps each one to an output path, and refuses reparse points on any path or ancestor it
 * touches. It also writes and reads JSON batch reports and decides from a previous report which
 * drawings may be translated again. Inputs flow from EnumerateInputs, keyed by RelativeInput, into
 * OutputPath, and staged results are committed with CommitStagedFile. Reports go through
 * SerializeBatchReport and WriteReportAtomically. On retry, FindLatestRetryReport picks a report
 * and ReadRetryReport validates it row by row, using ResolveFailedKey and TryAssessRetryEvidence,
 * to produce the set of relative keys. The class keeps no state beyond one constant.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
namespace Drarazo.GstarCAD.Legacy
{
    internal static class BatchPathPolicy
    {
        /// <summary>
        /// Report size cap in characters, 32 × 1024 × 1024 = 33,554,432. It serves both as the
        /// serializer's MaxJsonLength and as an explicit length check when a report is serialized
        /// and when it is read back.
        /// </summary>
        internal const int MaxBatchReportChars = 32 * 1024 * 1024;

        /// <summary>
        /// Directory.CreateDirectory succeeds silently when the directory already exists, but this
        /// Win32 call fails instead, and that is what makes CreateExclusiveDirectory exclusive.
        /// SetLastError lets the failure code reach Marshal.GetLastWin32Error.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool CreateDirectoryW(string path, IntPtr securityAttributes);

        /// <summary>
        /// Runs body and hands any exception to onFailure instead of letting it propagate. An
        /// exception thrown by onFailure itself still propagates.
        /// </summary>
        internal static void RunWithFailureHandler(Action body, Action<Exception> onFailure)
        {
            try { body(); }
            catch (Exception ex) { onFailure(ex); }
        }

        /// <summary>
        /// Creates path only if it does not exist yet. The parent is checked for reparse points
        /// before creation, and the new directory is checked again afterwards.
        /// </summary>
        internal static void CreateExclusiveDirectory(string path)
        {
            RejectReparse(Path.GetDirectoryName(path));
            if (!CreateDirectoryW(path, IntPtr.Zero))
                throw new IOException("OUTPUT_DIRECTORY_CREATE_FAILED:" + Marshal.GetLastWin32Error());
            RejectReparse(path);
        }

        /// <summary>
        /// Reserves a file name by creating an empty file with CreateNew, which throws IOException
        /// if the name is already taken. The stream closes at once and leaves a zero-length file
        /// behind.
        /// </summary>
        internal static void ReserveNewFile(string path)
        {
            RejectReparse(Path.GetDirectoryName(path));
            using (new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { }
        }

        /// <summary>
        /// File.Replace requires the destination to exist already, so path must be created first,
        /// for example with ReserveNewFile. Content is written as UTF-8 without a BOM to a sibling
        /// temp file, and that file is then swapped over path.
        /// </summary>
        internal static void WriteReportAtomically(string path, string content)
        {
            RejectReparse(path);
            // The "N" GUID format is 32 hex digits with no hyphens, and the CreateNew below makes
            // the temp name collision-proof.
            string temp = path + ".tmp-" + Guid.NewGuid().ToString("N");
            using (FileStream stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            using (StreamWriter writer = new StreamWriter(stream, new UTF8Encoding(false))) {
                writer.Write(content);
            }
            // Checked again just before the swap, so a reparse point that appears on the
            // destination or its ancestors while the temp file is being written is refused.
            RejectReparse(path);
            // Commit before any caller-visible completion side effect. Atomic replace
            // prevents the previous complete evidence from being clobbered in place;
            // it is not a power-loss barrier without FileStream.Flush(true).
            File.Replace(temp, path, null);
        }

        /// <summary>
        /// Fixes the order of the two actions: sideEffect runs only after persist returns normally.
        /// If persist throws, the side effect is skipped.
        /// </summary>
        internal static void PersistThenSideEffect(Action persist, Action sideEffect)
        {
            if (persist == null) throw new ArgumentNullException("persist");
            if (sideEffect == null) throw new ArgumentNullException("sideEffect");
            persist();
            sideEffect();
        }
        /// <summary>
        /// Returns a clone whose sequence is one higher than current's, for example 4 becomes 5,
        /// and then applies mutate to that clone. Because the sequence is set before mutate runs,
        /// mutate can still overwrite it.
        /// </summary>
        internal static BatchRetryEvidence AdvanceEvidence(
            BatchRetryEvidence current,
            Action<BatchRetryEvidence> mutate)
        {
            if (current == null)
                throw new ArgumentNullException("current");
            if (mutate == null)
                throw new ArgumentNullException("mutate");
            BatchRetryEvidence next = current.Clone();
            next.sequence = current.sequence + 1;
            mutate(next);
            return next;
        }
        /// <summary>
        /// Decides whether structured evidence for a failed drawing permits an automatic retry, and
        /// sets reason on every return path. It validates in order: format and version, then each
        /// field against a closed vocabulary, then the accepting cases.
        /// </summary>
        internal static bool TryAssessRetryEvidence(BatchRetryEvidence e, out string reason)
        {
            reason = null;
            if (e == null) { reason = "缺少结构化重试证据"; return false; }
            // Schema must be exactly 1, the run and path must be present, and sequence must be
            // non-negative.
            if (e.schema != 1 || string.IsNullOrWhiteSpace(e.run_id) ||
                string.IsNullOrWhiteSpace(e.relative_path) || e.sequence < 0)
            { reason = "记录格式或版本无法确认"; return false; }
            // A null or unlisted value matches none of the comparisons, so unknown phases reject
            // rather than default.
            if (e.phase != "before_translation" && e.phase != "submission" &&
                e.phase != "translated" && e.phase != "cancel" &&
                e.phase != "save" && e.phase != "receipt" &&
                e.phase != "failed" && e.phase != "completed")
            { reason = "阶段无法识别"; return false; }
            if (e.submission != "not_started" && e.submission != "may_have_started" &&
                e.submission != "returned")
            { reason = "云端请求状态不明"; return false; }
            if (e.cancel != "not_applicable" && e.cancel != "not_requested" &&
                e.cancel != "confirmed" && e.cancel != "unknown")
            { reason = "取消状态不明"; return false; }
            if (e.persistence != "not_started" && e.persistence != "may_have_started" &&
                e.persistence != "saved" && e.persistence != "unknown")
            { reason = "图纸保存状态不明"; return false; }
            if (e.receipt != "not_applicable" && e.receipt != "not_requested" &&
                e.receipt != "confirmed" && e.receipt != "unknown")
            { reason = "回执状态不明"; return false; }
            if (e.journal_cleanup != "not_applicable" && e.journal_cleanup != "confirmed" &&
                e.journal_cleanup != "unknown")
            { reason = "本地恢复记录状态不明"; return false; }
            // Only evidence that ended in the failed phase can be retried, however the other
            // fields look.
            if (e.phase != "failed")
            {
                reason = "任务未明确结束为失败，请先核查";
                return false;
            }
            // Any persistence value other than not_started, including unknown, blocks the retry.
            if (e.persistence != "not_started")
            {
                reason = "图纸可能已经保存，请先核对输出和原图";
                return false;
            }
            // First accepting case, where nothing was submitted: job_id must then be null and
            // cancel, receipt and journal_cleanup must all be not_applicable. Any other mix is
            // treated as contradictory.
            if (e.submission == "not_started")
            {
                if (e.job_id != null || e.cancel != "not_applicable" ||
                    e.receipt != "not_applicable" || e.journal_cleanup != "not_applicable")
                { reason = "云端状态互相矛盾，请先核查"; return false; }
                reason = "未发送云任务且未开始保存";
                return true;
            }
            // The only submission value left after this line is returned.
            if (e.submission == "may_have_started") { reason = "云端任务可能已创建，请先核对任务与积分"; return false; }
            // Example of the second accepting case: phase failed, persistence not_started,
            // submission returned, job_id "j1", cancel and journal_cleanup confirmed, receipt
            // not_requested; this evidence returns true.
            if (string.IsNullOrWhiteSpace(e.job_id)) { reason = "任务编号缺失"; return false; }
            if (e.cancel != "confirmed" || e.journal_cleanup != "confirmed")
            { reason = "取消或本地恢复记录未确认，请先核查"; return false; }
            if (e.receipt != "not_requested") { reason = "写回回执状态与取消不一致"; return false; }
            reason = "任务已确认取消、恢复记录已清理且未开始保存";
            return true;
        }

        /// <summary>
        /// Returns the full path without trailing separators while keeping a root intact. For
        /// example, C:\in\ becomes C:\in, and C:\ stays C:\ because its length equals its root's
        /// length.
        /// </summary>
        private static string FullDirectory(string path)
        {
            string full = Path.GetFullPath(path);
            string root = Path.GetPathRoot(full);
            if (full.Length <= root.Length) return full;
            return full.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        }

        /// <summary>
        /// Walks from the full path up through every ancestor to the root and throws at the first
        /// existing entry that carries the ReparsePoint attribute. Components that do not exist yet
        /// are skipped, so the method also works for paths still to be created.
        /// </summary>
        internal static void RejectReparse(string path)
        {
            string cursor = Path.GetFullPath(path);
            while (!string.IsNullOrEmpty(cursor))
            {
                if ((File.Exists(cursor) || Directory.Exists(cursor)) &&
                    (File.GetAttributes(cursor) & FileAttributes.ReparsePoint) != 0)
                    throw new IOException("REPARSE_PATH_REFUSED: " + cursor);
                string parent = Path.GetDirectoryName(cursor);
                // At the root, GetDirectoryName returns null or an unchanged value, and that ends
                // the loop.
                if (string.IsNullOrEmpty(parent) || parent == cursor) break;
                cursor = parent;
            }
        }

        /// <summary>
        /// Returns source relative to root. For example, root C:\in with source C:\in\sub\a.dwg
        /// gives sub\a.dwg. The trailing separator stops C:\in from prefix-matching
        /// C:\input2\a.dwg. The comparison ignores case, and the relative result must carry a .dwg
        /// extension.
        /// </summary>
        internal static string RelativeInput(string root, string source)
        {
            string fullRoot = FullDirectory(root);
            string normalizedRoot = fullRoot.EndsWith(Path.DirectorySeparatorChar.ToString(), StringComparison.Ordinal)
                ? fullRoot : fullRoot + Path.DirectorySeparatorChar;
            string fullSource = Path.GetFullPath(source);
            if (!fullSource.StartsWith(normalizedRoot, StringComparison.OrdinalIgnoreCase))
                throw new IOException("INPUT_OUTSIDE_ROOT: " + source);
            // Reparse checks run only after containment is established.
            RejectReparse(fullRoot);
            RejectReparse(fullSource);
            string relative = fullSource.Substring(normalizedRoot.Length);
            if (string.IsNullOrWhiteSpace(relative) ||
                !string.Equals(Path.GetExtension(relative), ".dwg", StringComparison.OrdinalIgnoreCase))
                throw new IOException("INVALID_DRAWING_PATH: " + source);
            return relative;
        }

        /// <summary>
        /// Walks depth-first with an explicit stack and returns the full paths of candidate .dwg
        /// files, in stack and file-system order rather than sorted. The root is always read.
        /// Subdirectories are entered only when includeSub is set, and never when their name starts
        /// with DRARAZO_OUT_. A reparse entry anywhere aborts the whole enumeration instead of
        /// being skipped.
        /// </summary>
        internal static List<string> EnumerateInputs(string root, bool includeSub)
        {
            RejectReparse(root);
            var stack = new Stack<string>();
            var files = new List<string>();
            var seenKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            stack.Push(FullDirectory(root));
            while (stack.Count > 0)
            {
                string current = stack.Pop();
                RejectReparse(current);
                foreach (string entry in Directory.EnumerateFileSystemEntries(current))
                {
                    FileAttributes attrs = File.GetAttributes(entry);
                    if ((attrs & FileAttributes.ReparsePoint) != 0)
                        throw new IOException("REPARSE_PATH_REFUSED: " + entry);
                    if ((attrs & FileAttributes.Directory) != 0)
                    {
                        if (includeSub && !Path.GetFileName(entry).StartsWith("DRARAZO_OUT_", StringComparison.OrdinalIgnoreCase))
                            stack.Push(entry);
                        continue;
                    }
                    string fileName = Path.GetFileName(entry);
                    // Files named *.drarazo.dwg, the names OutputPath produces, are not treated as
                    // inputs.
                    if (!fileName.EndsWith(".dwg", StringComparison.OrdinalIgnoreCase) ||
                        fileName.EndsWith(".drarazo.dwg", StringComparison.OrdinalIgnoreCase))
                        continue;
                    // Names that end in .drarazo-staging- followed by 32 hex digits and .dwg are
                    // excluded as well.
                    if (Regex.IsMatch(fileName,
                        "\\.drarazo-staging-[0-9a-f]{32}\\.dwg$",
                        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)) continue;
                    // Keys are compared ignoring case, so two files whose names differ only in
                    // case abort the enumeration. The list still stores full paths, not keys.
                    string key = RelativeInput(root, entry);
                    if (!seenKeys.Add(key))
                        throw new IOException("CASE_INSENSITIVE_INPUT_COLLISION: " + key);
                    files.Add(entry);
                }
            }
            return files;
        }

        /// <summary>
        /// Example: root C:\in, source C:\in\sub\a.dwg and output D:\out give
        /// D:\out\sub\a.drarazo.dwg.
        /// </summary>
        internal static string OutputPath(string root, string source, string outputRoot)
        {
            // For a top-level drawing, the relative directory is empty, so the output file lands
            // directly in the output root.
            string relative = RelativeInput(root, source);
            string sourceDir = Path.GetDirectoryName(relative) ?? string.Empty;
            string normalizedOutput = FullDirectory(outputRoot);
            RejectReparse(normalizedOutput);
            string fileName = Path.GetFileNameWithoutExtension(relative) + ".drarazo.dwg";
            string result = Path.GetFullPath(Path.Combine(normalizedOutput, sourceDir, fileName));
            string normalizedRoot = normalizedOutput.EndsWith(Path.DirectorySeparatorChar.ToString(), StringComparison.Ordinal)
                ? normalizedOutput : normalizedOutput + Path.DirectorySeparatorChar;
            // After GetFullPath, this confirms the combined path still lies under the output root,
            // using the same trailing-separator rule as RelativeInput.
            if (!result.StartsWith(normalizedRoot, StringComparison.OrdinalIgnoreCase))
                throw new IOException("OUTPUT_OUTSIDE_ROOT");
            // This also covers intermediate output subdirectories that already exist.
            RejectReparse(result);
            return result;
        }

        /// <summary>
        /// Maps a retry row to the relative key of a current input, or to null if no input matches.
        /// A given relativePath must be relative and is normalized through RelativeInput, which
        /// throws if it falls outside root or is not a .dwg. Without relativePath, legacyName must
        /// be a bare file name and is matched against every input ignoring case. For example,
        /// C:\in\a.dwg and C:\in\sub\a.dwg both match a.dwg, so the name is ambiguous.
        /// </summary>
        internal static string ResolveFailedKey(string root, IList<string> inputs,
            string relativePath, string legacyName)
        {
            if (!string.IsNullOrWhiteSpace(relativePath))
            {
                if (Path.IsPathRooted(relativePath))
                    throw new IOException("RETRY_PATH_MUST_BE_RELATIVE");
                string source = Path.GetFullPath(Path.Combine(root, relativePath));
                string normalized = RelativeInput(root, source);
                // EnumerateInputs already rejects case-insensitive duplicates, so at most one
                // input normally matches here.
                return inputs.Select(p => RelativeInput(root, p))
                    .SingleOrDefault(p => string.Equals(p, normalized, StringComparison.OrdinalIgnoreCase));
            }
            if (string.IsNullOrWhiteSpace(legacyName) || Path.GetFileName(legacyName) != legacyName)
                throw new IOException("INVALID_LEGACY_RETRY_NAME");
            var matches = inputs.Where(p => string.Equals(
                Path.GetFileName(p), legacyName, StringComparison.OrdinalIgnoreCase)).ToList();
            if (matches.Count > 1)
                throw new IOException("AMBIGUOUS_LEGACY_RETRY_NAME: " + legacyName);
            return matches.Count == 1 ? RelativeInput(root, matches[0]) : null;
        }

        /// <summary>
        /// JavaScriptSerializer throws InvalidOperationException when output exceeds MaxJsonLength
        /// and in some other serialization failures. Both are rewrapped as IOException.
        /// </summary>
        internal static string SerializeBatchReport(object value)
        {
            JavaScriptSerializer serializer = new JavaScriptSerializer();
            serializer.MaxJsonLength = MaxBatchReportChars;
            string json;
            try { json = serializer.Serialize(value); }
            catch (InvalidOperationException ex)
            { throw new IOException("BATCH_REPORT_SERIALIZATION_FAILED_OR_TOO_LARGE", ex); }
            if (json.Length > MaxBatchReportChars)
                throw new IOException("BATCH_REPORT_TOO_LARGE");
            return json;
        }

        /// <summary>
        /// Reads a report with a strict UTF-8 decoder that throws on invalid bytes instead of
        /// substituting characters. A leading BOM is detected and consumed. The byte length is
        /// checked before decoding so that oversized files are never loaded.
        /// </summary>
        internal static Dictionary<string, object> ReadBatchReport(string path)
        {
            RejectReparse(path);
            using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                if (stream.Length > 128L * 1024L * 1024L + 4L)
                    throw new IOException("BATCH_REPORT_TOO_LARGE");
                using (StreamReader reader = new StreamReader(
                    stream, new UTF8Encoding(false, true), true))
                {
                    string json = reader.ReadToEnd();
                    if (json.Length > MaxBatchReportChars)
                        throw new IOException("BATCH_REPORT_TOO_LARGE");
                    JavaScriptSerializer serializer = new JavaScriptSerializer();
                    serializer.MaxJsonLength = MaxBatchReportChars;
                    // Nested JSON objects come back as Dictionary<string, object> and arrays as
                    // ArrayList, which ReadRetryReport relies on.
                    return serializer.Deserialize<Dictionary<string, object>>(json);
                }
            }
        }

        /// <summary>
        /// Selects the newest DRARAZO_BATCH_ report directly in root, without searching
        /// subdirectories. Every candidate must match the name pattern with a parseable local
        /// timestamp no more than five minutes ahead of now. A single bad name aborts the search
        /// rather than being ignored.
        /// </summary>
        internal static string FindLatestRetryReport(string root)
        {
            RejectReparse(root);
            string[] candidates = Directory.GetFiles(root, "DRARAZO_BATCH_*.json");
            if (candidates.Length == 0) throw new IOException("RETRY_REPORT_MISSING");
            Regex rx = new Regex(
                "^DRARAZO_BATCH_(\\d{8}-\\d{6})(?:-([a-fA-F0-9]{32}))?\\.json$",
                RegexOptions.IgnoreCase);
            DateTime latest = DateTime.MinValue;
            List<string> latestPaths = new List<string>();
            foreach (string path in candidates)
            {
                RejectReparse(path);
                var match = rx.Match(Path.GetFileName(path));
                DateTime stamp;
                if (!match.Success || !DateTime.TryParseExact(match.Groups[1].Value,
                    "yyyyMMdd-HHmmss", System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.None, out stamp))
                    throw new IOException("RETRY_REPORT_BAD_FILENAME: " + Path.GetFileName(path));
                if (stamp > DateTime.Now.AddMinutes(5.0))
                    throw new IOException("RETRY_REPORT_FUTURE_TIMESTAMP: " + Path.GetFileName(path));
                // The first valid file always lands here because latest starts at
                // DateTime.MinValue. A strictly newer stamp restarts the list.
                if (stamp > latest)
                {
                    latest = stamp;
                    latestPaths.Clear();
                }
                if (stamp == latest) latestPaths.Add(path);
            }
            // Two reports stamped in the same second, differing only in their hex suffix, leave
            // two entries and are refused.
            if (latestPaths.Count != 1)
                throw new IOException("RETRY_REPORT_SAME_SECOND_AMBIGUOUS");
            string selected = latestPaths[0];
            Dictionary<string, object> report = ReadBatchReport(selected);
            object stampValue;
            // The file stamp is everything after the prefix, including any hex suffix, and the
            // report's own stamp field must equal it, ignoring case.
            string fileStamp = Path.GetFileNameWithoutExtension(selected)
                .Substring("DRARAZO_BATCH_".Length);
            if (report == null || !report.TryGetValue("stamp", out stampValue) ||
                !string.Equals(Convert.ToString(stampValue), fileStamp,
                    StringComparison.OrdinalIgnoreCase))
                throw new IOException("RETRY_REPORT_STAMP_MISMATCH");
            return selected;
        }

        /// <summary>
        /// Lists the failure reasons under which a failed row with no structured evidence may still
        /// be retried. The null reason is guarded before the prefix test.
        /// </summary>
        internal static bool IsLegacySafeFailureReason(string reason)
        {
            return reason == "prescan_open_failed" ||
                   reason == "no_drawing_id" ||
                   (reason ?? string.Empty).StartsWith("open_failed:", StringComparison.Ordinal);
        }


        /// <summary>
        /// Returns the relative keys of drawings to retry, compared ignoring case. Any invalid or
        /// doubtful row throws, so a report yields either the complete set or nothing. The report
        /// needs a files array and a boolean finished field.
        /// </summary>
        internal static HashSet<string> ReadRetryReport(
            string root, IList<string> inputs, string reportPath)
        {
            if (string.IsNullOrEmpty(reportPath))
                throw new IOException("RETRY_REPORT_MISSING");
            Dictionary<string, object> report = ReadBatchReport(reportPath);
            object filesValue;
            if (report == null || !report.TryGetValue("files", out filesValue))
                throw new IOException("RETRY_REPORT_INVALID");
            ArrayList files = filesValue as ArrayList;
            if (files == null) throw new IOException("RETRY_REPORT_INVALID_FILES");
            object finishedValue;
            if (!report.TryGetValue("finished", out finishedValue) || !(finishedValue is bool))
                throw new IOException("上次报表缺少完整结束状态；请先检查报表、输出图纸和任务记录，确认后再处理。");
            // A single row marked canceled-before-file anywhere in the report is enough to accept
            // a report whose finished flag is false.
            bool legacyCompatible = files.Cast<object>().Any(item =>
            {
                Dictionary<string, object> row = item as Dictionary<string, object>;
                object status;
                object error;
                return row != null && row.TryGetValue("status", out status) &&
                       row.TryGetValue("error", out error) &&
                       Convert.ToString(status) == "未处理(已取消)" &&
                       Convert.ToString(error) == "batch_canceled_before_file";
            });
            if (!(bool)finishedValue && !legacyCompatible)
                throw new IOException("上次批量可能尚未结束或意外中断；请先检查图纸输出、任务与积分记录，确认后再处理。");
            HashSet<string> result = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            HashSet<string> seenDrawings = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            object stampValue;
            string reportStamp = report.TryGetValue("stamp", out stampValue)
                ? Convert.ToString(stampValue) : null;
            foreach (object item in files)
            {
                Dictionary<string, object> row = item as Dictionary<string, object>;
                object statusValue;
                object fileValue;
                if (row == null || !row.TryGetValue("status", out statusValue) ||
                    !row.TryGetValue("file", out fileValue))
                    throw new IOException("RETRY_REPORT_INVALID_ROW");
                string status = Convert.ToString(statusValue);
                object errorValue;
                string failureReason = row.TryGetValue("error", out errorValue)
                    ? Convert.ToString(errorValue) : string.Empty;
                string displayName = Convert.ToString(fileValue);
                // Rows that are pending a receipt or cloud check are rejected before any status
                // handling.
                if (BatchPathPolicy.RequiresReceiptReview(status, failureReason))
                    throw new IOException("图纸「" + displayName + "」" +
                        "的云端任务或积分回执待核查；请查看原报表和任务记录，可尝试 MSRECOVER，确认前不要重复翻译。");
                if (status == "未处理(待执行)")
                    throw new IOException("图纸「" + displayName + "」仍显示待执行，上次批量状态不完整；请先核查任务、积分和输出图纸。");
                if (status == "未处理(已取消)" &&
                    failureReason != "batch_canceled_before_file")
                    throw new IOException("图纸「" + displayName + "」的取消记录不完整；请先核查任务和输出图纸。");
                if (status != "成功" && status != "成功(有跳过)" && status != "已翻跳过" && status != "跳过" && status != "失败" && status != "未处理(已取消)" && status != "延后(字符上限)")
                    throw new IOException("图纸「" + displayName + "」的报表状态无法识别；请查看原报表并核对任务和输出图纸。");
                // A drawing counts as retryable if it failed, was canceled before it was
                // processed, or was skipped because it was open in CAD or read-only.
                bool retryableSkip = status == "跳过" &&
                    (failureReason == "open_in_cad" || failureReason == "read_only");
                bool failed = status == "失败" || status == "未处理(已取消)" || retryableSkip;
                object pathValue;
                string relativePath = row.TryGetValue("relative_path", out pathValue)
                    ? Convert.ToString(pathValue) : null;
                // Only failed rows and rows that carry relative_path are resolved. Successful
                // legacy rows without a path keep a null key and stay out of the duplicate check.
                string key = failed || !string.IsNullOrWhiteSpace(relativePath) ? BatchPathPolicy.ResolveFailedKey(root, inputs, relativePath, Convert.ToString(fileValue)) : null;
                // The key is built from relative_path even when the drawing is no longer among the
                // inputs and key is null. This lets duplicates be caught for drawings that are
                // gone.
                string rowSemanticKey = !string.IsNullOrWhiteSpace(relativePath)
                    ? RelativeInput(root, Path.GetFullPath(Path.Combine(root, relativePath)))
                    : key;
                if (rowSemanticKey != null && !seenDrawings.Add(rowSemanticKey))
                    throw new IOException("RETRY_DUPLICATE_DRAWING: " + rowSemanticKey);
                object evidenceValue;
                // With evidence, the run_id must equal the report stamp, and relative_path, the
                // evidence path, the file value and the resolved key must all normalize to the
                // same relative drawing.
                if (row.TryGetValue("retry_evidence", out evidenceValue))
                {
                    Dictionary<string, object> evidenceMap =
                        evidenceValue as Dictionary<string, object>;
                    if (evidenceMap == null)
                        throw new IOException("RETRY_EVIDENCE_INVALID: " + displayName);
                    BatchRetryEvidence evidence =
                        BatchRetryEvidence.FromDictionary(evidenceMap);
                    if (string.IsNullOrWhiteSpace(reportStamp) ||
                        !string.Equals(evidence.run_id, reportStamp, StringComparison.Ordinal))
                        throw new IOException("RETRY_EVIDENCE_RUN_MISMATCH: " + displayName);
                    if (string.IsNullOrWhiteSpace(relativePath) ||
                        Path.IsPathRooted(relativePath) ||
                        string.IsNullOrWhiteSpace(evidence.relative_path) ||
                        Path.IsPathRooted(evidence.relative_path))
                        throw new IOException("RETRY_EVIDENCE_PATH_INVALID: " + displayName);
                    string rowPath = RelativeInput(root, Path.GetFullPath(
                        Path.Combine(root, relativePath)));
                    string evidencePath = RelativeInput(root, Path.GetFullPath(
                        Path.Combine(root, evidence.relative_path)));
                    string fileName = Convert.ToString(fileValue);
                    if (string.IsNullOrWhiteSpace(fileName) || Path.IsPathRooted(fileName) ||
                        !string.Equals(rowPath, RelativeInput(root, Path.GetFullPath(
                            Path.Combine(root, fileName))), StringComparison.OrdinalIgnoreCase))
                        throw new IOException("RETRY_ROW_PATH_MISMATCH: " + displayName);
                    if (!string.Equals(rowPath, evidencePath, StringComparison.OrdinalIgnoreCase) ||
                        (key != null && !string.Equals(rowPath, key,
                            StringComparison.OrdinalIgnoreCase)))
                        throw new IOException("RETRY_EVIDENCE_PATH_MISMATCH: " + displayName);
                    string evidenceReason;
                    // Only retryable rows are assessed. Other rows with evidence pass once their
                    // paths are consistent.
                    if (failed && !TryAssessRetryEvidence(evidence, out evidenceReason))
                        throw new IOException("图纸「" + displayName + "」" + evidenceReason +
                            "（" + failureReason + "）；请查看报表和任务记录，可尝试 MSRECOVER，核对积分及输出图纸后再处理，避免重复翻译。");
                }
                else if (status == "失败" && !IsLegacySafeFailureReason(failureReason))
                    throw new IOException("图纸「" + displayName + "」上次失败后的任务或存盘状态无法确定（" + failureReason + "）；请查看报表和任务记录，可尝试 MSRECOVER，核对积分及输出图纸后再处理，避免重复翻译。");
                // A retryable row whose drawing is absent from the current inputs is left out
                // silently.
                if (failed && key != null) result.Add(key);
            }
            return result;
        }

        /// <summary>
        /// True when the status or reason text marks an unresolved cloud, cancel or receipt check,
        /// whether by exact status or by substring. Both ReadRetryReport and ResultCategory test it
        /// first, so it overrides every other status.
        /// </summary>
        internal static bool RequiresReceiptReview(string status, string reason)
        {
            return status == "进行中(需核查)" ||
                   (!string.IsNullOrEmpty(status) &&
                    (status.Contains("待确认") || status.Contains("需人工核查"))) ||
                   (!string.IsNullOrEmpty(reason) &&
                    (reason.Contains("云端取消未确认") ||
                     reason.Contains("积分结算状态待核查") ||
                     reason.Contains("云端写回确认待恢复")));
        }

        /// <summary>
        /// Maps a status and reason to a display category, testing in order. Skips for open_in_cad
        /// or read_only get the retry category, matching ReadRetryReport's retryable skips. Any
        /// unrecognized status falls through to manual review.
        /// </summary>
        internal static string ResultCategory(string status, string reason)
        {
            if (RequiresReceiptReview(status, reason)) return "回执待核查";
            if (status == "成功") return "成功";
            if (status == "成功(有跳过)") return "部分成功";
            if (status == "失败") return "失败";
            if (status == "已翻跳过") return "已翻跳过";
            if (status == "延后(字符上限)") return "延后";
            if (status == "未处理(已取消)" || status == "未处理(待执行)") return "未处理";
            if (status == "跳过" && (reason == "open_in_cad" || reason == "read_only"))
                return "待重试";
            if (status == "跳过" &&
                (reason ?? "").StartsWith("nothing_to_translate_review:"))
                return "需人工复核";
            if (status == "跳过" &&
                (reason ?? "").StartsWith("writeback_review_required:"))
                return "需人工复核";
            if (status == "跳过") return "跳过";
            return "需人工复核";
        }

        /// <summary>
        /// Moves a staged file onto its destination only when both share one directory, compared
        /// after normalization and ignoring case. File.Move throws if the destination already
        /// exists, so an existing output is never replaced.
        /// </summary>
        internal static void CommitStagedFile(string stage, string destination)
        {
            if (!string.Equals(FullDirectory(Path.GetDirectoryName(stage)),
                FullDirectory(Path.GetDirectoryName(destination)),
                StringComparison.OrdinalIgnoreCase))
                throw new IOException("STAGING_DIRECTORY_MISMATCH");
            RejectReparse(stage);
            RejectReparse(destination);
            File.Move(stage, destination);
        }
    }
}
