/*
 * Runs the RapidOCR-json executable as a long-lived child process, sends each image path as one
 * JSON request line on its stdin, and returns the first JSON response line read back. All process
 * state (the Process, the stdin writer, the stdout line queue and the initialized flag) is guarded
 * by _sync, and every public method that touches it takes that lock, so only one request is in
 * flight at a time. EnsureStartedLocked starts the process and waits for the init marker, while
 * background pump threads feed stdout lines into a bounded queue and record stderr.
 * RecognizeRawJson drains stale lines, writes the request, then reads the response within one
 * shared time budget. Any start, write or read failure goes through KillProcessLocked, which
 * clears the state so the next call starts a fresh process.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Drarazo.Core.Models.Tianzheng;
using Drarazo.Core.Processing.Tianzheng;

namespace Drarazo.AutoCAD.Legacy.Tianzheng
{
    /// <summary>
    /// Synchronous RapidOCR-json subprocess client.
    /// Writes go out in UTF-8; responses are pumped by worker threads into concurrent queues
    /// so every wait is bounded and never blocks directly on stdout.
    /// </summary>
    public sealed class RapidOcrProcessClient : IDisposable
    {
        /// <summary>
        /// Timeouts are in milliseconds; NormalizeTimeout replaces zero or negative values with
        /// these defaults and caps larger ones at MaxTimeoutMs.
        /// </summary>
        public const int DefaultInitTimeoutMs = 15000;
        public const int DefaultResponseTimeoutMs = 6000;
        public const int MaxTimeoutMs = 120000;

        /// <summary>
        /// EnsureStartedLocked treats the process as ready only once a stdout line contains this
        /// text.
        /// </summary>
        private const string InitMarker = "OCR init completed.";
        private const string DefaultArguments =
            "--models=models --det=ch_PP-OCRv3_det_infer.onnx " +
            "--cls=ch_ppocr_mobile_v2.0_cls_infer.onnx " +
            "--rec=rec_ch_PP-OCRv4_infer.onnx --keys=dict_chinese.txt " +
            "--doAngle=0 --mostAngle=0 --ensureAscii=1";
        /// <summary>
        /// Longest stdout line PumpStdout keeps (1 &lt;&lt; 22 = 4,194,304 chars); longer lines are
        /// discarded whole.
        /// </summary>
        private const int MaxLineChars = 1 << 22;
        /// <summary>
        /// Capacity of the stdout queue; Offer uses a non-blocking TryAdd, so lines arriving while
        /// it is full are dropped rather than stalling the pump.
        /// </summary>
        private const int MaxQueuedLines = 4096;
        /// <summary>
        /// Upper bound on StderrTail, taken from the end of the latest stderr read.
        /// </summary>
        private const int StderrTailChars = 512;
        /// <summary>
        /// How long KillProcessLocked waits for a killed process to exit before disposing it.
        /// </summary>
        private const int ExitWaitMs = 2000;

        private readonly string _exePath;
        private readonly string _arguments;
        private readonly object _sync = new object();

        /// <summary>
        /// These three are replaced together on each start and nulled together by
        /// KillProcessLocked, and are only touched while _sync is held.
        /// </summary>
        private Process _process;
        private StreamWriter _stdin;
        private BlockingCollection<string> _stdoutLines;
        /// <summary>
        /// True only after the init marker was seen for the current process; KillProcessLocked
        /// resets it.
        /// </summary>
        private bool _isInitialized;
        private bool _disposed;
        /// <summary>
        /// Incremented on every successful Process.Start, so a value above one means the process
        /// was started again after being killed or exiting.
        /// </summary>
        private int _startCount;
        private long _stderrChars;
        /// <summary>
        /// Written by the stderr pump thread and read without the lock, hence volatile; _lastError
        /// keeps the latest failure message and is not cleared by a later success.
        /// </summary>
        private volatile string _stderrTail = string.Empty;
        private volatile string _lastError = string.Empty;

        /// <summary>
        /// Checks the disk on every read, so it turns false if the executable is removed after
        /// construction.
        /// </summary>
        public bool IsAvailable
        {
            get { return !string.IsNullOrEmpty(_exePath) && File.Exists(_exePath); }
        }

        public int StartCount { get { return Volatile.Read(ref _startCount); } }
        public long StderrCharCount { get { return Interlocked.Read(ref _stderrChars); } }
        public string StderrTail { get { return _stderrTail; } }
        public string LastError { get { return _lastError; } }

        /// <summary>
        /// Process.Id throws once the process object can't be queried; that case reports null as if
        /// no process existed.
        /// </summary>
        public int? ProcessId
        {
            get
            {
                lock (_sync)
                {
                    try
                    {
                        return _process != null ? (int?)_process.Id : null;
                    }
                    catch
                    {
                        return null;
                    }
                }
            }
        }

        /// <summary>
        /// The path is resolved once here; if nothing is found the client stays unavailable and
        /// every start attempt fails with the not-found message.
        /// </summary>
        public RapidOcrProcessClient()
            : this(ResolveExePath(), DefaultArguments)
        {
        }

        public RapidOcrProcessClient(string exePath, string arguments)
        {
            // An empty path is stored as null so IsAvailable reports it as missing.
            _exePath = string.IsNullOrEmpty(exePath) ? null : exePath;
            _arguments = arguments ?? string.Empty;
        }

        /// <summary>
        /// Derives RapidOCR-json/RapidOCR-json.exe in the parent of the assembly's folder.
        /// </summary>
        public static string DeriveBundledOcrPath(string assemblyPath)
        {
            // Example: C:\x\runtime\Drarazo.dll gives C:\x\RapidOCR-json\RapidOCR-json.exe. Any
            // path error returns null rather than throwing.
            if (string.IsNullOrEmpty(assemblyPath))
            {
                return null;
            }
            try
            {
                string dir = Path.GetDirectoryName(Path.GetFullPath(assemblyPath));
                if (string.IsNullOrEmpty(dir))
                {
                    return null;
                }
                DirectoryInfo parent = Directory.GetParent(dir);
                if (parent == null)
                {
                    return null;
                }
                return Path.GetFullPath(Path.Combine(parent.FullName, "RapidOCR-json", "RapidOCR-json.exe"));
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Resolve the bundled RapidOCR-json.exe, deriving from the explicit DLL path first.
        /// Order: RapidOCR-json/RapidOCR-json.exe beside the DLL's parent folder ->
        /// assembly dir -> env override -> base dir.
        /// </summary>
        public static string ResolveExePath(string assemblyLocation = null)
        {
            // Without an explicit location the loaded assembly's own Location is used; if reading
            // it throws or gives an empty string, only the environment and base-directory steps
            // remain.
            if (string.IsNullOrEmpty(assemblyLocation))
            {
                try { assemblyLocation = typeof(RapidOcrProcessClient).Assembly.Location; }
                catch { assemblyLocation = null; }
            }

            if (!string.IsNullOrEmpty(assemblyLocation))
            {
                try
                {
                    string primary = DeriveBundledOcrPath(assemblyLocation);
                    if (!string.IsNullOrEmpty(primary) && File.Exists(primary))
                    {
                        return primary;
                    }
                    // Second candidate: a RapidOCR-json folder inside the assembly's own folder,
                    // e.g. C:\x\runtime\RapidOCR-json\RapidOCR-json.exe.
                    string dir = Path.GetDirectoryName(Path.GetFullPath(assemblyLocation));
                    if (!string.IsNullOrEmpty(dir))
                    {
                        string bundled = Path.Combine(dir, "RapidOCR-json", "RapidOCR-json.exe");
                        if (File.Exists(bundled))
                        {
                            return Path.GetFullPath(bundled);
                        }
                    }
                }
                catch { }
            }

            // Each step swallows its own exceptions so a bad path only moves on to the next
            // candidate; null means no candidate existed.
            try
            {
                // The override must name the executable file itself, not its folder, since
                // File.Exists is what is checked.
                string env = Environment.GetEnvironmentVariable("RAPIDOCR_JSON_PATH");
                if (!string.IsNullOrEmpty(env) && File.Exists(env))
                {
                    return Path.GetFullPath(env);
                }
            }
            catch { }

            // RapidOCR-json is only intentionally bundled beside runtime\TorbeVel.dll, but an
            // assembly loaded from a UNC/custom directory cannot infer its bundle from that folder.
            // Keep this deterministic fallback for CAD's normal NETLOAD process directory.
            try
            {
                string baseDir = AppDomain.CurrentDomain.BaseDirectory;
                if (!string.IsNullOrEmpty(baseDir))
                {
                    string appBundled = Path.Combine(baseDir, "RapidOCR-json", "RapidOCR-json.exe");
                    if (File.Exists(appBundled))
                    {
                        return Path.GetFullPath(appBundled);
                    }
                }
            }
            catch { }

            return null;
        }

        /// <summary>
        /// Returns true at once when an initialized process is still alive; otherwise starts one
        /// within the normalized timeout.
        /// </summary>
        public bool EnsureStarted(int initTimeoutMs = DefaultInitTimeoutMs)
        {
            lock (_sync)
            {
                return EnsureStartedLocked(NormalizeTimeout(initTimeoutMs, DefaultInitTimeoutMs));
            }
        }

        /// <summary>
        /// A missing image or an empty response both produce a CommunicationFallback result with
        /// empty text and null confidence, so callers get a result object instead of null; only a
        /// real response line reaches the parser.
        /// </summary>
        public TianzhengRecognitionResult Recognize(string groupId, string imagePath, int timeoutMs = DefaultResponseTimeoutMs)
        {
            if (string.IsNullOrEmpty(imagePath) || !File.Exists(imagePath))
            {
                return CreateFallback(groupId);
            }

            string json = RecognizeRawJson(imagePath, timeoutMs);
            if (string.IsNullOrEmpty(json))
            {
                return CreateFallback(groupId);
            }

            return RapidOcrProtocolParser.Parse(groupId, json);
        }

        public string RecognizeRawJson(string imagePath, int timeoutMs = DefaultResponseTimeoutMs)
        {
            if (string.IsNullOrEmpty(imagePath) || !File.Exists(imagePath))
            {
                return null;
            }

            // The lock spans start, write and read, so concurrent callers wait their turn and each
            // response is taken for its own request.
            lock (_sync)
            {
                // A start triggered here uses the default init timeout, not timeoutMs.
                if (_disposed || !EnsureStartedLocked(DefaultInitTimeoutMs))
                {
                    return null;
                }

                int limit = NormalizeTimeout(timeoutMs, DefaultResponseTimeoutMs);
                // One stopwatch spans both the write and the read, so limit bounds the whole
                // exchange: with 6000 ms and a write taking 1000 ms, ReadResponseJson gets at most
                // 5000 ms.
                Stopwatch phase = Stopwatch.StartNew();
                try
                {
                    // Removes lines left over from earlier output, such as log lines, so they
                    // can't be taken as this request's response.
                    DrainStale(_stdoutLines);

                    // On failure the process is killed because its pipes are in an unknown state;
                    // the next call restarts it, and a late answer to this request can't be read
                    // as the answer to the next one.
                    if (!WriteLineBounded(BuildRequestJson(imagePath), limit))
                    {
                        _lastError = "写入请求超时或失败";
                        KillProcessLocked();
                        return null;
                    }

                    string response = ReadResponseJson(_stdoutLines, limit, phase);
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
                    // Any exception likewise kills the process and returns null, with the message
                    // kept in LastError.
                    _lastError = "识别异常: " + ex.Message;
                    KillProcessLocked();
                    return null;
                }
            }
        }

        /// <summary>
        /// Build the one-line request consumed by RapidOCR-json. ensureAscii=1 keeps every non-ASCII
        /// code unit as a literal \uXXXX escape, so paths with spaces, UNC segments and CJK paths are
        /// emitted as pure ASCII JSON regardless of the target decoder.
        /// </summary>
        public static string BuildRequestJson(string imagePath)
        {
            StringBuilder sb = new StringBuilder();
            // Example: C:\a b\x.png becomes {"image_path": "C:\\a b\\x.png"}; a null path is sent
            // as an empty string.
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
                    case '"':
                        sb.Append("\\\"");
                        break;
                    case '\\':
                        sb.Append("\\\\");
                        break;
                    case '\b':
                        sb.Append("\\b");
                        break;
                    case '\f':
                        sb.Append("\\f");
                        break;
                    case '\n':
                        sb.Append("\\n");
                        break;
                    case '\r':
                        sb.Append("\\r");
                        break;
                    case '\t':
                        sb.Append("\\t");
                        break;
                    default:
                        if (c < 0x20 || c > 0x7E)
                        {
                            sb.Append("\\u");
                            sb.Append(((int)c).ToString("x4"));
                        }
                        else
                        {
                            sb.Append(c);
                        }
                        break;
                }
            }
            sb.Append('"');
        }

        private static TianzhengRecognitionResult CreateFallback(string groupId)
        {
            return new TianzhengRecognitionResult
            {
                GroupId = groupId,
                Engine = "RapidOCR-json",
                Text = string.Empty,
                Confidence = null,
                Status = TianzhengRecognitionStatus.CommunicationFallback
            };
        }

        /// <summary>
        /// Example: 0 or -5 gives fallbackMs, 5000 stays 5000, and 200000 becomes 120000.
        /// </summary>
        private static int NormalizeTimeout(int timeoutMs, int fallbackMs)
        {
            if (timeoutMs <= 0)
            {
                return fallbackMs;
            }
            return timeoutMs > MaxTimeoutMs ? MaxTimeoutMs : timeoutMs;
        }

        // ---------------------------------------------------------------
        // process lifecycle
        // ---------------------------------------------------------------

        private bool EnsureStartedLocked(int initTimeoutMs)
        {
            // A disposed client never starts a process again.
            if (_disposed)
            {
                return false;
            }
            if (_isInitialized && IsProcessAliveLocked())
            {
                return true;
            }

            // Removes whatever is left of an earlier process, whether it exited or never finished
            // initializing, before a new one is started.
            KillProcessLocked();

            if (!IsAvailable)
            {
                _lastError = "未找到 RapidOCR-json 可执行文件";
                return false;
            }

            try
            {
                // The working directory is the executable's folder, so relative paths in the
                // arguments resolve against it.
                ProcessStartInfo psi = new ProcessStartInfo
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

                Process process = Process.Start(psi);
                if (process == null)
                {
                    _lastError = "子进程启动失败";
                    return false;
                }

                Interlocked.Increment(ref _startCount);
                _process = process;

                // stdin gets its own UTF-8 writer without a byte-order mark over the raw stream,
                // and AutoFlush pushes each request line to the child as soon as it is written.
                UTF8Encoding noBom = new UTF8Encoding(false);
                _stdin = new StreamWriter(process.StandardInput.BaseStream, noBom) { AutoFlush = true };
                // Each process gets a fresh queue; the previous one was completed by
                // KillProcessLocked, so pumps still running for an old process can't add to this
                // one.
                _stdoutLines = new BlockingCollection<string>(new ConcurrentQueue<string>(), MaxQueuedLines);

                // Both pumps start before the wait for the marker, so the child's output and error
                // pipes are read while it initializes.
                StartPump("RapidOCR-stdout", PumpStdout, process.StandardOutput, _stdoutLines);
                StartPump("RapidOCR-stderr", PumpStderr, process.StandardError, null);

                Stopwatch elapsed = Stopwatch.StartNew();
                while (true)
                {
                    // The remaining budget shrinks with each line read; lines before the marker
                    // are discarded.
                    int remaining = initTimeoutMs - (int)elapsed.ElapsedMilliseconds;
                    if (remaining <= 0)
                    {
                        break;
                    }

                    string line;
                    // TryTake also returns false at once when the process exits, because the
                    // stdout pump completes the queue at end of stream.
                    if (!_stdoutLines.TryTake(out line, remaining))
                    {
                        break;
                    }

                    if (line.Contains(InitMarker))
                    {
                        _isInitialized = true;
                        return true;
                    }
                }

                // Reached on timeout or exit; the half-started process is killed so the next call
                // retries from scratch.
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
            try
            {
                // HasExited can throw for a process that can't be queried; that counts as dead and
                // leads to a restart.
                return _process != null && !_process.HasExited;
            }
            catch
            {
                return false;
            }
        }

        private static void StartPump(string name, Action<StreamReader, BlockingCollection<string>> pump, StreamReader reader, BlockingCollection<string> queue)
        {
            // Background threads never keep the host process alive; each ends when its stream
            // reaches end or throws.
            Thread thread = new Thread(delegate() { pump(reader, queue); });
            thread.IsBackground = true;
            thread.Name = name;
            thread.Start();
        }

        /// <summary>
        /// Read stdout incrementally instead of using StreamReader.ReadLine: ReadLine buffers
        /// indefinitely and retains multi-MB responses from OCR drawings. Carriage returns from
        /// CreateProcess line endings are stripped; the collection itself is bounded.
        /// </summary>
        private static void PumpStdout(StreamReader reader, BlockingCollection<string> queue)
        {
            char[] buffer = new char[1 << 12];
            StringBuilder line = new StringBuilder();
            bool skipping = false;
            try
            {
                int read;
                while ((read = reader.Read(buffer, 0, buffer.Length)) > 0)
                {
                    for (int i = 0; i < read; i++)
                    {
                        char ch = buffer[i];
                        // Lines end at \n, and a \r just before it is removed, so "x\r\n" yields
                        // "x".
                        if (ch == '\n')
                        {
                            if (!skipping)
                            {
                                int len = line.Length;
                                if (len > 0 && line[len - 1] == '\r')
                                {
                                    line.Length = len - 1;
                                }
                                Offer(queue, line.ToString());
                            }
                            line.Length = 0;
                            skipping = false;
                            continue;
                        }
                        // While skipping, chars up to the next \n are thrown away, so an over-long
                        // line is never queued, not even truncated.
                        if (skipping)
                        {
                            continue;
                        }
                        // The limit is checked only before appending another char, so a line of
                        // exactly MaxLineChars chars followed by \n is still queued.
                        if (line.Length >= MaxLineChars)
                        {
                            skipping = true;
                            line.Length = 0;
                            continue;
                        }
                        line.Append(ch);
                    }
                }
                // A final line without a trailing \n is still delivered when the stream ends.
                if (!skipping && line.Length > 0)
                {
                    Offer(queue, line.ToString());
                }
            }
            catch
            {
            }
            finally
            {
                // Completing the queue tells waiting readers the process is gone; any exception
                // from doing so is ignored.
                try { queue.CompleteAdding(); } catch { }
            }
        }

        /// <summary>
        /// The second parameter is ignored; it is there only to fit StartPump's delegate type.
        /// </summary>
        private void PumpStderr(StreamReader reader, BlockingCollection<string> unused)
        {
            char[] buffer = new char[1 << 12];
            try
            {
                int read;
                while ((read = reader.Read(buffer, 0, buffer.Length)) > 0)
                {
                    // Every char read is counted, but the tail is replaced with the last up to 512
                    // chars of this read alone, e.g. a 100-char read leaves a 100-char tail.
                    Interlocked.Add(ref _stderrChars, read);
                    int keep = read < StderrTailChars ? read : StderrTailChars;
                    _stderrTail = new string(buffer, read - keep, keep);
                }
            }
            catch
            {
            }
        }

        private static void Offer(BlockingCollection<string> queue, string line)
        {
            // TryAdd without a timeout returns false when the queue is full, dropping the line;
            // adding after CompleteAdding throws InvalidOperationException, which is ignored.
            try { queue.TryAdd(line); } catch (InvalidOperationException) { }
        }

        private static void DrainStale(BlockingCollection<string> queue)
        {
            string stale;
            // Non-blocking TryTake, so this only empties lines already queued and returns
            // immediately.
            while (queue.TryTake(out stale))
            {
            }
        }

        private bool WriteLineBounded(string line, int timeoutMs)
        {
            StreamWriter writer = _stdin;
            if (writer == null)
            {
                return false;
            }
            // The write runs on the thread pool so a child that stops reading stdin can't block
            // the caller beyond timeoutMs.
            Task task = Task.Run(delegate { writer.WriteLine(line); });
            // The continuation observes a fault that happens after the wait gave up, so it doesn't
            // surface as an unobserved task exception.
            task.ContinueWith(
                delegate(Task t) { var observed = t.Exception; },
                TaskContinuationOptions.OnlyOnFaulted);
            try
            {
                // True only when the write finished in time and succeeded; a write that faults
                // within the wait makes Wait throw AggregateException, caught below.
                return task.Wait(timeoutMs) && task.Status == TaskStatus.RanToCompletion;
            }
            catch (AggregateException)
            {
                return false;
            }
        }

        private static string ReadResponseJson(BlockingCollection<string> queue, int timeoutMs, Stopwatch elapsed)
        {
            while (true)
            {
                int remaining = timeoutMs - (int)elapsed.ElapsedMilliseconds;
                if (remaining <= 0)
                {
                    return null;
                }

                string candidate;
                if (!queue.TryTake(out candidate, remaining))
                {
                    return null;
                }

                // Accepts a trimmed line that starts with {, ends with } and contains "code" in
                // quotes; e.g. a padded response line passes, while a plain log line is skipped
                // and the loop waits for the next one.
                candidate = candidate.Trim();
                if (candidate.StartsWith("{", StringComparison.Ordinal) &&
                    candidate.EndsWith("}", StringComparison.Ordinal) &&
                    candidate.Contains("\"code\""))
                {
                    return candidate;
                }
            }
        }

        private void KillProcessLocked()
        {
            // Calling this again with no process does nothing further, because each captured field
            // is checked for null.
            _isInitialized = false;

            Process process = _process;
            StreamWriter writer = _stdin;
            BlockingCollection<string> queue = _stdoutLines;

            // The fields are nulled before cleanup, so later calls see no process and start a new
            // one.
            _process = null;
            _stdin = null;
            _stdoutLines = null;

            if (queue != null)
            {
                // Completing the queue ends any pending TryTake and turns the still-running pump's
                // Offer calls into no-ops.
                try { queue.CompleteAdding(); } catch { }
            }

            if (process != null)
            {
                try
                {
                    if (!process.HasExited)
                    {
                        process.Kill();
                    }
                }
                catch
                {
                }
                // Waits up to ExitWaitMs, then disposes the writer and the process whether or not
                // it has exited.
                try { process.WaitForExit(ExitWaitMs); } catch { }
            }

            if (writer != null)
            {
                try { writer.Dispose(); } catch { }
            }
            if (process != null)
            {
                try { process.Dispose(); } catch { }
            }
        }

        public void Dispose()
        {
            lock (_sync)
            {
                // After this the client never restarts: EnsureStarted returns false and
                // RecognizeRawJson returns null.
                _disposed = true;
                KillProcessLocked();
            }
        }
    }
}
