/*
 * Runs a bundled OCR executable as a long-lived child process and turns image paths into raw JSON
 * responses or parsed recognition results. Recognize and RecognizeRawJson take the single lock and
 * start the child on demand through EnsureStartedLocked. They then write one JSON request line to
 * stdin and wait for a JSON-shaped line from a queue that a background stdout pump fills. A second
 * pump drains stderr into a counter and a short tail. A write failure, timeout or exception kills
 * the child and clears the process, writer and queue together, so the next call starts a fresh
 * child; Dispose does the same and blocks later starts.
 */
#nullable enable
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Drarazo.Core.Models.Tianzheng;
using Drarazo.Core.Processing.Tianzheng;

namespace Drarazo.GstarCAD.Legacy.Tianzheng
{
    /// <summary>
    /// Reusable local client for <c>RapidOCR-json.exe</c> stdin/stdout JSON protocol.
    /// </summary>
    /// <remarks>
    /// The protocol is request/response plus asynchronous log lines:
    /// one request line maps to one single-line JSON object. The child is
    /// allowed to emit human-readable logs on stdout, so a response is recognized
    /// by shape, never by arrival order.
    /// Line framing is explicit, stdout lines are queued without blocking the pipe,
    /// stderr is drained continuously, and malformed or unavailable OCR fails open.
    /// </remarks>
    public sealed class RapidOcrProcessClient : IDisposable
    {
        /// <summary>
        /// Timeouts in milliseconds; values from callers pass through NormalizeTimeout, which
        /// replaces non-positive ones with a default and clamps the rest to MaxTimeoutMs.
        /// </summary>
        public const int DefaultInitTimeoutMs = 15000;
        public const int DefaultResponseTimeoutMs = 6000;
        public const int MaxTimeoutMs = 120000;

        /// <summary>
        /// EnsureStartedLocked treats the child as ready as soon as any stdout line contains this
        /// text.
        /// </summary>
        private const string InitMarker = "OCR init completed.";
        /// <summary>
        /// Used by the parameterless constructor as the child's command line; the child's working
        /// directory is set to the executable's folder, so relative names here are taken from
        /// there.
        /// </summary>
        private const string DefaultArguments =
            "--models=models " +
            "--det=ch_PP-OCRv3_det_infer.onnx " +
            "--cls=ch_ppocr_mobile_v2.0_cls_infer.onnx " +
            "--rec=rec_ch_PP-OCRv4_infer.onnx " +
            "--keys=dict_chinese.txt " +
            "--doAngle=0 " +
            "--mostAngle=0 " +
            "--ensureAscii=1";

        /// <summary>Per-line cap before the line resynchronizer enters discard mode.</summary>
        private const int MaxLineChars = 4 * 1024 * 1024;

        /// <summary>Queued lines before the pump drops instead of blocking the native pipe.</summary>
        private const int MaxQueuedLines = 4096;

        /// <summary>
        /// PumpStderr keeps at most this many characters of each read in StderrTail.
        /// </summary>
        private const int StderrTailChars = 512;
        /// <summary>
        /// Upper bound on waiting for a killed child to exit before its handles are disposed.
        /// </summary>
        private const int ExitWaitMs = 2000;

        /// <summary>
        /// Guards the process, writer, queue and the init and disposed flags; every method whose
        /// name ends in Locked is called with it held.
        /// </summary>
        private readonly object _sync = new object();
        private readonly string _exePath;
        private readonly string _arguments;

        /// <summary>
        /// These three are replaced together on each start and cleared together in
        /// KillProcessLocked, and are null while no child is running.
        /// </summary>
        private Process? _process;
        private StreamWriter? _stdin;
        private BlockingCollection<string>? _stdoutLines;
        /// <summary>
        /// Set only after the init marker arrives; reuse also requires the process to still be
        /// alive.
        /// </summary>
        private bool _isInitialized;
        private bool _disposed;

        /// <summary>
        /// These are read by the public properties without the lock, and the stderr fields are
        /// written from the stderr pump thread, hence the Interlocked and volatile access.
        /// </summary>
        private int _startCount;
        private long _stderrChars;
        private volatile string _stderrTail = string.Empty;
        private volatile string _lastError = string.Empty;

        public RapidOcrProcessClient()
            : this(ResolveExePath(), DefaultArguments)
        {
        }

        public RapidOcrProcessClient(string? exePath, string arguments)
        {
            // An empty path is stored as null, so IsAvailable is false and each start attempt
            // records an error instead of trying to launch.
            _exePath = string.IsNullOrEmpty(exePath) ? null : exePath;
            _arguments = arguments ?? string.Empty;
        }

        /// <summary>Whether the bundled OCR executable is present in this installation.</summary>
        public bool IsAvailable => !string.IsNullOrEmpty(_exePath) && File.Exists(_exePath);
        /// <summary>How many OCR child processes have been started by this client.</summary>
        public int StartCount => Volatile.Read(ref _startCount);
        /// <summary>Characters drained from stderr.</summary>
        public long StderrCharCount => Interlocked.Read(ref _stderrChars);
        /// <summary>The last 512 characters of the OCR process standard error.</summary>
        public string StderrTail => _stderrTail;
        /// <summary>The most recent problem for diagnostics. It is metadata only and is never OCR text.</summary>
        public string LastError => _lastError;
        /// <summary>Pid of the current child process, if any.</summary>
        public int? ProcessId
        {
            get
            {
                lock (_sync)
                {
                    // Reading Id on a process that is not running can throw; any exception is
                    // reported as no pid.
                    try { return _process == null ? (int?)null : _process.Id; }
                    catch { return null; }
                }
            }
        }

        /// <summary>
        /// Assumes the OCR folder sits beside the assembly's folder: an assembly at
        /// D:\App\bin\Plugin.dll gives D:\App\RapidOCR-json\RapidOCR-json.exe. The result is not
        /// checked for existence; null comes back for empty input, a directory with no parent, or
        /// any path error.
        /// </summary>
        public static string? DeriveBundledOcrPath(string? assemblyPath)
        {
            if (string.IsNullOrEmpty(assemblyPath)) return null;
            try
            {
                var asmDir = Path.GetDirectoryName(Path.GetFullPath(assemblyPath));
                if (string.IsNullOrEmpty(asmDir)) return null;
                var parent = Directory.GetParent(asmDir);
                if (parent == null) return null;
                return Path.GetFullPath(Path.Combine(parent.FullName, "RapidOCR-json", "RapidOCR-json.exe"));
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Returns the first candidate that exists, in this order: the parent-level bundle from
        /// DeriveBundledOcrPath, a RapidOCR-json folder beside the assembly, the RAPIDOCR_JSON_PATH
        /// environment variable, then a folder under the application base directory. Each step
        /// swallows its own exceptions, so a failing step only moves on to the next; null means
        /// nothing was found.
        /// </summary>
        public static string? ResolveExePath(string? assemblyLocation = null)
        {
            if (string.IsNullOrEmpty(assemblyLocation))
            {
                // Assembly.Location is empty for an assembly loaded from bytes; then only the
                // environment variable and base-directory checks run.
                try { assemblyLocation = typeof(RapidOcrProcessClient).Assembly.Location; }
                catch { assemblyLocation = null; }
            }

            if (!string.IsNullOrEmpty(assemblyLocation))
            {
                try
                {
                    var derived = DeriveBundledOcrPath(assemblyLocation);
                    if (!string.IsNullOrEmpty(derived) && File.Exists(derived)) return derived;

                    var binDir = Path.GetDirectoryName(Path.GetFullPath(assemblyLocation));
                    if (!string.IsNullOrEmpty(binDir))
                    {
                        var sibling = Path.Combine(binDir, "RapidOCR-json", "RapidOCR-json.exe");
                        if (File.Exists(sibling)) return Path.GetFullPath(sibling);
                    }
                }
                catch { }
            }

            try
            {
                var env = Environment.GetEnvironmentVariable("RAPIDOCR_JSON_PATH");
                if (!string.IsNullOrEmpty(env) && File.Exists(env)) return Path.GetFullPath(env);
            }
            catch { }

            try
            {
                var baseDir = AppDomain.CurrentDomain.BaseDirectory;
                if (!string.IsNullOrEmpty(baseDir))
                {
                    var pluginBundle = Path.Combine(baseDir, "RapidOCR-json", "RapidOCR-json.exe");
                    if (File.Exists(pluginBundle)) return Path.GetFullPath(pluginBundle);
                }
            }
            catch { }

            return null;
        }

        /// <summary>
        /// Waits for any recognition in progress because it takes the same lock; a non-positive
        /// timeout means the default.
        /// </summary>
        public bool EnsureStarted(int initTimeoutMs = DefaultInitTimeoutMs)
        {
            lock (_sync)
            {
                return EnsureStartedLocked(NormalizeTimeout(initTimeoutMs, DefaultInitTimeoutMs));
            }
        }

        /// <summary>
        /// A missing image returns a Failed result without touching the child; a null or empty raw
        /// response maps to the same fallback, otherwise parsing is left to RapidOcrProtocolParser.
        /// </summary>
        public TianzhengRecognitionResult Recognize(string groupId, string imagePath, int timeoutMs = DefaultResponseTimeoutMs)
        {
            if (string.IsNullOrEmpty(imagePath) || !File.Exists(imagePath)) return CreateFallback(groupId);

            var json = RecognizeRawJson(imagePath, timeoutMs);
            if (string.IsNullOrEmpty(json)) return CreateFallback(groupId);

            return RapidOcrProtocolParser.Parse(groupId, json);
        }

        public string? RecognizeRawJson(string imagePath, int timeoutMs = DefaultResponseTimeoutMs)
        {
            if (string.IsNullOrEmpty(imagePath) || !File.Exists(imagePath)) return null;

            lock (_sync)
            {
                // Once disposed, the child is never restarted.
                if (_disposed) return null;

                // Always uses the default init timeout, whatever timeoutMs is, so a cold start can
                // add up to 15000 ms before the response deadline even begins.
                if (!EnsureStartedLocked(DefaultInitTimeoutMs))
                {
                    return null;
                }

                var responseTimeout = NormalizeTimeout(timeoutMs, DefaultResponseTimeoutMs);
                // Started before the drain and the write, so write time is charged to the same
                // deadline: with 6000 ms and a write taking 1000 ms, ReadResponseJson waits at
                // most about 5000 ms.
                var sw = Stopwatch.StartNew();

                try
                {
                    // Any line still queued here belongs to a request that already
                    // timed out; it must not be matched against the new request.
                    DrainStale(_stdoutLines!);

                    // On failure the child is killed rather than reused, because its pipe may
                    // still hold a half-written or unanswered request; the next call restarts it.
                    if (!WriteLineBounded(BuildRequestJson(imagePath), responseTimeout))
                    {
                        _lastError = "写入请求超时或失败";
                        KillProcessLocked();
                        return null;
                    }

                    var response = ReadResponseJson(_stdoutLines!, responseTimeout, sw);
                    if (string.IsNullOrEmpty(response))
                    {
                        _lastError = "等待响应超时或进程退出";
                        KillProcessLocked();
                        return null;
                    }

                    return response;
                }
                catch (Exception ex)
                {
                    // Only the exception message reaches LastError; the child is dropped as in the
                    // timeout paths.
                    _lastError = "识别异常: " + ex.Message;
                    KillProcessLocked();
                    return null;
                }
            }
        }

        /// <summary>
        /// Produces one line of the form {"image_path": "..."}, and a null path is sent as an empty
        /// string. Because AppendJsonString escapes every control character, the request can never
        /// contain a raw newline that would split it into two protocol lines.
        /// </summary>
        public static string BuildRequestJson(string? imagePath)
        {
            var sb = new StringBuilder();
            sb.Append("{\"image_path\": ");
            AppendJsonString(sb, imagePath ?? string.Empty);
            sb.Append('}');
            return sb.ToString();
        }

        private static void AppendJsonString(StringBuilder sb, string value)
        {
            sb.Append('"');
            for (int i = 0; i < value.Length; i++)
            {
                char c = value[i];
                switch (c)
                {
                    case '"': sb.Append("\\\""); break;
                    case '\\': sb.Append("\\\\"); break;
                    case '\b': sb.Append("\\b"); break;
                    case '\f': sb.Append("\\f"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\t': sb.Append("\\t"); break;
                    default:
                        if (c < ' ' || c > '~') sb.Append("\\u" + ((int)c).ToString("x4"));
                        else sb.Append(c);
                        break;
                }
            }
            sb.Append('"');
        }

        /// <summary>
        /// Failed status with empty text and no confidence; each failure path of Recognize returns
        /// this shape.
        /// </summary>
        private static TianzhengRecognitionResult CreateFallback(string groupId)
        {
            return new TianzhengRecognitionResult
            {
                GroupId = groupId,
                Engine = "RapidOCR-json",
                Text = string.Empty,
                Confidence = null,
                Status = TianzhengRecognitionStatus.Failed
            };
        }

        /// <summary>
        /// -1 gives the fallback, 200000 gives 120000, and 5000 stays 5000.
        /// </summary>
        private static int NormalizeTimeout(int timeoutMs, int fallbackMs)
        {
            if (timeoutMs <= 0) return fallbackMs;
            return timeoutMs > MaxTimeoutMs ? MaxTimeoutMs : timeoutMs;
        }

        /// <summary>Starts the child and proves protocol readiness.</summary>
        /// <remarks>
        /// RapidOCR prints OCR configuration logs, then the init marker.
        /// No request is sent before the marker has arrived.
        /// </remarks>
        private bool EnsureStartedLocked(int initTimeoutMs)
        {
            if (_disposed) return false;
            // Reuse needs both the marker flag and a live process; a child that exited after init
            // falls through to a restart.
            if (_isInitialized && IsProcessAliveLocked()) return true;

            // Clears any dead or half-started child so its writer and queue are not carried into
            // the new start.
            KillProcessLocked();

            if (!IsAvailable)
            {
                _lastError = "未找到 RapidOCR-json 可执行文件";
                return false;
            }

            try
            {
                var psi = new ProcessStartInfo
                {
                    FileName = _exePath,
                    Arguments = _arguments,
                    WorkingDirectory = Path.GetDirectoryName(_exePath),
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    RedirectStandardInput = true,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    StandardOutputEncoding = Encoding.UTF8,
                    StandardErrorEncoding = Encoding.UTF8
                };

                // Process.Start can return null when no new process is started; that case leaves
                // the start counter unchanged.
                var proc = Process.Start(psi);
                if (proc == null)
                {
                    _lastError = "子进程启动失败";
                    return false;
                }

                Interlocked.Increment(ref _startCount);
                _process = proc;
                // AutoFlush keeps the pipe free of buffered stale requests.
                _stdin = new StreamWriter(proc.StandardInput.BaseStream, new UTF8Encoding(false)) { AutoFlush = true };
                // Bounded queue: once 4096 lines wait unread, Offer drops new ones instead of
                // blocking the stdout pump.
                _stdoutLines = new BlockingCollection<string>(new ConcurrentQueue<string>(), MaxQueuedLines);

                // Each start gets its own pump pair bound to this process's streams and this
                // queue.
                StartPump("RapidOCR-stdout", PumpStdout, proc.StandardOutput, _stdoutLines);
                StartPump("RapidOCR-stderr", PumpStderr, proc.StandardError, null);

                var sw = Stopwatch.StartNew();
                while (true)
                {
                    // The deadline is rechecked on each pass because configuration logs arrive
                    // before the marker. With 15000 ms and log lines at 3000 ms and 9000 ms, the
                    // waits are 15000, then 12000, then 6000 ms.
                    var remainingInit = initTimeoutMs - (int)sw.ElapsedMilliseconds;
                    if (remainingInit <= 0) break;

                    string? line;
                    // TryTake also returns false once the pump has completed the queue, so an
                    // early child exit ends the wait without using up the timeout.
                    if (!_stdoutLines.TryTake(out line, remainingInit)) break;
                    if (line!.Contains(InitMarker))
                    {
                        _isInitialized = true;
                        return true;
                    }
                }

                _lastError = "初始化超时或进程退出";
                KillProcessLocked();
                return false;
            }
            catch (Exception ex)
            {
                _lastError = "初始化异常: " + ex.Message;
                KillProcessLocked();
                return false;
            }
        }

        private bool IsProcessAliveLocked()
        {
            // Any failure reading HasExited counts as not alive, which forces a restart.
            try { return _process != null && !_process.HasExited; }
            catch { return false; }
        }

        private static void StartPump(
            string name,
            Action<StreamReader, BlockingCollection<string>> pump,
            StreamReader reader,
            BlockingCollection<string>? queue)
        {
            // Background threads never keep the host process alive; the stderr pump ignores its
            // queue argument, so passing null for it is harmless.
            var thread = new Thread(() => pump(reader, queue!))
            {
                IsBackground = true,
                Name = name
            };
            thread.Start();
        }

        /// <summary>Reads stdout strictly one bounded line at a time.</summary>
        private static void PumpStdout(StreamReader reader, BlockingCollection<string> queue)
        {
            // Reads in 4096-char chunks and frames lines by hand, so each line is queued as soon
            // as its newline arrives and a huge line cannot grow without limit.
            var buf = new char[MaxQueuedLines];
            var line = new StringBuilder();
            bool discarding = false;

            try
            {
                int read;
                while ((read = reader.Read(buf, 0, buf.Length)) > 0)
                {
                    for (int i = 0; i < read; i++)
                    {
                        char c = buf[i];
                        if (c != '\n')
                        {
                            if (!discarding)
                            {
                                // At 4194304 buffered chars the buffered part is dropped too, and
                                // discarding lasts until the next newline. The whole oversized
                                // line is lost and the following line starts clean.
                                if (line.Length >= MaxLineChars)
                                {
                                    // Oversized line: drop its tail until the terminator.
                                    discarding = true;
                                    line.Length = 0;
                                }
                                else
                                {
                                    line.Append(c);
                                }
                            }
                            continue;
                        }

                        if (!discarding)
                        {
                            // Tolerated \r\n framing, even across a read boundary.
                            int end = line.Length;
                            if (end > 0 && line[end - 1] == '\r') line.Length = end - 1;
                            Offer(queue, line.ToString());
                        }

                        line.Length = 0;
                        discarding = false;
                    }
                }

                // A final line without a newline is still delivered when the stream ends.
                if (!discarding && line.Length > 0) Offer(queue, line.ToString());
            }
            catch
            {
                // The child was killed or closed mid-read; remaining requests time out.
            }
            finally
            {
                // Completing the queue makes a waiting TryTake return at once instead of sleeping
                // out its timeout; KillProcessLocked may already have completed it.
                try { queue.CompleteAdding(); } catch { }
            }
        }

        /// <summary>Continuously drains stderr so the child can never block on it.</summary>
        private void PumpStderr(StreamReader reader, BlockingCollection<string>? unused)
        {
            var buf = new char[MaxQueuedLines];
            try
            {
                int read;
                while ((read = reader.Read(buf, 0, buf.Length)) > 0)
                {
                    // Each read replaces the tail with at most the last 512 chars of that read
                    // alone, so a 100-char read leaves a 100-char tail even after longer earlier
                    // output.
                    Interlocked.Add(ref _stderrChars, read);
                    int keep = Math.Min(read, StderrTailChars);
                    _stderrTail = new string(buf, read - keep, keep);
                }
            }
            catch { }
        }

        private static void Offer(BlockingCollection<string> queue, string line)
        {
            // TryAdd without a timeout returns false at once on a full queue, so the line is
            // dropped; adding after CompleteAdding throws InvalidOperationException, which is
            // ignored.
            try { queue.TryAdd(line); }
            catch (InvalidOperationException) { }
        }

        /// <summary>Discards lines queued for a previously timed-out request.</summary>
        private static void DrainStale(BlockingCollection<string> queue)
        {
            string? stale;
            while (queue.TryTake(out stale)) ;
        }

        /// <summary>One request line per write, with the write bounded by the deadline.</summary>
        private bool WriteLineBounded(string line, int timeoutMs)
        {
            // The task captures this local writer, not the field that KillProcessLocked clears.
            var writer = _stdin;
            if (writer == null) return false;

            // The write runs on a pool thread so a child that stops reading stdin cannot hold the
            // lock past the deadline; on timeout the task is left running and the caller kills the
            // child.
            var writeTask = Task.Run(() => writer.WriteLine(line));
            // Observe a late fault so it never surfaces as an unobserved task exception.
            writeTask.ContinueWith(t => { _ = t.Exception; }, TaskContinuationOptions.OnlyOnFaulted);

            try
            {
                // True only if the write finished in time without fault or cancellation.
                return writeTask.Wait(timeoutMs)
                    && writeTask.Status == TaskStatus.RanToCompletion;
            }
            catch (AggregateException)
            {
                // The write faulted, most often because the child exited and its pipe closed.
                return false;
            }
        }

        /// <summary>Consumes complete single-line JSON objects until the deadline.</summary>
        /// <remarks>
        /// Completed log lines are skipped by shape. Request identity is kept
        /// by the caller's deadline and stale-line drain rather than by a
        /// child request id.
        /// </remarks>
        private static string? ReadResponseJson(BlockingCollection<string> queue, int timeoutMs, Stopwatch elapsed)
        {
            while (true)
            {
                var remaining = timeoutMs - (int)elapsed.ElapsedMilliseconds;
                if (remaining <= 0) return null;

                string? candidate;
                // False on timeout, or as soon as the pump has completed the queue after the
                // child's output ended.
                if (!queue.TryTake(out candidate, remaining)) return null;

                candidate = candidate!.Trim();
                // After trimming, a line must start with {, end with } and contain the quoted key
                // code; anything else, such as the init marker, is skipped and the wait goes on
                // with the remaining time.
                if (candidate.StartsWith("{", StringComparison.Ordinal)
                    && candidate.EndsWith("}", StringComparison.Ordinal)
                    && candidate.Contains("\"code\""))
                {
                    return candidate;
                }
            }
        }

        private void KillProcessLocked()
        {
            // Clearing the flag makes the next EnsureStartedLocked start a new child.
            _isInitialized = false;

            var proc = _process;
            var writer = _stdin;
            var queue = _stdoutLines;
            // The fields are cleared before cleanup, so later calls see no process whatever the
            // cleanup steps do.
            _process = null;
            _stdin = null;
            _stdoutLines = null;

            // Wake the pump even when the child does not exit cleanly.
            if (queue != null) { try { queue.CompleteAdding(); } catch { } }

            if (proc != null)
            {
                // Kill, then a bounded wait, then disposal of the writer and the process; each
                // step swallows its own exceptions so the rest still run.
                try { if (!proc.HasExited) proc.Kill(); }
                catch { }
                try { proc.WaitForExit(ExitWaitMs); }
                catch { }
            }

            if (writer != null) { try { writer.Dispose(); } catch { } }
            if (proc != null) { try { proc.Dispose(); } catch { } }
        }

        public void Dispose()
        {
            lock (_sync)
            {
                // Set before the kill under the same lock, so no later call can restart the child;
                // a second Dispose finds nothing left to clean.
                _disposed = true;
                KillProcessLocked();
            }
        }
    }
}
