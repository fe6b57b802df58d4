/*
 * Tests BatchPathPolicy, the set of rules a batch run uses for files and reports. They cover which
 * drawings count as inputs and where their outputs go, refusal of symlinked paths, atomic report
 * writes and staged-file commits, and running a side effect only after evidence has been saved.
 * They also cover retry decisions: grading per-drawing retry evidence, reading an earlier batch
 * report into a list of retryable drawings, and finding the newest report. Most tests work in a
 * fresh temporary folder, and error cases are matched by the start of the exception message.
 * Making symlinks runs the external ln tool.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using System.Text;
using Xunit;

namespace Drarazo.GstarCAD.Legacy.Tests
{
    public class BatchPathPolicyTests
    {
        /// <summary>
        /// The stamp has the form yyyyMMdd-HHmmss. It is used both in report file names and as the
        /// run id inside retry evidence.
        /// </summary>
        const string Stamp = "20240102-090000";
        static readonly char Sep = Path.DirectorySeparatorChar;
        /// <summary>
        /// Expected paths are written with forward slashes and turned into the platform separator
        /// before they are compared.
        /// </summary>
        static string Rel(string p) => p.Replace('/', Sep);

        /// <summary>
        /// The assertion checks that ln really made the link, so a later refusal cannot come from a
        /// path that simply does not exist.
        /// </summary>
        static void Symlink(string target, string link)
        {
            using (var p = Process.Start(new ProcessStartInfo("ln", "-s \"" + target + "\" \"" + link + "\"") { UseShellExecute = false }))
                p.WaitForExit();
            Assert.True(Directory.Exists(link) || File.Exists(link), "symlink not made");
        }

        /// <summary>
        /// ThrowsAny also accepts subclasses of the exception. Error codes are checked as message
        /// prefixes, so a message may carry detail after the code.
        /// </summary>
        static T Throws<T>(Action a, string messageStart) where T : Exception
        {
            var ex = Assert.ThrowsAny<T>(a);
            Assert.StartsWith(messageStart, ex.Message);
            return ex;
        }

        /// <summary>
        /// A leading "!" marks an expected error prefix. A bare "!" matches any message, since
        /// every message starts with an empty string.
        /// </summary>
        [Theory]
        [InlineData("in", "in/sub/a.dwg", "sub/a.dwg")]
        [InlineData("in/", "in/A.DWG", "A.DWG")]
        [InlineData("in", "input/a.dwg", "!INPUT_OUTSIDE_ROOT")]      // a sibling sharing the prefix
        [InlineData("in", "in/../other/a.dwg", "!INPUT_OUTSIDE_ROOT")]
        [InlineData("in", "in/a.txt", "!INVALID_DRAWING_PATH")]
        [InlineData("in", "in", "!")]                                 // the root itself
        public void RelativeInput_AcceptsOnlyDrawingsUnderTheRoot(string root, string source, string expected)
        {
            using (var dir = new TempDir())
            {
                Directory.CreateDirectory(dir.File("in"));
                // A trailing slash on the root is accepted, and the case of the file name is kept
                // in the result.
                if (expected.StartsWith("!"))
                    Throws<IOException>(() => BatchPathPolicy.RelativeInput(dir.File(root), dir.File(source)), expected.Substring(1));
                else
                    Assert.Equal(Rel(expected), BatchPathPolicy.RelativeInput(dir.File(root), dir.File(source)));
            }
        }

        /// <summary>
        /// in/sub/a.dwg maps to out/sub/a.drarazo.dwg: the subfolder is repeated under the output
        /// root and ".drarazo" goes before the extension.
        /// </summary>
        [Fact]
        public void OutputPath_MirrorsTheSubfolderUnderTheOutputRoot()
        {
            using (var dir = new TempDir())
                Assert.Equal(dir.File("out/sub/a.drarazo.dwg"),
                    BatchPathPolicy.OutputPath(dir.File("in"), dir.File("in/sub/a.dwg"), dir.File("out/")));
        }

        [Theory]
        [InlineData(true, "a.dwg|b.DWG|sub/d.dwg")]
        [InlineData(false, "a.dwg|b.DWG")]
        public void EnumerateInputs_SkipsOutputsStagingFilesAndOutputFolders(bool includeSub, string expected)
        {
            using (var dir = new TempDir())
            {
                string root = dir.File("in");
                // The list holds one file of each kind the policy must ignore: a finished output,
                // a staging file, a non-drawing, and a drawing inside an output folder.
                foreach (var f in new[] { "a.dwg", "b.DWG", "a.drarazo.dwg", ".drarazo-staging-0123456789abcdef0123456789abcdef.dwg",
                                          "notes.txt", "sub/d.dwg", "DRARAZO_OUT_20240101/e.dwg" })
                    dir.Write("in/" + f);

                // The found files are turned into relative paths and sorted in ordinal order, so
                // the check does not depend on the order the file system lists them.
                var found = BatchPathPolicy.EnumerateInputs(root, includeSub)
                    .Select(p => BatchPathPolicy.RelativeInput(root, p)).OrderBy(p => p, StringComparer.Ordinal);
                Assert.Equal(expected.Split('|').Select(Rel).OrderBy(p => p, StringComparer.Ordinal), found);
            }
        }

        [Fact]
        public void EnumerateInputs_RefusesTwoDrawingsDifferingOnlyInCase()
        {
            using (var dir = new TempDir())
            {
                // These two names can exist side by side only on a case-sensitive file system; the
                // policy refuses the pair instead of picking one.
                dir.Write("in/plan.dwg");
                dir.Write("in/PLAN.dwg");
                Throws<IOException>(() => BatchPathPolicy.EnumerateInputs(dir.File("in"), false), "CASE_INSENSITIVE_INPUT_COLLISION");
            }
        }

        [Fact]
        public void SymlinkOnThePath_IsRefusedByEveryPathCheck()
        {
            using (var dir = new TempDir())
            {
                dir.Write("in/real/a.dwg");
                dir.Write("in/real/report.json", "{}");
                Symlink(dir.File("in/real"), dir.File("in/link"));

                // The link is refused even though the file beyond it does not exist yet, so any
                // symlink on the path is enough for a refusal.
                Throws<IOException>(() => BatchPathPolicy.RejectReparse(dir.File("in/link/not-yet-created.dwg")), "REPARSE_PATH_REFUSED");
                Throws<IOException>(() => BatchPathPolicy.RelativeInput(dir.File("in"), dir.File("in/link/a.dwg")), "REPARSE_PATH_REFUSED");
                // Subfolders are included here, so enumeration reaches the link and refuses it
                // instead of following it.
                Throws<IOException>(() => BatchPathPolicy.EnumerateInputs(dir.File("in"), true), "REPARSE_PATH_REFUSED");
                Throws<IOException>(() => BatchPathPolicy.WriteReportAtomically(dir.File("in/link/report.json"), "{\"x\":1}"), "REPARSE_PATH_REFUSED");
                // The refused write left the real report behind the link untouched.
                Assert.Equal("{}", File.ReadAllText(dir.File("in/real/report.json")));
                // A plain path passes.
                BatchPathPolicy.RejectReparse(dir.File("in/real/a.dwg"));
            }
        }

        [Theory]
        [InlineData("sub/b.dwg", null, "sub/b.dwg")]
        [InlineData("SUB/B.DWG", null, "sub/b.dwg")]
        [InlineData("gone.dwg", null, null)]                           // no longer among the inputs
        [InlineData("/abs/a.dwg", null, "!RETRY_PATH_MUST_BE_RELATIVE")]
        [InlineData("../a.dwg", null, "!INPUT_OUTSIDE_ROOT")]
        [InlineData(null, "B.dwg", "sub/b.dwg")]                       // legacy bare name, one match
        [InlineData(null, "a.dwg", "!AMBIGUOUS_LEGACY_RETRY_NAME")]    // in/a.dwg and in/sub2/a.dwg
        [InlineData(null, "sub/b.dwg", "!INVALID_LEGACY_RETRY_NAME")]
        public void ResolveFailedKey_FindsTheOneInputARowNames(string relativePath, string legacyName, string expected)
        {
            using (var dir = new TempDir())
            {
                string root = dir.File("in");
                var inputs = new[] { dir.Write("in/a.dwg"), dir.Write("in/sub/b.dwg"), dir.Write("in/sub2/a.dwg") };
                // The call is wrapped once so that both the error branch and the result branch run
                // the same arguments.
                Func<string> call = () => BatchPathPolicy.ResolveFailedKey(root, inputs, relativePath, legacyName);
                // A relative path is matched without regard to case and comes back in the input's
                // own case. A path no longer among the inputs gives null. A legacy bare name must
                // match exactly one input and may not contain a separator.
                if (expected != null && expected.StartsWith("!"))
                    Throws<IOException>(() => call(), expected.Substring(1));
                else
                    Assert.Equal(expected == null ? null : Rel(expected), call());
            }
        }

        [Fact]
        public void WriteReportAtomically_ReplacesTheWholeFileAndLeavesNoTempFile()
        {
            using (var dir = new TempDir())
            {
                // The old content is longer than the new, so any leftover tail would show up in
                // the file read back.
                string path = dir.Write("DRARAZO_BATCH_" + Stamp + ".json", "{\"old\":\"a much longer previous report\"}");
                BatchPathPolicy.WriteReportAtomically(path, "{\"状态\":1}");

                Assert.Equal("{\"状态\":1}", File.ReadAllText(path, Encoding.UTF8));
                // A first byte of '{' shows that no UTF-8 byte order mark was written.
                Assert.Equal(new byte[] { (byte)'{' }, File.ReadAllBytes(path).Take(1)); // no byte order mark
                // The only file left in the folder is the report, so no temporary file stays
                // behind.
                Assert.Equal(new[] { path }, Directory.GetFiles(dir.Path));
                // File.Replace needs an existing target: the first report is made another way.
                Assert.ThrowsAny<IOException>(() => BatchPathPolicy.WriteReportAtomically(dir.File("missing.json"), "{}"));
            }
        }

        [Fact]
        public void PersistThenSideEffect_RunsTheSideEffectOnlyAfterAPersistThatSucceeded()
        {
            var calls = new List<string>();
            // The side effect runs after a successful persist.
            BatchPathPolicy.PersistThenSideEffect(() => calls.Add("persist"), () => calls.Add("side"));
            Assert.Equal(new[] { "persist", "side" }, calls);

            calls.Clear();
            // When persist throws, the exception comes out of the call and the side effect never
            // runs.
            Assert.Throws<IOException>(() => BatchPathPolicy.PersistThenSideEffect(
                () => { calls.Add("persist"); throw new IOException("disk full"); }, () => calls.Add("side")));
            Assert.Equal(new[] { "persist" }, calls);
        }

        [Fact]
        public void AdvanceEvidence_ReturnsARaisedCopyAndLeavesTheInputAlone()
        {
            var current = BatchRetryEvidence.CreateInitial(Stamp, "a.dwg");
            current.sequence = 4;
            int seen = -1;
            // The mutator already sees the sequence raised from 4 to 5, and it changes a copy, not
            // the current evidence.
            var next = BatchPathPolicy.AdvanceEvidence(current, e => { seen = e.sequence; e.phase = "submission"; e.job_id = "J1"; });

            Assert.Equal(5, seen);
            Assert.Equal(5, next.sequence);
            Assert.Equal("submission", next.phase);
            Assert.Equal("J1", next.job_id);
            Assert.Equal(4, current.sequence);
            Assert.Equal("before_translation", current.phase);
            Assert.Null(current.job_id);
            // The mutator may set the sequence itself; its value of 9 wins over the automatic
            // increase.
            Assert.Equal(9, BatchPathPolicy.AdvanceEvidence(current, e => e.sequence = 9).sequence);
        }

        /// <summary>
        /// Only two shapes allow a retry. The first is a failure before any submission, where every
        /// field is not_started or not_applicable and there is no job id. The second is a returned
        /// job with its id kept, a confirmed cancel, no receipt requested and confirmed journal
        /// cleanup. Values are matched exactly, so different case or an unlisted value refuses the
        /// retry, and even an empty job id counts as one.
        /// </summary>
        [Theory]
        [InlineData("failed", "not_started", null, "not_applicable", "not_started", "not_applicable", "not_applicable", true)]
        [InlineData("failed", "returned", "J1", "confirmed", "not_started", "not_requested", "confirmed", true)]
        [InlineData("failed", "returned", "J1", "confirmed", "not_started", "confirmed", "confirmed", false)]   // receipt after a cancel
        [InlineData("failed", "returned", "J1", "confirmed", "not_started", "not_requested", "unknown", false)]
        [InlineData("failed", "returned", null, "confirmed", "not_started", "not_requested", "confirmed", false)] // job id lost
        [InlineData("failed", "may_have_started", null, "not_requested", "not_started", "not_applicable", "not_applicable", false)]
        [InlineData("failed", "not_started", "", "not_applicable", "not_started", "not_applicable", "not_applicable", false)] // any job id contradicts
        [InlineData("failed", "not_started", null, "not_applicable", "saved", "not_applicable", "not_applicable", false)]
        [InlineData("save", "not_started", null, "not_applicable", "not_started", "not_applicable", "not_applicable", false)]
        [InlineData("Failed", "not_started", null, "not_applicable", "not_started", "not_applicable", "not_applicable", false)] // closed value set
        [InlineData("failed", "not_started", null, "n/a", "not_started", "not_applicable", "not_applicable", false)]
        public void TryAssessRetryEvidence_AllowsOnlyTheTwoSafeFailureShapes(string phase, string submission, string jobId,
            string cancel, string persistence, string receipt, string cleanup, bool expected)
        {
            var e = new BatchRetryEvidence
            {
                run_id = Stamp, relative_path = "a.dwg", sequence = 3, phase = phase, submission = submission, job_id = jobId,
                cancel = cancel, persistence = persistence, receipt = receipt, journal_cleanup = cleanup,
            };
            Assert.Equal(expected, BatchPathPolicy.TryAssessRetryEvidence(e, out string reason));
            // A reason is given for both outcomes, not only for a refusal.
            Assert.False(string.IsNullOrEmpty(reason));
        }

        [Theory]
        [InlineData(false, true)]   // failed before the job request: no cloud job can exist
        [InlineData(true, false)]   // the job request was sent and failed: a job and its charge may exist
        public void BatchFailureEvidence_BlocksRetryOnceTheJobRequestMayHaveBeenSent(bool requestSent, bool retryable)
        {
            // The evidence steps PluginCommands runs around the cloud job, on a bare instance.
            var commands = (PluginCommands)FormatterServices.GetUninitializedObject(typeof(PluginCommands));
            // Static is included because ApplyCancelEvidence is called with a null target.
            const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;
            var current = BatchRetryEvidence.CreateInitial(Stamp, "a.dwg");
            // Each persist step replaces the current evidence with an advanced copy, which is the
            // same path PluginCommands uses to record its steps.
            Action<Action<BatchRetryEvidence>> persist = m => current = BatchPathPolicy.AdvanceEvidence(current, m);
            typeof(PluginCommands).GetField("batchEvidence", Private).SetValue(commands, persist);

            // SaveBatchJob runs as the persist step and the request then fails as the side effect.
            // The evidence therefore shows that a job may have started.
            if (requestSent)
                Assert.Throws<IOException>(() => BatchPathPolicy.PersistThenSideEffect(
                    () => typeof(PluginCommands).GetMethod("SaveBatchJob", Private).Invoke(commands, null),
                    () => throw new IOException("connection reset")));
            // No job id came back, so there is nothing to cancel.
            typeof(PluginCommands).GetMethod("ApplyCancelEvidence", Private).Invoke(null, new object[] { null, "job_create_failed", persist });

            // A sent request leaves a job that may exist and a cancel that is unknown, which
            // blocks a retry; a request never sent stays retryable.
            Assert.Equal("failed", current.phase);
            Assert.Equal(requestSent ? "may_have_started" : "not_started", current.submission);
            Assert.Equal(requestSent ? "unknown" : "not_applicable", current.cancel);
            Assert.Equal(retryable, BatchPathPolicy.TryAssessRetryEvidence(current, out _));
        }

        /// <summary>
        /// A review reason overrides even a success status. A skip keeps its own category unless
        /// its reason is read_only, or starts with writeback_review_required, which maps to other
        /// categories. An unknown status falls into the same category as writeback review.
        /// </summary>
        [Theory]
        [InlineData("进行中(需核查)", null, "回执待核查")]
        [InlineData("成功", "积分结算状态待核查", "回执待核查")]   // a review reason overrides the status
        [InlineData("成功", "", "成功")]
        [InlineData("成功(有跳过)", "", "部分成功")]
        [InlineData("已翻跳过", "", "已翻跳过")]
        [InlineData("延后(字符上限)", "", "延后")]
        [InlineData("未处理(待执行)", "", "未处理")]
        [InlineData("跳过", "read_only", "待重试")]
        [InlineData("跳过", "writeback_review_required:3", "需人工复核")]
        [InlineData("跳过", "no_text", "跳过")]
        [InlineData("新状态", null, "需人工复核")]
        public void ResultCategory_MapsStatusAndReasonToAReportCategory(string status, string reason, string expected)
        {
            Assert.Equal(expected, BatchPathPolicy.ResultCategory(status, reason));
        }

        /// <summary>
        /// A row records the drawing under both file and relative_path. If a mutator is given,
        /// evidence is made for this file under the shared stamp, changed by the mutator, and
        /// stored as a dictionary.
        /// </summary>
        static Dictionary<string, object> Row(string file, string status, string error, Action<BatchRetryEvidence> evidence = null)
        {
            var row = new Dictionary<string, object> { { "file", file }, { "relative_path", file }, { "status", status }, { "error", error } };
            if (evidence != null)
            {
                var e = BatchRetryEvidence.CreateInitial(Stamp, file);
                evidence(e);
                row["retry_evidence"] = e.ToDictionary();
            }
            return row;
        }

        /// <summary>
        /// Changing only the phase of the initial evidence gives the safe shape of a failure before
        /// any cloud step.
        /// </summary>
        static void FailedBeforeCloud(BatchRetryEvidence e) => e.phase = "failed";

        [Theory]
        [InlineData("mixed", "a.dwg|c.dwg")]
        [InlineData("legacySafe", "a.dwg")]
        [InlineData("cancelledRun", "c.dwg")]
        [InlineData("legacyUnsafe", "!图纸「a.dwg」上次失败后的任务或存盘状态无法确定")]
        [InlineData("review", "!图纸「a.dwg」的云端任务或积分回执待核查")]
        [InlineData("unfinished", "!上次批量可能尚未结束")]
        [InlineData("evidenceBlocks", "!图纸「a.dwg」云端任务可能已创建")]
        [InlineData("runMismatch", "!RETRY_EVIDENCE_RUN_MISMATCH")]
        [InlineData("duplicate", "!RETRY_DUPLICATE_DRAWING")]
        public void ReadRetryReport_ReturnsRetryableDrawingsOrAbortsOnAnyUncertainRow(string scenario, string expected)
        {
            var rows = new List<Dictionary<string, object>>();
            bool finished = true;
            // Each case builds the rows of one earlier report, and a case marked finished false
            // stands for a run that did not end.
            switch (scenario)
            {
                // Only a and c are returned. a failed with safe evidence; c was skipped with no
                // evidence, and its error lets it be retried. The successful and deferred rows are
                // not returned.
                case "mixed":
                    rows.Add(Row("a.dwg", "失败", "open_failed:x", FailedBeforeCloud));
                    rows.Add(Row("sub/b.dwg", "成功", "", e => { e.phase = "completed"; e.persistence = "saved"; }));
                    rows.Add(Row("c.dwg", "跳过", "open_in_cad"));
                    rows.Add(Row("d.dwg", "延后(字符上限)", "deferred_char_limit", e => e.phase = "deferred"));
                    break;
                case "legacySafe": rows.Add(Row("a.dwg", "失败", "open_failed:locked")); break;
                // An unfinished report is still read when its rows are a success and a drawing
                // cancelled before its file was started.
                case "cancelledRun":
                    finished = false;
                    rows.Add(Row("a.dwg", "成功", ""));
                    rows.Add(Row("c.dwg", "未处理(已取消)", "batch_canceled_before_file", FailedBeforeCloud));
                    break;
                // A failure without evidence, whose error is a cloud timeout, aborts the read
                // because a cloud job may exist.
                case "legacyUnsafe": rows.Add(Row("a.dwg", "失败", "cloud_timeout")); break;
                case "review": rows.Add(Row("a.dwg", "进行中(需核查)", "")); break;
                // The same failure that is retryable in legacySafe aborts here, only because the
                // report is unfinished.
                case "unfinished": finished = false; rows.Add(Row("a.dwg", "失败", "open_failed:x")); break;
                case "evidenceBlocks":
                    rows.Add(Row("a.dwg", "失败", "job_failed", e => { e.phase = "failed"; e.submission = "may_have_started"; e.cancel = "not_requested"; }));
                    break;
                // Evidence whose run id differs from the report stamp is refused.
                case "runMismatch": rows.Add(Row("a.dwg", "失败", "x", e => { e.phase = "failed"; e.run_id = "20240101-000000"; })); break;
                case "duplicate":
                    // a.dwg and A.DWG name one drawing once case is ignored, so the report is
                    // refused.
                    rows.Add(Row("a.dwg", "失败", "open_failed:x"));
                    rows.Add(Row("A.DWG", "成功", ""));
                    break;
            }

            using (var dir = new TempDir())
            {
                string root = dir.File("in");
                var inputs = new[] { dir.Write("in/a.dwg"), dir.Write("in/sub/b.dwg"), dir.Write("in/c.dwg") };
                var report = new Dictionary<string, object> { { "stamp", Stamp }, { "finished", finished }, { "files", rows } };
                // The report is written with the policy's own serializer, so the reader gets the
                // format it expects.
                string path = dir.Write("DRARAZO_BATCH_" + Stamp + ".json", BatchPathPolicy.SerializeBatchReport(report));

                // Any abort throws and returns no partial list of drawings.
                if (expected.StartsWith("!"))
                    Throws<IOException>(() => BatchPathPolicy.ReadRetryReport(root, inputs, path), expected.Substring(1));
                else
                    Assert.Equal(expected.Split('|').Select(Rel).OrderBy(k => k), BatchPathPolicy.ReadRetryReport(root, inputs, path).OrderBy(k => k));
            }
        }

        [Theory]
        [InlineData("latest", "DRARAZO_BATCH_20240102-090000.json")]
        [InlineData("sameSecond", "!RETRY_REPORT_SAME_SECOND_AMBIGUOUS")]
        [InlineData("badName", "!RETRY_REPORT_BAD_FILENAME")]
        [InlineData("future", "!RETRY_REPORT_FUTURE_TIMESTAMP")]
        [InlineData("stampMismatch", "!RETRY_REPORT_STAMP_MISMATCH")]
        [InlineData("none", "!RETRY_REPORT_MISSING")]
        public void FindLatestRetryReport_PicksTheOneNewestWellNamedReport(string scenario, string expected)
        {
            using (var dir = new TempDir())
            {
                // The stamp inside the report defaults to the one in its file name, and the
                // stampMismatch case makes them differ.
                void Report(string nameStamp, string innerStamp = null) => dir.Write("DRARAZO_BATCH_" + nameStamp + ".json",
                    BatchPathPolicy.SerializeBatchReport(new Dictionary<string, object> { { "stamp", innerStamp ?? nameStamp }, { "finished", true } }));
                if (scenario != "none")
                {
                    Report("20240101-235959");
                    // Of two well-named reports, the newer stamp wins.
                    Report("20240102-090000", scenario == "stampMismatch" ? "20240102-090001" : null);
                }
                // The same second with an extra suffix makes the choice of newest ambiguous, so no
                // report is picked.
                if (scenario == "sameSecond") Report("20240102-090000-0123456789abcdef0123456789abcdef");
                if (scenario == "badName") Report("2024-01-03");
                // The stamp is in local time and a day ahead, so it lies in the future.
                if (scenario == "future") Report(DateTime.Now.AddDays(1).ToString("yyyyMMdd-HHmmss"));

                if (expected.StartsWith("!"))
                    Throws<IOException>(() => BatchPathPolicy.FindLatestRetryReport(dir.Path), expected.Substring(1));
                else
                    Assert.Equal(dir.File(expected), BatchPathPolicy.FindLatestRetryReport(dir.Path));
            }
        }

        [Fact]
        public void ReadBatchReport_RefusesInvalidUtf8InsteadOfSubstituting()
        {
            using (var dir = new TempDir())
            {
                string path = dir.File("r.json");
                // The two raw bytes inside the string value are not valid UTF-8, so reading must
                // throw instead of putting in a replacement character.
                File.WriteAllBytes(path, new byte[] { (byte)'{', (byte)'"', (byte)'s', (byte)'"', (byte)':', (byte)'"', 0xC3, 0x28, (byte)'"', (byte)'}' });
                Assert.ThrowsAny<ArgumentException>(() => BatchPathPolicy.ReadBatchReport(path));
            }
        }

        /// <summary>
        /// A null error means success. An empty error means any IOException, because every message
        /// starts with an empty string.
        /// </summary>
        [Theory]
        [InlineData("in/.stage.dwg", "in/a.drarazo.dwg", null)]
        [InlineData("in/.stage.dwg", "out/a.drarazo.dwg", "STAGING_DIRECTORY_MISMATCH")]
        [InlineData("in/.stage.dwg", "in/existing.dwg", "")]
        public void CommitStagedFile_RenamesWithinOneFolderAndNeverOverwrites(string stage, string destination, string error)
        {
            using (var dir = new TempDir())
            {
                string stagePath = dir.Write(stage, "staged");
                dir.Write("in/existing.dwg", "keep");
                Directory.CreateDirectory(dir.File("out"));
                if (error == null)
                {
                    // The staged file becomes the destination and no longer exists under its
                    // staging name.
                    BatchPathPolicy.CommitStagedFile(stagePath, dir.File(destination));
                    Assert.Equal("staged", File.ReadAllText(dir.File(destination)));
                    Assert.False(File.Exists(stagePath));
                    return;
                }
                // After a refusal the staged file and the existing file are both unchanged.
                Throws<IOException>(() => BatchPathPolicy.CommitStagedFile(stagePath, dir.File(destination)), error);
                Assert.Equal("staged", File.ReadAllText(stagePath));
                Assert.Equal("keep", File.ReadAllText(dir.File("in/existing.dwg")));
                // A refused move into another folder leaves nothing in that folder.
                Assert.False(File.Exists(dir.File("out/a.drarazo.dwg")));
            }
        }
    }
}
