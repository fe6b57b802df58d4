/*
 * Shows batch-translation progress in a borderless WinForms window that runs its own message loop
 * on a dedicated STA thread. Callers on other threads either write shared fields under one lock
 * (Update, Phase, the state changes in the public methods) or queue UI closures through Post. A
 * 320 ms timer on the window thread runs those closures, copies the shared fields into labels and
 * the two ProgressTrack bars, and closes the window once the completion deadline passes. The
 * window moves between a confirm panel, a progress panel and a done panel. AskConfirmation blocks
 * its caller until a button or Escape answers, StartProgress shows the bar, and Complete shows the
 * summary. Closes that Dispose or TryClose did not start are cancelled.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Windows.Forms;

namespace Drarazo.GstarCAD.Legacy
{
    /// <summary>
    /// Native progress used only by batch translation. It runs on its own STA thread
    /// with an independent frameless form and never writes to the drawing database.
    /// </summary>
    internal sealed class BatchProgressWindow : IDisposable
    {
        /// <summary>
        /// Shared palette used by the form, the panels, the progress tracks and MakeButton, so
        /// primary buttons and the bar fill share one accent colour.
        /// </summary>
        static readonly Color ColorHeader = Color.FromArgb(0x0A, 0x0A, 0x0B);
        static readonly Color ColorHeaderSub = Color.FromArgb(0xC9, 0xCC, 0xC4);
        static readonly Color ColorBody = Color.FromArgb(0xF5, 0xF5, 0xF2);
        static readonly Color ColorInk = Color.FromArgb(0x11, 0x14, 0x11);
        static readonly Color ColorMuted = Color.FromArgb(104, 109, 104);
        static readonly Color ColorAccent = Color.FromArgb(0xFF, 0x54, 0x0A);
        static readonly Color ColorOutline = Color.FromArgb(0xD8, 0xD6, 0xCF);
        static readonly Color ColorTrack = Color.FromArgb(0xE2, 0xE4, 0xDE);

        /// <summary>
        /// Owner-drawn bar with two modes chosen by height. A control 4 px tall or less draws a
        /// sliding segment for activity; a taller one fills in proportion to Value over Maximum.
        /// </summary>
        sealed class ProgressTrack : Control
        {
            /// <summary>
            /// Only the Value setter invalidates, so changing Maximum, Accent, Track or Rounded
            /// shows up on the next repaint rather than immediately.
            /// </summary>
            int value;

            [System.ComponentModel.DesignerSerializationVisibility(
                System.ComponentModel.DesignerSerializationVisibility.Hidden)]
            public int Maximum { get; set; }

            [System.ComponentModel.DesignerSerializationVisibility(
                System.ComponentModel.DesignerSerializationVisibility.Hidden)]
            public int Value
            {
                get { return value; }
                set { this.value = value; Invalidate(); }
            }

            [System.ComponentModel.DesignerSerializationVisibility(
                System.ComponentModel.DesignerSerializationVisibility.Hidden)]
            public Color Accent { get; set; }

            [System.ComponentModel.DesignerSerializationVisibility(
                System.ComponentModel.DesignerSerializationVisibility.Hidden)]
            public Color Track { get; set; }

            // Rounded caps fit the thicker overall bar; the thin activity
            // strip keeps square ends.
            [System.ComponentModel.DesignerSerializationVisibility(
                System.ComponentModel.DesignerSerializationVisibility.Hidden)]
            public bool Rounded { get; set; }

            /// <summary>
            /// Double buffering avoids flicker at each timer repaint. The transparent-background
            /// style must be enabled before BackColor is set to Transparent, because WinForms
            /// rejects a transparent BackColor on controls that lack this style.
            /// </summary>
            public ProgressTrack()
            {
                DoubleBuffered = true;
                SetStyle(ControlStyles.SupportsTransparentBackColor, true);
                BackColor = Color.Transparent;
            }

            /// <summary>
            /// Paints the track colour over the whole client area first, then draws the accent on
            /// top. Any drawing exception is swallowed so a paint failure cannot take down the
            /// window thread.
            /// </summary>
            protected override void OnPaint(PaintEventArgs e)
            {
                try
                {
                    base.OnPaint(e);
                    e.Graphics.SmoothingMode =
                        System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                    using (var tb = new SolidBrush(Track))
                        e.Graphics.FillRectangle(tb, ClientRectangle);
                    using (var ab = new SolidBrush(Accent))
                    {
                        // Activity mode: the segment is one fifth of the width, and Value steps it
                        // across the gap. For example, width 540 gives seg 108, and at Value 19
                        // with Maximum 20, x = 432 × 19 / 19 = 432, so the segment ends flush at
                        // the right edge.
                        if (Height <= 4)
                        {
                            int seg = Math.Max(1, Width / 5);
                            // Dividing by Maximum − 1 makes the last value land at the far end.
                            // Math.Max keeps the divisor at least 1 when Maximum is 0 or 1.
                            int x = (Width - seg) * value / Math.Max(1, Maximum - 1);
                            e.Graphics.FillRectangle(ab, x, 0, seg, Height);
                        }
                        else
                        {
                            // Fill width is proportional: width 540, Value 3, Maximum 10 gives w =
                            // 162. Math.Max(1, Maximum) prevents division by zero, and the outer
                            // Math.Max clamps a negative Value to an empty fill.
                            int w = Math.Max(0, Width * value / Math.Max(1, Maximum));
                            if (w > 0)
                            {
                                if (!Rounded)
                                {
                                    e.Graphics.FillRectangle(ab, 0, 0, w, Height);
                                }
                                else
                                {
                                    // Pill-shaped fill with rounded caps on both ends.
                                    int diameter = Math.Min(Height, w);
                                    // The left arc runs from 90° through 180° (the left
                                    // half-circle) and the right arc from 270° through 180° (the
                                    // right half-circle). CloseFigure joins them with straight top
                                    // and bottom edges. When w is narrower than Height, the
                                    // diameter shrinks to w and the fill becomes a narrow ellipse.
                                    using (var path =
                                        new System.Drawing.Drawing2D.GraphicsPath())
                                    {
                                        path.AddArc(0, 0, diameter, Height, 90, 180);
                                        path.AddArc(w - diameter, 0, diameter,
                                            Height, 270, 180);
                                        path.CloseFigure();
                                        e.Graphics.FillPath(ab, path);
                                    }
                                }
                            }
                        }
                    }
                }
                catch { }
            }
        }

        /// <summary>
        /// The header is 62 px tall and each content panel is 270 px, which add up to the 332 px
        /// client height.
        /// </summary>
        const int WindowWidth = 588;
        const int WindowHeight = 332;

        /// <summary>
        /// Guards every field that both the caller's thread and the window thread touch: file,
        /// stage, total, completed, completedSeconds, disposed, confirmResult, windowState and the
        /// done paths.
        /// </summary>
        readonly object gate = new object();
        /// <summary>
        /// Drives both the elapsed label and the remaining-time estimate. StartProgress restarts
        /// it, so the prescan time is not counted toward translation.
        /// </summary>
        readonly Stopwatch clock = Stopwatch.StartNew();
        int total;
        int completed;
        string file = "准备开始";
        string stage = "正在准备批量翻译";
        /// <summary>
        /// Clock reading at the moment the completed count last increased. Tick subtracts it from
        /// the current reading to know how long the current drawing has taken so far.
        /// </summary>
        double completedSeconds;
        /// <summary>
        /// Once set, IsAvailable turns false and FormClosing stops cancelling, so only this flag
        /// lets the window actually close.
        /// </summary>
        bool disposed;
        bool confirmResult;
        Form form;
        SynchronizationContext sync;
        Panel confirmPanel;
        Panel progressPanel;
        Panel donePanel;
        Label confirmTitle;
        Label confirmBody;
        Label confirmHint;
        Panel confirmScroll;
        Label doneTitle;
        Label doneBody;
        Label fileLabel;
        Label stageLabel;
        Label countLabel;
        Label remainingLabel;
        Label elapsedLabel;
        ProgressTrack bar;
        ProgressTrack activity;
        Button confirmYes;
        Button confirmNo;
        Button doneOk;
        /// <summary>
        /// Signalled by Run after the window is built, or on failure, so the constructor can stop
        /// waiting.
        /// </summary>
        readonly ManualResetEventSlim ready = new ManualResetEventSlim(false);
        /// <summary>
        /// Reset by AskConfirmation and set by the Yes and No buttons or by Escape in the confirm
        /// state.
        /// </summary>
        readonly ManualResetEventSlim confirmAnswered = new ManualResetEventSlim(false);
        readonly ManualResetEventSlim closed = new ManualResetEventSlim(false);
        string windowState = "准备"; // 准备 → 确认 → 进行中 → 完成
        /// <summary>
        /// MaxValue means no automatic close. Complete moves this to now plus its timeout, and Tick
        /// closes the window once UtcNow passes it.
        /// </summary>
        DateTime completionDeadline = DateTime.MaxValue;
        string reportPath = string.Empty;
        string outputFolder = string.Empty;
        // Cross-thread UI work is queued here and executed by the window's own
        // timer on the window thread.
        readonly ConcurrentQueue<Action> pending = new ConcurrentQueue<Action>();

        public BatchProgressWindow(int fileCount)
        {
            // A count of zero or less becomes 1, so later divisions by total and the "0/1" label
            // never see zero.
            total = Math.Max(1, fileCount);
            var thread = new Thread(Run) { IsBackground = true, Name = "Drarazo batch window" };
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            // Waits at most four seconds for the window thread. If the wait times out,
            // construction still returns, and callers must check IsAvailable before relying on the
            // window.
            ready.Wait(4000);
        }

        /// <summary>
        /// Run sets form to null when building or running the window throws, and Dispose or
        /// TryClose sets disposed. Either one makes every public method except Update and Phase a
        /// no-op.
        /// </summary>
        public bool IsAvailable { get { lock (gate) return form != null && !disposed; } }

        /// <summary>
        /// Only records values; nothing is posted. The timer picks them up on its next tick, so
        /// calling this often costs just one lock.
        /// </summary>
        public void Update(string fileName, string phase, int completedFiles)
        {
            lock (gate)
            {
                file = fileName ?? string.Empty;
                stage = phase ?? string.Empty;
                // Clamps the count to 0..total. With total 10, a completedFiles of 12 becomes 10,
                // and −1 becomes 0.
                int safe = Math.Max(0, Math.Min(total, completedFiles));
                // The timestamp moves only when the count rises, so repeated calls for the same
                // file keep the time of the last finished drawing.
                if (safe > completed)
                {
                    completedSeconds = clock.Elapsed.TotalSeconds;
                }
                completed = safe;
            }
        }

        /// <summary>
        /// Changes only the stage text; the file name and count stay as they were.
        /// </summary>
        public void Phase(string phase)
        {
            lock (gate) { stage = phase ?? string.Empty; }
        }

        /// <summary>
        /// Zeroes the count and restarts the clock before switching to the 进行中 state. This makes
        /// the estimate in Tick measure only translation time, not the earlier prescan.
        /// </summary>
        public void StartProgress(int fileCount = 0)
        {
            if (!IsAvailable) return;
            lock (gate)
            {
                // A positive count replaces the total fixed at construction; zero keeps it.
                if (fileCount > 0) total = fileCount;
                completed = 0;
                completedSeconds = 0; clock.Restart(); windowState = "进行中";
            }
            // Runs on the window thread at the next timer tick. The closure reads total at that
            // point, so the bar's Maximum matches whatever the lock block set.
            Post(() =>
            {
                confirmPanel.Visible = false;
                donePanel.Visible = false;
                progressPanel.Visible = true;
                bar.Maximum = total;
                form.Visible = true;
                form.Activate();
            });
        }

        /// <summary>
        /// Returns true for Yes, false for No or Escape, and null if the window is unavailable or
        /// no answer arrives within timeout. The calling thread is blocked for the whole wait.
        /// </summary>
        public bool? AskConfirmation(string title, string body, string hint, TimeSpan timeout)
        {
            if (!IsAvailable) return null;
            lock (gate)
            {
                windowState = "确认";
                // Cleared before the panel is shown, so an answer left from an earlier prompt
                // cannot satisfy this wait.
                confirmAnswered.Reset();
            }
            Post(() =>
            {
                // The labels belong to the window thread, so they take the prompt's text here.
                confirmTitle.Text = title ?? "确认开始批量翻译";
                confirmBody.Text = body ?? string.Empty;
                confirmHint.Text = hint ?? string.Empty;
                confirmPanel.Visible = true;
                progressPanel.Visible = false;
                donePanel.Visible = false;
                LayoutConfirmScrollContent();
                form.Visible = true;
                form.Activate();
                try { confirmYes.Focus(); } catch { }
            });
            // Block the calling thread until the user decides; on timeout no
            // answer is returned.
            if (!confirmAnswered.Wait(timeout)) return null;
            // confirmResult is written under the same lock before the event is set, so reading it
            // here sees the answer that released the wait.
            lock (gate) { return confirmResult; }
        }

        /// <summary>
        /// Lays out the body and hint as wrapping labels inside the scroll panel. It then sets the
        /// scrollable height to their combined size so a long body scrolls vertically instead of
        /// clipping.
        /// </summary>
        void LayoutConfirmScrollContent()
        {
            if (confirmScroll == null || confirmBody == null || confirmHint == null) return;
            int vertScroll = SystemInformation.VerticalScrollBarWidth + 8;
            // The wrap width leaves 24 px of margin on each side plus room for the vertical
            // scrollbar. For example, with a 17 px scrollbar and a 588 px client: 588 − 48 − 25 =
            // 515 px. The result never goes below 160.
            int w = Math.Max(160, confirmScroll.ClientSize.Width - 48 - vertScroll);
            // A MaximumSize height of 0 leaves the height unbounded, so each AutoSize label keeps
            // the width limit and grows downward as its text wraps.
            confirmBody.MaximumSize = new Size(w, 0);
            confirmHint.MaximumSize = new Size(w, 0);
            confirmBody.AutoSize = true;
            confirmHint.AutoSize = true;
            confirmBody.Left = 24;
            confirmBody.Top = 8;
            confirmHint.Left = 24;
            confirmHint.Top = confirmBody.Bottom + 10;
            confirmHint.Visible = !string.IsNullOrWhiteSpace(confirmHint.Text);
            int bottom = confirmHint.Visible ? confirmHint.Bottom : confirmBody.Bottom;
            // Adding 12 px below the last visible label makes the vertical scrollbar appear only
            // when the content is taller than the panel.
            confirmScroll.AutoScrollMinSize = new Size(0, Math.Max(0, bottom + 12));
            confirmScroll.HorizontalScroll.Enabled = false;
            confirmScroll.HorizontalScroll.Visible = false;
            // Each new prompt starts scrolled to the top.
            confirmScroll.AutoScrollPosition = new Point(0, 0);
        }

        /// <summary>
        /// Records the report and folder paths for the done buttons and shows the summary panel. It
        /// arms the auto-close deadline so the window closes on its own after timeout unless the
        /// user closes it first.
        /// </summary>
        public void Complete(string title, string body, string reportPath, string folder, TimeSpan timeout)
        {
            if (!IsAvailable) return;
            lock (gate)
            {
                windowState = "完成";
                this.reportPath = reportPath ?? string.Empty;
                outputFolder = folder ?? string.Empty;
            }
            Post(() =>
            {
                doneTitle.Text = title ?? "批量翻译完成";
                doneBody.Text = body ?? string.Empty;
                doneTitle.ForeColor = ColorInk;
                confirmPanel.Visible = false;
                progressPanel.Visible = false;
                donePanel.Visible = true;
                form.Visible = true;
                form.Activate();
                try { doneOk.Focus(); } catch { }
            });
            // Written outside the lock. Tick compares it with UtcNow only while windowState is 完成.
            completionDeadline = DateTime.UtcNow + timeout;
        }

        /// <summary>
        /// Setting disposed first lets the queued Close pass FormClosing. The close itself waits
        /// for the next timer tick to drain the queue.
        /// </summary>
        public void Dispose()
        {
            lock (gate) disposed = true;
            Post(() =>
            {
                try { if (form != null && !form.IsDisposed) form.Close(); }
                catch { }
            });
        }

        // Fire-and-forget onto the window thread: the closure is queued and the
        // window's own timer executes it.
        void Post(Action action)
        {
            if (action == null) return;
            try { pending.Enqueue(action); }
            catch { }
        }

        /// <summary>
        /// Runs at most 32 queued actions per tick, and each one's exceptions are swallowed. One
        /// failing closure does not block the ones after it.
        /// </summary>
        void DrainPending()
        {
            Action action;
            int guard = 0;
            // Bounded per tick so a runaway producer can never starve the
            // message pump; anything left drains on the next tick.
            while (guard++ < 32 && pending.TryDequeue(out action))
            {
                try { action(); }
                catch { }
            }
        }

        /// <summary>
        /// Shell execution lets a report file open in its associated application and a folder open
        /// in the shell's file browser.
        /// </summary>
        static void OpenWithShell(string path)
        {
            Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
        }

        /// <summary>
        /// Body of the window thread. It builds every control, starts the timer and then blocks in
        /// Application.Run until the form closes, after which the using blocks dispose the timer
        /// and form. Any exception leaves the object in the unavailable state.
        /// </summary>
        void Run()
        {
            try
            {
                using (var timer = new System.Windows.Forms.Timer())
                using (form = new Form())
                {
                    sync = SynchronizationContext.Current;
                    form.Text = "墨鼠CAD · 批量翻译";
                    form.ClientSize = new Size(WindowWidth, WindowHeight);
                    form.BackColor = ColorBody;
                    form.Font = new Font("Microsoft YaHei UI", 10f);
                    form.AutoScaleMode = AutoScaleMode.Dpi;
                    // No border means there is no title bar or close box. The window closes only
                    // through the done panel, Escape in the done state, the deadline, or Dispose.
                    form.FormBorderStyle = FormBorderStyle.None;
                    form.StartPosition = FormStartPosition.CenterScreen;
                    form.ShowInTaskbar = true;
                    form.KeyPreview = true;
                    form.TopMost = false;

                    // --- Header bar ---
                    var head = new Panel
                    {
                        Left = 0, Top = 0, Width = WindowWidth, Height = 62, BackColor = ColorHeader
                    };
                    var brand = new Label
                    {
                        Text = "calravel CAD",
                        Left = 22, Top = 12, Width = 220, Height = 36,
                        TextAlign = ContentAlignment.MiddleLeft,
                        ForeColor = Color.FromArgb(0xF8, 0xFA, 0xFC),
                        Font = new Font("Microsoft YaHei UI", 13f, FontStyle.Bold),
                        BackColor = ColorHeader,
                        AutoEllipsis = false
                    };
                    head.Controls.Add(brand);
                    var sub = new Label
                    {
                        Text = "· 批量翻译",
                        Left = 150, Top = 17, Width = 150, Height = 28,
                        TextAlign = ContentAlignment.MiddleLeft,
                        ForeColor = ColorHeaderSub,
                        Font = new Font("Microsoft YaHei UI", 9.5f),
                        BackColor = ColorHeader
                    };
                    head.Controls.Add(sub);
                    // Shows the raw windowState text; Tick rewrites it on every timer tick.
                    var stateChip = new Label
                    {
                        Name = "stateChip",
                        Text = "准备",
                        Left = 478, Top = 18, Width = 88, Height = 28,
                        TextAlign = ContentAlignment.MiddleRight,
                        ForeColor = ColorAccent,
                        Font = new Font("Microsoft YaHei UI", 9.5f, FontStyle.Bold),
                        BackColor = ColorHeader
                    };
                    head.Controls.Add(stateChip);

                    // --- Confirm panel ---
                    confirmPanel = new Panel
                    {
                        Left = 0, Top = 62, Width = WindowWidth, Height = 270,
                        BackColor = ColorBody, Visible = false
                    };
                    confirmTitle = new Label
                    {
                        Left = 24, Top = 14, Width = 540, Height = 30,
                        Font = new Font("Microsoft YaHei UI", 12f, FontStyle.Bold),
                        ForeColor = ColorInk, Text = "确认开始批量翻译"
                    };
                    // Sits between the title (ending at 44) and the buttons (starting at 222)
                    // inside the 270 px confirm panel, so a long body scrolls here while the
                    // buttons stay fixed.
                    confirmScroll = new Panel
                    {
                        Left = 0,
                        Top = 48,
                        Width = WindowWidth,
                        Height = Math.Max(80, 164),
                        BackColor = ColorBody
                    };
                    confirmScroll.AutoScroll = true;
                    // Never render a horizontal scrollbar; wrapping handles overflow.
                    confirmScroll.HorizontalScroll.Enabled = false;
                    confirmScroll.HorizontalScroll.Visible = false;
                    // These starting positions and sizes are overwritten by
                    // LayoutConfirmScrollContent each time a prompt is shown.
                    confirmBody = new Label
                    {
                        Left = 24, Top = 8, Width = 532, Height = 1, AutoSize = true,
                        MaximumSize = new Size(532, 0),
                        Font = new Font("Microsoft YaHei UI", 9.5f),
                        ForeColor = ColorInk,
                        Text = string.Empty
                    };
                    confirmHint = new Label
                    {
                        Left = 24, Top = 8, Width = 532, Height = 1, AutoSize = true,
                        MaximumSize = new Size(532, 0),
                        Font = new Font("Microsoft YaHei UI", 8.5f),
                        ForeColor = ColorMuted, Text = string.Empty
                    };
                    confirmScroll.Controls.Add(confirmBody);
                    confirmScroll.Controls.Add(confirmHint);
                    int confirmButtonTop = 222;
                    confirmYes = MakeButton("开始翻译", 348, confirmButtonTop, 108, true);
                    confirmNo = MakeButton("取消", 468, confirmButtonTop, 96, false);
                    // Stores the answer under the lock before setting the event, which is the
                    // order AskConfirmation's read after the wait depends on.
                    confirmYes.Click += (a, b) =>
                    {
                        lock (gate) confirmResult = true;
                        confirmAnswered.Set();
                    };
                    confirmNo.Click += (a, b) =>
                    {
                        lock (gate) confirmResult = false;
                        confirmAnswered.Set();
                    };
                    confirmPanel.Controls.AddRange(new Control[] { confirmTitle,
                        confirmScroll,
                        confirmYes, confirmNo });

                    // --- Progress panel ---
                    progressPanel = new Panel
                    {
                        Left = 0, Top = 62, Width = WindowWidth, Height = 270,
                        BackColor = ColorBody, Visible = true
                    };
                    // AutoEllipsis trims a long file name to one line rather than letting it
                    // overlap the stage label below.
                    fileLabel = new Label
                    {
                        Left = 24, Top = 14, Width = 540, Height = 24,
                        Font = new Font("Microsoft YaHei UI", 10.5f, FontStyle.Bold),
                        ForeColor = ColorInk, AutoEllipsis = true,
                        Text = "准备开始"
                    };
                    stageLabel = new Label
                    {
                        Left = 24, Top = 42, Width = 540, Height = 22,
                        Font = new Font("Microsoft YaHei UI", 9.5f),
                        ForeColor = ColorMuted, Text = "正在读取图纸、扫描文字并估算积分"
                    };
                    countLabel = new Label
                    {
                        Left = 24, Top = 78, Width = 260, Height = 26,
                        Font = new Font("Microsoft YaHei UI", 11f, FontStyle.Bold),
                        ForeColor = ColorInk, Text = "已完成 0/1 张"
                    };
                    remainingLabel = new Label
                    {
                        Left = 284, Top = 80, Width = 280, Height = 22,
                        TextAlign = ContentAlignment.MiddleRight,
                        Font = new Font("Microsoft YaHei UI", 9.5f),
                        ForeColor = ColorMuted, Text = "剩余：首张暂无可靠估计"
                    };
                    // The 12 px height selects the proportional mode in ProgressTrack. Rounded
                    // gives it pill-shaped ends.
                    bar = new ProgressTrack
                    {
                        Left = 24, Top = 112, Width = 540, Height = 12,
                        Maximum = total, Accent = ColorAccent, Track = ColorTrack,
                        Rounded = true
                    };
                    // The 4 px height selects the sliding-segment mode. Maximum 20 matches the
                    // modulo 20 that Tick applies when advancing it.
                    activity = new ProgressTrack
                    {
                        Left = 24, Top = 132, Width = 540, Height = 4,
                        Maximum = 20, Accent = ColorAccent, Track = ColorTrack
                    };
                    elapsedLabel = new Label
                    {
                        Left = 24, Top = 148, Width = 540, Height = 22,
                        Font = new Font("Microsoft YaHei UI", 9f),
                        ForeColor = ColorMuted, Text = "已用 00:00:00"
                    };
                    var progressHint = new Label
                    {
                        Left = 24, Top = 180, Width = 540, Height = 40,
                        Font = new Font("Microsoft YaHei UI", 8.5f),
                        ForeColor = ColorMuted,
                        Text = "确认前为只读预扫描，不修改图纸、不扣积分。\n确认后按已完成图纸估算剩余；首张或单张无法可靠估计。"
                    };
                    progressPanel.Controls.AddRange(new Control[] {
                        fileLabel, stageLabel, countLabel, remainingLabel,
                        bar, activity, elapsedLabel, progressHint });

                    // --- Done panel ---
                    donePanel = new Panel
                    {
                        Left = 0, Top = 62, Width = WindowWidth, Height = 270,
                        BackColor = ColorBody, Visible = false
                    };
                    doneTitle = new Label
                    {
                        Left = 24, Top = 18, Width = 540, Height = 30,
                        Font = new Font("Microsoft YaHei UI", 12f, FontStyle.Bold),
                        ForeColor = ColorInk, Text = "批量翻译完成"
                    };
                    doneBody = new Label
                    {
                        Left = 24, Top = 54, Width = 540, Height = 146,
                        Font = new Font("Microsoft YaHei UI", 9.5f),
                        ForeColor = ColorInk, Text = string.Empty
                    };
                    int doneButtonTop = 208;
                    var reportBtn = MakeButton("打开报表", 24, doneButtonTop, 104, false);
                    var folderBtn = MakeButton("打开文件夹", 138, doneButtonTop, 112, false);
                    doneOk = MakeButton("完成", 468, doneButtonTop, 96, true);
                    // The closure reads the reportPath field when clicked, so it opens whatever
                    // path the latest Complete stored. An empty path does nothing.
                    reportBtn.Click += (a, b) =>
                    {
                        try { if (!string.IsNullOrEmpty(reportPath)) OpenWithShell(reportPath); }
                        catch { }
                    };
                    folderBtn.Click += (a, b) =>
                    {
                        try { if (!string.IsNullOrEmpty(outputFolder)) OpenWithShell(outputFolder); }
                        catch { }
                    };
                    // Ends the done state from the button. Escape in the done state and the
                    // deadline reach the same TryClose.
                    doneOk.Click += (a, b) =>
                    {
                        UiTrace("doneOk clicked");
                        TryClose();
                    };
                    donePanel.Controls.AddRange(new Control[] { doneTitle, doneBody,
                        reportBtn, folderBtn, doneOk });

                    form.Controls.AddRange(new Control[] { head, confirmPanel, progressPanel, donePanel });
                    // Any close attempt made before disposed is set is cancelled, which keeps the
                    // window alive through the run. The closed event is signalled only for closes
                    // that go through.
                    form.FormClosing += (sender, e) =>
                    {
                        UiTrace("FormClosing disposed=" + disposed);
                        lock (gate)
                        {
                            if (!disposed)
                            {
                                e.Cancel = true;
                                UiTrace("FormClosing cancelled");
                                return;
                            }
                        }
                        closed.Set();
                    };
                    form.FormClosed += (sender, e) => { UiTrace("FormClosed"); };
                    form.Resize += (sender, e) => ApplyRegion();
                    // KeyPreview routes Escape here before the focused button sees it. In the
                    // confirm state it answers No; in the done state it closes; in other states it
                    // is swallowed.
                    form.KeyDown += (sender, e) =>
                    {
                        if (e.KeyCode != Keys.Escape) return;
                        lock (gate)
                        {
                            if (windowState == "确认")
                            {
                                confirmResult = false;
                                confirmAnswered.Set();
                            }
                            else if (windowState == "完成")
                            {
                                // TryClose takes the same lock again; this is allowed because .NET
                                // monitor locks are reentrant on the owning thread.
                                TryClose();
                            }
                        }
                        e.Handled = true;
                    };
                    // Applies the rounded region once before showing. Later size changes reapply
                    // it through the Resize handler.
                    ApplyRegion();
                    // The interval sets both the polling rate for shared state and the activity
                    // animation speed: 20 steps × 0.32 s is a sweep about every 6.4 s.
                    timer.Interval = 320;
                    timer.Tick += (sender, e) => Tick(stateChip);
                    timer.Start();
                    // Signalled only after every field the public methods touch has been assigned,
                    // so a caller released here finds the panels and labels in place.
                    ready.Set();
                    // Blocks this thread in the form's message loop. Timer ticks, queued actions
                    // and BeginInvoke calls all run here until the form closes.
                    System.Windows.Forms.Application.Run(form);
                }
            }
            catch (Exception ex)
            {
                Trace.TraceWarning("Batch progress window unavailable: " + ex.GetType().Name + ": " + ex.Message);
                // Clearing form makes IsAvailable false. Setting both events releases the
                // constructor and any code waiting on closed.
                lock (gate) form = null;
                ready.Set();
                try { closed.Set(); } catch { }
            }
        }

        // Gated crumb tracer for diagnosing close/UI-loop issues. Writes to
        // %TEMP%\drarazo-batch-ui.log only when DRARAZO_BATCH_UI_TRACE=1; otherwise a
        // single env-var read per call, so production stays clean.
        static void UiTrace(string message)
        {
            // Every failure, including a missing temp folder or a locked log file, is swallowed so
            // tracing can never break the window.
            try
            {
                if (!string.Equals(Environment.GetEnvironmentVariable(
                    "DRARAZO_BATCH_UI_TRACE"), "1", StringComparison.Ordinal))
                {
                    return;
                }
                File.AppendAllText(
                    Path.Combine(Path.GetTempPath(), "drarazo-batch-ui.log"),
                    DateTime.Now.ToString("HH:mm:ss.fff") + " " + message + Environment.NewLine);
            }
            catch { }
        }

        /// <summary>
        /// Marks the object disposed and asks the window thread to close without waiting for it. It
        /// can be called from the window thread (button, Escape, deadline) because BeginInvoke only
        /// queues the close.
        /// </summary>
        void TryClose()
        {
            UiTrace("TryClose enter");
            // Must come before the queued Close runs, otherwise FormClosing would cancel it.
            lock (gate) disposed = true;
            UiTrace("TryClose disposed set");
            try
            {
                if (form != null)
                {
                    // BeginInvoke enqueues the close and returns immediately, so
                    // the caller is never blocked on the window thread.
                    form.BeginInvoke(new Action(() =>
                    {
                        UiTrace("BeginInvoke closing");
                        try
                        {
                            form.Close();
                        }
                        catch (Exception ex)
                        {
                            UiTrace("Close threw " + ex.GetType().Name);
                        }
                    }));
                }
            }
            catch (Exception ex) { UiTrace("BeginInvoke threw " + ex.GetType().Name); }
            // Signalled right away, before the queued Close has run, so closed means the close was
            // requested rather than finished.
            closed.Set();
        }

        /// <summary>
        /// Runs every 320 ms on the window thread. It drains queued actions, updates the state chip
        /// and checks the auto-close deadline. Only in the 准备 and 进行中 states does it copy the
        /// shared progress into the controls; in the other states the progress labels keep their
        /// last values.
        /// </summary>
        void Tick(Label stateChip)
        {
            try
            {
                DrainPending();
                stateChip.Text = windowState;
                if (windowState == "完成" && DateTime.UtcNow >= completionDeadline)
                {
                    UiTrace("completion auto close");
                    TryClose();
                }
                // The confirm and done panels hide the progress controls, so updating them in
                // those states is skipped.
                if (windowState != "进行中" && windowState != "准备") return;
                string currentFile; string phase; int currentCompleted; double savedSeconds;
                // Takes one consistent snapshot of the four fields under the lock. Labels are then
                // set outside it, so writers on other threads are not held up by UI work.
                lock (gate)
                {
                    currentFile = file; phase = stage; currentCompleted = completed; savedSeconds = completedSeconds;
                }
                fileLabel.Text = currentFile;
                stageLabel.Text = phase;
                bar.Value = currentCompleted;
                // Advances the activity segment one step per tick, wrapping from 19 back to 0.
                activity.Value = (activity.Value + 1) % 20;
                countLabel.Text = string.Format(
                    windowState == "准备" ? "已预扫 {0}/{1} 张" : "已完成 {0}/{1} 张",
                    currentCompleted, total);
                string remaining = "剩余：首张暂无可靠估计";
                // Once all files are counted, the estimate becomes a finishing message. With none
                // finished there is no average, so the first-file message stays.
                if (currentCompleted == total) remaining = "剩余：收尾中";
                else if (currentCompleted > 0)
                {
                    // The average time per finished drawing times the drawings left, minus time
                    // already spent on the current one. Example: 3 of 10 done at 60 s gives 20 s
                    // each × 7 = 140 s. Fifteen seconds after the third finished, rough = 125 s,
                    // shown as 00:02:05 after Math.Ceiling.
                    double averageFinished = savedSeconds / currentCompleted;
                    double rough = averageFinished * (total - currentCompleted)
                        - (clock.Elapsed.TotalSeconds - savedSeconds);
                    if (rough <= 0) remaining = "剩余：当前图纸耗时较长";
                    if (rough > 0) remaining = "剩余：约 " + TimeSpan.FromSeconds(Math.Ceiling(rough)).ToString(@"hh\:mm\:ss");
                }
                // During the prescan the count label says prescanned, and the estimate is replaced
                // because translation has not started.
                if (windowState == "准备") remaining = "只读预扫，尚未开始翻译";
                remainingLabel.Text = remaining;
                elapsedLabel.Text = "已用 " + clock.Elapsed.ToString(@"hh\:mm\:ss");
            }
            catch { }
        }

        /// <summary>
        /// Clips the borderless form to a rounded rectangle and traces a one-pixel outline along
        /// its edge. It runs once at startup and again on every resize.
        /// </summary>
        void ApplyRegion()
        {
            try
            {
                // 28px corner radius.
                using (var path = new System.Drawing.Drawing2D.GraphicsPath())
                {
                    int width = form.Width;
                    int height = form.Height;
                    int radius = 28;
                    // Each corner arc sits in a 28 × 28 box at that corner. The four arcs go
                    // clockwise from the top-left, and CloseFigure adds the straight edges between
                    // them.
                    path.AddArc(0, 0, radius, radius, 180, 90);
                    path.AddArc(width - radius, 0, radius, radius, 270, 90);
                    path.AddArc(width - radius, height - radius, radius, radius, 0, 90);
                    path.AddArc(0, height - radius, radius, radius, 90, 90);
                    path.CloseFigure();
                    // The previous region is disposed only after the new one is assigned, so the
                    // form is never left without a region.
                    var old = form.Region;
                    form.Region = new Region(path);
                    if (old != null) old.Dispose();
                }
                // The outline is drawn straight onto the form surface at this moment, outside any
                // Paint handler.
                using (var pen = new Pen(ColorOutline))
                using (var graphics = form.CreateGraphics())
                    graphics.DrawRectangle(pen, 0, 0, form.Width - 1, form.Height - 1);
            }
            catch { }
        }

        /// <summary>
        /// Every button is 38 px tall and flat. A primary button gets the accent fill with bold
        /// white text; the others use the body colour, ink text and the outline border.
        /// </summary>
        static Button MakeButton(string text, int left, int top, int width, bool primary)
        {
            var button = new Button();
            button.Text = text;
            button.Left = left; button.Top = top; button.Width = width; button.Height = 38;
            button.FlatStyle = FlatStyle.Flat;
            button.Font = new Font("Microsoft YaHei UI", 9.5f, primary ? FontStyle.Bold : FontStyle.Regular);
            button.BackColor = primary ? ColorAccent : ColorBody;
            button.ForeColor = primary ? Color.White : ColorInk;
            button.Cursor = Cursors.Hand;
            button.FlatAppearance.BorderSize = 1;
            button.FlatAppearance.BorderColor = primary ? ColorAccent : ColorOutline;
            return button;
        }
    }
}
