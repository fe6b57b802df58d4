/*
 * Collects the settings for importing PDF pages as CAD drawings in a borderless WinForms dialog,
 * and after OK exposes the validated results through its public properties and the items in
 * JobItems. The user adds PDF files, and each file's page count is read on a background task;
 * TotalPages holds -2 until that task writes the real count. RefreshList rebuilds the file list
 * from JobItems and from the page-range controls after every change, and it also writes StartPage
 * and EndPage into each item. BtnConvert_Click checks spacing, scale and page ranges in turn and
 * stops at the first problem with a message; otherwise it stores every value and closes with
 * DialogResult.OK. Three nested controls and the shared RoundedOutline helper draw rounded
 * outlines scaled to the screen DPI, and the form clips itself to a rounded region when it is
 * resized.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Collections.Generic;
using System.Windows.Forms;
using System.IO;
using System.Threading.Tasks;

namespace TorbeVel.Pdf
{
    public class PdfToCadDialog : Form
    {
        /// <summary>
        /// OnResize uses this only as a size guard: the client area must be at least 2*12+6 = 30
        /// pixels in each direction before the rounded region is applied. The corner radius
        /// actually drawn there is computed separately from the DPI.
        /// </summary>
        private const int RADIUS = 12;

        private TextBox txtSpacing;
        private TextBox txtScale;
        private CheckBox chkAlignBottom;
        private CheckBox chkPreserveLayers;
        private CheckBox chkConvertShx;
        /// <summary>
        /// RefreshList clears and refills this list, so row i always shows JobItems[i] and holds no
        /// state of its own.
        /// </summary>
        private ListView lvFiles;
        private RadioButton rbAllPages;
        private RadioButton rbCustomPages;
        private TextBox txtPageRange;
        /// <summary>
        /// Also shows the busy message while page counts are being read, until RefreshList replaces
        /// it with the file and page totals.
        /// </summary>
        private Label lblTotalSummary;
        private Button btnConvert;
        private Button btnAdd;

        private static readonly Color BrandInk = Color.FromArgb(17, 20, 17);
        private static readonly Color BrandOrange = Color.FromArgb(255, 84, 10);
        private static readonly Color BrandPaper = Color.FromArgb(246, 246, 242);
        private static readonly Color BrandMuted = Color.FromArgb(104, 109, 104);

        /// <summary>
        /// The form has no border, so these two Win32 calls let a mouse press on the header start a
        /// native window move.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern bool ReleaseCapture();
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern IntPtr SendMessage(IntPtr hWnd, int msg, int wParam, int lParam);
        /// <summary>
        /// The constructor sets defaults that match the controls' initial states; BtnConvert_Click
        /// overwrites them with parsed values, so they reflect the user's choices only once the
        /// dialog has closed with OK.
        /// </summary>
        public double Spacing { get; private set; }
        public double ScaleFactor { get; private set; }
        public bool AlignBottom { get; private set; }
        public bool PreserveLayers { get; private set; }
        public bool ConvertShx { get; private set; }
        /// <summary>
        /// Entries are added only by BtnAdd_Click, which skips paths already present (ignoring
        /// case); StartPage and EndPage are set again on every RefreshList and finally by
        /// BtnConvert_Click.
        /// </summary>
        public List<PdfJobItem> JobItems { get; private set; }

        /// <summary>
        /// Owner-drawn button with a rounded fill; hovering darkens only buttons whose BackColor is
        /// the brand orange, and focus draws a thicker dark border.
        /// </summary>
        private sealed class RoundedActionButton : Button
        {
            /// <summary>
            /// With UserPaint on, hover state has to be tracked by hand so OnPaint can choose the
            /// fill colour.
            /// </summary>
            private bool hovered;

            public RoundedActionButton()
            {
                FlatStyle = FlatStyle.Flat;
                FlatAppearance.BorderSize = 0;
                // UserPaint hands all drawing to OnPaint, and double buffering keeps the repaints
                // caused by hover and focus changes from flickering.
                SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw |
                         ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            }

            /// <summary>
            /// Each hover or focus change invalidates the button so the fill and border colours are
            /// redrawn at once.
            /// </summary>
            protected override void OnMouseEnter(EventArgs e) { hovered = true; base.OnMouseEnter(e); Invalidate(); }
            protected override void OnMouseLeave(EventArgs e) { hovered = false; base.OnMouseLeave(e); Invalidate(); }
            protected override void OnGotFocus(EventArgs e) { base.OnGotFocus(e); Invalidate(); }
            protected override void OnLostFocus(EventArgs e) { base.OnLostFocus(e); Invalidate(); }

            protected override void OnPaint(PaintEventArgs e)
            {
                // Clearing to the parent's colour makes the area outside the rounded corners blend
                // with the container; BrandPaper is used while the button has no parent.
                e.Graphics.Clear(Parent == null ? BrandPaper : Parent.BackColor);
                e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
                // Converts the 96-DPI design radius to the current DPI; at 144 DPI the scale is
                // 1.5, so the 8-pixel corner radius becomes 12.
                float scale = e.Graphics.DpiX / 96f;
                // Disabled buttons get a fixed light grey, a hovered orange button gets a darker
                // orange, and all other cases use the button's own BackColor.
                Color fill = !Enabled ? Color.FromArgb(226, 229, 224) :
                    hovered && BackColor == BrandOrange ? Color.FromArgb(226, 64, 0) : BackColor;
                // The rectangle is inset by 1 and shrunk by 3 so that the 1- or 2-pixel border
                // stroke stays inside the control and is not cut off at the right and bottom
                // edges.
                using (GraphicsPath path = RoundedOutline(new RectangleF(1, 1, Width - 3, Height - 3), 8 * scale))
                using (SolidBrush brush = new SolidBrush(fill))
                using (Pen pen = new Pen(Focused ? BrandInk : (BackColor == BrandOrange ? BrandOrange : Color.FromArgb(190, 196, 189)), Focused ? 2f : 1f))
                {
                    e.Graphics.FillPath(brush, path);
                    e.Graphics.DrawPath(pen, path);
                }
                // Text is inset 8 pixels horizontally and 3 vertically and centred both ways;
                // disabled buttons draw it in the muted grey instead of ForeColor.
                TextRenderer.DrawText(e.Graphics, Text, Font,
                    new Rectangle(8, 3, Width - 16, Height - 6),
                    Enabled ? ForeColor : BrandMuted,
                    TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
            }
        }

        /// <summary>
        /// Context menu clipped to a rounded region, drawn by ChoiceRenderer with the brand colours
        /// and no image or check margins.
        /// </summary>
        private sealed class RoundedChoiceMenu : ContextMenuStrip
        {
            public RoundedChoiceMenu()
            {
                BackColor = BrandPaper;
                ForeColor = BrandInk;
                ShowImageMargin = false;
                ShowCheckMargin = false;
                Padding = new Padding(6);
                Renderer = new ChoiceRenderer();
            }

            /// <summary>
            /// The menu's size depends on its items and font, so the clipping region is rebuilt
            /// when it opens and whenever its size changes.
            /// </summary>
            protected override void OnOpened(EventArgs e)
            {
                UpdateOutline();
                base.OnOpened(e);
            }

            protected override void OnSizeChanged(EventArgs e)
            {
                base.OnSizeChanged(e);
                UpdateOutline();
            }

            private void UpdateOutline()
            {
                // Skips menus smaller than 20 pixels, which occurs before layout, so the rounded
                // path is never built for a degenerate size.
                if (Width < 20 || Height < 20) return;
                using (Graphics g = CreateGraphics())
                using (GraphicsPath path = RoundedOutline(new RectangleF(0, 0, Width, Height),
                    8 * g.DpiX / 96f))
                {
                    // The replaced Region is disposed after the new one is assigned, which
                    // releases its GDI resource; the same pattern is used by the field host and
                    // the form.
                    Region old = Region;
                    Region = new Region(path);
                    if (old != null) old.Dispose();
                }
            }

            private sealed class ChoiceRenderer : ToolStripProfessionalRenderer
            {
                /// <summary>
                /// Turning off RoundedEdges stops the base renderer from drawing its own corner
                /// treatment on top of the custom rounded border.
                /// </summary>
                public ChoiceRenderer() { RoundedEdges = false; }
                protected override void OnRenderToolStripBackground(ToolStripRenderEventArgs e)
                {
                    e.Graphics.Clear(BrandPaper);
                }

                protected override void OnRenderToolStripBorder(ToolStripRenderEventArgs e)
                {
                    e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
                    // The half-pixel offset centres the 1-pixel pen on pixel boundaries, so the
                    // antialiased border stays sharp instead of spreading over two pixels.
                    using (GraphicsPath path = RoundedOutline(new RectangleF(0.5f, 0.5f,
                        e.ToolStrip.Width - 1, e.ToolStrip.Height - 1), 8 * e.Graphics.DpiX / 96f))
                    using (Pen pen = new Pen(Color.FromArgb(190, 196, 189)))
                    {
                        e.Graphics.DrawPath(pen, path);
                    }
                }

                protected override void OnRenderMenuItemBackground(ToolStripItemRenderEventArgs e)
                {
                    // Only the selected item gets an orange rounded highlight; unselected items
                    // show the background already cleared to BrandPaper.
                    if (!e.Item.Selected) return;
                    e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
                    using (GraphicsPath path = RoundedOutline(new RectangleF(1, 1, e.Item.Width - 2, e.Item.Height - 2),
                        6 * e.Graphics.DpiX / 96f))
                    using (SolidBrush brush = new SolidBrush(BrandOrange))
                    {
                        e.Graphics.FillPath(brush, path);
                    }
                }

                protected override void OnRenderItemText(ToolStripItemTextRenderEventArgs e)
                {
                    // Text turns white on the orange highlight and uses the ink colour otherwise;
                    // the base renderer then draws it in that colour.
                    e.TextColor = e.Item.Selected ? Color.White : BrandInk;
                    base.OnRenderItemText(e);
                }
            }
        }

        /// <summary>
        /// Panel that hosts a borderless TextBox and draws a rounded white box around it, with an
        /// orange border while the TextBox has focus and a grey fill while it is disabled.
        /// </summary>
        private sealed class RoundedFieldHost : Panel
        {
            /// <summary>
            /// Hides the form's RADIUS of the same name; here the corner diameter in BuildOutline
            /// is 16 pixels and is not scaled by DPI.
            /// </summary>
            private const int RADIUS = 8;

            private readonly TextBox input;
            /// <summary>
            /// Width kept free to the right of the TextBox; the scale field passes 36 so its
            /// dropdown button has room.
            /// </summary>
            private readonly int rightInset;

            public RoundedFieldHost(TextBox input, int rightInset = 12)
            {
                this.input = input;
                this.rightInset = rightInset;
                BackColor = Color.White;
                SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw |
                         ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
                input.BorderStyle = BorderStyle.None;
                input.Location = new Point(12, 6);
                // At construction time this uses the panel's default width; the Size set
                // afterwards in the object initializer triggers OnResize, which recomputes it. For
                // example, width 90 with inset 12 gives 90-12-12 = 66.
                input.Width = Math.Max(20, Width - 12 - rightInset);
                // Focus changes invalidate the host so the border switches between orange and
                // grey.
                input.Enter += (s, e) => Invalidate();
                input.Leave += (s, e) => Invalidate();
                input.EnabledChanged += (s, e) =>
                {
                    // Keeps the TextBox background the same as the host's fill, so a disabled
                    // field looks like one uniform grey box.
                    input.BackColor = input.Enabled ? Color.White : Color.FromArgb(244, 245, 242);
                    Invalidate();
                };
                Controls.Add(input);
            }

            protected override void OnResize(EventArgs e)
            {
                base.OnResize(e);
                input.Width = Math.Max(20, Width - 12 - rightInset);
                // Centres the TextBox vertically but never places it above y = 3.
                input.Top = Math.Max(3, (Height - input.Height) / 2);
                // Below radius+1 pixels the arcs would not fit, so the layout is updated but no
                // region is set.
                if (Width < RADIUS + 1 || Height < RADIUS + 1) return;
                using (GraphicsPath path = BuildOutline())
                {
                    Region old = Region;
                    Region = new Region(path);
                    if (old != null) old.Dispose();
                }
            }

            /// <summary>
            /// Unlike RoundedOutline, the diameter is fixed rather than clamped, which is why
            /// OnResize checks the minimum size first; using Width-1 and Height-1 keeps the right
            /// and bottom edges inside the control.
            /// </summary>
            private GraphicsPath BuildOutline()
            {
                int r = RADIUS * 2;
                Rectangle box = new Rectangle(0, 0, Math.Max(1, Width - 1), Math.Max(1, Height - 1));
                GraphicsPath path = new GraphicsPath();
                path.AddArc(box.Left, box.Top, r, r, 180, 90);
                path.AddArc(box.Right - r, box.Top, r, r, 270, 90);
                path.AddArc(box.Right - r, box.Bottom - r, r, r, 0, 90);
                path.AddArc(box.Left, box.Bottom - r, r, r, 90, 90);
                path.CloseFigure();
                return path;
            }

            /// <summary>
            /// Fill and border colours are chosen from the hosted TextBox's enabled and focus
            /// state, not from the panel's own state.
            /// </summary>
            protected override void OnPaint(PaintEventArgs e)
            {
                base.OnPaint(e);
                e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
                using (GraphicsPath path = BuildOutline())
                using (Brush fill = new SolidBrush(input.Enabled ? Color.White : Color.FromArgb(244, 245, 242)))
                using (Pen pen = new Pen(input.Focused ? BrandOrange : Color.FromArgb(190, 196, 189), 1))
                {
                    e.Graphics.FillPath(fill, path);
                    e.Graphics.DrawPath(pen, path);
                }
            }
        }

        /// <summary>
        /// Builds a closed rounded rectangle from four corner arcs, clockwise from the top-left.
        /// The diameter is clamped to the shorter side, so corners never overlap: a 12 radius on a
        /// 20-pixel-high rectangle gives a diameter of 20 and fully rounded ends.
        /// </summary>
        private static GraphicsPath RoundedOutline(RectangleF bounds, float radius)
        {
            float diameter = Math.Min(radius * 2, Math.Min(bounds.Width, bounds.Height));
            GraphicsPath path = new GraphicsPath();
            path.AddArc(bounds.Left, bounds.Top, diameter, diameter, 180, 90);
            path.AddArc(bounds.Right - diameter, bounds.Top, diameter, diameter, 270, 90);
            path.AddArc(bounds.Right - diameter, bounds.Bottom - diameter, diameter, diameter, 0, 90);
            path.AddArc(bounds.Left, bounds.Bottom - diameter, diameter, diameter, 90, 90);
            path.CloseFigure();
            return path;
        }

        /// <summary>
        /// Clips the borderless form to rounded corners each time its size changes.
        /// </summary>
        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            if (ClientSize.Width < RADIUS * 2 + 6 || ClientSize.Height < RADIUS * 2 + 6) return;
            // With AutoScaleMode.Dpi, CurrentAutoScaleDimensions.Width reflects the current DPI,
            // so at 120 DPI the 12-pixel radius becomes 15. The whole form size is used, which is
            // the same as the client size when there is no border.
            using (GraphicsPath path = RoundedOutline(new RectangleF(0, 0, Width, Height),
                12 * CurrentAutoScaleDimensions.Width / 96f))
            {
                Region old = Region;
                Region = new Region(path);
                if (old != null) old.Dispose();
            }
        }

        public PdfToCadDialog()
        {
            // These defaults match the initial control states set in InitializeUI (spacing "50",
            // scale 1.0, bottom alignment and layers checked, SHX unchecked).
            Spacing = 50.0;
            ScaleFactor = 1.0;
            AlignBottom = true;
            PreserveLayers = true;
            ConvertShx = false;
            JobItems = new List<PdfJobItem>();
            
            InitializeUI();
        }

        /// <summary>
        /// Builds every control with fixed coordinates for a 900x680 client area and relies on DPI
        /// auto-scaling for other screens; the resulting fields are read later by RefreshList and
        /// BtnConvert_Click.
        /// </summary>
        private void InitializeUI()
        {
            this.Text = "calravel CAD · PDF 转 CAD";
            this.AutoScaleMode = AutoScaleMode.Dpi;
            this.ClientSize = new Size(900, 680);
            this.StartPosition = FormStartPosition.CenterScreen;
            // Without a border there is no title bar, so the header drag handler and the × button
            // provide moving and closing.
            this.FormBorderStyle = FormBorderStyle.None;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Font = new Font("Microsoft YaHei", 9F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(134)));
            this.BackColor = BrandPaper;
            this.Padding = new Padding(0, 0, 0, 0);

            Panel pnlHeader = new Panel();
            pnlHeader.Dock = DockStyle.Top;
            pnlHeader.Height = 100;
            pnlHeader.BackColor = BrandInk;

            Label lblBrand = new Label();
            lblBrand.Text = "calravel CAD  /  PDF 转 CAD";
            lblBrand.Font = new Font("Microsoft YaHei", 15F, FontStyle.Bold);
            lblBrand.ForeColor = Color.White;
            lblBrand.Location = new Point(24, 14);
            lblBrand.Size = new Size(780, 34);

            Label lblTitle = new Label();
            lblTitle.Text = "矢量 PDF 批量导入  ·  多页横向排版  ·  原生 CAD 实体";
            lblTitle.Font = new Font("Microsoft YaHei", 9F);
            lblTitle.ForeColor = Color.FromArgb(210, 214, 210);
            lblTitle.Location = new Point(25, 58);
            lblTitle.Size = new Size(800, 27);

            Button btnClose = new Button();
            btnClose.Text = "×";
            btnClose.Location = new Point(842, 16);
            btnClose.Size = new Size(38, 34);
            btnClose.BackColor = BrandInk;
            btnClose.ForeColor = Color.White;
            btnClose.FlatStyle = FlatStyle.Flat;
            btnClose.FlatAppearance.BorderSize = 0;
            btnClose.Font = new Font("Microsoft YaHei", 16F, FontStyle.Regular);
            btnClose.Cursor = Cursors.Hand;
            // Closing from the header reports Cancel, the same as the Cancel button.
            btnClose.Click += (s, e) => { this.DialogResult = DialogResult.Cancel; this.Close(); };

            // Releases mouse capture, then sends WM_NCLBUTTONDOWN with hit-test value 2
            // (HTCAPTION), so Windows treats the press as a click on a caption and runs its own
            // window-move loop.
            MouseEventHandler DragMouseDown = (s, e) =>
            {
                if (e.Button == MouseButtons.Left)
                {
                    const int WM_NCLBUTTONDOWN = 0xA1;
                    ReleaseCapture();
                    SendMessage(this.Handle, WM_NCLBUTTONDOWN, 2, 0);
                }
            };
            // Attached to the header and both labels so a drag works anywhere on the header except
            // the close button.
            pnlHeader.MouseDown += DragMouseDown;
            lblBrand.MouseDown += DragMouseDown;
            lblTitle.MouseDown += DragMouseDown;
            // Draws a 3-pixel orange line along the bottom edge of the header.
            pnlHeader.Paint += (s, e) =>
            {
                using (Pen accent = new Pen(BrandOrange, 3))
                {
                    e.Graphics.DrawLine(accent, 0, pnlHeader.Height - 2, pnlHeader.Width, pnlHeader.Height - 2);
                }
            };

            pnlHeader.Controls.Add(lblBrand);
            pnlHeader.Controls.Add(lblTitle);
            pnlHeader.Controls.Add(btnClose);
            this.Controls.Add(pnlHeader);

            GroupBox gbLayout = new GroupBox();
            gbLayout.Text = " 1. 图纸排版与参数设置 ";
            gbLayout.Location = new Point(20, 115);
            gbLayout.Size = new Size(860, 165);
            gbLayout.BackColor = Color.White;
            gbLayout.ForeColor = BrandInk;
            gbLayout.Font = new Font("Microsoft YaHei", 9F, FontStyle.Bold);

            Label lblSpacing = new Label();
            lblSpacing.Text = "图纸横向间距 (CAD单位):";
            lblSpacing.Location = new Point(18, 34);
            lblSpacing.AutoSize = true;
            lblSpacing.Font = new Font("Microsoft YaHei", 9F, FontStyle.Regular);

            txtSpacing = new TextBox();
            txtSpacing.Text = "50";
            txtSpacing.Font = new Font("Microsoft YaHei", 9.5F, FontStyle.Bold);
            txtSpacing.TextAlign = HorizontalAlignment.Center;
            RoundedFieldHost spacingField = new RoundedFieldHost(txtSpacing, 12) { Location = new Point(250, 29), Size = new Size(90, 34) };

            Label lblSpacingHint = new Label();
            lblSpacingHint.Text = "图纸之间的净距按 CAD 单位计算，例如 50 或 100。";
            lblSpacingHint.Location = new Point(18, 68);
            lblSpacingHint.Size = new Size(800, 25);
            lblSpacingHint.ForeColor = BrandMuted;
            lblSpacingHint.Font = new Font("Microsoft YaHei", 8.5F, FontStyle.Regular);

            Label lblScale = new Label();
            lblScale.Text = "缩放比例:";
            lblScale.Location = new Point(485, 34);
            lblScale.AutoSize = true;
            lblScale.Font = new Font("Microsoft YaHei", 9F, FontStyle.Regular);

            txtScale = new TextBox();
            // This text and the second menu item's text are matched exactly in BtnConvert_Click to
            // pick 1.0 and 25.4, so a label changed here must be changed there too.
            txtScale.Text = "1.0 (默认 / 原生比例)";
            txtScale.Font = new Font("Microsoft YaHei", 9F);
            RoundedFieldHost scaleField = new RoundedFieldHost(txtScale, 36) { Location = new Point(590, 29), Size = new Size(235, 34) };
            RoundedChoiceMenu scaleChoices = new RoundedChoiceMenu { Font = txtScale.Font };
            // The menu is not added to Controls, so it is disposed explicitly when the form is
            // disposed.
            this.Disposed += (s, e) => scaleChoices.Dispose();
            // Each choice only writes its fixed label into the box; the user can still type any
            // other scale, which BtnConvert_Click parses.
            scaleChoices.Items.Add("1.0 (默认 / 原生比例)", null, (s, e) => txtScale.Text = "1.0 (默认 / 原生比例)");
            scaleChoices.Items.Add("25.4 (英寸转毫米 mm)", null, (s, e) => txtScale.Text = "25.4 (英寸转毫米 mm)");

            Button btnScaleOptions = new Button();
            btnScaleOptions.Text = "⌄";
            // Placed inside scaleField in the 36-pixel right inset: the field is 235 wide, so the
            // TextBox ends at 235-36 = 199 and the button starts at 204.
            btnScaleOptions.Location = new Point(204, 3);
            btnScaleOptions.Size = new Size(28, 28);
            btnScaleOptions.BackColor = Color.White;
            btnScaleOptions.FlatStyle = FlatStyle.Flat;
            btnScaleOptions.FlatAppearance.BorderSize = 0;
            // The button is left out of the tab order; keyboard users open the same menu with
            // Alt+Down in the text box.
            btnScaleOptions.TabStop = false;
            btnScaleOptions.Cursor = Cursors.Hand;
            // The menu appears just below the field, aligned with its left edge.
            btnScaleOptions.Click += (s, e) => scaleChoices.Show(scaleField, new Point(0, scaleField.Height));
            scaleField.Controls.Add(btnScaleOptions);
            txtScale.KeyDown += (s, e) =>
            {
                if (e.Alt && e.KeyCode == Keys.Down)
                {
                    scaleChoices.Show(scaleField, new Point(0, scaleField.Height));
                    e.Handled = true;
                }
            };

            // Initial check states match the defaults set in the constructor; the properties are
            // copied from these boxes only when Convert succeeds.
            chkAlignBottom = new CheckBox();
            chkAlignBottom.Text = "自动底边对齐";
            chkAlignBottom.Location = new Point(18, 112);
            chkAlignBottom.Checked = true;
            chkAlignBottom.Size = new Size(160, 28);
            chkAlignBottom.Font = new Font("Microsoft YaHei", 9F, FontStyle.Regular);

            chkPreserveLayers = new CheckBox();
            chkPreserveLayers.Text = "保留 PDF 原始图层";
            chkPreserveLayers.Location = new Point(198, 112);
            chkPreserveLayers.Checked = true;
            chkPreserveLayers.Size = new Size(205, 28);
            chkPreserveLayers.Font = new Font("Microsoft YaHei", 9F, FontStyle.Regular);

            chkConvertShx = new CheckBox();
            chkConvertShx.Text = "识别 SHX 线条字（耗时，默认关闭）";
            chkConvertShx.Location = new Point(423, 112);
            chkConvertShx.Checked = false;
            chkConvertShx.Size = new Size(400, 28);
            chkConvertShx.Font = new Font("Microsoft YaHei", 9F, FontStyle.Regular);

            gbLayout.Controls.Add(lblSpacing);
            gbLayout.Controls.Add(spacingField);
            gbLayout.Controls.Add(lblSpacingHint);
            gbLayout.Controls.Add(lblScale);
            gbLayout.Controls.Add(scaleField);
            gbLayout.Controls.Add(chkAlignBottom);
            gbLayout.Controls.Add(chkPreserveLayers);
            gbLayout.Controls.Add(chkConvertShx);
            this.Controls.Add(gbLayout);

            GroupBox gbFiles = new GroupBox();
            gbFiles.Text = " 2. 选择PDF图纸文件 ";
            gbFiles.Location = new Point(20, 295);
            gbFiles.Size = new Size(860, 300);
            gbFiles.BackColor = Color.White;
            gbFiles.ForeColor = BrandInk;
            gbFiles.Font = new Font("Microsoft YaHei", 9F, FontStyle.Bold);

            btnAdd = new RoundedActionButton();
            btnAdd.Text = "＋ 选择 PDF（可多选）";
            btnAdd.Location = new Point(18, 28);
            btnAdd.Size = new Size(215, 34);
            btnAdd.BackColor = BrandOrange;
            btnAdd.ForeColor = Color.White;
            btnAdd.FlatStyle = FlatStyle.Flat;
            btnAdd.FlatAppearance.BorderColor = Color.FromArgb(255, 190, 151);
            btnAdd.Font = new Font("Microsoft YaHei", 9F, FontStyle.Bold);
            btnAdd.Cursor = Cursors.Hand;
            btnAdd.Click += new EventHandler(BtnAdd_Click);

            Button btnClear = new RoundedActionButton();
            btnClear.Text = "清空列表";
            btnClear.Location = new Point(245, 28);
            btnClear.Size = new Size(90, 34);
            btnClear.FlatStyle = FlatStyle.Flat;
            btnClear.Font = new Font("Microsoft YaHei", 9F, FontStyle.Regular);
            btnClear.Cursor = Cursors.Hand;
            // Removes all files and refreshes, so the summary shows zero files and zero pages.
            btnClear.Click += (s, e) =>
            {
                JobItems.Clear();
                RefreshList();
            };

            // Both radio buttons sit in gbFiles, so checking one unchecks the other.
            rbAllPages = new RadioButton();
            rbAllPages.Text = "全部页面";
            rbAllPages.Location = new Point(360, 31);
            rbAllPages.Checked = true;
            rbAllPages.Size = new Size(110, 28);
            rbAllPages.Font = new Font("Microsoft YaHei", 9F, FontStyle.Regular);

            rbCustomPages = new RadioButton();
            rbCustomPages.Text = "指定页码:";
            rbCustomPages.Location = new Point(480, 31);
            rbCustomPages.Size = new Size(110, 28);
            rbCustomPages.Font = new Font("Microsoft YaHei", 9F, FontStyle.Regular);

            txtPageRange = new TextBox();
            txtPageRange.Text = "1";
            txtPageRange.Font = new Font("Microsoft YaHei", 9F);
            // The range box stays disabled until the custom-pages option is chosen.
            txtPageRange.Enabled = false;
            RoundedFieldHost pageRangeField = new RoundedFieldHost(txtPageRange, 12) { Location = new Point(598, 29), Size = new Size(90, 34) };

            Label lblRangeHint = new Label();
            lblRangeHint.Text = "(如 2 或 1-3)";
            lblRangeHint.Location = new Point(700, 34);
            lblRangeHint.Size = new Size(125, 24);
            lblRangeHint.ForeColor = BrandMuted;
            lblRangeHint.Font = new Font("Microsoft YaHei", 8F);

            // This handler runs on both check and uncheck, so it enables or disables the range box
            // in either direction; rbAllPages' handler refreshes only when that button becomes
            // checked.
            rbCustomPages.CheckedChanged += (s, e) =>
            {
                txtPageRange.Enabled = rbCustomPages.Checked;
                RefreshList();
            };
            rbAllPages.CheckedChanged += (s, e) =>
            {
                if (rbAllPages.Checked) RefreshList();
            };
            // In custom mode each keystroke re-parses the range for every file, giving live
            // feedback in the list.
            txtPageRange.TextChanged += (s, e) =>
            {
                if (rbCustomPages.Checked) RefreshList();
            };

            lvFiles = new ListView();
            lvFiles.Location = new Point(18, 78);
            lvFiles.Size = new Size(824, 170);
            lvFiles.View = View.Details;
            lvFiles.FullRowSelect = true;
            lvFiles.GridLines = true;
            lvFiles.Font = new Font("Microsoft YaHei", 8.5F, FontStyle.Regular);
            // The column order must match the order in which RefreshList adds sub-items: index,
            // name, total pages, pages to import, size, status.
            lvFiles.Columns.Add("序号", 65, HorizontalAlignment.Center);
            lvFiles.Columns.Add("文件名", 370, HorizontalAlignment.Left);
            lvFiles.Columns.Add("总页数", 70, HorizontalAlignment.Center);
            lvFiles.Columns.Add("拟导入页码", 115, HorizontalAlignment.Center);
            lvFiles.Columns.Add("文件大小", 90, HorizontalAlignment.Right);
            lvFiles.Columns.Add("解析状态", 105, HorizontalAlignment.Center);

            lblTotalSummary = new Label();
            lblTotalSummary.Text = "尚未添加任何 PDF 文件";
            lblTotalSummary.Location = new Point(18, 258);
            lblTotalSummary.Size = new Size(820, 24);
            lblTotalSummary.ForeColor = BrandMuted;
            lblTotalSummary.Font = new Font("Microsoft YaHei", 8.5F, FontStyle.Regular);

            gbFiles.Controls.Add(btnAdd);
            gbFiles.Controls.Add(btnClear);
            gbFiles.Controls.Add(rbAllPages);
            gbFiles.Controls.Add(rbCustomPages);
            gbFiles.Controls.Add(pageRangeField);
            gbFiles.Controls.Add(lblRangeHint);
            gbFiles.Controls.Add(lvFiles);
            gbFiles.Controls.Add(lblTotalSummary);
            this.Controls.Add(gbFiles);

            Panel pnlBottom = new Panel();
            pnlBottom.Dock = DockStyle.Bottom;
            pnlBottom.Height = 70;
            pnlBottom.BackColor = BrandPaper;
            pnlBottom.Paint += (s, e) =>
            {
                using (Pen border = new Pen(Color.FromArgb(213, 217, 205)))
                {
                    e.Graphics.DrawLine(border, 0, 0, pnlBottom.Width, 0);
                }
            };

            btnConvert = new RoundedActionButton();
            btnConvert.Text = "开始导入并横向排版";
            btnConvert.Location = new Point(635, 14);
            btnConvert.Size = new Size(245, 42);
            btnConvert.BackColor = BrandOrange;
            btnConvert.ForeColor = Color.White;
            btnConvert.FlatStyle = FlatStyle.Flat;
            btnConvert.FlatAppearance.BorderSize = 0;
            btnConvert.Font = new Font("Microsoft YaHei", 10F, FontStyle.Bold);
            btnConvert.Cursor = Cursors.Hand;
            btnConvert.Click += new EventHandler(BtnConvert_Click);

            Button btnCancel = new RoundedActionButton();
            btnCancel.Text = "取消";
            btnCancel.Location = new Point(530, 14);
            btnCancel.Size = new Size(95, 42);
            btnCancel.BackColor = Color.White;
            btnCancel.ForeColor = BrandInk;
            btnCancel.FlatStyle = FlatStyle.Flat;
            btnCancel.Font = new Font("Microsoft YaHei", 9F, FontStyle.Regular);
            btnCancel.Cursor = Cursors.Hand;
            btnCancel.Click += (s, e) => { this.DialogResult = DialogResult.Cancel; this.Close(); };

            // Pressing Escape clicks btnCancel, which closes with DialogResult.Cancel.
            this.CancelButton = btnCancel;
            pnlBottom.Controls.Add(btnConvert);
            pnlBottom.Controls.Add(btnCancel);
            this.Controls.Add(pnlBottom);
        }

        /// <summary>
        /// Adds the picked files not already listed, marks them pending, reads their page counts in
        /// parallel off the UI thread and refreshes the list once all counts are in.
        /// </summary>
        private async void BtnAdd_Click(object sender, EventArgs e)
        {
            using (OpenFileDialog ofd = new OpenFileDialog())
            {
                ofd.Title = "选择要导入并排版的 PDF 图纸";
                ofd.Filter = "PDF 图纸 (*.pdf)|*.pdf|所有文件 (*.*)|*.*";
                ofd.Multiselect = true;
                
                // The fixed folder is used as the start folder only when it exists; otherwise the
                // dialog's own default applies.
                if (Directory.Exists(@"D:\pdf转CAD"))
                {
                    ofd.InitialDirectory = @"D:\pdf转CAD";
                }

                if (ofd.ShowDialog() == DialogResult.OK)
                {
                    List<PdfJobItem> newlyAdded = new List<PdfJobItem>();
                    foreach (string file in ofd.FileNames)
                    {
                        // Comparison ignores case and also covers files added earlier in this same
                        // loop.
                        bool exists = JobItems.Exists(x => x.FilePath.Equals(file, StringComparison.OrdinalIgnoreCase));
                        if (!exists)
                        {
                            FileInfo fi = new FileInfo(file);
                            PdfJobItem item = new PdfJobItem
                            {
                                FilePath = file,
                                FileName = fi.Name,
                                TotalPages = -2,
                                StartPage = 1,
                                EndPage = 1,
                                FileSize = fi.Length
                            };
                            JobItems.Add(item);
                            newlyAdded.Add(item);
                        }
                    }
                    
                    // If every chosen file was already listed, nothing changes and the buttons
                    // stay enabled.
                    if (newlyAdded.Count == 0) return;
                    
                    RefreshList();
                    // Add and Convert are disabled while counts are read, so no second batch or
                    // conversion can start; the finally block enables them again even if awaiting
                    // the tasks throws.
                    btnAdd.Enabled = false;
                    btnConvert.Enabled = false;
                    lblTotalSummary.Text = string.Format("正在异步解析新添加的 {0} 份图纸页数，请稍候...", newlyAdded.Count);
                    
                    try
                    {
                        List<Task> tasks = new List<Task>();
                        foreach (var item in newlyAdded)
                        {
                            // Each task captures its own item, and the tasks write to separate
                            // objects.
                            var target = item;
                            // Page counting runs on thread-pool threads so the dialog stays
                            // responsive; the values written there are read by RefreshList only
                            // after WhenAll completes.
                            Task t = Task.Factory.StartNew(() =>
                            {
                                int c = PdfPageInfo.GetPageCount(target.FilePath);
                                target.TotalPages = c;
                                // A count of 0 or less is kept in TotalPages with EndPage 1;
                                // RefreshList then shows the file as failed and asks for a custom
                                // range.
                                target.EndPage = c > 0 ? c : 1;
                            });
                            tasks.Add(t);
                        }
                        // The await resumes on the UI thread through the WinForms synchronization
                        // context, so the finally block can safely touch controls there.
                        await Task.WhenAll(tasks);
                    }
                    finally
                    {
                        btnAdd.Enabled = true;
                        btnConvert.Enabled = true;
                        RefreshList();
                    }
                }
            }
        }

        /// <summary>
        /// Accepts a single page "n" or a range "a-b" and checks it against totalPages; when
        /// totalPages is 0 or less, only the lower bound is checked. The out values hold 1 and
        /// max(totalPages, 1) whenever false is returned.
        /// </summary>
        private bool TryParsePageRange(string input, int totalPages, out int startPage, out int endPage, out string error)
        {
            startPage = 1;
            endPage = (totalPages > 0) ? totalPages : 1;
            error = null;

            if (string.IsNullOrWhiteSpace(input))
            {
                error = "请输入页码，例如“1”或“2-5”";
                return false;
            }

            // Tilde and em dash become hyphens, so "2~5" and "2—5" both parse as "2-5".
            input = input.Trim()
                         .Replace("~", "-")
                         .Replace("—", "-");

            int singlePage;
            // A whole-number input is taken as one page before any range split, so "-3" parses as
            // -3 and fails with the "less than 1" message instead of a format error.
            if (int.TryParse(input, out singlePage))
            {
                if (singlePage < 1)
                {
                    error = "页码不能小于 1";
                    return false;
                }
                if (totalPages > 0 && singlePage > totalPages)
                {
                    error = string.Format("页码 {0} 超出有效范围 (该文件总共 {1} 页)", singlePage, totalPages);
                    return false;
                }
                startPage = singlePage;
                endPage = singlePage;
                return true;
            }

            // Exactly two numeric parts are required: "1-3-5" gives three parts and "3-" has an
            // empty second part, so both fall through to the format error.
            string[] parts = input.Split(new char[] { '-' });
            int p1, p2;
            if (parts.Length == 2 &&
                int.TryParse(parts[0].Trim(), out p1) &&
                int.TryParse(parts[1].Trim(), out p2))
            {
                if (p1 < 1)
                {
                    error = "起始页码不能小于 1";
                    return false;
                }
                // "5-2" is rejected; since p1 <= p2 after this check, testing only p2 against
                // totalPages is enough.
                if (p1 > p2)
                {
                    error = string.Format("起始页码 ({0}) 不能大于结束页码 ({1})", p1, p2);
                    return false;
                }
                // With an unknown page count any upper end passes, so "1-999" is accepted for a
                // file whose count could not be read.
                if (totalPages > 0)
                {
                    if (p2 > totalPages)
                    {
                        error = string.Format("结束页码 ({0}) 超出文件总页数 ({1})", p2, totalPages);
                        return false;
                    }
                }
                startPage = p1;
                endPage = p2;
                return true;
            }

            error = string.Format("无法识别的页码格式 \"{0}\"，请输入单个页码(如 \"2\") 或区间(如 \"1-3\")", input);
            return false;
        }

        /// <summary>
        /// Used for scale values, where zero is not allowed.
        /// </summary>
        private static bool IsValidPositiveFinite(double val)
        {
            return !double.IsNaN(val) && !double.IsInfinity(val) && val > 0;
        }

        /// <summary>
        /// Used for spacing, where zero is allowed so pages can sit edge to edge.
        /// </summary>
        private static bool IsValidPositiveOrZeroFinite(double val)
        {
            return !double.IsNaN(val) && !double.IsInfinity(val) && val >= 0;
        }

        /// <summary>
        /// Rebuilds every row from JobItems and the page-range controls, writes each item's
        /// resolved StartPage and EndPage as a side effect, and sums the pages that would be
        /// imported for the summary.
        /// </summary>
        private void RefreshList()
        {
            lvFiles.Items.Clear();
            int totalPagesToConvert = 0;
            // Read once, so the same range applies to every file in the list.
            string rawPageInput = txtPageRange.Text.Trim();

            for (int i = 0; i < JobItems.Count; i++)
            {
                PdfJobItem item = JobItems[i];
                ListViewItem lvi = new ListViewItem((i + 1).ToString());
                lvi.SubItems.Add(item.FileName);
                
                string totalPageDisplay;
                string parseDisplay;
                string statusDisplay = "正常";

                // Pending files add nothing to the page total until their count arrives.
                if (item.TotalPages == -2)
                {
                    totalPageDisplay = "正在解析...";
                    parseDisplay = "正在解析...";
                    statusDisplay = "解析中";
                }
                else if (item.TotalPages <= 0)
                {
                    // A count of zero or less means it could not be read; only a custom range can
                    // supply pages, and TryParsePageRange then checks just the lower bound.
                    totalPageDisplay = "解析失败";
                    if (rbCustomPages.Checked)
                    {
                        int cs, ce;
                        string err;
                        if (TryParsePageRange(rawPageInput, item.TotalPages, out cs, out ce, out err))
                        {
                            item.StartPage = cs;
                            item.EndPage = ce;
                            parseDisplay = (cs == ce) ? string.Format("第 {0} 页", cs) : string.Format("第 {0}~{1} 页", cs, ce);
                            // A range of "2-4" adds 4-2+1 = 3 pages to the total.
                            totalPagesToConvert += (ce - cs + 1);
                        }
                        else
                        {
                            parseDisplay = "页码格式错误";
                            statusDisplay = "待修正";
                            lvi.ForeColor = Color.Red;
                        }
                    }
                    else
                    {
                        parseDisplay = "页数未知 (请指定页码)";
                        statusDisplay = "需指定页码";
                        lvi.ForeColor = Color.Red;
                    }
                }
                else
                {
                    totalPageDisplay = item.TotalPages.ToString();

                    if (rbCustomPages.Checked)
                    {
                        int cs, ce;
                        string err;
                        if (TryParsePageRange(rawPageInput, item.TotalPages, out cs, out ce, out err))
                        {
                            // Only a valid range updates the item; a bad range leaves the previous
                            // StartPage and EndPage and marks the row red for correction.
                            item.StartPage = cs;
                            item.EndPage = ce;
                            parseDisplay = (cs == ce) ? string.Format("第 {0} 页", cs) : string.Format("第 {0}~{1} 页", cs, ce);
                            totalPagesToConvert += (ce - cs + 1);
                        }
                        else
                        {
                            parseDisplay = "页码格式错误";
                            statusDisplay = "待修正";
                            lvi.ForeColor = Color.Red;
                        }
                    }
                    else
                    {
                        // In all-pages mode the item covers 1 to TotalPages, for example 1 to 12
                        // for a 12-page file.
                        item.StartPage = 1;
                        item.EndPage = item.TotalPages;
                        parseDisplay = (item.TotalPages == 1) ? "第 1 页" : string.Format("全部 (1~{0}页)", item.TotalPages);
                        totalPagesToConvert += item.TotalPages;
                    }
                }
                
                lvi.SubItems.Add(totalPageDisplay);
                lvi.SubItems.Add(parseDisplay);
                // Bytes shown in binary megabytes with one decimal: 1572864 bytes gives "1.5 MB".
                lvi.SubItems.Add(string.Format("{0:0.0} MB", item.FileSize / 1048576.0));
                lvi.SubItems.Add(statusDisplay);
                lvFiles.Items.Add(lvi);
            }
            // The file count includes pending and failed files, while the page total counts only
            // rows whose pages were resolved.
            lblTotalSummary.Text = string.Format("已选 {0} 个文件，转换后将生成 {1} 幅 CAD 图纸横向平铺展开。", JobItems.Count, totalPagesToConvert);
        }

        /// <summary>
        /// Checks run in this order: files exist, none pending, spacing, scale, page ranges. Each
        /// failure shows a message and returns with the dialog still open; the properties are
        /// written as each check passes, so Spacing is already stored if a later check fails.
        /// </summary>
        private void BtnConvert_Click(object sender, EventArgs e)
        {
            if (JobItems.Count == 0)
            {
                Drarazo.GstarCAD.Legacy.BrandMessageBox.Show("请先点击【添加PDF图纸】选择至少一个PDF文件！", "提示", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // Blocks conversion while any file still has the -2 pending marker.
            if (JobItems.Exists(x => x.TotalPages == -2))
            {
                Drarazo.GstarCAD.Legacy.BrandMessageBox.Show("正在后台解析图纸页数，请稍候片刻再执行导入！", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            double val;
            // Tries the invariant culture first, then the current culture: under a comma-decimal
            // culture "50,5" fails the invariant Float parse and then gives 50.5.
            if (!double.TryParse(txtSpacing.Text.Trim(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out val))
            {
                if (!double.TryParse(txtSpacing.Text.Trim(), out val))
                {
                    Drarazo.GstarCAD.Legacy.BrandMessageBox.Show("请输入有效的图纸间距数值（如 50、100）！", "提示", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    txtSpacing.Focus();
                    return;
                }
            }
            // Zero is allowed but negatives, NaN and infinity are rejected; "NaN" parses as a
            // number, so this check is what stops it.
            if (!IsValidPositiveOrZeroFinite(val))
            {
                Drarazo.GstarCAD.Legacy.BrandMessageBox.Show("请输入有效的图纸间距数值（不能为负数或非有限数值）！", "提示", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                txtSpacing.Focus();
                return;
            }
            Spacing = val;

            string sc = txtScale.Text.Trim();
            // The two preset menu labels map straight to their factors without parsing.
            if (string.Equals(sc, "1.0 (默认 / 原生比例)", StringComparison.OrdinalIgnoreCase))
            {
                ScaleFactor = 1.0;
            }
            else if (string.Equals(sc, "25.4 (英寸转毫米 mm)", StringComparison.OrdinalIgnoreCase))
            {
                ScaleFactor = 25.4;
            }
            else
            {
                double sVal;
                // A ratio "a:b" or "a/b" becomes a/b, so "1:100" gives 0.01 and "1/50" gives 0.02;
                // both parts must be positive and finite.
                if (sc.Contains(":") || sc.Contains("/"))
                {
                    string[] parts = sc.Split(new char[] { ':', '/' });
                    double num, den;
                    if (parts.Length == 2 &&
                        double.TryParse(parts[0].Trim(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out num) &&
                        double.TryParse(parts[1].Trim(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out den) &&
                        IsValidPositiveFinite(num) && IsValidPositiveFinite(den))
                    {
                        double ratio = num / den;
                        // A division of valid parts can still underflow to 0, as in
                        // "1e-300:1e300", which this check rejects.
                        if (IsValidPositiveFinite(ratio))
                        {
                            ScaleFactor = ratio;
                        }
                        else
                        {
                            Drarazo.GstarCAD.Legacy.BrandMessageBox.Show("输入的比例计算结果超出有效数值范围！", "提示", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                            txtScale.Focus();
                            return;
                        }
                    }
                    else
                    {
                        Drarazo.GstarCAD.Legacy.BrandMessageBox.Show("请输入有效的比例格式（如 1:100 或 1/50）！", "提示", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        txtScale.Focus();
                        return;
                    }
                }
                else if (double.TryParse(sc, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out sVal) && IsValidPositiveFinite(sVal))
                {
                    ScaleFactor = sVal;
                }
                else if (double.TryParse(sc, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.CurrentCulture, out sVal) && IsValidPositiveFinite(sVal))
                {
                    ScaleFactor = sVal;
                }
                else if (double.TryParse(sc.Split(new char[] { '(' })[0].Trim(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out sVal) && IsValidPositiveFinite(sVal))
                {
                    ScaleFactor = sVal;
                }
                else
                {
                    Drarazo.GstarCAD.Legacy.BrandMessageBox.Show("请输入有效的缩放比例数值（如 1.0、25.4 或 1:100）！", "提示", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    txtScale.Focus();
                    return;
                }
            }

            // The checkboxes need no validation and are copied as they stand.
            AlignBottom = chkAlignBottom.Checked;
            PreserveLayers = chkPreserveLayers.Checked;
            ConvertShx = chkConvertShx.Checked;

            // Every file must accept the same range; the first file that rejects it is named in
            // the message and the range text is selected for editing.
            if (rbCustomPages.Checked)
            {
                string rawInput = txtPageRange.Text.Trim();
                foreach (var item in JobItems)
                {
                    int cs, ce;
                    string err;
                    if (!TryParsePageRange(rawInput, item.TotalPages, out cs, out ce, out err))
                    {
                        Drarazo.GstarCAD.Legacy.BrandMessageBox.Show(string.Format("文件【{0}】的页码设置无效：\n{1}", item.FileName, err), "页码设置错误", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        txtPageRange.Focus();
                        txtPageRange.SelectAll();
                        return;
                    }
                    item.StartPage = cs;
                    item.EndPage = ce;
                }
            }
            else
            {
                // All-pages mode needs a known count for every file; one unreadable file stops the
                // import and asks for a custom range.
                foreach (var item in JobItems)
                {
                    if (item.TotalPages <= 0)
                    {
                        Drarazo.GstarCAD.Legacy.BrandMessageBox.Show(string.Format("文件【{0}】总页数未能自动识别，无法按【全部页面】自动导入。\n请勾选【指定页码】并手动输入要导入的页码区间（如 1 或 1-3）。", item.FileName), "无法自动识别总页数", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        return;
                    }
                    item.StartPage = 1;
                    item.EndPage = item.TotalPages;
                }
            }

            // Reached only after all checks pass, so the properties and every item's page range
            // are set when the caller sees OK.
            this.DialogResult = DialogResult.OK;
            this.Close();
        }
    }
}
